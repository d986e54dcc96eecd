using System.Text.Json;

namespace Alvefen.Contracts;

/// <summary>
/// Authoritative GameSkins apply payload for a website skin.
/// </summary>
public sealed record PreparedSkinApplyDto(string WebsiteSlug, string ServerId, JsonElement Payload);

/// <summary>
/// Carries only the website slug, the value PreparedSkinApplyDto holds as WebsiteSlug.
/// </summary>
public sealed record PlayerWebsiteInfoDto(string WebsiteSlug);
