/*
 * Reserves identifiers for official knowledge pages under one shared prefix. Prefix is the
 * reserved part, and every other key starts with it, so a StartsWith(Prefix) test matches all of
 * them.
 */
namespace Alvefen.Contracts;

/// <summary>Reserved identifier prefix for official customer and owner knowledge pages.</summary>
public static class OfficialDiscordContentKeys
{
    public const string Prefix = "official.";

    /// <summary>
    /// Each key spells out "official." in full rather than building on Prefix, so changing Prefix
    /// would not change these keys; they must be edited together.
    /// </summary>
    public const string Welcome = "official.welcome";

    public const string Rules = "official.rules";

    public const string Information = "official.information";

    public const string Features = "official.features";

    public const string Downloads = "official.downloads";

    public const string Faq = "official.faq";

    public const string SupportInfo = "official.support-info";

    public const string CustomerNews = "official.customer-news";

    public const string CustomerDownloads = "official.customer-downloads";

    public const string CustomerSupport = "official.customer-support";

    public const string Status = "official.status";

    public const string Changelog = "official.changelog";

    public const string KnownIssues = "official.known-issues";

    public const string Roadmap = "official.roadmap";

    public const string BotLogs = "official.bot-logs";

    public const string LicenseLog = "official.license-log";

    public const string SystemLog = "official.system-log";
}
