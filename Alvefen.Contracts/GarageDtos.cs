/*
 * Decides whether a player may pack, unpack or swap a garage dino, returning a decision with a
 * code, a German message and optional current/limit values. Checks run in a fixed order and the
 * first failure wins: missing entry, no live dino, offline, then capacity for Pack, or health and
 * (for Unpack) species otherwise.
 */
namespace Alvefen.Contracts;

public static class GarageActionRules
{
    /// <summary>
    /// A computed value of 99.95 still counts as full health, though the message asks for 100%.
    /// </summary>
    public const double FullHealthPercent = 99.9;
    public const string FullCode = "garage_full";

    public static GarageActionDecision Evaluate(
        GarageAction action,
        GaragePlayerState player,
        string? storedSpecies = null,
        bool hasStoredEntry = true
    )
    {
        // Pack skips this check since it needs no stored entry; callers omitting hasStoredEntry
        // default to true and skip it too.
        if (action != GarageAction.Pack && !hasStoredEntry)
        {
            return new GarageActionDecision(
                false,
                "garage_entry_missing",
                "Dieser Garage-Eintrag existiert nicht mehr. Bitte aktualisiere die Liste.",
                null,
                null
            );
        }

        if (!player.HasLiveDino)
        {
            return new GarageActionDecision(
                false,
                "garage_no_live_dino",
                "Kein aktiver Dino erkannt.",
                null,
                null
            );
        }

        if (!player.Online)
        {
            var message = action switch
            {
                GarageAction.Pack => "Du musst online sein, um einen Dino einzuparken.",
                GarageAction.Unpack => "Du musst online sein, um einen Dino auszupacken.",
                _ => "Du musst online sein, um zu wechseln.",
            };
            return new GarageActionDecision(
                false,
                "garage_player_offline",
                message,
                null,
                null
            );
        }

        // Pack returns here, so the health and species rules apply only to the other actions.
        if (action == GarageAction.Pack)
        {
            // The null-forgiving reads hold because IsFull is true only when both Parked and
            // MaxParked have values.
            return IsFull(player)
                ? new GarageActionDecision(
                    false,
                    FullCode,
                    FullMessage(player.Parked!.Value, player.MaxParked!.Value),
                    player.Parked,
                    player.MaxParked
                )
                : GarageActionDecision.Ok;
        }

        // Unknown health fails as well; e.g. 99.84 fails and is shown as "Aktuell: 99.8%".
        if (player.HealthPercent is not { } health || health < FullHealthPercent)
        {
            return new GarageActionDecision(
                false,
                "garage_health_required",
                player.HealthPercent is { } current
                    ? $"{(action == GarageAction.Swap ? "Swap" : "Unpack")} benötigt 100% Health. Aktuell: {current:0.#}%."
                    : "100% Health benötigt.",
                player.HealthPercent,
                100
            );
        }

        // Both species are trimmed and compared case-insensitively; two null species count as
        // equal.
        if (
            action == GarageAction.Unpack
            && !string.Equals(
                player.LiveSpecies?.Trim(),
                storedSpecies?.Trim(),
                StringComparison.OrdinalIgnoreCase
            )
        )
        {
            return new GarageActionDecision(
                false,
                "garage_species_mismatch",
                $"Unpack benötigt dieselbe Species. Live: {player.LiveSpecies ?? "-"}, Garage: {storedSpecies ?? "-"}",
                null,
                null
            );
        }

        return GarageActionDecision.Ok;
    }

    /// <summary>
    /// If either count is null the garage is never treated as full.
    /// </summary>
    public static bool IsFull(GaragePlayerState player) =>
        player.Parked is { } parked
        && player.MaxParked is { } max
        && parked >= max;

    public static string FullMessage(int parked, int max) =>
        $"Deine Garage ist voll ({parked}/{max}). Wie viele Dinos du parken kannst, legt der Server über deine Discord-Rollen fest.";

    /// <summary>
    /// Returns null for a non-positive maximum or non-finite health; e.g. 45 of 50 gives 90, and 60
    /// of 50 clamps to 100.
    /// </summary>
    public static double? HealthPercent(double health, double maxHealth)
    {
        return maxHealth > 0 && double.IsFinite(health)
            ? Math.Clamp(health / maxHealth * 100, 0, 100)
            : null;
    }
}
