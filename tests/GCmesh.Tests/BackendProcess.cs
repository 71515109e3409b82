using System.Diagnostics;

/// <summary>
/// Runs stubs/backend, the account service, on a port of this machine with one account.
/// </summary>
internal sealed class BackendProcess : IDisposable {
    readonly Process process;
    internal const string Email = "ada@example.com", Password = "correct horse";
    internal string Origin { get; }

    /// <summary>
    /// Every test uses the default port, so two backends running at once would collide.
    /// </summary>
    internal BackendProcess(int port = 18787) {
        Origin = $"http://127.0.0.1:{port}/";
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (string argument in new[] { Path.Combine(AppContext.BaseDirectory, "gcmesh-backend.dll"), "--port", port.ToString(), "--account", Email + ":" + Password })
            start.ArgumentList.Add(argument);
        process = Process.Start(start)!;
        using var http = new HttpClient();
        // The service counts as ready once auth/me answers 401: it is up and nobody is signed in.
        // A refused connection surfaces from .Result as an AggregateException and counts as not
        // ready yet.
        TestEnvironment.WaitFor(() => { try { return http.GetAsync(Origin + "auth/me").Result.StatusCode == System.Net.HttpStatusCode.Unauthorized; } catch (AggregateException) { return false; } }, 15000);
    }

    /// <summary>
    /// The test waits for the process to exit after killing it, so the next backend can take the
    /// port.
    /// </summary>
    public void Dispose() { process.Kill(); process.WaitForExit(); process.Dispose(); }
}
