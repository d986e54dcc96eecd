/*
 * Reads task entries from dashboard JSON and passes them, with the live data, totals and fallback
 * labels, to PrimeGoalsModel.Resolve. Also maps a task's done flag to a mark symbol and two
 * colors.
 */
using Alvefen.Overlay.Services;
using Alvefen.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.Json;

namespace Alvefen.Overlay.Utils
{
    public static class PrimeGoalsResolver
    {
        public static PrimeGoals Resolve(OverlayPrimeDto? live, JsonNode? dashboardPrime, double? dashboardCompleted, double? dashboardTotal, IReadOnlyList<string>? fallbackLabels)
        {
            return PrimeGoalsModel.Resolve(live, TasksOf(dashboardPrime), dashboardCompleted, dashboardTotal, fallbackLabels);
        }

        public static (string Mark, string Ring, string Fill, bool Done) Style(bool? done)
        {
            // Null and false both get the open-circle style.
            if (!done.GetValueOrDefault())
            {
                return ("○", "#6F7F8A", "#C6D0D7", false);
            }

            return ("✓", "#63FFA0", "#D9F7E6", true);
        }

        private static List<PrimeTaskInput> TasksOf(JsonNode? prime)
        {
            // A prime that is not an object, or tasks that are absent or not an array, give an
            // empty list.
            JsonArray? tasks = (prime as JsonObject)?["tasks"] as JsonArray;
            if (tasks == null)
            {
                return new List<PrimeTaskInput>();
            }

            // Non-object entries are skipped before numbering, so a missing index falls back to
            // the 1-based position among the kept objects. A name that is not a string becomes "",
            // and a done value that is not a bool becomes null.
            return tasks.OfType<JsonObject>().Select((JsonObject t, int i) => new PrimeTaskInput(((t["index"] as JsonValue)?.TryGetValue<int>(out var value) ?? false) ? value : (i + 1), ((t["name"] as JsonValue)?.TryGetValue<string>(out var value2) ?? false) ? value2.Trim() : "", ((t["done"] as JsonValue)?.TryGetValue<bool>(out var value3) ?? false) ? value3 : ((bool?)null))).ToList();
        }
    }
}
