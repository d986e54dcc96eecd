using System.Text.Json;
using System.Text.RegularExpressions;
using Alvefen.Overlay.Services;
using Xunit;

// Loc, the settings paths and the update data root are process-wide: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alvefen.Tests.Overlay;

public sealed class LocTests : IDisposable
{
    public LocTests() => Loc.SetLanguage("de");

    public void Dispose() => Loc.SetLanguage("de");

    [Fact]
    public void Texts_come_from_the_active_language_table_and_switching_announces_itself()
    {
        var changes = 0;
        Action onChange = () => changes++;
        Loc.LanguageChanged += onChange;
        try
        {
            Assert.Equal("Die Anfrage ist fehlgeschlagen.", Loc.T("Ov_Error_RequestFailed"));
            Loc.SetLanguage("EN ");
            Assert.Equal("en", Loc.Language);
            Assert.Equal("The request failed.", Loc.T("Ov_Error_RequestFailed"));
            Loc.SetLanguage("en");
            Assert.Equal(1, changes);
        }
        finally
        {
            Loc.LanguageChanged -= onChange;
        }
    }

    [Theory]
    [InlineData(null, "de")]
    [InlineData("fr", "de")]
    [InlineData(" En", "en")]
    public void Resolve_keeps_supported_languages_and_defaults_to_german(string? setting, string expected)
        => Assert.Equal(expected, Loc.Resolve(setting));

    [Fact]
    public void A_key_no_table_holds_shows_as_itself()
        => Assert.Equal("No_Such_Key", Loc.T("No_Such_Key"));

    [Fact]
    public void Formatting_fills_placeholders_and_follows_the_language_culture()
    {
        Assert.Equal("Deine Garage ist voll (3/15).", Loc.F("Ov_Error_GarageFullCount", 3, 15));
        Assert.Equal("vor 1 Tag", Loc.Plural("Time_DaysAgo", 1));
        Assert.Equal("vor 1.234 Tagen", Loc.Plural("Time_DaysAgo", 1234));
        Assert.Equal("12,5 %", Loc.Percent(12.5, 1));

        Loc.SetLanguage("en");
        Assert.Equal("2 quests", Loc.Plural("Quest_Count", 2));
        Assert.Equal("1,234.5", Loc.Number(1234.5, 1));
        Assert.Equal("50%", Loc.Percent(50));
    }

    [Fact]
    public void Errors_show_the_server_message_or_the_generic_text()
    {
        Assert.Equal(Loc.T("Ov_Error_RequestFailed"), Loc.Error(null));
        Assert.Equal("Kaputt.", Loc.Error(new ApiError("whatever", "Kaputt.")));
    }

    [Fact]
    public void PickLocalized_prefers_the_language_then_german_then_english()
    {
        var notes = new Dictionary<string, string> { ["de"] = " Neu ", ["en"] = "New" };
        Assert.Equal("New", Loc.PickLocalized(notes, "en"));
        Assert.Equal("Neu", Loc.PickLocalized(notes, "fr"));
        Assert.Equal("Nouveau", Loc.PickLocalized(new Dictionary<string, string> { ["fr"] = "Nouveau" }, "en"));
        Assert.Equal("", Loc.PickLocalized(null, "de"));
    }

    [Fact]
    public void Both_tables_hold_the_same_keys_with_the_same_placeholders()
    {
        var tables = Loc.Supported.ToDictionary(code => code, code =>
        {
            using var stream = typeof(Loc).Assembly.GetManifestResourceStream($"Alvefen.Overlay.Texts.{code}.json")!;
            return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
        });
        static string Shape(string text) => string.Join(",", Regex.Matches(text, @"\{\d+\}|\|").Select(m => m.Value).Order());
        Assert.True(tables["de"].Count > 2000);
        Assert.Equal(tables["de"].Keys.Order(), tables["en"].Keys.Order());
        Assert.All(tables["de"], entry => Assert.Equal(Shape(entry.Value), Shape(tables["en"][entry.Key])));
    }
}
