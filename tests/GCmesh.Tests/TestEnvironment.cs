using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Every test runs with its own XDG folders under one temporary root, and an inline
/// SynchronizationContext stands in for the GTK loop.
/// </summary>
internal static class TestEnvironment {
    internal static string Root { get; } = Directory.CreateTempSubdirectory("gcmesh-tests-").FullName;

    /// <summary>
    /// Set, it keeps the window tests' window open that many seconds for a try by hand, in the XDG
    /// folders the try sets.
    /// </summary>
    internal static int TrySeconds { get; } = int.TryParse(Environment.GetEnvironmentVariable("GCMESH_TRY_SECONDS"), out int seconds) ? seconds : 0;

    [ModuleInitializer]
    internal static void Initialize() {
        // As in Program.Main, Xlib learns of threads before any display opens, and GTK's display
        // then stays open: while it does, libXext never frees its shared record of displays, which
        // threads opening and closing their own displays would otherwise race on.
        CrossInput.Platform.X11.Init();
        Gtk.gtk_init_check(0, 0);
        if (TrySeconds > 0) return;
        foreach (var (name, folder) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data"), ("XDG_RUNTIME_DIR", "run") }) {
            string path = Path.Combine(Root, folder);
            Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Set(name, path);
        }
        Set("QUAMELIA_ACCOUNT_ORIGIN", "http://127.0.0.1:1/");
    }

    static CrossInput.Platform.LinuxDesktopSession? session;

    /// <summary>
    /// The desktop session poll that the program starts in Main, started once for the tests.
    /// </summary>
    internal static void DesktopSession() {
        session ??= new CrossInput.Platform.LinuxDesktopSession();
        WaitFor(() => CrossInput.Platform.LinuxDesktopSession.AllowsInput);
    }

    /// <summary>
    /// A model paired with the peer through both approvals, with the peer selected.
    /// </summary>
    internal static async Task<WindowsAppModel> PairedModel(PeerProcess peer, string? settings = null) {
        var model = new WindowsAppModel(new InlineContext(), false, Path.Combine(settings ?? Folder(), "settings.json"), "http://127.0.0.1:1/");
        model.BeginPair(null, false);
        WaitFor(() => System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(point => point.Port == 49056));
        peer.Send("pair 127.0.0.1:49056");
        peer.Expect("code ");
        WaitFor(() => model.Pairing.Stage == "compare");
        peer.Send("yes");
        model.Approve(true);
        peer.Expect("paired");
        // The inline context finishes the pairing on another thread: its message is the last step.
        WaitFor(() => !model.PairingBusy && model.Message.Length != 0);
        await model.SelectPeerAsync(peer.Id);
        return model;
    }

    /// <summary>
    /// Opens the licence gate for the tests' own runs; nothing in the program can.
    /// </summary>
    internal static void OpenLicence(WindowsAppModel model) {
        WaitFor(() => model.Account.License.State.DeviceKey.Length != 0);
        model.Account.License.Access.Replace(new DesktopLicenseState("active", (ulong)DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(), true, true, ""));
    }

    [System.Runtime.InteropServices.DllImport("libc")] static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// The native libraries read the process environment, which the managed one does not change.
    /// </summary>
    internal static void Set(string name, string value) {
        Environment.SetEnvironmentVariable(name, value);
        setenv(name, value, 1);
    }

    internal static string Folder() => Directory.CreateTempSubdirectory("case-").FullName;

    internal static bool WaitFor(Func<bool> condition, int milliseconds = 5000) {
        var deadline = Environment.TickCount64 + milliseconds;
        while (!condition()) {
            if (Environment.TickCount64 > deadline) return false;
            Thread.Sleep(20);
        }
        return true;
    }
}

/// <summary>
/// Runs posted work at once on the posting thread.
/// </summary>
internal sealed class InlineContext : SynchronizationContext {
    public override void Post(SendOrPostCallback callback, object? state) { lock (this) callback(state); }
}
