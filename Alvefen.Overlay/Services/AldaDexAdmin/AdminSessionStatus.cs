/*
 * Immutable record bundling admin authentication and server-context state, resolved versus
 * expected server ids, and web-view URL and readiness.
 */
namespace Alvefen.Overlay.Services.AldaDexAdmin;

using Alvefen.Contracts;

public sealed record AdminSessionStatus(
    AdminAuthenticationState Authentication,
    AdminServerContextState ServerContext,
    string? ResolvedAldaDexServerId,
    string? ExpectedAldaDexServerId,
    string? CurrentWebViewUrl,
    bool WebViewInitialized);
