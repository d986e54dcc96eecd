using System;

namespace Alvefen.Contracts;

/// <summary>Start des Steam-OpenID-Bestätigungsflows.</summary>
public sealed record StartSteamLinkRequestDto(string ReturnUrl);

/// <summary>Antwort auf <c>POST /api/customer/link/steam/start</c> — liefert die Steam-Seiten-URL.</summary>
public sealed record StartSteamLinkResponseDto(string StartUrl);

/// <summary>Rohe OpenID-Assertion der Rück-URL von Steam — wird serverseitig verifiziert.</summary>
public sealed record CompleteSteamLinkRequestDto(string Code);

/// <summary>
/// Antwort auf <c>POST /api/customer/link/steam/complete</c>.
/// </summary>
public sealed record CompleteSteamLinkResponseDto(
    bool Joined,
    string? SessionToken,
    DateTimeOffset? ExpiresAt);
