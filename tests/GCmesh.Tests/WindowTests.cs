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
    static bool initialized;

    static GtkContext Start() {
        if (!initialized) {
            X11.Init();
            Assert.NotEqual(0, Gtk.gtk_init_check(0, 0));
            LinuxClipboard.Initialize();
            initialized = true;
        }
        var context = new GtkContext();
        SynchronizationContext.SetSynchronizationContext(context);
        return context;
    }

    static bool Pump(Func<bool> until, int milliseconds = 8000) {
        var deadline = Environment.TickCount64 + milliseconds;
        while (Environment.TickCount64 < deadline) {
            while (gtk_events_pending() != 0) gtk_main_iteration_do(0);
            if (until()) return true;
            Thread.Sleep(10);
        }
        return until();
    }

    static T Field<T>(MainWindow window, string name) => (T)typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
    static string Text(MainWindow window, string label) => Gtk.Text(gtk_label_get_text(Field<nint>(window, label)));

    [Fact]
    public void PreviewShowsDemoDataOnEveryPageInLightAndDark() {
        var context = Start();
        foreach (string theme in new[] { "light", "dark" })
            foreach (WorkspacePage page in Enum.GetValues<WorkspacePage>()) {
                var window = new MainWindow(context, true, page, theme);
                Pump(() => false, 50);
                var model = Field<WindowsAppModel>(window, "model");
                Assert.Equal(theme == "dark", Field<WorkspaceStyle>(window, "style").Dark);
                Assert.Equal("connected", model.ConnectionPhase);
                Assert.False(model.CanRequestConnection);
                Assert.Equal("Mac · Connected", Text(window, "sidebarState"));
                Assert.Equal("MacBook Pro", Text(window, "peerTitle"));
                window.Close();
                Pump(() => false, 50);
            }
        SynchronizationContext.SetSynchronizationContext(null);
    }

    [Fact]
    public async Task PlainStartShowsThisComputerAndConnectsBehindTheLicence() {
        TestEnvironment.DesktopSession();
        using var peer = TestEnvironment.TrySeconds > 0 ? null : new PeerProcess();
        if (peer is not null) await (await TestEnvironment.PairedModel(peer, Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "gcmesh"))).ShutdownAsync();
        await Task.Run(() => {
            var context = Start();
            var window = new MainWindow(context, false, WorkspacePage.Overview, null);
            var model = Field<WindowsAppModel>(window, "model");
            // The licence model's first local read closes the gate; the test opens it after that.
            Assert.True(Pump(() => model.Account.License.State.DeviceKey.Length != 0));
            TestEnvironment.OpenLicence(model);
            if (peer is null) Pump(() => false, TestEnvironment.TrySeconds * 1000);
            else {
                Assert.Equal(model.Displays[0].Name, Text(window, "localDisplaySummary").Split(' ')[0]);
                Assert.True(Pump(() => Text(window, "peerTitle") == "Mac"));
                typeof(MainWindow).GetMethod("ConnectWorkspace", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window, null);
                Assert.True(Pump(() => model.Busy));
                peer.Send("connect " + model.PublicID);
                Assert.True(Pump(() => Text(window, "sidebarState") == "Mac · Connected"));
                Assert.True(Pump(() => Text(window, "sidebarDetail").StartsWith("RTT ")));
            }
            window.Close();
            Assert.True(Pump(() => !model.Busy));
            SynchronizationContext.SetSynchronizationContext(null);
        });
    }
}
