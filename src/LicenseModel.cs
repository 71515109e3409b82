/*
 * Tracks the signed-in account's license, subscriptions and registered devices for the UI, and
 * copies the license state into a native access gate that answers feature checks. Start builds the
 * license client and reads the locally stored state, and SignedInAsync binds an account, refreshes
 * backend status and may activate. Backend work in refresh, activation and OpenAsync goes through
 * Run, which holds Busy, clears Issue and rereads local state afterwards. A revision ticket is
 * captured before each await and compared afterwards, so results for a replaced or signed-out
 * account, or arriving after Stop, are dropped.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using CrossInput.Platform;
using Microsoft.Win32.SafeHandles;

internal sealed class LicenseModel {
  internal bool SubscriptionsLoaded { get; private set; }
  internal bool DevicesLoaded { get; private set; }
  internal ulong? LicenseEndsAt { get; private set; }
  internal int ActiveDeviceCount => Devices.Count(device => device.status == "active");
  internal int RetiringDeviceCount => Devices.Count(device => device.status == "retiring");
  /// <summary>
  /// Retiring devices still hold a slot, so both statuses count: with Limit 5, three active and two
  /// retiring devices fill every slot.
  /// </summary>
  internal int OccupiedSlots => ActiveDeviceCount + RetiringDeviceCount;
  internal bool ThisDeviceActive => ThisDeviceStatus == "active";
  internal bool ThisDeviceRetiring => ThisDeviceStatus == "retiring";
  /// <summary>
  /// Null when no device key is known or this key is not in Devices, so both ThisDevice flags are
  /// then false.
  /// </summary>
  string ThisDeviceStatus => State.DeviceKey.Length == 0 ? null : Devices.FirstOrDefault(device => device.device_key == State.DeviceKey)?.status;
  /// <summary>
  /// False until the device list has loaded, so an unloaded list never blocks activation; an
  /// already active device is exempt because it holds its own slot.
  /// </summary>
  internal bool AllSlotsOccupied => DevicesLoaded && OccupiedSlots >= Limit && !ThisDeviceActive;
  /// <summary>
  /// DefaultIfEmpty makes this 0 when no retiring device has a reservation; reservations 500 and
  /// 300 give 300.
  /// </summary>
  internal ulong NextSlotRelease => Devices.Where(device => device.status == "retiring" && device.reserved_until != 0).Select(device => device.reserved_until).DefaultIfEmpty().Min();
  /// <summary>
  /// Clears backend-derived account fields so nothing appears loaded until the next refresh
  /// succeeds.
  /// </summary>
  void ResetAccountStatus() {
    Subscriptions = "";
    Devices = [];
    SubscriptionsLoaded = DevicesLoaded = false;
    LicenseEndsAt = null;
  }
  internal bool Busy { get; private set; }
  internal bool Configured { get; private set; }
  internal LicenseAccessGate Access { get; } = new(null, null);
  PelmevelCoreAuth auth;
  DesktopLicenseClient client;
  string user;
  // Invalidates operations from signed-out or replaced accounts.
  long revision;
  // Invalidates only local reads; backend-owned account/device refresh is independent.
  long localRevision;
  bool stopped;
  bool retryActivation;
  DateTime nextAttempt;
  internal DesktopLicenseState State { get; private set; } = new("noLicense", 0, false, false, "");
  /// <summary>
  /// Keeps the native gate in step with State; SetPreview writes State directly and leaves the gate
  /// alone.
  /// </summary>
  void Apply(DesktopLicenseState value) {
    Access.Replace(value);
    State = value;
  }
  internal LicensedDevice[] Devices { get; private set; } = [];
  /// <summary>
  /// Default used until a refresh reads activation_limit from the backend.
  /// </summary>
  internal int Limit { get; private set; } = 5;
  internal string Subscriptions { get; private set; } = "";
  internal string Issue { get; private set; } = "";
  internal string[] Plans { get; private set; } = [];
  internal event Action Changed;

  /// <summary>
  /// A null config leaves the model unconfigured without an issue, while any exception from loading
  /// or starting marks it unconfigured with a localized issue.
  /// </summary>
  internal void Start(PelmevelCoreAuth auth, string origin) {
    try {
      var config = DesktopLicenseConfig.Load(origin);
      if (config != null) Start(auth, config, new LinuxAuthTokenStore(origin, "license"));
    } catch {
      Configured = false;
      Issue = L10n.T("Nieprawidłowa konfiguracja licencji.");
    }
  }

  /// <summary>
  /// Must run before sign-in does anything, since SignedInAsync and Run return early without a
  /// client or auth; the local state read at the end is not awaited.
  /// </summary>
  internal void Start(PelmevelCoreAuth auth, DesktopLicenseConfig config, IAccountTokenStore store) {
    this.auth = auth;
    Plans = config.plans;
    Configured = true;
    client = new DesktopLicenseClient(auth, config, store);
    _ = CheckLocalAsync();
  }

  internal async Task SignedInAsync(string id, bool interactive = false) {
    // Same account again: only retry a pending activation once the 90-second cooldown from
    // ActivateAsync has passed and nothing is in flight.
    if (user == id) {
      if (retryActivation && !Busy && DateTime.UtcNow >= nextAttempt) await ActivateAsync("activate");
      return;
    }
    if (client == null) return;
    retryActivation = false;
    // The new ticket invalidates work still running for the previous account before its state is
    // cleared.
    long ticket = ++revision;
    user = id;
    Busy = true;
    Apply(new("noLicense", 0, false, false, ""));
    ResetAccountStatus();
    Changed?.Invoke();
    try {
      await client.BindAsync(id);
    } catch {
      Issue = L10n.T("Nie można zapisać stanu licencji.");
      return;
    } finally {
      // Busy is released only if this sign-in is still current; otherwise the newer flow owns it.
      // A bind failure returns after this, so no refresh follows.
      if (ticket == revision && !stopped) {
        Busy = false;
        Changed?.Invoke();
      }
    }
    if (ticket == revision && !stopped) {
      await RefreshAsync();
      // Interactive sign-ins activate this device straight after the refresh.
      if (interactive && ticket == revision && !stopped) await ActivateAsync("activate");
    }
  }

  /// <summary>
  /// Skipped while Busy because Run calls this again when its operation ends.
  /// </summary>
  internal async Task CheckLocalAsync() {
    if (Busy || stopped || client == null) return;
    long ticket = revision;
    long localTicket = localRevision;
    try {
      var state = await client.LocalAsync();
      // The result is dropped if the account changed or Run started since, because Run bumps
      // localRevision.
      if (ticket == revision && localTicket == localRevision && !stopped) Apply(state);
    } catch {
      if (ticket == revision && localTicket == localRevision && !stopped) {
        Apply(new("noLicense", 0, false, false, ""));
        Issue = L10n.T("Nie można zweryfikować licencji offline.");
      }
    }
    // Changed fires even when the result was dropped.
    Changed?.Invoke();
  }

  internal async Task SignOutAsync() {
    // Bumped first so in-flight operations find a stale ticket and stop writing state.
    revision++;
    user = null;
    Apply(new("noLicense", 0, false, false, ""));
    ResetAccountStatus();
    Changed?.Invoke();
    try {
      if (client != null) await client.SignOutAsync();
    } catch {
      Issue = L10n.T("Nie można zapisać stanu licencji.");
    }
    // Cleared unconditionally, since operations holding the old ticket skip releasing Busy.
    Busy = false;
    Changed?.Invoke();
  }

  internal Task RefreshAsync() => RefreshAccountStatusAsync(true);

  /// <summary>
  /// Subscriptions, devices and the license end are read in that order, and each stage publishes
  /// only if the ticket is still current, so a change midway keeps earlier stages and skips later
  /// ones.
  /// </summary>
  Task RefreshAccountStatusAsync(bool includeLicenseEnd) => Run(async (auth, id, ticket) => {
    if (includeLicenseEnd) LicenseEndsAt = null;
    byte[] response = await auth.BackendAsync("billing/status", "GET", null, id);
    using var status = JsonDocument.Parse(response);
    string subscriptions = string.Join(", ", status.RootElement.GetProperty("subscriptions").EnumerateArray().Select(item => Label(item.GetProperty("status").GetString() ?? "")));
    if (ticket != revision || stopped) return;
    Subscriptions = subscriptions;
    SubscriptionsLoaded = true;
    Changed?.Invoke();

    response = await auth.BackendAsync("entitlements/devices", "GET", null, id);
    using var devices = JsonDocument.Parse(response);
    var root = devices.RootElement;
    var list = JsonSerializer.Deserialize<LicensedDevice[]>(root.GetProperty("devices")) ?? [];
    int limit = root.GetProperty("activation_limit").GetInt32();
    // Thrown before any device data is stored, so the previous list and limit stay.
    if (limit <= 0) throw new LicenseFailure(0);
    if (ticket != revision || stopped) return;
    Devices = list;
    Limit = limit;
    DevicesLoaded = true;
    if (includeLicenseEnd) {
      var end = await ReadLicenseEndAsync(auth, id);
      // Also checks the user, since this read comes after several awaits.
      if (ticket == revision && user == id && !stopped) LicenseEndsAt = end;
    }
  });

  /// <summary>
  /// Returns null for a missing, non-numeric, zero or out-of-range value and for account, license
  /// or JSON errors; other exceptions propagate. 253402300799 is the last Unix second of year 9999,
  /// the DateTimeOffset maximum.
  /// </summary>
  static async Task<ulong?> ReadLicenseEndAsync(PelmevelCoreAuth auth, string user) {
    byte[] response = null;
    try {
      response = await auth.BackendAsync("entitlements/license", "GET", null, user);
      using var status = JsonDocument.Parse(response);
      var root = status.RootElement;
      if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("license_ends_at", out var end) && end.ValueKind == JsonValueKind.Number && end.TryGetUInt64(out var seconds) && seconds > 0 && seconds <= 253402300799) return seconds;
    } catch (Exception error) when (error is AccountFailure or LicenseFailure or JsonException) {
    } finally {
      // The response buffer is zeroed whether parsing succeeded or failed.
      if (response != null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(response);
    }
    return null;
  }

  // Normal start/connect checks do not refresh the whole account view or obey retry cooldown.
  internal async Task EnsureInputAsync() {
    if (Access.Allows(1) || Busy || user == null || stopped) return;
    long ticket = revision;
    // When slots look full, refresh devices once without the license end; if they are still full,
    // stop rather than request activation.
    if (AllSlotsOccupied && !ThisDeviceRetiring) {
      await RefreshAccountStatusAsync(false);
      if (AllSlotsOccupied && !ThisDeviceRetiring) return;
    }
    // An already active device renews with refresh instead of asking for a new slot.
    if (ticket == revision && !stopped && !Access.Allows(1)) await ActivateAsync(ThisDeviceActive ? "refresh" : "activate");
  }

  internal async Task ActivateAsync(string action) {
    if (Busy || user == null || stopped) return;
    long stamp = revision;
    retryActivation = false;
    // The cooldown starts before the request, so SignedInAsync retries no sooner than 90 seconds
    // after this attempt, even a failed one.
    nextAttempt = DateTime.UtcNow.AddSeconds(90);
    // Deactivation drops local access at once, before the backend call.
    if (action == "deactivate") Apply(new("noLicense", 0, false, false, ""));
    await Run(async (_, id, ticket) => {
      if (action == "deactivate") await client.SignOutAsync();
      var state = await client.UpdateAsync(id, action);
      if (ticket == revision && !stopped) {
        Apply(state);
        // A retry is scheduled only when activate or refresh came back as noLicense.
        retryActivation = action != "deactivate" && state.Status == "noLicense";
      }
    });
    // Run clears Issue when it starts, so a nonempty Issue here means this run failed and the
    // account view is left as is.
    if (stamp == revision && !stopped && Issue.Length == 0) await RefreshAsync();
  }

  /// <summary>
  /// The returned URL is opened in the default browser only if it is absolute https on port 443
  /// without user info and on the host allowed for this path: one for checkout, another for every
  /// other path.
  /// </summary>
  internal Task OpenAsync(string path, string plan = null) => Run(async (auth, id, ticket) => {
    byte[] request = plan == null ? null : JsonSerializer.SerializeToUtf8Bytes(new { plan });
    byte[] response = await auth.BackendAsync(path, "POST", request, id);
    using var links = JsonDocument.Parse(response);
    string raw = links.RootElement.GetProperty("url").GetString();
    if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host != (path == "billing/checkout" ? "checkout.stripe.com" : "billing.stripe.com") || uri.Port != 443 || uri.UserInfo.Length != 0) throw new LicenseFailure(0);
    if (ticket == revision && !stopped) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
  });

  /// <summary>
  /// Ignored while another operation runs, after Stop, when unconfigured or signed out. Auth, user
  /// and ticket are captured so the operation acts on one fixed account.
  /// </summary>
  async Task Run(Func<PelmevelCoreAuth, string, long, Task> operation) {
    if (Busy || stopped || !Configured || auth == null || user == null) return;
    Busy = true;
    // Invalidates any local read started before this operation.
    localRevision++;
    Issue = "";
    long ticket = revision;
    string id = user;
    Changed?.Invoke();
    try {
      await operation(auth, id, ticket);
    } catch (LicenseFailure error) when (error.Code is "license_required" or "activation_limit") {
      if (ticket == revision && !stopped) {
        // license_required turns the automatic activation retry on; activation_limit turns it off.
        retryActivation = error.Code == "license_required";
        Issue = retryActivation ? L10n.T("To konto nie ma aktywnej licencji. Po zakupie sprawdzimy płatność automatycznie.") : L10n.Language == "pl" ? "Osiągnięto limit aktywacji. Sprawdź zarejestrowane urządzenia." : "The device activation limit has been reached. Check your registered devices.";
      }
    } catch {
      if (ticket == revision && !stopped) Issue = L10n.T("Operacja licencji nie powiodła się. Odśwież stan lub sprawdź limit aktywacji.");
    } finally {
      if (ticket == revision && !stopped) {
        Busy = false;
        // Local state is reread after each backend operation; a stale run skips this and leaves
        // Busy to the newer flow.
        await CheckLocalAsync();
        Changed?.Invoke();
      }
    }
  }

  // Presentation-only fallback used when no license client is configured.
  internal void SetPreview(string scenario, ulong? licenseEndsAt = null) {
    // Does nothing once a real license client exists.
    if (client != null) return;
    Configured = scenario != "unconfigured";
    Plans = Configured ? ["monthly", "yearly"] : [];
    bool active = scenario is "active" or "offline" or "limit" or "trial";
    string status = active ? scenario == "trial" ? "trial" : "active" : scenario is "expired" or "revoked" ? scenario : "noLicense";
    State = new(status,
      scenario is "signedOut" or "unconfigured" ? 0 : (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (scenario == "expired" ? 0ul : 604800ul), active, active, new('a', 64));
    // The limit scenario fills five active devices, each key one digit from 0 to 4 repeated 64
    // times.
    Devices = scenario == "limit" ? [.. Enumerable.Range(0, 5).Select(i => new LicensedDevice { device_key = new((char)('0' + i), 64), status = "active", reserved_until = State.Expires })] : [];
    Issue = scenario == "offline" ? L10n.T("Brak połączenia. Wyświetlono zapisane uprawnienie offline.") : "";
    Subscriptions = Configured ? Label("active") : "";
    DevicesLoaded = SubscriptionsLoaded = Configured;
    LicenseEndsAt = licenseEndsAt;
  }

  /// <summary>
  /// The gate is cleared first; stopped and the revision bump make every pending continuation
  /// discard its results.
  /// </summary>
  internal void Stop() {
    Access.Replace(null);
    stopped = true;
    revision++;
    LicenseEndsAt = null;
    client?.Dispose();
    client = null;
  }

  /// <summary>
  /// Maps backend status strings to localized labels, with a generic label for unknown ones.
  /// </summary>
  internal static string Label(string status) => L10n.T(status switch {
    "active" => "Aktywna",
    "trial" or "trialing" => "Okres próbny",
    "grace" => "Okres karencji",
    "past_due" => "Zaległa płatność",
    "unpaid" => "Nieopłacona",
    "canceled" => "Anulowana",
    "paused" => "Wstrzymana",
    "incomplete" => "Płatność nieukończona",
    "incomplete_expired" or "expired" => "Wygasła",
    "revoked" => "Cofnięta",
    "noLicense" => "Brak licencji",
    _ => "Nieznany status"
  });
}

/// <summary>
/// Serializes calls to a native gate; each call passes current wall-clock milliseconds and a
/// boot-time tick along with the request.
/// </summary>
internal sealed class LicenseAccessGate {
  readonly Handle handle = new();
  readonly object sync = new();
  readonly Func<ulong> utc;
  readonly Func<ulong> tick;

  [DllImport("crossinput_core", EntryPoint = "ci_license_gate_new", CallingConvention = CallingConvention.Cdecl)]
  static extern nint ci_license_gate_new();

  [DllImport("crossinput_core", EntryPoint = "ci_license_gate_free", CallingConvention = CallingConvention.Cdecl)]
  static extern void ci_license_gate_free(nint handle);

  [DllImport("crossinput_core", EntryPoint = "ci_license_gate_replace", CallingConvention = CallingConvention.Cdecl)]
  static extern void ci_license_gate_replace(Handle handle, byte features, ulong expires, ulong utc, ulong tick);

  [DllImport("crossinput_core", EntryPoint = "ci_license_gate_allows", CallingConvention = CallingConvention.Cdecl)]
  [return: MarshalAs(UnmanagedType.I1)]
  static extern bool ci_license_gate_allows(Handle handle, byte feature, ulong utc, ulong tick);

  internal LicenseAccessGate(Func<ulong> utc = null, Func<ulong> tick = null) {
    // Clamped to 0 so a clock before 1970 cannot wrap when cast to ulong.
    this.utc = utc ?? (() => (ulong)Math.Max(0L, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
    this.tick = tick ?? DefaultTick;
  }

  static ulong DefaultTick() => LinuxSystem.BootMilliseconds();

  internal void Replace(DesktopLicenseState state = null) {
    lock (sync) {
      // Sharing sets bit value 1 and Clipboard bit value 2, so sharing alone gives 1 and both give
      // 3; a null state writes no features and expiry 0.
      if (!handle.IsInvalid) ci_license_gate_replace(handle, (byte)(((state?.Sharing ?? false) ? 1 : 0) | ((state?.Clipboard ?? false) ? 2 : 0)), state?.Expires ?? 0, utc(), tick());
    }
  }

  internal bool Allows(byte feature) {
    // An invalid handle, when native creation returned 0 or -1, always denies.
    lock (sync) return !handle.IsInvalid && ci_license_gate_allows(handle, feature, utc(), tick());
  }

  sealed class Handle : SafeHandleZeroOrMinusOneIsInvalid {
    /// <summary>
    /// Frees the native gate in ReleaseHandle when the handle is released.
    /// </summary>
    public Handle() : base(true) => SetHandle(ci_license_gate_new());
    protected override bool ReleaseHandle() {
      ci_license_gate_free(handle);
      return true;
    }
  }
}
