using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

/// <summary>Timing of a received game sample: source age, round trip and arrival time.</summary>
public readonly record struct MiniMapSampleTiming(double? SourceAgeMs, double RoundTripMs, double ReceivedAt)
{
    /// <summary>Qpc seconds from <see cref="System.Diagnostics.Stopwatch.GetTimestamp"/>.</summary>
    public static double Clock()
    {
        return System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency;
    }
}
