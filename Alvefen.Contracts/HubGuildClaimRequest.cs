using System.Text.Json.Serialization;

namespace Alvefen.Contracts;

/// <summary>DLL → Hub: begin link-player claim for a Discord user.</summary>
public sealed record HubGuildClaimRequest(
    [property: JsonPropertyName("guildId")] ulong GuildId,
    [property: JsonPropertyName("discordUserId")] string DiscordUserId,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("interactionId")] string InteractionId);
