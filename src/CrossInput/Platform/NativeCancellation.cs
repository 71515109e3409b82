/*
 * Owns a native reference that LinuxSystem.Unref drops on release; zero or -1 handles are never
 * released.
 */
using Microsoft.Win32.SafeHandles;
using System.Runtime.Versioning;

namespace CrossInput.Platform;

[SupportedOSPlatform("linux")]
sealed class NativeCancellation : SafeHandleZeroOrMinusOneIsInvalid {
  public NativeCancellation() : base(true) {}
  protected override bool ReleaseHandle() { LinuxSystem.Unref(handle); return true; }
}
