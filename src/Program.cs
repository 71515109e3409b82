using System;
using System.Threading;

internal sealed class GtkContext : SynchronizationContext
{
    public override void Post(SendOrPostCallback callback, object? state)
    {
        var handle = System.Runtime.InteropServices.GCHandle.Alloc((callback, state));
        // A zero source id means Invoke will never run, so the handle is freed here.
        if (Gtk.g_idle_add(Dispatch, System.Runtime.InteropServices.GCHandle.ToIntPtr(handle)) == 0)
        {
            handle.Free();
        }
    }

    private static int Invoke(nint pointer)
    {
        var handle = System.Runtime.InteropServices.GCHandle.FromIntPtr(pointer);
        var (callback, state) = ((SendOrPostCallback, object?))handle.Target!;
        handle.Free();

        try
        {
            callback(state);
        }
        catch (Exception error)
        {
            System.Console.Error.WriteLine("GCMesh UI operation failed (" + error.GetType().Name + ")");
        }
        // Returning 0 removes the idle source, so each post runs once.
        return 0;
    }

    /// <summary>
    /// Static, so the delegate handed to native code stays alive.
    /// </summary>
    private static readonly Gtk.Source Dispatch = new(Invoke);
}
