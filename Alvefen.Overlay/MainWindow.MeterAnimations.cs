/*
 * Animates the overlay's visuals: fill meters, a sweeping gloss strip and floating bubbles.
 * UpdateMeter resizes a meter's first inner Grid to a share of the border's width, remembering
 * each meter's last value by its Tag string in _widgetMeterValues, and then eases the width from
 * the old share to the new one. The two Loaded handlers start endless animations on transforms
 * that the markup must already supply: a TranslateTransform for the gloss, and a TransformGroup of
 * a scale and then a translate for each bubble.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Globalization;
using System.Text.Json;
using Microsoft.Win32;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.Voice;
using Alvefen.Contracts;
using Alvefen.Overlay.UpdateCore;

namespace Alvefen.Overlay
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Value is a percentage clamped to 0–100. Changes under .05 are ignored. A border with no
        /// width yet returns before its value is stored. Non-string tags share the "" key.
        /// </summary>
        private void UpdateMeter(Border border, double value)
        {
            var previousValue = _widgetMeterValues.TryGetValue(border.Tag as string ?? "", out var previous) ? previous : 0;
            if (Math.Abs(previousValue - value) < .05) return;
            if (border.ActualWidth <= 0) return;
            border.Tag = border.Tag as string ?? "";
            // The cache is emptied once it holds more than 256 entries, which caps its size.
            if (_widgetMeterValues.Count > 256) _widgetMeterValues.Clear();
            _widgetMeterValues[border.Tag as string ?? ""] = value;
            if (border.Child is not Panel panel || panel.Children.Count == 0) return;
            var liquid = panel.Children[0] as Grid;
            if (liquid == null) return;
            border.Background = LiquidTrack();
            var targetWidth = border.ActualWidth * Math.Clamp(value / 100, 0, 1);
            // The final width is set before animating. Because FillBehavior.Stop hands back this
            // base value when the animation ends, the meter rests at the target. Example: with a
            // width of 200 and a value going from 40 to 75, the fill eases from 80 to 150.
            liquid.Width = targetWidth;
            // Moves under half a pixel skip the animation, since the width is already set.
            if (Math.Abs(targetWidth - border.ActualWidth * Math.Clamp(previousValue / 100, 0, 1)) < .5) return;
            var animation = new DoubleAnimation(border.ActualWidth * Math.Clamp(previousValue / 100, 0, 1), targetWidth, TimeSpan.FromMilliseconds(SkinSideWidth)) { FillBehavior = FillBehavior.Stop, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            liquid.BeginAnimation(FrameworkElement.WidthProperty, animation);
        }

        private void GlossShine_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Border gloss)
                return;
            if (gloss.Parent is not FrameworkElement parent)
                return;
            // The sweep is queued at Loaded priority so that it reads the parent's width after
            // layout. With a parent 300 wide, it runs from -70 to 370, and a minimum end of 140
            // still applies.
            gloss.Dispatcher.BeginInvoke(() =>
            {
                var to = Math.Max(140, parent.ActualWidth + 70);
                ((TranslateTransform)gloss.RenderTransform).BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-70, to, TimeSpan.FromMilliseconds(2200)) { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void BubbleLife_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Ellipse bubble)
                return;
            // The tag is parsed in the invariant culture, so a decimal point works in any locale.
            // Without a string tag the ratio is 0.
            var xRatio = bubble.Tag is string value ? double.Parse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo) : 0;
            // Example: with a ratio of .4, the duration is 3000 + 0 = 3000 ms and the scale is .7
            // + .4/100 = .704.
            var durationMs = 3000 + (int)(xRatio % 11000);
            var scale = .7 + xRatio % 28 / 100;
            if (bubble.Parent is not FrameworkElement parent)
                return;
            Reposition();
            // Repositioning on every resize keeps the bubble centred at the same fraction of the
            // parent's width. It is never placed left of 1.
            parent.SizeChanged += (_, _) => Reposition();
            void Reposition() => bubble.Margin = new Thickness(Math.Max(1, parent.ActualWidth * xRatio - bubble.Width / 2), 0, 0, -1);

            var group = (TransformGroup)bubble.RenderTransform;
            var s = (ScaleTransform)group.Children[0];
            var t = (TranslateTransform)group.Children[1];
            var floatY = new DoubleAnimation(5.0, -9.0, TimeSpan.FromMilliseconds(durationMs)) { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut } };
            var wave = new DoubleAnimation(-2.5 * scale, 3.5 * scale, TimeSpan.FromMilliseconds(durationMs)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
            var fade = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever, Duration = TimeSpan.FromMilliseconds(durationMs) };
            fade.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromPercent(0)));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(.88, KeyTime.FromPercent(.18)));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(.72, KeyTime.FromPercent(.7)));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
            // With AutoReverse, a half-length pulse completes one full cycle in durationMs. The
            // wave uses AutoReverse on a full-length run, so its cycle is twice as long.
            var pulse = new DoubleAnimation(.62, 1.15, TimeSpan.FromMilliseconds(durationMs / 2.0)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
            // The phase comes from wall-clock time plus an offset based on the ratio. This keeps
            // bubbles out of step with each other, for example 1200 ms apart for a ratio of .4
            // over 3000 ms.
            long phaseMs = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + (long)(durationMs * xRatio)) % durationMs;
            global::System.Windows.Media.Animation.AnimationClock Clock(global::System.Windows.Media.Animation.AnimationTimeline animation, double cycleMs)
            {
                var clock = (global::System.Windows.Media.Animation.AnimationClock)animation.CreateClock(true);
                // The clock is created as controllable so that it can seek into its cycle.
                // Math.Max stops a modulo by zero.
                clock.Controller?.Seek(TimeSpan.FromMilliseconds(phaseMs % Math.Max(1, cycleMs)), TimeSeekOrigin.BeginTime);
                return clock;
            }

            t.ApplyAnimationClock(TranslateTransform.YProperty, Clock(floatY, durationMs));
            t.ApplyAnimationClock(TranslateTransform.XProperty, Clock(wave, durationMs * 2));
            // Each call makes its own clock, but both seek to the same point, so ScaleX and ScaleY
            // stay in step.
            s.ApplyAnimationClock(ScaleTransform.ScaleXProperty, Clock(pulse, durationMs));
            s.ApplyAnimationClock(ScaleTransform.ScaleYProperty, Clock(pulse, durationMs));
            bubble.ApplyAnimationClock(UIElement.OpacityProperty, Clock(fade, durationMs));
        }
    }
}
