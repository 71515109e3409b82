/*
 * Declares the Cdecl entry points into the crossinput_core native library: a vault opened with
 * load and save callbacks, device id and peer list queries, peer revocation, a stored server, and
 * pairing with a prompt callback. Strings cross as UTF-8 and bools as single bytes. The callback
 * delegates are also declared Cdecl to match.
 */
using CrossInput.Platform;
using System.Runtime.InteropServices;

internal static class PairingNative {
    private const string Library = "crossinput_core";

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_vault_open([MarshalAs(UnmanagedType.LPUTF8Str)] string role,
        nint context, Load load, Save save);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_vault_device_id(nint vault, byte[] output, nuint capacity);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_vault_peers(nint vault, byte[] output, nuint capacity);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_vault_revoke(nint vault, [MarshalAs(UnmanagedType.LPUTF8Str)] string peer);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_vault_free(nint vault);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_stored_server_new(nint vault,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string bind,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string peer);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_pair(nint vault, [MarshalAs(UnmanagedType.LPUTF8Str)] string address,
        [MarshalAs(UnmanagedType.I1)] bool server, nint context, Prompt prompt, byte[] output, nuint capacity);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint Load(nint context, nint output, nuint capacity);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal delegate bool Prompt(nint context, byte kind, nint value, nint output, nuint capacity);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal delegate bool Save(nint context, nint expected, nint bytes, nuint size);
}
