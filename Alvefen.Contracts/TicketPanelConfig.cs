using System;

namespace Alvefen.Contracts;

/// <summary>
/// Response DTO for the current panel DTO.
/// </summary>
/// <param name="Id">Id of the Panel</param>
/// <param name="GuildId">Guild/Server ID where this particular Panel is located</param>
/// <param name="ChannelId">Channel ID where this particular Panel is located</param>
/// <param name="MessageId">Message ID where this particular Panel is located</param>
/// <param name="Title">Title of the Panel</param>
/// <param name="Description">Description of the Panel</param>
/// <param name="EmbedColor">Embed Color of the Panel</param>
/// <param name="FooterText">Footer Text o the Panel</param>
/// <param name="ThumbnailUrl">Thumbnail URL of the Panel</param>
/// <param name="ImageUrl">Image URL of the Panel</param>
/// <param name="ButtonText">Button Text of the Panel</param>
/// <param name="ButtonEmoji">Button Emoji of the Panel</param>
/// <param name="ButtonStyle">Button Style of the Panel</param>
/// <param name="ButtonCustomId">Custom Button mapping for the Discord Bot</param>
/// <param name="UpdatedAt">Last update of the Panel</param>
public sealed record TicketPanelConfigDto(
    Guid Id,
    string GuildId,
    string ChannelId,
    string? MessageId,   // nullable if not yet posted
    string Title,
    string Description,
    uint   EmbedColor,
    string? FooterText,
    string? ThumbnailUrl,
    string? ImageUrl,
    string ButtonText,
    string ButtonEmoji,
    string ButtonStyle,
    string ButtonCustomId,
    DateTimeOffset UpdatedAt);
