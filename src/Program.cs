/*
 * Starts the GCmesh desktop app. It parses options, initialises X11 and GTK, and installs
 * GtkContext so posted continuations run on the GTK main loop. Unless previewing, it takes a
 * single-instance lease, opens a desktop session and the main window, and blocks in gtk_main. It
 * exits with 2 on bad arguments and 1 without a display or lease.
 */
using System;
using System.Threading;
using CrossInput.Platform;

internal sealed class GtkContext : SynchronizationContext
{
    public override void Post(SendOrPostCallback callback, object? state)
    {
        // The pair is held in a GCHandle so native code can carry it as a pointer. If GLib returns
        // source id 0 the handle is freed here; otherwise Invoke frees it.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc((callback, state));
        if (Gtk.g_idle_add(Dispatch, System.Runtime.InteropServices.GCHandle.ToIntPtr(handle)) == 0)
        {
            handle.Free();
        }
    }

    /// <summary>
    /// An exception is reported and swallowed so it never unwinds into native code. Returning 0
    /// removes the idle source, so each post runs once.
    /// </summary>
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
        return 0;
    }

    /// <summary>
    /// A static field keeps the delegate given to GLib from being collected.
    /// </summary>
    private static readonly Gtk.Source Dispatch = new(Invoke);
}

internal class Program
{
    /// <summary>
    /// GCmesh [--preview] [--page Overview|Devices|Displays|Input|Startup|Security|Account]
    /// [--theme dark|light]. Exits 1 without a display or while another instance holds the user
    /// session.
    /// </summary>
    private static int Main(string[] args)
    {
        bool preview = false;
        WorkspacePage page = WorkspacePage.Overview;
        string? theme = null;
        for (int index = 0; index < args.Length; index++)
        {
            string? value = index + 1 < args.Length ? args[index + 1] : null;
            // Unknown options or bad values end with usage and exit 2; for example, --page 42
            // passes TryParse but fails IsDefined.
            if (args[index] == "--preview") preview = true;
            else if (args[index] == "--page" && Enum.TryParse(value, true, out page) && Enum.IsDefined(page)) index++;
            else if (args[index] == "--theme" && value is "dark" or "light") { theme = value; index++; }
            else
            {
                Console.Error.WriteLine("Usage: GCmesh [--preview] [--page Overview|Devices|Displays|Input|Startup|Security|Account] [--theme dark|light]");
                return 2;
            }
        }
        X11.Init();
        if (Gtk.gtk_init_check(0, 0) == 0)
        {
            Console.Error.WriteLine("GCmesh needs an X display: set DISPLAY to an Xorg session.");
            return 1;
        }
        var context = new GtkContext();
        SynchronizationContext.SetSynchronizationContext(context);
        LinuxClipboard.Initialize();
        LinuxInstanceLease? lease = null;
        try
        {
            // Preview skips the lease and may run beside another instance.
            if (!preview) lease = new LinuxInstanceLease("instance");
        }
        catch (System.IO.IOException error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
        using (lease)
        using (new LinuxDesktopSession())
        {
            // The window holds the delegates GTK calls, so it stays reachable until the loop ends.
            var window = new MainWindow(context, preview, page, theme);
            Gtk.gtk_main();
            GC.KeepAlive(window);
        }
        return 0;
    }
}
