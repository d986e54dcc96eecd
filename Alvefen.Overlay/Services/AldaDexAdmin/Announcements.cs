/*
 * Immutable records for announcements: a page state wraps a read-only list of stored entries.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

public sealed record Announcement(
    string Id,
    string Title,
    string Message,
    int IntervalSec,
    int DurationSec,
    bool Enabled,
    string LastSentAt);

public sealed record AnnouncementsPageState(IReadOnlyList<Announcement> Announcements);

/// <summary>
/// The draft leaves out Id and LastSentAt and holds only the editable fields.
/// </summary>
public sealed record AnnouncementDraft(
    string Title,
    string Message,
    int IntervalSec,
    int DurationSec,
    bool Enabled);
