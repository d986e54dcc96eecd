using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow
{
    /// <summary>
    /// Queues the read of one overview page: only for an allowed area, and only when the cached
    /// state is missing, older than <see cref="DisplayStateTtl"/> or the refresh is forced.
    /// The cards are repainted after each read, failed or not.
    /// </summary>
    private void QueuePrefetch<T>(Queue<Func<Task>> jobs, AdminArea area, string page,
        Func<CancellationToken, Task<(T? Value, string? Error)>> read, bool force, Action onProgress)
        where T : class
    {
        var host = AdminSessionHost;
        if (host is null || !Allowed(area))
            return;
        var (state, fetchedAt) = host.GetCachedPageState<T>(page);
        if (!force && state is not null && fetchedAt is not null
            && DateTimeOffset.UtcNow - fetchedAt.Value <= DisplayStateTtl)
            return;
        jobs.Enqueue(async () =>
        {
            try { await read(_closed.Token); }
            finally { onProgress?.Invoke(); }
        });
    }

    /// <summary>One fetcher: takes the queued reads one at a time until the queue is empty or the panel closes.</summary>
    private async Task RunPrefetchQueueAsync(Queue<Func<Task>> jobs)
    {
        while (jobs.Count > 0 && !_closed.IsCancellationRequested)
        {
            var job = jobs.Dequeue();
            try
            {
                await job();
            }
            catch
            {
                // A failed read leaves its card on "not loaded"; the other cards still fill.
            }
        }
    }

    /// <summary>The Communication card's lines: the announcements, where the admin may see them.</summary>
    private void RenderCommunicationSummaryLines()
    {
        if (Allowed(AdminArea.Announcements))
            SummaryAnnouncements();
    }
}
