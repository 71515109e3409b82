using Xunit;

public class BidirectionalTests {
    static async Task<WindowsAppModel> Connected(PeerProcess peer) {
        TestEnvironment.DesktopSession();
        var model = await TestEnvironment.PairedModel(peer);
        // With these options the session is expected to become bidirectional, and Connected waits
        // for that.
        model.SourceOptions = new WindowsSourceOptions(true);
        TestEnvironment.OpenLicence(model);
        model.Start();
        peer.Send("connect " + model.PublicID);
        peer.Expect("hello");
        Assert.True(TestEnvironment.WaitFor(() => model.Session?.Bidirectional == true));
        return model;
    }

    [Fact]
    public async Task SharedEdgeHandsControlToThePeerAndReturnPlacesThePointer() {
        using var peer = new PeerProcess();
        var model = await Connected(peer);
        // A key before any movement reports no position, so nothing is handed over.
        Pointer.Key(38);
        Assert.Throws<TimeoutException>(() => peer.Expect("capture", 800));
        // The peer driving this computer to its edge is not this computer reaching it.
        Pointer.Warp(400, 300);
        peer.Send("enter 0 500");
        Assert.Throws<TimeoutException>(() => peer.Expect("capture", 800));
        // The peer moves and then leaves, which hands control back here before the local edge is
        // tried.
        peer.Send("move 10 0");
        peer.Send("leave");
        Assert.True(TestEnvironment.WaitFor(() => model.Session?.State == "authenticated"));
        Pointer.Warp(400, 300);
        // Moving 600 left from x 400 crosses the left edge, so the peer is told capture at 0 300.
        Pointer.Move(-600, 0);
        Assert.Equal("capture 0 300", peer.Expect("capture"));
        Assert.True(TestEnvironment.WaitFor(() => model.Session?.State == "sending"));
        Pointer.Move(-30, 10);
        Assert.Equal("move -30 10", peer.Expect("move"));
        Pointer.Key(38);
        // X keycode 38 reaches the peer as key 4.
        Assert.Equal("key 4 true", peer.Expect("key"));
        Pointer.Move(40, 0);
        // The return line carries the point to place the pointer at, and the next wait checks that
        // it was placed there.
        Assert.Equal("return 9 310", peer.Expect("return"));
        Assert.True(TestEnvironment.WaitFor(() => Pointer.Query() is (9, 310, _) && model.Session?.State == "authenticated"));
        await model.ShutdownAsync();
    }

    [Fact]
    public async Task EscapeThreeTimesReleasesAndPauses() {
        using var peer = new PeerProcess();
        var model = await Connected(peer);
        Pointer.Warp(400, 300);
        Pointer.Move(-600, 0);
        peer.Expect("capture");
        Assert.True(TestEnvironment.WaitFor(() => model.Session?.State == "sending"));
        // Keycode 9 is pressed three times. Afterwards the key must not be left down and nothing
        // may keep the pointer or keyboard grabbed.
        Pointer.Key(9);
        Pointer.Key(9);
        Pointer.Key(9);
        peer.Expect("release");
        peer.Expect("closed");
        Assert.True(TestEnvironment.WaitFor(() => model.Settings.paused && !model.Busy));
        Assert.False(Pointer.KeyDown(9));
        Assert.True(Pointer.Free());
        await model.ShutdownAsync();
    }

    [Fact]
    public async Task NothingIsCapturedOnceTheLicenceForbidsInput() {
        using var peer = new PeerProcess();
        var model = await Connected(peer);
        // With access withdrawn, crossing the edge must capture nothing, and the session stays
        // authenticated.
        model.Account.License.Access.Replace(null);
        Pointer.Warp(400, 300);
        Pointer.Move(-600, 0);
        Assert.Throws<TimeoutException>(() => peer.Expect("capture", 1500));
        Assert.Equal("authenticated", model.Session?.State);
        await model.ShutdownAsync();
    }
}
