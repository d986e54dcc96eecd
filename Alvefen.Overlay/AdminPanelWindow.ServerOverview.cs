using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Shapes;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow
{
    /// <summary>
    /// Reads the server's status for the Server Control card from the Alvefen API; a reply that
    /// arrives after the admin left the page is dropped.
    /// </summary>
    private async void LoadAlvefenServerCardAsync(LatestRequestGate.RequestTicket ticket,
        Action<OverlayAdminServerDto?, ApiError?> apply)
    {
        ApiResult<OverlayAdminServerDto> result;
        try
        {
            result = await _api.GetAdminServerAsync(_closed.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        if (!ticket.IsCurrent || _closed.IsCancellationRequested)
            return;
        apply(result.Value, result.Error);
    }

    /// <summary>
    /// The 24-hour strip of the scheduled restarts: one tick per restart time, the next one in
    /// the accent colour, and "now" as a marker when the server's time zone is known.
    /// </summary>
    private FrameworkElement RestartDayBar(AutoRestartOverview overview)
    {
        const double barHeight = 6;
        var canvas = new Canvas { Height = 22, Margin = new Thickness(0, 4, 0, 0) };
        AutomationProperties.SetAutomationId(canvas, "AdminServerRestartDayBar");
        var track = new Border { Height = barHeight, CornerRadius = new CornerRadius(barHeight / 2) };
        track.SetResourceReference(Border.BackgroundProperty, "AdminDividerBrush");
        Canvas.SetTop(track, (canvas.Height - barHeight) / 2);
        canvas.Children.Add(track);

        var ticks = new (Rectangle Mark, double Position)[overview.Slots.Count];
        for (var i = 0; i < overview.Slots.Count; i++)
        {
            var slot = overview.Slots[i];
            var mark = new Rectangle { Width = 3, Height = 14, RadiusX = 1.5, RadiusY = 1.5, ToolTip = slot.Label };
            mark.SetResourceReference(Shape.FillProperty,
                i == overview.NextIndex ? "AdminAccent" : overview.Enabled ? "AdminBodyTextBrush" : "AdminMutedTextBrush");
            Canvas.SetTop(mark, (canvas.Height - mark.Height) / 2);
            canvas.Children.Add(mark);
            ticks[i] = (mark, slot.Position);
        }

        Ellipse? now = null;
        if (overview.NowPosition is not null)
        {
            now = new Ellipse { Width = 10, Height = 10 };
            now.SetResourceReference(Shape.FillProperty, "AdminWarningBrush");
            Canvas.SetTop(now, (canvas.Height - now.Height) / 2);
            canvas.Children.Add(now);
        }

        void Layout()
        {
            var width = canvas.ActualWidth;
            track.Width = width;
            foreach (var (mark, position) in ticks)
                Canvas.SetLeft(mark, Math.Clamp(position * width - mark.Width / 2, 0, Math.Max(0, width - mark.Width)));
            if (now is not null && overview.NowPosition is { } at)
                Canvas.SetLeft(now, Math.Clamp(at * width - now.Width / 2, 0, Math.Max(0, width - now.Width)));
        }
        canvas.SizeChanged += (_, _) => Layout();
        return canvas;
    }
}
