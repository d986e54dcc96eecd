/*
 * Lets only the newest request count. Each Begin cancels the previous token and raises the
 * generation, so older tickets stop being current.
 */
namespace Alvefen.Overlay.Services.AldaDexAdmin;

using System.Threading;

public sealed class LatestRequestGate {
    private int _generation;
    private CancellationTokenSource? _cts;

    public RequestTicket Begin() {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        return new RequestTicket(this, ++_generation, _cts.Token);
    }

    public void CancelAll() {
        // Raising the generation makes even the latest ticket stale; the next Begin disposes the
        // cancelled source.
        _generation++;
        _cts?.Cancel();
    }

    public bool IsCurrent(RequestTicket ticket) =>
        ticket.Generation == _generation && !ticket.Token.IsCancellationRequested;

    public readonly record struct RequestTicket(LatestRequestGate Owner, int Generation, CancellationToken Token) {
        public bool IsCurrent => Owner.IsCurrent(this);
    }
}
