/*
 * Converts a yaw value to a compass angle in degrees within [0, 360), treating values beyond one
 * full turn in radians as degrees.
 */
using System;

namespace Alvefen.Overlay.Utils
{
    public static class MapYaw
    {
        public static double YawToDegrees(double yaw)
        {
            if (double.IsNaN(yaw) || double.IsInfinity(yaw)) return 0.0;
            // Any magnitude above 2π is taken as degrees and turned into radians first, so 90 and
            // 1.5708 both come out as 90; NaN or infinity returns 0.
            double deg = Math.Abs(yaw) > 2.0 * Math.PI ? yaw * Math.PI / 180.0 : yaw;
            return NormalizeDegrees(deg * 180.0 / Math.PI);
        }

        public static double NormalizeDegrees(double degrees)
        {
            double r = degrees % 360.0;
            return r < 0.0 ? r + 360.0 : r;
        }
    }
}
