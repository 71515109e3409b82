namespace CrossInput.Mesh.Native;

/// <summary>
/// A listening server that accepts only the given stored peer, authenticated by the vault.
/// </summary>
internal sealed class MeshServer : IDisposable {
    readonly nint handle;
    MeshServer(nint handle) => this.handle = handle;
    internal int Port => global::Native.ci_server_port(handle);

    internal static MeshServer Listen(nint vault, string bind, string peer) {
        nint handle = PairingNative.ci_stored_server_new(vault, bind, peer);
        return handle == 0 ? throw new IOException("Receiver could not listen") : new MeshServer(handle);
    }

    internal MeshConnection? Accept(int timeoutMs) {
        nint connection = global::Native.ci_server_accept(handle, timeoutMs);
        return connection == 0 ? null : new MeshConnection(connection);
    }

    public void Dispose() => global::Native.ci_server_free(handle);
}

/// <summary>
/// One authenticated connection. Sends may come from any thread; receives from one.
/// </summary>
internal sealed class MeshConnection(nint handle) : IDisposable {
    internal nint Handle => handle;
    internal bool Send(byte[] frame) => global::Native.ci_connection_send(handle, frame, (nuint)frame.Length) == 0;
    /// <summary>
    /// The frame size, 0 when nothing arrived in time, -1 once closed.
    /// </summary>
    internal int Receive(byte[] buffer, int timeoutMs) => (int)global::Native.ci_connection_receive(handle, buffer, (nuint)buffer.Length, timeoutMs);
    public void Dispose() => global::Native.ci_connection_free(handle);
}
