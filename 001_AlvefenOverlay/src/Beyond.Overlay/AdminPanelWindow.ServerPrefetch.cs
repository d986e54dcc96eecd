using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow
{
    /// <summary>Queues the read of one overview page through <see cref="PageRefreshQueue"/>.</summary>
    private void QueuePrefetch<T>(Queue<Func<Task>> jobs, AdminArea area, string page,
        Func<CancellationToken, Task<(T? Value, string? Error)>> read, bool force)
        where T : class
    {
        if (AdminSessionHost is { } host)
            new PageRefreshQueue { host = host, force = force, owner = this, jobs = jobs }.EnqueueRead<T>(area, page, read);
    }

    /// <summary>One fetcher: <see cref="PageRefreshQueue.RunAsync"/> over the queued reads, reporting progress after each.</summary>
    private Task RunPrefetchQueueAsync(Queue<Func<Task>> jobs, Action onProgress)
        => new PageRefreshQueue { owner = this, jobs = jobs, onProgress = onProgress }.RunAsync();

    /// <summary>The Communication card's lines: the announcements, where the admin may see them.</summary>
    private void RenderCommunicationSummaryLines()
    {
        if (Allowed(AdminArea.Announcements))
            SummaryAnnouncements();
    }
}
