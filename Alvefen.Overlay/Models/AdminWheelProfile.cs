/*
 * Holds settings for two radial menus: one ring with its own scale and opacity, and an admin
 * variant with separate player and general slot lists.
 */
namespace Alvefen.Overlay.Models;

public sealed class ActionWheelProfile
{
    public List<string> Slots { get; set; } = new();
    public string Mode { get; set; } = "hold";
    public double Scale { get; set; } = 1.0;
    public double Opacity { get; set; } = 0.92;

    /// <summary>
    /// Copies Slots into a new list, so adding or removing slots on the clone leaves this
    /// instance's list unchanged.
    /// </summary>
    public ActionWheelProfile Clone() => new()
    {
        Slots = new List<string>(Slots),
        Mode = Mode,
        Scale = Scale,
        Opacity = Opacity,
    };
}

// Two independent rings: player-context actions and general actions.
public sealed class AdminWheelProfile
{
    public List<string> PlayerSlots { get; set; } = new();
    public List<string> GeneralSlots { get; set; } = new();
    public string Mode { get; set; } = "hold";

    public AdminWheelProfile Clone() => new()
    {
        PlayerSlots = new List<string>(PlayerSlots),
        GeneralSlots = new List<string>(GeneralSlots),
        Mode = Mode,
    };
}
