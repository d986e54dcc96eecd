/*
 * Puts the overlay's icon in the Windows notification area with a context menu whose items call
 * into App: show overlay, toggle mini map, diagnostics and quit. Item captions are read again from
 * Loc whenever the language changes. Dispose unhooks that event and removes the icon.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Alvefen.Overlay.Services;

public sealed class TrayService : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ToolStripItem _showItem;
    private readonly ToolStripItem _miniMapItem;
    private readonly ToolStripItem _diagnosticsItem;
    private readonly ToolStripItem _quitItem;
    public TrayService()
    {
        _icon = new NotifyIcon();
        // The icon file is optional; if it is missing, the NotifyIcon is created without an Icon.
        var icoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        if (File.Exists(icoPath))
            _icon.Icon = new Icon(icoPath);
        _icon.Text = OverlayEdition.Decorate("Alvefen Overlay");
        _icon.Visible = true;
        var menu = new ContextMenuStrip();
        // The returned items are kept in fields so ApplyTexts can relabel them later.
        _showItem = menu.Items.Add(Loc.T("Ov_Tray_ShowOverlay"), null, (_, _) => App.OverlayWindow?.ShowOverlay());
        _miniMapItem = menu.Items.Add(Loc.T("Ov_Tray_MiniMap"), null, (_, _) => App.OverlayWindow?.ToggleMiniMap());
        _diagnosticsItem = menu.Items.Add(Loc.T("Ov_Tray_Diagnostics"), null, (_, _) => App.ShowDiagnostics());
        _quitItem = menu.Items.Add(Loc.T("App_Quit"), null, (_, _) => App.RequestShutdown("tray: Beenden"));
        _icon.ContextMenuStrip = menu;
        // Loc's event is static, so this subscription lasts until Dispose removes it.
        Loc.LanguageChanged += ApplyTexts;
        _icon.DoubleClick += (_, _) => App.OverlayWindow?.ShowOverlay();
    }

    private void ApplyTexts()
    {
        _showItem.Text = Loc.T("Ov_Tray_ShowOverlay");
        _miniMapItem.Text = Loc.T("Ov_Tray_MiniMap");
        _diagnosticsItem.Text = Loc.T("Ov_Tray_Diagnostics");
        _quitItem.Text = Loc.T("App_Quit");
    }

    public void SetTooltip(string text)
    {
        // The tooltip is cut to 63 characters; a 70-character status keeps its first 63.
        _icon.Text = text.Length > 63 ? text[..63] : text;
    }

    public void Dispose()
    {
        Loc.LanguageChanged -= ApplyTexts;
        _icon.Visible = false;
        _icon.Dispose();
    }
}
