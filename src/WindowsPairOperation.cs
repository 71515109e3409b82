/*
 * Runs one interactive pairing through ci_pair_compare and returns a 64-character result, or null.
 * The native call invokes a prompt callback. One prompt kind carries an endpoint, for which a
 * discovery advertisement is started. Another carries a peer and a six-digit code; the callback
 * publishes these and blocks until Approve, Cancel or the two-minute deadline. Approve and Cancel
 * come from other threads and wake the callback through Monitor on sync.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading;

[SupportedOSPlatform("windows")]
internal sealed record PairViewState(string Stage, string PublicPeer = "", string Code = "");

internal sealed record PairComparison(string peer, string code) {
  /// <summary>
  /// Peer must be 64 uppercase hex digits and code exactly six decimal digits.
  /// </summary>
  public bool IsValid => peer is { Length: 64 } && peer.All(c => c is >= 'A' and <= 'F' or >= '0' and <= '9')
    && code is { Length: 6 } && code.All(c => c is >= '0' and <= '9');
}

[SupportedOSPlatform("windows")]
internal sealed class WindowsPairOperation(Action<PairViewState> publish) : IDisposable {
  readonly object sync = new();
  readonly nint control = AppNative.ci_pair_control_new();
  readonly DateTime deadline = DateTime.UtcNow.AddMinutes(2);
  bool cancelled;
  bool? approval;
  bool waitingApproval;

  public void Approve(bool value) {
    lock (sync) {
      // Only an answer to a comparison on screen is taken, and only the first one.
      if (!waitingApproval || approval.HasValue || cancelled) return;
      approval = value;
      Monitor.PulseAll(sync);
    }
  }

  public void Cancel() {
    lock (sync) {
      cancelled = true;
      // Also signals the native operation so a blocked ci_pair_compare can return.
      AppNative.ci_pair_control_cancel(control);
      Monitor.PulseAll(sync);
    }
  }

  public string? Run(WindowsVault vault, string? expectedPeer = null, string? address = null) {
    nint advertisement = 0;
    PairingNative.Prompt callback = (_, kind, value, output, _) => {
      bool PairingCurrent() => !cancelled && DateTime.UtcNow < deadline;
      lock (sync) {
        if (!PairingCurrent()) return false;
        switch (kind) {
          case 4 when Marshal.PtrToStringUTF8(value) is { } text && IPEndPoint.TryParse(text, out IPEndPoint? endpoint):
            advertisement = DiscoveryNative.ci_discovery_new(
              vault.DeviceId, 4, checked((ushort)endpoint.Port), endpoint.AddressFamily == AddressFamily.InterNetworkV6);
            if (advertisement == 0) {
              return false;
            }
            publish(new PairViewState("waiting"));
            return true;
          case 5:
            PairComparison? comparison;
            try {
              comparison = JsonSerializer.Deserialize<PairComparison>(Marshal.PtrToStringUTF8(value) ?? "");
            } catch (JsonException) {
              return false;
            }
            // With an expected peer, any other peer is rejected before the user sees it.
            if (comparison is not { IsValid: true } || expectedPeer is not null && comparison.peer != expectedPeer) {
              return false;
            }
            waitingApproval = true;
            publish(new PairViewState("compare", comparison.peer, comparison.code));
            while (!approval.HasValue && PairingCurrent()) Monitor.Wait(sync, 100);
            waitingApproval = false;
            // An approval still fails if cancellation or the deadline came first.
            return approval.GetValueOrDefault() && PairingCurrent();
        }
        return false;
      }
    };
    try {
      byte[] generated = new byte[65];
      nint written = AppNative.ci_pair_compare(vault.Handle, address ?? "auto:49056", expectedPeer, address is null, 0, callback, generated, (nuint)generated.Length, control);
      // Keeps the delegate alive until the native call returns, since native code holds only a
      // function pointer to it.
      GC.KeepAlive(callback);
      // Only a return of exactly 64 bytes is decoded; anything else yields null.
      return written == 64 ? Encoding.UTF8.GetString(generated, 0, 64) : null;
    } finally {
      if (advertisement != 0) DiscoveryNative.ci_discovery_free(advertisement);
    }
  }

  public void Dispose() {
    // Held under sync so freeing can't overlap a Cancel using the same control.
    lock (sync) AppNative.ci_pair_control_free(control);
  }
}
