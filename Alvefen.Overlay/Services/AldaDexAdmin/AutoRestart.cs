/*
 * Immutable settings record: time strings with a timezone, a list of warning offsets, and two
 * message texts.
 */
using System.Collections.Generic;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

public sealed record AutoRestartConfig(
    bool Enabled,
    IReadOnlyList<string> Times,
    string Timezone,
    IReadOnlyList<int> WarnSeconds,
    string WarnMessage,
    string AnnounceMessage);
