/*
 * Describes one palette item: positional fields give its identity, kind, section and display text,
 * and init-only properties add optional context.
 */
using System;
using System.Collections.Generic;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

public sealed record AdminPaletteEntry(string Id, AdminPaletteKind Kind, AdminPaletteSection Section, string Title, string Detail, string Glyph, bool Enabled = true)
{
    public string SteamId { get; init; }
    public string Tab { get; init; }
    public string Group { get; init; }
    public string Sub { get; init; }
    public bool? Online { get; init; }
    /// <summary>
    /// The empty-array default keeps Terms non-null when an entry gives no terms.
    /// </summary>
    public IReadOnlyList<string> Terms { get; init; } = Array.Empty<string>();
}
