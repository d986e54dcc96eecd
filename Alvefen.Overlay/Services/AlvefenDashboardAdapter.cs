using System.Linq;
using System.Text.Json.Nodes;
using Alvefen.Contracts;
using Alvefen.Overlay.Utils;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Converts a <see cref="CurrentPlayerResponseDto"/> into the JSON shape the Alvefen overlay HTML
/// dashboard consumes. Every node stays optional — unknown data simply stays out.
/// </summary>
public static class AlvefenDashboardAdapter
{
    // Vitals arrive as absolute game values; the HTML scales them against 1.000.
    internal static double Ratio(double value, double max) => Math.Clamp(value / max, 0, 1);

    /// <summary>
    /// Always returns a JsonObject. A null response still yields "online": false and an empty
    /// "user" object, which the HTML shows as the offline screen.
    /// </summary>
    public static JsonNode Build(CurrentPlayerResponseDto? currentPlayer)
    {
        var root = new JsonObject();
        var player = currentPlayer?.Player;

        // player.SteamId64 is optional — only emit its node for real values,
        // never JSON null.
        if (!string.IsNullOrWhiteSpace(player?.SteamId64))
        {
            root["steamId"] = player.SteamId64;
        }

        // No null fallbacks: a permanent Player ALWAYS serializes `online` — false when the
        // API reports no online state, never JSON null (Q14). An absent player (live offline)
        // is a valid state; the HTML renders a clean offline screen.
        root["online"] = player?.Online ?? false;

        // The HTML dashboard consumes the identity via  user.globalName  (its preview stub is
        // shaped that way) — keep that exact nesting so the real panel name works. Each field is
        // independently optional: no fallback string here.
        var user = new JsonObject();
        if (!string.IsNullOrWhiteSpace(player?.DisplayName))
        {
            user["globalName"] = player.DisplayName;
        }

        if (!string.IsNullOrWhiteSpace(player?.DiscordId))
        {
            user["id"] = player.DiscordId;
        }

        // "user" is attached even when empty, so the HTML can read user.globalName without
        // checking that "user" exists.
        root["user"] = user;

        // Server name: use EXACTLY what our own gateway delivered (ServerContext, fetched for this
        // Steam id).
        var serverName = ServerContext.Current.Server?.Name;
        if (!string.IsNullOrWhiteSpace(serverName))
        {
            root["server"] = new JsonObject { ["name"] = serverName };
        }

        // Character-level readouts live under the active character (Q13: online/position/
        // steamId64/discordId/displayName are the only permanent player-level fields).
        var ch = player?.Character;
        JsonObject? jCurrentDino = null;
        // ch is read from player, so player is non-null inside this block; the player! below
        // depends on that.
        if (ch != null)
        {
            // Vitals: the HTML scales raw values against 1.000, so normalise against the reported
            // maximum. maxStamina is never known client-side and stays absent.
            var vitals = ch.Vitals;
            // A maximum of 0 or less gives a JSON null, so Ratio never divides by zero. Health 150
            // of max 600 gives 0.25, and an overfilled value clamps to 1.
            jCurrentDino = new JsonObject
            {
                ["species"] = ch.Species,
                // Female is tri-state (null = unknown) — unknown renders as "-".
                ["gender"] = ch.Female == true ? "female" : ch.Female == false ? "male" : "-",
                ["growth"] = ch.Growth,
                ["health"] = vitals.MaxHealth > 0 ? Ratio(vitals.Health, vitals.MaxHealth) : null,
                ["hunger"] = vitals.MaxHunger > 0 ? Ratio(vitals.Hunger, vitals.MaxHunger) : null,
                ["thirst"] = vitals.MaxThirst > 0 ? Ratio(vitals.Thirst, vitals.MaxThirst) : null,
                // Absolute values (the dino panel shows them where the game shows a number); maxStamina
                // itself remains unknown — the HTML falls back to its fill-proportional rendering then.
                ["vitals"] = new JsonObject
                {
                    ["health"] = vitals.MaxHealth > 0 ? vitals.Health : null,
                    ["maxHealth"] = vitals.MaxHealth > 0 ? vitals.MaxHealth : null,
                    ["hunger"] = vitals.MaxHunger > 0 ? vitals.Hunger : null,
                    ["maxHunger"] = vitals.MaxHunger > 0 ? vitals.MaxHunger : null,
                    ["thirst"] = vitals.MaxThirst > 0 ? vitals.Thirst : null,
                    ["maxThirst"] = vitals.MaxThirst > 0 ? vitals.MaxThirst : null
                },
                ["isElder"] = ch.Prime.IsElder,
                ["isPrime"] = PrimeGoalsModel.IsPrime(ch.Prime.IsElder, ch.Prime.Required, ch.Prime.Completed)
            };

            // The dino's position: the player's position, else its flat X/Y/Z mirror.
            if (player!.Position is { } pos)
            {
                jCurrentDino["x"] = pos.X;
                jCurrentDino["y"] = pos.Y;
                jCurrentDino["z"] = pos.Z;
            }
            else if (player.PositionX != null)
            {
                // The flat mirror is used only when PositionX is set. PositionY and PositionZ are
                // copied as they are and may be null.
                jCurrentDino["x"] = player.PositionX;
                jCurrentDino["y"] = player.PositionY;
                jCurrentDino["z"] = player.PositionZ;
            }

            // "currentDino" and all prime nodes are left out when there is no active character.
            root["currentDino"] = jCurrentDino;

            // Prime goals: checkbox chips with a completed/total score.
            var primeTotal = ch.Prime.Total > 0 ? ch.Prime.Total : ch.Prime.Required;
            // Total falls back to Required when it is 0 or less. For example, Total 0 with
            // Required 5 gives a score of 0/5.
            root["primeCompleted"] = ch.Prime.Completed;
            root["primeTotal"] = primeTotal;
            // The same completed/total values are sent both flat and nested under "prime", so both
            // shapes stay populated.
            root["prime"] = new JsonObject
            {
                ["completed"] = ch.Prime.Completed,
                ["total"] = primeTotal,
                ["tasks"] = new JsonArray(ch.Prime.Quests
                    .OrderBy(q => q.Index)
                    .Select(q => (JsonNode)new JsonObject
                    {
                        // Tasks are sorted by Index, so chip order does not depend on the order of
                        // the incoming Quests list.
                        ["index"] = q.Index,
                        ["name"] = q.Name,
                        ["done"] = q.Done
                    })
                    .ToArray())
            };
        }

        return root;
    }
}
