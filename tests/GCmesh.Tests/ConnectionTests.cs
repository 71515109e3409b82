using System.Runtime.InteropServices;
using CrossInput.Platform;
using Xunit;

public class ConnectionTests {
    [DllImport("libX11.so.6")] static extern nint XOpenDisplay(nint name);
    [DllImport("libX11.so.6")] static extern int XForceScreenSaver(nint display, int mode);
    [DllImport("libX11.so.6")] static extern int XCloseDisplay(nint display);

    /// <summary>
    /// Mode 1 activates the X screen saver and 0 resets it. LinuxDesktopSession treats an active
    /// screen saver as a locked session.
    /// </summary>
    static void ScreenSaver(bool on) {
        nint display = XOpenDisplay(0);
        XForceScreenSaver(display, on ? 1 : 0);
        XCloseDisplay(display);
    }

    static async Task<WindowsAppModel> Connected(PeerProcess peer, string? settings = null) {
        TestEnvironment.DesktopSession();
        var model = await TestEnvironment.PairedModel(peer, settings);
        TestEnvironment.OpenLicence(model);
        // The message names each start condition, so a timeout shows which one was missing.
        Assert.True(TestEnvironment.WaitFor(() => model.CanStart, 3000), $"paired {model.HasPairedSelection}, gate {model.Gate.Available}, unlocked {LinuxDesktopSession.AllowsInput}");
        model.Start();
        peer.Send("connect " + model.PublicID);
        peer.Expect("connected");
        peer.Expect("hello");
        Assert.True(TestEnvironment.WaitFor(() => model.ConnectionPhase == "connected"));
        return model;
    }

    [Fact]
    public async Task PeerDrivesThisComputerThenPauseHoldsAfterRestart() {
        using var peer = new PeerProcess();
        string settings = TestEnvironment.Folder();
        // An older injector disposed after the session built its own leaves the session's in use.
        var older = new X11InputInjector();
        var model = await Connected(peer, settings);
        older.Dispose();
        Assert.True(TestEnvironment.WaitFor(() => model.Session?.Screens.Any(screen => screen.Name == "MacBook Pro") == true));
        Assert.NotNull(model.Session!.Desk);
        Assert.False(model.Settings.paused);

        var display = model.Displays[0];
        peer.Send("enter 100 200");
        Assert.True(TestEnvironment.WaitFor(() => Pointer.Query() is (100, 200, _)));
        Assert.True(TestEnvironment.WaitFor(() => model.Session?.State == "active"));
        peer.Send("move 50 -20");
        Assert.True(TestEnvironment.WaitFor(() => Pointer.Query() is (150, 180, _)));
        // A move far out of range is clamped into the display: x lands at display.X + 1 and y at
        // its bottom.
        peer.Send("move -5000 99999");
        Assert.True(TestEnvironment.WaitFor(() => Pointer.Query() is var (x, y, _) && x == display.X + 1 && y == display.Bottom));
        peer.Send("button 0 1");
        // 0x100 is the X mask for button 1, which the peer's button 0 maps to.
        Assert.True(TestEnvironment.WaitFor(() => (Pointer.Query().Buttons & 0x100) != 0));
        peer.Send("key 4 1");
        // The peer's key 4 arrives as X keycode 38.
        Assert.True(TestEnvironment.WaitFor(() => Pointer.KeyDown(38)));
        peer.Send("leave");
        // Leaving releases whatever the peer still held down.
        Assert.True(TestEnvironment.WaitFor(() => (Pointer.Query().Buttons & 0x100) == 0 && !Pointer.KeyDown(38)));
        Assert.True(TestEnvironment.WaitFor(() => model.Session?.State == "authenticated"));
        // The RTT may arrive only after leave, so it is accepted now or waited for.
        Assert.True(model.Session!.RttMs is not null || TestEnvironment.WaitFor(() => model.Session?.RttMs is not null));

        await model.PauseAsync(true);
        peer.Expect("closed");
        Assert.False(model.Busy);
        Assert.True(model.Settings.paused);
        await model.ShutdownAsync();
        // The account origin here reaches nothing. That is enough, because only the pause setting
        // read from the file is checked.
        var restarted = new WindowsAppModel(new InlineContext(), false, Path.Combine(settings, "settings.json"), "http://127.0.0.1:1/");
        Assert.True(restarted.Settings.paused);
        await restarted.ShutdownAsync();
    }

    [Fact]
    public async Task EmergencyReleasesHeldInputAndPauses() {
        using var peer = new PeerProcess();
        var model = await Connected(peer);
        peer.Send("enter 300 300");
        peer.Send("button 0 1");
        Assert.True(TestEnvironment.WaitFor(() => (Pointer.Query().Buttons & 0x100) != 0));
        await model.EmergencyAsync();
        // The button is already up when EmergencyAsync returns, without any wait.
        Assert.Equal(0u, Pointer.Query().Buttons & 0x100);
        Assert.True(model.Settings.paused);
        Assert.False(model.Busy);
        peer.Expect("closed");
        await model.ShutdownAsync();
    }

    [Fact]
    public async Task UnknownComputerIsRefusedAndRemovedTrustCannotConnect() {
        using var peer = new PeerProcess();
        using var stranger = new PeerProcess();
        var model = await Connected(peer);
        // Unpausing and starting again makes this computer accept connections, so the stranger's
        // refusal is a real refusal.
        await model.PauseAsync(false);
        model.Start();
        stranger.Send("connect " + model.PublicID);
        Assert.StartsWith("connect failed", stranger.Expect("connect"));
        Assert.Null(model.Session);
        await model.RevokeAsync(peer.Id);
        Assert.False(model.Busy);
        // With the only peer revoked, there is nothing left to start with.
        Assert.False(model.CanStart);
        await model.ShutdownAsync();
    }

    [Fact]
    public async Task LockedSessionSuspendsAndUnlockResumes() {
        using var peer = new PeerProcess();
        var model = await Connected(peer);
        // finally clears the screen saver even on failure, so later tests do not run in a locked
        // session.
        try {
            ScreenSaver(true);
            Assert.True(TestEnvironment.WaitFor(() => !LinuxDesktopSession.AllowsInput));
            await model.RefreshAsync();
            peer.Expect("closed");
            Assert.True(TestEnvironment.WaitFor(() => !model.Busy));
            Assert.False(model.CanStart);
        } finally {
            ScreenSaver(false);
        }
        Assert.True(TestEnvironment.WaitFor(() => LinuxDesktopSession.AllowsInput));
        await model.RefreshAsync();
        // After unlock, refresh starts again and waits for the peer to connect.
        Assert.True(model.Busy);
        peer.Send("connect " + model.PublicID);
        peer.Expect("connected");
        Assert.True(TestEnvironment.WaitFor(() => model.ConnectionPhase == "connected"));
        await model.ShutdownAsync();

        // A second Dispose, as with a using block plus an explicit one, returns.
        var session = new LinuxDesktopSession();
        session.Dispose();
        // The second Dispose runs on another task with a 3 s limit, so a hang fails the test
        // instead of blocking it.
        Assert.True(Task.Run(session.Dispose).Wait(3000));
    }

    [Fact]
    public async Task ClosedLicenceGateKeepsTheConnectionOff() {
        TestEnvironment.DesktopSession();
        using var peer = new PeerProcess();
        var model = await TestEnvironment.PairedModel(peer);
        // Without OpenLicence a connection can be requested but not started, and Start does
        // nothing.
        Assert.True(model.CanRequestConnection);
        Assert.False(model.CanStart);
        model.Start();
        Assert.False(model.Busy);
        await model.ShutdownAsync();
    }
}
