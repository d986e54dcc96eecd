/*
 * Immutable records that carry data for a customer panel: a provider's name and health, per-guild
 * Discord counts with a manage flag, and overlay user activity as totals with per-version and
 * per-server breakdowns.
 */
namespace Alvefen.Contracts;

public sealed record CustomerProviderStatusDto(
    string ProviderName,
    CustomerProviderHealthDto Health);

/// <summary>
/// Languages defaults to null, so callers may leave it out.
/// </summary>
public sealed record CustomerDiscordGuildDto(
    string GuildId,
    string ServerName,
    int ContentOverrides,
    int TicketCategories,
    int OpenTickets,
    IReadOnlyList<string>? Languages = null);

public sealed record CustomerDiscordOverviewDto(
    IReadOnlyList<CustomerDiscordGuildDto> Guilds,
    bool CanManage);

public sealed record CustomerOverlayServerUsageDto(
    string ServerName,
    int Current,
    int Today,
    int Last7Days,
    int Last30Days);

/// <summary>
/// Pairs the overall activity counts with per-version and per-server lists.
/// </summary>
public sealed record CustomerOverlayUsageDto(
    int CurrentUsers,
    int ActiveToday,
    int ActiveLast7Days,
    int ActiveLast30Days,
    int UniqueUsersTotal,
    int OnlineWindowSeconds,
    IReadOnlyList<OverlayVersionUsageDto> Versions,
    IReadOnlyList<CustomerOverlayServerUsageDto> Servers);
