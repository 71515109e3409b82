using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using CrossInput.Core;
using CrossInput.Platform;

internal static class AppNative
{
    private const string Library = "crossinput_core";
    /// <summary>
    /// Booleans cross the boundary as one byte (I1) instead of the default four-byte marshalling.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern byte ci_app_setup_step(byte requested, byte facts);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_app_setup_can_advance(byte step, byte facts);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)]
    public static extern bool ci_app_gate_suspend(nint gate, byte reason, [MarshalAs(UnmanagedType.I1)] bool intent);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)]
    public static extern bool ci_app_gate_restore(nint gate, byte reason);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)]
    public static extern bool ci_app_gate_resume_pending(nint gate);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)]
    public static extern bool ci_app_gate_available(nint gate);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_app_gate_new();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_app_gate_action(nint gate, byte action);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern ulong ci_app_gate_ticket(nint gate);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_app_gate_valid(nint gate, ulong ticket);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_app_gate_free(nint gate);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ci_app_settings_version();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_app_settings_load([MarshalAs(UnmanagedType.LPUTF8Str)] string path, [Out] byte[] output, nuint capacity);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_app_settings_save([MarshalAs(UnmanagedType.LPUTF8Str)] string path, byte[] json, nuint length);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_pair_control_new();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool ci_pair_control_cancel(nint control);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ci_pair_control_free(nint control);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_pair_controlled(nint vault, [MarshalAs(UnmanagedType.LPUTF8Str)] string address, [MarshalAs(UnmanagedType.I1)] bool server, nint context, PairingNative.Prompt prompt, byte[] output, nuint capacity, nint control);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ci_pair_compare(nint vault, [MarshalAs(UnmanagedType.LPUTF8Str)] string address, [MarshalAs(UnmanagedType.LPUTF8Str)] string expectedPeer, [MarshalAs(UnmanagedType.I1)] bool server, nint context, PairingNative.Prompt prompt, byte[] output, nuint capacity, nint control);
}

namespace CrossInput.Platform
{
    /// <summary>
    /// Kinds are 1 for motion, 3 for button, 4 for wheel and 5 for key. Clear tells whether nothing
    /// was held when the event was captured.
    /// </summary>
    public readonly record struct CapturedInput(ushort Kind, int A, int B, int C, int X = 0, int Y = 0, bool Clear = true, long CapturedAt = 0, long QueuedAt = 0, ulong MotionLease = 0);
    public sealed class X11InputCapture : IDisposable
    {
        private readonly WindowsCaptureGate gate; private readonly Thread thread; private readonly ManualResetEventSlim started = new();
        private readonly AutoResetEvent wake = new(false); private readonly object revisionLock = new(); private readonly HashSet<(int Source, int Button)> held = [];
        private volatile bool stopped; private volatile bool failed; private bool grabbed; private int revision; private int appliedRevision, heldCount;
        private int escapeCount;
        private long lastEscape;
        private double fractionX, fractionY;
        /// <summary>
        /// held is touched only on the capture thread; other threads see just its count.
        /// </summary>
        public bool IsClear => Volatile.Read(in heldCount) == 0;
        public X11InputCapture(Func<CapturedInput, bool> publish, Func<bool> active, Func<bool> allowed, Action emergency, Func<bool>? forwardMotion = null)
        {
            gate = new(publish, active, allowed, emergency, forwardMotion);
            thread = new(Run) { IsBackground = true, Name = "GCMesh X11 input" }; thread.Start();
            if (started.Wait(3000) && !failed) return;
            Dispose(); throw new InvalidOperationException("X11 capture could not start");
        }
        public void PrepareCursorVisibility(bool restorePointer)
        {
        }
        public bool RefreshCursorVisibility(bool wait, bool expected, bool restorePointer)
        {
            lock (revisionLock)
            {
                // Bumping the revision asks the capture thread to re-evaluate the grab. The result
                // is true only if that pass finishes within 500 ms and leaves the grab state equal
                // to expected.
                var target = ++revision; wake.Set();
                if (!wait) return true;
                var deadline = Environment.TickCount64 + 500;
                while (appliedRevision < target && !stopped && !failed)
                {
                    var left = deadline - Environment.TickCount64; if (left <= 0) return false;
                    Monitor.Wait(revisionLock, (int)left);
                }
                return appliedRevision >= target && grabbed == expected && !failed;
            }
        }
        private void Run()
        {
            try
            {
                using var display = X11.Open(); var keys = new byte[32];
                if (X11.Capture(display) == 0 || X11.State(display, keys, out var buttons) == 0) throw new InvalidOperationException("X11 capture unavailable");
                for (var key = 8; key < 256; key++) if ((keys[key / 8] & (1 << (key % 8))) != 0) held.Add((0, key));
                // Pointer buttons sit at bits 8 to 10 of the mask and are stored as button + 256,
                // matching the physical code later events use: button 1 is recorded as 257.
                for (var button = 1; button <= 3; button++) if ((buttons & (1UL << (button + 7))) != 0) held.Add((0, button + 256));
                Volatile.Write(ref heldCount, held.Count);
                started.Set();
                while (!stopped)
                {
                    // The revision is read before draining, so a pass only marks requests made
                    // before it began as applied.
                    int target; lock (revisionLock) target = revision;
                    // At most 128 events are handled per pass, so the grab decision is
                    // re-evaluated even under a steady stream of input.
                    for (var i = 0; i < 128 && !stopped; i++) { var code = X11.Next(display, out var input); if (code < 0) throw new InvalidOperationException("X11 input devices changed"); if (code == 0) break; Handle(input); }
                    var wanted = gate.CanSuppress;
                    if (wanted != grabbed)
                    {
                        // Grabbing is refused while anything is still held, and failing here ends
                        // the loop, which fails the gate open instead of retrying.
                        if (wanted && (!IsClear || X11.Grab(display) == 0)) throw new InvalidOperationException("X11 input could not be captured safely");
                        if (!wanted) X11.Release(display);
                        // Leftover sub-pixel motion is discarded whenever the grab changes, so it
                        // is not carried into the other mode.
                        fractionX = fractionY = 0;
                    }
                    lock (revisionLock) { grabbed = wanted; appliedRevision = target; Monitor.PulseAll(revisionLock); }
                    wake.WaitOne(3);
                }
            }
            catch { failed = true; }
            finally { lock (revisionLock) { grabbed = false; Monitor.PulseAll(revisionLock); } if (!stopped) gate.FailOpen(); started.Set(); }
        }
        private void Handle(X11.Input input)
        {
            var timestamp = Stopwatch.GetTimestamp();
            if (input.Kind == 1)
            {
                if (!gate.CanCapture) return;
                fractionX = Fraction(fractionX + input.Dx, out var x); fractionY = Fraction(fractionY + input.Dy, out var y);
                if (x != 0 || y != 0) gate.Publish(new CapturedInput(1, x, y, 0, input.X, input.Y, IsClear, timestamp));
                return;
            }
            var keyboard = input.Kind is >= 2 and <= 3; var press = input.Kind is 2 or 4; var physical = input.Detail + (keyboard ? 0 : 256);
            if (!keyboard && input.Detail is >= 4 and <= 7)
            {
                // Only presses produce a wheel event, at ±120 per step; releases and ungrabbed
                // wheel input are dropped and never recorded as held.
                if (press && grabbed && gate.CanSuppress)
                {
                    int vertical = input.Detail == 4 ? 120 : input.Detail == 5 ? -120 : 0, horizontal = input.Detail == 7 ? 120 : input.Detail == 6 ? -120 : 0;
                    gate.Publish(new CapturedInput(4, vertical, horizontal, 0, 0, 0, IsClear, timestamp));
                }
                return;
            }
            // A press already recorded as held is dropped, so repeats are never published.
            if (press && !held.Add((input.Source, physical))) return;
            if (!press)
            {
                held.Remove((input.Source, physical));
                // Also drop the record seeded with source 0 at startup.
                held.Remove((0, physical));
            }
            Volatile.Write(ref heldCount, held.Count);
            if (keyboard && press && input.Detail == 9)
            {
                var now = Environment.TickCount64;
                // Each press within 1000 ms of the previous one extends the run. Presses at 0, 600
                // and 1100 ms reach three, while a 1200 ms gap restarts at one.
                escapeCount = now - lastEscape < 1000 ? escapeCount + 1 : 1;
                lastEscape = now;
                // The release only fires while input is grabbed or motion is being forwarded.
                if (escapeCount >= 3 && (grabbed || gate.CanForwardMotion)) { gate.FailOpen(); return; }
            }
            if (!grabbed || !gate.CanSuppress)
            {
                if (gate.CanForwardMotion) gate.Publish(new CapturedInput(1, 0, 0, 0, 0, 0, IsClear, timestamp));
                return;
            }
            if (keyboard && PhysicalKeys.FromX11.TryGetValue(input.Detail, out var key))
            {
                // Keys 224 to 227 carry modifier 1, keys 228 to 231 carry 2, and all other keys
                // carry 0.
                var modifier = key is >= 224 and <= 227 ? 1 : key is >= 228 and <= 231 ? 2 : 0;
                gate.Publish(new CapturedInput(5, key, modifier, press ? 1 : 0, 0, 0, IsClear, timestamp));
                return;
            }
            if (!keyboard && input.Detail is >= 1 and <= 3)
            {
                // X11 button 3 (right) is sent as 2 and button 2 (middle) as 3.
                var button = input.Detail == 1 ? 1 : input.Detail == 3 ? 2 : 3;
                gate.Publish(new CapturedInput(3, button, press ? 1 : 0, 0, 0, 0, IsClear, timestamp));
            }
        }
        private static double Fraction(double value, out int whole)
        {
            // The fraction keeps the sign of the sum because the cast truncates toward zero: 0.4 +
            // 0.8 gives 1 and carries 0.2, and -1.7 gives -1 and carries -0.7. Values are clamped
            // to ±32768, and NaN or infinity resets to 0.
            value = double.IsFinite(value) ? Math.Clamp(value, -32768d, 32768d) : 0; whole = (int)value; return value - whole;
        }
        public void Dispose()
        {
            gate.Stop();
            // The gate is stopped before the loop ends, so FailOpen in the finally block and in
            // late handlers finds it already revoked and never calls the emergency action during
            // shutdown.
            stopped = true; wake.Set(); thread.Join(); started.Dispose(); wake.Dispose();
        }
    }
    /// <summary>
    /// Once revoked, the gate never reopens, and the emergency action runs at most once, from
    /// whichever caller revokes first.
    /// </summary>
    public sealed class WindowsCaptureGate
    {
        private readonly Func<CapturedInput, bool> publish;
        private readonly Func<bool> remote;
        private readonly Func<bool> allowed;
        private readonly Func<bool> forwardMotion;
        private readonly Action emergency;
        private int revoked;
        public WindowsCaptureGate(Func<CapturedInput, bool> publish, Func<bool> remote, Func<bool> allowed, Action emergency, Func<bool>? forwardMotion = null)
        { this.publish = publish; this.remote = remote; this.allowed = allowed; this.emergency = emergency; this.forwardMotion = forwardMotion ?? (() => false); }
        public bool CanForwardMotion
        {
            get
            {
                try
                {
                    // Motion forwarding that is wanted while capture is not allowed revokes the
                    // gate instead of silently stopping.
                    if (!forwardMotion()) return false;
                    if (CanCapture) return true;
                    FailOpen(); return false;
                }
                catch
                {
                    FailOpen(); return false;
                }
            }
        }
        public bool CanCapture
        {
            get
            {
                try { return Volatile.Read(in revoked) == 0 && allowed(); }
                catch { FailOpen(); return false; }
            }
        }
        public bool CanSuppress
        {
            get
            {
                try { if (Volatile.Read(in revoked) != 0 || !remote()) return false; if (CanCapture) return true; FailOpen(); return false; }
                catch { FailOpen(); return false; }
            }
        }
        /// <summary>
        /// A false return or an exception from publish revokes the gate.
        /// </summary>
        public bool Publish(CapturedInput input)
        { if (!CanCapture) return false; try { if (publish(input)) return true; } catch { } FailOpen(); return false; }
        public void FailOpen()
        { if (Interlocked.Exchange(ref revoked, 1) == 0) try { emergency(); } catch { } }
        public void Stop() => Interlocked.Exchange(ref revoked, 1);
    }
    public sealed class WindowsNetworkMonitor : IDisposable
    {
        private readonly Action changed;
        public WindowsNetworkMonitor(Action changed) { this.changed = changed; System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += AddressChanged; System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += AvailabilityChanged; }
        private void AddressChanged(object? sender, EventArgs e) => changed();
        private void AvailabilityChanged(object? sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e) => changed();
        public void Dispose() { System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= AddressChanged; System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= AvailabilityChanged; }
    }
}
