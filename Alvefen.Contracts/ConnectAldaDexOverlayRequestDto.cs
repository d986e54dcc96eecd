/*
 * Carries a required token, while the cookie header and sid default to null when omitted.
 */
namespace Alvefen.Contracts;

public sealed record ConnectAldaDexOverlayRequestDto(
    string Token,
    string? WebSessionCookieHeader = null,
    string? Sid = null);
