namespace Alvefen.Overlay.Services.SkinCodes;

/// <summary>导入后的一整套皮肤；各项为 null 表示字符串仅部分提供对应片段。</summary>
public sealed record ImportedSkin(
    string Format,
    string Species,
    bool? Female,
    int? Variation,
    int? Pattern,
    int? Theme,
    IReadOnlyDictionary<string, string> Colors)
{
    /// <summary>true 表明本次粘贴仅覆盖一部分字段。</summary>
    public bool IsPartial =>
        Variation is null || Pattern is null || Theme is null || Colors.Count < SkinEditorModel.Regions.Count;
}
