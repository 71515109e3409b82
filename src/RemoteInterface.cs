/*
 * Reads build metadata for display and runs a clipboard sharing session over a native connection.
 * BuildInformation prefers a small build-info.json beside the executable and falls back to the
 * entry assembly's version data. ClipboardSession keeps native clipboard state and a local
 * clipboard wrapper in step. Receive feeds incoming control frames, while Pump, called repeatedly,
 * reports local changes, applies remote text and sends pending frames.
 */
using System.Reflection;
using CrossInput.Platform;

internal sealed record BuildInformation(string Version, string Build, string BuildDateUtc)
{
    public static BuildInformation Current { get; } = Load(AppContext.BaseDirectory);
    public string Label => Version + " (build " + Build + ")";
    internal static BuildInformation Load(string directory)
    {
        try {
            string path = Path.Combine(directory, "build-info.json");
            // Files over 4096 bytes are skipped. A missing file makes Length throw
            // FileNotFoundException, an IOException caught below, which leads to the assembly
            // fallback.
            if (new FileInfo(path).Length <= 4096) {
                BuildInformation? value = System.Text.Json.JsonSerializer.Deserialize<BuildInformation>(File.ReadAllText(path), new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // The file's data is used only when version and build are non-blank and the date
                // parses; otherwise the fallback below applies.
                if (value != null && !string.IsNullOrWhiteSpace(value.Version) && !string.IsNullOrWhiteSpace(value.Build) && DateTimeOffset.TryParse(value.BuildDateUtc, out _)) return value;
            }
        } catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { }
        var assembly = System.Reflection.Assembly.GetEntryAssembly();
        return new(assembly?.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? L10n.T("Nieznana"), assembly?.GetName().Version?.ToString() ?? L10n.T("Nieznany"), L10n.T("Brak metadanych kompilacji"));
    }
}

unsafe sealed class ClipboardSession : IDisposable
{
    readonly nint state;
    readonly LinuxClipboard clipboard;
    readonly Func<bool> allowed;
    long lastPoll;
    readonly byte[] output = new byte[16384];
    readonly byte[] text = new byte[1048576];
    public ClipboardSession(nint connection, bool enabled, Func<bool> allowed) {
        this.allowed = allowed; state = Native.ci_clipboard_new(connection, 1, enabled);
        if (state == 0) throw new InvalidOperationException("Authenticated clipboard unavailable");
        clipboard = new LinuxClipboard(allowed);
    }
    public void Peer(uint caps) => Native.ci_clipboard_peer(state, caps);
    public string Status => Native.ci_clipboard_status(state) switch {
        0 => Text("Schowek wyłączony na tym komputerze", "Clipboard disabled on this computer"),
        1 => Text("Oczekiwanie na dane urządzenia", "Waiting for peer clipboard information"),
        2 => Text("Drugie urządzenie nie obsługuje schowka", "Peer does not support clipboard sharing"),
        3 => Text("Oczekiwanie na zgodę drugiego urządzenia", "Waiting for peer clipboard approval"),
        4 => Text("Włącz synchronizację na drugim urządzeniu", "Enable clipboard sharing on the peer"),
        _ => Text("Gotowy do synchronizacji tekstu", "Ready to sync text") };
    private static string Text(string polish, string english) => L10n.Language == "pl" ? polish : english;
    public void Receive(byte[] frame, int size) { if (!allowed() || !Native.ci_clipboard_receive(state, frame, (nuint)size)) throw new InvalidOperationException("Clipboard control rejected"); }
    public void Pump(nint connection, ulong session, ref ulong sequence) {
        clipboard.SetEnabled(allowed() && Native.ci_clipboard_ready(state));
        if (!allowed()) return;
        // Clipboard text is exchanged at most once per 50 ms of TickCount64, while the queued
        // frames below are sent on every call.
        if (Environment.TickCount64 - lastPoll >= 50) {
            lastPoll = Environment.TickCount64;
            // The else binds to the inner test, so a change without text, or text the native state
            // declines to observe, is reported as a bare local change. Empty text passes a
            // one-byte array with length zero.
            if (clipboard.TakeChange() is { } change) if (change.Text is { } changedText) { byte[] bytes = System.Text.Encoding.UTF8.GetBytes(changedText); if (!Native.ci_clipboard_observe(state, bytes.Length == 0 ? [0] : bytes, (nuint)bytes.Length)) Native.ci_clipboard_local_changed(state); }
                else Native.ci_clipboard_local_changed(state);
            long textSize = Native.ci_clipboard_text(state, text, (nuint)text.Length);
            // Native text is copied into the 1 MiB buffer, and a negative size means there is
            // nothing to apply. Applied is reported only when the local clipboard accepted the
            // text.
            if (textSize >= 0 && clipboard.Apply(System.Text.Encoding.UTF8.GetString(text, 0, (int)textSize))) Native.ci_clipboard_applied(state);
        }
        // Sends up to four frames per call, each numbered sequence + 1, and sequence advances only
        // after a frame is encoded. Example: with sequence 10 and two pending frames, frames 11
        // and 12 are sent, then size 0 ends the loop.
        for (int sent = 0; sent < 4; sent++) { long size = Native.ci_clipboard_next(state, session, sequence + 1, output, (nuint)output.Length); if (size < 0) throw new InvalidOperationException("Clipboard encode failed"); if (size == 0) break; sequence++;
            if (!allowed() || Native.ci_connection_send(connection, output, (nuint)size) != 0) throw new InvalidOperationException("Clipboard transport failed"); } }
    public void Dispose() { clipboard.Dispose(); Native.ci_clipboard_free(state); }
}
