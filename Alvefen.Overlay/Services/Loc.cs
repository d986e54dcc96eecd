using System.Globalization;
using System.Text.Json;

namespace Alvefen.Overlay.Services;

/// <summary>
/// The overlay's texts. One string table per language ships as an embedded resource
/// ("Alvefen.Overlay.Texts.&lt;language&gt;.json", key to text); a key that the active table lacks
/// falls back to the German table, then shows as the key itself. Plural texts hold their
/// forms as "one|other".
/// </summary>
public static class Loc
{
    private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> Tables = new();

    public static IReadOnlyList<string> Supported { get; } = ["de", "en"];

    public static string Language { get; private set; } = "de";

    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("de-DE");

    public static event Action? LanguageChanged;

    /// <summary>A supported language code for a setting; anything else is the default, German.</summary>
    public static string Resolve(string? language)
    {
        var code = language?.Trim().ToLowerInvariant();
        return code is not null && Supported.Contains(code) ? code : Supported[0];
    }

    public static void SetLanguage(string language)
    {
        var code = Resolve(language);
        if (code == Language)
        {
            return;
        }

        Language = code;
        Culture = CultureInfo.GetCultureInfo(code == "en" ? "en-US" : "de-DE");
        LanguageChanged?.Invoke();
    }

    public static string T(string key)
        => Table(Language).TryGetValue(key, out var text) || Table(Supported[0]).TryGetValue(key, out text) ? text : key;

    public static string F(string key, params object?[] args) => string.Format(Culture, T(key), args);

    /// <summary>The "one" form for a count of one, else the "other" form; {0} is the formatted count.</summary>
    public static string Plural(string key, long count)
    {
        var forms = T(key).Split('|');
        return string.Format(Culture, count == 1 || forms.Length == 1 ? forms[0] : forms[1], Number(count));
    }

    public static string Number(double value, int decimals = 0) => value.ToString("N" + decimals, Culture);

    public static string Percent(double value, int decimals = 0) => Number(value, decimals) + (Language == "en" ? "%" : " %");

    public static string Error(ApiError? error) => error is null ? T("Ov_Error_RequestFailed") : AlvefenErrorText.Describe(error);

    /// <summary>The text for a language from per-language texts, else German, else English, else any.</summary>
    public static string PickLocalized(IReadOnlyDictionary<string, string>? texts, string language)
    {
        if (texts is null || texts.Count == 0)
        {
            return "";
        }

        foreach (var code in new[] { language, Supported[0], "en" })
        {
            if (texts.TryGetValue(code, out var text) && !string.IsNullOrWhiteSpace(text))
            {
                return text.Trim();
            }
        }

        return texts.Values.FirstOrDefault(text => !string.IsNullOrWhiteSpace(text))?.Trim() ?? "";
    }

    private static IReadOnlyDictionary<string, string> Table(string language)
    {
        lock (Tables)
        {
            if (!Tables.TryGetValue(language, out var table))
            {
                using var stream = typeof(Loc).Assembly.GetManifestResourceStream($"Alvefen.Overlay.Texts.{language}.json");
                table = stream is null
                    ? new Dictionary<string, string>()
                    : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
                Tables[language] = table;
            }

            return table;
        }
    }
}
