using System.Text.Json;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services.Live;

/// <summary>Reads one inbound websocket text message as a <see cref="LiveFrameDto"/>.</summary>
public static class LiveFrameCodec
{
    private static readonly HashSet<string> KnownTypes = new(StringComparer.Ordinal)
    {
        LiveProtocol.Snapshot, LiveProtocol.Delta, LiveProtocol.Heartbeat,
        LiveProtocol.Ping, LiveProtocol.Pong, LiveProtocol.Error,
    };

    /// <summary>The frame, or null when the text is no JSON object or names a type the protocol does not know.
    /// Malformed JSON throws <see cref="JsonException"/>.</summary>
    public static LiveFrameDto? Parse(string text)
    {
        using var doc = JsonDocument.Parse(text);
        if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
        var frame = doc.RootElement.Deserialize<LiveFrameDto>(LiveProtocol.Json);
        return frame?.Type is { } type && KnownTypes.Contains(type) ? frame : null;
    }
}
