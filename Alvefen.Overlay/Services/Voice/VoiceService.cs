/*
 * Runs a voice chat engine inside a webview host window: commands go to it as JSON messages
 * through PostAsync, and its status, device and self-test events come back as a VoiceSnapshot that
 * is published through Changed. The host is built lazily through one cached initialization task,
 * which is dropped after a failure so a later call can build a new host. The user's intent
 * (_wanted) and the engine's reported connection (_connected) together decide whether push-to-talk
 * keyboard and mouse hooks are installed. Dispose sends a leave request when a peer id is known,
 * then closes the host.
 */
using System.Windows;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Threading;

namespace Alvefen.Overlay.Services.Voice;

/// <summary>overlay 启动且配置为语音启用后尽早预热 webview，但连接动作仍由用户显式触发。</summary>
public sealed class VoiceService : IDisposable
{
    /// <summary>
    /// Called with a method, a path and a JSON body, as the leave request in Dispose shows; it is
    /// handed to each new host and also used directly in Dispose.
    /// </summary>
    private readonly Func<string, string, string, Task<(int Status, string Body)>> _send;
    private VoiceEngineHost? _host;
    /// <summary>
    /// Caches the running or finished initialization so concurrent callers await the same task; it
    /// is cleared on init failure or engine failure so the next call builds a new host.
    /// </summary>
    private Task<bool>? _init;
    private PushToTalkHook? _ptt;
    private PushToTalkHook? _groupPtt;
    private PushToTalkMouseHook? _mousePtt; // 鼠标侧键整机只有这一个鼠标钩子，两个按键共用
    /// <summary>
    /// Read again after each await in ConnectAsync so that a disconnect made in the meantime
    /// cancels the stale connect.
    /// </summary>
    private bool _wanted;
    private bool _disposed;
    private bool _connected;// 进入游戏才接管按键,离开归还
    /// <summary>
    /// Set only from a connected status and cleared on engine failure; Dispose needs it to send the
    /// leave request.
    /// </summary>
    private string? _peerId;
    public VoiceSnapshot Snapshot { get; private set; } = VoiceSnapshot.Initial;
    public IReadOnlyList<VoiceDeviceInfo> Devices { get; private set; } = [];
    public VoiceService(Func<string, string, string, Task<(int Status, string Body)>> send) => _send = send;
    public bool SelfTestRunning { get; private set; }
    /// <summary>用户是否希望保持连接；overlay 重连时据此恢复。</summary>
    public bool Wanted => _wanted;
    public event Action? Changed;

    /// <summary>
    /// Because of ??=, every caller gets the same task until _init is reset.
    /// </summary>
    private Task<bool> EnsureInitializedAsync()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _init ??= InitializeCoreAsync();
    }
    private async Task<bool> InitializeCoreAsync()
    {
        // Tracks the window before it becomes _host, so the catch block can close a half-built
        // host.
        VoiceEngineHost? starting = null;
        try
        {
            var host = new VoiceEngineHost(_send);
            host.StatusReceived += OnStatus;
            host.DevicesReceived += d => { Devices = d; Changed?.Invoke(); };
            host.SelfTestFinished += () => { SelfTestRunning = false; Changed?.Invoke(); };
            host.EngineFailed += _ => OnEngineFailed(host);
            starting = host;
            host.Show();
            await host.InitializeAsync();
            // _host is assigned only after InitializeAsync succeeds, so the methods that check
            // _host post nothing before then.
            _host = host;
            await ConfigureAsync();
            // The device list answer comes back asynchronously through DevicesReceived.
            await _host.PostAsync(new { type = "devices" });
            return true;
        }
        catch (Exception exc)
        {
            // 语音引擎初始化失败只影响语音功能，其余功能照常运行。
            OverlayRuntimeLog.Lifetime("voice-engine-init-failed", exc.GetType().Name);
            // Any exception here is reported as webview_missing, and clearing _init lets
            // PrepareAsync or ConnectAsync try again.
            _init = null;
            CloseQuietly(starting);
            Publish(Snapshot with { State = VoiceConnectionState.Unavailable, ErrorCode = "webview_missing" });
            return false;
        }
    }
    private void OnEngineFailed(VoiceEngineHost failed)
    {
        // 旧 host 的失败事件不能拆掉重连后建立的新 host；先摘掉 host 与初始化任务，再关闭已经不可用的 webview。
        if (!ReferenceEquals(_host, failed) && _host is not null) return;
        _init = null; _host = null; _connected = false; _peerId = null;
        UninstallPttHooks();
        CloseQuietly(failed);
        // Reports Reconnecting when the user still wants voice, otherwise Disabled.
        Publish(Snapshot with { State = _wanted ? VoiceConnectionState.Reconnecting : VoiceConnectionState.Disabled,
            ErrorCode = "engine", Peers = [], Transmitting = false, NamesHidden = false, NearbyHidden = false });
    }
    private static void CloseQuietly(VoiceEngineHost? host)
    {
        if (host is null) return;
        try
        {
            // Close must run on the window's own dispatcher, so other threads queue it; errors are
            // swallowed.
            if (host.Dispatcher.CheckAccess()) host.Close();
            else host.Dispatcher.BeginInvoke(host.Close);
        }
        catch { }
    }

    public async Task PrepareAsync()
    {
        if (_disposed) return;
        await EnsureInitializedAsync();
    }

    public async Task ConnectAsync()
    {
        if (_disposed) return;
        // Intent and the saved setting are recorded before the possibly slow initialization.
        _wanted = true;
        App.Settings.VoiceEnabled = true;
        App.SaveSettings();
        Publish(Snapshot with { State = VoiceConnectionState.Connecting, ErrorCode = null });
        // On failure InitializeCoreAsync has already published the Unavailable state.
        if (!await EnsureInitializedAsync()) return;
        // 等待 webview 初始化期间，用户可能已经选择断开；此时不再发出过期的连接动作。
        if (!_wanted || _disposed || _host is null) return;
        // Sends the configuration again and refreshes the hooks before connecting.
        await ConfigureAsync();
        await _host.PostAsync(new { type = "connect" });
        OverlayRuntimeLog.Lifetime("voice-connect");
    }

    public async Task DisconnectAsync(bool persist = true)
    {
        _wanted = false;
        // With persist false only this session's intent is dropped and the saved VoiceEnabled
        // setting stays as it is.
        if (persist)
        {
            App.Settings.VoiceEnabled = false;
            App.SaveSettings();
        }
        UninstallPttHooks();
        if (_host is not null) await _host.PostAsync(new { type = "disconnect" });
        Publish(Snapshot with { State = VoiceConnectionState.Disabled, Transmitting = false, Peers = [],
            ErrorCode = null, HearingState = null, NamesHidden = false, NearbyHidden = false });
        OverlayRuntimeLog.Lifetime("voice-disconnect");
    }

    public async Task SetMutedAsync(bool muted)
    {
        App.Settings.VoiceMuted = muted;
        App.SaveSettings();
        await ConfigureAsync();
        // Transmitting is forced off when muting and kept as it was when unmuting.
        Publish(Snapshot with { Muted = muted, Transmitting = Snapshot.Transmitting && !muted });
    }

    public async Task ConfigureAsync()
    {
        // Runs even without a host, so the hooks always follow the current settings.
        UpdatePttHook();
        if (_host is null) return;
        var settings = App.Settings;
        // Any mode other than "open" is sent as "ptt"; volumes are clamped, so 1.3 becomes 1, and
        // a null device id is sent as an empty string.
        await _host.PostAsync(new
        {
            type = "configure",
            mode = settings.VoiceMode == "open" ? "open" : "ptt",
            volume = Math.Clamp(settings.VoiceVolume, 0, 1),
            // 集合通道单独一档音量
            groupVolume = Math.Clamp(settings.VoiceGroupVolume, 0, 1),
            deviceId = settings.VoiceDeviceId ?? "",
            muted = settings.VoiceMuted
        });
    }

    public async Task SelfTestAsync()
    {
        // SelfTestRunning blocks a second test while one is pending.
        if (_disposed || SelfTestRunning) return;
        if (!await EnsureInitializedAsync()) return;
        if (_disposed || _host is null) return;
        SelfTestRunning = true; Changed?.Invoke();
        await _host.PostAsync(new { type = "selfTest" });
        // Fallback: if SelfTestFinished does not arrive within 10 seconds, the flag is cleared on
        // the UI dispatcher.
        _ = Task.Delay(TimeSpan.FromSeconds(10))
            .ContinueWith(_ => Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                if (!SelfTestRunning) return;
                SelfTestRunning = false; Changed?.Invoke();
            }), TaskScheduler.Default);
    }

    public async Task SetPeerAudioAsync(string peerId, double volume, bool muted)
    {
        if (_host is null) return;
        await _host.PostAsync(new
        {
            type = "peerAudio",
            peerId,
            volume = Math.Clamp(volume, 0, 2),
            muted
        });
    }

    private void UpdatePttHook()
    {
        // Hooks exist only while the user wants voice and the engine reports connected.
        bool inGame = _wanted && _connected;
        int? speakKey = inGame && App.Settings.VoiceMode != "open"
            ? VoiceRules.VirtualKey(App.Settings.PushToTalkKey) : null;
        int? groupKey = inGame
            ? VoiceRules.VirtualKey(App.Settings.GroupPushToTalkKey) : null;
        // When both keys are equal, for example both bound to F, only the speak hook is kept; two
        // nulls also compare equal, which leaves both null.
        if (groupKey == speakKey) groupKey = null;
        _ptt = KeyboardHook(_ptt, speakKey, "ptt");
        _groupPtt = KeyboardHook(_groupPtt, groupKey, "groupPtt");
        // 整机只保留一个鼠标钩子，近距离与集合分别监听各自的按键。
        int mouseMask = speakKey is int k && VoiceRules.IsMouseKey(k) ? k : 0;
        int groupMask = groupKey is int kg && VoiceRules.IsMouseKey(kg) ? kg : 0;
        if (mouseMask == 0 && groupMask == 0)
        {
            _mousePtt?.Dispose();
            _mousePtt = null;
            return;
        }
        // Created once and reused; its callback is passed index 0 for the speak key and 1 for the
        // group key.
        _mousePtt ??= new PushToTalkMouseHook((index, down) =>
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                // index 0 近距离 / 1 集合
                if (_host is not null)
                    _ = _host.PostAsync(new { type = index == 0 ? "ptt" : "groupPtt", down });
            }));
        if (!_mousePtt.SetButtons(mouseMask, groupMask))
            OverlayRuntimeLog.Lifetime("voice-ptt-hook-failed", "mouse " + _mousePtt.LastError);
    }
    /// <summary>键盘侧一个按键:撤掉/保留/新装。</summary>
    private PushToTalkHook? KeyboardHook(PushToTalkHook? hook, int? key, string type)
    {
        // A null key or a mouse key removes the keyboard hook.
        if (key is null || VoiceRules.IsMouseKey(key.Value)) { hook?.Dispose(); return null; }
        int k = key.Value;
        // A hook bound to a different key is disposed and rebuilt.
        if (hook is not null && hook.VirtualKey != k) { hook.Dispose(); hook = null; }
        hook ??= new PushToTalkHook(k, down => Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (_host is not null) _ = _host.PostAsync(new { type, down });
        }));
        // A failed install is logged, but the hook is still returned, so a later call tries
        // Install again.
        if (!hook.Installed && !hook.Install())
            OverlayRuntimeLog.Lifetime("voice-ptt-hook-failed", hook.LastError.ToString());
        return hook;
    }
    private void UninstallPttHooks()
    {
        // Keyboard hooks are only uninstalled; KeyboardHook later reinstalls them through the
        // Installed check.
        _ptt?.Uninstall();
        _groupPtt?.Uninstall();
        _mousePtt?.Dispose();   // 鼠标钩子不原地拆装，直接释放
        _mousePtt = null;
    }

    private void OnStatus(JsonNode p)
    {
        bool connected = Js(p, "connected");
        // The peer id is kept only while the engine reports connected.
        _peerId = connected ? Jstr(p, "peerId") : null;
        string? error = Jstr(p, "errorCode");
        var state = VoiceRules.State(connected, Js(p, "connecting"), Js(p, "reconnecting"), error, _wanted);
        var peers = ((p["peers"] as JsonArray) ?? [])
            .Select(x =>
            {
                // Peers without an id get an empty id and are filtered out below; volume is
                // clamped to 0..1.
                var speaker = new VoicePeerView(Jstr(x, "peerId") ?? "", Jstr(x, "name") ?? "", Math.Clamp(Jn(x, "volume"), 0, 1),
                        Js(x, "inGroup"), Js(x, "audio"), Js(x, "muted"))
                {
                    // 缺省时当作在范围内
                    Proximity = x?["proximity"] is null || Js(x, "proximity"),
                    Speaking = Jstr(x, "speaking") is "prox" or "group" ? Jstr(x, "speaking") : null
                };
                return speaker;
            })
            .Where(x => x.PeerId.Length > 0)
            .ToList();
        // Hidden flags count only while connected.
        bool roomHidden = connected && Js(p, "nearbyHidden");
        var shown = VoiceRules.ForDisplay(peers, roomHidden);
        bool connectedBefore = _connected;
        _connected = connected;
        // Hooks are rebuilt only when the connected flag actually flips.
        if (connectedBefore != connected) UpdatePttHook();
        Publish(new VoiceSnapshot(state, Js(p, "muted"),
                Js(p, "canTalk"), Math.Clamp(Jn(p, "micLevel"), 0, 1), shown,
                connected ? null : error,
                Jstr(p, "hearingState"), connected ? Jstr(p, "inviteFrom") : null, Js(p, "deviceFallback"))
        {
            TalkChannel = Jstr(p, "talkChannel") is "prox" or "group" ? Jstr(p, "talkChannel") : null,
            InGroup = connected && Js(p, "inGroup"),
            GroupPttDown = connected && Js(p, "groupPttDown"),
            NamesHidden = connected && Js(p, "namesHidden"),
            NearbyHidden = roomHidden
        });
    }
    private void Publish(VoiceSnapshot next)
    {
        var old = Snapshot;
        Snapshot = next;
        // Logs only when the state changes, but Changed is raised on every publish.
        if (old.State != next.State) OverlayRuntimeLog.Live("VOICE", $"state={next.State} error={next.ErrorCode ?? "-"} peers={next.Peers.Count}");
        Changed?.Invoke();
    }
    /// <summary>
    /// overlay 关闭时释放按键钩子；已有 peerId 时发送 leave（最多等 1.5 秒），
    /// 再通知引擎断开并关闭引擎窗口。
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        // Set first, so a repeated Dispose returns at once.
        _disposed = true;
        try { _ptt?.Dispose(); _groupPtt?.Dispose(); _mousePtt?.Dispose(); } catch { }
        string? peerId = _peerId;
        if (peerId is not null)
        {
            try
            {
                // The leave request runs on the thread pool and is awaited for at most 1.5
                // seconds; a timeout or failure is ignored.
                Task.Run(() => _send("POST", "leave", JsonSerializer.Serialize(new { peerId })))
                    .Wait(TimeSpan.FromSeconds(1.5));
            }
            catch { }
            _peerId = null;
        }
        try
        {
            if (_host is not null)
            {
                // _host is cleared before closing; Invoke is synchronous, so the window is closed
                // before Dispose returns.
                var host = _host; _host = null;
                void CloseHost()
                {
                    try { _ = host.PostAsync(new { type = "disconnect" }); } catch { }
                    host.Close();
                }
                if (host.Dispatcher.CheckAccess()) CloseHost();
                else host.Dispatcher.Invoke(CloseHost);
            }
        }
        catch { }
    }

    /// <summary>容错取值：缺键或类型不符时返回默认值。</summary>
    internal static bool Js(JsonNode? n, string k) { try { return n?[k]?.GetValue<bool>() == true; } catch { return false; } }
    /// <summary>
    /// A missing key, JSON null or a non-number value yields 0.
    /// </summary>
    internal static double Jn(JsonNode? n, string k) { try { return n?[k]?.GetValue<double>() ?? 0; } catch { return 0; } }
    /// <summary>
    /// An empty string is treated like a missing key and yields null.
    /// </summary>
    internal static string? Jstr(JsonNode? n, string k) { try { var v = n?[k]?.GetValue<string>(); return string.IsNullOrEmpty(v) ? null : v; } catch { return null; } }
}
