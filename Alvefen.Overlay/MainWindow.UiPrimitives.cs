/*
 * Builds the window's small WPF pieces and the helpers that feed them. It covers skin-action error
 * text, a reentrancy-guarded skin action runner, and hotkey suspension. It also builds styled
 * cards, headers and text blocks, and animated vital bars that remember each bar's last percentage
 * per dino so a re-render can slide from the old width to the new one. The rest pulls mutation
 * names and growth out of loosely shaped JSON and loads species sprites into a cache. AddBar and
 * AddUnknownBar rely on EnsureDashboardBarOwner having been called first for the current dino,
 * because _dashboardBarValues is shared across renders and is only cleared there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Alvefen.Overlay.Preferences;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Utils;

namespace Alvefen.Overlay;

public partial class MainWindow
{
    /// <summary>
    /// Maps a skin-apply ApiError code to display text. Two pairs of codes share one message each,
    /// and "skin_apply_rejected" shows the server's message when it has one. Any code not listed
    /// falls through to AlvefenErrorText.Describe.
    /// </summary>
    private static string DescribeSkinApplyError(ApiError error) => error.Code switch
    {
        "invalid_skin_payload" => Loc.T("Ov_Skin_PayloadRejected"),
        "skin_web_session_missing" or "web_session_invalid" => Loc.T("Skin_WebsiteRequired"),
        "skin_website_unknown" => Loc.T("Skin_WebsiteUnknown"),
        "skin_indices_required" => Loc.T("Skin_ChooseIndices"),
        "skin_zone_locked" => Loc.T("Skin_ZoneLocked"),
        "skin_live_not_allowed" or "skin_live_disabled" => Loc.T("Skin_AccessDenied"),
        "skin_apply_rejected" => string.IsNullOrWhiteSpace(error.Message) ? Loc.T("Ov_Skin_Rejected") : Loc.F("Skin_ApplyRejected", error.Message!),
        "skin_no_dino" => Loc.T("Ov_Skin_NoActiveDinoFound"),
        "skin_apply_unavailable" => "Eigene Skins können derzeit nicht angewendet werden: Für die AldaDex-Schnittstelle ist kein funktionierendes Apply-Format bestätigt.",
        "provider_invalid_response" => Loc.T("Ov_Skin_ApplyNotConfirmed"),
        _ => AlvefenErrorText.Describe(error)
    };

    /// <summary>
    /// Only an InvalidOperationException with a non-blank message is shown verbatim; every other
    /// exception, including one with a blank message, becomes the generic localized failure text.
    /// </summary>
    internal static string UserFacingError(Exception ex) =>
        ex is InvalidOperationException && !string.IsNullOrWhiteSpace(ex.Message)
            ? ex.Message : Loc.T("App_ActionFailedGeneric");

    private async System.Threading.Tasks.Task SafeSkinAction(Func<System.Threading.Tasks.Task> action, Action? refresh = null)
    {
        // Reentrancy guard: while one skin action is awaiting, further clicks return at once and
        // do nothing rather than queueing.
        if (_actionInFlight) return;
        _actionInFlight = true;
        try
        {
            // After the action succeeds, the caller's refresh runs, or RenderSkin if none was
            // given, and then the wallet refresh is started. RefreshWalletAsync is not awaited, so
            // this method does not wait for it to finish.
            await action();
            (refresh ?? RenderSkin)();
            RefreshWalletAsync();
        }
        catch (Exception ex)
        {
            // Errors are reported only while the window is loaded and visible; otherwise they are
            // swallowed silently.
            if (IsLoaded && IsVisible) NoticeDialogWindow.ShowMessage(this, "Alvefen Overlay", UserFacingError(ex));
        }
        finally
        {
            // Cleared in finally so that a thrown action does not leave every later skin action
            // blocked.
            _actionInFlight = false;
        }
    }

    public void SetHotkeysSuspended(bool suspended)
    {
        // Resuming rebuilds the hotkey service from scratch; suspending only disposes it, so no
        // hotkey fires until a later call passes false.
        if (!suspended)
        {
            RestartHotkeys();
            return;
        }

        _hotkeys?.Dispose();
        _hotkeys = null;
    }

    private void RestartHotkeys()
    {
        // Hotkeys need the window's Win32 handle; before the window has an HwndSource this returns
        // without registering anything.
        if (PresentationSource.FromVisual(this) is not HwndSource source) return;
        // The profile is activated for the current SteamId before the service is built, so the new
        // service reads the settings for that profile.
        HotkeyProfiles.Activate(App.Settings, App.Settings.SteamId);
        // The previous service is disposed first so that two services do not hold registrations
        // for the same handle at once.
        _hotkeys?.Dispose();
        _hotkeys = new HotkeyService(source.Handle, App.Settings, FeatureHotkeyAllowed);
        _hotkeys.Pressed += OnHotkey;
    }

    private Border HeaderRow(string title, string button, Func<System.Threading.Tasks.Task> action)
    {
        var card = Card();
        card.Padding = new Thickness(14, 8, 14, 8);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock { Text = title, Foreground = Brush("#E9FBFF"), FontSize = 20, FontWeight = FontWeights.Black, VerticalAlignment = VerticalAlignment.Center });
        // The button is left out when its text is blank or equals "Refresh" in any casing, so such
        // headers show only the title.
        if (!string.IsNullOrWhiteSpace(button) && !button.Equals("Refresh", StringComparison.OrdinalIgnoreCase))
        {
            var refresh = new Button { Content = button, MinWidth = 120, Height = 34 };
            refresh.Click += async (_, __) => { if (action is not null) await action(); };
            Grid.SetColumn(refresh, 1);
            grid.Children.Add(refresh);
        }
        card.Child = grid;
        return card;
    }

    private Grid TwoColumnGrid()
    {
        var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        return grid;
    }

    /// <summary>
    /// A null width becomes NaN, which WPF treats as automatic sizing, so the card stretches to
    /// fill its slot.
    /// </summary>
    private Border Card(double? width = null) => new()
    {
        Width = width ?? double.NaN,
        CornerRadius = new CornerRadius(10),
        Background = (Brush)FindResource("NxSurfaceRaised"),
        BorderBrush = (Brush)FindResource("NxBorderSubtle"),
        BorderThickness = new Thickness(1),
        Padding = new Thickness(12),
        Margin = new Thickness(0, 0, 0, 8)
    };

    private TextBlock Section(string text) => new()
    {
        Text = text,
        Foreground = (Brush)FindResource("NxTextPrimary"),
        FontSize = 13,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 0, 0, 8)
    };

    /// <summary>Section header with a small pulsing LIVE badge.</summary>
    private FrameworkElement LiveSection(string text)
    {
        var wrap = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        wrap.ColumnDefinitions.Add(new ColumnDefinition());
        wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        wrap.Children.Add(Section(text));
        var badge = new TextBlock
        {
            Text = Loc.T("Ov_Badge_Live"),
            Foreground = Brush("#63FFA0"),
            FontSize = 10,
            FontWeight = FontWeights.Black,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8, 2, 0, 0)
        };
        // With AutoReverse the badge fades 0.42 to 1 and back, one full pulse every 1520 ms,
        // repeating for as long as the element lives.
        if (ContinuousAnimations)
        {
            badge.BeginAnimation(OpacityProperty, new DoubleAnimation(0.42, 1,
                TimeSpan.FromMilliseconds(760))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
        }
        Grid.SetColumn(badge, 1);
        wrap.Children.Add(badge);
        return wrap;
    }

    private TextBlock Plain(string text, double size, bool bold = false) => new()
    {
        Text = text,
        Foreground = (Brush)FindResource("NxTextPrimary"),
        FontSize = size,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Margin = new Thickness(0, 2, 0, 2),
        TextWrapping = TextWrapping.Wrap
    };

    private TextBlock Muted(string text) => new()
    {
        Text = text,
        Foreground = (Brush)FindResource("NxTextMuted"),
        FontSize = 12.5,
        Margin = new Thickness(0, 4, 0, 4),
        TextWrapping = TextWrapping.Wrap
    };

    private Border Empty(string text)
    {
        var border = Card();
        border.Child = Muted(text);
        return border;
    }

    private Button SmallButton(string text) => new()
    {
        Content = text,
        MinWidth = 96,
        Margin = new Thickness(0, 0, 8, 0)
    };

    /// <summary>
    /// Removes "Â", U+FFFD and zero-width spaces, turns non-breaking spaces into plain spaces, then
    /// trims. Null or empty input is returned unchanged.
    /// </summary>
    private static string SanitizeText(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return text
            .Replace("Â", "", StringComparison.Ordinal)
            .Replace("\u00A0", " ", StringComparison.Ordinal)
            .Replace("\uFFFD", "", StringComparison.Ordinal)
            .Replace("\u200B", "", StringComparison.Ordinal)
            .Trim();
    }

    private void AddBar(StackPanel stack, string label, double value, string color)
    {
        // The raw value passes through VitalPercent, and a null result becomes 0. The label is
        // lowercased into the diagnostic tag, so "Health " becomes "garage.health".
        value = VitalPercent.Clamp(VitalPercent.OfFraction(value, $"garage.{label.Trim().ToLowerInvariant()}")) ?? 0;
        var key = label.Trim().ToLowerInvariant();
        // On the first render for a label there is no stored value, so the start equals the target
        // and no slide animation runs.
        var previousValue = _dashboardBarValues.TryGetValue(key, out var stored) ? stored : value;
        // Stored under the trimmed, lowercased label, so "Health" and "health" share one slot;
        // EnsureDashboardBarOwner clears the slots when the dino changes.
        _dashboardBarValues[key] = value;
        var header = new Grid { Margin = new Thickness(0, 5, 0, 1) };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(Plain(label.ToUpperInvariant(), 12, true));
        var percent = Plain(VitalPercent.Format(value), 12, true);
        percent.Foreground = Brush("#63FFA0");
        Grid.SetColumn(percent, 1);
        header.Children.Add(percent);
        stack.Children.Add(header);
        var container = new Border { Height = 12, CornerRadius = new CornerRadius(6), Background = Brush("#78000000"), ClipToBounds = true };
        var layers = new Grid { ClipToBounds = true };
        var liquid = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Left, ClipToBounds = true };
        liquid.Children.Add(new Border { Background = Brush(color), CornerRadius = new CornerRadius(6), Opacity = 0.94 });
        // Gloss and bubbles are added only when continuous animations are on; the seven bubbles
        // use fixed horizontal positions, sizes and periods.
        if (ContinuousAnimations)
        {
            liquid.Children.Add(BarGloss(color));
            AddBarBubble(liquid, color, 0.08, 0.70, 1850);
            AddBarBubble(liquid, color, 0.22, 1.15, 2350);
            AddBarBubble(liquid, color, 0.37, 0.82, 2050);
            AddBarBubble(liquid, color, 0.53, 1.35, 2900);
            AddBarBubble(liquid, color, 0.68, 0.72, 1700);
            AddBarBubble(liquid, color, 0.82, 1.05, 2550);
            AddBarBubble(liquid, color, 0.94, 0.62, 1950);
        }
        layers.Children.Add(liquid);
        container.Child = layers;
        // Widths need the laid-out container, so they are computed on Loaded. For example, a 200
        // px track going from 40 to 60 starts at 80 px and ends at 120 px.
        container.Loaded += (_, _) =>
        {
            var targetWidth = container.ActualWidth * Math.Clamp(value / 100, 0, 1);
            var startWidth = container.ActualWidth * Math.Clamp(previousValue / 100, 0, 1);
            // The local Width is set to the target before animating. Because the animation uses
            // FillBehavior.Stop, the bar settles on this value once the 320 ms slide ends.
            liquid.Width = targetWidth;
            // Changes under half a pixel skip the animation and just snap.
            if (Math.Abs(targetWidth - startWidth) < 0.5) return;
            liquid.BeginAnimation(WidthProperty, new DoubleAnimation(startWidth, targetWidth, TimeSpan.FromMilliseconds(320))
            {
                FillBehavior = FillBehavior.Stop,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
        };
        stack.Children.Add(container);
    }

    private void AddUnknownBar(StackPanel stack, string label)
    {
        var header = new Grid { Margin = new Thickness(0, 5, 0, 1) };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(Plain(label.ToUpperInvariant(), 12, true));
        var value = Plain("–", 12, true);
        value.Foreground = Brush("#7896A3");
        Grid.SetColumn(value, 1);
        header.Children.Add(value);
        stack.Children.Add(header);
        // Match AddBar's track height so the panels below do not jump when only some bars
        // receive values.
        stack.Children.Add(new Border { Height = 12, Tag = UnknownBarSpacerTag });
    }

    /// <summary>
    /// Works out which dino the stored bar values belong to, and drops them when that changes so a
    /// new dino's bars do not slide from another dino's values.
    /// </summary>
    private void EnsureDashboardBarOwner(JsonNode dino)
    {
        // The first non-empty field among these paths is used, checked in the order given.
        var key = JsonFx.FirstString(dino, "", "dinoKey", "dinoId", "characterId", "id", "token.dinoKey", "token.dinoId", "token.characterId", "token.id");
        if (string.IsNullOrWhiteSpace(key))
        {
            // Some rows do not expose a stable key. Fall back to the dino payload's
            // distinguishing traits instead of only the current species.
            key = string.Join('|', CurrentSpecies(),
                JsonFx.FirstString(dino, "", "gender", "sex", "token.gender", "token.sex"),
                JsonFx.FirstString(dino, "", "createdAt", "created_at", "token.createdAt", "token.created_at"));
        }
        // Same owner as before, so stored values are kept and bars animate from their last
        // percentages.
        if (string.Equals(key, _dashboardBarOwnerKey, StringComparison.Ordinal)) return;
        _dashboardBarOwnerKey = key;
        _dashboardBarValues.Clear();
    }

    /// <summary>
    /// A 54 px white highlight, transparent at both edges, that sweeps left to right across the bar
    /// forever, taking 2200 ms per pass.
    /// </summary>
    private FrameworkElement BarGloss(string color)
    {
        var gloss = new Border
        {
            Width = 54,
            Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5),
                GradientStops = { new GradientStop(System.Windows.Media.Color.FromArgb(0, 255, 255, 255), 0),
                    new GradientStop(System.Windows.Media.Color.FromArgb(180, 255, 255, 255), 0.5), new GradientStop(System.Windows.Media.Color.FromArgb(0, 255, 255, 255), 1) }
            },
            Opacity = 0.18,
            RenderTransform = new System.Windows.Media.TranslateTransform(-70, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };
        // Without a parent there is nothing to size against, so no sweep is started.
        gloss.Loaded += (_, _) =>
        {
            if (gloss.Parent is not FrameworkElement parent) return;
            // Deferred at Loaded priority so the parent's width is read when the queued work runs,
            // not when Loaded fired.
            gloss.Dispatcher.BeginInvoke(() =>
            {
                // The sweep runs from -70 to at least 140 px, or to the width plus 70, so the
                // gloss fully leaves the bar on both sides.
                var travel = Math.Max(140, parent.ActualWidth + 70);
                ((System.Windows.Media.TranslateTransform)gloss.RenderTransform).BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, new DoubleAnimation(-70, travel, TimeSpan.FromMilliseconds(2200))
                {
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                });
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        };
        return gloss;
    }

    private void AddBarBubble(Grid track, string color, double xRatio, double scale, int durationMs)
    {
        // Liquid motion: bubbles rise inside the clipped bar, which masks them at the top,
        // and return near the bottom. Only used when continuous animations are enabled.
        var bubble = new Ellipse
        {
            Width = 5.2 * scale, Height = 5.2 * scale, Fill = Brush("#66FFFFFF"),
            Stroke = Brush("#E8FFFFFF"), StrokeThickness = 0.8, Opacity = 0,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, -1),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new TransformGroup { Children = [new System.Windows.Media.ScaleTransform(0.65, 0.65), new System.Windows.Media.TranslateTransform()] }
        };
        bubble.Loaded += (_, _) =>
        {
            // A bubble without a parent never animates and stays at opacity 0.
            if (bubble.Parent is not FrameworkElement parent) return;
            parent.Dispatcher.BeginInvoke(() =>
            {
                // Read the size at animation start, not when the callback was queued,
                // otherwise a data refresh can produce zero travel.
                var travel = -(Math.Max(0, parent.ActualHeight - bubble.Height) + 2);
                // Horizontal placement is a fraction of the bar's width at start time, so 0.53 on
                // a 200 px bar puts the bubble 106 px from the left.
                bubble.Margin = new Thickness(parent.ActualWidth * xRatio, 0, 0, -1);
                // The start delay is (xRatio × 2800) mod 1200 ms, which staggers the bubbles: 0.22
                // gives 616 ms and 0.53 gives 1484 mod 1200 = 284 ms.
                var animation = new DoubleAnimation(0, travel, TimeSpan.FromMilliseconds(durationMs))
                {
                    BeginTime = TimeSpan.FromMilliseconds((xRatio * 2800) % 1200),
                    RepeatBehavior = RepeatBehavior.Forever
                };
                ((System.Windows.Media.TranslateTransform)((TransformGroup)bubble.RenderTransform).Children[1])
                    .BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, animation);
                // The opacity fade uses the same delay and period as the rise, so each bubble
                // fades in as it climbs and out as it comes back.
                bubble.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 0.82, TimeSpan.FromMilliseconds(durationMs))
                {
                    BeginTime = TimeSpan.FromMilliseconds((xRatio * 2800) % 1200),
                    RepeatBehavior = RepeatBehavior.Forever,
                    AutoReverse = true,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                });
            });
        };
        track.Children.Add(bubble);
    }

    /// <summary>
    /// Collects mutation labels from any JSON shape and returns at most 24 distinct names, compared
    /// without regard to case, in the order they were first found.
    /// </summary>
    private List<string> CleanLabels(JsonNode? node)
    {
        var result = new List<string>();
        void Add(string value)
        {
            // Drops blank values, values over 100 characters, anything starting with "http", and
            // text that looks like serialized JSON.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 100 || value.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;
            if (value.StartsWith("{", StringComparison.Ordinal) || value.StartsWith("[", StringComparison.Ordinal)) return;
            result.Add(value.Trim());
        }
        void Walk(JsonNode? item, string key = "")
        {
            if (item is null) return;
            // An object counts as a mutation when its own type/kind/category says so or its parent
            // key mentions "mutation". Its children are then not walked further.
            if (item is JsonObject obj && (LooksLikeMutationRecord(obj, key) || KeyNameMeansMutation(key)))
            {
                var name = JsonFx.FirstString(obj, "", "name", "label", "title", "displayName", "value", "Name", "Label", "Title", "DisplayName", "Value");
                // With no known name field, the object's first property is used, but only if that
                // property is a string.
                if (string.IsNullOrWhiteSpace(name)) name = obj.FirstOrDefault().Value is JsonValue firstValue && firstValue.TryGetValue(out string? firstText) ? firstText ?? "" : "";
                Add(name);
            }
            else if (item is JsonValue value && KeyNameMeansMutation(key))
            {
                var text = JsonFx.Str(item);
                // Scalars under a mutation key are taken only up to 80 characters.
                if (text.Length <= 80) Add(text);
            }
            else if (item is JsonObject container)
                foreach (var childPair in container) Walk(childPair.Value, childPair.Key);
            else if (item is JsonArray array)
                foreach (var child in array) Walk(child, key);
        }
        Walk(node);
        return result.Where(IsRealMutationName).Distinct(StringComparer.OrdinalIgnoreCase).Take(24).ToList();
    }

    /// <summary>
    /// Unlike CleanLabels, this takes the name of every object at any depth and any scalar that
    /// passes IsRealMutationName, whatever its key, with no count limit.
    /// </summary>
    private List<string> FlattenMutationNames(JsonNode? node)
    {
        var result = new List<string>();
        void Walk(JsonNode? item, string key = "")
        {
            if (item is null) return;
            if (item is JsonObject obj)
            {
                var name = JsonFx.FirstString(obj, "", "name", "label", "title", "displayName", "value", "Name", "Label", "Title", "DisplayName", "Value");
                if (!string.IsNullOrWhiteSpace(name)) result.Add(name);
                // Children are walked even after an object's name is taken, so the same text can
                // be found twice; Distinct at the end removes such repeats.
                foreach (var childPair in obj) Walk(childPair.Value, childPair.Key);
            }
            else if (item is JsonArray array)
            {
                foreach (var child in array) Walk(child, key);
            }
            else if (item is JsonValue value && IsRealMutationName(JsonFx.Str(item)))
            {
                result.Add(JsonFx.Str(item));
            }
        }
        Walk(node);
        return result.Where(IsRealMutationName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    // A key such as "mutations" or "activeMutation" names mutation data.
    private static bool KeyNameMeansMutation(string key) => key.Contains("mutation", StringComparison.OrdinalIgnoreCase);

    // An object that declares itself a mutation through its type/kind/category field.
    private static bool LooksLikeMutationRecord(JsonObject obj, string key) =>
        obj.Any(p => p.Key is "type" or "kind" or "category" or "Type" or "Kind" or "Category"
            && p.Value is JsonValue v && v.TryGetValue(out string? text) && KeyNameMeansMutation(text));

    /// <summary>
    /// Rejects blank text and common placeholder tokens ("null", "undefined", "[]", "{}", "-")
    /// after trimming.
    /// </summary>
    private bool IsRealMutationName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var text = value.Trim();
        if (text.Equals("null", StringComparison.OrdinalIgnoreCase)) return false;
        if (text.Equals("undefined", StringComparison.OrdinalIgnoreCase)) return false;
        if (text.Equals("[]", StringComparison.OrdinalIgnoreCase)) return false;
        if (text.Equals("{}", StringComparison.OrdinalIgnoreCase)) return false;
        if (text.Equals("-", StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    private double? GrowthPercentOrNull(JsonNode? item)
    {
        // NaN marks "not found" because JsonFx.FirstNumber returns the supplied default when none
        // of the listed paths hold a number.
        var raw = JsonFx.FirstNumber(item, double.NaN,
            "growth", "grow", "Growth", "Grow",
            "growthPercent", "GrowthPercent", "growth_percentage", "growthPercentage",
            "vitals.growth", "vitals.grow",
            "stats.growth", "stats.grow",
            "token.growth", "token.grow", "token.growthPercent", "token.Growth");

        // If no listed path matched, a search by key name is tried next, and a null from it
        // becomes NaN again.
        if (double.IsNaN(raw))
            raw = JsonFx.FindFirstNumberByKey(item, "growth", "grow", "growthPercent", "Growth", "Grow", "GrowthPercent", "growth_percentage") ?? double.NaN;

        // Returns null when growth is absent, so callers can tell "unknown" apart from 0 %.
        return double.IsNaN(raw) ? null : VitalPercent.OfFraction(raw, "growth");
    }

    private static ImageSource? DinoImage(string species)
    {
        if (string.IsNullOrWhiteSpace(species)) return null;
        // The cache also holds null for species with no sprite, so a failed lookup does not scan
        // the directory again.
        if (_dinoImageCache.TryGetValue(species, out var cached)) return cached;
        ImageSource? image = null;
        try
        {
            // Spaces and hyphens are removed from the lookup key, so "Tyrannosaurus Rex" becomes
            // "tyrannosaurusrex", which matches a file named "tyrannosaurus_rex.png" once its
            // underscores are removed.
            var key = species.ToLowerInvariant().Replace(" ", "").Replace("-", "");
            var dir = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "dinos");
            var candidates = Directory.GetFiles(dir, "*.png");
            // Exact normalized match comes first. Otherwise the first file whose raw name contains
            // the key, or is contained in it, is taken, in directory listing order.
            var file = candidates.FirstOrDefault(f => System.IO.Path.GetFileNameWithoutExtension(f).Replace("_", "").Replace("-", "").Equals(key, StringComparison.OrdinalIgnoreCase))
                ?? candidates.FirstOrDefault(f => key.Contains(System.IO.Path.GetFileNameWithoutExtension(f), StringComparison.OrdinalIgnoreCase) || System.IO.Path.GetFileNameWithoutExtension(f).Contains(key, StringComparison.OrdinalIgnoreCase));
            if (file is not null)
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(file, UriKind.Absolute);
                // The side banner never needs full-size sprites; decode bounded pixels so a
                // dashboard refresh does not pay for the full image size.
                bitmap.DecodePixelWidth = DinoImageDecodeWidth;
                // OnLoad reads the file during EndInit, so the bitmap does not keep reading the
                // file afterwards, and Freeze makes the image read-only and usable across threads.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();
                image = bitmap;
            }
        }
        catch
        {
            // A missing or locked sprite must not blank the window.
        }
        // Stored even when null, including after an exception such as a missing Assets/dinos
        // directory, so later calls return null straight from the cache.
        _dinoImageCache[species] = image;
        return image;
    }
}
