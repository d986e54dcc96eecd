using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Alvefen.Overlay.Services.Voice;

// Hosts the bundled voice page (Assets/voice/index.html) in a hidden WebView2 and brokers
// exactly two capabilities back to the native service: allowlisted voice API calls and
// microphone permission for the voice host. The window is never activated or placed on the
// taskbar, and navigation away from the voice host is denied.
public sealed class VoiceEngineHost : Window
{
    public const string HostName = "alvefen.voice";
    /// <summary>
    /// This counts UTF-16 chars, not bytes. It applies to every method.
    /// </summary>
    private const int MaxBodyChars = 65536;
    /// <summary>
    /// Only a peer id and a numeric cursor pass. For example,
    /// "poll?peerId=peer_0123456789abcdef&amp;after=42" matches, but the same string followed by
    /// "&amp;x=1" fails at the $ anchor. Eighteen digits at most always fits in a long.
    /// </summary>
    private static readonly Regex PollPath = new(@"^poll\?peerId=peer_[a-f0-9]{16}&after=\d{1,18}$",
        RegexOptions.Compiled);

    private readonly WebView2 _webView;
    private readonly TaskCompletionSource<bool> _ready;
    private readonly Func<string, string, string, Task<(int Status, string Json)>> _send;
    private bool _closing;

    // The WebView2 user data folder of the voice engine.
    public static string ProfileFolder => Path.Combine(OverlayEdition.RoamingRoot, "Voice", "WebView2");

    public event Action<JsonNode>? StatusReceived;
    public event Action<IReadOnlyList<VoiceDeviceInfo>>? DevicesReceived;
    public event Action? SelfTestFinished;
    public event Action<string>? EngineFailed;

    public VoiceEngineHost(Func<string, string, string, Task<(int Status, string Json)>> send)
    {
        _webView = new WebView2 { Width = 2, Height = 2 };
        // Continuations run asynchronously, so the awaiter of InitializeAsync does not run inline
        // inside OnMessage or the Closed handler.
        _ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _send = send;
        Width = 2;
        Height = 2;
        Left = 0;
        Top = 0;
        // A tiny, nearly invisible, borderless window that never takes focus.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Opacity = 0.01;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        Topmost = false;
        Title = "Alvefen Voice Engine";
        var root = new Grid { Width = 2, Height = 2, IsHitTestVisible = false };
        root.Children.Add(_webView);
        Content = root;
        Closed += (_, _) =>
        {
            _closing = true;
            // Closing ends InitializeAsync with a cancellation instead of leaving it to the
            // 15-second timeout.
            _ready.TrySetCanceled();
        };
    }

    // Path+query only, and for polls not a single byte glued on: no scheme, authority,
    // traversal, extra query parameter or room name can pass.
    public static bool Allowed(string? method, string? path, string? body) =>
        (body == null || body.Length <= MaxBodyChars) && (method, path) switch
        {
            ("POST", "join" or "heartbeat" or "signal" or "leave") => true,
            ("GET", "config") => true,
            ("GET", { } p) => PollPath.IsMatch(p),
            _ => false,
        };

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(ProfileFolder);
        // The hidden engine must keep audio and timers running, so autoplay is allowed and
        // background and occlusion throttling are switched off; extra arguments from the
        // environment are appended.
        var browserArguments = string.Join(' ',
            "--autoplay-policy=no-user-gesture-required",
            "--disable-background-timer-throttling",
            "--disable-renderer-backgrounding",
            "--disable-backgrounding-occluded-windows",
            "--disable-features=CalculateNativeWinOcclusion");
        var environmentArguments = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS");
        // The environment's arguments come after the built-in flags.
        if (!string.IsNullOrEmpty(environmentArguments))
            browserArguments += " " + environmentArguments;
        var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: ProfileFolder,
            options: new CoreWebView2EnvironmentOptions(additionalBrowserArguments: browserArguments));
        await _webView.EnsureCoreWebView2Async(environment);
        var core = _webView.CoreWebView2;
        // The page plays audio; context menus, dev tools and the status bar are off.
        core.IsMuted = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.SetVirtualHostNameToFolderMapping(HostName,
            Path.Combine(AppContext.BaseDirectory, "Assets", "voice"),
            CoreWebView2HostResourceAccessKind.Allow);
        // Exactly one permission may ever be granted, and only for the voice host.
        core.PermissionRequested += (_, e) =>
        {
            var trusted = Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)
                          && uri.Host.Equals(HostName, StringComparison.OrdinalIgnoreCase);
            e.State = trusted && e.PermissionKind == CoreWebView2PermissionKind.Microphone
                ? CoreWebView2PermissionState.Allow
                : CoreWebView2PermissionState.Deny;
            e.Handled = true;
        };
        core.NavigationStarting += (_, e) =>
        {
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)
                || !uri.Host.Equals(HostName, StringComparison.OrdinalIgnoreCase))
                e.Cancel = true;
        };
        // Marking the request handled without supplying a window suppresses every popup.
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.WebMessageReceived += (_, e) => OnMessage(e.WebMessageAsJson);
        core.ProcessFailed += (_, e) =>
        {
            // Only these failure kinds are reported; all others are ignored.
            if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.BrowserProcessExited
                or CoreWebView2ProcessFailedKind.RenderProcessExited
                or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                EngineFailed?.Invoke(e.ProcessFailedKind.ToString());
        };
        core.Navigate("https://alvefen.voice/index.html");
        // This throws TimeoutException if the page never posts "ready" within 15 seconds.
        await _ready.Task.WaitAsync(TimeSpan.FromSeconds(15));
    }

    // Page → native. Unknown shapes are ignored.
    private void OnMessage(string json)
    {
        try
        {
            var message = JsonNode.Parse(json);
            // GetValue throws when "type" is not a string; the catch below absorbs that.
            var type = message?["type"]?.GetValue<string>() ?? "";
            var payload = message?["payload"];
            switch (type)
            {
                case "ready":
                    _ready.TrySetResult(true);
                    break;
                case "status" when payload != null:
                    StatusReceived?.Invoke(payload);
                    break;
                case "devices":
                    DevicesReceived?.Invoke((payload as JsonArray ?? [])
                        .Select(d => new VoiceDeviceInfo(d?["deviceId"]?.GetValue<string>() ?? "",
                            d?["label"]?.GetValue<string>() ?? ""))
                        .Where(d => d.DeviceId.Length > 0)
                        .ToList());
                    break;
                case "selfTestDone":
                    SelfTestFinished?.Invoke();
                    break;
                case "api":
                    // The call is not awaited, so a slow call does not hold up later messages. The
                    // page matches the reply by id.
                    _ = BridgeAsync(payload);
                    break;
            }
        }
        catch
        {
            // A malformed page message changes nothing.
        }
    }

    private async Task BridgeAsync(JsonNode? call)
    {
        // A missing id is echoed back as 0.
        var id = call?["id"]?.GetValue<int>() ?? 0;
        var method = call?["method"]?.GetValue<string>();
        var path = call?["path"]?.GetValue<string>();
        var body = call?["body"]?.GetValue<string>();
        (int Status, string Json) result;
        if (!Allowed(method, path, body))
            result = (400, "{\"error\":\"invalid_voice_call\"}");
        else
        {
            // Allowed passes only when method and path are set. Any failure of the send becomes
            // status 0, so the page always gets a reply.
            try { result = await _send(method!, path!, body!); }
            catch { result = (0, "{\"error\":\"network\"}"); }
        }
        await PostAsync(new { type = "apiResult", id, status = result.Status, body = result.Json });
    }

    // Native → page, marshalled onto the UI thread when called from elsewhere.
    public async Task PostAsync(object message)
    {
        if (_closing || _webView.CoreWebView2 == null)
            return;
        var json = JsonSerializer.Serialize(message);
        if (!Dispatcher.CheckAccess())
            await Dispatcher.InvokeAsync(() => { if (!_closing) _webView.CoreWebView2?.PostWebMessageAsJson(json); });
        else
            _webView.CoreWebView2.PostWebMessageAsJson(json);
    }

    protected override void OnClosed(EventArgs e)
    {
        _closing = true;
        // Dispose may throw when the control is already torn down.
        try { _webView.Dispose(); }
        catch { /* already gone */ }
        base.OnClosed(e);
    }
}
