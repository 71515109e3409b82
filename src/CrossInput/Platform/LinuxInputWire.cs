/*
 * Injects pointer moves, button presses, key events and wheel steps into X11 through a single
 * active injector, and maps key usage numbers to X11 key codes. Static members route to the most
 * recently constructed X11InputInjector. That injector owns its own display connection and the
 * wheel remainders that carry partial scroll deltas between calls.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace CrossInput.Platform;

internal sealed class X11InputInjector : IDisposable
{
    private readonly XDisplay display = X11.Open();
    /// <summary>
    /// The most recently constructed injector serves every static call, and Dispose clears it
    /// only while it is still that injector.
    /// </summary>
    private static X11InputInjector? current;
    private int verticalRemainder;
    private int horizontalRemainder;
    internal X11InputInjector() => current = this;
    private static X11InputInjector Active =>
        current ?? throw new InvalidOperationException("X11 injection session unavailable");
    private static void Check(int result)
    {
        if (result == 0) throw new InvalidOperationException("X11 input injection failed");
    }
    internal static void MoveAbsolute(int x, int y) => Check(X11.Move(Active.display, x, y));
    internal static void Button(int button, bool down) =>
        Check(X11.Button(Active.display, button switch { 0 => 1u, 1 => 3u, 2 => 2u, 3 => 8u,
            _ => throw new ArgumentOutOfRangeException(nameof(button)) }, down ? 1 : 0));
    internal static bool PhysicalKey(ushort usage, bool down)
    {
        // Returns false without an X11 call for a usage the table does not map, and throws only if
        // the mapped send fails.
        if (!PhysicalKeys.ToX11.TryGetValue(usage, out var code)) return false;
        Check(X11.Key(Active.display, (uint)code, down ? 1 : 0));
        return true;
    }
    internal static void Scroll(int vertical, int horizontal)
    {
        var active = Active;
        active.Wheel(vertical, ref active.verticalRemainder, 4, 5);
        active.Wheel(horizontal, ref active.horizontalRemainder, 7, 6);
    }
    internal static void ResetScroll()
    {
        // Unlike the other statics, this does nothing when no injector is active.
        var active = current;
        if (active is not null) active.verticalRemainder = active.horizontalRemainder = 0;
    }
    /// <summary>
    /// Whole multiples of 120 become press-release pairs, and the rest carries over with the sign
    /// of the sum. Steps are capped at 32 each way and the excess is dropped. Example: remainder 0
    /// and delta 250 give 2 steps and remainder 10; a following -130 sums to -120, giving one
    /// negative step and remainder 0.
    /// </summary>
    private void Wheel(int delta, ref int remainder, uint positive, uint negative)
    {
        var accumulated = (long)remainder + delta;
        var steps = (int)Math.Clamp(accumulated / 120, -32, 32);
        remainder = (int)(accumulated % 120);
        var button = steps > 0 ? positive : negative;
        for (var i = 0; i < Math.Abs(steps); i++)
        {
            Check(X11.Button(display, button, 1));
            Check(X11.Button(display, button, 0));
        }
    }
    public void Dispose()
    {
        Interlocked.CompareExchange(ref current, null, this);
        display.Dispose();
    }
}

internal static class PhysicalKeys
{
    private static readonly ushort[] Evdev =
    {
        30,48,46,32,18,33,34,35,23,36,37,38,50,49,24,25,16,19,31,20,22,47,17,45,21,44,2,3,4,5,6,7,8,9,10,11,
        28,1,14,15,57,12,13,26,27,43,0,39,40,41,51,52,53,58,59,60,61,62,63,64,65,66,67,68,87,88,99,70,119,
        110,102,104,111,107,109,106,105,108,103,69,98,55,74,78,96,79,80,81,75,76,77,71,72,73,82,83,86,127,
        116,117,183,184,185,186,187,188,189,190,191,192,193,194
    };
    private static Dictionary<ushort, int> Build()
    {
        var result = new Dictionary<ushort, int>();
        // Entry i maps usage 4 + i to its value plus 8, and zero entries are left out. Example:
        // index 0 holds 30, so usage 4 maps to 38.
        for (var i = 0; i < Evdev.Length; i++) if (Evdev[i] != 0) result[(ushort)(4 + i)] = Evdev[i] + 8;
        var modifiers = new[] { 29, 42, 56, 125, 97, 54, 100, 126 };
        for (var i = 0; i < modifiers.Length; i++)
            result[(ushort)(224 + i)] = modifiers[i] + 8;
        result[135] = 97; result[136] = 101; result[137] = 132; result[138] = 100; result[139] = 102;
        result[144] = 130; result[145] = 131;
        return result;
    }
    internal static readonly IReadOnlyDictionary<ushort, int> ToX11 = Build();
    /// <summary>
    /// ToDictionary throws on a repeated value, so every code in ToX11 must be distinct or the type
    /// initializer fails.
    /// </summary>
    internal static readonly IReadOnlyDictionary<int, ushort> FromX11 = ToX11.ToDictionary(x => x.Value, x => x.Key);
}
