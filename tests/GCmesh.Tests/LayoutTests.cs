using Xunit;

public class LayoutTests {
    [Fact]
    public async Task EditRefusedAcceptedAndEnded() {
        TestEnvironment.DesktopSession();
        using var peer = new PeerProcess();
        var model = await TestEnvironment.PairedModel(peer);
        // Editing is refused while there is no session.
        Assert.False(model.Commands.RequestEdit());
        TestEnvironment.OpenLicence(model);
        model.Start();
        peer.Send("connect " + model.PublicID);
        peer.Expect("hello");
        Assert.True(TestEnvironment.WaitFor(() => model.Session?.Desk is not null));

        Assert.True(model.Commands.RequestEdit());
        peer.Expect("edit granted");
        Assert.True(TestEnvironment.WaitFor(() => model.Commands.DraftReady));
        var desk = model.Session!.Desk!;
        // Moved copies the desk and moves only this computer's placement to x, y.
        SharedDesk Moved(int x, int y) => desk with { config = desk.config with { placements = [.. desk.config.placements.Select(item =>
            item.display.device_id == model.PublicID ? item with { x = x, y = y } : item)] } };

        // A draft 500 to the right leaves no shared edge, and one at -100 overlaps. Each refusal
        // keeps the draft open for another try.
        foreach (var (x, reason) in new[] { (500, "Ekrany obu komputerów muszą mieć wspólną krawędź."), (-100, "Ekrany nie mogą na siebie nachodzić.") }) {
            Assert.True(model.Commands.Submit(Moved(x, 0)));
            Assert.True(TestEnvironment.WaitFor(() => !model.Commands.Pending));
            Assert.Equal(reason, model.Commands.Result);
            Assert.True(model.Commands.DraftReady);
        }
        Assert.True(model.Commands.Submit(Moved(0, 200)));
        Assert.Equal("submit accepted", peer.Expect("submit accepted"));
        // An accepted layout raises the revision by exactly one and closes the draft.
        Assert.True(TestEnvironment.WaitFor(() => model.Session?.Desk?.revision == desk.revision + 1));
        Assert.Equal("Układ ekranów zapisany.", model.Commands.Result);
        Assert.False(model.Commands.DraftReady);
        Assert.Contains(model.Session!.Desk!.config.placements, item => item.display.device_id == model.PublicID && item.y == 200);
        model.Commands.EndEdit();
        peer.Expect("end_edit");
        await model.ShutdownAsync();
    }
}
