/*
 * Shows the server's announcements as a list and, once one is chosen or "new" is picked, an edit
 * form below the list that creates or updates an announcement. The list row buttons and the add
 * button only change _announcementSelected and redraw this same slot from the page state and error
 * already passed in, so choosing an entry does not reload anything. Saving checks the form, checks
 * the matching capability, sends the draft through AdminSessionHost and hands the result to
 * ReportServerWriteResultAsync.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow
{
    private void RenderAnnouncements(AnnouncementsPageState state, string? err)
    {
        // The slot is captured now so that a later redraw replaces this same container, whatever
        // CurrentTarget points at by then.
        var slot = CurrentTarget;
        // When no announcement has the selected id, as with the "new" marker, selected is null:
        // the form starts blank with Enabled ticked, and saving creates instead of updating.
        var selected = state.Announcements.FirstOrDefault(a => a.Id == _announcementSelected);

        // Selection is local to this render, so switching entries keeps the state and err that
        // were first passed in.
        void SelectAnnouncement(string? id)
        {
            _announcementSelected = id;
            Rerender(slot, () => RenderAnnouncements(state, err));
        }

        BeginCard();
        var create = StyledIconButton(AdminText.ServerTexts.AddAnnouncement, Style("AdminPrimaryButtonStyle"),
            () => SelectAnnouncement("new"));

        SectionHeader(AdminText.Announcements, AdminText.ServerTexts.AnnouncementsHelp, create);

        BeginList();
        if (state.Announcements.Count == 0)
        {
            Help(AdminText.ServerTexts.NoAnnouncements);
        }

        foreach (var announcement in state.Announcements)
        {
            var badge = announcement.Enabled
                ? StatusBadge(BadgeKind.Enabled, AdminText.Enabled)
                : StatusBadge(BadgeKind.Neutral, AdminText.Disabled);
            // For example, an interval of 300 and a duration of 10 show as "300s / 10s".
            var detail = $"{announcement.IntervalSeconds}s / {announcement.DurationSeconds}s";
            AddCompactListRow(announcement.Title, detail,
                AdminText.Edit, () => SelectAnnouncement(announcement.Id),
                isSelected: announcement.Id == _announcementSelected,
                extra: badge);
        }

        Target.Children.Add(EndList());
        EndCard();

        // With nothing selected only the list card is drawn.
        if (_announcementSelected is null)
        {
            return;
        }

        BeginCard();
        SectionHeader(AdminText.ServerTexts.AddAnnouncement, null);
        if (err is not null)
        {
            InlineError(err);
        }

        var title = InputBox(selected?.Title ?? string.Empty, 320);
        var message = InputBox(selected?.Message ?? string.Empty, 320);
        var interval = AdminNumber.Numeric(InputBox(
            selected?.IntervalSeconds.ToString(CultureInfo.InvariantCulture) ?? string.Empty, 80));
        var duration = AdminNumber.Numeric(InputBox(
            selected?.DurationSeconds.ToString(CultureInfo.InvariantCulture) ?? string.Empty, 80));
        var enabled = new CheckBox { Content = AdminText.Enabled, IsChecked = selected?.Enabled ?? true };

        CurrentTarget.Children.Add(title);
        CurrentTarget.Children.Add(message);
        CurrentTarget.Children.Add(interval);
        CurrentTarget.Children.Add(duration);
        CurrentTarget.Children.Add(enabled);

        async Task CreateAnnouncementAsync()
        {
            if (string.IsNullOrWhiteSpace(message.Text))
            {
                AdminFieldError.Show(message, AdminText.MessageEmpty);
                return;
            }

            // The single & runs both reads even when the first fails, so both fields are always
            // checked. Interval must be 10 to 86400 and duration 1 to 120.
            if (!(AdminNumber.TryRead(interval, 10, 86400, true, out var intervalSeconds)
                  & AdminNumber.TryRead(duration, 1, 120, true, out var durationSeconds)))
            {
                return;
            }

            var draft = new AnnouncementDraft(title.Text, message.Text,
                (int)intervalSeconds, (int)durationSeconds, enabled.IsChecked == true);
            // The required capability follows the same create-or-update choice as the call below.
            if (!Guard(selected is null ? AdminCapability.CreateAnnouncement : AdminCapability.UpdateAnnouncement))
            {
                return;
            }

            // Updating passes the loaded record together with the new draft.
            var result = selected is null
                ? await AdminSessionHost.CreateAnnouncementAsync(draft, _closed.Token)
                : await AdminSessionHost.UpdateAnnouncementAsync(selected, draft, _closed.Token);
            await ReportServerWriteResultAsync(result, selected is null ? AdminText.ServerTexts.AnnouncementAdded : AdminText.Saved);
        }

        CurrentTarget.Children.Add(StyledButton(AdminText.ServerTexts.AddAnnouncement,
            "AdminPrimaryButtonStyle", CreateAnnouncementAsync, primary: true));
        EndCard();
    }
}
