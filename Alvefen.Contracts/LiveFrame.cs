namespace Alvefen.Contracts;

/// <summary>每 tick 广播的玩家位置（X / Y / Z）。</summary>
public sealed record LivePositionDto(double X, double Y, double Z);

/// <summary>每 tick 广播的玩家三大营养(<see cref="Carb"/> 碳水 / <see cref="Protein"/> 蛋白 /
/// <see cref="Lipid"/> 脂肪)；<see cref="SampledAtMs"/> > 0 表示本帧字段已由游戏侧填充，下标据此判断。
/// <see cref="MaxHunger"/> 即下标『总计』的满格上限。
/// <see cref="Malnutrition"/> = 游戏侧的营养不良标记。
/// </summary>
public sealed record LiveNutritionDto(
    double Carb,
    double Protein,
    double Lipid,
    double MaxHunger,
    bool Malnutrition,
    long SampledAtMs)
{
    /// <summary>尚无游戏侧样本时发送的占位（<see cref="SampledAtMs"/> = 0，
    /// <see cref="Malnutrition"/> = false）。</summary>
    public static LiveNutritionDto None { get; } = new(0, 0, 0, 0, false, 0);

    /// <summary>是否存有已填充的样本（决定下标三位营养条的显隐）。</summary>
    [System.Text.Json.Serialization.JsonIgnore] // 派生值，不参与 JSON 序列化
    public bool Available => SampledAtMs > 0 && MaxHunger > 0 && double.IsFinite(MaxHunger)
        && double.IsFinite(Carb) && double.IsFinite(Protein) && double.IsFinite(Lipid);

    /// <summary>Convert a raw nutrition value to a 0-100 percent of <paramref name="maxHunger"/>.</summary>
    public static double? Percent(double raw, double maxHunger)
        => maxHunger <= 0 || !double.IsFinite(maxHunger) || !double.IsFinite(raw)
            ? null
            : Math.Clamp(raw / maxHunger * 100.0, 0, 100);
}

/// <summary>全量 JSON 快照信封（下行至浏览器）。</summary>
public sealed record LiveServerFrameDto(
    int V,
    string Type,
    long Seq,
    DateTimeOffset ServerTime,
    string ServerId,
    IReadOnlyList<LivePlayerEntryDto>? Players = null);

/// <summary>
/// One element of LiveServerFrameDto.Players, pairing a player Id with that player's data. Players
/// defaults to null, so a frame built without it has no list rather than an empty one; readers must
/// handle both null and empty. Id is not validated here, so empty or duplicate ids pass through
/// unchanged.
/// </summary>
public sealed record LivePlayerEntryDto(
    string Id,
    LivePlayerDataDto Data);
