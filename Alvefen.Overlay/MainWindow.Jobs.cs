using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.Voice;

namespace Alvefen.Overlay;

// The window's background jobs that the refresh tick and the window's timers run.
public partial class MainWindow
{
    // The dashboard's offline card starts its countdown at 10:00 (CompactOfflineCard).
    internal static readonly TimeSpan OfflineShutdownAfter = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan LicenseCheckInterval = TimeSpan.FromMinutes(1);

    // Ticks the offline and pre-join countdowns once a second.
    private readonly DispatcherTimer _offlineTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    // Re-reads the licence state (bootstrap) so a suspended or expired licence locks the overlay.
    private readonly DispatcherTimer _licenseTimer = new() { Interval = LicenseCheckInterval };

    // Mirrors the AldaDex server config for staff (StartServerLimitsConfigRefresh).
    private DispatcherTimer? _serverLimitsConfigTimer;

    // The player's per-tab reads under /api/v1/me that the open tab shows: the map tab's
    // server limits, teleport catalog and live map; each skips itself while another tab shows.
    private Task RefreshMeAsync() => Task.WhenAll(
        RefreshServerLimitsAsync(),
        RefreshTeleportLocationsAsync(),
        RefreshOverlayMapAsync());

    // The player's own stored dinos: the storage tab is a live page (RefreshAllAsync).
    private Task RefreshMineAsync() => RefreshGarageAsync();

    // Opens the group's settings form, filled with the group's current name and description.
    private Task GroupsOpenEditAsync()
    {
        if (_groups?.Group is not { } group) return Task.CompletedTask;
        _groupsEditOpen = true;
        RenderGroupsSurfaces(force: true);
        if (_groupsEditName is not null) _groupsEditName.Text = group.Name;
        if (_groupsEditDescription is not null) _groupsEditDescription.Text = group.Description;
        Dispatcher.BeginInvoke(() => _groupsEditName?.Focus(), DispatcherPriority.Input);
        return Task.CompletedTask;
    }

    // The sidebar card with the voice peers the player hears right now (dashboard and storage).
    private void RenderVoiceOnlineSidebar()
    {
        var voice = App.Voice;
        if (voice is null || !IsVoiceFeatureUsable() || voice.Snapshot.State != VoiceConnectionState.Connected)
        {
            VoiceOnlineSidebarCard.Visibility = Visibility.Collapsed;
            return;
        }

        var snap = voice.Snapshot;
        var font = (FontFamily)FindResource("NxFont");
        VoiceOnlineList.Children.Clear();
        VoiceOnlineList.Children.Add(VoiceSectionTitle(Loc.T("Widget_Voice"), font));
        var peers = snap.Peers
            .OrderByDescending(p => p.InGroup)
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (peers.Count == 0)
            VoiceOnlineList.Children.Add(WidgetVisuals.EmptyState(Loc.T("Voice_NobodyInRange")));
        else
            AddVoicePeerRows(VoiceOnlineList, peers, voice, font, false, 8);
        VoiceOnlineSidebarCard.Visibility = Visibility.Visible;
    }

    // A window of the overlay (not this one) whose keyboard focus is in a text field:
    // the global hotkeys stay quiet while the player types there.
    private static bool IsTypingWindow(Window window) =>
        window is not MainWindow
        && window.IsActive
        && System.Windows.Input.FocusManager.GetFocusedElement(window) is System.Windows.Controls.Primitives.TextBoxBase or System.Windows.Controls.PasswordBox;

    // One line per /overlay/me answer in the live log: what the game side reported.
    private static void LogLiveResponse(OverlayMeDto? me)
    {
        if (me is null)
        {
            OverlayRuntimeLog.Live("OVERLAY ME", "empty");
            return;
        }

        OverlayRuntimeLog.Live("OVERLAY ME",
            $"hasData={YesNo(me.HasData)} online={(me.Online is { } online ? YesNo(online) : "-")} species={(string.IsNullOrWhiteSpace(me.Species) ? "no" : "yes")} " +
            $"position={(me.Position is null ? "no" : "yes")} vitals={(me.GameVitals is null ? "no" : "yes")} sampleAgeMs={me.SampleAgeMs?.ToString("0") ?? "-"}");
    }
}
