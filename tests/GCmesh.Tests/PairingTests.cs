using CrossInput.Discovery;
using CrossInput.Platform;
using Xunit;

public class PairingTests {
    static WindowsAppModel Model(string settings) => new(new InlineContext(), false, Path.Combine(settings, "settings.json"), "http://127.0.0.1:1/");

    [Fact]
    public async Task PairBothWaysSelectRestartAndRemoveTrust() {
        string folder = TestEnvironment.Folder();
        using var peer = new PeerProcess();
        var model = Model(folder);
        Assert.True(model.Ready);
        // The public ID is 64 uppercase hex characters, and the restart below must give back the
        // same value.
        Assert.Matches("^[0-9A-F]{64}$", model.PublicID);

        // This computer discoverable, the peer pairs with it.
        model.BeginPair(null, false);
        // The test waits until something listens on 49056, so the peer's pair request cannot
        // arrive before the listener exists.
        Assert.True(TestEnvironment.WaitFor(() => model.Pairing.Stage == "waiting" && System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(point => point.Port == 49056)));
        peer.Send("pair 127.0.0.1:49056");
        // The third word of the peer's "code" line is the code, and both sides must show the same
        // one.
        string code = peer.Expect("code ").Split(' ')[2];
        Assert.True(TestEnvironment.WaitFor(() => model.Pairing.Stage == "compare"));
        Assert.Equal(code, model.Pairing.Code);
        Assert.Equal(peer.Id, model.Pairing.PublicPeer);
        // Both sides have to approve before the peer prints paired.
        peer.Send("yes");
        model.Approve(true);
        Assert.Equal("paired " + model.PublicID, peer.Expect("pair"));
        Assert.True(TestEnvironment.WaitFor(() => !model.PairingBusy && model.Message.Length != 0));
        Assert.Contains(model.Peers, item => item.device_id == peer.Id && item.IsActive);

        // The peer discoverable, this computer pairs with it from the nearby list.
        peer.Send("discoverable");
        peer.Expect("discoverable");
        // RefreshAsync is not awaited. Each poll starts a refresh and then reads whatever Nearby
        // holds at that moment.
        Assert.True(TestEnvironment.WaitFor(() => { model.RefreshAsync(); return model.Nearby.Any(device => device.device_id == peer.Id && device.purpose == "pairing"); }));
        model.BeginPair(peer.Id, true);
        peer.Expect("code ");
        Assert.True(TestEnvironment.WaitFor(() => model.Pairing.Stage == "compare"));
        peer.Send("yes");
        model.Approve(true);
        peer.Expect("paired");
        Assert.True(TestEnvironment.WaitFor(() => !model.PairingBusy && model.Message.Length != 0));
        Assert.Contains(peer.Id, model.Settings.windows_peers);

        await model.SelectPeerAsync(peer.Id);
        Assert.True(model.HasPairedSelection);
        string id = model.PublicID;
        await model.ShutdownAsync();

        // The identity and the selected peer both come back from the same settings folder.
        var restarted = Model(folder);
        Assert.Equal(id, restarted.PublicID);
        Assert.Equal(peer.Id, restarted.Settings.selected_peer);
        await restarted.RevokeAsync(peer.Id);
        // A revoked peer stays listed as inactive. Selecting it again does not allow a connection
        // request.
        Assert.Contains(restarted.Peers, item => item.device_id == peer.Id && !item.IsActive);
        Assert.False(restarted.HasPairedSelection);
        await restarted.SelectPeerAsync(peer.Id);
        Assert.False(restarted.CanRequestConnection);
        await restarted.ShutdownAsync();
    }

    [Fact]
    public async Task DeclineAndCancelStoreNothing() {
        using var peer = new PeerProcess();
        var model = Model(TestEnvironment.Folder());
        int before = model.Peers.Length;
        model.BeginPair(null, false);
        Assert.True(TestEnvironment.WaitFor(() => System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(point => point.Port == 49056)));
        peer.Send("pair 127.0.0.1:49056");
        peer.Expect("code ");
        Assert.True(TestEnvironment.WaitFor(() => model.Pairing.Stage == "compare"));
        peer.Send("yes");
        // Declining after the peer's yes fails the pairing on both sides and stores no peer.
        model.Approve(false);
        Assert.Equal("pair failed", peer.Expect("pair"));
        Assert.True(TestEnvironment.WaitFor(() => !model.PairingBusy && model.Message == "Pairing was not completed. Nothing was stored."));

        model.BeginPair(null, false);
        Assert.True(model.PairingBusy);
        // Cancelling while the listener waits ends pairing without storing anything.
        model.CancelPair();
        Assert.True(TestEnvironment.WaitFor(() => !model.PairingBusy && model.Message.Length != 0));
        Assert.Equal(before, model.Peers.Length);
        await model.ShutdownAsync();
    }

    [Fact]
    public void VaultKeepsOneIdentityRefusesAConcurrentChangeAndRevokes() {
        // A fresh store name keeps this test's identity apart from other runs.
        var store = new LinuxIdentityStore("vault-rules-" + Guid.NewGuid().ToString("N"));
        using var first = new WindowsVault("receiver", store);
        // Two vaults opened on one store share a single device ID.
        using var second = new WindowsVault("receiver", store);
        Assert.Equal(first.DeviceId, second.DeviceId);
        Assert.Empty(first.Peers());

        string peer = new('B', 64);
        // A peer line is appended to the stored text. CompareExchange writes it only if the store
        // still hashes, by SHA-256, to what was just read.
        var text = System.Text.Encoding.ASCII.GetString(store.Load()!) + $"peer {peer} {new string('C', 64)} 1\n";
        store.CompareExchange(System.Security.Cryptography.SHA256.HashData(store.Load()!), System.Text.Encoding.ASCII.GetBytes(text));
        using var third = new WindowsVault("receiver", store);
        using var fourth = new WindowsVault("receiver", store);
        Assert.Equal([new VaultPeer(peer, true)], third.Peers());
        Assert.True(third.Revoke(peer));
        // fourth was opened before third's revoke changed the store, so its revoke is refused.
        Assert.False(fourth.Revoke(peer));
        Assert.Equal([new VaultPeer(peer, false)], new WindowsVault("receiver", store).Peers());
        // Revoking a peer that was never stored returns false.
        Assert.False(third.Revoke(new string('D', 64)));
    }

    [Fact]
    public void NearbyListsEachDeviceAndPurposeUntilItStopsAnnouncing() {
        string own = new('E', 64), other = new('F', 64);
        using var browser = new NearbyBrowser(own);
        nint presence = DiscoveryNative.ci_discovery_new(other, 1, 0, false);
        nint pairing = DiscoveryNative.ci_discovery_new(other, 4, 40001, false);
        // This computer announces too, and the browser must leave its own ID out of the list.
        nint self = DiscoveryNative.ci_discovery_new(own, 2, 40002, false);
        NearbyDevice[] heard = [];
        // Other tests' computers may still be heard; only these two announcements count.
        Assert.True(TestEnvironment.WaitFor(() => (heard = browser.List().Where(device => device.device_id is var id && (id == own || id == other)).ToArray()).Length == 2));
        Assert.DoesNotContain(heard, device => device.device_id == own);
        var window = Assert.Single(heard, device => device.purpose == "pairing");
        Assert.Equal(["127.0.0.1:40001"], window.addresses);
        Assert.True(window.comparison_compatible && window.input_compatible);
        Assert.Empty(Assert.Single(heard, device => device.purpose == "presence").addresses);
        // Once the pairing announcement stops, only the presence entry remains. The 8 s wait gives
        // the stopped entry time to drop.
        DiscoveryNative.ci_discovery_free(pairing);
        Assert.True(TestEnvironment.WaitFor(() => browser.List().Count(device => device.device_id == other) == 1, 8000));
        DiscoveryNative.ci_discovery_free(presence);
        DiscoveryNative.ci_discovery_free(self);
    }
}
