using Alvefen.Contracts;
using Xunit;

namespace Alvefen.Tests.Contracts;

public class CustomerEmbedTests
{
    [Fact]
    public void Validate_accepts_a_complete_embed()
    {
        var content = new CustomerEmbedContent(
            Author: "Team", Title: "Regeln", TitleUrl: "https://isle.example/rules", Description: "Sei nett.", Color: 0xFFFFFF,
            Fields: [new CustomerEmbedField("1", "Kein Spam")], Footer: "Stand 2024", ImageUrl: "https://isle.example/b.png",
            Buttons: [new CustomerEmbedButton("Website", "https://isle.example", "🌐"), new CustomerEmbedButton("", "https://isle.example/x", "<:isle:803511102246789123>")]);
        Assert.Empty(CustomerEmbedRules.Validate(content));
    }

    [Fact]
    public void Validate_refuses_an_empty_embed_but_takes_an_image_alone()
    {
        Assert.Contains(CustomerEmbedRules.Validate(new CustomerEmbedContent()), e => e.StartsWith("Das Embed ist leer"));
        Assert.Empty(CustomerEmbedRules.Validate(new CustomerEmbedContent(ThumbnailUrl: "https://isle.example/t.png")));
    }

    [Fact]
    public void Validate_reports_each_broken_discord_limit()
    {
        IReadOnlyList<string> Errors(CustomerEmbedContent c) => CustomerEmbedRules.Validate(c with { Title = c.Title ?? "T" });

        Assert.Contains(Errors(new(Title: new string('t', 257))), e => e == "Titel: höchstens 256 Zeichen (257).");
        Assert.Contains(Errors(new(TitleUrl: "http://isle.example")), e => e.StartsWith("Titel-Link"));
        Assert.Contains(Errors(new(Color: -1)), e => e.StartsWith("Farbe"));
        Assert.Contains(Errors(new(Fields: Enumerable.Repeat(new CustomerEmbedField("a", "b"), 26).ToList())), e => e == "Höchstens 25 Felder.");
        Assert.Contains(Errors(new(Fields: [new CustomerEmbedField("a", " ")])), e => e == "Feld 1: Name und Inhalt sind Pflicht.");
        Assert.Contains(Errors(new(Fields: [new CustomerEmbedField("a", new string('v', 1025))])), e => e.StartsWith("Feld 1 Inhalt"));
        Assert.Contains(Errors(new(Buttons: Enumerable.Repeat(new CustomerEmbedButton("b", "https://isle.example"), 6).ToList())), e => e == "Höchstens 5 Buttons.");
        Assert.Contains(Errors(new(Buttons: [new CustomerEmbedButton(" ", "https://isle.example")])), e => e.Contains("Beschriftung oder Emoji"));
        Assert.Contains(Errors(new(Buttons: [new CustomerEmbedButton("b", "isle.example")])), e => e.Contains("https-Adresse"));
        Assert.Contains(Errors(new(Buttons: [new CustomerEmbedButton("b", "https://isle.example", "x")])), e => e == "Button 1: ungültiges Emoji.");
        Assert.Contains(Errors(new(Description: new string('d', 4000), Fields: [new CustomerEmbedField("a", new string('v', 1000)), new CustomerEmbedField("b", new string('v', 1000))])),
            e => e.StartsWith("Zusammen höchstens 6000"));
    }

    [Theory]
    [InlineData("https://isle.example/a", true)]
    [InlineData(" https://isle.example/a ", true)]
    [InlineData("http://isle.example/a", false)]
    [InlineData("https://user@isle.example/a", false)]
    [InlineData("/relative", false)]
    [InlineData(null, false)]
    public void IsHttps_wants_a_full_https_address_without_user_info(string? url, bool ok) =>
        Assert.Equal(ok, CustomerEmbedRules.IsHttps(url));

    [Fact]
    public void IsHttps_refuses_an_overlong_address()
    {
        Assert.False(CustomerEmbedRules.IsHttps("https://isle.example/" + new string('a', CustomerEmbedRules.MaxUrl)));
    }

    [Fact]
    public void ValidateName_needs_one_to_eighty_characters()
    {
        Assert.Empty(CustomerEmbedRules.ValidateName(" Regeln "));
        Assert.Single(CustomerEmbedRules.ValidateName(" "));
        Assert.Single(CustomerEmbedRules.ValidateName(new string('n', 81)));
    }

    [Fact]
    public void Normalize_trims_texts_keeps_leading_indentation_of_the_description_and_blanks_become_null()
    {
        var n = CustomerEmbedRules.Normalize(new CustomerEmbedContent(
            Author: "  ", Title: " Titel ", Description: "  eingerückt\n  ", Footer: " f ",
            Fields: [new CustomerEmbedField(" Name ", " Wert \n", true)],
            Buttons: [new CustomerEmbedButton(" Go ", " https://isle.example ", " ")]));

        Assert.Null(n.Author);
        Assert.Equal(("Titel", "  eingerückt", "f"), (n.Title, n.Description, n.Footer));
        Assert.Equal(new CustomerEmbedField("Name", " Wert", true), n.FieldList[0]);
        Assert.Equal(new CustomerEmbedButton("Go", "https://isle.example", null), n.ButtonList[0]);
        Assert.Null(CustomerEmbedRules.Normalize(new CustomerEmbedContent(Description: " \n ")).Description);
    }

    [Fact]
    public void WithCommunity_fills_the_community_name_into_every_text()
    {
        var c = CustomerEmbedRules.WithCommunity(new CustomerEmbedContent(
            Author: "{community}", Title: "Willkommen bei {community}", Description: "{community} {other}", Footer: null,
            Fields: [new CustomerEmbedField("{community}", "x{community}")]), "Isle One");

        Assert.Equal(("Isle One", "Willkommen bei Isle One", "Isle One {other}", (string?)null), (c.Author, c.Title, c.Description, c.Footer));
        Assert.Equal(new CustomerEmbedField("Isle One", "xIsle One"), c.FieldList[0]);
    }
}
