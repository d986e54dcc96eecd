namespace Alvefen.Contracts;

// 外部消費者 (Web Companion) 向け read-only DTO 群。

/// <summary>テレポート候補一覧の読み取り結果 (provider 設定有無フラグを含む)。</summary>
public sealed record TeleportLocationsResponseDto(
    bool ProviderConfigured,
    IReadOnlyList<TeleportLocationDto> Locations);

/// <summary>テレポート実行の要求。</summary>
public sealed record TeleportRequestDto(string? LocationId);

/// <summary>クエストの目標 (Kind/Target/Unit/GrowthPct/Km の一部採用・nullable)。</summary>
public sealed record QuestGoalDto(string Kind, double? Target, string Unit, double? GrowthPct = null, double? Km = null);

/// <summary>クエストの報酬 (Kind/Amount/Count)。</summary>
public sealed record QuestRewardDto(string Kind, long? Amount, int? Count);

/// <summary>
/// クエスト 1 件 (外部公開 read-only)。ユーザー別の進捗
/// (Progress/PeriodKey/CompletedAt/ClaimedAt) を含む。
/// </summary>
public sealed record QuestDto(
    string Id,
    string Name,
    string Description,
    string Period,
    string Kind,
    QuestGoalDto Goal,
    long Xp,
    long BpXp,
    IReadOnlyList<QuestRewardDto> Rewards,
    double Progress,
    string PeriodKey,
    DateTimeOffset? CompletedAt,
    DateTimeOffset? ClaimedAt);

/// <summary>クエスト一覧の読み取り結果 (provider 設定有無フラグを含む)。</summary>
public sealed record QuestsResponseDto(
    bool ProviderConfigured,
    IReadOnlyList<QuestDto> Quests);
