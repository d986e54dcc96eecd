/*
 * Holds a website status check result, including network failure.
 */
namespace Alvefen.Overlay.Services.PlayerWeb;

public sealed record PlayerWebsiteCheck(bool LoggedIn, string? ServerId, bool? CanSetSkin, bool NetworkError);
