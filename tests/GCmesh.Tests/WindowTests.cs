using System.Reflection;
using System.Runtime.InteropServices;
using CrossInput.Platform;
using Xunit;

/// <summary>
/// The window as the program builds it, on the test display, with the GTK loop pumped here.
/// </summary>
public class WindowTests {
    [DllImport("libgtk-3.so.0")] static extern int gtk_events_pending();
    [DllImport("libgtk-3.so.0")] static extern int gtk_main_iteration_do(int blocking);
    [DllImport("libgtk-3.so.0")] static extern nint gtk_label_get_text(nint label);
    /// <summary>
    /// The tests run one at a time, so this flag needs no locking.
    /// </summary>
    static bool initialized;
    /// <summary>
    /// A closed window's GLib tick is removed only on its next call, so every window stays reachable
    /// for the run, as the program's one window does.
    /// </summary>
    static readonly List<MainWindow> windows = [];

    static GtkContext Start() {
        if (!initialized) {
            // Zero means GTK could not open the test display.
            Assert.NotEqual(0, Gtk.gtk_init_check(0, 0));
            LinuxClipboard.Initialize();
            initialized = true;
        }
        var context = new GtkContext();
        // The context is set on the calling thread only. Tests on pool threads clear it at the end
        // because those threads are reused.
        SynchronizationContext.SetSynchronizationContext(context);
        return context;
    }

    /// <summary>
    /// Pending GTK events are drained without blocking before each check. Pump(() =&gt; false, n)
    /// simply runs the loop for n ms.
    /// </summary>
    static bool Pump(Func<bool> until, int milliseconds = 8000) {
        var deadline = Environment.TickCount64 + milliseconds;
        while (Environment.TickCount64 < deadline) {
            while (gtk_events_pending() != 0) gtk_main_iteration_do(0);
            if (until()) return true;
            Thread.Sleep(10);
        }
        return until();
    }

    /// <summary>
    /// Private fields are read by name, so renaming one breaks these tests only at run time.
    /// </summary>
    static T Field<T>(MainWindow window, string name) => (T)typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
    static string Text(MainWindow window, string label) => Gtk.Text(gtk_label_get_text(Field<nint>(window, label)));

    /// <summary>
    /// A plain start's window with the licence gate opened by the test.
    /// </summary>
    static (MainWindow Window, WindowsAppModel Model) Plain(WorkspacePage page) {
        var window = new MainWindow(Start(), false, page, null);
        windows.Add(window);
        var model = Field<WindowsAppModel>(window, "model");
        // The licence model's first local read closes the gate; the test opens it after that.
        Assert.True(Pump(() => model.Account.License.State.DeviceKey.Length != 0));
        TestEnvironment.OpenLicence(model);
        return (window, model);
    }

    [Fact]
    public void PreviewShowsDemoDataOnEveryPageInLightAndDark() {
        var context = Start();
        foreach (string theme in new[] { "light", "dark" })
            foreach (WorkspacePage page in Enum.GetValues<WorkspacePage>()) {
                var window = new MainWindow(context, true, page, theme);
                windows.Add(window);
                // A short pump lets the window build before its labels are read.
                Pump(() => false, 50);
                var model = Field<WindowsAppModel>(window, "model");
                Assert.Equal(theme == "dark", Field<WorkspaceStyle>(window, "style").Dark);
                Assert.Equal("connected", model.ConnectionPhase);
                Assert.False(model.CanRequestConnection);
                Assert.Equal("Mac · Connected", Text(window, "sidebarState"));
                Assert.Equal("MacBook Pro", Text(window, "peerTitle"));
                window.Close();
                // The closed window's destroy is processed before the next one opens.
                Pump(() => false, 50);
            }
        SynchronizationContext.SetSynchronizationContext(null);
    }

    [Fact]
    public void NearbyStatusFollowsPurposeAndVersions() {
        L10n.Configure("en");
        var status = typeof(MainWindow).GetMethod("NearbyStatus", BindingFlags.NonPublic | BindingFlags.Static)!;
        string Of(string purpose, bool comparison, bool input) =>
            (string)status.Invoke(null, [new CrossInput.Discovery.NearbyDevice(new string('A', 64), "controller", purpose, [], false, comparison, input)])!;
        // Pairing depends on the comparison flag, input depends on the input flag, and presence
        // ignores both.
        Assert.Equal("Pairing window open", Of("pairing", true, false));
        Assert.Equal("Incompatible pairing version", Of("pairing", false, true));
        Assert.Equal("Open pairing on the other computer", Of("presence", true, true));
        Assert.Equal("Receiver available", Of("input", false, true));
        Assert.Equal("Compatible version required", Of("input", true, false));
    }

    [Fact]
    public async Task PlainStartShowsThisComputerAndConnectsBehindTheLicence() {
        TestEnvironment.DesktopSession();
        using var peer = TestEnvironment.TrySeconds > 0 ? null : new PeerProcess();
        if (peer is not null) {
            // A resumed connection (not paused) with "Connect automatically on launch" set.
            var paired = await TestEnvironment.PairedModel(peer, Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "gcmesh"));
            paired.Settings.paused = false;
            await paired.SavePreferencesAsync(true);
            // This model shuts down first, so only the window's model runs.
            await paired.ShutdownAsync();
        }
        await Task.Run(() => {
            var (window, model) = Plain(WorkspacePage.Overview);
            if (peer is null) Pump(() => false, TestEnvironment.TrySeconds * 1000);
            else {
                Assert.Equal(model.Displays[0].Name, Text(window, "localDisplaySummary").Split(' ')[0]);
                Assert.True(Pump(() => Text(window, "peerTitle") == "Mac"));
                // The saved auto-connect setting makes the model busy without a Start call.
                Assert.True(Pump(() => model.Busy));
                peer.Send("connect " + model.PublicID);
                Assert.True(Pump(() => Text(window, "sidebarState") == "Mac · Connected"));
                Assert.True(Pump(() => Text(window, "sidebarDetail").StartsWith("RTT ")));
            }
            window.Close();
            // Closing the window must end the connection work.
            Assert.True(Pump(() => !model.Busy));
            SynchronizationContext.SetSynchronizationContext(null);
        });
    }

    /// <summary>
    /// Sets or reads the clipboard through xclip, pumping GTK meanwhile, since the program itself may
    /// own the selection.
    /// </summary>
    static string Clipboard(string? text = null) {
        var start = new System.Diagnostics.ProcessStartInfo("xclip", text is null ? "-selection clipboard -o" : "-selection clipboard -i") {
            RedirectStandardInput = text is not null, RedirectStandardOutput = text is null, UseShellExecute = false };
        using var process = System.Diagnostics.Process.Start(start)!;
        if (text is not null) { process.StandardInput.Write(text); process.StandardInput.Close(); }
        // Output is read while xclip runs so a full pipe cannot stall it.
        var output = text is null ? process.StandardOutput.ReadToEndAsync() : Task.FromResult(text);
        Pump(() => process.HasExited && output.IsCompleted, 5000);
        return output.Result;
    }

    [Fact]
    public async Task ClipboardTextCrossesBothWaysUntilSyncIsTurnedOff() {
        TestEnvironment.DesktopSession();
        using var peer = new PeerProcess();
        await (await TestEnvironment.PairedModel(peer, Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "gcmesh"))).ShutdownAsync();
        await Task.Run(() => {
            var (window, model) = Plain(WorkspacePage.Input);
            model.Start();
            Assert.True(Pump(() => model.Busy));
            peer.Send("connect " + model.PublicID);
            Assert.True(Pump(() => Text(window, "clipboardStatus") == "Ready to sync text"));
            // The first tick after sync is ready takes what the clipboard holds as its baseline.
            Pump(() => false, 300);
            Clipboard("from this computer");
            string? line = null;
            Assert.True(Pump(() => (line = Peek(peer, "clipboard ")) is not null));
            Assert.Equal("clipboard from this computer", line);
            // 200,000 characters must cross in one line.
            string large = string.Concat(Enumerable.Repeat("0123456789", 20000));
            Clipboard(large);
            Assert.True(Pump(() => (line = Peek(peer, "clipboard ")) is not null));
            Assert.Equal("clipboard " + large, line);
            // One character past 1 MiB is never sent. The pause below gives it time to show up if
            // it were.
            Clipboard(new string('x', 1024 * 1024 + 1));
            Pump(() => false, 1500);
            Assert.Null(Peek(peer, "clipboard "));

            peer.Send("copy from the peer");
            Assert.True(Pump(() => Clipboard() == "from the peer"));

            // The result is not awaited. The label change below shows that the save took effect.
            model.SavePreferencesAsync(model.Settings.auto_connect, false);
            Assert.True(Pump(() => Text(window, "clipboardStatus") == "Clipboard disabled on this computer"));
            Clipboard("not shared");
            // The peer hears of it through the next state frame.
            Pump(() => false, 500);
            peer.Send("copy not taken");
            // While sync is off, the peer's copy is refused.
            Assert.Equal("copy refused 4", peer.Expect("copy refused"));
            Pump(() => false, 1000);
            Assert.Null(Peek(peer, "clipboard "));
            // The refused copy leaves the local clipboard unchanged.
            Assert.Equal("not shared", Clipboard());

            // Turned back on during the same connection, sync learns the peer's state again.
            model.SavePreferencesAsync(model.Settings.auto_connect, true);
            Assert.True(Pump(() => Text(window, "clipboardStatus") == "Ready to sync text"));
            Pump(() => false, 300);
            Clipboard("shared again");
            Assert.True(Pump(() => (line = Peek(peer, "clipboard ")) is not null));
            Assert.Equal("clipboard shared again", line);
            peer.Send("copy back from the peer");
            Assert.True(Pump(() => Clipboard() == "back from the peer"));
            window.Close();
            Assert.True(Pump(() => !model.Busy));
            SynchronizationContext.SetSynchronizationContext(null);
        });
    }

    static string? Peek(PeerProcess peer, string prefix) {
        // A 10 ms wait that returns null on timeout, so Pump can keep polling.
        try { return peer.Expect(prefix, 10); } catch (TimeoutException) { return null; }
    }
}
