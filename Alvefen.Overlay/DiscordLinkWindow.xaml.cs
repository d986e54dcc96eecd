/*
 * Runs a modal dialog that links the user's account to Discord in three steps: an intro, a
 * one-time code, and a confirmation that the link exists. _step decides what the primary button
 * does: from the intro it requests a code, on the code step it checks the link status, and once
 * linked it closes the dialog. ShowCode starts by requesting a code as soon as the window loads,
 * and ShowOffer begins at the intro. Each Show method sets the text and visibility of the shared
 * controls for its step. API calls go through App.AlvefenApi and do nothing when it is null.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

public partial class DiscordLinkWindow : Window
{
    private enum Step { Intro, Code, Linked }

    private Step _step;
    /// <summary>
    /// Blocks overlapping code requests from repeated clicks; it is reset in the finally block even
    /// if the request throws.
    /// </summary>
    private bool _busy;

    private DiscordLinkWindow(bool startWithCode)
    {
        InitializeComponent();
        CopyButton.Content = Loc.T("DiscordLink_Copy");
        ShowIntro();
        if (startWithCode)
        {
            // The request waits for Loaded, so the dialog is already on screen while the code is
            // being fetched.
            Loaded += async (_, _) => await RequestCodeAsync();
        }
    }

    public static void ShowOffer(Window? owner)
    {
        Show(owner, startWithCode: false);
    }

    public static void ShowCode(Window? owner)
    {
        Show(owner, startWithCode: true);
    }

    private static void Show(Window? owner, bool startWithCode)
    {
        var window = new DiscordLinkWindow(startWithCode);
        // The owner is used only while it is visible; otherwise the dialog is centred on the
        // screen.
        if (owner is not null && owner.IsVisible)
        {
            window.Owner = owner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        window.ShowDialog();
    }

    private void ShowIntro()
    {
        _step = Step.Intro;
        TitleText.Text = Loc.T("DiscordLink_Title");
        MessageText.Text = Loc.F("DiscordLink_Intro", App.Branding.BrandName) + "\n\n" + Loc.T("DiscordLink_Benefits");
        CodePanel.Visibility = Visibility.Collapsed;
        HintText.Visibility = Visibility.Collapsed;
        SecondaryButton.Content = Loc.T("DiscordLink_Later");
        TertiaryButton.Visibility = Visibility.Collapsed;
        PrimaryButton.Content = Loc.T("DiscordLink_Start");
    }

    private void ShowCode(string code, DateTimeOffset expiresAt)
    {
        _step = Step.Code;
        TitleText.Text = Loc.T("DiscordLink_CodeTitle");
        // The expiry time is shown in local time as hours and minutes, for example "14:05".
        MessageText.Text = Loc.F("DiscordLink_CodeHelp", App.Branding.BrandName, expiresAt.ToLocalTime().ToString("HH:mm"));
        CodeText.Text = code;
        // This resets the label in case an earlier click on Copy changed it to "Copied".
        CopyButton.Content = Loc.T("DiscordLink_Copy");
        CodePanel.Visibility = Visibility.Visible;
        HintText.Visibility = Visibility.Collapsed;
        SecondaryButton.Content = Loc.T("Common_Close");
        var community = App.Branding.CommunityUrl;
        TertiaryButton.Content = Loc.T("DiscordLink_OpenDiscord");
        // The Open Discord button appears only when the branding has a community URL.
        TertiaryButton.Visibility = string.IsNullOrWhiteSpace(community) ? Visibility.Collapsed : Visibility.Visible;
        PrimaryButton.Content = Loc.T("DiscordLink_Check");
    }

    private void ShowLinked(string? discordName)
    {
        // The cached entitlement is cleared first, and the refresh is started without being
        // awaited, so the linked view appears at once.
        App.PlayerWebsite.InvalidateEntitlement();
        App.PlayerWebsite.RefreshEntitlementAsync(true);
        _step = Step.Linked;
        TitleText.Text = Loc.T("DiscordLink_LinkedTitle");
        MessageText.Text = Loc.F("DiscordLink_Linked", string.IsNullOrWhiteSpace(discordName) ? "Discord" : discordName);
        CodePanel.Visibility = Visibility.Collapsed;
        HintText.Visibility = Visibility.Collapsed;
        // After linking, only the primary button is left, labelled Done.
        SecondaryButton.Visibility = Visibility.Collapsed;
        TertiaryButton.Visibility = Visibility.Collapsed;
        PrimaryButton.Content = Loc.T("DiscordLink_Done");
    }

    private void Hint(string text)
    {
        HintText.Text = text;
        HintText.Visibility = Visibility.Visible;
    }

    private async Task RequestCodeAsync()
    {
        // While a request is running, or when there is no API, the call returns quietly without
        // showing a hint.
        if (_busy || App.AlvefenApi is null)
        {
            return;
        }

        _busy = true;
        PrimaryButton.IsEnabled = false;
        try
        {
            var result = await App.AlvefenApi.CreateDiscordLinkCodeAsync(CancellationToken.None);
            if (result.Value is { } code)
            {
                ShowCode(code.Code, code.ExpiresAt);
            }
            else if (result.Error?.Code == "already_linked")
            {
                await CheckAsync();
            }
            else
            {
                Hint(Loc.T("DiscordLink_Error"));
            }
        }
        finally
        {
            _busy = false;
            PrimaryButton.IsEnabled = true;
        }
    }

    private async Task CheckAsync()
    {
        if (App.AlvefenApi is null)
        {
            return;
        }

        // A failed status call gives a null Value, which is handled the same way as "not linked".
        var status = (await App.AlvefenApi.GetDiscordLinkAsync(CancellationToken.None)).Value;
        if (status is { Linked: true })
        {
            ShowLinked(status.DiscordName);
        }
        else if (_step == Step.Code)
        {
            Hint(Loc.T("DiscordLink_NotYet"));
        }
    }

    private async void Primary_Click(object sender, RoutedEventArgs e)
    {
        switch (_step)
        {
            case Step.Intro:
                await RequestCodeAsync();
                break;
            case Step.Code:
                await CheckAsync();
                break;
            default:
                Close();
                break;
        }
    }

    private void Secondary_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Tertiary_Click(object sender, RoutedEventArgs e)
    {
        SafeBrowserLauncher.TryOpen(App.Branding.CommunityUrl);
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Only COMException is caught, so if the clipboard fails the label keeps saying Copy.
        try
        {
            Clipboard.SetText(CodeText.Text);
            CopyButton.Content = Loc.T("DiscordLink_Copied");
        }
        catch (COMException)
        {
            // Clipboard unavailable; the code stays visible for manual copying.
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
