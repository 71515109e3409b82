/*
 * Gathers Linux imports for GLib cancellables, secret load and save, boot time, session unlock
 * state, user id and advisory file locking, plus an interface that stores an account token as
 * bytes.
 */
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace CrossInput.Platform;

public interface IAccountTokenStore {
    byte[] Load();
    void Save(byte[] data);
    void Clear();
}

internal static class LinuxSystem {
    const string Native = "gcmesh_linux";

    /// <summary>
    /// g_cancellable_new returns a GObject, so release it through Unref once no call still uses it.
    /// </summary>
    [DllImport("libgio-2.0.so.0", EntryPoint = "g_cancellable_new")] internal static extern NativeCancellation Cancellable();
    [DllImport("libgio-2.0.so.0", EntryPoint = "g_cancellable_cancel")] internal static extern void Cancel(NativeCancellation handle);
    [DllImport("libgobject-2.0.so.0", EntryPoint = "g_object_unref")] internal static extern void Unref(nint handle);
    [DllImport(Native, EntryPoint = "gcm_secret_load")] internal static extern int Load([MarshalAs(UnmanagedType.LPUTF8Str)] string key, [Out] byte[] output, nuint capacity, NativeCancellation cancellation);
    [DllImport(Native, EntryPoint = "gcm_secret_save")] internal static extern int Save([MarshalAs(UnmanagedType.LPUTF8Str)] string key, byte[] data, nuint size, NativeCancellation cancellation);
    [DllImport(Native, EntryPoint = "gcm_boot_ms")] internal static extern ulong BootMilliseconds();
    [DllImport(Native, EntryPoint = "gcm_session_unlocked")] internal static extern int SessionUnlocked([MarshalAs(UnmanagedType.LPUTF8Str)] string session, uint uid);
    [DllImport("libc", EntryPoint = "getuid")] internal static extern uint UserId();
    /// <summary>
    /// SetLastError keeps errno readable after a -1 result. The operation is a flock flag such as 2
    /// for an exclusive lock, or-ed with 4 to avoid blocking.
    /// </summary>
    [DllImport("libc", EntryPoint = "flock", SetLastError = true)] internal static extern int FileLock(SafeFileHandle descriptor, int operation);
}
