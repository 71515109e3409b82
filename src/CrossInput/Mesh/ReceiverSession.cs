using System.Diagnostics;
using System.Text.Json;
using CrossInput.Core;
using CrossInput.Mesh.Native;
using CrossInput.Platform;

namespace CrossInput.Mesh.Transport;

/// <summary>
/// Listens for the selected peer, advertises the receiver and runs one connection at a time until
/// the run gate's ticket is no longer valid.
/// </summary>
internal static class ReceiverLoop {
    internal static void Run(WindowsAppModel model, WindowsVault vault, string peer, ulong ticket) {
        using var server = MeshServer.Listen(vault.Handle, "auto:49057", peer);
        // Purpose 2 is input. A zero advertisement does not stop the receiver; only non-zero
        // handles are freed.
        nint advertisement = DiscoveryNative.ci_discovery_new(vault.DeviceId, 2, (ushort)server.Port, false);
        try {
            model.Publish(null, ticket, L10n.Format("Oczekiwanie na połączenie (port {0})", server.Port));
            // While idle, the ticket is rechecked every 250 ms between accept attempts.
            while (model.Gate.Valid(ticket)) {
                using var connection = server.Accept(250);
                if (connection is null) continue;
                // The next Accept happens only after this session has run and been disposed. The
                // connection is disposed after the session, so its teardown messages can still be
                // sent.
                using var session = new ReceiverSession(model, connection, ticket, vault.DeviceId, peer);
                session.Run();
                // Skipped after the ticket ends, so the closing message does not overwrite a later
                // status.
                if (model.Gate.Valid(ticket)) model.Publish(null, ticket, L10n.T("Połączenie zakończone. Oczekiwanie na ponowne połączenie."));
            }
        } finally {
            if (advertisement != 0) DiscoveryNative.ci_discovery_free(advertisement);
        }
    }
}

/// <summary>
/// One connection with the peer: the peer drives this computer through enter, move, button, key,
/// wheel and leave, and when bidirectional this computer drives the peer between its capture and
/// return messages.
/// </summary>
internal sealed class ReceiverSession : IDisposable {
    readonly WindowsAppModel model;
    readonly MeshConnection connection;
    readonly ulong ticket;
    readonly string deviceId, peer;
    readonly byte[] buffer = new byte[262144];
    /// <summary>
    /// Each connection gets its own random clipboard session number.
    /// </summary>
    readonly ulong clipboardSession = (ulong)Random.Shared.NextInt64();
    readonly HashSet<int> buttons = [];
    readonly HashSet<ushort> keys = [];
    readonly X11InputInjector injector = new();
    ClipboardSession? clipboard;
    bool clipboardEnabled;
    uint peerCaps;
    ulong sequence;
    X11InputCapture? capture;
    RemotePointer? pointer;
    /// <summary>
    /// This is volatile because the capture thread reads it. The values are "authenticated",
    /// "active" and "sending".
    /// </summary>
    volatile string state = "authenticated";
    SharedDesk? desk;
    SessionScreen[] peerScreens = [];
    double? rtt;
    double eventsPerSecond;
    ulong received, injected, sent, counted;
    int lastX, lastY;
    (int X, int Y)? local;
    string lastError = "";
    volatile bool emergency;

    internal ReceiverSession(WindowsAppModel model, MeshConnection connection, ulong ticket, string deviceId, string peer) {
        this.model = model; this.connection = connection; this.ticket = ticket; this.deviceId = deviceId; this.peer = peer;
    }

    /// <summary>
    /// Both the licence and an input-capable desktop session are required.
    /// </summary>
    bool InputAllowed => model.Account.License.Access.Allows(Capability.Input) && LinuxDesktopSession.AllowsInput;
    bool ClipboardAllowed => model.Account.License.Access.Allows(Capability.Clipboard) && LinuxDesktopSession.AllowsInput;

    internal bool Send(object message) {
        // Only frames the native side accepted are counted. Interlocked is used because the
        // capture thread also sends.
        if (!connection.Send(SessionWire.Encode(message))) return false;
        Interlocked.Increment(ref sent);
        return true;
    }

    SessionScreen[] LocalScreens => [.. model.Displays.Select(display => new SessionScreen(deviceId, display.Id, display.Name, (uint)display.LogicalWidth, (uint)display.LogicalHeight, display.ScaleMilli))];

    internal void Run() {
        // Dispose detaches this with null.
        model.Commands.Attach(Send);
        // The clipboard exists before hello goes out, so the peer's hello can pass its
        // capabilities to it.
        OpenClipboard();
        Send(new {
            type = "hello", device_id = deviceId, caps = SessionWire.InputCapability | SessionWire.ClipboardCapability,
            screens = LocalScreens.Select(screen => new WireScreen(screen.DeviceId, screen.DisplayId, screen.Name, screen.Width, screen.Height, screen.ScaleMilli))
        });
        if (model.SourceOptions.Bidirectional) {
            // A failed capture leaves it null and the session one-way, with the reason shown as
            // lastError.
            try { capture = new X11InputCapture(Publish, () => state == "sending", () => InputAllowed, Emergency, () => state == "authenticated" && InputAllowed); }
            catch (InvalidOperationException error) { lastError = error.Message; }
        }
        long lastPing = 0, lastCount = Environment.TickCount64, lastPublish = 0;
        string published = "";
        while (model.Gate.Valid(ticket) && !emergency) {
            // The 20 ms timeout bounds each pass, so pings, the clipboard pump and status updates
            // keep running while the peer is quiet.
            int size = connection.Receive(buffer, 20);
            if (size < 0) break;
            if (size > 0) {
                received++;
                // Clipboard frames are dropped while the clipboard is not allowed.
                if (buffer[0] == SessionWire.Clipboard) { if (ClipboardAllowed) clipboard?.Receive(buffer, size); }
                else if (SessionWire.Decode(buffer, size) is { } message) using (message) Handle(message.RootElement);
            }
            // Toggling the setting rebuilds the clipboard state and reapplies the peer's
            // capabilities.
            if (clipboardEnabled != model.Settings.clipboard_enabled) OpenClipboard();
            clipboard?.Pump(connection.Handle, clipboardSession, ref sequence);
            long now = Environment.TickCount64;
            // The peer echoes this Stopwatch timestamp in "pong", and the round trip is measured
            // from it.
            if (now - lastPing >= 1000) { lastPing = now; Send(new { type = "ping", t = Stopwatch.GetTimestamp() }); }
            // For example, 150 events injected over 1000 ms give 150 per second.
            if (now - lastCount >= 1000) { eventsPerSecond = (injected - counted) * 1000.0 / (now - lastCount); counted = injected; lastCount = now; }
            // The window hears of a change at once, and of timings once a second.
            string key = $"{state}|{desk?.revision}|{peerScreens.Length}|{clipboard?.Status}|{lastError}|{pointer?.Display.Id}";
            if (key != published || now - lastPublish >= 1000) {
                published = key;
                lastPublish = now;
                model.Publish(Snapshot(), ticket, L10n.T("Połączono z drugim komputerem"));
            }
        }
        if (emergency) model.EmergencyFromSession(ticket);
    }

    void OpenClipboard() {
        clipboard?.Dispose();
        clipboardEnabled = model.Settings.clipboard_enabled;
        clipboard = new ClipboardSession(connection.Handle, clipboardEnabled, () => ClipboardAllowed);
        // peerCaps stays 0 until the peer's hello.
        if (peerCaps != 0) clipboard.Peer(peerCaps);
    }

    internal ReceiverSnapshot Snapshot() => new(state, model.Displays, pointer?.Display.Id ?? "", lastX, lastY, lastError, desk is not null, desk,
        [.. LocalScreens, .. peerScreens], capture is not null, rtt, eventsPerSecond, peer, received, injected, sent,
        clipboard?.Status ?? "");

    /// <summary>
    /// A missing or non-int32 value reads as 0.
    /// </summary>
    static int Int(JsonElement message, string name) => message.TryGetProperty(name, out var value) && value.TryGetInt32(out int number) ? number : 0;
    /// <summary>
    /// Only a JSON true counts; "down": 1 reads as false.
    /// </summary>
    static bool Bool(JsonElement message, string name) => message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    void Handle(JsonElement message) {
        switch (message.GetProperty("type").GetString()) {
            case "hello":
                peerCaps = (uint)Int(message, "caps");
                clipboard?.Peer(peerCaps);
                if (message.TryGetProperty("screens", out var screens) && screens.ValueKind == JsonValueKind.Array)
                    peerScreens = [.. (screens.Deserialize<WireScreen[]>() ?? []).Where(screen => screen.device_id == peer)
                        .Select(screen => new SessionScreen(screen.device_id, screen.display_id, screen.name, screen.width, screen.height, screen.scale_milli))];
                if (message.TryGetProperty("desk", out var helloDesk) && helloDesk.ValueKind == JsonValueKind.Object) desk = helloDesk.Deserialize<SharedDesk>();
                break;
            case "desk":
                if (message.TryGetProperty("desk", out var next) && next.ValueKind == JsonValueKind.Object) desk = next.Deserialize<SharedDesk>();
                break;
            case "ping":
                // t is echoed as the same JSON element.
                Send(new { type = "pong", t = message.GetProperty("t") });
                break;
            case "pong":
                // The value is a Stopwatch timestamp from this process's own ping.
                if (message.GetProperty("t").TryGetInt64(out long started)) rtt = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                break;
            case "edit":
                model.Commands.Granted(Bool(message, "granted"));
                break;
            case "result":
                model.Commands.Resulted(Bool(message, "accepted"), message.TryGetProperty("reason", out var reason) ? reason.GetString() ?? "" : "");
                break;
            case "capture":
                // This computer starts sending only from the idle state, with input allowed.
                if (capture is not null && state == "authenticated" && InputAllowed) {
                    state = "sending";
                    capture.RefreshCursorVisibility(true, true, false);
                }
                break;
            case "return":
                if (state == "sending") {
                    state = "authenticated";
                    capture?.RefreshCursorVisibility(true, false, false);
                    // The pointer lands where the peer says; missing coordinates give 0.
                    X11InputInjector.MoveAbsolute(Int(message, "x"), Int(message, "y"));
                }
                break;
            default:
                Inject(message);
                break;
        }
    }

    /// <summary>
    /// Input from the peer drives this computer only while the licence and the unlocked session
    /// allow it; otherwise whatever is held is released.
    /// </summary>
    void Inject(JsonElement message) {
        string type = message.GetProperty("type").GetString()!;
        // Other types are ignored.
        if (type is not ("enter" or "move" or "button" or "key" or "wheel" or "leave")) return;
        // These cases release everything held and do not count as injected.
        if (type == "leave" || !InputAllowed || state == "sending") { Leave(); return; }
        injected++;
        switch (type) {
            case "enter":
                string id = message.TryGetProperty("display_id", out var display) ? display.GetString() ?? "" : "";
                // The named display is tried first, then the primary, then the first.
                var target = model.Displays.FirstOrDefault(item => item.Id == id) ?? model.Displays.FirstOrDefault(item => item.Primary) ?? model.Displays[0];
                pointer = new RemotePointer(target);
                (lastX, lastY) = (Math.Clamp(Int(message, "x"), target.X, target.Right), Math.Clamp(Int(message, "y"), target.Y, target.Bottom));
                pointer.MoveAbsolute(lastX, lastY);
                state = "active";
                break;
            case "move":
                // Moves before enter are ignored.
                if (pointer is not { IsEntered: true }) return;
                pointer.MoveRelative(Int(message, "dx"), Int(message, "dy"));
                break;
            case "button":
                int button = Int(message, "button");
                // Buttons outside 0 to 3 are ignored. The wire numbers them from 0.
                if (button is < 0 or > 3) return;
                bool down = Bool(message, "down");
                X11InputInjector.Button(button, down);
                if (down) buttons.Add(button); else buttons.Remove(button);
                break;
            case "key":
                // The usage is cut to 16 bits. Only keys the injector actually pressed are tracked
                // for release.
                ushort usage = (ushort)Int(message, "usage");
                bool pressed = Bool(message, "down");
                if (X11InputInjector.PhysicalKey(usage, pressed)) { if (pressed) keys.Add(usage); else keys.Remove(usage); }
                break;
            case "wheel":
                X11InputInjector.Scroll(Int(message, "vertical"), Int(message, "horizontal"));
                break;
        }
    }

    void Leave() {
        // Everything still held is released, so no key or button stays down after leave.
        foreach (ushort key in keys) X11InputInjector.PhysicalKey(key, false);
        foreach (int button in buttons) X11InputInjector.Button(button, false);
        keys.Clear();
        buttons.Clear();
        X11InputInjector.ResetScroll();
        pointer?.Deactivate();
        // "sending" is left unchanged here.
        if (state == "active") state = "authenticated";
    }

    /// <summary>
    /// Runs on the capture thread. While sending, input goes to the peer; while neither side drives, only
    /// the pointer position is forwarded so the peer can see it reach the shared edge.
    /// </summary>
    bool Publish(CapturedInput input) {
        // Kinds 1, 3, 4 and 5 are forwarded; other kinds are dropped but reported as handled.
        if (state == "sending") return input.Kind switch {
            1 => Send(new { type = "move", dx = input.A, dy = input.B }),
            3 => Send(new { type = "button", button = input.A - 1, down = input.B == 1 }),
            4 => Send(new { type = "wheel", vertical = input.A, horizontal = input.B }),
            5 => Send(new { type = "key", usage = input.A, down = input.C == 1 }),
            _ => true
        };
        if (input.Kind != 1) return true;
        // A motion without movement only reports whether anything is held, at the last position seen.
        if (input.A != 0 || input.B != 0) local = (input.X, input.Y);
        // Motion is sent only while idle and after a position has been seen.
        return state != "authenticated" || local is not { } position || Send(new { type = "motion", x = position.X, y = position.Y, clear = input.Clear });
    }

    /// <summary>
    /// Escape three times or a failed capture: the peer is told, and the session ends and pauses.
    /// </summary>
    void Emergency() {
        // The peer is told before the session stops.
        Send(new { type = "release" });
        state = "authenticated";
        // The receive loop sees this within about 20 ms and hands over to EmergencyFromSession.
        emergency = true;
    }

    public void Dispose() {
        capture?.Dispose();
        if (state == "sending") Send(new { type = "release" });
        Leave();
        model.Commands.Attach(null);
        clipboard?.Dispose();
        injector.Dispose();
    }
}
