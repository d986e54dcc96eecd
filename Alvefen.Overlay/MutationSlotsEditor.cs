using System.Windows;
using System.Windows.Controls;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

/// <summary>
/// 4 groups × 4 searchable mutation pickers, each offering "None" plus the validated catalog.
/// When the current mutations couldn't be read, Apply is locked behind an explicit
/// "Replace all" confirmation, so nothing silently overwrites content it never saw.
/// In NewDino mode nothing is "unknown": Current is blank by definition.
/// </summary>
public sealed class MutationSlotsEditor : StackPanel
{
    /// <summary>
    /// What flow is opening the Mutations tab: editing an existing dino, or the new-dino case where
    /// there's no current content to load.
    /// </summary>
    public enum Mode
    {
        LiveEdit,
        NewDino,
    }

    public static IReadOnlyList<string> GroupLabels => new[]
    {
        AdminText.MutationGroupActive,
        AdminText.MutationGroupParent,
        AdminText.MutationGroupElderA,
        AdminText.MutationGroupElderB,
    };

    private readonly IReadOnlyList<string> _catalog;
    private readonly List<List<AdminSearchableSelect>> _groups = new();
    private readonly CheckBox? _replaceAll;

    public event EventHandler? Changed;

    public Mode EditorMode { get; }
    public bool CurrentKnown { get; }

    /// <summary>The picker list: None first, then the catalog.</summary>
    public IReadOnlyList<AdminOption> Options { get; }

    /// <summary>Four groups of four selectors each, exactly as rendered in the Mutations tab, read in order.</summary>
    public IReadOnlyList<IReadOnlyList<AdminSearchableSelect>> Slots => _groups;

    /// <summary>Known current content never requires consent;
    /// unknown current content requires the explicit "Replace all" switch before Apply unlocks.</summary>
    public bool CanApply => CurrentKnown || (_replaceAll?.IsChecked ?? false);

    /// <summary>True only after the user explicitly accepts replacing content that couldn't be read.</summary>
    public bool ReplaceAllConsent
    {
        get => _replaceAll?.IsChecked ?? false;
        set
        {
            if (_replaceAll is not null) _replaceAll.IsChecked = value;
        }
    }

    public MutationSlotsEditor(IReadOnlyList<string> catalog, Services.AldaDexAdmin.MutationGroups? current, Mode mode)
    {
        _catalog = catalog;
        EditorMode = mode;
        // A new dino has nothing to overwrite, so it counts as known even with no current groups.
        CurrentKnown = mode == Mode.NewDino || current is not null;

        // "None" is the key for an empty slot. TryGetGroups also maps an unpicked selector to it.
        var options = new List<AdminOption> { new("None", AdminText.MutationNone) };
        options.AddRange(catalog.Select(m => new AdminOption(m, m)));
        Options = options;

        // The consent checkbox exists only here. When it is null, ReplaceAllConsent reads false
        // and its setter does nothing.
        if (!CurrentKnown)
        {
            var callout = new TextBlock
            {
                Text = AdminText.MutationsCurrentUnknown, FontSize = 12, Margin = new Thickness(0, 0, 0, 8),
                TextWrapping = TextWrapping.Wrap,
            };
            callout.SetResourceReference(TextBlock.ForegroundProperty, "AdminWarningBrush");
            Children.Add(callout);

            _replaceAll = new CheckBox { Content = AdminText.MutationsReplaceAll, IsChecked = false, Margin = new Thickness(0, 0, 0, 12) };
            _replaceAll.Checked += (_, _) => SyncEnabled();
            _replaceAll.Unchecked += (_, _) => SyncEnabled();
            Children.Add(_replaceAll);
        }

        // This is indexed as loaded[g] for g from 0 to 3, so All must yield at least four groups
        // in GroupLabels order.
        var loaded = current?.All.ToList();
        for (var g = 0; g < 4; g++)
        {
            var header = new TextBlock
            {
                Text = string.Format(AdminText.MutationGroupMax, GroupLabels[g], 4).ToUpper(Loc.Culture),
                FontSize = 10.5, FontWeight = System.Windows.FontWeights.SemiBold,
                Margin = new Thickness(0, g == 0 ? 0 : 8, 0, 6),
            };
            header.SetResourceReference(TextBlock.ForegroundProperty, "AdminMutedTextBrush");
            Children.Add(header);

            var row = new ColumnsPanel { MinColumnWidth = 170, ColumnGap = 8, RowGap = 8 };
            var slots = new List<AdminSearchableSelect>();
            for (var s = 0; s < 4; s++)
            {
                // NewDino starts every slot at None, and unreadable content leaves slots
                // unselected. Otherwise a group with two mutations fills slots 1–2 and shows None
                // in 3–4; entries past the fourth are not shown.
                var value = mode == Mode.NewDino ? "None"
                    : loaded is null ? null : s < loaded[g].Count ? loaded[g][s] : "None";
                var sel = new AdminSearchableSelect(options, value, string.Format(AdminText.MutationSlot, s + 1)) { HorizontalAlignment = HorizontalAlignment.Stretch };
                sel.SelectionChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
                slots.Add(sel);
                row.Children.Add(sel);
            }
            _groups.Add(slots);
            Children.Add(row);
        }

        // This applies the initial lock, so without consent every picker starts disabled. Changed
        // has no subscribers yet at this point.
        SyncEnabled();
    }

    private void SyncEnabled()
    {
        foreach (var sel in _groups.SelectMany(g => g))
            sel.IsEnabled = CanApply;
        // Consent changes CanApply, so listeners are told to re-read it.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Validates all four groups at once against the catalog and returns them in group order.
    /// </summary>
    public bool TryGetGroups(out Services.AldaDexAdmin.MutationGroups groups, out string? error)
    {
        // The out value is assigned up front so every failure path returns empty groups.
        groups = new Services.AldaDexAdmin.MutationGroups(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());
        if (!CanApply)
        {
            error = AdminText.MutationsCurrentUnknown;
            return false;
        }
        var every = _groups.Select(g => (IReadOnlyList<string>)g.Select(s => s.SelectedValueKey ?? "None").ToList()).ToList();
        // All four groups are checked in one call rather than one at a time.
        if (!Services.AldaDexAdmin.AldaDexMutationCatalog.AreValidGroups(_catalog, new[] { every[0], every[1], every[2], every[3] }))
        {
            error = Loc.T("Admin_Input_PickMutation");
            return false;
        }
        groups = new Services.AldaDexAdmin.MutationGroups(every[0], every[1], every[2], every[3]);
        error = null;
        return true;
    }
}
