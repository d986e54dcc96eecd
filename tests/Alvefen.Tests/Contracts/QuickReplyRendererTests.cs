using Alvefen.Contracts;
using Xunit;

namespace Alvefen.Tests.Contracts;

public class QuickReplyRendererTests
{
    static readonly QuickReplyContext Full = new("Rex", "rex_99", "#42", "Isle One", "2.1.0", "Mod Ann");

    [Fact]
    public void Render_fills_every_supported_placeholder()
    {
        Assert.Equal(
            "Hi Rex (rex_99), ticket #42 on Isle One, Alvefen 2.1.0. — Mod Ann",
            QuickReplyRenderer.Render("Hi {displayName} ({username}), ticket {ticketNumber} on {serverName}, Alvefen {alvefenVersion}. — {adminName}", Full));
    }

    [Fact]
    public void Render_falls_back_to_the_username_for_the_display_name_and_matches_tokens_case_insensitively()
    {
        var context = Full with { DisplayName = "  " };
        Assert.Equal("Hallo rex_99!", QuickReplyRenderer.Render("Hallo {DISPLAYNAME}!", context));
        Assert.Equal("Hallo Rex!", QuickReplyRenderer.Render("Hallo {displayname}!", Full with { DisplayName = " Rex " }));
    }

    [Fact]
    public void Render_drops_missing_values_and_unknown_tokens_and_tidies_the_whitespace()
    {
        var context = new QuickReplyContext(null, null, null, null, null, null);
        Assert.Equal("Hallo, dein Ticket ist da.", QuickReplyRenderer.Render("Hallo {displayName} ,\n\n dein {foo}Ticket {ticketNumber}  ist da .", context));
        Assert.Equal("Hallo.", QuickReplyRenderer.Render("Hallo {username}.", null));
        Assert.Equal("", QuickReplyRenderer.Render(null, Full));
        Assert.Equal("", QuickReplyRenderer.Render("", Full));
    }

    [Fact]
    public void HasPlaceholders_tells_templates_from_plain_snippets()
    {
        Assert.True(QuickReplyRenderer.HasPlaceholders("Hi {ServerName}"));
        Assert.False(QuickReplyRenderer.HasPlaceholders("Hi {unknown}"));
        Assert.False(QuickReplyRenderer.HasPlaceholders("   "));
        Assert.False(QuickReplyRenderer.HasPlaceholders(null));
    }

    [Fact]
    public void StripPlaceholders_removes_any_token()
    {
        Assert.Equal("Danke!", QuickReplyRenderer.StripPlaceholders("Danke {displayName} !"));
        Assert.Equal("", QuickReplyRenderer.StripPlaceholders(null));
    }
}
