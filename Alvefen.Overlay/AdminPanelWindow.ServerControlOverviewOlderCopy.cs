/*
 * Loads the server status for the overview slot. It draws the card in its not-loaded state at
 * once, then fetches the status and redraws with the value or error. The gate ticket drops a
 * result when a newer load has begun meanwhile, so an old response cannot overwrite a newer one.
 * The returned task completes once the fetch is handled.
 */
using System.Windows;
using System.Windows.Controls;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow
{
    private Task LoadServerControlOverviewAsync()
    {
        var slot = _serverOverviewSlot;
        OverlayAdminServerDto? status = null;
        ApiError? error = null;
        var loaded = false;
        var host = AdminSessionHost;
        // Taking the ticket before drawing marks this call as the newest request.
        var ticket = _serverOverviewGate.Begin();

        void Render()
        {
            Fill(slot, () => RenderServerControlOverviewCard(status, error, loaded));
        }

        void Apply(OverlayAdminServerDto? value, ApiError? failure)
        {
            status = value;
            error = failure;
            loaded = true;
            Render();
        }

        async Task LoadAsync()
        {
            var result = await host.LoadServerStatusAsync(_closed.Token);
            if (!ticket.IsCurrent)
            {
                return;
            }

            Apply(result.Value, result.Error);
        }

        // This first render has loaded still false.
        Render();
        return LoadAsync();
    }
}
