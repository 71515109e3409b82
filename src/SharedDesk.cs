using CrossInput.Platform;

// Desk records cross the wire as JSON as they are, so their members keep snake_case names.
internal sealed record DeskIdentity(string device_id, string display_id);
internal sealed record DeskPlacement(DeskIdentity display, int x, int y, uint? virtual_width, uint? virtual_height);
internal sealed record DeskConfiguration(int version, DeskPlacement[] placements, string modifier_policy, uint scroll_scale_permille);
internal sealed record SharedDesk(int version, ulong revision, ulong epoch, DeskConfiguration config, bool editing);

internal sealed record SessionScreen(string DeviceId, string DisplayId, string Name, uint Width, uint Height, uint ScaleMilli);

/// <summary>
/// One immutable view of the session. State is "authenticated", "active" (the peer drives this
/// computer) or "sending" (this computer drives the peer).
/// </summary>
internal sealed record ReceiverSnapshot(string State, IReadOnlyList<DisplayInfo> Displays, string DisplayId, int X, int Y,
    string LastError, bool CanEdit, SharedDesk? Desk, IReadOnlyList<SessionScreen> Screens, bool Bidirectional,
    double? RttMs, double EventsPerSecond, string? PeerId, ulong Received, ulong Injected, ulong Sent, string ClipboardStatus);

/// <summary>
/// Bidirectional allows this computer to drive the peer.
/// </summary>
internal sealed record WindowsSourceOptions(bool Bidirectional);

/// <summary>
/// Layout editing against the peer, which keeps the desk and its rules. Result holds a Polish source
/// text for L10n.T.
/// </summary>
internal sealed class DeskCommands {
    readonly object sync = new();
    Func<object, bool>? send;
    bool open;
    internal bool DraftRequested { get; private set; }
    internal bool DraftReady { get; private set; }
    internal bool Pending { get; private set; }
    internal string Result { get; private set; } = "";

    /// <summary>
    /// A null sender ends any edit, as when the session closes.
    /// </summary>
    internal void Attach(Func<object, bool>? sender) {
        lock (sync) { send = sender; open = DraftRequested = DraftReady = Pending = false; }
    }

    internal bool RequestEdit() {
        lock (sync) {
            if (send is null || DraftRequested || DraftReady || Pending) return false;
            Result = "Drugi komputer nie odpowiedział na prośbę o edycję układu.";
            return open = DraftRequested = send(new { type = "edit" });
        }
    }

    internal bool Submit(SharedDesk desk) {
        lock (sync) {
            if (send is null || !DraftReady || Pending) return false;
            Pending = send(new { type = "submit", desk });
            if (!Pending) Result = "Nie można wysłać układu do drugiego komputera.";
            return Pending;
        }
    }

    internal void EndEdit() {
        lock (sync) {
            if (open) send?.Invoke(new { type = "end_edit" });
            open = DraftRequested = DraftReady = false;
        }
    }

    internal void Granted(bool granted) {
        lock (sync) {
            if (!DraftRequested) return;
            DraftRequested = false;
            DraftReady = granted;
            Result = granted ? "" : "Drugi komputer nie zezwolił na edycję układu.";
        }
    }

    /// <summary>
    /// An accepted layout closes the draft; a refused one keeps it open with the peer's reason.
    /// </summary>
    internal void Resulted(bool accepted, string reason) {
        lock (sync) {
            if (!Pending) return;
            Pending = false;
            if (accepted) DraftReady = false;
            Result = accepted ? "Układ ekranów zapisany." : reason switch {
                "no_shared_edge" => "Ekrany obu komputerów muszą mieć wspólną krawędź.",
                "overlap" => "Ekrany nie mogą na siebie nachodzić.",
                _ => "Drugi komputer odrzucił układ ekranów."
            };
        }
    }
}
