/*
 * Turns a stream of timestamped positions into a map trail of 2D polylines and keeps the last two
 * samples for heading and bearing queries. Each AddSample call decides whether the point is a tiny
 * refresh, a break that starts a new segment, a regular node, or a move too short to record.
 * Segments and the Current/Previous samples are shared state across calls. Distances are
 * coordinate units divided by 100.
 */
using System;
using System.Collections.Generic;

namespace Alvefen.Overlay.Utils
{
    public readonly record struct TrailSample(double X, double Y, double Z, double AtS);

    public sealed class TrailConfig
    {
        public bool Enabled { get; init; } = true;

        public double BreakAfterS { get; init; } = 900.0;

        public double BreakAfterM { get; init; } = 200.0;

        public double MinNodeM { get; init; } = 5.0;
    }

    /// <summary>
    /// Reports the path AddSample took: a refresh only, a new segment, and whether Segments
    /// changed.
    /// </summary>
    public readonly record struct SampleOutcome(bool RefreshedOnly, bool BrokeSegment, bool TrailChanged);

    public sealed class PositionTracker
    {
        public const double HeadingMinDistanceM = 20.0;

        public const double HeadingMaxAgeS = 600.0;

        public const double RefreshEpsilonM = 0.01;

        /// <summary>
        /// Each inner list is one unbroken polyline; only the last one is extended.
        /// </summary>
        public List<List<(double X, double Y)>> Segments { get; } = new List<List<(double, double)>>();

        private readonly TrailConfig _config;

        public TrailSample? Current { get; private set; }

        public TrailSample? Previous { get; private set; }

        public PositionTracker(TrailConfig? config = null)
        {
            _config = config ?? new TrailConfig();
        }

        public SampleOutcome AddSample(double x, double y, double z, double nowS)
        {
            TrailSample trailSample = new TrailSample(x, y, z, nowS);
            SampleOutcome result = default(SampleOutcome);
            if (Current.HasValue)
            {
                TrailSample value = Current.Value;
                double num = DistanceM(value.X, value.Y, x, y);
                // Under 0.01 m only Current is replaced; Previous is kept, so Heading still
                // reflects the last real move.
                if (num < 0.01)
                {
                    Current = trailSample;
                    return result with
                    {
                        RefreshedOnly = true
                    };
                }

                // A gap over 900 s or a jump over 200 m (20000 units) starts a fresh segment
                // beginning at this point.
                if (nowS - value.AtS > _config.BreakAfterS || num > _config.BreakAfterM)
                {
                    StartNewSegment();
                    AppendNode(x, y);
                    result = result with
                    {
                        BrokeSegment = true,
                        TrailChanged = true
                    };
                }
                else if (num >= _config.MinNodeM)
                {
                    AppendNode(x, y);
                    result = result with
                    {
                        TrailChanged = true
                    };
                }
            }
            else
            {
                StartNewSegment();
                AppendNode(x, y);
                result = result with
                {
                    BrokeSegment = true,
                    TrailChanged = true
                };
            }

            // Previous only advances on samples that were not refreshes.
            Previous = Current;
            Current = trailSample;
            return result;
        }

        private void StartNewSegment()
        {
            // Removes a trailing empty segment, such as the one ClearTrail leaves, before adding
            // the new one.
            if (Segments.Count > 0 && Segments[Segments.Count - 1].Count == 0)
            {
                Segments.RemoveAt(Segments.Count - 1);
            }

            Segments.Add(new List<(double, double)>());
        }

        private void AppendNode(double x, double y)
        {
            if (Segments.Count == 0)
            {
                Segments.Add(new List<(double, double)>());
            }

            Segments[Segments.Count - 1].Add((x, y));
        }

        /// <summary>
        /// Current and Previous are kept, so the next sample is still compared with the old
        /// position.
        /// </summary>
        public void ClearTrail()
        {
            Segments.Clear();
            Segments.Add(new List<(double, double)>());
        }

        public double? Heading(double nowS)
        {
            TrailSample value;
            TrailSample value2;
            if (!Current.HasValue || !Previous.HasValue)
            {
                return null;
            }

            value = Current.Value;
            value2 = Previous.Value;
            // These literals match HeadingMaxAgeS and HeadingMinDistanceM: a stale sample or a
            // move under 20 m gives no heading.
            if (nowS - value.AtS > 600.0)
            {
                return null;
            }

            if (DistanceM(value2.X, value2.Y, value.X, value.Y) < 20.0)
            {
                return null;
            }

            return BearingDeg(value2.X, value2.Y, value.X, value.Y);
        }

        public (double Bearing, double Distance)? BearingTo(double x, double y)
        {
            if (!Current.HasValue)
            {
                return null;
            }

            TrailSample value = Current.Value;
            return (BearingDeg(value.X, value.Y, x, y), DistanceM(value.X, value.Y, x, y));
        }

        public static double DistanceM(double x1, double y1, double x2, double y2)
        {
            // (0,0) to (300,400) is 500 units, which gives 5 m.
            return Math.Sqrt(Math.Pow(x2 - x1, 2.0) + Math.Pow(y2 - y1, 2.0)) / 100.0;
        }

        public static double BearingDeg(double x1, double y1, double x2, double y2)
        {
            // With the x difference negated, a target at +y gives 90, at -x gives 0, and at +x
            // gives 180; the double modulo keeps the result in [0, 360).
            double num = -(x2 - x1);
            return ((Math.Atan2(y2 - y1, num) * 180.0 / Math.PI % 360.0) + 360.0) % 360.0;
        }
    }
}
