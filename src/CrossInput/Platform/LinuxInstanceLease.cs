/*
 * Holds a per-user, per-purpose lock file for the object's lifetime, so a second holder for the
 * same purpose gets an IOException. The file lives in a gcmesh directory under XDG_RUNTIME_DIR, or
 * under local application data when that is unset. That directory must have owner-only
 * permissions.
 */
using System;
using System.IO;
using System.Runtime.Versioning;

namespace CrossInput.Platform;

[SupportedOSPlatform("linux")]
sealed class LinuxInstanceLease : IDisposable {
  readonly FileStream file;

  internal LinuxInstanceLease(string purpose) {
    string root = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    if (!Path.IsPathFullyQualified(root)) throw new IOException("User runtime directory unavailable");
    string directory = Path.Combine(root, "gcmesh");
    Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    // CreateDirectory leaves an existing directory's mode unchanged, so a directory with any other
    // mode is refused here.
    if (File.GetUnixFileMode(directory) is not (UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute)) throw new IOException("GCMesh runtime directory is not private");
    file = new(Path.Combine(directory, purpose + ".lock"), new FileStreamOptions { Mode = FileMode.OpenOrCreate, Access = FileAccess.ReadWrite, Share = FileShare.ReadWrite, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite });
    // The stream is disposed before throwing so the descriptor isn't left open.
    if (LinuxSystem.FileLock(file.SafeFileHandle, 2 | 4) != 0) { file.Dispose(); throw new IOException("GCMesh is already using the user session"); }
  }

  public void Dispose() => file.Dispose();
}
