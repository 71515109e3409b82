using System.Runtime.InteropServices;

/// <summary>
/// Sessions and clipboard frames of the native core. Booleans cross as one byte (I1).
/// </summary>
internal static class Native {
    private const string Library = "crossinput_core";

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ci_server_port(nint server);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_server_accept(nint server, int timeoutMs);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_server_free(nint server);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_stored_client_new(nint vault, [MarshalAs(UnmanagedType.LPUTF8Str)] string address,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string peer);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ci_connection_send(nint connection, byte[] data, nuint size);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_connection_receive(nint connection, [Out] byte[] output, nuint capacity, int timeoutMs);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_connection_free(nint connection);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_clipboard_new(nint connection, byte version, [MarshalAs(UnmanagedType.I1)] bool enabled);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_clipboard_peer(nint state, uint caps);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ci_clipboard_status(nint state);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_clipboard_ready(nint state);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_clipboard_receive(nint state, byte[] frame, nuint size);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_clipboard_observe(nint state, byte[] text, nuint size);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_clipboard_local_changed(nint state);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern long ci_clipboard_text(nint state, [Out] byte[] output, nuint capacity);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_clipboard_applied(nint state);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern long ci_clipboard_next(nint state, ulong session, ulong sequence, [Out] byte[] output, nuint capacity);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_clipboard_free(nint state);
}

internal static class DiscoveryNative {
    private const string Library = "crossinput_core";

    /// <summary>
    /// Purpose 1 is presence, 2 input and 4 pairing. The advertisement repeats until freed.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_discovery_new([MarshalAs(UnmanagedType.LPUTF8Str)] string deviceId, byte purpose, ushort port,
        [MarshalAs(UnmanagedType.I1)] bool ipv6);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_discovery_free(nint advertisement);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_discovery_browser_new([MarshalAs(UnmanagedType.LPUTF8Str)] string ownId);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_discovery_browser_list(nint browser, [Out] byte[] output, nuint capacity);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_discovery_browser_free(nint browser);
}
