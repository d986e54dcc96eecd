namespace Alvefen.Contracts;

// ── Ergebnis der Veröffentlichung ──────────────────────────────────────────

public sealed record CustomerEmbedPublishResultDto(bool Ok, string Outcome, string Message, CustomerEmbedDto? Embed);

// ── Vorlage: vorbereitete Beispiele, vom Kunden anpassbar ──────────────────

public sealed record CustomerEmbedTemplateDto(string Key, string Name, string Description, CustomerEmbedContent Content);

// ── Portal ↔ Worker: Embed posten ───────────────────────────────────────────

public sealed record BotCustomEmbedRequestDto(
    string GuildId,
    string ChannelId,
    string? MessageId,            // null = neu posten, sonst Bearbeiten
    CustomerEmbedContent Content,
    string? MentionRoleId);       // null = nichts pingen; "@everyone" = ganzer Server

/// <summary>
/// ChannelId and MessageId are nullable so a failed result can omit them. MissingPermission
/// defaults to null, so callers may leave it out.
/// </summary>
public sealed record BotCustomEmbedResultDto(
    bool Ok,
    string Outcome,
    string? ChannelId,
    string? MessageId,
    string? MissingPermission = null);
