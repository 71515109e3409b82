/*
 * Stores byte secrets in a system secret store under a string key and tracks whether the desktop
 * session is unlocked. LinuxIdentityStore does bounded, time-limited native reads, and a
 * compare-and-swap write that rereads the stored value and matches its SHA-256 hash before saving.
 * LinuxAuthTokenStore derives a key per origin, hides a sign-out marker on load and sends every
 * save through that swap. LinuxDesktopSession polls unlock state on a timer into static fields
 * that AllowsInput reads.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace CrossInput.Platform;

internal sealed class LinuxIdentityStore : IDisposable
{
    private const int Capacity = 256 * 1024;
    private readonly string key;
    internal LinuxIdentityStore(string key = "identity-v1") => this.key = key;

    internal byte[]? Load()
    {
        var buffer = new byte[Capacity];
        using var handle = LinuxSystem.Cancellable();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        // Using variables dispose in reverse order, so the registration is disposed before the
        // handle. Disposing it waits for a cancel callback that is already running, so a timeout
        // cannot reach a handle that has been released.
        using var registration = timeout.Token.Register(() => LinuxSystem.Cancel(handle));
        try
        {
            var size = LinuxSystem.Load(key, buffer, (nuint)buffer.Length, handle);
            // A negative size is a read failure and zero means nothing is stored. A positive size
            // is copied out so the scratch buffer can be wiped in finally.
            if (size < 0) throw new IOException("Secret Service could not read QuameLia credentials");
            return size == 0 ? null : buffer.AsSpan(0, size).ToArray();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer);
        }
    }

    /// <summary>
    /// expected is the SHA-256 hash of the value the caller last saw, or null if it saw none. The
    /// save happens only while the stored value still matches; otherwise IOException is thrown.
    /// </summary>
    internal void CompareExchange(byte[]? expected, byte[] data)
    {
        if (data.Length is 0 or > Capacity) throw new ArgumentException("Invalid vault size");
        // The static lock serializes swaps across all instances in this process. The lease named
        // after the key is held while the value is reread, compared and written.
        lock (CompareExchangeLock)
        {
            using var _ = new LinuxInstanceLease("vault-" + key);
            var current = Load();
            try
            {
                // Fails when presence differs, stored against expected null, or when the hash
                // differs; FixedTimeEquals also returns false on a length mismatch.
                if (current is null != (expected is null) ||
                    current is not null && expected is not null &&
                    !CryptographicOperations.FixedTimeEquals(expected, SHA256.HashData(current)))
                    throw new IOException("QuameLia credentials changed concurrently");
                using var handle = LinuxSystem.Cancellable();
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                using var registration = timeout.Token.Register(() => LinuxSystem.Cancel(handle));
                if (LinuxSystem.Save(key, data, (nuint)data.Length, handle) == 0)
                    throw new IOException("Secret Service could not save QuameLia credentials");
            }
            finally
            {
                if (current is not null) CryptographicOperations.ZeroMemory(current);
            }
        }
    }

    public void Dispose()
    {
    }

    private static readonly object CompareExchangeLock = new();
}

internal sealed class LinuxAuthTokenStore : IAccountTokenStore, IDisposable
{
    private static readonly byte[] SignedOut = "signed-out"u8.ToArray();
    private readonly LinuxIdentityStore store;

    internal LinuxAuthTokenStore(string origin, string purpose = "auth")
    {
        if (purpose is not ("auth" or "license")) throw new ArgumentException("Invalid vault purpose");
        var bytes = Encoding.UTF8.GetBytes(origin);
        // Keys look like "auth-v1-" followed by the 64 uppercase hex digits of SHA-256 over the
        // UTF-8 origin, so each origin and purpose gets its own entry.
        var domain = Convert.ToHexString(SHA256.HashData(bytes));
        store = new LinuxIdentityStore(purpose + "-v1-" + domain);
    }

    public byte[]? Load()
    {
        var stored = store.Load();
        // Clear stores this marker instead of deleting, so a cleared entry and an absent one both
        // load as null.
        if (stored is not null && stored.AsSpan().SequenceEqual(SignedOut))
        {
            CryptographicOperations.ZeroMemory(stored);
            return null;
        }
        return stored;
    }
    public void Save(byte[] data)
    {
        if (data.Length is 0 or > 64 * 1024) throw new ArgumentException("Invalid token size");
        var current = store.Load();
        try
        {
            // The hash of what was just read is the expected value, so a write by another caller
            // between this Load and the swap makes CompareExchange throw.
            store.CompareExchange(current is null ? null : SHA256.HashData(current), data);
        }
        finally
        {
            if (current is not null) CryptographicOperations.ZeroMemory(current);
        }
    }
    public void Clear() => Save(SignedOut);
    public void Dispose() => store.Dispose();
}

internal sealed class LinuxDesktopSession : IDisposable
{
    private static long lastUnlocked;
    private static int unlocked;
    private readonly Timer timer;
    private int running;

    internal LinuxDesktopSession()
    {
        var session = Environment.GetEnvironmentVariable("XDG_SESSION_ID") ?? "";
        // Polls every 200 ms from the start. The running flag makes an overlapping tick return at
        // once instead of querying concurrently.
        timer = new Timer(_ =>
        {
            if (Interlocked.Exchange(ref running, 1) != 0) return;
            try
            {
                if (LinuxSystem.SessionUnlocked(session, LinuxSystem.UserId()) != 0)
                {
                    Interlocked.Exchange(ref lastUnlocked, (long)LinuxSystem.BootMilliseconds());
                    Volatile.Write(ref unlocked, 1);
                }
                else Volatile.Write(ref unlocked, 0);
            }
            finally
            {
                Volatile.Write(ref running, 0);
            }
        }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(200));
    }

    /// <summary>
    /// True only if the last poll saw the session unlocked and that stamp is under 1200 ms old; a
    /// stamp ahead of the clock wraps to a huge unsigned value and fails. Example: now 5000 and
    /// stamp 4100 give 900, allowed; a stalled timer leaving 3700 gives 1300, refused.
    /// </summary>
    internal static bool AllowsInput =>
        Volatile.Read(ref unlocked) != 0 &&
        unchecked((ulong)((long)LinuxSystem.BootMilliseconds() - Interlocked.Read(ref lastUnlocked))) < 1200;
    public void Dispose()
    {
        using var stopped = new ManualResetEvent(false);
        // Waiting for running callbacks keeps a late tick from setting the flag back after it is
        // cleared. A timer already disposed never signals, so a second Dispose does not wait.
        if (timer.Dispose(stopped)) stopped.WaitOne();
        Volatile.Write(ref unlocked, 0);
    }
}
