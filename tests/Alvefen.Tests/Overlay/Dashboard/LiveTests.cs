using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.Live;
using Xunit;

namespace Alvefen.Tests.Overlay.Dashboard;

public sealed class LiveTests
{
    [Fact]
    public void Backoff_ClimbsAFixedLadderWithTwentyPercentJitter()
    {
        Assert.Equal(TimeSpan.FromSeconds(0.8), LiveBackoff.Delay(0, 0));
        Assert.Equal(TimeSpan.FromSeconds(1.2), LiveBackoff.Delay(0, 1));
        Assert.Equal(TimeSpan.FromSeconds(1), LiveBackoff.Delay(-3, 0.5));
        Assert.Equal(TimeSpan.FromSeconds(8), LiveBackoff.Delay(3, 0.5));
        Assert.Equal(TimeSpan.FromSeconds(15), LiveBackoff.Delay(int.MaxValue, 0.5));
        Assert.Equal(TimeSpan.FromSeconds(4 * 1.2), LiveBackoff.Delay(2, 7));
    }

    [Theory]
    [InlineData("""{"v":1,"type":"player.snapshot","seq":4,"serverTime":"2026-05-14T12:00:00Z"}""", true)]
    [InlineData("""{"v":1,"type":"player.teleported","seq":5,"serverTime":"2026-05-14T12:00:00Z"}""", false)]
    [InlineData("""[{"type":"pong"}]""", false)]
    public void FrameCodec_KeepsOnlyFramesOfAKnownType(string text, bool kept)
    {
        var frame = LiveFrameCodec.Parse(text);

        Assert.Equal(kept, frame is not null);
        if (kept) Assert.Equal((LiveProtocol.Snapshot, 4L), (frame!.Type, frame.Seq));
    }

    [Fact]
    public void FrameCodec_ThrowsOnMalformedJson() =>
        Assert.ThrowsAny<JsonException>(() => LiveFrameCodec.Parse("{\"type\":"));

    [Fact]
    public void Model_IsNotLiveUntilAConnectionHasItsFirstSnapshot()
    {
        var model = new ServerLiveModel();

        Assert.Equal(LiveApplyResult.NotConnected, model.NotLiveReason(0));
        model.BeginConnection();
        Assert.Equal(LiveApplyResult.NoSnapshot, model.NotLiveReason(0));
        Assert.False(model.IsFresh(0));
        Assert.Null(model.VitalsPercent(0));
        model.EndConnection();
        Assert.Equal(LiveApplyResult.NotConnected, model.NotLiveReason(0));
    }

    [Fact]
    public void Model_TakesASnapshotWhole_DeltasOnlyWhatTheyCarry_AndRejectsOutOfOrderFrames()
    {
        var model = new ServerLiveModel();
        LiveFrameDto Frame(string type, long seq, LivePlayerDataDto? data = null, int v = LiveProtocol.Version) =>
            new(v, type, seq, DateTimeOffset.UnixEpoch, data!);
        model.BeginConnection();

        Assert.Equal(LiveApplyResult.NoSnapshot, model.Apply(Frame(LiveProtocol.Delta, 1, new() { Health = 0.5 }), 0).Rejection);
        var first = model.Apply(Frame(LiveProtocol.Snapshot, 1, new() { Present = true, Health = 0.9, Hunger = 0.4, Position = new(1, 2, 3) }), 0);
        Assert.Equal(new LiveApplyResult(true, true, true, true), first);
        Assert.True(model.HasLivePosition(1));

        var delta = model.Apply(Frame(LiveProtocol.Delta, 2, new() { Health = 0.5 }), 1);
        Assert.Equal(new LiveApplyResult(true, false, true, false), delta);
        Assert.Equal((0.5, 0.4), (model.Health, model.Hunger));

        Assert.Equal(LiveApplyResult.OldSequence, model.Apply(Frame(LiveProtocol.Delta, 2, new() { Health = 0.1 }), 2).Rejection);
        Assert.Equal(LiveApplyResult.BadVersion, model.Apply(Frame(LiveProtocol.Delta, 3, v: 2), 2).Rejection);
        Assert.Equal(LiveApplyResult.UnknownType, model.Apply(Frame(LiveProtocol.Pong, 3), 2).Rejection);
        Assert.True(model.Apply(Frame(LiveProtocol.Heartbeat, 2), 2.5).Accepted);
        Assert.True(model.IsFresh(4));
        Assert.False(model.IsFresh(4.6));
    }

    private sealed class Recorder
    {
        public readonly ConcurrentQueue<ServerLiveStatus> Statuses = new();
        public readonly ConcurrentQueue<LiveFrameDto> Frames = new();
        public int Tickets;

        public async Task<bool> Until(Func<bool> done, double seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done() && DateTime.UtcNow < end) await Task.Delay(20);
            return done();
        }
    }

    [Theory]
    [InlineData("live_not_configured", ServerLiveStatus.NotConfigured, false)]
    [InlineData("provider_unavailable", ServerLiveStatus.Backoff, true)]
    public async Task Client_RetriesAnUnconfiguredServerOnlyOnTheSlowCadence(string code, ServerLiveStatus status, bool retriedSoon)
    {
        var rec = new Recorder();
        using var client = new ServerLiveClient(
            _ => { Interlocked.Increment(ref rec.Tickets); return Task.FromResult(ApiResult<LiveTicketResponseDto>.Failure(new ApiError(code, ""))); },
            (f, _) => rec.Frames.Enqueue(f), rec.Statuses.Enqueue, () => 0);

        client.Start();
        Assert.True(await rec.Until(() => rec.Statuses.Contains(ServerLiveStatus.Backoff)));
        await rec.Until(() => rec.Tickets > 1, seconds: 2);
        client.Stop();

        Assert.Equal(ServerLiveStatus.Connecting, rec.Statuses.First());
        Assert.Contains(status, rec.Statuses);
        Assert.Equal(retriedSoon, rec.Tickets > 1);
        Assert.True(await rec.Until(() => !client.Running));
        Assert.Contains(ServerLiveStatus.Off, rec.Statuses);
    }

    [Fact]
    public async Task Client_AuthenticatesWithTheTicketAndPassesOnEveryKnownFrame()
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var server = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[4096];
            var auth = await ws.ReceiveAsync(buffer, CancellationToken.None);
            foreach (var text in new[]
                     {
                         "not json {",
                         """{"v":1,"type":"player.teleported","seq":1,"serverTime":"2026-05-14T12:00:00Z"}""",
                         """{"v":1,"type":"player.snapshot","seq":2,"serverTime":"2026-05-14T12:00:01Z","data":{}}""",
                         """{"v":1,"type":"heartbeat","seq":3,"serverTime":"2026-05-14T12:00:02Z"}""",
                     })
                await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
            return Encoding.UTF8.GetString(buffer, 0, auth.Count);
        });
        var rec = new Recorder();
        using var client = new ServerLiveClient(
            _ =>
            {
                Interlocked.Increment(ref rec.Tickets);
                return Task.FromResult(ApiResult<LiveTicketResponseDto>.Success(
                    new LiveTicketResponseDto($"ws://127.0.0.1:{port}/live", "tkt-1", DateTimeOffset.UtcNow.AddMinutes(1))));
            },
            (f, _) => rec.Frames.Enqueue(f), rec.Statuses.Enqueue, () => 1.0);

        client.Start();
        var auth = await server.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(await rec.Until(() => rec.Statuses.Contains(ServerLiveStatus.Backoff)));
        client.Stop();
        Assert.True(await rec.Until(() => !client.Running));

        using (var doc = JsonDocument.Parse(auth))
            Assert.Equal((1, "auth", "tkt-1"), (doc.RootElement.GetProperty("v").GetInt32(),
                doc.RootElement.GetProperty("type").GetString(), doc.RootElement.GetProperty("ticket").GetString()));
        Assert.Equal([LiveProtocol.Snapshot, LiveProtocol.Heartbeat], rec.Frames.Select(f => f.Type));
        Assert.Equal([ServerLiveStatus.Connecting, ServerLiveStatus.Connected, ServerLiveStatus.Backoff], rec.Statuses.Take(3));
    }

    [Fact]
    public async Task Client_StartedRightAfterStop_RunsANewLoop()
    {
        var firstTicket = new TaskCompletionSource();
        var rec = new Recorder();
        using var client = new ServerLiveClient(
            async _ =>
            {
                if (Interlocked.Increment(ref rec.Tickets) == 1) await firstTicket.Task; // the stopped loop is still unwinding
                return ApiResult<LiveTicketResponseDto>.Failure(new ApiError("live_not_configured", ""));
            },
            (f, _) => rec.Frames.Enqueue(f), rec.Statuses.Enqueue, () => 0);

        client.Start();
        Assert.True(await rec.Until(() => rec.Tickets == 1));
        client.Stop();
        client.Start();
        firstTicket.SetResult();

        Assert.True(await rec.Until(() => rec.Tickets == 2));
    }

    [Fact]
    public async Task Client_DropsALinkThatSendsAnOversizedMessage()
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            var ws = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[4096];
            await ws.ReceiveAsync(buffer, CancellationToken.None);
            await ws.SendAsync(new byte[70 * 1024], WebSocketMessageType.Text, true, CancellationToken.None);
            await ws.ReceiveAsync(buffer, CancellationToken.None); // the socket stays open
        });
        var rec = new Recorder();
        using var client = new ServerLiveClient(
            _ => Task.FromResult(ApiResult<LiveTicketResponseDto>.Success(
                new LiveTicketResponseDto($"ws://127.0.0.1:{port}/live", "tkt-1", DateTimeOffset.UtcNow.AddMinutes(1)))),
            (f, _) => rec.Frames.Enqueue(f), rec.Statuses.Enqueue, () => 1.0);

        client.Start();

        Assert.True(await rec.Until(() => rec.Statuses.Contains(ServerLiveStatus.Backoff)));
        Assert.Empty(rec.Frames);
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
