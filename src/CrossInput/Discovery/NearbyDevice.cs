using System.Text.Json;

namespace CrossInput.Discovery;

/// <summary>
/// One announcement heard on the local network, as the native browser lists it: purpose is
/// "presence", "input" or "pairing".
/// </summary>
internal sealed record NearbyDevice(string device_id, string role, string purpose, string[] addresses, bool ipv6,
    bool comparison_compatible, bool input_compatible);

/// <summary>
/// Listens for announcements and lists those heard in the last few seconds, without this computer.
/// </summary>
internal sealed class NearbyBrowser : IDisposable {
    readonly nint handle;
    readonly byte[] buffer = new byte[262144];

    internal NearbyBrowser(string ownId) {
        handle = DiscoveryNative.ci_discovery_browser_new(ownId);
        if (handle == 0) throw new IOException("Discovery unavailable");
    }

    internal NearbyDevice[] List() {
        lock (buffer) {
            nint size = DiscoveryNative.ci_discovery_browser_list(handle, buffer, (nuint)buffer.Length);
            return size <= 0 ? [] : JsonSerializer.Deserialize<NearbyDevice[]>(buffer.AsSpan(0, (int)size)) ?? [];
        }
    }

    public void Dispose() => DiscoveryNative.ci_discovery_browser_free(handle);
}
