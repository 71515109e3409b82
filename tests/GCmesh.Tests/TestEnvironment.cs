using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Every test runs with its own XDG folders under one temporary root, and an inline
/// SynchronizationContext stands in for the GTK loop.
/// </summary>
internal static class TestEnvironment {
    internal static string Root { get; } = Directory.CreateTempSubdirectory("gcmesh-tests-").FullName;

    [ModuleInitializer]
    internal static void Initialize() {
        foreach (var (name, folder) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data"), ("XDG_RUNTIME_DIR", "run") }) {
            string path = Path.Combine(Root, folder);
            Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Environment.SetEnvironmentVariable(name, path);
        }
        Environment.SetEnvironmentVariable("QUAMELIA_ACCOUNT_ORIGIN", "http://127.0.0.1:1/");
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
