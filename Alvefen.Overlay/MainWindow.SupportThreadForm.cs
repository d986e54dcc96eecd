/*
 * Builds the WPF elements for the overlay's support screens and a few dashboard and voice helpers,
 * as part of the main window class. Support messages become one element each, styled by author
 * type. The create-ticket form reads the window's cached support state: the categories projection,
 * the ticket list, draft fields, the busy flag and the last action error. It hands its controls to
 * a SupportCreateForm object whose handlers react to edits and clicks. Styles and brushes are
 * looked up through FindResource, so a missing resource key throws while the view is being built.
 * The voice helpers map a VoiceSnapshot state to localized text and a colour resource key.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Models;
using System.Web;
using Alvefen.Overlay.Support;

namespace Alvefen.Overlay;

public partial class MainWindow : Window
{
    // One message in a player's support thread: player rows carry an accent stripe, staff rows
    // carry a team badge, system rows are centered status lines. Attachments are listed by name only.
    private FrameworkElement SupportMessage(PlayerTicketMessageDto message)
    {
        // The author type is compared as an exact string. Any value other than "system" or
        // "player", including unexpected ones, is drawn as a staff bubble with the team badge.
        if (message.AuthorType == "system")
        {
            // A system row is a single centered TextBlock that joins the body and timestamp with a
            // dot separator. It has no bubble and no author line.
            return new TextBlock
            {
                Text = message.Body + "  ·  " + SupportPresentation.Timestamp(message.CreatedAt),
                Style = SupportStyle("NxSecondaryStyle"),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(24, 4, 24, 12),
            };
        }
        var isPlayer = message.AuthorType == "player";
        // Only the background and border resource keys depend on isPlayer. Padding, corner radius
        // and spacing are the same for player and staff bubbles.
        var bubble = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 10, 14, 11),
            Margin = new Thickness(0, 0, 0, 10),
            Background = SupportBrush(isPlayer ? "NxSurfaceBackground" : "NxSurfaceRaised"),
            BorderBrush = SupportBrush(isPlayer ? "NxBorderSubtle" : "NxBorderStrong"),
            BorderThickness = new Thickness(1),
        };
        var body = new StackPanel();

        // The timestamp is docked right and added before the author. The last child of a DockPanel
        // fills the remaining width by default, so adding them in the other order would change the
        // layout.
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
        var timestamp = new TextBlock
        {
            Text = SupportPresentation.Timestamp(message.CreatedAt),
            Style = SupportStyle("NxSecondaryStyle"),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(timestamp, Dock.Right);
        header.Children.Add(timestamp);
        var author = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        author.Children.Add(new TextBlock
        {
            Text = SupportPresentation.AuthorLabel(message),
            Style = SupportStyle("NxValueStyle"),
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The team badge is added to the same horizontal row as the author label, so it sits right
        // after the name.
        if (!isPlayer)
        {
            var team = new Border { Style = SupportStyle("NxBadgeStyle"), BorderBrush = SupportBrush("NxBorderStrong"), Margin = new Thickness(8, 0, 0, 0) };
            team.Child = new TextBlock { Text = Loc.T("Support_TeamTag"), FontSize = 10, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = SupportBrush("NxTextSecondary") };
            author.Children.Add(team);
        }
        header.Children.Add(author);
        body.Children.Add(header);

        // Selectable so support replies can be copied. IsReadOnly + transparent + PART_ContentHost
        // template keeps the bubble styling while making the box behave like a selectable label.
        body.Children.Add(new TextBox
        {
            Text = message.Body,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            Padding = new Thickness(0),
            TextWrapping = TextWrapping.Wrap,
            Foreground = SupportBrush("NxTextPrimary"),
            FontSize = 13,
            FontFamily = (FontFamily)FindResource("NxFont"),
            Template = PlainTextTemplate(),
        });
        // Each attachment becomes one trimmed text line rather than a link. A blank or
        // whitespace-only name falls back to the generic attachment label, and every line carries
        // the web-only note.
        foreach (var attachment in message.Attachments)
        {
            body.Children.Add(new TextBlock
            {
                Text = "📎  " + (string.IsNullOrWhiteSpace(attachment.Name)
                    ? Loc.T("Support_Attachment")
                    : attachment.Name) + "  ·  " + Loc.T("Support_AttachmentWebOnly"),
                Style = SupportStyle("NxSecondaryStyle"),
                FontSize = 11,
                Margin = new Thickness(0, 6, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }
        bubble.Child = body;
        // Player bubbles go into a one-cell Grid with a 2-pixel accent border added after the
        // bubble. Both children share the cell, so the accent is drawn over the bubble's left
        // edge. With no height set, it stretches vertically, inset 6 at the top and WidgetStackGap
        // at the bottom.
        if (isPlayer)
        {
            var row = new Grid();
            row.Children.Add(bubble);
            var accent = new Border
            {
                Width = 2,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 6, 0, WidgetStackGap),
                CornerRadius = new CornerRadius(1),
            };
            // SetResourceReference keeps the accent tied to the NxAccent resource, so it follows
            // later resource changes. The brushes from SupportBrush are resolved once when the
            // element is built.
            accent.SetResourceReference(Border.BackgroundProperty, "NxAccent");
            row.Children.Add(accent);
            return row;
        }
        return bubble;
    }

    // Bare text surface for the transcript: ScrollViewer only. The default TextBox template also
    // draws a content border (an inner card ring inside the bubble) and a focus ring on click.
    private static ControlTemplate PlainTextTemplate()
    {
        // The template lives in a static field, so every transcript TextBox shares one instance
        // that is built on the first call.
        if (_plainTextTemplate is not null)
        {
            return _plainTextTemplate;
        }
        // A TextBox shows its text inside the template part named PART_ContentHost. Without that
        // name the box would render no text.
        var host = new FrameworkElementFactory(typeof(ScrollViewer))
        {
            Name = "PART_ContentHost",
        };
        // Both scroll bars are disabled, so wrapped text grows the box in height within the
        // bubble's width instead of scrolling inside it.
        host.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        host.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        _plainTextTemplate = new ControlTemplate(typeof(TextBox))
        {
            VisualTree = host,
        };
        return _plainTextTemplate;
    }

    // Create-new-ticket form shown in place of the list. Category comes from the live
    // categories projection; the server stays authoritative for length and spam limits.
    private FrameworkElement BuildSupportCreateForm()
    {
        var root = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        var stack = new StackPanel { Margin = new Thickness(WidgetStackGap, 8, WidgetStackGap, 18), HorizontalAlignment = HorizontalAlignment.Stretch };
        root.Content = stack;

        var headerRow = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        headerRow.Children.Add(SupportBackButton());
        headerRow.Children.Add(new TextBlock
        {
            Text = Loc.T("Support_NewTicketTitle"),
            Style = SupportStyle("NxSectionTitleStyle"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        stack.Children.Add(headerRow);
        stack.Children.Add(new TextBlock
        {
            Text = Loc.T("Support_NewTicketHint"),
            Style = SupportStyle("NxSecondaryStyle"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, WidgetStackGap),
        });

        // The form needs categories, so it stops early in two cases. If they have not loaded yet,
        // it shows a loading hint, or an error with a retry that reloads them. If the loaded list
        // is empty, it shows the no-categories hint.
        var categories = _supportCategories;
        if (categories is null)
        {
            stack.Children.Add(_supportCategoriesError is null
                ? SupportHint(Loc.T("Support_CategoriesLoading"), "NxTextMuted")
                : SupportErrorBlock(SupportPresentation.ErrorText(_supportCategoriesError, "Support_CategoriesFailed"), () => _ = LoadSupportCategoriesAsync()));
            return root;
        }
        if (categories.Categories.Count == 0)
        {
            stack.Children.Add(SupportHint(Loc.T("Support_NoCategories")));
            return root;
        }

        // A missing ticket list counts as zero open tickets when the open-ticket limit is checked.
        var openTickets = _supportList?.Tickets ?? Array.Empty<PlayerTicketSummaryDto>();
        var limitReached = SupportPresentation.OpenLimitReached(openTickets, categories.MaxOpenPerPlayer);
        // Reaching the limit only adds a warning banner; the form is still built, and limitReached
        // is passed on to the form object. The banner reads MaxOpenPerPlayer with a null-forgiving
        // operator, so it relies on OpenLimitReached returning true only when a maximum is set.
        if (limitReached)
        {
            stack.Children.Add(new Border
            {
                Background = SupportBrush("NxWarningSoft"),
                BorderBrush = SupportBrush("NxWarning"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 14),
                Child = new TextBlock
                {
                    Text = Loc.F("Support_OpenLimit", categories.MaxOpenPerPlayer!.Value),
                    Style = SupportStyle("NxBodyStyle"),
                    TextWrapping = TextWrapping.Wrap,
                },
            });
        }

        // A remembered category is kept only if it is still offered; otherwise the first category
        // is chosen. For example, after Cancel clears it to "", the next build selects
        // categories[0], which exists because the empty case returned above.
        if (categories.Categories.All(c => c.Id != _supportCreateCategory))
        {
            _supportCreateCategory = categories.Categories[0].Id;
        }

        // These controls are created before the combo box because the form object holds references
        // to them and fills their content and enabled state in UpdateState.
        var create = new Button { Style = SupportStyle("NxPrimaryButtonStyle"), MinWidth = 150, Margin = new Thickness(0) };
        AutomationProperties.SetAutomationId(create, "SupportCreateSubmit");
        var categoryHelp = new TextBlock { Style = SupportStyle("NxHelpStyle"), Margin = new Thickness(0, 4, 0, 0) };
        var subjectCounter = new TextBlock { Style = SupportStyle("NxSecondaryStyle"), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Right };
        var bodyCounter = new TextBlock { Style = SupportStyle("NxSecondaryStyle"), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Right };

        var combo = new ComboBox { IsEnabled = !_supportBusy };
        AutomationProperties.SetAutomationId(combo, "SupportCategory");
        foreach (var category in categories.Categories)
        {
            // The Tag holds the category id and the Content holds its label. The matching item is
            // selected while the items are added, before the SelectionChanged handler is attached,
            // so this selection raises no handler call.
            var item = new ComboBoxItem { Content = category.Label, Tag = category.Id };
            combo.Items.Add(item);
            if (category.Id == _supportCreateCategory)
            {
                combo.SelectedItem = item;
            }
        }
        // Subject and body are assigned to the form object further down. Every event that is
        // raised during this build comes after those assignments, so the handlers see all fields
        // set.
        var form = new SupportCreateForm
        {
            window = this, create = create, limitReached = limitReached, categories = categories,
            categoryHelp = categoryHelp, subjectCounter = subjectCounter, bodyCounter = bodyCounter, combo = combo,
        };
        combo.SelectionChanged += form.OnCategoryChanged;
        stack.Children.Add(SupportFieldLabel(Loc.T("Support_Category")));
        stack.Children.Add(combo);
        stack.Children.Add(categoryHelp);

        // The subject is prefilled from the stored draft, so rebuilding the form shows whatever
        // draft text that field holds. MaxLength stops typing past 120 characters in the UI only.
        var subject = new TextBox { Style = SupportStyle("NxInputStyle"), MaxLength = 120, Text = _supportCreateSubject, IsEnabled = !_supportBusy };
        AutomationProperties.SetAutomationId(subject, "SupportSubject");
        form.subject = subject;
        subject.TextChanged += form.OnSubjectChanged;
        stack.Children.Add(SupportFieldLabel(Loc.T("Support_Subject"), 14));
        stack.Children.Add(subject);
        stack.Children.Add(subjectCounter);

        // With Height set to NaN the box sizes to its content. It grows from 150 up to
        // ExpandedDinoPreviewHeight and then scrolls vertically. The body is capped at 4000
        // characters.
        var body = new TextBox
        {
            Style = SupportStyle("NxInputStyle"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Height = double.NaN,
            MinHeight = 150,
            MaxHeight = ExpandedDinoPreviewHeight,
            Padding = new Thickness(8, 6, 8, 6),
            VerticalContentAlignment = VerticalAlignment.Top,
            MaxLength = 4000,
            Text = _supportCreateBody,
            IsEnabled = !_supportBusy,
        };
        AutomationProperties.SetAutomationId(body, "SupportMessage");
        form.body = body;
        body.TextChanged += form.OnBodyChanged;
        stack.Children.Add(SupportFieldLabel(Loc.T("Support_Message"), 10));
        stack.Children.Add(body);
        stack.Children.Add(bodyCounter);

        // The last create error is shown under the message field until Cancel clears it.
        if (_supportActionError is not null)
        {
            stack.Children.Add(new TextBlock
            {
                Text = _supportActionError,
                Style = SupportStyle("NxFieldErrorStyle"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0),
            });
        }

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, WidgetStackGap, 0, 0) };
        var cancel = new Button { Content = Loc.T("Common_Cancel"), Style = SupportStyle("NxSecondaryButtonStyle"), IsEnabled = !_supportBusy };
        // IsEnabled was fixed when the form was built, so the handler checks the busy flag again
        // at click time. It clears the draft and the error, returns to the list and reloads it.
        cancel.Click += (_, _) =>
        {
            if (_supportBusy)
            {
                return;
            }
            _supportCreateCategory = "";
            _supportCreateSubject = "";
            _supportCreateBody = "";
            _supportActionError = null;
            ShowSupportList();
            ReloadSupportList();
        };
        create.Click += form.OnCreateClick;
        actions.Children.Add(cancel);
        actions.Children.Add(create);
        stack.Children.Add(actions);

        // Apply the initial selection state to the widgets built above.
        if ((combo.SelectedItem as ComboBoxItem)?.Tag is not string)
        {
            // This runs only when no item with a string tag is selected. Because the handler is
            // already attached, changing the index here raises SelectionChanged and runs
            // form.OnCategoryChanged.
            combo.SelectedIndex = 0;
        }
        // Called once so the help text, counters and create button reflect the starting state
        // before any user edit.
        form.UpdateState();
        return root;
    }

    /// <summary>
    /// FindResource throws when the key is missing, and the cast throws when the resource has a
    /// different type.
    /// </summary>
    private Style SupportStyle(string key) => (Style)FindResource(key);
    private Brush SupportBrush(string key) => (Brush)FindResource(key);

    /// <summary>
    /// The top parameter sets only the top margin, so each caller controls the gap above the field
    /// it labels.
    /// </summary>
    private TextBlock SupportFieldLabel(string text, double top = 0)
    {
        return new TextBlock { Text = text, Style = SupportStyle("NxValueStyle"), FontSize = 12.5, Margin = new Thickness(0, top, 0, 6) };
    }

    private TextBlock SupportHint(string text, string foreground = "NxTextMuted")
    {
        return new TextBlock
        {
            Text = text,
            Style = SupportStyle("NxBodyStyle"),
            Foreground = SupportBrush(foreground),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(14, 10, 14, 10),
        };
    }

    // Error state with an explicit retry action (load/mutation failures).
    private FrameworkElement SupportErrorBlock(string text, Action retry)
    {
        // The retry action runs on every click; the block itself does not disable the button or
        // guard against repeated clicks.
        var panel = new StackPanel { Margin = new Thickness(14, 10, 14, 10) };
        panel.Children.Add(new TextBlock { Text = text, Style = SupportStyle("NxBodyStyle"), Foreground = SupportBrush("NxDanger"), TextWrapping = TextWrapping.Wrap });
        var retryButton = new Button { Content = Loc.T("Support_Retry"), Style = SupportStyle("NxSecondaryButtonStyle"), Margin = new Thickness(0, 10, 0, 0) };
        AutomationProperties.SetAutomationId(retryButton, "SupportRetry");
        retryButton.Click += (_, _) => retry();
        panel.Children.Add(retryButton);
        return panel;
    }

    private Border SupportOriginBadge()
    {
        return new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 2),
            Padding = new Thickness(7, 1, 7, 2),
            CornerRadius = new CornerRadius(4),
            Background = SupportBrush("NxAccentSoft"),
            BorderBrush = SupportBrush("NxAccent"),
            BorderThickness = new Thickness(1),
            Child = new TextBlock { Text = Loc.T("Support_StartedByStaff"), Foreground = SupportBrush("NxAccent"), FontSize = 10.5, FontWeight = System.Windows.FontWeights.SemiBold },
        };
    }

    private Border SupportStatusChip(string status)
    {
        // Warning and Success get a soft background; Muted and any other tone stay transparent.
        // For example, Success gives an NxSuccess border and text on NxSuccessSoft. Muted uses
        // NxBorderStrong for the border and NxTextMuted for the text.
        var (tone, soft) = SupportPresentation.StatusTone(status) switch
        {
            SupportPresentation.Tone.Warning => ("NxWarning", (string?)"NxWarningSoft"),
            SupportPresentation.Tone.Success => ("NxSuccess", "NxSuccessSoft"),
            SupportPresentation.Tone.Muted => ("NxTextMuted", (string?)null),
            _ => ("NxInfo", (string?)null),
        };
        var border = new Border { Style = SupportStyle("NxBadgeStyle") };
        border.BorderBrush = SupportBrush(tone == "NxTextMuted" ? "NxBorderStrong" : tone);
        border.Background = soft is null ? System.Windows.Media.Brushes.Transparent : SupportBrush(soft);
        border.Child = new TextBlock { Text = Loc.T(SupportPresentation.StatusKey(status)), Foreground = SupportBrush(tone), FontSize = 11, FontWeight = System.Windows.FontWeights.SemiBold };
        return border;
    }

    private void DashboardVitalsFooter(StackPanel stack)
    {
        // A null connection flag adds nothing to the footer.
        if (_overlayConnected is null)
        {
            return;
        }

        // When no live nutrition data exists, it is treated as Loading, which is not NotConnected.
        // In that case only the overlay connection flag decides the branch.
        var live = _currentPlayer.Current.LiveNutrition ?? LiveData<LiveNutritionDto>.Loading();
        // With a live connection, the account status row is shown unless player auth is SignedOut
        // or Expired. Otherwise the footer shows a sign-in hint and a renew button.
        var playerNotSignedIn = live.Status == LiveDataStatus.NotConnected || _overlayConnected != true;
        if (!playerNotSignedIn)
        {
            var playerConnection = App.PlayerAuth.State;
            if (playerConnection is not (Services.PlayerWeb.PlayerConnectionState.SignedOut
                or Services.PlayerWeb.PlayerConnectionState.Expired))
            {
                var connectLine = PlayerAccountConnectionStatusRow();
                connectLine.Margin = new Thickness(0, 14, 0, 0);
                stack.Children.Add(connectLine);
            }

            return;
        }

        stack.Children.Add(new TextBlock
        {
            Text = Loc.T("Dash_SignInLiveValues"),
            FontFamily = DashFont,
            FontSize = 12,
            Foreground = DashBrush("NxTextMuted"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 14, 0, 10),
        });
        // The button's enabled state is taken at build time. It is disabled while an overlay
        // connect or a player sign-in is in progress.
        var connectButton = new Button { Content = Loc.T("Auth_Renew"), Style = (Style)FindResource("NxPrimaryButtonStyle"), IsEnabled = !_overlayConnectInFlight && !App.PlayerAuth.IsSigningIn };
        connectButton.Click += async (_, _) => await SignInPlayerAsync();
        stack.Children.Add(connectButton);
    }

    internal static bool IsVoiceFeatureUsable() =>
        Alvefen.Overlay.Services.Features.OverlayFeatureRegistry.Current.Has("voice");

    private void StartVoice()
    {
        // When App.Voice is null, the hooked flag stays false, so a later call can still attach
        // the handler. The flag keeps Changed from being subscribed twice.
        if (App.Voice is null || _voiceUiHooked)
        {
            return;
        }

        _voiceUiHooked = true;
        App.Voice.Changed += OnVoiceChanged;
    }

    private void ToggleVoiceWidget()
    {
        // A widget with no saved layout counts as hidden, so the first toggle makes it visible.
        var visible = App.Settings.WidgetLayouts.TryGetValue("voice", out var layout) && layout.Visible;
        SetWidgetVisible("voice", !visible);
    }

    /// <summary>
    /// Unavailable and Error both show the message for the snapshot's error code. Any other
    /// unlisted state falls through to the disabled text.
    /// </summary>
    internal static string VoiceStateText(Alvefen.Overlay.Services.Voice.VoiceSnapshot s) => s.State switch
    {
        Alvefen.Overlay.Services.Voice.VoiceConnectionState.Connected => Loc.T("Voice_State_Connected"),
        Alvefen.Overlay.Services.Voice.VoiceConnectionState.Connecting => Loc.T("Voice_State_Connecting"),
        Alvefen.Overlay.Services.Voice.VoiceConnectionState.Reconnecting => Loc.T("Voice_State_Reconnecting"),
        Alvefen.Overlay.Services.Voice.VoiceConnectionState.Unavailable or Alvefen.Overlay.Services.Voice.VoiceConnectionState.Error
            => Loc.T(Alvefen.Overlay.Services.Voice.VoiceRules.MessageKey(s.ErrorCode)),
        _ => Loc.T("Voice_State_Disabled"),
    };

    /// <summary>
    /// Returns a resource key rather than a brush, so callers choose how to resolve it. Unlisted
    /// states map to NxOffline.
    /// </summary>
    private string VoiceStateTone(Alvefen.Overlay.Services.Voice.VoiceSnapshot s) => s.State switch
    {
        Alvefen.Overlay.Services.Voice.VoiceConnectionState.Connected => "NxSuccess",
        Alvefen.Overlay.Services.Voice.VoiceConnectionState.Connecting or Alvefen.Overlay.Services.Voice.VoiceConnectionState.Reconnecting => "NxWarning",
        Alvefen.Overlay.Services.Voice.VoiceConnectionState.Unavailable or Alvefen.Overlay.Services.Voice.VoiceConnectionState.Error => "NxDanger",
        _ => "NxOffline",
    };
}
