using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow : Window
{
    /// <summary>Liest die AldaDex-Team-Seite höchstens alle <see cref="StaffMirrorInterval"/> und spiegelt sie;
    /// ein fehlgeschlagener Lesevorgang wird beim nächsten Takt wiederholt.</summary>
    private async Task SyncStaffMirrorAsync()
    {
        if (_staffMirrorRunning || _closed.IsCancellationRequested || AdminSessionHost is not { } host)
        {
            return;
        }

        if (DateTimeOffset.UtcNow - _staffMirrorAt < StaffMirrorInterval)
        {
            return;
        }

        _staffMirrorRunning = true;
        try
        {
            var (page, readError) = await host.ReadStaffPageStateAsync(_closed.Token);
            if (page is null)
            {
                LogAdminStaff("STAFF-MIRROR read failed error=" + (readError ?? "-"));
                return;
            }

            _staffMirrorAt = DateTimeOffset.UtcNow;
            await TryPublishStaffMirrorAsync(page);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            LogAdminStaff("STAFF-MIRROR read crashed " + ex.GetType().Name);
        }
        finally
        {
            _staffMirrorRunning = false;
        }
    }

    /// <summary>Spiegelt die gelesene AldaDex-Team-Seite (Mitglieder, Rollen, Rechte) an die Alvefen-API,
    /// damit Website und Ingame-Admin-Abgleich denselben Stand sehen.</summary>
    private async Task PublishStaffMirrorAsync(AldaDexStaffPageState page)
    {
        var update = new AldaDexStaffMirrorUpdateDto(
            _context.AldaDexServerId,
            page.Members.Select(m => new AldaDexStaffMemberMirrorDto(
                m.Id, m.Name, m.DiscordId, m.RoleId, m.RoleName, m.Permissions, m.IngameAdmin, m.IngameAdminViaPerms)).ToList(),
            page.Roles.Select(r => new AldaDexStaffRoleMirrorDto(r.Id, r.Name, r.Permissions)).ToList());
        var result = await _api.PublishStaffMirrorAsync(update, _closed.Token);
        LogAdminStaff(result.Ok && result.Value is { } status
            ? "STAFF-MIRROR published members=" + status.Members + " linked=" + status.Linked
            : "STAFF-MIRROR publish failed error=" + (result.Error?.Code ?? "-"));
    }

    /// <summary>Schreibt eine Zeile ins Admin-Diagnoseprotokoll (Team-/Ingame-Admin-Abläufe).</summary>
    private static void LogAdminStaff(string line)
    {
        try
        {
            var path = Path.Combine(OverlayEdition.LogsDir, "admin-diagnostics.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [F8-Team] {line}\n");
        }
        catch
        {
            // Diagnostik darf die Admin-Aktion nie verhindern.
        }
    }
}
