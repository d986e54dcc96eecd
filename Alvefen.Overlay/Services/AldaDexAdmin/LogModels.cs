/*
 * Immutable log records: a query holding type, search text and a Before value, and a page
 * returning entries, type filter options and a NextBefore string.
 */
using System.Collections.Generic;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// Type is the filter value and Label is its display text.
/// </summary>
public sealed record LogFilterOption(string Type, string Label);

public sealed record LogEntry(string Id, string Timestamp, string Text);

public sealed record LogsQuery(string Type, string Search, string Before);

public sealed record LogsPage(IReadOnlyList<LogEntry> Entries, IReadOnlyList<LogFilterOption> TypeOptions, string NextBefore);
