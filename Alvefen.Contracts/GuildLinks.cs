/*
 * Guild link code with its expiry, command and invite URL, and its request.
 */
namespace Alvefen.Contracts;

public sealed record CustomerGuildLinkCodeDto(
    string Code,
    DateTimeOffset ExpiresAt,
    string Command,
    string BotInviteUrl);

public sealed record CreateCustomerGuildLinkCodeRequestDto(Guid? ServerId);
