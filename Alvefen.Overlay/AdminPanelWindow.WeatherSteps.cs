using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

// Editing the weather-cycle draft: move and remove steps, read the hold time in minutes.
public partial class AdminPanelWindow : Window
{
    internal static partial class WeatherTexts
    {
        /// <summary>Hold time as the admin types it (minutes, "," or "." as decimal mark) in seconds;
        /// the step rules (at least a minute) are checked when the cycle is saved.</summary>
        public static bool TryMinutes(string text, out int seconds)
        {
            seconds = 0;
            if (!double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var minutes)
                || !double.IsFinite(minutes) || minutes < 0 || minutes > int.MaxValue / 60d)
            {
                return false;
            }

            seconds = (int)Math.Round(minutes * 60);
            return true;
        }
    }

    private Button StepMoveButton(string glyph, string toolTip, bool enabled, Action onClick)
    {
        var button = new Button
        {
            Content = glyph,
            Style = Res("AdminIconButtonStyle"),
            ToolTip = toolTip,
            Width = 28,
            Height = 28,
            Margin = new Thickness(0, 0, 4, 0),
            IsEnabled = enabled && !_weatherSaving,
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    private void MoveWeatherStep(WeatherPageState state, int index, int delta)
    {
        var target = index + delta;
        if (index < 0 || index >= _weatherDraftSteps.Count || target < 0 || target >= _weatherDraftSteps.Count)
        {
            return;
        }

        (_weatherDraftSteps[index], _weatherDraftSteps[target]) = (_weatherDraftSteps[target], _weatherDraftSteps[index]);
        RenderWeatherSteps(state, canConfig: true);
    }

    private void RemoveWeatherStep(WeatherPageState state, int index)
    {
        if (index < 0 || index >= _weatherDraftSteps.Count)
        {
            return;
        }

        _weatherDraftSteps.RemoveAt(index);
        RenderWeatherSteps(state, canConfig: true);
    }
}
