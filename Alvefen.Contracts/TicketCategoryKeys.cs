using System;
using System.Collections.Generic;
using System.Linq;

namespace Alvefen.Contracts;

/// <summary>
/// Constant Contract for the predefined Category Keys
/// These values are immutable and require developement code changes to be extended
/// </summary>
public static class TicketCategoryKeys
{
    /// <summary>
    /// Values are compared ignoring case, and Normalize returns this exact casing, so "
    /// generalsupport " becomes "GeneralSupport". Renaming a value stops the old key being
    /// recognised unless it is moved to Legacy.
    /// </summary>
    public const string GeneralSupport = "GeneralSupport";
    public const string PlayerReport   = "PlayerReport";
    public const string BugReport      = "BugReport";
    public const string ShopPurchase   = "ShopPurchase";
    public const string BanAppeal      = "BanAppeal";
    public const string ServerIngame   = "ServerIngame";
    public const string Feedback       = "Feedback";
    public const string Overlay        = "Overlay";
    /// <summary>
    /// A new key must also be added to Current, or IsKnown rejects it and Normalize only trims it.
    /// </summary>
    public const string Other          = "Other";

    /// <summary>Current category keys.</summary>
    public static readonly IReadOnlyList<string> Current =
    [
        GeneralSupport, BugReport, ServerIngame, PlayerReport, ShopPurchase,
        BanAppeal, Feedback, Overlay, Other
    ];

    /// <summary>
    /// Historical keys that are still accepted on input.
    /// </summary>
    public static readonly IReadOnlyList<string> Legacy = ["TechnicalProblem", "LicensePurchase", "ServerAldaDex"];

    /// <summary>Returns true for known current or historical keys.</summary>
    public static bool IsKnown(string? key) =>
        !string.IsNullOrWhiteSpace(key) && (Current.Contains(key, StringComparer.OrdinalIgnoreCase) || Legacy.Contains(key, StringComparer.OrdinalIgnoreCase));

    /// <summary>Normalizes casing while preserving historical keys.</summary>
    public static string? Normalize(string? key) => string.IsNullOrWhiteSpace(key) ? null : (Current.Concat(Legacy).FirstOrDefault(x => string.Equals(x, key.Trim(), StringComparison.OrdinalIgnoreCase)) ?? key.Trim());
}
