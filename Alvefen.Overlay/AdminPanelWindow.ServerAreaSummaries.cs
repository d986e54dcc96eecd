/*
 * Builds the "Server" settings node: summary cards for environment, rules, communication and
 * maintenance, a current-state card with weather and day/night columns, a background prefetch that
 * fills the page-state cache, and small helpers shared by the area pages. Every renderer appends
 * to CurrentTarget, whose panel is switched by pushing and popping _cardTargets, so each push must
 * be paired with a pop. Summaries only read cached states via Cached<T> under string keys, which
 * must match the keys that PrefetchServerSummaryAsync queues, and they pass null while a state is
 * not cached. Each line is gated by Allowed for its area.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

/// <summary>
/// Einstellungsknoten "Server": Übersichtskarten für Umgebung, Regeln, Kommunikation
/// und Wartung sowie gemeinsame Bausteine der Bereichsseiten.
/// </summary>
public partial class AdminPanelWindow
{
    // ---- Bereichs-Übersichtskarten ---------------------------------------------------------

    private void RenderEnvironmentSummary()
    {
        SummaryCard(AdminText.ServerEnvironment, "Environment", null, () =>
        {
            // Weather is read only when the area is allowed; otherwise it stays null, the same as
            // a state that has not been cached yet.
            var weather = Allowed(AdminArea.Weather)
                ? Cached<WeatherPageState>("weather")
                : null;
            // A missing state passes null for both text and kind; with a cycle of 3 steps,
            // CycleWithSteps is formatted with 3.
            if (Allowed(AdminArea.Weather))
                SummaryLine(AdminText.Weather,
                    weather is null ? null : weather.CycleEnabled
                        ? string.Format(AdminText.ServerTexts.CycleWithSteps, weather.Steps.Count)
                        : AdminText.Off,
                    weather is null ? null : OnOffKind(weather.CycleEnabled));
            // The null-conditional on Config means a missing cache entry gives null rather than
            // throwing.
            var dayCycle = Allowed(AdminArea.DayCycle)
                ? Cached<DayCyclePageState>("day-cycle")?.Config
                : null;
            if (Allowed(AdminArea.DayCycle))
                SummaryLine(AdminText.ServerTexts.DayNight,
                    dayCycle is null ? null : DayCycleText(dayCycle));
            // Reuses the weather state read above, so both weather lines always come from the same
            // snapshot.
            if (Allowed(AdminArea.Weather))
                SummaryLine(AdminText.NightBrightness,
                    weather is null ? null : weather.NightBrightnessEnabled
                        ? string.Format(AdminText.ServerTexts.FixedValue, weather.NightBrightnessValue)
                        : AdminText.ServerTexts.Standard);
        });
    }

    private void RenderLimitsSummary()
    {
        // Unlike the environment card, every state here is read from the cache regardless of
        // permission; only the line itself is gated by Allowed.
        SummaryCard(AdminText.ServerRules, "Rules", "Population", () =>
        {
            var population = Cached<PopulationPageState>("population")?.Config;
            // Counts only rules with a positive cap; rules with caps 0, 5 and 10 give 2.
            if (Allowed(AdminArea.Population))
                SummaryLine(AdminText.ServerTexts.Population,
                    population is null ? null : population.Enabled
                        ? string.Format(AdminText.ServerTexts.ActiveWithCaps,
                            population.Rules.Count(r => r.Value.Cap > 0))
                        : AdminText.Inactive,
                    population is null ? null : OnOffKind(population.Enabled));
            var groupLimits = Cached<GroupLimitsPageState>("group-limits");
            // Counts rules whose Active flag is set, not all configured rules.
            if (Allowed(AdminArea.GroupLimits))
                SummaryLine(AdminText.GroupLimits,
                    groupLimits is null ? null : groupLimits.Enabled
                        ? string.Format(AdminText.ServerTexts.ActiveWithCustom,
                            groupLimits.Rules.Count(r => r.Value.Active))
                        : AdminText.Inactive,
                    groupLimits is null ? null : OnOffKind(groupLimits.Enabled));
            var mixpacking = Cached<MixpackPageState>("mixpacking")?.Config;
            // AllPairs takes precedence, so the pair count is shown only when AllPairs is false.
            if (Allowed(AdminArea.Mixpacking))
                SummaryLine(AdminText.ServerTexts.Mixpacking,
                    mixpacking is null ? null : mixpacking.Enabled
                        ? (mixpacking.AllPairs
                            ? AdminText.ServerTexts.ActiveAllPairs
                            : string.Format(AdminText.ServerTexts.ActiveWithPairs, mixpacking.Pairs.Count))
                        : AdminText.Inactive,
                    mixpacking is null ? null : OnOffKind(mixpacking.Enabled));
        });
    }

    private void RenderCommunicationSummary()
    {
        // The lines of this card are rendered by RenderCommunicationSummaryLines instead of an
        // inline lambda.
        SummaryCard(AdminText.ServerCommunication, "Communication", null, RenderCommunicationSummaryLines);
    }

    private void RenderMaintenanceSummary()
    {
        SummaryCard(AdminText.ServerMaintenance, "Maintenance", null, () =>
        {
            // The cache entry under "auto-restart" is the config itself, not a page state,
            // matching the AutoRestartConfig type queued in the prefetch.
            var autoRestart = Cached<AutoRestartConfig>("auto-restart");
            if (Allowed(AdminArea.AutoRestart))
                SummaryLine(AdminText.ServerTexts.AutoRestart,
                    autoRestart is null ? null : autoRestart.Enabled
                        ? string.Join(", ", autoRestart.Times)
                        : AdminText.Off,
                    autoRestart is null ? null : OnOffKind(autoRestart.Enabled));
            var aiWipePage = Cached<AiWipePageState>("ai-wipe");
            var aiWipe = aiWipePage?.Config;
            // The title is chosen even when the config is missing: a null config or any target
            // other than "ai" gives the CorpseWipe title.
            var aiWipeTitle = aiWipe?.Target == "ai"
                ? AdminText.ServerTexts.AiWipe
                : AdminText.ServerTexts.CorpseWipe;
            if (Allowed(AdminArea.AiWipe))
                SummaryLine(aiWipeTitle,
                    aiWipe is null ? null : aiWipe.Enabled
                        ? string.Format(AdminText.ServerTexts.EveryMinutes, aiWipe.IntervalSec / 60)
                        : AdminText.Off,
                    aiWipe is null ? null : OnOffKind(aiWipe.Enabled));
        });
    }

    // ---- Umgebung: Aktueller Zustand -------------------------------------------------------

    private void RenderEnvironmentCurrentState()
    {
        BeginCard();
        SectionHeader(AdminText.ServerTexts.CurrentState,
            AdminText.ServerTexts.CurrentStateSubtitle);
        // The row and its two empty columns are closed with EndCardRow first; the columns are
        // filled afterwards by pushing each one as the card target.
        BeginCardRow(PaletteFieldWidth);
        var weatherColumn = new StackPanel();
        var dayNightColumn = new StackPanel();
        CurrentTarget.Children.Add(weatherColumn);
        CurrentTarget.Children.Add(dayNightColumn);
        EndCardRow();

        var weather = Cached<WeatherPageState>("weather");
        // Pushing the weather column sends the following MetricRow calls into it; the pop before
        // pushing the day/night column keeps the target stack balanced.
        _cardTargets.Push(weatherColumn);
        if (Allowed(AdminArea.Weather))
            MetricRow(AdminText.ServerTexts.WeatherCycle,
                weather is null ? null : weather.CycleEnabled
                    ? string.Format(AdminText.ServerTexts.CycleWithSteps, weather.Steps.Count)
                    : AdminText.Off,
                weather is null ? null : OnOffKind(weather.CycleEnabled),
                AdminText.LoadingShort);
        // The night brightness row passes no kind, so it gets no on/off indicator.
        if (Allowed(AdminArea.Weather))
            MetricRow(AdminText.NightBrightness,
                weather is null ? null : weather.NightBrightnessEnabled
                    ? string.Format(AdminText.ServerTexts.FixedValue, weather.NightBrightnessValue)
                    : AdminText.ServerTexts.Standard,
                null, AdminText.LoadingShort);
        _cardTargets.Pop();

        var dayCycle = Cached<DayCyclePageState>("day-cycle")?.Config;
        _cardTargets.Push(dayNightColumn);
        // Enabled decides between the text for day/night controlled here and the map default.
        if (Allowed(AdminArea.DayCycle))
            MetricRow(AdminText.ServerTexts.DayNight,
                dayCycle is null ? null : dayCycle.Enabled
                    ? AdminText.ServerTexts.AlvefenControlled
                    : AdminText.ServerTexts.MapDefault,
                dayCycle is null ? null : OnOffKind(dayCycle.Enabled),
                AdminText.LoadingShort);
        if (Allowed(AdminArea.DayCycle))
            MetricRow(AdminText.ServerTexts.Length,
                dayCycle is null ? null : DayCycleText(dayCycle),
                null, AdminText.LoadingShort);
        _cardTargets.Pop();
        EndCard();
    }

    /// <summary>
    /// Liest die Zustände der Server-Übersichtskarten über eine Warteschlange mit
    /// zwei parallelen Abrufern nach.
    /// </summary>
    private async Task PrefetchServerSummaryAsync(Action onProgress, bool force = false)
    {
        // The host is captured once, so every queued read uses the same session even if
        // AdminSessionHost changes during the prefetch.
        var host = AdminSessionHost;
        // A second call while a prefetch is running returns at once instead of waiting for it.
        if (host is null || _prefetchRunning) return;
        var jobs = new Queue<Func<Task>>();
        QueuePrefetch<WeatherPageState>(jobs, AdminArea.Weather, "weather", host.ReadWeatherPageStateAsync, force, onProgress);
        QueuePrefetch<DayCyclePageState>(jobs, AdminArea.DayCycle, "day-cycle", host.ReadDayCyclePageStateAsync, force, onProgress);
        QueuePrefetch<PopulationPageState>(jobs, AdminArea.Population, "population", host.ReadPopulationPageStateAsync, force, onProgress);
        QueuePrefetch<GroupLimitsPageState>(jobs, AdminArea.GroupLimits, "group-limits", host.ReadGroupLimitsPageStateAsync, force, onProgress);
        QueuePrefetch<MixpackPageState>(jobs, AdminArea.Mixpacking, "mixpacking", host.ReadMixpackPageStateAsync, force, onProgress);
        QueuePrefetch<AnnouncementsPageState>(jobs, AdminArea.Announcements, "announcements", host.ReadAnnouncementsPageStateAsync, force, onProgress);
        QueuePrefetch<AutoRestartConfig>(jobs, AdminArea.AutoRestart, "auto-restart", host.ReadAutoRestartPageStateAsync, force, onProgress);
        QueuePrefetch<AiWipePageState>(jobs, AdminArea.AiWipe, "ai-wipe", host.ReadAiWipePageStateAsync, force, onProgress);
        // When nothing was queued, the method returns before setting the flag, so onProgress and
        // the session indicator are not touched.
        if (jobs.Count == 0) return;
        _prefetchRunning = true;
        try
        {
            // Two workers drain the same queue, so at most two reads run at a time.
            await Task.WhenAll(RunPrefetchQueueAsync(jobs), RunPrefetchQueueAsync(jobs));
        }
        finally
        {
            // The finally block clears the flag and notifies progress even when a read throws, so
            // later prefetches are not blocked.
            _prefetchRunning = false;
            onProgress?.Invoke();
            UpdateSessionIndicator();
        }
    }

    // ---- Konfigurationsdateien im Browser-Adminbereich --------------------------------------

    private void RenderConfigEditorNote()
    {
        // Alvefen bearbeitet keine Konfigurationsdatei mehr selbst: alle editierten
        // Dateien laufen über den Browser-Adminbereich.
        var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        // The help text comes first and is followed by a link button that switches to the WebAdmin
        // tab.
        row.Children.Add(new TextBlock
        {
            Text = AdminText.ServerTexts.ConfigFilesInWebAdmin,
            Style = Res("AdminHelpStyle"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        });
        row.Children.Add(LinkButton(AdminText.NavWebAdmin, () => SelectTab("WebAdmin")));
        CurrentTarget.Children.Add(row);
    }

    // ---- Performance -----------------------------------------------------------------------

    /// <summary>
    /// Performance-Karte: Frontend-Build und die letzten 20 Messwerte.
    /// </summary>
    private void AppendPerformanceCard()
    {
        // Without a session host, the whole card is skipped.
        var host = AdminSessionHost;
        if (host is null) return;
        BeginCard();
        SectionHeader(AdminText.ServerTexts.Performance,
            Alvefen.Overlay.Services.Loc.F("AdminUi_Server_FrontendBuild",
                host.CurrentFrontendBuildId ?? Alvefen.Overlay.Services.Loc.T("AdminUi_Server_BuildUnknown")));
        // Only the first 20 entries of RecentPerformance are listed, each prefixed with its local
        // time as HH:mm:ss.
        foreach (var sample in host.RecentPerformance.Take(20))
            DiagnosticLine($"{sample.At.ToLocalTime():HH:mm:ss}  {sample}");
        // An empty measurement list shows a help line instead, so the card never stays blank under
        // its header.
        if (host.RecentPerformance.Count == 0)
            Help(AdminText.ServerTexts.NoMeasurements);
        EndCard();
    }

    // ---- Gemeinsame Bausteine der Bereichsseiten --------------------------------------------

    /// <summary>Typisierte Zustandsanzeige mit Wiederholen-Aktion.</summary>
    private void StateNotice(string errorCode, Action? retry = null)
    {
        // Only four codes have their own message; any other code, including an unknown one, falls
        // back to DataUnavailableNow.
        var message = errorCode switch
        {
            "session_missing" => AdminText.ServerTexts.SessionRequired,
            "permission_denied" => AdminText.ServerTexts.NoPermission,
            "server_context_mismatch" => AdminText.ServerTexts.NoServerLinked,
            "capability_unavailable" => AdminText.ServerTexts.NotAvailableOnAldaDex,
            _ => AdminText.ServerTexts.DataUnavailableNow,
        };
        // The default retry reloads the server section or refreshes support depending on the
        // active tab, and does nothing on any other tab.
        Action action = () =>
        {
            if (_tab == "Server") ShowServerSection(true);
            else if (_tab == "Support") RefreshSupport();
        };
        // A missing session adds a second action that opens the WebAdmin tab, next to retry.
        if (errorCode == "session_missing")
        {
            InlineError(message, (AdminText.Retry, retry ?? action), (AdminText.OpenWebAdmin, () => SelectTab("WebAdmin")));
            return;
        }
        InlineError(message, (AdminText.Retry, retry ?? action));
    }

    /// <summary>Schreibzugriff für die Fähigkeit ist bestätigt und erlaubt.</summary>
    private bool Verified(AdminCapability capability)
    {
        var host = AdminSessionHost;
        // Both conditions must hold: the host reports the capability as Verified and CanWrite
        // allows it; a capability without an entry gets the enum default.
        return host is not null
            && host.Capabilities.GetValueOrDefault(capability) == AdminCapabilityState.Verified
            && CanWrite(capability);
    }

    /// <summary>
    /// Einzeiliger Hinweis, warum eine Änderung gerade nicht möglich ist.
    /// </summary>
    private void NotVerifiedHint(AdminCapability capability)
    {
        var host = AdminSessionHost;
        // With no host, status is null and reason is empty.
        var status = host?.Capabilities.GetValueOrDefault(capability);
        var reason = host?.CapabilityReasons.GetValueOrDefault(capability, "") ?? "";
        // The checks run in order: Unavailable with no reason means the check is still running,
        // Broken comes next, then a reason containing "session_missing"; Unavailable with reason
        // "session_missing" therefore gives LoginToChange, and no host at all gives
        // ChangeUnavailable.
        var message = status == AdminCapabilityState.Unavailable && reason.Length == 0
            ? AdminText.ServerTexts.WriteAccessChecking
            : status == AdminCapabilityState.Broken
                ? AdminText.ServerTexts.ActionUnavailable
                : reason.Contains("session_missing")
                    ? AdminText.ServerTexts.LoginToChange
                    : AdminText.ServerTexts.ChangeUnavailable;
        CurrentTarget.Children.Add(new TextBlock
        {
            Text = message,
            Style = Res("AdminHelpStyle"),
            Margin = new Thickness(0, 8, 0, 8),
        });
    }

    private void ReadFailed(string what, string errorCode)
    {
        // Shows the typed notice with the tab-based default retry.
        StateNotice(errorCode);
    }

    private CheckBox Toggle(string label, bool isChecked)
    {
        // The box is added to the current target and also returned, so the caller can read
        // IsChecked when saving.
        var check = new CheckBox { Content = label, IsChecked = isChecked, Margin = new Thickness(0, 0, S5, 12) };
        CurrentTarget.Children.Add(check);
        return check;
    }

    /// <summary>
    /// Each label and input pair is wrapped by Field, and all pairs go into one FieldRow.
    /// </summary>
    private void AddLabeled(params (string Label, FrameworkElement Input)[] items) =>
        FieldRow(items.Select(i => Field(i.Label, i.Input)).ToArray());

    /// <summary>
    /// Schaltfläche, die während der asynchronen Aktion gesperrt ist.
    /// </summary>
    private Button StyledButton(string text, string styleKey, Func<Task> onClick, bool enabled = true)
    {
        var button = new Button { Content = text, Style = Res(styleKey), Margin = new Thickness(0, 4, 8, 0) };
        button.IsEnabled = enabled;
        // The button is disabled while the action runs to stop repeated clicks, and finally
        // restores it to the enabled value given at creation, so a button created disabled stays
        // disabled.
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            try { await onClick(); }
            finally { button.IsEnabled = enabled; }
        };
        return button;
    }

    /// <summary>
    /// Up to three decimals with a dot separator and trailing zeros dropped: 1.23456 gives "1.235"
    /// and 2.0 gives "2".
    /// </summary>
    private static string Num(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Der bisherige Wert bleibt auswählbar, auch wenn er nicht mehr in der Kanalliste steht.</summary>
    private static IEnumerable<AdminOption> ChannelOptions(
        IEnumerable<DiscordRef> channels,
        IEnumerable<DiscordRef> threads, string saved)
    {
        // Channels come first with a "#" prefix, followed by threads with a localized label.
        var options = channels.Select(c => new AdminOption(c.Id, "#" + c.Name))
            .Concat(threads.Select(t => new AdminOption(t.Id, Alvefen.Overlay.Services.Loc.F("AdminUi_Server_Thread", t.Name))))
            .ToList();
        // A saved ID that is not in the list is put at the top with the UnknownChannel label; an
        // empty saved value adds nothing.
        if (!string.IsNullOrEmpty(saved) && options.All(i => i.Value != saved))
            options.Insert(0, new AdminOption(saved, AdminText.ServerTexts.UnknownChannel));
        return options;
    }

    /// <summary>Discord-Rollenkatalog als Mehrfachauswahl.</summary>
    private AdminMultiSelect RolePicker(IReadOnlyList<DiscordRef> roles, IReadOnlyList<string> selectedIds)
    {
        // With no roles, the help line is added before the picker, so it appears above it.
        var picker = new AdminMultiSelect(roles.Select(r => new AdminOption(r.Id, r.Name)), selectedIds, AdminText.ServerTexts.AddRole, 260) { Margin = new Thickness(0, 0, 0, 12) };
        if (roles.Count == 0) Help(AdminText.ServerTexts.NoRoles);
        CurrentTarget.Children.Add(picker);
        return picker;
    }

    /// <summary>Katalog-Arten als Mehrfachauswahl (Arten ergänzbar).</summary>
    private AdminMultiSelect SpeciesPicker(IEnumerable<string> species, IEnumerable<string> selected)
    {
        // Each species string is used as both value and label.
        var picker = new AdminMultiSelect(species.Select(s => new AdminOption(s, s)), selected, AdminText.ServerTexts.AddSpecies, 260) { Margin = new Thickness(0, 0, 0, 12) };
        CurrentTarget.Children.Add(picker);
        return picker;
    }

    /// <summary>Auswahlzeichen als kompakter Wortschalter (Tag = Auswahlschlüssel).</summary>
    private static CheckBox ChipToggle(string label, bool isChecked, object tag, Style chipStyle) => new()
    {
        Content = label, IsChecked = isChecked, Tag = tag, Style = chipStyle,
    };

    /// <summary>
    /// Only boxes with IsChecked exactly true count; the cast needs a string Tag, as set through
    /// ChipToggle.
    /// </summary>
    private static List<string> CheckedTags(IEnumerable<CheckBox> boxes) =>
        boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag).ToList();

    /// <summary>Leert den Slot und rendert ihn neu, mit dem Slot als Kartenziel.</summary>
    private void Rerender(Panel slot, Action render)
    {
        // The pop is in finally, so the target stack stays balanced even if render throws.
        slot.Children.Clear();
        _cardTargets.Push(slot);
        try { render(); } finally { _cardTargets.Pop(); }
    }
}
