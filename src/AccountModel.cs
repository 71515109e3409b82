using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using CrossInput.Platform;

/// <summary>
/// The licence gate's feature bits.
/// </summary>
internal static class Capability {
    /// <summary>
    /// Distinct bits with the same values as SessionWire's input (1) and clipboard (2)
    /// capabilities.
    /// </summary>
    internal const byte Input = 1;
    internal const byte Clipboard = 2;
}

internal sealed record AccountInfo(string Id, string Email);

/// <summary>
/// The account service could not be reached, refused the credentials, or the session ended.
/// </summary>
internal sealed class AccountFailure(string code) : Exception("Account request failed: " + code) {
    internal string Code { get; } = code;
}

/// <summary>
/// The service answered a licence or billing request with an error status and code.
/// </summary>
internal sealed class LicenseFailure(int status, string code = "") : Exception("License request failed: " + status + " " + code) {
    internal int Status { get; } = status;
    internal string Code { get; } = code;
}

// Crosses the wire as JSON as it is.
internal sealed class LicensedDevice {
    /// <summary>
    /// These lower-case property names are the JSON field names as they stand, so renaming one
    /// changes the wire format.
    /// </summary>
    public string device_key { get; set; } = "";
    public string status { get; set; } = "";
    public ulong reserved_until { get; set; }
}

internal sealed record DesktopLicenseState(string Status, ulong Expires, bool Sharing, bool Clipboard, string DeviceKey);

/// <summary>
/// No vendor key ships with this build and none is made, so no entitlement verifies against it.
/// </summary>
internal sealed record DesktopLicenseConfig(Uri origin, string[] plans, byte[] vendor_key) {
    /// <summary>
    /// Anything but an absolute http or https address gives null. The vendor key is always empty
    /// here, so Verify rejects every entitlement.
    /// </summary>
    internal static DesktopLicenseConfig? Load(string origin) =>
        Uri.TryCreate(origin, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http" ? new(uri, ["monthly", "yearly"], []) : null;
}

/// <summary>
/// Signs in to the TelroZo account service and makes its authenticated requests. The token is kept
/// in the user's key store.
/// </summary>
internal sealed class PelmevelCoreAuth : IDisposable {
    readonly HttpClient http;
    readonly IAccountTokenStore store;
    string? token;
    internal Uri Origin { get; }
    internal AccountInfo? User { get; private set; }

    internal PelmevelCoreAuth(Uri origin, IAccountTokenStore store, HttpMessageHandler? handler = null) {
        Origin = origin.AbsoluteUri.EndsWith('/') ? origin : new Uri(origin.AbsoluteUri + "/");
        this.store = store;
        http = handler is null ? new HttpClient() : new HttpClient(handler);
        // When this timeout runs out, HttpClient throws TaskCanceledException, which SendAsync
        // reports as "unreachable".
        http.Timeout = TimeSpan.FromSeconds(15);
    }

    /// <summary>
    /// 401 becomes AccountFailure and any other error status LicenseFailure, each with the service's
    /// error code; an unreachable service is AccountFailure "unreachable".
    /// </summary>
    async Task<byte[]> SendAsync(string path, string method, byte[]? body, string? bearer) {
        using var request = new HttpRequestMessage(new HttpMethod(method), new Uri(Origin, path));
        if (body is not null) request.Content = new ByteArrayContent(body) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } };
        if (bearer is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        HttpResponseMessage response;
        try { response = await http.SendAsync(request); }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException) { throw new AccountFailure("unreachable"); }
        using (response) {
            // The body is read before the status is checked because error responses carry the
            // code.
            byte[] bytes = await response.Content.ReadAsByteArrayAsync();
            if (response.IsSuccessStatusCode) return bytes;
            string code = "";
            // A body that is not JSON, is not an object, lacks "error" or has a non-string "error"
            // leaves the code empty.
            try { using var document = JsonDocument.Parse(bytes); code = document.RootElement.GetProperty("error").GetString() ?? ""; }
            catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException) { }
            // RestoreAsync forgets the stored token on every AccountFailure except "unreachable",
            // so any 401 ends a restored session.
            if (response.StatusCode == HttpStatusCode.Unauthorized) throw new AccountFailure(code.Length == 0 ? "unauthorized" : code);
            // The code may be empty; AccountModel then shows the numeric status instead.
            throw new LicenseFailure((int)response.StatusCode, code);
        }
    }

    static AccountInfo Read(JsonElement user) => new(user.GetProperty("id").GetString() ?? "", user.GetProperty("email").GetString() ?? "");

    AccountInfo Accept(byte[] response) {
        using var document = JsonDocument.Parse(response);
        var root = document.RootElement;
        // A missing "token" field throws KeyNotFoundException, which AccountModel.Run reports as a
        // failed sign-in.
        string value = root.GetProperty("token").GetString() ?? throw new AccountFailure("invalid_response");
        var user = root.GetProperty("user");
        store.Save(System.Text.Encoding.UTF8.GetBytes(value));
        token = value;
        return User = Read(user);
    }

    internal async Task<AccountInfo> SignInAsync(string email, string password) =>
        Accept(await SendAsync("auth/login", "POST", JsonSerializer.SerializeToUtf8Bytes(new { email, password }), null));

    /// <summary>
    /// Opens the service's sign-in page, which redirects back to a loopback address of this program
    /// with a code, and trades the code for a token.
    /// </summary>
    internal async Task<AccountInfo> BrowserSignInAsync(Action<Uri> open, TimeSpan timeout) {
        // Port 0 lets the system pick a free loopback port. The probe is then stopped so that
        // HttpListener can register that exact port, since its prefix needs a fixed number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // HttpListener prefixes must end with "/".
        string redirect = $"http://127.0.0.1:{port}/callback/";
        // 16 random bytes give 32 hex characters. The callback must return them unchanged.
        string state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect);
        listener.Start();
        open(new Uri(Origin, "auth/browser?redirect_uri=" + Uri.EscapeDataString(redirect) + "&state=" + state));
        HttpListenerContext callback;
        // Only the first request to the listener is handled. WaitAsync throws TimeoutException
        // once the timeout passes.
        try { callback = await listener.GetContextAsync().WaitAsync(timeout); }
        catch (TimeoutException) { throw new AccountFailure("browser_timeout"); }
        string code = callback.Request.QueryString["code"] ?? "";
        bool valid = callback.Request.QueryString["state"] == state && code.Length != 0;
        // The browser gets a reply page whether or not the callback was valid, before any failure
        // is thrown.
        byte[] page = System.Text.Encoding.UTF8.GetBytes(valid ? L10n.T("Zalogowano. Możesz wrócić do aplikacji.") : L10n.T("Logowanie nie powiodło się."));
        callback.Response.ContentType = "text/plain; charset=utf-8";
        await callback.Response.OutputStream.WriteAsync(page);
        callback.Response.Close();
        if (!valid) throw new AccountFailure("invalid_state");
        return Accept(await SendAsync("auth/token", "POST", JsonSerializer.SerializeToUtf8Bytes(new { code }), null));
    }

    /// <summary>
    /// Signs in again with the stored token. A token the service refuses is forgotten.
    /// </summary>
    internal async Task<AccountInfo?> RestoreAsync() {
        byte[]? stored = store.Load();
        // With no stored token, nothing is sent.
        if (stored is null) return null;
        string value = System.Text.Encoding.UTF8.GetString(stored);
        byte[] response;
        try { response = await SendAsync("auth/me", "GET", null, value); }
        catch (AccountFailure error) when (error.Code != "unreachable") { store.Clear(); return null; }
        using var document = JsonDocument.Parse(response);
        // The token is adopted only after the service has accepted it.
        token = value;
        return User = Read(document.RootElement);
    }

    internal async Task SignOutAsync() {
        // Local state is cleared before the request, so signing out completes even when the logout
        // call fails. That call's failures are ignored.
        string? value = token;
        token = null;
        User = null;
        store.Clear();
        if (value is not null) {
            try { await SendAsync("auth/logout", "POST", null, value); } catch (Exception error) when (error is AccountFailure or LicenseFailure) { }
        }
    }

    /// <summary>
    /// An authenticated request for the signed-in user; another user's request fails.
    /// </summary>
    internal Task<byte[]> BackendAsync(string path, string method, byte[]? body, string user) =>
        token is null || User?.Id != user ? throw new AccountFailure("signed_out") : SendAsync(path, method, body, token);

    public void Dispose() => http.Dispose();
}

/// <summary>
/// Binds this computer's licence to the signed-in account. The device key and the last entitlement
/// are kept in the key store; an entitlement counts only with the vendor's signature.
/// </summary>
internal sealed class DesktopLicenseClient(PelmevelCoreAuth auth, DesktopLicenseConfig config, IAccountTokenStore store) : IDisposable {
    sealed record Stored(string user, string device_key, string? entitlement, string? signature);

    Stored Read() {
        byte[]? bytes = store.Load();
        Stored? stored = null;
        // Stored JSON that does not parse is treated as absent.
        try { if (bytes is not null) stored = JsonSerializer.Deserialize<Stored>(bytes); } catch (JsonException) { }
        // A missing record gets a new device key of 32 random bytes, written as 64 lower-case hex
        // characters. Read does not save it, so the key is only fixed once Write runs.
        return stored ?? new Stored("", Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(), null, null);
    }

    void Write(Stored value) => store.Save(JsonSerializer.SerializeToUtf8Bytes(value));

    /// <summary>
    /// Without a verified entitlement, the state is "noLicense" with expiry 0 and nothing allowed,
    /// but the device key is kept.
    /// </summary>
    DesktopLicenseState State(Stored value) => Verify(value) ?? new("noLicense", 0, false, false, value.device_key);

    /// <summary>
    /// The entitlement is JSON {device_key, status, expires, sharing, clipboard} signed with the
    /// vendor's ECDSA P-256 key; without that key nothing verifies.
    /// </summary>
    DesktopLicenseState? Verify(Stored value) {
        if (value.entitlement is null || value.signature is null || config.vendor_key.Length == 0) return null;
        try {
            using var key = ECDsa.Create();
            // The vendor key is a DER SubjectPublicKeyInfo.
            key.ImportSubjectPublicKeyInfo(config.vendor_key, out _);
            byte[] payload = Convert.FromBase64String(value.entitlement);
            // This overload expects the fixed-width r‖s signature form, which is 64 bytes for
            // P-256, not DER.
            if (!key.VerifyData(payload, Convert.FromBase64String(value.signature), HashAlgorithmName.SHA256)) return null;
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            // A valid signature issued for another device's key is refused.
            if (root.GetProperty("device_key").GetString() != value.device_key) return null;
            // All four fields are required. A missing one throws KeyNotFoundException and yields
            // null.
            return new(root.GetProperty("status").GetString() ?? "", root.GetProperty("expires").GetUInt64(), root.GetProperty("sharing").GetBoolean(), root.GetProperty("clipboard").GetBoolean(), value.device_key);
        } catch (Exception error) when (error is FormatException or CryptographicException or JsonException or KeyNotFoundException or InvalidOperationException) {
            return null;
        }
    }

    internal Task BindAsync(string user) => Task.Run(() => {
        var stored = Read();
        // A different user drops the previous entitlement but keeps the device key. This also
        // persists a freshly made key.
        if (stored.user != user) Write(stored with { user = user, entitlement = null, signature = null });
    });

    internal Task<DesktopLicenseState> LocalAsync() => Task.Run(() => State(Read()));

    /// <summary>
    /// Asks the service to activate, refresh or deactivate this device. An entitlement that does not
    /// verify is refused and not kept.
    /// </summary>
    internal async Task<DesktopLicenseState> UpdateAsync(string user, string action) {
        var stored = await Task.Run(Read);
        // The anonymous member takes its name, device_key, from the property, and that becomes the
        // JSON field name.
        byte[] response = await auth.BackendAsync("entitlements/" + action, "POST", JsonSerializer.SerializeToUtf8Bytes(new { stored.device_key }), user);
        // Deactivation ignores the response body and clears the entitlement locally.
        if (action == "deactivate") {
            var cleared = stored with { entitlement = null, signature = null };
            await Task.Run(() => Write(cleared));
            return State(cleared);
        }
        using var document = JsonDocument.Parse(response);
        var root = document.RootElement;
        var next = stored with {
            entitlement = root.TryGetProperty("entitlement", out var entitlement) ? entitlement.GetString() : null,
            signature = root.TryGetProperty("signature", out var signature) ? signature.GetString() : null
        };
        // Status 0 marks a failed local check. Nothing is written, so the previously stored
        // entitlement stays.
        var state = Verify(next) ?? throw new LicenseFailure(0, "signature");
        await Task.Run(() => Write(next));
        return state;
    }

    /// <summary>
    /// Signing out keeps the device key.
    /// </summary>
    internal Task SignOutAsync() => Task.Run(() => Write(Read() with { user = "", entitlement = null, signature = null }));

    public void Dispose() { }
}

/// <summary>
/// The TelroZo account as the window shows it, with this computer's licence.
/// </summary>
internal sealed class AccountModel {
    readonly PelmevelCoreAuth? auth;
    readonly bool preview;
    internal LicenseModel License { get; } = new();
    internal AccountInfo? Info { get; private set; }
    internal bool Busy { get; private set; }
    /// <summary>
    /// Preview counts as configured even though auth stays null.
    /// </summary>
    internal bool Configured => auth is not null || preview;
    internal string Issue { get; private set; } = "";
    internal event Action? Changed;

    internal AccountModel(string origin, bool preview) {
        this.preview = preview;
        License.Changed += () => Changed?.Invoke();
        // Preview never contacts the service. With auth null, Run and SignOutAsync return at once.
        if (preview) return;
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http")) {
            Issue = L10n.T("Usługa konta nie jest skonfigurowana.");
            return;
        }
        auth = new PelmevelCoreAuth(uri, new LinuxAuthTokenStore(origin, "auth"));
        License.Start(auth, origin);
    }

    /// <summary>
    /// Unknown codes and bare statuses, such as "503", appear in the generic refusal message.
    /// </summary>
    static string Describe(string code) => code switch {
        "unreachable" => L10n.T("Nie można połączyć się z usługą konta."),
        "invalid_credentials" => L10n.T("Nieprawidłowy adres e-mail lub hasło."),
        "missing_credentials" => L10n.T("Podaj adres e-mail i hasło."),
        "browser_timeout" => L10n.T("Logowanie w przeglądarce nie zostało ukończone."),
        _ => L10n.Format("Usługa konta odmówiła ({0}).", code)
    };

    /// <summary>
    /// Signs in with the kept token, if any.
    /// </summary>
    internal Task StartAsync() => Run(async () => await auth!.RestoreAsync(), false);

    internal Task SignInAsync(string email, string password) => Run(() => auth!.SignInAsync(email, password), true);

    internal Task BrowserSignInAsync() => Run(() => auth!.BrowserSignInAsync(uri =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }), TimeSpan.FromMinutes(2)), true);

    async Task Run(Func<Task<AccountInfo?>> signIn, bool interactive) {
        // A request made while another is running is dropped, not queued.
        if (auth is null || Busy) return;
        Busy = true;
        Issue = "";
        Changed?.Invoke();
        // Only a successful sign-in or restore replaces Info; a failure leaves it as it was.
        try { Info = await signIn(); }
        catch (AccountFailure error) { Issue = Describe(error.Code); }
        catch (LicenseFailure error) { Issue = Describe(error.Code.Length == 0 ? error.Status.ToString() : error.Code); }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException or IOException or HttpListenerException) { Issue = L10n.T("Logowanie nie powiodło się."); }
        finally { Busy = false; Changed?.Invoke(); }
        // This runs after Busy is cleared, and for any Info still set, including one left by an
        // earlier sign-in.
        if (Info is not null) await License.SignedInAsync(Info.Id, interactive);
    }

    internal async Task SignOutAsync() {
        if (auth is null || Busy) return;
        Busy = true;
        Changed?.Invoke();
        try {
            await License.SignOutAsync();
            await auth.SignOutAsync();
            Info = null;
            Issue = "";
        } catch (IOException) {
            Issue = L10n.T("Nie można usunąć zapisanego logowania.");
        } finally { Busy = false; Changed?.Invoke(); }
    }

    internal void SetPreview(string scenario, ulong? licenseEndsAt = null) {
        // Every scenario except "signedOut" shows a fixed preview account.
        Info = scenario == "signedOut" ? null : new AccountInfo("preview", "ada@example.com");
        License.SetPreview(scenario, licenseEndsAt);
    }

    internal void Stop() {
        // The licence stops before the HTTP client is disposed.
        License.Stop();
        auth?.Dispose();
    }
}
