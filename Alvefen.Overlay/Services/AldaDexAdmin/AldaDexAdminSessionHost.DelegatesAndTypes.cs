/*
 * Declares the callback shapes the session host accepts for asynchronous page operations, plus
 * private holders for cached capability state, a group-limits edit, script-discovery diagnostics
 * and fetch results. None of these nested types has methods; they only carry values between the
 * host's other members.
 */
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

public sealed partial class AldaDexAdminSessionHost : IAldaDexAdminSessionHost
{
    public delegate Task<bool> EnsureWebViewReadyDelegate(CancellationToken ct);
    public delegate Task<string> ExecuteScriptDelegate(string script, CancellationToken ct);
    /// <summary>
    /// Differs from ExecuteScriptDelegate only by the correlation id passed along with the script.
    /// </summary>
    public delegate Task<string> ExecuteAsyncScriptDelegate(
        string script, string correlationId, CancellationToken ct);
    public delegate Task<bool> NavigateDelegate(string url, CancellationToken ct);
    /// <summary>
    /// Synchronous and nullable, so callers must handle a null source.
    /// </summary>
    public delegate string? GetCurrentSourceDelegate();

    private sealed partial record AccessReadResult;

    /// <summary>
    /// Public mutable fields let an existing entry be updated in place; Reason starts empty rather
    /// than null.
    /// </summary>
    private sealed class CapabilityCacheEntry
    {
        public AdminCapabilityState State;
        public DateTimeOffset FetchedAt;
        public string? Hash;
        public string? BuildId;
        public string Reason = "";
    }

    /// <summary>
    /// Rules is a dictionary keyed by string, so one edit holds at most one rule per key.
    /// </summary>
    private sealed record GroupLimitsEdit(bool Enabled, IReadOnlyDictionary<string, GroupLimitsSpeciesRule> Rules);

    private sealed class DiscoveryPerAction
    {
        public bool NameFoundInAnyScript { get; set; }
        public string? NameFoundInScriptUrl { get; set; }
        public List<string> Hashes { get; set; } = [];
    }

    private sealed class DiscoveryFetchLogEntry
    {
        public bool Ok { get; set; }
        public int Status { get; set; }
        public string? ContentType { get; set; }
        public int? TextLength { get; set; }
        public string Url { get; set; } = "";
    }

    /// <summary>
    /// Counts start at zero and the lists and map start empty, so a partly filled report needs no
    /// null checks.
    /// </summary>
    private sealed class DiscoveryReport
    {
        public int TotalDocumentScripts { get; set; }
        public int TotalPerformanceResources { get; set; }
        public int TotalCombinedUrls { get; set; }
        public int TotalAfterFilter { get; set; }
        public int UrlsScanned { get; set; }
        public int ScriptsScanned { get; set; }
        public int ScanErrorsCount { get; set; }
        public int Attempts { get; set; }
        public string ReadyState { get; set; } = "";
        public string Title { get; set; } = "";
        public List<string> ScanErrorsSample { get; set; } = [];
        public List<DiscoveryFetchLogEntry> FetchLog { get; set; } = [];
        public Dictionary<string, DiscoveryPerAction> PerAction { get; set; } = [];
    }

    /// <summary>
    /// Body is nullable, so readers must check it before use.
    /// </summary>
    private sealed class RscFetchResult
    {
        public bool HttpOk { get; set; }
        public int HttpStatus { get; set; }
        public string? ContentType { get; set; }
        public bool Redirected { get; set; }
        public bool ViaHtml { get; set; }
        public string? Body { get; set; }
    }
}
