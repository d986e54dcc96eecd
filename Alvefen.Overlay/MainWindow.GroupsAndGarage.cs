using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.Features;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class MainWindow
{
    private string? CurrentGarageIssueText()
    {
        if (this._garageIssue is not (var scope, var action, var text, var at)) return null;
        if (!string.Equals(scope, GarageCooldownScope(), StringComparison.Ordinal) || DateTimeOffset.UtcNow - at > GarageIssueShownFor)
        {
            this._garageIssue = null;
            return null;
        }

        return GarageErrorText.ActionLabel(action) + ": " + text;
    }
    private void OnGarageCooldownTick(object? sender, EventArgs e)
    {
        var remaining = this.GarageCooldownRemaining();
        this.GarageCooldownTicked?.Invoke();
        if (remaining > 0) return;
        this._garageCooldownTimer?.Stop();
        if (this._tab == "storage") this.RenderCurrentTab();
    }

    /// <summary>Drops an in window cooldown and the refusal text with it.</summary>
    private void ResetGarageCooldown()
    {
        this._garageCooldown.Reset();
        this._garageCooldownTimer?.Stop();
        this._garageIssue = null;
    }

    /// <summary>Live line that counts down the garage cooldowns of the current scope and
    /// names the last refused action while it is still current.</summary>
    private TextBlock GarageCooldownLine()
    {
        var line = new TextBlock
        {
            Foreground = this.Brush("#FFC266"),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6),
        };
        Action update = () =>
        {
            var lines = new List<string>(3);
            var scope = GarageCooldownScope();
            var any = this._garageCooldown.RemainingSeconds(scope, GarageCooldownKind.Any);
            var garage = this._garageCooldown.RemainingSeconds(scope, GarageCooldownKind.Garage);
            var swap = this._garageCooldown.RemainingSeconds(scope, GarageCooldownKind.Swap);

            if (any > 0) lines.Add(Loc.F("Ov_Garage_CooldownCountdown", GarageErrorText.Duration(any)));
            if (garage > 0) lines.Add(GarageErrorText.ActionLabel(GarageAction.Pack) + ": " + Loc.F("Ov_Garage_Err_CooldownGarage", GarageErrorText.Duration(garage)));
            if (swap > 0) lines.Add($"{GarageErrorText.ActionLabel(GarageAction.Swap)} / {GarageErrorText.ActionLabel(GarageAction.Swap)}: {Loc.F("Ov_Garage_Err_CooldownSwap", GarageErrorText.Duration(swap))}");

            if (this.CurrentGarageIssueText() is { } issue) lines.Add(issue);
            line.Text = string.Join("\n", lines);
            line.Visibility = lines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        };
        update();
        // Subscribes to GarageCooldownTicked while the line is on screen; removing first
        // keeps a repeated load from adding a second handler.
        line.Loaded += (_, _) =>
        {
            this.GarageCooldownTicked -= update;
            this.GarageCooldownTicked += update;
            update();
        };
        // Unhooks when the line leaves the tree.
        line.Unloaded += (_, _) => this.GarageCooldownTicked -= update;
        return line;
    }

    /// <summary>Gates a garage mutation button on its own cooldown and explains the wait in
    /// its tooltip.</summary>
    private void ApplyGarageCooldown(Button button, GarageAction action)
    {
        var wasEnabled = button.IsEnabled;
        var remaining = this._garageCooldown.RemainingSeconds(GarageCooldownScope(), action);
        var (enabled, tip) = GarageCooldownState.Gate(wasEnabled, button.ToolTip as string, remaining, Loc.F("Ov_Garage_CooldownTooltip", GarageErrorText.Duration(remaining)));

        if (enabled == wasEnabled) return;
        button.IsEnabled = enabled;
        button.ToolTip = tip;
        // A disabled button swallows hover; ShowOnDisabled keeps the reason visible.
        ToolTipService.SetShowOnDisabled(button, true);
    }

    /// <summary>
    /// Whether this access may push the garage limits mirror: server owners always, others
    /// unless their staff permissions or policy keys leave the garage out.
    /// </summary>
    internal static bool MayMirrorGarageLimits(OverlayAdminAccessDto access) =>
        access.IsServerOwner
        || ((access.StaffPermissions == null || access.StaffPermissions.Contains("garage"))
            && (access.PolicyKeys == null || access.PolicyKeys.Contains("area:Garage")));

    /// <summary>
    /// Reads this server's garage limits through the admin probe and stores them as a mirror
    /// through the API, unless the same limits were pushed recently.
    /// </summary>
    private async Task PushGarageLimitsMirrorAsync(
        AldaDexAccessProbe probe,
        OverlayAdminAccessDto context,
        CancellationToken ct)
    {
        if (App.AlvefenApi is null || string.IsNullOrWhiteSpace(context.AldaDexServerId) || !MayMirrorGarageLimits(context)) return;

        try
        {
            var (outcome, limits) = await probe.ReadGarageLimitsConfigAsync(context.AldaDexServerId, context.ServerId, ct);
            if (outcome != AdminGateOutcome.Allowed || limits is null) return;

            var update = new GarageLimitsMirrorUpdateDto(context.AldaDexServerId, limits);
            if (!GarageLimitsMirrorSync.ShouldPush(context.ServerId, GarageLimitsMirrorSync.Signature(update), DateTimeOffset.UtcNow)) return;

            // A rejected push forgets the signature, so the next pass may try again.
            var result = await App.AlvefenApi.UpdateGarageLimitsMirrorAsync(update, CancellationToken.None);
            if (result.Error is not null) GarageLimitsMirrorSync.Forget(context.ServerId);

            OverlayRuntimeLog.Lifetime(
                "garage-limits-mirror",
                result.Error is null
                    ? $"stored default={limits.DefaultMax} roles={limits.RoleLimits.Count}"
                    : $"rejected code={result.Error.Code}");
        }
        // Cancellation is not a failure and is passed on.
        catch (OperationCanceledException) { throw; }
        catch (Exception error)
        {
            OverlayRuntimeLog.Lifetime("garage-limits-mirror", "failed " + error.GetType().Name);
        }
    }

    /// <summary>"Groups" in the rail navigates to the tab like its neighbours.</summary>
    private void Groups_Click(object sender, RoutedEventArgs e) => this.SetTab("groups");

    /// <summary>
    /// Whether the groups system may be opened at all: the feature must be registered and
    /// the server must not have refused it in this session.
    /// </summary>
    internal bool IsGroupsFeatureUsable() => OverlayFeatureRegistry.Current.Has("groups") && !this._groupsFeatureRefused;

    /// <summary>Whether the groups tab or the groups widget is on screen.</summary>
    private bool GroupsLiveView => this._tab == "groups" && this.MainContentVisible || (this._widgets.ContainsKey("groups") && this.IsGateActive);

    /// <summary>
    /// How often /api/groups is worth asking: fast while the groups are on screen, slower
    /// otherwise, and at the retry pace after a failed read.
    /// </summary>
    internal static TimeSpan GroupsPollInterval(bool liveView, bool lastFailed)
    {
        if (lastFailed) return liveView ? GroupsRetryInterval : GroupsSlowInterval;
        return liveView ? GroupsFastInterval : GroupsSlowInterval;
    }

    /// <summary>Reads the group state once. Force skips the poll interval.</summary>
    private async Task FetchGroupsAsync(bool force = false)
    {
        if (this._standaloneSkinEditor || this._owner is not null) return;
        if (App.AlvefenApi is null || this._groupsFetching || !this.IsGroupsFeatureUsable()) return;
        if (!force && this._groupsLastFetchedAt is { } previous && DateTime.UtcNow - previous < GroupsPollInterval(this.GroupsLiveView, this._groupsError is not null)) return;
        this._groupsFetching = true;
        this._groupsLastFetchedAt = DateTime.UtcNow;
        var server = App.ServerContext.Server?.Id;

        try
        {
            var result = await App.AlvefenApi.GetGroupsAsync(CancellationToken.None);
            if (server != App.ServerContext.Server?.Id) return;
            if (result.Error is null && result.Value is { } groups)
            {
                this.ApplyGroupsState(groups, false);
                return;
            }

            this.HandleGroupsError(result.Error ?? new ApiError("overlay_invalid_response", Loc.T("Ov_Error_InvalidResponse")), fromPoll: true);
        }
        catch { this._groupsError = new ApiError("overlay_network", Loc.T("Ov_Error_AlvefenUnreachable")); }
        finally { this._groupsFetching = false; }
    }

    /// <summary>Manual reload, also ordered after an action that failed.</summary>
    private async Task ReloadGroupsAsync()
    {
        this._groupsLastFetchedAt = null;
        await this.FetchGroupsAsync(force: true);
        this.RenderGroupsSurfaces(force: true);
    }

    private void ApplyGroupsState(PlayerGroupStateDto state, bool ownAction)
    {
        var previous = this._groups;
        this._groups = state;
        this._groupsError = null;
        if (state.Group is null) this._groupsEditOpen = false;
        else this._groupsCreateOpen = false;
        this.PublishGroupNotifications(previous, state, ownAction);
    }

    /// <summary>Publishes notifications for the changes between two group states; they are
    /// marked unread unless the groups tab is on screen.</summary>
    private void PublishGroupNotifications(PlayerGroupStateDto? previous, PlayerGroupStateDto state, bool ownAction)
    {
        try
        {
            var viewing = this._tab == "groups" && this.MainContentVisible;
            foreach (var item in GroupNotifications.Diff(previous, state, this._groupsKnownInvites, ownAction, DateTimeOffset.UtcNow))
                switch (item.Kind)
                {
                    case GroupNotifications.Kind.InviteReceived:
                        this.PublishNotification(item.Key, "groups", Loc.T("Ov_Groups_Notify_InviteTitle"), Loc.F("Ov_Groups_Notify_InviteBody", item.FromName, item.GroupName), "warning", "groups", false, !viewing);
                        break;
                    case GroupNotifications.Kind.NoLongerInGroup:
                        this.PublishNotification(item.Key, "groups", Loc.T("Ov_Groups_Notify_GoneTitle"), Loc.F("Ov_Groups_Notify_GoneBody", item.GroupName), "routine", "groups", false, !viewing);
                        break;
                    case GroupNotifications.Kind.BecameLeader:
                        this.PublishNotification(item.Key, "groups", Loc.T("Ov_Groups_Notify_LeaderTitle"), Loc.F("Ov_Groups_Notify_LeaderBody", item.GroupName), "routine", "groups", false, !viewing);
                        break;
                }
        }
        catch { }

        foreach (var invite in state.Invites) this._groupsKnownInvites.Add(invite.InviteId);
    }

    /// <summary>One refusal policy for every caller: a disabled feature is refused for the
    /// session, a poll keeps the error, an action shows it and reloads when needed.</summary>
    private void HandleGroupsError(ApiError error, bool fromPoll)
    {
        if (GroupsPresentation.IsFeatureOff(error.Code))
        {
            this.RefuseGroupsFeature();
            return;
        }

        if (fromPoll) { this._groupsError = error; return; }

        this.SetGroupsStatus(GroupsPresentation.ErrorText(error.Code), isError: true);
        if (GroupsPresentation.NeedsReload(error.Code)) _ = this.ReloadGroupsAsync();
    }

    /// <summary>Hides the tab and the widget for the rest of the session and reloads the
    /// entitlements.</summary>
    private void RefuseGroupsFeature()
    {
        if (this._groupsFeatureRefused) return;
        this._groupsFeatureRefused = true;
        this._groups = null;
        this._groupsError = null;
        this.ShowTab(GroupsTab, false, "groups");
        this.ApplyWidgetWindowVisible("groups", false);
        _ = this.ReloadEntitlementsAsync();
    }

    /// <summary>Forgets every group answer, including the refusal, so a fresh session
    /// measures it again.</summary>
    private void ResetGroupsState()
    {
        this._groups = null;
        this._groupsError = null;
        this._groupsLastFetchedAt = null;
        this._groupsSignature = null;
        this._groupsWidgetSignature = null;
        this._groupsFeatureRefused = false;
        this._groupsKnownInvites.Clear();
        this._groupsStatusText = null;
        this._groupsSearchTimer?.Stop();
        this._groupsSearchQuery = null;
        this._groupsSearchResults = null;
        this._groupsSearchErrorCode = null;
        this._groupsSearching = false;
        if (this._groupsSearchBox is not null) this._groupsSearchBox.Text = "";
        this._groupsCreateOpen = false;
        this._groupsEditOpen = false;
    }

    /// <summary>Activation clears an earlier refusal and shows the tab again.</summary>
    private void ActivateGroupsModule()
    {
        this._groupsFeatureRefused = false;
        this.ShowTab(GroupsTab, true);
        this.SyncGenericWidgetsFromSettings();
    }
    private void DeactivateGroupsModule()
    {
        this.ShowTab(GroupsTab, false, "groups");
        this.ApplyWidgetWindowVisible("groups", false);
        this.ResetGroupsState();
    }

    /// <summary>
    /// The shortcut a notification carries: opens the overlay and lands on the groups tab
    /// when it is available.
    /// </summary>
    internal void OpenGroupsTab()
    {
        if (!this.IsTabAvailable("groups")) return;
        this.ShowOverlay();
        if (this.IsGateActive && this._tab != "groups") this.SetTab("groups");
    }

    private void SetGroupsStatus(string? text, bool isError)
    {
        this._groupsStatusText = text;
        this._groupsStatusIsError = isError;
        this._groupsStatusAt = DateTime.UtcNow;
    }

    private string? CurrentGroupsStatus()
    {
        // The status line fades on its own after a while.
        if (this._groupsStatusText is null) return null;
        return DateTime.UtcNow - this._groupsStatusAt < GroupsStatusVisibleFor ? this._groupsStatusText : null;
    }

    private bool ConfirmGroups(string title, string message, string confirm)
        => this.GroupsConfirmOverride?.Invoke(title, message, confirm)
        ?? ConfirmDialogWindow.Ask(this, title, message, confirm, Loc.T("Common_Cancel"));

    /// <summary>
    /// One request per action, with exactly one attempt. Success may leave a short status
    /// line; failure says what the server said and may reload.
    /// </summary>
    /// <param name="call">Receives the API client; an answer that arrives after the server
    /// changed is dropped.</param>
    private async Task RunGroupsActionAsync(Func<AlvefenApiClient, Task<ApiResult<PlayerGroupStateDto>>> call, Func<PlayerGroupStateDto, string?>? success = null)
    {
        if (this._groupsBusy || App.AlvefenApi is not { } api) return;
        this._groupsBusy = true;
        var server = App.ServerContext.Server?.Id;

        try
        {
            var result = await call(api);
            if (server != App.ServerContext.Server?.Id) return;
            if (result.Error is null && result.Value is { } state)
            {
                this.ApplyGroupsState(state, ownAction: true);
                this._groupsLastFetchedAt = DateTime.UtcNow;
                if (success?.Invoke(state) is { } text) this.SetGroupsStatus(text, isError: false);
                else this._groupsStatusText = null;
                return;
            }

            this.HandleGroupsError(result.Error ?? new ApiError("overlay_invalid_response", Loc.T("Ov_Error_InvalidResponse")), fromPoll: false);
        }
        catch { this.SetGroupsStatus(GroupsPresentation.ErrorText("overlay_network"), isError: true); }
        finally
        {
            this._groupsBusy = false;
            this.RenderGroupsSurfaces(force: true);
        }
    }

    /// <summary>Redraws the groups tab and widget; force drops the cached signatures.</summary>
    private void RenderGroupsSurfaces(bool force = false)
    {
        if (force) { this._groupsSignature = null; this._groupsWidgetSignature = null; }
        if (this._tab == "groups" && !this._standaloneSkinEditor) this.RenderGroupsTab();
        this.RefreshWidgetContent("groups");
    }

    private Task CreateGroupAsync()
    {
        var name = (this._groupsCreateName?.Text ?? "").Trim();
        var description = (this._groupsCreateDescription?.Text ?? "").Trim();
        if (!GroupsPresentation.NameFits(name))
        {
            this.SetGroupsStatus(GroupsPresentation.ErrorText("group_name_invalid"), isError: true);
            this.RenderGroupsSurfaces(force: true);
            return Task.CompletedTask;
        }

        if (!GroupsPresentation.DescriptionFits(description))
        {
            this.SetGroupsStatus(GroupsPresentation.ErrorText("group_description_invalid"), isError: true);
            this.RenderGroupsSurfaces(force: true);
            return Task.CompletedTask;
        }

        return this.RunGroupsActionAsync((api) => api.CreateGroupAsync(name, description.Length == 0 ? null : description, CancellationToken.None), (_) =>
        {
            if (this._groupsCreateName is not null) this._groupsCreateName.Text = "";
            if (this._groupsCreateDescription is not null) this._groupsCreateDescription.Text = "";
            return Loc.T("Ov_Groups_Done_Created");
        });
    }

    private Task SaveGroupSettingsAsync()
    {
        var name = (this._groupsEditName?.Text ?? "").Trim();
        var description = (this._groupsEditDescription?.Text ?? "").Trim();
        if (!GroupsPresentation.NameFits(name))
        {
            this.SetGroupsStatus(GroupsPresentation.ErrorText("group_name_invalid"), isError: true);
            this.RenderGroupsSurfaces(force: true);
            return Task.CompletedTask;
        }

        if (!GroupsPresentation.DescriptionFits(description))
        {
            this.SetGroupsStatus(GroupsPresentation.ErrorText("group_description_invalid"), isError: true);
            this.RenderGroupsSurfaces(force: true);
            return Task.CompletedTask;
        }

        return this.RunGroupsActionAsync((api) => api.UpdateGroupAsync(name, description, null, CancellationToken.None), (_) =>
        {
            this._groupsEditOpen = false;
            return Loc.T("Ov_Groups_Done_Saved");
        });
    }

    /// <summary>Changes only whether members may invite.</summary>
    private Task SetMembersCanInviteAsync(bool allow) => this.RunGroupsActionAsync((api) => api.UpdateGroupAsync(null, null, allow, CancellationToken.None), (_) => Loc.T("Ov_Groups_Done_Saved"));

    /// <summary>The member's own voice flag; no status line, the card shows the answer.</summary>
    private Task SetOwnGroupVoiceAsync(bool enabled) => this.RunGroupsActionAsync((api) => api.SetGroupVoiceAsync(enabled, CancellationToken.None));

    private Task InviteGroupPlayerAsync(PlayerGroupSearchResultDto player)
        => this.RunGroupsActionAsync(
            (api) => api.InviteToGroupAsync(player.PlayerRef, CancellationToken.None),
            (_) =>
            {
                this._groupsSearchResults = this._groupsSearchResults?.Select((r) => r.PlayerRef == player.PlayerRef ? r with { Invited = true } : r).ToList();
                return Loc.F("Ov_Groups_Done_Invited", player.Name);
            });

    private Task AcceptGroupInviteAsync(PlayerGroupInviteDto invite)
        => this.RunGroupsActionAsync(
            (api) => api.AcceptGroupInviteAsync(invite.InviteId, CancellationToken.None),
            (state) => Loc.F("Ov_Groups_Done_Joined", state.Group is { } group ? GroupsPresentation.DisplayName(group) : GroupsPresentation.InviteGroupName(invite)));

    private Task DeclineGroupInviteAsync(PlayerGroupInviteDto invite) => this.RunGroupsActionAsync((api) => api.DeclineGroupInviteAsync(invite.InviteId, CancellationToken.None));

    private Task WithdrawGroupInviteAsync(PlayerGroupOutgoingInviteDto invite) => this.RunGroupsActionAsync((api) => api.WithdrawGroupInviteAsync(invite.InviteId, CancellationToken.None));

    /// <summary>Hands the leadership to a member after the player confirms it.</summary>
    private async Task TransferGroupLeaderAsync(PlayerGroupMemberDto member)
    {
        if (!this.ConfirmGroups(Loc.T("Ov_Groups_MakeLeaderConfirmTitle"), Loc.F("Ov_Groups_MakeLeaderConfirm", member.Name), Loc.T("Ov_Groups_MakeLeader"))) return;
        var target = GroupsPresentation.FreshRef(this._groups?.Group, member);
        await this.RunGroupsActionAsync((api) => api.TransferGroupLeaderAsync(target, CancellationToken.None), (_) => Loc.T("Ov_Groups_Done_Saved"));
    }

    private async Task RemoveGroupMemberAsync(PlayerGroupMemberDto member)
    {
        if (!this.ConfirmGroups(Loc.T("Ov_Groups_RemoveConfirmTitle"), Loc.F("Ov_Groups_RemoveConfirm", member.Name), Loc.T("Ov_Groups_Remove"))) return;
        var target = GroupsPresentation.FreshRef(this._groups?.Group, member);
        await this.RunGroupsActionAsync((api) => api.RemoveGroupMemberAsync(target, CancellationToken.None));
    }

    private async Task LeaveGroupAsync()
    {
        if (this._groups?.Group is not { } group) return;
        var message = Loc.F("Ov_Groups_LeaveConfirm", GroupsPresentation.DisplayName(group));
        if (group.IAmLeader)
        {
            var next = GroupsPresentation.NextLeader(group);
            message += "\n\n" + (next is null ? Loc.T("Ov_Groups_LeaveConfirmAlone") : Loc.F("Ov_Groups_LeaveConfirmLeader", next.Name));
        }

        if (!this.ConfirmGroups(Loc.T("Ov_Groups_Leave"), message, Loc.T("Ov_Groups_Leave"))) return;
        await this.RunGroupsActionAsync((api) => api.LeaveGroupAsync(CancellationToken.None), (_) => Loc.T("Ov_Groups_Done_Left"));
    }
}
