using System;
using System.Collections.Generic;
using System.Linq;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services.AldaDexAdmin
{
    /// <summary>
    /// Maps the population and group-limit page state into the server-facing mirror shapes and
    /// remembers what has been pushed per server + part, so an unchanged side is pushed again
    /// only after <see cref="RepeatAfter"/>.
    /// </summary>
    public static class ServerLimitsMirrorSync
    {
        /// <summary>
        /// LastPushed is a plain Dictionary shared by all callers, so every access takes this lock.
        /// </summary>
        private static readonly object Gate = new();
        private static readonly Dictionary<string, (string Signature, DateTimeOffset At)> LastPushed = new();

        /// <summary>Minimum gap before an unchanged side is pushed again.</summary>
        public static readonly TimeSpan RepeatAfter = TimeSpan.FromMinutes(4.5);

        /// <summary>Re-evaluation cadence over both mirrors.</summary>
        public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);

        public static MirrorPopulationDto ToMirror(PopulationPageState state)
        {
            // With an empty species list the rule keys give the order. A species without a rule is
            // mirrored as enabled, count mode, cap 0, and negative caps become 0.
            var order = state.Species.Count > 0 ? state.Species : state.Config.Rules.Keys.ToList();
            return new MirrorPopulationDto(
                state.Config.Enabled,
                order.Select(name => state.Config.Rules.TryGetValue(name, out var r)
                        ? new MirrorPopulationSpeciesDto(
                            name,
                            r.Enabled,
                            NormalizeCapMode(r.CapMode),
                            Math.Max(0, r.Cap))
                        : new MirrorPopulationSpeciesDto(name, true, "count", 0))
                    .ToList());
        }

        public static MirrorGroupLimitsDto ToMirror(GroupLimitsPageState state)
        {
            // Ordering works as on the population side. A missing rule is mirrored inactive with
            // cap 0, and caps are clamped to 0..100, so 150 is sent as 100.
            var order = state.Species.Count > 0 ? state.Species : state.Rules.Keys.ToList();
            return new MirrorGroupLimitsDto(
                state.Enabled,
                order.Select(name => state.Rules.TryGetValue(name, out var r)
                        ? new MirrorGroupLimitSpeciesDto(name, r.Active, Math.Clamp(r.Cap, 0, 100))
                        : new MirrorGroupLimitSpeciesDto(name, false, 0))
                    .ToList());
        }

        /// <summary>
        /// Anything other than "percent" in any casing, null included, becomes "count".
        /// </summary>
        private static string NormalizeCapMode(string? mode) =>
            string.Equals(mode, "percent", StringComparison.OrdinalIgnoreCase)
                ? "percent"
                : "count";

        /// <summary>
        /// True when this exact side snapshot is due for a push (new snapshot, or the last push
        /// lies at least <see cref="RepeatAfter"/> back); records the push.
        /// </summary>
        public static bool ShouldPush(Guid alvefenServerId, string part, string signature, DateTimeOffset now)
        {
            lock (Gate)
            {
                // "N" formats the id as 32 hex digits without hyphens, so keys read "<id>:<part>".
                var key = alvefenServerId.ToString("N") + ":" + part;
                // RepeatAfter (4.5 min) is shorter than RefreshInterval (5 min), so an unchanged
                // side is pushed again on every refresh, even when a tick runs a little early.
                if (LastPushed.TryGetValue(key, out var last) && last.Signature == signature && now - last.At < RepeatAfter)
                    return false;
                // The push is recorded as soon as true is returned. If the push then fails, the
                // same signature stays held back until RepeatAfter passes or Forget clears it.
                LastPushed[key] = (signature, now);
                return true;
            }
        }

        /// <summary>Forgets a server's recorded push for one part.</summary>
        public static void Forget(Guid alvefenServerId, string part)
        {
            lock (Gate) LastPushed.Remove(alvefenServerId.ToString("N") + ":" + part);
        }

        public static void ForgetForTests()
        {
            lock (Gate) LastPushed.Clear();
        }

        /// <summary>Canonical signature of a population side (enabled + species in list order).</summary>
        public static string Signature(MirrorPopulationDto p) =>
            p.Enabled + "|" + string.Join(";", p.Species.Select(s => $"{s.Species},{s.Enabled},{s.CapMode},{s.Cap}"));

        /// <summary>Canonical signature of the Group-Limits side.</summary>
        public static string Signature(MirrorGroupLimitsDto g) =>
            g.Enabled + "|" + string.Join(";", g.Species.Select(s => $"{s.Species},{s.Active},{s.Cap}"));
    }
}
