using System;

namespace Alvefen.Contracts;

/// <summary>
/// A prepared purchase: which offer it is for, where it applies and the balance
/// that remains.
/// </summary>
public sealed record ExtrasPreparedPurchaseDto(
    bool Ok,
    string Message,
    string Code,
    Guid? PurchaseId,
    string? Slug,
    string? Page,
    string? Action,
    string? OfferId,
    long? Balance);

/// <summary>Reports the outcome of a prepared purchase.</summary>
public sealed record CompleteExtrasRequestDto(Guid PurchaseId, string Outcome, string? Error);

/// <summary>
/// The outcome strings that IsValid accepts; add any new value to its pattern too.
/// </summary>
public static class ExtrasOutcome
{
    public const string Ok = "ok";
    public const string Rejected = "rejected";
    public const string NotSent = "not-sent";
    public const string Auth = "auth";
    public const string Unknown = "unknown";

    /// <summary>
    /// Exact, case-sensitive match against these five constants only, so "OK" or null returns
    /// false.
    /// </summary>
    public static bool IsValid(string outcome)
        => outcome is Ok or Rejected or NotSent or Auth or Unknown;
}
