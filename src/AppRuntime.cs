/*
 * Wraps native application state in managed types: a gate whose actions return tickets that can be
 * checked later, settings stored as JSON through native load and save calls, and a table that maps
 * Polish source strings to English. Settings are loaded at launch. L10n.Configure then picks the
 * language that T and Format use for every later lookup.
 */
using CrossInput.Platform;

unsafe sealed class AppRunGate : IDisposable
{
    readonly nint handle = AppNative.ci_app_gate_new();
    /// <summary>
    /// Records the action first and then reads the ticket from the same handle, so the value
    /// returned is the ticket current after this action.
    /// </summary>
    public ulong Action(byte action) { AppNative.ci_app_gate_action(handle, action); return AppNative.ci_app_gate_ticket(handle); }
    public bool Valid(ulong ticket) => AppNative.ci_app_gate_valid(handle, ticket);
    public void Suspend(byte reason, bool intent) => AppNative.ci_app_gate_suspend(handle, reason, intent);
    public void Restore(byte reason) => AppNative.ci_app_gate_restore(handle, reason);
    public bool ResumePending => AppNative.ci_app_gate_resume_pending(handle);
    public bool Available => AppNative.ci_app_gate_available(handle);
    public void Dispose() => AppNative.ci_app_gate_free(handle);
}

sealed record NativeSettings {
    public int version { get; set; } = AppNative.ci_app_settings_version();
    public string selected_peer { get; set; } = "";
    public string[] outbound_peers { get; set; } = [];
    public string[] windows_peers { get; set; } = [];
    public bool auto_connect { get; set; } = true;
    public bool paused { get; set; } = true;
    public string modifier_policy { get; set; } = "mac-shortcuts";
    public uint scroll_scale_permille { get; set; } = 1000;
    public bool clipboard_enabled { get; set; } = true;
    public byte setup_step { get; set; }
    public bool setup_completed { get; set; }
    public string language { get; set; } = "auto";
    /// <summary>
    /// The file is checked for existence before Load runs, so FirstRun reflects the disk before any
    /// native call.
    /// </summary>
    internal static (NativeSettings Settings, bool FirstRun) LoadForLaunch(string path) { bool firstRun = !File.Exists(path); return (Load(path), firstRun); }
    public static NativeSettings Load(string path) {
        // The native call returns the byte count it wrote into the buffer. Zero or negative means
        // failure, and only the bytes actually read are deserialized.
        byte[] json = new byte[16385]; nint read = AppNative.ci_app_settings_load(path, json, (nuint)json.Length);
        if (read <= 0) throw new IOException("Settings invalid or unavailable; original file preserved");
        return System.Text.Json.JsonSerializer.Deserialize<NativeSettings>(json.AsSpan(0, (int)read)) ?? throw new IOException();
    }
    public void Save(string path) {
        byte[] json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(this);
        if (!AppNative.ci_app_settings_save(path, json, (nuint)json.Length)) throw new IOException("Settings could not be saved");
    }
}

internal static class L10n
{
    static readonly Dictionary<string, string> english = Read();
    internal static string Language { get; private set; } = Resolve("auto");
    /// <summary>
    /// An explicit "pl" or "en" wins; anything else falls back to the given system culture, or else
    /// the current UI culture. Example: Resolve("auto", "pl-PL") gives "pl", and Resolve("de",
    /// "en-US") gives "en".
    /// </summary>
    internal static string Resolve(string requested, string? system = null) => requested is "pl" or "en" ? requested : (system ?? System.Globalization.CultureInfo.CurrentUICulture.Name).StartsWith("pl", StringComparison.OrdinalIgnoreCase) ? "pl" : "en";
    internal static void Configure(string requested) => Language = Resolve(requested);
    private static Dictionary<string, string> Read() {
        using Stream? stream = typeof(L10n).Assembly.GetManifestResourceStream("GCmesh.English.json");
        return stream == null ? [] : System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
    }
    /// <summary>
    /// Source strings are Polish and are returned unchanged in Polish. Otherwise the English table
    /// is used, falling back to the source when the key or the embedded resource is missing.
    /// </summary>
    internal static string T(string source) => Language == "pl" ? source : english.GetValueOrDefault(source, source);
    /// <summary>
    /// Each {n} becomes arguments[n], formatted with the current culture. An index past the
    /// arguments stays literal, so in Polish Format("{0} z {2}", 3) yields "3 z {2}".
    /// </summary>
    internal static string Format(string source, params object[] arguments) => System.Text.RegularExpressions.Regex.Replace(T(source), "\\{([0-9]+)\\}", match => int.TryParse(match.Groups[1].Value, out int index) && index < arguments.Length ? Convert.ToString(arguments[index], System.Globalization.CultureInfo.CurrentCulture) ?? "" : match.Value);
}
