/*
 * Drives the X11 pointer on one display for a remote session. MoveAbsolute must come first and
 * marks the pointer entered, then MoveRelative applies deltas clamped to the display bounds.
 * Deactivate requires a new absolute entry before further relative moves.
 */
using System;
using CrossInput.Core;
using CrossInput.Mesh.Native;
using CrossInput.Mesh.Transport;
using CrossInput.Platform;

// Entry anchors the pointer absolutely; subsequent deltas are clamped to the selected display.
internal sealed class RemotePointer {
  readonly bool legacy;
  int x;
  int y;

  public RemotePointer(DisplayInfo display, bool legacy = true) {
    this.legacy = legacy;
    Display = display;
  }

  public DisplayInfo Display { get; }
  public bool IsEntered => entered;
  bool entered;

  public void Deactivate() => entered = false;

  public void MoveAbsolute(int targetX, int targetY) {
    // Coordinates outside the inclusive display bounds throw instead of being clamped.
    if (targetX < Display.X || targetX > Display.Right || targetY < Display.Y || targetY > Display.Bottom) throw new ArgumentException("Remote pointer outside selected display");
    x = targetX;
    y = targetY;
    entered = true;
    X11InputInjector.MoveAbsolute(x, y);
  }

  public void MoveRelative(int dx, int dy) {
    if (!entered) throw new ArgumentException("Movement before remote entry");
    // Preserve the legacy exclusive edge.
    x = (int)Math.Clamp((long)x + dx, Display.X + (legacy ? 1 : 0), Display.Right);
    // Sums are done in long so huge deltas cannot overflow before clamping; y at Bottom plus 10
    // stays at Bottom.
    y = (int)Math.Clamp((long)y + dy, Display.Y, Display.Bottom);
    X11InputInjector.MoveAbsolute(x, y);
  }
}
