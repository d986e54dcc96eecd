using System.Text.RegularExpressions;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Presentation rules for the quest region. They cover state classification and state-text keys,
/// status localisation, period titles, goal and progress text, reward chips and the responsive
/// column count. They also give the ordering (open → completed → claimed, API order within a
/// band), details and group summary.
/// </summary>
public static class QuestPresentation
{
    /// <summary>Lifecycle state of the quest region.</summary>
    public enum ViewState
    {
        Loading,
        Ready,
        Empty,
        NotConfigured,
        Offline,
        LoginRequired,
        NoAccess,
        ScopeMissing,
        RateLimited,
        Error,
    }

    /// <summary>Three-column band from this region width upward.</summary>
    public const double ThreeColumnsFrom = 900d;

    /// <summary>Two-column band from this region width upward; below it a single column.</summary>
    public const double TwoColumnsFrom = 560d;

    /// <summary>Which state the quest region shows for a response × error pair.</summary>
    public static ViewState StateOf(QuestsResponseDto? response, ApiError? error)
    {
        // Nothing has arrived yet. Once a response exists, any error passed alongside it is
        // ignored.
        if (response is null && error is null)
        {
            return ViewState.Loading;
        }
        if (response is null)
        {
            return ErrorState(error!);
        }
        // This is checked before the quest count, so an unconfigured provider with no quests shows
        // NotConfigured rather than Empty.
        if (!response.ProviderConfigured)
        {
            return ViewState.NotConfigured;
        }
        return response.Quests.Count == 0 ? ViewState.Empty : ViewState.Ready;
    }

    /// <summary>Maps a transport code onto the quest state.</summary>
    public static ViewState ErrorState(ApiError error)
    {
        // Exact codes are matched before the "license_" prefix arm. Any unlisted code lands on
        // Error, which still offers a retry.
        return error.Code switch
        {
            "overlay_network" or "overlay_timeout" or "http_502" or "http_503" or "http_504" => ViewState.Offline,
            "http_401" or "unauthorized" or "overlay_not_connected" or "overlay_token_invalid" => ViewState.LoginRequired,
            "http_403" or "feature_not_entitled" or "feature_not_licensed" or "no_server_selected" => ViewState.NoAccess,
            var code when code.StartsWith("license_", StringComparison.Ordinal) => ViewState.NoAccess,
            "provider_forbidden" or "provider_unauthorized" => ViewState.ScopeMissing,
            "provider_unavailable" or "provider_timeout" => ViewState.Offline,
            "provider_rate_limited" => ViewState.RateLimited,
            _ => ViewState.Error,
        };
    }

    /// <summary>Localisation keys for the title and body of each state.</summary>
    public static (string Title, string Body) StateTextKeys(ViewState state)
    {
        // Ready has no keys of its own and shares the default arm with Error.
        return state switch
        {
            ViewState.Loading => ("Quest_Loading", "Quest_LoadingBody"),
            ViewState.Empty => ("Quest_Empty", "Quest_EmptyBody"),
            ViewState.NotConfigured => ("Quest_NotConfigured", "Quest_NotConfiguredBody"),
            ViewState.Offline => ("Quest_Offline", "Quest_OfflineBody"),
            ViewState.LoginRequired => ("Quest_LoginRequired", "Quest_LoginRequiredBody"),
            ViewState.NoAccess => ("Quest_NoAccess", "Quest_NoAccessBody"),
            ViewState.ScopeMissing => ("Quest_ScopeMissing", "Quest_ScopeMissingBody"),
            ViewState.RateLimited => ("Quest_RateLimited", "Quest_RateLimitedBody"),
            _ => ("Quest_Error", "Quest_ErrorBody"),
        };
    }

    /// <summary>Whether the state is worth a retry action.</summary>
    public static bool CanRetry(ViewState state)
    {
        // Login, access, scope, configuration, empty and loading states get no retry action.
        return state is ViewState.Offline or ViewState.RateLimited or ViewState.Error;
    }

    /// <summary>The period title to group under. Only an unknown period passes its raw value through.</summary>
    public static string PeriodTitle(string period)
    {
        // Matching is exact and case-sensitive, so "Daily" takes the raw path and is shown
        // uppercased in the current culture. Null or blank periods get the "other" title.
        return period switch
        {
            "daily" => Loc.T("Quest_Period_Daily"),
            "weekly" => Loc.T("Quest_Period_Weekly"),
            "monthly" => Loc.T("Quest_Period_Monthly"),
            _ => string.IsNullOrWhiteSpace(period) ? Loc.T("Quest_Period_Other") : period.ToUpper(Loc.Culture),
        };
    }

    /// <summary>Localised word for a quest state.</summary>
    public static string StatusText(QuestState state)
    {
        // Any state other than Completed or Claimed reads as open, including values added to the
        // enum later.
        var key = state switch
        {
            QuestState.Completed => "Quest_Status_Completed",
            QuestState.Claimed => "Quest_Status_Claimed",
            _ => "Quest_Status_Open",
        };
        return Loc.T(key);
    }

    /// <summary>Which tone a state shows.</summary>
    public static Tone StatusTone(QuestState state)
    {
        return state switch
        {
            QuestState.Completed => Tone.Success,
            QuestState.Claimed => Tone.Muted,
            _ => Tone.Accent,
        };
    }

    /// <summary>The display name, falling back to the neutral "unnamed" text.</summary>
    public static string Name(QuestDto quest)
    {
        // Collapse squeezes only runs of spaces and tabs, so a line break inside a name stays.
        return string.IsNullOrWhiteSpace(quest.Name) ? Loc.T("Quest_Unnamed") : Collapse(quest.Name!);
    }

    /// <summary>Description with non-empty lines; null when nothing is left.</summary>
    public static string? Description(QuestDto quest)
    {
        if (string.IsNullOrWhiteSpace(quest.Description))
        {
            return null;
        }
        // Every CR is removed before splitting, so CRLF becomes one break and a lone CR is not a
        // break. Whitespace-only lines trim to empty and drop out. For example, " a \r\n\r\n b\tc
        // " becomes "a\nb c".
        var lines = quest.Description!.Replace("\r", "").Split('\n')
            .Select(Collapse)
            .Where(l => l.Length > 0);
        // The blank check above means at least one line survives, so this result is never empty.
        return string.Join("\n", lines);
    }

    /// <summary>A quest's description joined into one line for the compact list row.</summary>
    public static string? CompactDescription(QuestDto quest)
    {
        var description = Description(quest);
        // For example, "a\nb" becomes "a · b".
        return description is null ? null : description.Replace("\n", " · ");
    }

    /// <summary>Goal line; null if the kind is unknown or there is no number to show.</summary>
    public static string? GoalText(QuestDto quest)
    {
        var goal = quest.Goal;
        // Each kind reads its own field: growth uses GrowthPct, distance uses Km, the rest use
        // Target. A null, zero or negative value gives no goal line instead of a "0" goal.
        switch (goal.Kind)
        {
            case "reach_growth":
                if (goal.GrowthPct is > 0)
                {
                    return Loc.F("Quest_Goal_Growth", Loc.Percent(goal.GrowthPct!.Value));
                }
                break;
            case "playtime":
                if (goal.Target is > 0)
                {
                    return Loc.F("Quest_Goal_Playtime", Amount(goal.Target!.Value));
                }
                break;
            case "kill_players":
                if (goal.Target is > 0)
                {
                    return Loc.F("Quest_Goal_Kills", Amount(goal.Target!.Value));
                }
                break;
            case "all_of":
                if (goal.Target is > 0)
                {
                    return Loc.F("Quest_Goal_Parts", Amount(goal.Target!.Value));
                }
                break;
            case "travel_distance":
                if (goal.Km is > 0)
                {
                    return Loc.F("Quest_Goal_Distance", Amount(goal.Km!.Value));
                }
                break;
        }
        return null;
    }

    /// <summary>Live progress line for a quest. Returns a localised "no progress" text when there is none yet.</summary>
    public static string ProgressText(QuestDto quest, DateTimeOffset now)
    {
        var state = QuestProgressModel.State(quest, now);
        var current = QuestProgressModel.CurrentProgress(quest, now);
        // A non-positive target counts as no target, so progress shows as a bare number.
        var target = quest.Goal.Target is > 0 ? quest.Goal.Target : null;

        // A missing current value wins over every other check, including growth goals.
        if (current is null)
        {
            return Loc.T("Quest_NoProgress");
        }
        if (target is null)
        {
            return Loc.F("Quest_ProgressNeutral", Amount(current.Value));
        }

        // Growth shows only reached or not reached. Any state other than Open counts as reached
        // even when current is below target.
        if (quest.Goal.Unit == "growth")
        {
            return Loc.T(state != QuestState.Open || current >= target ? "Quest_GrowthReached" : "Quest_GrowthNotReached");
        }

        // An unknown unit leaves the numbers without a suffix.
        string? unit = quest.Goal.Unit switch
        {
            "minutes" => "Quest_Unit_Minutes",
            "kills" => "Quest_Unit_Kills",
            "parts" => "Quest_Unit_Parts",
            _ => null,
        };
        // Current is capped at target, so 12 of 10 reads "10 / 10". A negative current is not
        // capped.
        var number = Amount(Math.Min(current.Value, target.Value)) + " / " + Amount(target.Value);
        return unit is null ? number : number + " " + Loc.T(unit);
    }

    /// <summary>Reward chips for XP, pass XP and each reward; a coin reward without amount gets a neutral chip.</summary>
    public static IReadOnlyList<string> RewardChips(QuestDto quest)
    {
        var chips = new List<string>();
        // Zero or negative XP adds no chip.
        if (quest.Xp > 0)
        {
            chips.Add(Loc.F("Quest_Reward_Xp", Loc.Number(quest.Xp)));
        }
        if (quest.BpXp > 0)
        {
            chips.Add(Loc.F("Quest_Reward_PassXp", Loc.Number(quest.BpXp)));
        }
        foreach (var reward in quest.Rewards)
        {
            switch (reward.Kind)
            {
                // This guarded arm takes positive amounts. Coin rewards with a null, zero or
                // negative amount fall to the next arm.
                case "coins" when reward.Amount is > 0:
                    chips.Add(Loc.F("Quest_Reward_Coins", Loc.Number(reward.Amount!.Value)));
                    break;
                case "coins":
                    chips.Add(Loc.T("Quest_Reward_CoinsUnknown"));
                    break;
                case "case":
                    // A null count, 0 or 1 all use the singular chip.
                    chips.Add(reward.Count is > 1
                        ? Loc.F("Quest_Reward_Cases", reward.Count!.Value)
                        : Loc.T("Quest_Reward_Case"));
                    break;
                default:
                    if (!string.IsNullOrWhiteSpace(reward.Kind))
                    {
                        // For example, an unknown kind "skin_pack" becomes the chip "skin pack". A
                        // blank kind adds nothing.
                        chips.Add(Collapse(reward.Kind.Replace('_', ' ')));
                    }
                    break;
            }
        }
        return chips;
    }

    /// <summary>Column count for a region width (single, two or three columns).</summary>
    public static int Columns(double width)
    {
        // Both bounds are inclusive: 900 gives 3, 899.9 gives 2, 560 gives 2. NaN fails both
        // comparisons and gives 1.
        return width >= ThreeColumnsFrom ? 3 : width >= TwoColumnsFrom ? 2 : 1;
    }

    /// <summary>Stable order: open, then completed, then claimed — API order within a band.</summary>
    public static IReadOnlyList<QuestDto> Ordered(IReadOnlyList<QuestDto> quests, DateTimeOffset now)
    {
        // The original index is captured before sorting and used as the tie-breaker, which keeps
        // API order within a band. Every quest is evaluated against the same now.
        return quests
            .Select((q, i) => (Quest: q, Index: i))
            .OrderBy(x => QuestProgressModel.State(x.Quest, now) switch
            {
                QuestState.Open => 0,
                QuestState.Completed => 1,
                _ => 2,
            })
            .ThenBy(x => x.Index)
            .Select(x => x.Quest)
            .ToList();
    }

    /// <summary>Full detail text for a quest: name plus state, description, goal, progress, rewards.</summary>
    public static string Details(QuestDto quest, DateTimeOffset now)
    {
        // The name line and the progress line are always present. Description, goal and rewards
        // appear only when non-empty.
        var lines = new List<string> { Name(quest) + " — " + StatusText(QuestProgressModel.State(quest, now)) };
        var description = Description(quest);
        if (description is not null)
        {
            lines.Add(description);
        }
        var goal = GoalText(quest);
        if (goal is not null)
        {
            lines.Add(goal);
        }
        lines.Add(ProgressText(quest, now));
        var rewards = RewardChips(quest);
        if (rewards is { Count: > 0 })
        {
            lines.Add(string.Join(" · ", rewards));
        }
        return string.Join("\n", lines);
    }

    /// <summary>Count plus number of completed quests in the group.</summary>
    public static string GroupSummary(IReadOnlyList<QuestDto> quests, DateTimeOffset now)
    {
        // Every non-open state counts as done, so claimed quests are included.
        var completed = quests.Count(q => QuestProgressModel.State(q, now) != QuestState.Open);
        var count = Loc.Plural("Quest_Count", quests.Count);
        // The done part is omitted when nothing is done.
        return completed > 0 ? $"{count} · {Loc.F("Quest_DoneCount", completed)}" : count;
    }

    private static string Amount(double value)
    {
        // Within 0.0001 of a whole number the value prints as an integer, so 12.00003 shows "12".
        // Otherwise it prints with one decimal, so 12.25 shows one fractional digit.
        return Math.Abs(value - Math.Round(value)) < 0.0001
            ? Loc.Number((long)Math.Round(value))
            : Loc.Number(value, 1);
    }

    private static string Collapse(string text)
    {
        // Newlines are not touched, which is why Description splits lines before collapsing.
        return Regex.Replace(text.Trim(), @"[ \t]+", " ");
    }

    /// <summary>Value colour tone. The view maps it to its brush.</summary>
    public enum Tone
    {
        Accent,
        Success,
        Muted,
    }
}
