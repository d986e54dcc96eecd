namespace Alvefen.Contracts;

/// <summary>
/// One owned license of a mapped customer member (PC-C2 read-through image). <see cref="Status"/>
/// is the stored lifecycle status (<c>Revoked</c> shows through); <see cref="Usable"/> is
/// <c>Active</c> with the expiry window evaluated at read time — AlvefenGate remains the authority.
/// Mirrors Alvefen.Core's <c>V3CustomerLicenseDto</c> shape (DLR-56) — Pro reads this instead of
/// that shape to identify a server's customer licenses without calling Core.
/// </summary>
public sealed record DiscordCustomerLicenseDto(
    string CustomerName,
    string MemberRole,
    string LicenseNumber,
    string LicenseName,
    string Status,
    bool Usable,
    DateTimeOffset? ExpiresAt);
