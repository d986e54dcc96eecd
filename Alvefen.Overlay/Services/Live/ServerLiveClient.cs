using System.Net.WebSockets;

using Alvefen.Contracts;

namespace Alvefen.Overlay.Services.Live;

/// <summary>
/// The live websocket loop: ticket → connect → bounded reads → ping RTT → backoff and reconnect, until stopped.
///
/// Reads are BOUNDED (64 KB/frame, MaxFrameBytes) — a server that sends more is a bug, and the overlay never buffers unbounded
/// data.
/// </summary>
public sealed class ServerLiveClient : IDisposable
{
    /// <summary>Hard cap on a single inbound frame.</summary>
    private const int MaxFrameBytes = 64 * 1024;

    private readonly Func<CancellationToken, Task<ApiResult<LiveTicketResponseDto>>> _getTicket;
    private readonly Action<LiveFrameDto, double> _onFrame;
    private readonly Action<ServerLiveStatus> _onStatus;
    private readonly Func<double> _clock;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private long _pingId;
    private volatile CancellationTokenSource? _connection;
    private readonly Random _random = new();
    private readonly Dictionary<long, double> _pings = new();

    /// <summary>The server has no usable live access yet (`live_not_configured`/`steam_missing`/`no_server_selected`).
    /// Retry on a SLOW, FIXED cadence — never the main backoff ladder.</summary>
    public static readonly TimeSpan NotConfiguredRetry = TimeSpan.FromSeconds(60);

    /// <summary>Client heartbeat cadence — also the RTT sampling cadence.</summary>
    public static readonly TimeSpan PingEvery = TimeSpan.FromSeconds(5);

    /// <summary>Newest accepted RTT in ms; NaN = no sample yet.</summary>
    public double LastRttMs { get; private set; } = double.NaN;

    public ServerLiveClient(
        Func<CancellationToken, Task<ApiResult<LiveTicketResponseDto>>> getTicket,
        Action<LiveFrameDto, double> onFrame,
        Action<ServerLiveStatus> onStatus,
        Func<double> clock)
    {
        _getTicket = getTicket;
        _onFrame = onFrame;
        _onStatus = onStatus;
        _clock = clock;
    }

    /// <summary>True while the loop started by <see cref="Start"/> has not completed.</summary>
    public bool Running => _loop is { IsCompleted: false };

    /// <summary>Start the loop: get ticket → connect → read-until-close → ALWAYS back off and reconnect.
    /// Idempotent. Runs on the thread pool. Never propagates: every outcome is a <see cref="ServerLiveStatus"/> + a backoff,
    /// and <see cref="Stop"/> is the only way out of the loop.</summary>
    public void Start()
    {
        if (Running && _cts is not null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _loop = Task.Run(() => RunAsync(ct), ct);
    }

    /// <summary>Cancel the loop and any open connection. Safe when never started.</summary>
    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
        _onStatus(ServerLiveStatus.Off);
    }

    public void Dispose() => Stop();

    /// <summary>Drop the CURRENT connection so the loop reconnects with a fresh ticket. No-op when idle.</summary>
    public void Reconnect()
    {
        try { _connection?.Cancel(); } catch (ObjectDisposedException) { }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            TimeSpan wait;
            try
            {
                _onStatus(ServerLiveStatus.Connecting);
                var ticketResult = await _getTicket(ct).ConfigureAwait(false);

                var err = ticketResult.Error;
                if (err is not null && err.Code is "live_not_configured" or "steam_missing" or "no_server_selected")
                {
                    // Slow fixed cadence, NOT the main ladder.
                    _onStatus(ServerLiveStatus.NotConfigured);
                    wait = NotConfiguredRetry;
                }
                else
                {
                    var ticket = ticketResult.Value;
                    if (ticket is null)
                    {
                        // No usable ticket — back off, do not spin.
                        wait = LiveBackoff.Delay(attempt++, _random.NextDouble());
                    }
                    else
                    {
                        if (await ConnectAndReadAsync(ticket, ct).ConfigureAwait(false))
                            attempt = 0; // the link was healthy before it ended => the next wait starts short again
                        wait = LiveBackoff.Delay(attempt++, _random.NextDouble());
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception)
            {
                // Defensive — the loop never dies on an unexpected failure.
                wait = LiveBackoff.Delay(attempt++, _random.NextDouble());
            }

            if (ct.IsCancellationRequested) break;
            _onStatus(ServerLiveStatus.Backoff);
            try { await Task.Delay(wait, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>One connection — dial the URL the ticket gave, then read-until-close, one whole message per frame.
    /// Returns whether the server reached `hello` — i.e. the link was healthy before it ended.</summary>
    private async Task<bool> ConnectAndReadAsync(LiveTicketResponseDto ticket, CancellationToken ct)
    {
        using var ws = new ClientWebSocket();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _connection = cts;
        Task? ping = null;
        var helloReceived = false;
        try
        {
            await ws.ConnectAsync(new Uri(ticket.Url), cts.Token).ConfigureAwait(false);
            _onStatus(ServerLiveStatus.Connected);
            await SendAsync(ws, new LiveClientMessageDto(LiveProtocol.Version, LiveProtocol.Auth, Ticket: ticket.Ticket), cts.Token).ConfigureAwait(false);
            ping = Task.Run(() => PingLoopAsync(ws, cts.Token));
            var buffer = new byte[MaxFrameBytes];
            while (ws.State == WebSocketState.Open && !cts.Token.IsCancellationRequested)
            {
                var count = 0;
                while (true)
                {
                    if (count == buffer.Length) return helloReceived; // over the cap — never buffer unbounded data
                    var seg = new ArraySegment<byte>(buffer, count, buffer.Length - count);
                    var result = await ws.ReceiveAsync(seg, cts.Token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close) return helloReceived;
                    count += result.Count;
                    if (result.EndOfMessage) break;
                }
                var text = System.Text.Encoding.UTF8.GetString(buffer, 0, count);
                LiveFrameDto? frame;
                try { frame = LiveFrameCodec.Parse(text); } catch { continue; } // one bad frame never kills the link
                var now = _clock();
                if (frame?.Type == "pong" && frame.Id is { } pongId
                    && _pings.Remove(pongId, out var sentAt))
                {
                    var rtt = (now - sentAt) * 1000.0;
                    if (double.IsFinite(rtt) && rtt >= 0) LastRttMs = rtt;
                }
                if (frame is null) continue; // unknown type / not a frame object — skipped
                if (frame.Type == LiveProtocol.Snapshot) helloReceived = true;
                _onFrame(frame, now);
            }
            return helloReceived;
        }
        finally
        {
            _connection = null;
            cts.Cancel();
            if (ping is not null) { try { await ping.ConfigureAwait(false); } catch (OperationCanceledException) { } }
            ws.Dispose();
        }
    }

    /// <summary>Ping every <see cref="PingEvery"/> while the socket is open; the send time is kept for the RTT sample.</summary>
    private async Task PingLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            try { await Task.Delay(PingEvery, ct).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
            var id = ++_pingId;
            _pings[id] = _clock();
            try { await SendAsync(ws, new LiveClientMessageDto(LiveProtocol.Version, LiveProtocol.Ping, Id: id), ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or ObjectDisposedException) { return; }
        }
    }

    private static readonly SemaphoreSlim SendLock = new(1, 1);

    private static async Task SendAsync(ClientWebSocket ws, LiveClientMessageDto message, CancellationToken ct)
    {
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(message, LiveProtocol.Json);
        await SendLock.WaitAsync(ct).ConfigureAwait(false);
        try { await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false); }
        finally { SendLock.Release(); }
    }
}
