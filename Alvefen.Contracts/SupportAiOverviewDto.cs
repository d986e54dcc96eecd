/*
 * Holds an immutable summary of the support AI state as one positional record: settings, provider
 * list, euro cost and budget figures, counts of calls, tickets and articles, recent usage rows and
 * last-update details.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;

namespace Alvefen.Contracts;

/// <summary>
/// The last five counts default to zero, so constructor calls that leave them out still compile and
/// get zero for each.
/// </summary>
public sealed record SupportAiOverviewDto(
    bool GuildConfigured, SupportAiSettingsDto Settings, DateTimeOffset? EnabledAt,
    IReadOnlyList<SupportAiProviderInfoDto> Providers, decimal MonthCostEur, decimal DayCostEur,
    decimal MonthBudgetRestEur, int CallsThisMonth, int TicketsThisMonth, int WarningLevel,
    DateTimeOffset? CircuitOpenUntil, int ApprovedArticles, int DraftArticles, int ActiveTickets,
    int HandedOverTickets, IReadOnlyList<SupportAiUsageRowDto> RecentCalls,
    DateTimeOffset? UpdatedAt, string UpdatedBy,
    int ReviewNeeded = 0, int OpenGaps = 0, int RatingsGood = 0, int RatingsBad = 0,
    int CatalogEntries = 0);
