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
    /// Queues the read of one overview page through <see cref="PageRefreshQueue"/> (allowed area, stale or forced);
    /// the cards are repainted after the read, failed or not.
    /// </summary>
    private void QueuePrefetch<T>(Queue<Func<Task>> jobs, AdminArea area, string page,
        Func<CancellationToken, Task<(T? Value, string? Error)>> read, bool force, Action onProgress)
        where T : class
    {
        if (AdminSessionHost is not { } host)
            return;
        var one = new PageRefreshQueue { host = host, force = force, owner = this, jobs = new(), onProgress = onProgress };
        one.EnqueueRead<T>(area, page, read);
        if (one.jobs.Count > 0)
            jobs.Enqueue(one.RunAsync);
    }

    /// <summary>One fetcher: <see cref="PageRefreshQueue.RunAsync"/> over the queued reads until the queue is empty or the panel closes.</summary>
    private Task RunPrefetchQueueAsync(Queue<Func<Task>> jobs)
        => new PageRefreshQueue { owner = this, jobs = jobs }.RunAsync();

    /// <summary>The Communication card's lines: the announcements, where the admin may see them.</summary>
    private void RenderCommunicationSummaryLines()
    {
        if (Allowed(AdminArea.Announcements))
            SummaryAnnouncements();
    }
}
