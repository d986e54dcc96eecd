using Alvefen.Contracts;
using Xunit;

namespace Alvefen.Tests.Contracts;

public class OfficialDiscordContentCatalogTests
{
    static DiscordEmbedContent Text(string description, string? url = null) =>
        new(null, description, null, null, null, null, null, [], url is null ? [] : [new DiscordButtonContent("link.download", "Download", null!, null!, url)]);

    [Fact]
    public void Every_official_default_is_safe_fits_its_budget_and_uses_only_known_tokens()
    {
        Assert.Equal(OfficialDiscordContentCatalog.All.Count, OfficialDiscordContentCatalog.All.Select(d => d.Key).Distinct().Count());
        Assert.All(OfficialDiscordContentCatalog.All, d =>
        {
            Assert.Empty(OfficialDiscordContentCatalog.ValidateOfficial(d, d.Defaults));
            Assert.Empty(DiscordContentCatalog.Validate(d, d.Defaults));
        });
        Assert.All(OfficialDiscordContentCatalog.All.SelectMany(d => d.Placeholders), t => Assert.True(OfficialDiscordContentCatalog.Preview.ContainsKey(t), t));
    }

    [Fact]
    public void The_welcome_embed_links_support_and_download_with_the_author_and_accent_it_names()
    {
        var welcome = OfficialDiscordContentCatalog.Find("official.welcome")!;
        Assert.Equal(("Alvefen", OfficialDiscordContentCatalog.Accent), (welcome.Defaults.Author, welcome.Defaults.Color));
        Assert.Equal(["link.support-server", "link.download"], welcome.ButtonDefinitions.Select(b => b.Id));
        Assert.All(welcome.ButtonDefinitions, b => Assert.Equal(DiscordButtonKind.Link, b.Kind));
        Assert.Null(OfficialDiscordContentCatalog.Find("hub.user-panel"));
    }

    [Theory]
    [InlineData("Hallo @everyone", "@everyone")]
    [InlineData("Hallo @HERE", "@everyone")]
    [InlineData("Frag <@!80351110224678912>", "Erwähnungen")]
    [InlineData("Frag <@&80351110224678912>", "Erwähnungen")]
    [InlineData("Komm zu discord.gg/fremd", "Einladungen")]
    [InlineData("Komm zu https://discord.com/invite/fremd", "Einladungen")]
    [InlineData("Siehe http://alvefen.example", "https://")]
    public void ValidateSafety_refuses_pings_foreign_invites_and_plain_http(string description, string error) =>
        Assert.Contains(OfficialDiscordContentCatalog.ValidateSafety(Text(description)), e => e.Contains(error));

    [Fact]
    public void ValidateSafety_allows_the_own_invite_and_checks_button_urls()
    {
        Assert.Empty(OfficialDiscordContentCatalog.ValidateSafety(Text("Komm zu discord.gg/alvefen", "https://discord.gg/alvefen")));
        Assert.Single(OfficialDiscordContentCatalog.ValidateSafety(Text("ok", "https://dsc.gg/other")));
        Assert.Single(OfficialDiscordContentCatalog.ValidateSafety(Text("ok", "http://alvefen.example")));
    }

    [Fact]
    public void ValidateOfficial_counts_german_and_english_against_the_per_channel_budget()
    {
        var changelog = OfficialDiscordContentCatalog.Find("official.changelog")!;
        var errors = OfficialDiscordContentCatalog.ValidateOfficial(changelog, changelog.Defaults with { Description = new string('d', 1500) });
        Assert.Contains(errors, e => e.Contains("höchstens 1500") && e.Contains("Rest für die Live-Daten"));

        Assert.Equal(5000, OfficialDiscordContentCatalog.TotalBudget("official.status"));
        Assert.Equal(6000, OfficialDiscordContentCatalog.TotalBudget("official.rules"));
    }
}
