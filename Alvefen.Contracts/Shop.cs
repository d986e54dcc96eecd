/*
 * Defines the shop's string and number constants: result codes for shop and checkout operations,
 * payment method tags, payment setup states and product bounds. The result codes are lowercase
 * snake_case, and their wire strings do not always match the member names. The method tags are
 * kebab-case, while the status values are PascalCase and equal their member names. Prices are
 * counted in minor currency units.
 */
namespace Alvefen.Contracts;

/// <summary>Result codes of shop and checkout operations.</summary>
public static class ShopCodes
{
    public const string Ok = "ok";

    public const string GuildNotLinked = "guild_not_linked";

    public const string ServerAmbiguous = "server_ambiguous";

    public const string LicenseInactive = "license_inactive";

    /// <summary>
    /// The wire value is "shop_not_licensed", not the member name, so match on the string.
    /// </summary>
    public const string FeatureNotLicensed = "shop_not_licensed";

    public const string NotLinked = "not_linked";

    public const string SteamNotLinked = "steam_not_linked";

    public const string PlayerNotOnServer = "player_not_on_server";

    public const string PlayerOffline = "player_offline";

    public const string PlayerStateUnknown = "player_state_unknown";

    public const string ProductUnavailable = "product_unavailable";

    public const string SellerProfileIncomplete = "seller_profile_incomplete";

    public const string PaymentNotConfigured = "payment_not_configured";

    public const string PaymentWebhookMissing = "payment_webhook_missing";

    public const string LivePaymentsDisabled = "live_payments_disabled";

    public const string LiveCreditDisabled = "live_credit_disabled";

    public const string DebtBlocked = "shop_blocked_debt";

    public const string CurrencyMissing = "shop_currency_missing";

    public const string NoProducts = "shop_no_products";

    public const string InvalidInteraction = "invalid_interaction";

    /// <summary>
    /// InvalidToken and TokenExpired carry the "checkout_" prefix on the wire, like the other
    /// checkout codes.
    /// </summary>
    public const string InvalidToken = "checkout_invalid";

    public const string TokenExpired = "checkout_expired";

    public const string AlreadyConfirmed = "checkout_already_confirmed";

    public const string ConsentRequired = "checkout_consent_required";

    public const string NotConfirmed = "checkout_not_confirmed";

    public const string PayPalError = "paypal_error";

    public const string PayPalUnavailable = "paypal_unavailable";

    public const string CaptureMismatch = "capture_mismatch";

    public const string CaptureDeclined = "capture_declined";

    public const string CapturePending = "capture_pending";

    public const string OrderNotFound = "order_not_found";

    public const string InvalidState = "order_invalid_state";

    public const string ConfirmRequired = "confirm_required";

    public const string BotUnavailable = "bot_unavailable";

    /// <summary>
    /// "duplicate" has no shop or checkout prefix, so the code alone does not say which operation
    /// it came from.
    /// </summary>
    public const string Duplicate = "duplicate";

    public const string TooManyCheckouts = "too_many_checkouts";

    public const string PayLinkExpired = "pay_link_expired";

    public const string PaymentMismatch = "payment_mismatch";
}

/// <summary>Supported shop payment methods.</summary>
public static class ShopPaymentMethods
{
    public const string PayPalEmail = "paypal-email";

    public const string PayPalRest = "paypal-rest";
}

/// <summary>Configuration state of a shop's payment setup.</summary>
public static class ShopPaymentStatus
{
    /// <summary>
    /// These states are case-sensitive PascalCase, unlike the lowercase result codes above.
    /// </summary>
    public const string NotConfigured = "NotConfigured";

    public const string Unverified = "Unverified";

    public const string Verified = "Verified";

    public const string Invalid = "Invalid";

    public const string AwaitingLiveGate = "AwaitingLiveGate";
}

/// <summary>Bounds for shop products.</summary>
public static class ShopProductLimits
{
    /// <summary>
    /// In a two-decimal currency, 50 minor units is 0.50 and 1000000 is 10,000.00.
    /// </summary>
    public const long MinPriceMinor = 50L;

    public const long MaxPriceMinor = 1000000L;

    /// <summary>
    /// Credit amounts run from 1 to 10,000,000 and are longs, like the prices.
    /// </summary>
    public const long MinCreditAmount = 1L;

    public const long MaxCreditAmount = 10000000L;

    /// <summary>
    /// The bonus percent spans 0 to 100.
    /// </summary>
    public const int MinBonusPercent = 0;

    public const int MaxBonusPercent = 100;

    /// <summary>
    /// A server can hold at most 25 products.
    /// </summary>
    public const int MaxPerServer = 25;
}
