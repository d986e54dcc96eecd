/*
 * Handles a teleport request from the live overlay. It looks up the chosen location and stops with
 * an error toast if the balance cannot cover its cost. It then builds a confirmation text with
 * cost, requirements and balance, and after confirmation calls the teleport API. _actionInFlight
 * blocks a second request while one is awaited. Success refreshes the wallet, the sidebar balance
 * and the whole view, while an unknown-location error clears the locations fetch time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using WinFormsScreen = System.Windows.Forms.Screen;
using WinFormsMessageBox = System.Windows.Forms.MessageBox;
using CoreWebView2Environment = Microsoft.Web.WebView2.Core.CoreWebView2Environment;

namespace Alvefen.Overlay;

public partial class MainWindow : Window
{

    public async Task LiveRun(string id, string name)
    {
        // chosen stays null when locations are not loaded or the id is not among them (matched
        // case-insensitively); the dialog then shows no cost or requirements.
        TeleportLocationDto chosen = _teleportLocations?.Locations.FirstOrDefault((TeleportLocationDto l) => string.Equals(l.Id, id, StringComparison.OrdinalIgnoreCase));
        string cost = _wallet?.CurrencyLabel;
        // A failed wallet load yields a null balance, which also leaves out the balance line
        // below.
        long? balance = (_walletLoadFailed ? null : _wallet?.Balance);
        string costText2 = ((chosen == null) ? null : TeleportPresentation.Cost(chosen.Cost, cost, Loc.Culture));
        if (chosen != null && !TeleportPresentation.CanAfford(chosen.Cost, balance))
        {
            ToastWindow.ShowMessage(this, Loc.F("Teleport_NotEnough", name, costText2, TeleportPresentation.Cost(balance, cost, Loc.Culture)), error: true);
            return;
        }
        StringBuilder message2 = new StringBuilder(Loc.F("Teleport_ConfirmQuestion", name));
        if (costText2 != null)
        {
            message2.Append("\n\n").Append(Loc.T("Teleport_ConfirmCost")).Append('\n')
                .Append(costText2);
        }
        IReadOnlyList<string> requirements = ((chosen == null) ? Array.Empty<string>() : TeleportPresentation.RequirementsLong(chosen.MinHealthPct, chosen.MaxGrowthPct));
        if (requirements.Count > 0)
        {
            message2.Append("\n\n").Append(Loc.T("Teleport_ConfirmRequirements")).Append('\n')
                .Append(string.Join("\n", requirements));
        }
        if (costText2 != null && balance.HasValue)
        {
            long value = balance.GetValueOrDefault();
            message2.Append("\n\n").Append(Loc.T("Teleport_ConfirmBalance")).Append('\n')
                .Append(TeleportPresentation.Cost(value, cost, Loc.Culture));
        }
        // Checked before asking and again after the dialog closes, where a missing API client is
        // reported with the same busy toast.
        if (_actionInFlight)
        {
            ToastWindow.ShowMessage(this, Loc.T("Teleport_Busy"), error: true);
        }
        else if (ConfirmDialogWindow.Ask(this, name.ToUpper(Loc.Culture), message2.ToString(), Loc.T("Teleport_ConfirmButton"), Loc.T("Teleport_CancelButton")))
        {
            if (_actionInFlight || App.AlvefenApi == null)
            {
                ToastWindow.ShowMessage(this, Loc.T("Teleport_Busy"), error: true);
            }
            else
            {
                // Set before the await and cleared in finally, so it resets whether the call
                // succeeds or throws.
                _actionInFlight = true;
                ApiResult api;
                try
                {
                    api = await App.AlvefenApi.TeleportAsync(id, CancellationToken.None);
                }
                catch
                {
                    // Any exception becomes a teleport_failed error, so logging and the toast
                    // follow one path.
                    api = ApiResult.Failure(new ApiError("teleport_failed", Loc.T("Teleport_Failed"), null, null));
                }
                finally
                {
                    _actionInFlight = false;
                }
                OverlayRuntimeLog.Live("TELEPORT", "location=" + id + " result=" + ((api.Error != null) ? api.Error.Code : "accepted"));
                if (api.Error != null)
                {
                    if (api.Error.Code == "teleport_unknown_location")
                    {
                        // Clears the last fetch time of the location list because the server did
                        // not recognize this id.
                        _teleportLocationsLastFetchedAt = null;
                    }
                    ToastWindow.ShowMessage(this, AlvefenErrorText.Describe(api.Error), error: true);
                }
                else
                {
                    ToastWindow.ShowMessage(this, Loc.F("Teleport_Done", name));
                    // The wallet refresh is awaited before rendering so the sidebar shows the
                    // charged balance; the full refresh is not awaited.
                    await RefreshWalletAsync();
                    RenderSidebarBalance();
                    RefreshAllAsync(forceRender: true);
                }
            }
        }
    }
}
