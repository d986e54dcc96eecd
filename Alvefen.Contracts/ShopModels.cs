using System.Globalization;
using System.Text.Json.Serialization;

namespace Alvefen.Contracts;

// Shop order states, payment modes and currency codes are plain strings rather than
// C# enums, with a named-const vocabulary for each.

public static class ShopOrderStates
{
    /// <summary>
    /// These values are matched exactly and case-sensitively by IsTerminal and Text, so "paid"
    /// counts as an unknown state.
    /// </summary>
    public const string Created = "Created";
    public const string Approved = "Approved";
    public const string CapturePending = "CapturePending";
    public const string Paid = "Paid";
    public const string Crediting = "Crediting";
    public const string Credited = "Credited";
    public const string CreditUnknown = "CreditUnknown";
    public const string CreditFailed = "CreditFailed";
    public const string RefundRequested = "RefundRequested";
    public const string Refunded = "Refunded";
    public const string Disputed = "Disputed";
    public const string Reversed = "Reversed";
    public const string Expired = "Expired";
    public const string Failed = "Failed";
    public const string Cancelled = "Cancelled";

    /// <summary>
    /// A new state has to be added to this list by hand as well.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Created, Approved, CapturePending, Paid, Crediting, Credited, CreditUnknown,
        CreditFailed, RefundRequested, Refunded, Disputed, Reversed, Expired, Failed, Cancelled,
    ];

    /// <summary>No further transition and no retry make sense from these states.</summary>
    public static bool IsTerminal(string state) =>
        state is Refunded or Reversed or Expired or Failed or Cancelled;

    /// <summary>A German/English member-facing sentence for the state; unknown states are
    /// returned as they are. dryRun shifts the wording of a credited order.</summary>
    public static (string De, string En) Text(string state, bool dryRun = false) => state switch
    {
        Created => ("Bestellung angelegt – Zahlung ausstehend", "Order created – awaiting payment"),
        Approved => ("Zahlung bestätigt – wird abgeschlossen", "Payment approved – completing"),
        CapturePending => ("Zahlung wird von PayPal noch geprüft", "Payment is still being reviewed by PayPal"),
        Paid => ("Bezahlt – Gutschrift folgt", "Paid – credit follows"),
        Crediting => ("Gutschrift läuft", Crediting),
        Credited => dryRun
            ? ("Testmodus: bezahlt, keine echte Gutschrift", "Test mode: paid, no real credit")
            : ("Gutgeschrieben", Credited),
        CreditUnknown => ("Gutschrift unklar – der Verkäufer prüft sie", "Credit unclear – the seller is checking it"),
        CreditFailed => ("Gutschrift fehlgeschlagen – der Verkäufer kümmert sich darum", "Credit failed – the seller will take care of it"),
        RefundRequested => ("Erstattung angefordert", "Refund requested"),
        Refunded => ("Erstattet", Refunded),
        Disputed => ("Konflikt bei PayPal eröffnet", "PayPal dispute opened"),
        Reversed => ("Zahlung rückgebucht", "Payment reversed"),
        Expired => ("Abgelaufen", Expired),
        Failed => ("Zahlung fehlgeschlagen", "Payment failed"),
        Cancelled => ("Abgebrochen", Cancelled),
        _ => (state, state),
    };
}

public static class ShopPaymentModes
{
    public const string Sandbox = "Sandbox";
    public const string Live = "Live";

    /// <summary>
    /// Case-sensitive: "sandbox" is not a valid mode.
    /// </summary>
    public static bool IsValid(string mode) => mode is Sandbox or Live;
}

public static class ShopCurrencies
{
    /// <summary>
    /// ShopMoney.Format matches the literal "EUR" and "PLN" rather than these constants, so a code
    /// changed here alone would no longer format with its symbol.
    /// </summary>
    public const string Eur = "EUR";
    public const string Pln = "PLN";

    public static readonly IReadOnlyList<string> Supported = [Eur, Pln];

    /// <summary>
    /// Repeats the Supported list; a currency added to one must be added to the other.
    /// </summary>
    public static bool IsSupported(string iso) => iso is Eur or Pln;
}

/// <summary>Minor-unit (cent/grosz) formatting per currency and display language. EUR is
/// symbol-after with a space in German ("5,00 €") and symbol-before-no-space in English
/// ("€5.00"); PLN uses the <c>zł</c> suffix in German and the ISO code prefix otherwise,
/// as does any other currency. <see cref="PayPalValue"/> gives the bare decimal for
/// PayPal Orders v2.</summary>
public static class ShopMoney
{
    public static string Format(long minor, string currencyIso, string language)
    {
        // Decimal division keeps cents exact: 1999 becomes 19.99 with no binary rounding.
        var value = minor / 100m;
        // Only the exact code "en" (any case) selects English. "en-US" or any other value gets
        // German formatting.
        var en = string.Equals(language, "en", StringComparison.OrdinalIgnoreCase);
        // Fixed format (#,0.00) in the invariant or German culture, never the user's culture.
        var number = value.ToString("#,0.00", en ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo("de-DE"));
        // For 123450 minor, EUR is "€1,234.50" in English and "1.234,50 €" in German. PLN is "PLN
        // 1,234.50" in English and "1.234,50 zł" in German. USD would be "USD 1.234,50" in German.
        return currencyIso switch
        {
            "EUR" => en ? "€" + number : number + " €",
            "PLN" when !en => number + " zł",
            _ => currencyIso + " " + number,
        };
    }

    /// <summary>The bare decimal for PayPal Orders v2 <c>value</c> — always two
    /// decimals, invariant, never the user's culture.</summary>
    public static string PayPalValue(long minor) => (minor / 100m).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>A credit amount for display, e.g. "900 Credits" — plain grouping, no
    /// decimals.</summary>
    public static string Credit(long amount, string currencyName, string language) =>
        amount.ToString("#,0", string.Equals(language, "en", StringComparison.OrdinalIgnoreCase)
            ? CultureInfo.InvariantCulture
            : CultureInfo.GetCultureInfo("de-DE")) + " " + currencyName;

    /// <summary>Exact integer: <c>baseAmount + (baseAmount * bonusPercent + 50) / 100</c> —
    /// the bonus percent rounded half up, with no floating point.</summary>
    public static long CreditWithBonus(long baseAmount, int bonusPercent) =>
        baseAmount + (baseAmount * bonusPercent + 50L) / 100L;

    /// <summary>A credit amount for display with its bonus percent appended
    /// ("(+10% bonus)" in English, "(+10 % Bonus)" otherwise). A bonus of 0 or less
    /// gives plain <see cref="Credit"/>.</summary>
    public static string CreditDisplay(long amount, string currencyName, int bonusPercent, string language)
    {
        var baseText = Credit(amount, currencyName, language);
        // A zero or negative bonus is not shown at all.
        if (bonusPercent <= 0) return baseText;
        // English writes "10%" with no space. Every other language gets the German spaced form "10
        // %".
        return string.Equals(language, "en", StringComparison.OrdinalIgnoreCase)
            ? $"{baseText} (+{bonusPercent}% bonus)"
            : $"{baseText} (+{bonusPercent} % Bonus)";
    }
}
