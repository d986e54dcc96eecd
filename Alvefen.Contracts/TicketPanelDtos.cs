/*
 * Immutable record with a ticket panel's target channel, embed text, images and colour, and its
 * button's appearance and custom id.
 */
namespace Alvefen.Contracts;

public sealed record SaveTicketPanelConfigDto(
    string ChannelId,
    string Title,
    string Description,
    uint EmbedColor,
    string FooterText,
    string ThumbnailUrl,
    string ImageUrl,
    string ButtonText,
    string ButtonEmoji,
    string ButtonStyle,
    string ButtonCustomId);
