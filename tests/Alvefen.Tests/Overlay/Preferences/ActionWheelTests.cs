using Alvefen.Overlay.Models;
using Alvefen.Overlay.Preferences;
using Xunit;

namespace Alvefen.Tests.Overlay.Preferences;

public class ActionWheelTests
{
    const double Radius = 100;

    [Fact]
    public void A_saved_wheel_is_normalized_and_the_slot_under_the_pointer_runs_on_close()
    {
        var wheel = ActionWheelRules.Normalize(new ActionWheelProfile
        {
            Slots = ["map", " shop ", "nope", "map", "", "support"],
            Mode = "toggle",
            Scale = 9,
            Opacity = double.NaN,
        });

        Assert.Equal(["map", "shop", "", "", "", "support", "", ""], wheel.Slots);
        Assert.Equal(("toggle", 1.4, 0.92), (wheel.Mode, wheel.Scale, wheel.Opacity));

        // Pointer straight right of the centre: segment 2 of 8 (clockwise from the top).
        var hovered = ActionWheelRules.SegmentAt(60, 0, wheel.Slots.Count, Radius);
        Assert.Equal(2, hovered);
        Assert.Null(ActionWheelRules.ActionOnClose(wheel.Slots, hovered, _ => true));

        var bottomLeft = ActionWheelRules.SegmentAt(-50, 50, wheel.Slots.Count, Radius);
        Assert.Equal(5, bottomLeft);
        Assert.Equal("support", ActionWheelRules.ActionOnClose(wheel.Slots, bottomLeft, _ => true));
        Assert.Null(ActionWheelRules.ActionOnClose(wheel.Slots, bottomLeft, id => id != "support"));
        Assert.Null(ActionWheelRules.ActionOnClose(wheel.Slots, -1, _ => true));
    }

    [Fact]
    public void Normalize_fills_an_empty_wheel_with_the_defaults_and_keeps_admin_rings_to_their_catalogs()
    {
        var empty = ActionWheelRules.Normalize((ActionWheelProfile)null!);
        Assert.Equal(ActionWheelCatalog.DefaultPlayerSlots, empty.Slots);
        Assert.Equal(("hold", 1.0, 0.92), (empty.Mode, empty.Scale, empty.Opacity));
        Assert.Equal(0.75, ActionWheelRules.Normalize(new ActionWheelProfile { Slots = ["map"], Scale = 0.1 }).Scale);

        var admin = ActionWheelRules.Normalize(new AdminWheelProfile
        {
            PlayerSlots = [ActionWheelCatalog.PlayerKick, ActionWheelCatalog.AdminMap],
            GeneralSlots = [],
            Mode = "Toggle",
        });
        Assert.Equal([ActionWheelCatalog.PlayerKick, "", "", "", "", "", "", ""], admin.PlayerSlots);
        Assert.Equal(ActionWheelCatalog.DefaultAdminGeneralSlots, admin.GeneralSlots);
        Assert.Equal("hold", admin.Mode);
    }

    [Fact]
    public void NormalizeSlots_keeps_exactly_eight_slots()
    {
        var nine = Enumerable.Repeat("", 8).Append("map").ToList();
        Assert.Equal(Enumerable.Repeat("", 8), ActionWheelRules.NormalizeSlots(nine, ActionWheelCatalog.Player, ActionWheelCatalog.DefaultPlayerSlots));
    }

    [Fact]
    public void Assign_and_Move_never_leave_an_action_in_two_slots_or_leave_the_ring()
    {
        var slots = ActionWheelCatalog.DefaultPlayerSlots;

        var assigned = ActionWheelRules.Assign(slots, 0, "map");
        Assert.Equal("map", assigned[0]);
        Assert.Single(assigned, id => id == "map");
        Assert.Equal(slots.Count, assigned.Count);

        var cleared = ActionWheelRules.Assign(slots, 1, "");
        Assert.Equal("", cleared[1]);
        Assert.Equal(slots.Where((_, i) => i != 1), cleared.Where((_, i) => i != 1));
        Assert.Equal(slots, ActionWheelRules.Assign(slots, 8, "map"));

        var moved = ActionWheelRules.Move(slots, 0, 1);
        Assert.Equal((slots[1], slots[0]), (moved[0], moved[1]));
        Assert.Equal(slots, ActionWheelRules.Move(slots, 7, 1));
    }

    [Theory]
    [InlineData(0, -60, 8, false, 0)]     // straight up
    [InlineData(-10, -60, 8, false, 0)]   // a little left of up wraps to segment 0
    [InlineData(10, 10, 8, false, -1)]    // inside the dead zone
    [InlineData(0, -150, 8, false, 0)]    // beyond the ring is fine while the wheel is held
    [InlineData(0, -150, 8, true, -1)]    // but not with the outer limit
    [InlineData(double.NaN, 0, 8, false, -1)]
    [InlineData(0, -60, 0, false, -1)]
    public void SegmentAt_counts_clockwise_from_the_top_outside_the_dead_zone(double dx, double dy, int count, bool limitOuter, int expected) =>
        Assert.Equal(expected, ActionWheelRules.SegmentAt(dx, dy, count, Radius, limitOuter: limitOuter));

    [Fact]
    public void SegmentAngles_centre_each_segment_on_its_direction()
    {
        Assert.Equal((-22.5, 22.5), ActionWheelRules.SegmentAngles(0, 8));
        Assert.Equal((67.5, 112.5), ActionWheelRules.SegmentAngles(2, 8));
    }

    [Fact]
    public void Catalog_finds_actions_of_every_ring_by_exact_id()
    {
        Assert.True(ActionWheelCatalog.Find(ActionWheelCatalog.PlayerSlay)!.Destructive);
        Assert.False(ActionWheelCatalog.Find(ActionWheelCatalog.AdminTickets)!.Destructive);
        Assert.Equal("Wheel_Action_Map", ActionWheelCatalog.Find("map")!.LabelKey);
        Assert.Null(ActionWheelCatalog.Find("MAP"));
        Assert.All(ActionWheelCatalog.DefaultAdminPlayerSlots, id => Assert.NotNull(ActionWheelCatalog.Find(id)));
    }
}
