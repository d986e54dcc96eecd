/*
 * Runs the overlay's application lifetime. Startup registers crash and lifetime logging, loads
 * settings and language, and stops with a download prompt when the WebView2 runtime is absent. It
 * then reads configuration and builds the shared static services (API client, voice, server
 * switching, updates, tray) that other code reaches through App. Next it either resumes a stored
 * session with bounded retries or shows the login window. A resumed session picks a server through
 * ServerSelectionPlanner, selects it, loads its bootstrap into ServerContext and branding, and
 * opens MainWindow only on a Ready outcome. Bootstrap colors flow through ResolveBrandingColors
 * into application-wide brush resources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.Features;
using Alvefen.Overlay.Services.PlayerWeb;
using Alvefen.Overlay.Services.Voice;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using WpfApplication = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace Alvefen.Overlay;

public partial class App : WpfApplication
{
    /// <summary>
    /// Single login window; the Closed handler in ShowLogin resets it to null, so the next
    /// ShowLogin builds a fresh window rather than reshowing a closed one.
    /// </summary>
    private static LoginWindow? _loginWindow;

    // Re-entrancy latch for HandleActiveServerLostAsync: two overlapping losses
    // must not race two resolutions.
    private static bool _serverResolutionInFlight;

    internal const string WebView2DownloadUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
    /// <summary>
    /// Single diagnostics window, kept and released the same way as _loginWindow through its Closed
    /// handler in ShowDiagnostics.
    /// </summary>
    private static DiagnosticsWindow? _diagnosticsWindow;
    /// <summary>
    /// Set once by StartMandatoryUpdateTimer; a non-null value means the polling timer is already
    /// running.
    /// </summary>
    private static DispatcherTimer? _mandatoryUpdateTimer;
    public static MainWindow? OverlayWindow { get; set; }
    public static SettingsStore Store { get; private set; } = new();
    public static Models.AppSettings Settings { get; private set; } = new();
    /// <summary>
    /// Default API origin, used when no configuration source supplies Alvefen:ApiBaseUrl. OnStartup
    /// stores a configured value with trailing slashes removed.
    /// </summary>
    public static string ApiBaseUrl { get; private set; } = "http://localhost:5255";
    /// <summary>
    /// Replaced by a fresh store in OnStartup, which then calls Load on it before the API client is
    /// built around it.
    /// </summary>
    public static Services.ISessionStore SessionStore { get; private set; } = new Services.DpapiSessionStore();
    public static Services.TrayService? Tray { get; private set; }
    public static Services.SteamLoginService SteamLogin { get; } = new();
    public static Services.PlayerWeb.PlayerWebsiteSession PlayerWebsite { get; } = new();
    public static Services.PlayerWeb.PlayerAuthCoordinator PlayerAuth { get; } = new(PlayerWebsite);
    /// <summary>
    /// Placeholder built without a manifest URL; OnStartup disposes it and swaps in an instance
    /// built with the configured Alvefen:UpdateManifestUrl.
    /// </summary>
    public static Services.AlvefenUpdateService UpdateService { get; private set; } = new(null);

    /// <summary>
    /// Startup resumption budget: a bounded attempt count with an exponential delay
    /// between attempts (roughly 14 seconds worst case). Covers transient network or
    /// proxy hiccups without stalling startup on a genuinely dead connection.
    /// </summary>
    internal const int StartupSessionAttempts = 4;

    /// <summary>
    /// Read from Alvefen:AldaDexWebSessionAdminWrites at startup; it stays false when the key is
    /// absent or configuration loading fails.
    /// </summary>
    public static bool AldaDexAdminWritesEnabled { get; private set; }

    /// <summary>
    /// Shared server state. It is filled by ServerContext.Load after each successful bootstrap and
    /// emptied by ClearSession.
    /// </summary>
    public static ServerContext ServerContext { get; } = new();
    public static BrandingContext Branding { get; } = new();
    public static Services.LogoCacheService LogoCache { get; } = new();
    public static Services.AlvefenApiClient? AlvefenApi { get; private set; }
    public static Services.ServerSwitchCoordinator? SwitchCoordinator { get; private set; }
    public static Services.Voice.VoiceService? Voice { get; private set; }

    /// <summary>
    /// The Caller* attributes let the compiler fill in the calling member, file and line, so every
    /// shutdown log entry shows where it was requested without the caller passing them.
    /// </summary>
    public static void RequestShutdown(
        string reason,
        [System.Runtime.CompilerServices.CallerMemberName] string member = "",
        [System.Runtime.CompilerServices.CallerFilePath] string file = "",
        [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
    {
        OverlayRuntimeLog.Lifetime("shutdown-requested", $"reason={reason}", member, file, line);
        Current.Shutdown();
    }

    /// <summary>
    /// Order matters below: handlers are hooked first so later failures get logged, settings and
    /// language load before any dialog, the WebView2 check can end startup early, and services
    /// exist before the session resume uses AlvefenApi.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        OverlayRuntimeLog.Lifetime("startup", $"exe={System.Environment.ProcessPath} version={typeof(App).Assembly.GetName().Version} parentAlive=unknown");
        System.AppDomain.CurrentDomain.ProcessExit += (_, _) => OverlayRuntimeLog.Lifetime("process-exit");
        SessionEnding += (_, args) =>
            OverlayRuntimeLog.Lifetime("windows-session-ending", $"reason={args.ReasonSessionEnding}");
        // Marks UI exceptions as handled so the app keeps running. The notice is posted with
        // BeginInvoke rather than shown inside the failing call, and it appears only while the
        // overlay window is loaded; otherwise the error is only recorded with its diagnostic id.
        DispatcherUnhandledException += (_, args) =>
        {
            var entry = DiagnosticLog.RecordException("Unbehandelter UI-Fehler", args.Exception);
            args.Handled = true;
            try
            {
                Dispatcher.BeginInvoke(() =>
                {
                    var owner = OverlayWindow is { IsLoaded: true } ? OverlayWindow : null;
                    if (owner is not null)
                    {
                        NoticeDialogWindow.ShowMessage(
                            owner,
                            "Alvefen Overlay",
                            $"{Loc.T("App_ActionFailed")}{System.Environment.NewLine}{System.Environment.NewLine}{Loc.F("App_DiagnosticId", entry.Id)}");
                    }
                });
            }
            catch
            {
            }
        };

        // Unlike the dispatcher handler, this cannot keep the process alive; it only logs whether
        // the runtime is terminating and records the exception.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            var kind = "unhandled-exception";
            OverlayRuntimeLog.Lifetime(kind, $"terminating={args.IsTerminating} type={(args.ExceptionObject as System.Exception)?.GetType().Name}");
            if (args.ExceptionObject is System.Exception exception)
            {
                DiagnosticLog.RecordException("Unbehandelter Programmfehler", exception);
            }
        };
        // Faulted tasks whose exceptions were never awaited or read are recorded here, which
        // covers the fire-and-forget calls in this class.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
            DiagnosticLog.RecordException("Unbeobachteter Hintergrundfehler", args.Exception);

        Store = new SettingsStore();
        Settings = Store.Load();
        // Language is set before the WebView2 prompt so that dialog is already localized, and
        // ApplyTextResources is re-run on every later language change.
        Loc.SetLanguage(Loc.Resolve(Settings.Language));
        ApplyTextResources();
        Loc.LanguageChanged += ApplyTextResources;

        // A missing runtime ends startup here: the user may open the download page, and shutdown
        // is requested either way before any service is built.
        if (!WebView2RuntimeInstalled())
        {
            OverlayRuntimeLog.Lifetime("webview2-runtime-missing");
            if (ConfirmDialogWindow.Ask(
                    null,
                    "Alvefen Overlay",
                    Loc.T("App_WebView2Missing"),
                    Loc.T("App_WebView2Download"),
                    Loc.T("App_Quit")))
            {
                SafeBrowserLauncher.TryOpen(WebView2DownloadUrl);
            }

            RequestShutdown("webview2-runtime-missing");
            return;
        }

        SingleFileBundle.CleanupOldExtractions();
        // Version shown to users is "v" followed by the build version of the update service.
        Settings.OverlayVersion = "v" + AlvefenUpdateService.BuildVersion;
        ApplyBrandingTheme();

        string? updateManifestUrl = null;
        // Any configuration failure is logged and swallowed, so ApiBaseUrl keeps its default,
        // updateManifestUrl stays null, the support link stays unset and the admin-writes flag
        // stays false.
        try
        {
            var (resolvedConfigPath, alternateConfigPath) = ConfigPaths(AppContext.BaseDirectory, Environment.ProcessPath);
            var configFileExisted = File.Exists(resolvedConfigPath);
            // Later sources override earlier ones in Microsoft.Extensions.Configuration: the file
            // next to the executable overrides the base-directory file, and environment variables
            // override both.
            var builder = new ConfigurationBuilder()
                .AddJsonFile(resolvedConfigPath, optional: true);
            if (alternateConfigPath is not null)
            {
                builder.AddJsonFile(alternateConfigPath, optional: true);
            }

            var configuration = builder
                .AddEnvironmentVariables()
                .Build();
            var configuredApiBase = configuration["Alvefen:ApiBaseUrl"];
            if (!string.IsNullOrWhiteSpace(configuredApiBase))
            {
                ApiBaseUrl = configuredApiBase!.TrimEnd('/');
            }

            updateManifestUrl = configuration["Alvefen:UpdateManifestUrl"];
            AlvefenProductLinks.Support = configuration["Alvefen:SupportUrl"]?.Trim() ?? "";
            AldaDexAdminWritesEnabled = configuration.GetValue<bool>("Alvefen:AldaDexWebSessionAdminWrites");
            // Read directly only for the log line; the double underscore is the
            // environment-variable form of the Alvefen:AldaDexWebSessionAdminWrites key, which
            // AddEnvironmentVariables already merged.
            var adminWritesOverride = Environment.GetEnvironmentVariable("Alvefen__AldaDexWebSessionAdminWrites");
            LogStartupDiagnostics(
                $"cwd='{Environment.CurrentDirectory}' resolvedConfigPath='{resolvedConfigPath}' overrideConfigPath='{alternateConfigPath ?? "(none)"}' " +
                $"configFileExisted={configFileExisted} envOverride='{adminWritesOverride ?? "(unset)"}' " +
                $"AldaDexAdminWritesEnabled={AldaDexAdminWritesEnabled}");
        }
        catch (System.Exception configLoadFailure)
        {
            LogStartupDiagnostics($"Config load FAILED, all values fell back to defaults: {configLoadFailure}");
        }

        SessionStore = new DpapiSessionStore();
        SessionStore.Load();

        // Requests pass through OverlayUpdateRequiredHandler and then EntitlementRevisionHandler
        // before reaching the network, with a 15-second timeout; ApiBaseUrl must be an absolute
        // URI here or the Uri constructor throws.
        AlvefenApi = new AlvefenApiClient(new System.Net.Http.HttpClient(new OverlayUpdateRequiredHandler(
                new EntitlementRevisionHandler(OverlayFeatureRegistry.Current)))
        {
            BaseAddress = new System.Uri(ApiBaseUrl),
            Timeout = TimeSpan.FromSeconds(15)
        }, SessionStore);
        // Gates voice calls on the licensed feature: without "voice", every call except POST
        // "leave" gets a local 403 with a feature_not_licensed body and never reaches the server,
        // so leaving still goes through after the feature is lost.
        Voice = new VoiceService((method, path, body) =>
        {
            if (!OverlayFeatureRegistry.Current.Has("voice") &&
                !(method == "POST" && path == "leave"))
            {
                return Task.FromResult((403, "{\"error\":\"feature_not_licensed\"}"));
            }

            return AlvefenApi!.VoiceRequestAsync(method, path, body, CancellationToken.None);
        });
        SwitchCoordinator = new ServerSwitchCoordinator(AlvefenApi, ServerContext, Branding, ApplyBranding);
        // Remembers every coordinator switch, so the next ReadLastServerPreference offers that
        // server to the planner.
        SwitchCoordinator.ServerSwitched += bootstrap =>
        {
            Settings.LastServerId = bootstrap.Server.Id.ToString();
            Store.Save(Settings);
        };
        UpdateService.Dispose();
        UpdateService = new AlvefenUpdateService(updateManifestUrl);
        // Marshals the server-required signal onto the UI dispatcher and runs an update check
        // owned by the first visible window, which may be null when none is shown.
        OverlayUpdateRequiredSignal.Raised += () => Dispatcher.BeginInvoke(new Func<Task>(() => OverlayUpdateUi.CheckAsync(
            System.Linq.Enumerable.FirstOrDefault(
                System.Linq.Enumerable.OfType<Window>(System.Windows.Application.Current.Windows),
                w => w.IsVisible),
            UpdateCheckTrigger.ServerRequired)));
        Tray = new TrayService();

        // Health-gated commit: confirm only after the startup window came up, so a
        // live update's pending marker survives a crash-before-ready and is recovered
        // by the next launch.
        EventHandler? startupHealth = null;
        // Runs on each activation until a visible login or main window exists, then unhooks itself
        // so the confirmation is queued only once from this path.
        startupHealth = (_, _) =>
        {
            if (!System.Linq.Enumerable.Any(
                    System.Linq.Enumerable.OfType<Window>(System.Windows.Application.Current.Windows),
                    w => w.IsVisible && (w is LoginWindow || w is global::Alvefen.Overlay.MainWindow)))
            {
                return;
            }

            Activated -= startupHealth;
            Dispatcher.BeginInvoke(
                () => AlvefenUpdateService.ConfirmStartup(e.Args),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        };
        Activated += startupHealth;
        // With a stored token, startup waits for the whole resume, retries included; without one
        // it goes straight to the login window.
        if (SessionStore.CurrentToken is not null)
        {
            await ResumeStoredSessionAsync(StartupSessionAttempts);
        }
        else
        {
            ShowLogin();
        }

        // Queued at ApplicationIdle so it runs after the windows opened by the resume or login
        // path have been processed.
        await Dispatcher.InvokeAsync(
            () => AlvefenUpdateService.ConfirmStartup(e.Args),
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        // Crash residue from an interrupted update install: best-effort, off the startup path.
        _ = Task.Run(AlvefenUpdateService.Cleanup);

        // Exact, case-sensitive match on the command-line switch; it feeds the startup trigger
        // together with the auto-update setting.
        var checkUpdatesRequested = System.Linq.Enumerable.Contains(
            e.Args,
            "--check-updates",
            StringComparer.Ordinal);
        // Not awaited, so startup completes while the check runs; any visible window serves as the
        // owner for its UI.
        _ = OverlayUpdateUi.CheckAsync(
            System.Linq.Enumerable.FirstOrDefault(
                System.Linq.Enumerable.OfType<Window>(System.Windows.Application.Current.Windows),
                w => w.IsVisible),
            OverlayUpdatePolicy.StartupTrigger(checkUpdatesRequested, Settings.AutoUpdateEnabled));
        StartMandatoryUpdateTimer();
    }

    // The texts that the windows take through SetResourceReference, in the current language.
    private void ApplyTextResources()
    {
        // Writes each key into the application resources; windows that bound these texts with
        // SetResourceReference pick up the new language without reloading.
        foreach (var key in new[] { "Dash_Carbs", "Dash_Protein", "Dash_Fats", "Dash_NoDinoHint", "Dash_Malnutrition", "Dash_LastKnown" })
            Resources[key] = Loc.T(key);
    }

    // Polls for a mandatory update in the background.
    private static void StartMandatoryUpdateTimer()
    {
        if (_mandatoryUpdateTimer != null)
        {
            return;
        }

        _mandatoryUpdateTimer = new DispatcherTimer { Interval = OverlayUpdatePolicy.MandatoryCheckInterval };
        // DispatcherTimer ticks on the UI thread; each tick re-picks the first visible window as
        // owner and checks only for mandatory updates.
        _mandatoryUpdateTimer.Tick += async (_, _) =>
        {
            var visible = System.Linq.Enumerable.FirstOrDefault(
                System.Linq.Enumerable.OfType<Window>(System.Windows.Application.Current.Windows),
                w => w.IsVisible);
            await OverlayUpdateUi.CheckAsync(visible, UpdateCheckTrigger.MandatoryOnly);
        };
        _mandatoryUpdateTimer.Start();
    }

    /// <summary>
    /// A null list means the lookup itself failed and yields an Error outcome; an empty list is
    /// passed on to the planner, which decides what no servers means.
    /// </summary>
    public static async Task<ResumeOutcome> TryResolveServerAndBootstrapAsync(System.Threading.CancellationToken ct = default)
    {
        var servers = await AlvefenApi!.GetMyServersAsync(ct);
        if (servers is null)
        {
            return new ResumeOutcome(ResumeOutcomeKind.Error, null, Loc.T("Login_ServersLookupFailed"));
        }

        // A successful lookup can still be empty: the identity holds no servers.
        var decision = ServerSelectionPlanner.Decide(servers, ReadLastServerPreference(), null);
        return await ActOnDecisionAsync(decision, ct);
    }

    /// <summary>
    /// Acts on a server-selection decision. Only the planner decides - there is no
    /// first-server fallback here.
    /// </summary>
    private static async Task<ResumeOutcome> ActOnDecisionAsync(
        ServerSelectionDecision decision,
        System.Threading.CancellationToken ct)
    {
        // AutoSelect is the only branch that contacts the server again; every other kind returns
        // the planner's server list or none with a localized message, and unknown kinds become
        // Error.
        switch (decision.Kind)
        {
            case ServerSelectionDecisionKind.AutoSelect:
                return await SelectServerAndBootstrapAsync(decision.ServerId!.Value, ct);
            case ServerSelectionDecisionKind.RequireSelection:
                return new ResumeOutcome(ResumeOutcomeKind.NeedSelection, decision.Servers, Loc.T("Login_ChooseServer"));
            case ServerSelectionDecisionKind.Unavailable:
                return new ResumeOutcome(ResumeOutcomeKind.Unavailable, decision.Servers, Loc.T("Login_ServersUnavailable"));
            case ServerSelectionDecisionKind.NoMembership:
                return new ResumeOutcome(ResumeOutcomeKind.NoMembership, null, Loc.T("Login_NoMembership"));
            default:
                return new ResumeOutcome(ResumeOutcomeKind.Error, null, Loc.T("Login_SelectionFailed"));
        }
    }

    /// <summary>The remembered server, when it parses; otherwise no preference.</summary>
    private static System.Guid? ReadLastServerPreference()
    {
        // Empty, missing or malformed stored ids all give null, so a corrupted setting only means
        // no preference.
        if (!System.Guid.TryParse(Settings.LastServerId, out var preferred))
        {
            return null;
        }

        return preferred;
    }

    /// <summary>
    /// Re-selects a server after the active one was lost mid-session (banned,
    /// deleted, left). Switches to the planner's choice through the coordinator,
    /// or shows the server selection when no single server can be chosen.
    /// </summary>
    public static async Task HandleActiveServerLostAsync()
    {
        // Does nothing before the main window and services exist, so a loss reported during login
        // or startup is ignored here.
        if (OverlayWindow is null || AlvefenApi is null || SwitchCoordinator is null)
        {
            return;
        }

        if (_serverResolutionInFlight)
        {
            return;
        }

        // Set before the first await, so a second call that arrives while the lookup is pending
        // returns at once; the finally block clears it on every exit path.
        _serverResolutionInFlight = true;
        try
        {
            var servers = await AlvefenApi.GetMyServersAsync(CancellationToken.None);
            if (servers is null)
            {
                // Lookup failed (transport/auth): leave the current server context as is.
                return;
            }

            var decision = ServerSelectionPlanner.Decide(servers, ReadLastServerPreference(), null);
            // Planner kinds without a case here fall through and leave the current context
            // unchanged.
            switch (decision.Kind)
            {
                case ServerSelectionDecisionKind.AutoSelect:
                    // AutoSelect goes through the coordinator, whose ServerSwitched handler in
                    // OnStartup then stores the new server id.
                    await SwitchCoordinator.SwitchAsync(
                        decision.ServerId!.Value,
                        "active-server-lost",
                        CancellationToken.None);
                    break;
                case ServerSelectionDecisionKind.RequireSelection:
                    await OverlayWindow.Dispatcher.InvokeAsync(() => ServerSelectionWindow.ShowSelection(OverlayWindow, servers));
                    break;
                case ServerSelectionDecisionKind.Unavailable:
                // Both kinds show the unavailable view with the full server list returned by the
                // lookup.
                case ServerSelectionDecisionKind.NoMembership:
                    await OverlayWindow.Dispatcher.InvokeAsync(() => ServerSelectionWindow.ShowUnavailable(OverlayWindow, servers));
                    break;
            }
        }
        catch (System.Exception exception)
        {
            // Recover by leaving the server context untouched.
            DiagnosticLog.RecordException("Server-Neuauflösung fehlgeschlagen", exception);
        }
        finally
        {
            _serverResolutionInFlight = false;
        }
    }

    /// <summary>
    /// Appends a local-time stamped line, creating the logs directory when needed; every IO error
    /// is swallowed, so logging can never break startup.
    /// </summary>
    private static void LogStartupDiagnostics(string line)
    {
        try
        {
            var path = Path.Combine(OverlayEdition.LogsDir, "startup-diagnostics.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {line}\n");
        }
        catch
        {
        }
    }

    /// <summary>
    /// The usable servers the signed-in identity is a member of, other than the
    /// active one; a failed lookup yields null.
    /// </summary>
    public static async Task<System.Collections.Generic.IReadOnlyList<ServerSummaryDto>?> GetUsableAlternativeServersAsync(System.Threading.CancellationToken ct = default)
    {
        // A failed lookup gives null; otherwise the planner filters the list against the active
        // server id, which is null when no server is loaded.
        var servers = await AlvefenApi!.GetMyServersAsync(ct);
        return servers is null
            ? null
            : ServerSelectionPlanner.UsableAlternatives(servers, ServerContext.Current.Server?.Id);
    }

    public static async Task<ResumeOutcome> SelectServerAndBootstrapAsync(
        System.Guid serverId,
        System.Threading.CancellationToken ct = default)
    {
        // Selection must succeed on the server before the bootstrap is fetched; a refusal is
        // reported as a membership error.
        if (!await AlvefenApi!.SelectServerAsync(serverId, ct))
        {
            return new ResumeOutcome(ResumeOutcomeKind.Error, null, Loc.T("Login_SelectionFailedMembership"));
        }

        var bootstrapResult = await AlvefenApi.TryGetBootstrapAsync(ct);
        if (bootstrapResult.Bootstrap is null)
        {
            // A NoActiveServer status gets its own message; every other fetch failure reads as a
            // generic bootstrap failure.
            var message = bootstrapResult.Status == BootstrapFetchStatus.NoActiveServer
                ? Loc.T("Login_ServerUnavailable")
                : Loc.T("Login_BootstrapFailed");
            return new ResumeOutcome(ResumeOutcomeKind.Error, null, message);
        }

        // Context and branding are loaded before the license check, so a license-blocked server
        // still shows its branding behind the blocked message.
        ServerContext.Load(bootstrapResult.Bootstrap);
        ApplyBranding(bootstrapResult.Bootstrap);
        var serverLicense = bootstrapResult.Bootstrap.LicenseState;
        if (serverLicense is not null && !serverLicense.Usable)
        {
            return new ResumeOutcome(
                ResumeOutcomeKind.LicenseBlocked,
                null,
                DescribeLicenseBlocked(serverLicense));
        }

        // Only a Ready outcome stores the server as the last choice; blocked or failed selections
        // leave the previous preference in place.
        Settings.LastServerId = serverId.ToString();
        Store.Save(Settings);
        return new ResumeOutcome(ResumeOutcomeKind.Ready, null, Loc.T("Login_Connected"));
    }

    /// <summary>
    /// Result of a resume or selection attempt. Servers is set only for NeedSelection and
    /// Unavailable, and Message is a localized text the login window shows.
    /// </summary>
    public sealed record ResumeOutcome(ResumeOutcomeKind Kind, IReadOnlyList<ServerSummaryDto>? Servers, string Message)
    {
        public bool Ready => Kind == ResumeOutcomeKind.Ready;
        public bool NeedsServerSelection => Kind == ResumeOutcomeKind.NeedSelection;
        public bool LicenseBlocked => Kind == ResumeOutcomeKind.LicenseBlocked;
    }

    /// <summary>
    /// Outcome kinds; ResumeStoredSessionAsync maps each one to a login-window view, and only Ready
    /// opens the main window.
    /// </summary>
    public enum ResumeOutcomeKind
    {
        Ready,
        NeedSelection,
        Unavailable,
        NoMembership,
        Error,
        LicenseBlocked
    }

    private static void ApplyBranding(BootstrapResponseDto bootstrap)
    {
        // Every blank branding field falls back to the built-in default, except LogoUrl and
        // CommunityUrl, which are taken as given and normalized respectively.
        Branding.BrandName = OrDefault(bootstrap.Branding.Name, "Alvefen");
        Branding.OverlayTitle = OrDefault(bootstrap.Branding.OverlayTitle, "ALVEFEN OVERLAY");
        Branding.LogoUrl = bootstrap.Branding.LogoUrl;
        Branding.AccentColor = OrDefault(bootstrap.Branding.AccentColor, "#30F7FF");
        Branding.SecondaryColor = OrDefault(bootstrap.Branding.SecondaryColor, "#63FFA0");
        Branding.ServerDisplayName = OrDefault(bootstrap.Server.Name, "Alvefen Development");
        Branding.CommunityUrl = CommunityLink.Normalize(bootstrap.Branding.CommunityUrl);
        // The old logo is cleared before the new one loads, so a previous server's logo is not
        // shown while the fetch runs.
        Branding.Logo = null;
        _ = LoadLogoAsync(bootstrap.Branding.LogoUrl);
        ApplyBrandingTheme();
    }

    public static string OrDefault(string? value, string fallback)
    {
        // Whitespace-only values count as missing; a non-blank value is returned untrimmed.
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    /// <summary>
    /// The config locations the overlay reads overrides from: the bin-adjacent
    /// appsettings.json under the working directory, plus a sibling of the
    /// executable when it lives elsewhere (single-file extraction, shortcuts).
    /// </summary>
    internal static (string ResolvedPath, string? AlternatePath) ConfigPaths(
        string baseDirectory,
        string? processPath)
    {
        // Example: base directory C:\app\ and process path D:\tools\overlay.exe give
        // (C:\app\appsettings.json, D:\tools\appsettings.json); a process path inside C:\App gives
        // no alternate, because the comparison ignores case.
        var resolved = Path.GetFullPath(Path.Combine(baseDirectory, "appsettings.json"));
        var exeDirectory = string.IsNullOrWhiteSpace(processPath)
            ? null
            : Path.GetDirectoryName(Path.GetFullPath(processPath));
        var alternate = exeDirectory is null
            ? null
            : Path.GetFullPath(Path.Combine(exeDirectory, "appsettings.json"));
        return alternate is null || string.Equals(alternate, resolved, StringComparison.OrdinalIgnoreCase)
            ? (resolved, null)
            : (resolved, alternate);
    }

    /// <summary>
    /// Three outcomes: a version string means installed, WebView2RuntimeNotFoundException means
    /// missing, and any other probe error is logged and treated as installed.
    /// </summary>
    internal static bool WebView2RuntimeInstalled()
    {
        try
        {
            return !string.IsNullOrWhiteSpace(
                CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch (WebView2RuntimeNotFoundException)
        {
            return false;
        }
        catch (System.Exception exception)
        {
            // Unknown probe failure must not block startup; embedded pages raise
            // their own actionable error if the runtime is genuinely absent.
            App.LogStartupDiagnostics($"WebView2 probe failed ({exception.GetType().Name}) — continuing");
            return true;
        }
    }

    /// <summary>
    /// On failure the result is returned without touching the loaded context; on success context
    /// and branding are reloaded, and the caller inspects the license state itself.
    /// </summary>
    public static async Task<BootstrapFetchResult> RefreshLicenseStateAsync(System.Threading.CancellationToken ct = default)
    {
        var bootstrapResult = await AlvefenApi!.TryGetBootstrapAsync(ct);
        if (bootstrapResult.Bootstrap is null)
        {
            return bootstrapResult.Status == BootstrapFetchStatus.NoActiveServer
                ? BootstrapFetchResult.NoActiveServer
                : BootstrapFetchResult.Failed;
        }

        ServerContext.Load(bootstrapResult.Bootstrap);
        ApplyBranding(bootstrapResult.Bootstrap);
        return bootstrapResult;
    }

    private static async Task LoadLogoAsync(string? url)
    {
        // Fetches the resolved URL but compares the raw one afterwards; if another bootstrap
        // changed LogoUrl meanwhile, this slower result is dropped instead of overwriting the
        // newer logo.
        var resolved = ResolveLogoUrl(url);
        var image = await LogoCache.GetAsync(resolved);
        if (Branding.LogoUrl == url)
        {
            Branding.Logo = image;
        }
    }

    /// <summary>
    /// Server-hosted logos live under this server's own /api/v1/branding/logos/
    /// path, both relative ("/api/v1/...") and as the per-request loopback origin
    /// the server reports (e.g. "http://127.0.0.1:49152/api/v1/branding/logos/x.png").
    /// Only known server-owned prefixes are rebased onto the bootstrap-provided
    /// overlay ApiBaseUrl; never resolved against tenant Domain.Setting.
    /// </summary>
    public static string? ResolveLogoUrl(string? raw)
    {
        // Null, empty or blank input is returned unchanged, so a missing logo stays missing.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return raw;
        }

        var trimmed = raw.Trim();
        const string serverLogoPathPrefix = "/api/v1/branding/logos/";

        // The server reports the per-request loopback origin it bound to, which
        // is not necessarily this client's ApiBaseUrl (e.g. a different
        // ApiEntityPort or host/client split). Accept any loopback origin (any
        // port) that carries the server-owned /api/v1/branding/logos/ path and
        // rebase it onto ApiBaseUrl; never resolve it against the internal
        // connection host or treat it as a generic file origin.
        if (System.Uri.TryCreate(trimmed, System.UriKind.Absolute, out var absoluteUri)
            && absoluteUri.IsLoopback
            && absoluteUri.AbsolutePath.StartsWith(serverLogoPathPrefix, System.StringComparison.OrdinalIgnoreCase))
        {
            return ApiBaseUrl.TrimEnd('/') + absoluteUri.PathAndQuery;
        }

        // Non-loopback absolute http and https URLs, and loopback URLs outside the logo path, are
        // returned as they are.
        if (trimmed.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        if (trimmed.StartsWith("//"))
        {
            return "https:" + trimmed;
        }

        if (trimmed.StartsWith("/"))
        {
            return ApiBaseUrl.TrimEnd('/') + trimmed;
        }

        return trimmed;
    }

    public static string DescribeLicenseBlocked(EffectiveLicenseStateDto state)
    {
        // Any status not listed, including one that would count as usable, maps to the
        // missing-license text.
        return state.Status switch
        {
            LicenseStatus.Suspended => Loc.T("License_Suspended"),
            LicenseStatus.Expired => Loc.T("License_Expired"),
            LicenseStatus.Cancelled => Loc.T("License_Cancelled"),
            LicenseStatus.Pending => Loc.T("License_Pending"),
            _ => Loc.T("License_Missing"),
        };
    }

    /// <summary>
    /// Clears the token in the session store and in settings, then the server context and branding,
    /// and reapplies the theme so the brushes return to the default colors.
    /// </summary>
    public static void ClearSession()
    {
        SessionStore.Clear();
        Settings.SessionToken = "";
        Store.ClearSession();
        ServerContext.Clear();
        Branding.ResetToDefaults();
        ApplyBrandingTheme();
    }

    public static void ShowDiagnostics()
    {
        // Reuses the open window when there is one; a closed WPF window cannot be shown again, so
        // Closed drops the reference and the next call builds a new one.
        if (_diagnosticsWindow is null)
        {
            _diagnosticsWindow = new DiagnosticsWindow();
            _diagnosticsWindow.Closed += (_, _) => _diagnosticsWindow = null;
        }

        if (!_diagnosticsWindow.IsVisible)
        {
            _diagnosticsWindow.Show();
        }
        _diagnosticsWindow.Activate();
    }

    /// <summary>Backoff before startup resumption attempt N (0-based): no wait, then 2, 4, 8... seconds.</summary>
    internal static TimeSpan SessionRetryDelay(int attempt)
    {
        // Attempts beyond 3 stay at the 8-second cap through Math.Min, so four attempts wait
        // 0+2+4+8 = 14 seconds in total.
        return attempt <= 0 ? TimeSpan.Zero : TimeSpan.FromSeconds(Math.Min(8, 1 << attempt));
    }

    public static async Task<bool> ResumeStoredSessionAsync(int attempts)
    {
        // Starts as Transient so that, if no check ever completes, the code after the loop treats
        // it like an unreachable server; the loop runs at least once even for attempts of zero or
        // less.
        var session = new SessionCheck(SessionCheckKind.Transient);
        for (var attempt = 0; attempt < Math.Max(1, attempts); attempt++)
        {
            var delay = SessionRetryDelay(attempt);
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay);
            }

            session = await AlvefenApi!.CheckSessionAsync(CancellationToken.None);
            // Never log the token, account identifiers, or the /me payload.
            OverlayRuntimeLog.PlayerAuth($"alvefen-session check attempt={attempt + 1} result={session.Kind} status={session.Status?.ToString() ?? "-"}");
            // Only Transient results are retried; Rejected and successful checks end the loop at
            // once.
            if (session.Kind != SessionCheckKind.Transient)
            {
                break;
            }
        }

        // A rejected token is discarded completely before the login window opens, so the next
        // launch does not retry it.
        if (session.Kind == SessionCheckKind.Rejected)
        {
            ClearSession();
            ShowLogin();
            return false;
        }

        // An exhausted transient budget, or a check that returned no account data, keeps the token
        // and offers a resume retry instead.
        if (session.Kind == SessionCheckKind.Transient || session.Me is null)
        {
            ShowLogin().ShowResumeRetry();
            return false;
        }

        AccountIdentity.Apply(Settings, session.Me);

        try
        {
            var outcome = await TryResolveServerAndBootstrapAsync(System.Threading.CancellationToken.None);
            if (outcome.Ready)
            {
                await OpenMainAsync();
                return true;
            }

            // After a non-Ready outcome: NeedSelection shows the picker and Unavailable the
            // availability list, each followed by the status message; Error shows only the retry;
            // NoMembership and LicenseBlocked show only the message.
            var login = ShowLogin();
            if (outcome.NeedsServerSelection && outcome.Servers is not null)
            {
                login.ShowServerPicker(outcome.Servers);
            }
            else if (outcome.Kind == ResumeOutcomeKind.Unavailable && outcome.Servers is not null)
            {
                login.ShowServerAvailability(outcome.Servers);
            }
            else if (outcome.Kind == ResumeOutcomeKind.Error)
            {
                login.ShowResumeRetry();
                return false;
            }

            login.ShowStatus(outcome.Message);
            return false;
        }
        catch (System.Exception exception)
        {
            DiagnosticLog.RecordException("Sitzungsprüfung beim Start fehlgeschlagen", exception);
            ShowLogin().ShowResumeRetry();
            return false;
        }
    }

    /// <summary>
    /// Shows, activates and focuses a single instance and returns it, so callers can switch its
    /// view right away.
    /// </summary>
    public static LoginWindow ShowLogin()
    {
        if (_loginWindow is null)
        {
            _loginWindow = new LoginWindow();
            _loginWindow.Closed += (_, _) => _loginWindow = null;
        }

        if (!_loginWindow.IsVisible)
        {
            _loginWindow.Show();
        }

        _loginWindow.Activate();
        _loginWindow.Focus();
        return _loginWindow;
    }

    public static async Task OpenMainAsync()
    {
        // Settings are saved first, so account data applied during resume persists even if
        // creating the window fails.
        Store.Save(Settings);
        if (OverlayWindow is null)
        {
            OverlayWindow = new MainWindow();
            OverlayRuntimeLog.Lifetime("mainwindow-created");
            OverlayWindow.Loaded += (_, _) => OverlayRuntimeLog.Lifetime("mainwindow-loaded");
            OverlayWindow.Closing += (_, _) => OverlayRuntimeLog.Lifetime("mainwindow-closing");
            // Dropping the static reference on close makes the next OpenMainAsync build a fresh
            // window and run a full refresh.
            OverlayWindow.Closed += (_, _) =>
            {
                OverlayRuntimeLog.Lifetime("mainwindow-closed");
                OverlayWindow = null;
            };
            OverlayWindow.Show();
            await OverlayWindow.RefreshAllAsync();
        }
        else
        {
            // An existing window is only shown again, with no RefreshAllAsync call.
            OverlayWindow.ShowOverlay();
        }
    }

    public static void SaveSettings()
    {
        // The theme is reapplied before saving, so the accent brushes match the settings being
        // stored.
        ApplyOverlayTheme();
        Store.Save(Settings);
    }

    public static void ApplyOverlayTheme()
    {
        ApplyBrandingTheme();
    }

    /// <summary>
    /// Single source of truth for the brand accent colors; every consumer routes
    /// through here so the whole app shares the same accent.
    /// </summary>
    public static void ApplyBrandingTheme()
    {
        // Several resource keys receive the same accent. Each call replaces the entries with new
        // brush objects, so elements bound through DynamicResource switch colors when branding
        // changes.
        var resolved = ResolveBrandingColors(Branding.AccentColor, Branding.SecondaryColor);

        SetBrush("AlvefenBrandAccentBrush", resolved.Accent);
        SetBrush("NxAccent", resolved.Accent);
        SetBrush("NxFocusBorder", resolved.Accent);
        SetBrush("AlvefenBrandSecondaryBrush", resolved.Strong);
        SetBrush("NxAccentBrush", resolved.Accent);
        SetBrush("NxAccentStrongBrush", resolved.Strong);
        SetBrush("NxPanelBrush", resolved.Panel);
        SetBrush("NxCardBrush", resolved.Card);
        SetBrush("NxButtonBorderBrush", resolved.Accent);
        SetBrush("NxButtonTextBrush", resolved.Text);
        SetGradient("NxButtonBg", resolved.ButtonA, resolved.ButtonB);
        SetGradient("NxButtonHover", resolved.HoverA, resolved.HoverB);
    }

    /// <summary>
    /// Resolves a raw accent/secondary color pair (as returned by the server) into the
    /// full set of themed colors, applying the same defaults and fallbacks the overlay
    /// uses. Pure function so the contract can be unit-tested without WPF resources.
    /// </summary>
    public static ResolvedBrandingColors ResolveBrandingColors(string? accentColor, string? secondaryColor)
    {
        // Example: accent "#12AB34" and a blank secondary give Accent "#12AB34", Strong "#63FFA0",
        // ButtonB "#AA12AB34" and HoverB "#D063FFA0"; Panel, Card, Text, ButtonA and HoverA do not
        // depend on the inputs.
        var accent = CleanColor(accentColor ?? "", "#30F7FF");
        var strong = CleanColor(secondaryColor ?? "", "#63FFA0");
        return new ResolvedBrandingColors(
            Accent: accent,
            Strong: strong,
            Panel: "#EA051018",
            Card: WithAlpha("#EA051018", "B0"),
            Text: "#E9FBFF",
            ButtonA: WithAlpha("#EA051018", "E6"),
            ButtonB: WithAlpha(accent, "AA"),
            HoverA: WithAlpha("#EA051018", "F2"),
            HoverB: WithAlpha(strong, "D0"));
    }

    /// <summary>
    /// Each member is a color string that ColorConverter accepts, as produced by CleanColor or
    /// WithAlpha.
    /// </summary>
    public readonly record struct ResolvedBrandingColors(
        string Accent,
        string Strong,
        string Panel,
        string Card,
        string Text,
        string ButtonA,
        string ButtonB,
        string HoverA,
        string HoverB);

    private static void SetBrush(string key, string color)
    {
        // ConvertFromString throws on text it cannot parse; the values reaching here come from
        // ResolveBrandingColors, which has already validated them.
        Current.Resources[key] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color)!);
    }

    private static void SetGradient(string key, string a, string b)
    {
        // Diagonal gradient from the top-left color a to the bottom-right color b.
        Current.Resources[key] = new System.Windows.Media.LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0),
            EndPoint = new System.Windows.Point(1, 1),
            GradientStops =
            {
                new System.Windows.Media.GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(a)!, 0),
                new System.Windows.Media.GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(b)!, 1)
            }
        };
    }

    public static string CleanColor(string value, string fallback)
    {
        try
        {
            // Validates by parsing: " #ff0000 " gives "#ff0000", a named color such as "blue" is
            // kept as "blue", and unparsable text gives the fallback. The trimmed input text is
            // returned, not a normalized form, and the fallback itself is not checked.
            var candidate = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
            System.Windows.Media.ColorConverter.ConvertFromString(candidate);
            return candidate;
        }
        catch
        {
            return fallback;
        }
    }

    private static string WithAlpha(string color, string alpha)
    {
        // Any original alpha is dropped: "#EA051018" with alpha "B0" gives "#B0051018", and
        // "#30F7FF" with "AA" gives "#AA30F7FF".
        var parsed = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(CleanColor(color, "#30F7FF"))!;
        return "#" + alpha + parsed.R.ToString("X2") + parsed.G.ToString("X2") + parsed.B.ToString("X2");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        OverlayRuntimeLog.Lifetime("application-exit", $"code={e.ApplicationExitCode}");
        // Voice disposal and closing the window each get their own guard, so a failure in one
        // still lets the other, the tray disposal and base.OnExit run.
        try
        {
            Voice?.Dispose();
        }
        catch
        {
        }

        try
        {
            OverlayWindow?.Close();
        }
        catch
        {
        }

        Tray?.Dispose();
        base.OnExit(e);
    }
}
