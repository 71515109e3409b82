using System.Text.Json;

namespace CrossInput.Core;

/// <summary>
/// Session frames: the first byte is the kind, 1 for a JSON control message and 2 for a clipboard
/// frame. Control messages are JSON objects with a "type".
/// </summary>
internal static class SessionWire {
    internal const byte Control = 1, Clipboard = 2;
    internal const uint InputCapability = 1, ClipboardCapability = 2;

    internal static byte[] Encode(object message) {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(message);
        byte[] frame = new byte[json.Length + 1];
        frame[0] = Control;
        json.CopyTo(frame, 1);
        return frame;
    }

    /// <summary>
    /// Null for anything that is not a control message holding a JSON object with a string type.
    /// </summary>
    internal static JsonDocument? Decode(byte[] frame, int size) {
        if (size < 2 || frame[0] != Control) return null;
        try {
            var document = JsonDocument.Parse(frame.AsMemory(1, size - 1));
            if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String) return document;
            document.Dispose();
        } catch (JsonException) { }
        return null;
    }
}

/// <summary>
/// A display as the hello message lists it.
/// </summary>
internal sealed record WireScreen(string device_id, string display_id, string name, uint width, uint height, uint scale_milli);
