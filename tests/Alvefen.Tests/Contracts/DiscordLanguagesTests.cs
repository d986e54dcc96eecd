using Alvefen.Contracts;
using Xunit;

namespace Alvefen.Tests.Contracts;

public class DiscordLanguagesTests
{
    [Fact]
    public void TryNormalize_accepts_exactly_the_two_allowed_subsets_in_any_order_and_case()
    {
        Assert.True(DiscordLanguages.TryNormalize([" PL", "en", "De "], out var withPolish));
        Assert.Same(DiscordLanguages.WithPolish, withPolish);
        Assert.True(DiscordLanguages.TryNormalize(["en", "de"], out var plain));
        Assert.Same(DiscordLanguages.Default, plain);
    }

    [Theory]
    [InlineData("de")]
    [InlineData("de,pl")]
    [InlineData("de,en,en")]
    [InlineData("")]
    public void TryNormalize_refuses_other_sets_and_leaves_the_default(string codes)
    {
        Assert.False(DiscordLanguages.TryNormalize(codes.Length == 0 ? [] : codes.Split(','), out var languages));
        Assert.Same(DiscordLanguages.Default, languages);
    }

    [Fact]
    public void TryNormalize_refuses_no_codes()
    {
        Assert.False(DiscordLanguages.TryNormalize(null!, out _));
    }

    [Theory]
    [InlineData(null, "de,en")]
    [InlineData("de,en,pl", "de,en,pl")]
    [InlineData("pl", "de,en")]
    public void Parse_never_enables_polish_from_a_missing_or_invalid_value(string? stored, string expected) =>
        Assert.Equal(expected, string.Join(",", DiscordLanguages.Parse(stored)));

    [Fact]
    public void Serialize_stores_only_the_polish_subset()
    {
        Assert.Equal("de,en,pl", DiscordLanguages.Serialize(["pl", "de", "en"]));
        Assert.Null(DiscordLanguages.Serialize(["de", "en"]));
        Assert.Null(DiscordLanguages.Serialize(["pl"]));
        Assert.Null(DiscordLanguages.Serialize(null));
    }

    [Fact]
    public void ForDto_reports_languages_only_when_polish_is_on()
    {
        Assert.Equal(DiscordLanguages.WithPolish, DiscordLanguages.ForDto("en,de,pl"));
        Assert.Null(DiscordLanguages.ForDto("de,en"));
        Assert.False(DiscordLanguages.HasPolish(null));
    }
}
