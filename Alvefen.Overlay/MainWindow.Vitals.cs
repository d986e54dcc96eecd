using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.StatusHud;

namespace Alvefen.Overlay;

// The dashboard's vitals card and the widget meters' track.
public partial class MainWindow
{
    // Last value each widget meter showed, keyed by the meter's tag, so UpdateMeter animates from it.
    private readonly Dictionary<string, double> _widgetMeterValues = new(StringComparer.Ordinal);

    private Brush LiquidTrack() => NxBrush("NxProgressTrack");

    /// <summary>
    /// Health, hunger, thirst, stamina and growth of the current dino, from the same composed
    /// sources as the status HUD (server-direct, game agent, then the last snapshot), with the
    /// live / last-known state and the sign-in footer.
    /// </summary>
    private Border VitalsCard()
    {
        var values = CurrentStatusHudValues();
        var live = IsPlayerOnline() && !values.VitalsStale
            && values.VitalsSource is not (null or HudVitalsPriority.SourceNone);

        var stack = new StackPanel();
        stack.Children.Add(DashCaption(Loc.T("Dash_Vitals"), DashLiveState(live)));

        Panel rows = IsExpandedView
            ? new UniformGrid { Columns = ExpandedVitalColumns }
            : new StackPanel();
        AddDashVitalRow(Loc.T("Dash_Health"), "#FF477A", values.Health, rows);
        AddDashVitalRow(Loc.T("Dash_Hunger"), "#E7B934", values.Hunger, rows);
        AddDashVitalRow(Loc.T("Dash_Thirst"), "#43BDEB", values.Thirst, rows);
        if (values.Stamina is not null)
        {
            AddDashVitalRow(Loc.T("Dash_Stamina"), "#61D7B4", values.Stamina, rows);
        }
        else
        {
            var (text, percent, unavailable) = StaminaDisplay(_currentPlayer.Current);
            rows.Children.Add(DashVitalRow(Loc.T("Dash_Stamina"), text, VitalPercent.Clamp(percent), "#61D7B4", mutedValue: unavailable));
        }
        AddDashVitalRow(Loc.T("Dash_Growth"), "#63E58E", values.Growth, rows);
        stack.Children.Add(rows);

        DashboardVitalsFooter(stack);
        return DashSection(stack);
    }
}
