/*
 * Builds the skin editor's import and export side panels and lets the standalone skin window be
 * dragged by its header. The import panel keeps pasted text in _skinResultText and asks _skinModel
 * to inspect it on every edit, which drives a detected-species status line. Its apply button loads
 * the text as a bundle and then switches to preview mode. The export panel shows a read-only
 * export of the loaded model with a copy button. The header handlers leave interactive children
 * alone, then move the window, pass its position through KeepReachable and save its bounds.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay
{
    public partial class MainWindow
    {
        private UIElement SkinImportSidePanel()
        {
            var panel = SkinSideShell();
            panel.Children.Add(SkinSideHeader(Loc.T("Skin_ImportPanel"), "import"));
            // The box starts from _skinResultText, so text pasted earlier reappears each time this
            // panel is built again.
            var textBox = new TextBox
            {
                Height = 300,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                Padding = new Thickness(8),
                Text = _skinResultText
            };
            AutomationProperties.SetAutomationId(textBox, "SkinImportBox");
            // This handler is subscribed before the status handler below, and WPF raises handlers
            // in subscription order, so update always reads the new text.
            textBox.TextChanged += (_, _) => _skinResultText = textBox.Text;
            var status = Text("", 12.5, "NxTextSecondary");
            status.TextWrapping = TextWrapping.Wrap;
            status.Visibility = Visibility.Collapsed;
            AutomationProperties.SetAutomationId(status, "SkinResultStatus");
            Action update = () =>
            {
                // A recognised payload gives a line of the form '✓ <detected> <species> · <zone
                // count> <zones>', while an unrecognised one empties the status and collapses it.
                var info = _skinModel.InspectImport(_skinResultText);
                status.Text = info.Loaded
                    ? $"✓ {Loc.T("Skin_ImportDetected")} {info.Species} · {info.Zones} {Loc.T("Skin_ZoneCount")}"
                    : "";
                status.Visibility = info.Loaded ? Visibility.Visible : Visibility.Collapsed;
            };
            textBox.TextChanged += (_, _) => update();
            panel.Children.Add(textBox);
            panel.Children.Add(status);
            panel.Children.Add(new TextBlock { Height = 10 });
            var apply = SkinPrimary("", "SkinImportApplyButton", () =>
            {
                // Applies whatever text the box holds, then switches the editor to preview mode so
                // the result can be seen.
                ApplySkinBundlePayload(_skinResultText);
                ShowSkinMode("preview");
            });
            panel.Children.Add(apply);
            // Runs once at build time so a restored payload shows its status without waiting for
            // an edit.
            update();
            apply.Content = Loc.T("Skin_ApplyImport");
            panel.Children.Add(Text(Loc.T("Skin_ImportHint"), 11.5, "NxTextMuted"));
            return panel;
        }

        private UIElement SkinExportSidePanel()
        {
            var panel = SkinSideShell();
            panel.Children.Add(SkinSideHeader(Loc.T("Skin_ExportPanel"), "export"));
            // While the model is not loaded there is nothing to export, so the panel shows only a
            // loading message.
            if (!_skinModel.Loaded)
            {
                panel.Children.Add(CenteredText(Loc.T("Skin_Loading")));
                return panel;
            }
            // The export text is produced once, when the panel is built, so later model changes
            // appear only in a newly built panel.
            var box = new TextBox
            {
                Height = 238,
                IsReadOnly = true,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                Padding = new Thickness(8),
                Text = _skinModel.Export(_skinRegulated)
            };
            AutomationProperties.SetAutomationId(box, "SkinExportBox");
            panel.Children.Add(box);
            panel.Children.Add(new TextBlock { Height = 10 });
            panel.Children.Add(SkinPrimary(Loc.T("Skin_Copied"), "SkinCopyButton", () => Clipboard.SetText(box.Text)));
            panel.Children.Add(Text(Loc.T("Skin_ExportHint"), 11.5, "NxTextMuted"));
            return panel;
        }

        private void OnSkinHeaderQueryCursor(Panel header, QueryCursorEventArgs e)
        {
            // Interactive children keep their own cursor. Elsewhere the header shows a move cursor
            // and marks the query handled so no other element replaces it.
            if (SkinWindowDrag.IsInteractive(e.OriginalSource as DependencyObject, header))
            {
                return;
            }
            e.Cursor = Cursors.SizeAll;
            e.Handled = true;
        }

        private void OnSkinHeaderMouseDown(Panel header, MouseButtonEventArgs e)
        {
            if (e.ButtonState != MouseButtonState.Pressed
                || SkinWindowDrag.IsInteractive(e.OriginalSource as DependencyObject, header))
            {
                return;
            }
            e.Handled = true;
            try
            {
                // DragMove blocks until the mouse is released. It throws InvalidOperationException
                // if the left button is no longer down, and in that case the window stays put and
                // nothing is saved.
                DragMove();
            }
            catch (InvalidOperationException)
            {
                return;
            }
            var screen = new Rect(
                SystemParameters.VirtualScreenLeft,
                SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth,
                SystemParameters.VirtualScreenHeight);
            // After the drag, the position is passed through KeepReachable against the whole
            // virtual screen, which spans all monitors, before being applied and saved.
            var (left, top) = SkinWindowDrag.KeepReachable(Left, Top, ActualWidth, screen, 120, 48);
            Left = left;
            Top = top;
            SaveStandaloneSkinBounds();
        }
    }
}
