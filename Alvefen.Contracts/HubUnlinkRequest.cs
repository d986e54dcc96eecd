using System.Text.Json.Serialization;

namespace Alvefen.Contracts;

/// <summary>DLL → Hub: remove the Discord user's link for this guild.</summary>
public sealed record HubUnlinkRequest(
    [property: JsonPropertyName("guildId")] ulong GuildId,
    [property: JsonPropertyName("discordUserId")] string DiscordUserId,
    [property: JsonPropertyName("interactionId")] string InteractionId);
