using System.Runtime.InteropServices;
using System.Text.Json;
using CrossInput.Platform;

internal sealed record VaultPeer(string device_id, bool active) {
    public bool IsActive => active;
}

/// <summary>
/// This computer's identity and trusted peers, kept by the native core and stored in the user's key
/// store under "identity-v1". Load and Save stay referenced here while the native vault lives.
/// </summary>
internal sealed class WindowsVault : IDisposable {
    readonly LinuxIdentityStore store;
    readonly PairingNative.Load load;
    readonly PairingNative.Save save;
    internal nint Handle { get; }
    internal string DeviceId { get; }

    internal WindowsVault(string role = "receiver", LinuxIdentityStore? store = null) {
        this.store = store ?? new LinuxIdentityStore();
        load = Load;
        save = Save;
        // The native core calls back through load and save, so both are held in fields before the
        // vault opens. A zero handle means the vault could not open.
        Handle = PairingNative.ci_vault_open(role, 0, load, save);
        if (Handle == 0) throw new IOException("Device identity unavailable");
        byte[] id = new byte[64];
        PairingNative.ci_vault_device_id(Handle, id, (nuint)id.Length);
        DeviceId = System.Text.Encoding.ASCII.GetString(id);
    }

    /// <summary>
    /// Returns 0 when nothing is stored, and -1 when the data exceeds capacity or the store fails.
    /// Otherwise it returns the number of bytes copied.
    /// </summary>
    nint Load(nint context, nint output, nuint capacity) {
        try {
            byte[]? data = store.Load();
            if (data is null) return 0;
            if ((nuint)data.Length > capacity) return -1;
            Marshal.Copy(data, 0, output, data.Length);
            return data.Length;
        } catch (Exception error) when (error is IOException or DllNotFoundException) {
            return -1;
        }
    }

    /// <summary>
    /// A zero expected pointer means no prior contents; otherwise it points at a 32-byte digest
    /// handed to CompareExchange. False reports the write as not done.
    /// </summary>
    bool Save(nint context, nint expected, nint bytes, nuint size) {
        byte[]? digest = null;
        if (expected != 0) { digest = new byte[32]; Marshal.Copy(expected, digest, 0, 32); }
        byte[] data = new byte[(int)size];
        Marshal.Copy(bytes, data, 0, data.Length);
        try {
            store.CompareExchange(digest, data);
            return true;
        } catch (Exception error) when (error is IOException or ArgumentException) {
            return false;
        }
    }

    internal VaultPeer[] Peers() {
        byte[] json = new byte[65536];
        nint size = PairingNative.ci_vault_peers(Handle, json, (nuint)json.Length);
        // A zero or negative size gives no peers. The output is read into a 64 KiB buffer.
        return size <= 0 ? [] : JsonSerializer.Deserialize<VaultPeer[]>(json.AsSpan(0, (int)size)) ?? [];
    }

    internal bool Revoke(string peer) => PairingNative.ci_vault_revoke(Handle, peer);

    public void Dispose() {
        PairingNative.ci_vault_free(Handle);
        // The delegates stay reachable until after the free, so no callback can reach a collected
        // delegate.
        GC.KeepAlive(load);
        GC.KeepAlive(save);
    }
}
