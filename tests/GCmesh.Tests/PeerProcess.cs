using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>
/// Runs stubs/peer, the other computer, and reads the lines it prints.
/// </summary>
internal sealed class PeerProcess : IDisposable {
    readonly Process process;
    /// <summary>
    /// The output-reader thread adds lines here and Expect takes them. A line taken is gone even if
    /// it did not match.
    /// </summary>
    readonly BlockingCollection<string> lines = [];
    /// <summary>
    /// Lines already taken are kept only to show them in the timeout message.
    /// </summary>
    readonly List<string> seen = [];
    internal string Id { get; }

    internal PeerProcess(string? vault = null) {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (string argument in new[] { Path.Combine(AppContext.BaseDirectory, "gcmesh-peer.dll"), "--vault", vault ?? Path.Combine(TestEnvironment.Folder(), "peer.vault") })
            start.ArgumentList.Add(argument);
        process = Process.Start(start)!;
        // A null Data marks the end of the peer's output and is not queued.
        process.OutputDataReceived += (_, line) => { if (line.Data is not null) lines.Add(line.Data); };
        process.BeginOutputReadLine();
        // The peer's first line is "ready <id>", and the second word is its ID.
        Id = Expect("ready ").Split(' ')[1];
    }

    /// <summary>
    /// Flushing makes the peer read the command now instead of when the buffer fills.
    /// </summary>
    internal void Send(string line) { process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }

    /// <summary>
    /// The next printed line that starts with prefix; lines before it are skipped.
    /// </summary>
    internal string Expect(string prefix, int milliseconds = 10000) {
        var deadline = Environment.TickCount64 + milliseconds;
        // The remaining time is recomputed on each pass. It is clamped at 0 because TryTake treats
        // -1 as wait forever and throws on other negative values.
        while (lines.TryTake(out var line, (int)Math.Max(0, deadline - Environment.TickCount64))) {
            seen.Add(line);
            if (line.StartsWith(prefix)) return line;
        }
        throw new TimeoutException($"peer never printed '{prefix}'; it printed: {string.Join(" | ", seen.TakeLast(12))}");
    }

    public void Dispose() {
        // quit lets the peer exit on its own. IOException means its input is already closed. A
        // peer still running after 3 s is killed.
        try { Send("quit"); process.WaitForExit(3000); } catch (IOException) { }
        if (!process.HasExited) process.Kill();
        process.Dispose();
    }
}

/// <summary>
/// Reads the X pointer of the test display.
/// </summary>
internal static class Pointer {
    [DllImport("libX11.so.6")] static extern nint XOpenDisplay(nint name);
    [DllImport("libX11.so.6")] static extern int XCloseDisplay(nint display);
    [DllImport("libX11.so.6")] static extern nint XDefaultRootWindow(nint display);
    [DllImport("libX11.so.6")] static extern int XQueryPointer(nint display, nint window, out nint root, out nint child, out int rootX, out int rootY, out int x, out int y, out uint mask);
    [DllImport("libX11.so.6")] static extern int XQueryKeymap(nint display, byte[] keys);

    internal static (int X, int Y, uint Buttons) Query() {
        nint display = XOpenDisplay(0);
        try {
            XQueryPointer(display, XDefaultRootWindow(display), out _, out _, out int x, out int y, out _, out _, out uint mask);
            return (x, y, mask);
        } finally { XCloseDisplay(display); }
    }

    [DllImport("libXtst.so.6")] static extern int XTestFakeRelativeMotionEvent(nint display, int x, int y, nuint delay);
    [DllImport("libXtst.so.6")] static extern int XTestFakeMotionEvent(nint display, int screen, int x, int y, nuint delay);
    [DllImport("libXtst.so.6")] static extern int XTestFakeKeyEvent(nint display, uint keycode, int down, nuint delay);
    [DllImport("libX11.so.6")] static extern int XFlush(nint display);

    /// <summary>
    /// Local input as a user's mouse and keyboard would give it: relative moves, keys by X code.
    /// </summary>
    internal static void Input(Action<nint> fake) {
        nint display = XOpenDisplay(0);
        try { fake(display); XFlush(display); } finally { XCloseDisplay(display); }
        // The 50 ms pause gives the server and the app time to handle the event before the next
        // step.
        Thread.Sleep(50);
    }
    /// <summary>
    /// Screen -1 means the current screen.
    /// </summary>
    internal static void Warp(int x, int y) => Input(display => XTestFakeMotionEvent(display, -1, x, y, 0));
    internal static void Move(int dx, int dy) => Input(display => XTestFakeRelativeMotionEvent(display, dx, dy, 0));
    internal static void Key(uint keycode) => Input(display => { XTestFakeKeyEvent(display, keycode, 1, 0); XTestFakeKeyEvent(display, keycode, 0, 0); });

    [DllImport("libX11.so.6")] static extern int XGrabPointer(nint display, nint window, int ownerEvents, uint mask, int pointerMode, int keyboardMode, nint confine, nint cursor, nuint time);
    [DllImport("libX11.so.6")] static extern int XGrabKeyboard(nint display, nint window, int ownerEvents, int pointerMode, int keyboardMode, nuint time);

    /// <summary>
    /// True when another client could grab pointer and keyboard, so nothing holds them.
    /// </summary>
    internal static bool Free() {
        nint display = XOpenDisplay(0);
        // Both grabs use async mode, and 0 is GrabSuccess. The grabs end when the display is
        // closed.
        try { return XGrabPointer(display, XDefaultRootWindow(display), 0, 0, 1, 1, 0, 0, 0) == 0 && XGrabKeyboard(display, XDefaultRootWindow(display), 0, 1, 1, 0) == 0; }
        finally { XCloseDisplay(display); }
    }

    internal static bool KeyDown(int keycode) {
        nint display = XOpenDisplay(0);
        // XQueryKeymap fills a 32-byte bit vector, with keycode k at bit k % 8 of byte k / 8. For
        // example, 38 is bit 6 of byte 4.
        try { byte[] keys = new byte[32]; XQueryKeymap(display, keys); return (keys[keycode / 8] & (1 << (keycode % 8))) != 0; }
        finally { XCloseDisplay(display); }
    }
}
