using Alvefen.Contracts;
using Xunit;

namespace Alvefen.Tests.Contracts;

public class DiscordContentCatalogTests
{
    static DiscordContentDefinitionInfo Def(string key) => DiscordContentCatalog.Find(key)!;

    static DiscordEmbedContent Empty() => new(null, null, null, null, null, null, null, [], []);

    [Fact]
    public void Every_catalog_default_passes_its_own_validation_with_and_without_polish()
    {
        Assert.Equal(DiscordContentCatalog.All.Count, DiscordContentCatalog.All.Select(d => d.Key).Distinct().Count());
        Assert.All(DiscordContentCatalog.All, d =>
        {
            Assert.Empty(DiscordContentCatalog.Validate(d, d.Defaults));
            Assert.Empty(DiscordContentCatalog.Validate(d, d.Defaults, DiscordLanguages.WithPolish));
            Assert.All(d.Defaults.Buttons, b => Assert.Contains(d.ButtonDefinitions, x => x.Id == b.Id));
        });
        Assert.Null(DiscordContentCatalog.Find("nope"));
    }

    [Fact]
    public void Merge_lays_stored_texts_over_the_defaults_and_keeps_defaults_for_blank_ones()
    {
        var def = Def("ticket.panel");
        Assert.Same(def.Defaults, DiscordContentCatalog.Merge(def, null));

        var merged = DiscordContentCatalog.Merge(def, Empty() with
        {
            Title = "Hilfe?", Description = " ", Color = 0x123456,
            Buttons = [new DiscordButtonContent("ticket.create", "Los", " ", null!, null!), new DiscordButtonContent("extra", "x", "", "", "")],
        });

        Assert.Equal("Hilfe?", merged.Title);
        Assert.Equal(def.Defaults.Description, merged.Description);
        Assert.Equal(0x123456, merged.Color);
        var button = Assert.Single(merged.Buttons);
        Assert.Equal(("ticket.create", "Los", "🎫", "Primary"), (button.Id, button.Label, button.Emoji, button.Style));
        // The German title changed, so the standard Polish one no longer fits; the untouched description keeps it.
        Assert.Null(merged.TitlePl);
        Assert.Equal(def.Defaults.DescriptionPl, merged.DescriptionPl);
        Assert.Null(merged.Buttons[0].LabelPl);
    }

    [Fact]
    public void Merge_keeps_the_standard_polish_when_the_german_text_equals_the_standard_and_prefers_an_own_polish()
    {
        var def = Def("ticket.panel");
        var merged = DiscordContentCatalog.Merge(def, Empty() with { Title = def.Defaults.Title + " ", Footer = "Neu", FooterPl = "Nowy" });
        Assert.Equal(def.Defaults.TitlePl, merged.TitlePl);
        Assert.Equal("Nowy", merged.FooterPl);
    }

    [Fact]
    public void Merge_takes_stored_fields_only_where_the_template_allows_them_inheriting_the_translations_by_position()
    {
        var userPanel = Def("hub.user-panel");
        var standard = userPanel.Defaults.Fields[1];
        var fields = DiscordContentCatalog.Merge(userPanel, Empty() with
        {
            Fields =
            [
                new DiscordFieldContent("Eins", "Neu", true),
                new DiscordFieldContent(standard.Name, "Geändert", true),
                new DiscordFieldContent("Drei", "Feld", false, NamePl: "Trzy"),
            ],
        }).Fields;
        Assert.Equal(3, fields.Count);
        Assert.Equal(standard.ValueEn, fields[1].ValueEn);
        Assert.Null(fields[1].ValuePl);
        Assert.Equal(standard.NamePl, fields[1].NamePl);
        Assert.Equal(("Trzy", (string?)null), (fields[2].NamePl, fields[2].ValueEn));

        var listing = Def("marketplace.listing");
        var merged = DiscordContentCatalog.Merge(listing, Empty() with { Fields = [new DiscordFieldContent("a", "b", false)], ImageUrl = "https://x.example/a.png" });
        Assert.Same(listing.Defaults.Fields, merged.Fields);
        Assert.Null(merged.ImageUrl);
    }

    [Fact]
    public void MissingPolish_names_overridden_texts_with_a_distinct_english_but_no_polish()
    {
        var def = Def("ticket.panel");
        Assert.Empty(DiscordContentCatalog.MissingPolish(def, null));
        var missing = DiscordContentCatalog.MissingPolish(def, Empty() with
        {
            Title = "Hilfe gesucht?", Description = "Neu", DescriptionPl = "Nowy",
            Buttons = [new DiscordButtonContent("ticket.create", "Öffnen", null!, null!, null!)],
        });
        Assert.Equal(["title", "button:ticket.create"], missing);
        Assert.Equal("Button „Ticket erstellen“", DiscordContentCatalog.MissingPolishLabel(def, missing[1]));
        Assert.Equal("Feld 3", DiscordContentCatalog.MissingPolishLabel(def, "field:3"));
        Assert.Equal("Titel", DiscordContentCatalog.MissingPolishLabel(def, "title"));
        Assert.Equal("other", DiscordContentCatalog.MissingPolishLabel(def, "other"));
    }

    [Fact]
    public void Compose_joins_german_and_english_and_adds_polish_only_when_asked()
    {
        var def = Def("ticket.panel").Defaults;
        var deEn = DiscordContentCatalog.Compose(def);
        Assert.Equal("Du brauchst Hilfe? / Need help?", deEn.Title);
        Assert.Equal("Ticket erstellen / Create ticket", deEn.Buttons[0].Label);
        Assert.Null(deEn.TitleEn);

        var withPl = DiscordContentCatalog.Compose(def, DiscordLanguages.WithPolish);
        Assert.Equal("Du brauchst Hilfe? / Need help? / Potrzebujesz pomocy?", withPl.Title);
        Assert.Contains(DiscordContentCatalog.FlagPl, withPl.Description);

        var tooLong = def with { DescriptionPl = new string('p', DiscordContentCatalog.MaxDiscordDescription) };
        Assert.Equal(deEn.Description, DiscordContentCatalog.Compose(tooLong, DiscordLanguages.WithPolish).Description);
    }

    [Fact]
    public void Pair_joins_distinct_versions_within_the_limit_or_keeps_the_first()
    {
        Assert.Equal("Hallo / Hello", DiscordContentCatalog.Pair(" Hallo ", "Hello", 80));
        Assert.Equal("Hallo", DiscordContentCatalog.Pair("Hallo", "hallo", 80));
        Assert.Equal("Hallo", DiscordContentCatalog.Pair("Hallo", "Hello", 10));
        Assert.Equal("A / B / c", DiscordContentCatalog.Pair("A", "B", "c ", 80));
        Assert.Equal("A / B", DiscordContentCatalog.Pair("A", "a", "B", 80));
        Assert.Equal("A", DiscordContentCatalog.Pair("A", "B", "C", 5));
        Assert.Null(DiscordContentCatalog.Pair(null, " ", null, 80));
    }

    [Fact]
    public void Sections_puts_short_texts_on_one_line_long_ones_in_blocks_and_appends_the_shared_text()
    {
        var de = DiscordContentCatalog.FlagDe;
        var en = DiscordContentCatalog.FlagEn;
        Assert.Equal($"{de} Hallo · {en} Hello\n\nGemeinsam", DiscordContentCatalog.Sections("Hallo", "Hello", " Gemeinsam "));
        Assert.Equal($"{de} Zeile\nzwei\n\n{en} Line", DiscordContentCatalog.Sections("Zeile\nzwei", "Line", null));
        Assert.Equal($"{de} {new string('d', 60)}\n\n{en} {new string('e', 60)}", DiscordContentCatalog.Sections(new string('d', 60), new string('e', 60), null));
        Assert.Equal("Gemeinsam", DiscordContentCatalog.Sections(null, " ", "Gemeinsam"));
    }

    [Fact]
    public void Stack_sets_the_translation_in_italics_unless_a_line_has_markdown()
    {
        Assert.Equal("Hallo\n*Hello*\n**Bold**", DiscordContentCatalog.Stack("Hallo", "Hello\n**Bold**"));
        Assert.Equal("Hallo\n*Hello*\n*Cześć*", DiscordContentCatalog.Stack("Hallo", "Hello", "Cześć"));
        Assert.Equal("Hi", DiscordContentCatalog.Stack(null, " Hi "));
    }

    [Fact]
    public void Validate_reports_each_broken_limit()
    {
        var panel = Def("ticket.panel");
        string[] Errors(DiscordContentDefinitionInfo d, DiscordEmbedContent c) => DiscordContentCatalog.Validate(d, c).ToArray();

        Assert.Contains(Errors(panel, Empty() with { Title = new string('t', 257) }), e => e.StartsWith("Titel (DE): höchstens 256"));
        Assert.Contains(Errors(panel, Empty() with { Footer = "{brand} {server}" }), e => e.Contains("unbekannter Platzhalter {server}"));
        Assert.Contains(Errors(panel, Empty() with { Color = 0x1000000 }), e => e.StartsWith("Farbe"));
        Assert.Contains(Errors(panel, Empty() with { ThumbnailUrl = "http://x.example/a.png" }), e => e.StartsWith("Thumbnail"));
        Assert.Contains(Errors(Def("marketplace.listing"), Empty() with { ImageUrl = "https://x.example/a.png" }), e => e.StartsWith("Bilder"));
        Assert.Contains(Errors(Def("marketplace.listing"), Empty() with { Fields = [new("a", "b", false)] }), e => e.StartsWith("Felder: für diese"));
        Assert.Contains(Errors(panel, Empty() with { Fields = Enumerable.Repeat(new DiscordFieldContent("a", "b", false), 11).ToList() }), e => e == "Felder: höchstens 10.");
        Assert.Contains(Errors(panel, Empty() with { Fields = [new(" ", "b", false)] }), e => e.StartsWith("Felder: Name und Inhalt"));
        Assert.Contains(Errors(panel, Empty() with { Fields = [new("a", new string('x', 600), false, null, new string('y', 600))] }), e => e.Contains("DE + EN zusammen"));
        Assert.Contains(Errors(panel, Empty() with { Description = new string('d', 3000), DescriptionEn = new string('e', 1500) }), e => e.StartsWith("Beschreibung DE + EN"));
    }

    [Fact]
    public void Validate_checks_buttons_against_the_template()
    {
        var userPanel = Def("hub.user-panel");
        IReadOnlyList<string> Check(DiscordButtonContent b) => DiscordContentCatalog.Validate(userPanel, Empty() with { Buttons = [b] });

        Assert.Empty(Check(new("link.player-panel", "Panel", "🌐", null!, "https://panel.example")));
        Assert.Contains(Check(new("new.button", "x", null!, null!, null!)), e => e.Contains("gibt es in dieser Vorlage nicht"));
        Assert.Contains(Check(new("link.player-panel", "Panel", null!, null!, "http://panel.example")), e => e.EndsWith("nur https-URLs."));
        Assert.Contains(Check(new("link.start", "Los", null!, "Link", null!)), e => e.Contains("Stil muss"));
        Assert.Contains(Check(new("link.start", "Los", null!, "Primary", "https://x.example")), e => e.Contains("keine URL"));
        Assert.Contains(Check(new("link.start", new string('l', 81), null!, null!, null!)), e => e.Contains("(DE) höchstens 80"));
        Assert.Contains(Check(new("link.start", "Los", "abc", null!, null!)), e => e.Contains("kein Emoji"));
    }

    [Fact]
    public void Validate_with_polish_counts_the_brand_at_its_longest_against_the_budget()
    {
        var listing = Def("marketplace.listing");
        var content = Empty() with { Description = "{brand} " + new string('d', 1600), DescriptionEn = new string('e', 1600), DescriptionPl = new string('p', 1700) };
        Assert.DoesNotContain(DiscordContentCatalog.Validate(listing, content), e => e.Contains("PL"));
        var errors = DiscordContentCatalog.Validate(listing, content, DiscordLanguages.WithPolish);
        Assert.Contains(errors, e => e.StartsWith("Beschreibung DE + EN + PL"));
        Assert.Contains(errors, e => e.Contains("höchstens 5000"));
    }

    [Fact]
    public void Helpers_fill_placeholders_and_convert_colours_and_lengths()
    {
        Assert.Equal("Hi COMMUNITY {x}", DiscordContentCatalog.Fill("Hi {brand} {x}", new Dictionary<string, string> { ["brand"] = "COMMUNITY" }));
        Assert.Null(DiscordContentCatalog.Fill(null, new Dictionary<string, string>()));
        Assert.Equal("#00FF0A", DiscordContentCatalog.ColorHex(0x00FF0A));
        Assert.Equal("", DiscordContentCatalog.ColorHex(null));
        Assert.Equal(0xF5901E, DiscordContentCatalog.ParseColor(" #f5901e "));
        Assert.Null(DiscordContentCatalog.ParseColor("#FFF"));
        Assert.Null(DiscordContentCatalog.ParseColor("#GGGGGG"));
        Assert.Equal(2 + 2 * 40, DiscordContentCatalog.BrandLength("{brand}: {brand}"));
        Assert.Equal(5000, DiscordContentCatalog.TotalBudget("marketplace.listing"));
        Assert.Equal(DiscordContentCatalog.MaxEmbedTotal, DiscordContentCatalog.TotalBudget("ticket.panel"));
    }

    [Theory]
    [InlineData("🦖", true)]
    [InlineData("ℹ\uFE0F", true)]
    [InlineData("1\uFE0F\u20E3", true)]
    [InlineData("🇩🇪", true)]
    [InlineData("⌚", true)]
    [InlineData("<:alvefen:803511102246789123>", true)]
    [InlineData("<:alvefen:123>", false)]
    [InlineData("🦖🦖", false)]
    [InlineData("a", false)]
    public void DiscordEmoji_accepts_one_unicode_emoji_or_a_custom_emoji(string value, bool valid) =>
        Assert.Equal(valid, DiscordEmoji.IsValid(value));
}
