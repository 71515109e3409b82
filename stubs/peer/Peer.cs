// Stand-in for the GCmesh app on the other computer (a Mac or Windows controller), for tries and
// tests on this machine. It runs over libcrossinput_core with its own vault file, advertises its
// presence, reads commands on standard input and prints one line for each event it receives.
// Its one screen is "MacBook Pro", 1512 x 982 at scale 2000, left of the app's displays; it keeps
// the shared desk, grants edits, checks submitted layouts, answers pings, and sends capture and
// return at the shared edge.
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

static class Core {
    const string Library = "crossinput_core";
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate nint Load(nint context, nint output, nuint capacity);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] internal delegate bool Save(nint context, nint expected, nint bytes, nuint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] internal delegate bool Prompt(nint context, byte kind, nint value, nint output, nuint capacity);
    [DllImport(Library)] internal static extern nint ci_vault_open([MarshalAs(UnmanagedType.LPUTF8Str)] string role, nint context, Load load, Save save);
    [DllImport(Library)] internal static extern nint ci_vault_device_id(nint vault, byte[] output, nuint capacity);
    [DllImport(Library)] internal static extern nint ci_pair_control_new();
    [DllImport(Library)] internal static extern nint ci_pair_compare(nint vault, [MarshalAs(UnmanagedType.LPUTF8Str)] string address, [MarshalAs(UnmanagedType.LPUTF8Str)] string? expected, [MarshalAs(UnmanagedType.I1)] bool server, nint context, Prompt prompt, byte[] output, nuint capacity, nint control);
    [DllImport(Library)] internal static extern nint ci_discovery_new([MarshalAs(UnmanagedType.LPUTF8Str)] string id, byte purpose, ushort port, [MarshalAs(UnmanagedType.I1)] bool ipv6);
    [DllImport(Library)] internal static extern void ci_discovery_free(nint advertisement);
    [DllImport(Library)] internal static extern nint ci_discovery_browser_new([MarshalAs(UnmanagedType.LPUTF8Str)] string own);
    [DllImport(Library)] internal static extern nint ci_discovery_browser_list(nint browser, byte[] output, nuint capacity);
    [DllImport(Library)] internal static extern nint ci_stored_client_new(nint vault, [MarshalAs(UnmanagedType.LPUTF8Str)] string address, [MarshalAs(UnmanagedType.LPUTF8Str)] string peer);
    [DllImport(Library)] internal static extern int ci_connection_send(nint connection, byte[] data, nuint size);
    [DllImport(Library)] internal static extern nint ci_connection_receive(nint connection, byte[] output, nuint capacity, int timeout);
    [DllImport(Library)] internal static extern void ci_connection_free(nint connection);
    [DllImport(Library)] internal static extern nint ci_clipboard_new(nint connection, byte version, [MarshalAs(UnmanagedType.I1)] bool enabled);
    [DllImport(Library)] internal static extern void ci_clipboard_peer(nint state, uint caps);
    [DllImport(Library)] internal static extern int ci_clipboard_status(nint state);
    [DllImport(Library)] [return: MarshalAs(UnmanagedType.I1)] internal static extern bool ci_clipboard_receive(nint state, byte[] frame, nuint size);
    [DllImport(Library)] [return: MarshalAs(UnmanagedType.I1)] internal static extern bool ci_clipboard_observe(nint state, byte[] text, nuint size);
    [DllImport(Library)] internal static extern long ci_clipboard_text(nint state, byte[] output, nuint capacity);
    [DllImport(Library)] internal static extern void ci_clipboard_applied(nint state);
    [DllImport(Library)] internal static extern long ci_clipboard_next(nint state, ulong session, ulong sequence, byte[] output, nuint capacity);
}

sealed record Screen(string device_id, string display_id, string name, uint width, uint height, uint scale_milli);

static class Peer {
    const int Width = 1512, Height = 982;
    static readonly object Sync = new();
    static readonly Queue<bool> Answers = new();
    static string vaultPath = "";
    static byte[]? loaded;
    static readonly Core.Load LoadVault = (_, output, capacity) => {
        if (!File.Exists(vaultPath)) return 0;
        loaded = File.ReadAllBytes(vaultPath);
        if ((nuint)loaded.Length > capacity) return -1;
        Marshal.Copy(loaded, 0, output, loaded.Length);
        return loaded.Length;
    };
    static readonly Core.Save SaveVault = (_, expected, bytes, size) => {
        byte[] current = File.Exists(vaultPath) ? File.ReadAllBytes(vaultPath) : [];
        if (expected == 0 ? current.Length != 0 : current.Length == 0 || !System.Security.Cryptography.SHA256.HashData(current).AsSpan().SequenceEqual(Read(expected, 32))) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(vaultPath)!);
        File.WriteAllBytes(vaultPath + ".tmp", Read(bytes, (int)size));
        File.Move(vaultPath + ".tmp", vaultPath, true);
        return true;
    };
    static readonly Core.Prompt Ask = Prompt;
    static nint vault, connection, clipboard, advertisement;
    static string id = "", appId = "";
    static Screen[] appScreens = [];
    static JsonNode? desk;
    static bool captured;
    static int px, py;
    static ulong sequence;

    static byte[] Read(nint pointer, int size) { byte[] data = new byte[size]; Marshal.Copy(pointer, data, 0, size); return data; }
    static void Say(string line) { lock (Sync) Console.WriteLine(line); }

    static int Main(string[] args) {
        string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } home ? home : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        vaultPath = args.Length == 2 && args[0] == "--vault" ? Path.GetFullPath(args[1]) : Path.Combine(data, "gcmesh-peer", "vault");
        vault = Core.ci_vault_open("controller", 0, LoadVault, SaveVault);
        if (vault == 0) { Console.Error.WriteLine("peer vault unavailable: " + vaultPath); return 1; }
        byte[] buffer = new byte[64];
        Core.ci_vault_device_id(vault, buffer, 64);
        id = Encoding.ASCII.GetString(buffer);
        advertisement = Core.ci_discovery_new(id, 1, 0, false);
        nint browser = Core.ci_discovery_browser_new(id);
        Say("ready " + id);
        while (Console.ReadLine() is { } line) {
            string[] word = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (word.Length == 0) continue;
            string rest = word.Length > 1 ? word[1] : "";
            int[] n = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(item => int.TryParse(item, out int value) ? value : 0).ToArray();
            switch (word[0]) {
                case "quit": if (connection != 0) Core.ci_connection_free(connection); return 0;
                case "yes" or "no": lock (Answers) { Answers.Enqueue(word[0] == "yes"); Monitor.PulseAll(Answers); } break;
                case "discoverable": Pair("auto:49056", true); break;
                case "pair": Pair(rest, false); break;
                case "connect": Connect(browser, rest.Trim()); break;
                case "enter" when n.Length == 2: Send(new { type = "enter", display_id = appScreens.FirstOrDefault()?.display_id ?? "", x = n[0], y = n[1] }); break;
                case "move" when n.Length == 2: Send(new { type = "move", dx = n[0], dy = n[1] }); break;
                case "button" when n.Length == 2: Send(new { type = "button", button = n[0], down = n[1] != 0 }); break;
                case "key" when n.Length == 2: Send(new { type = "key", usage = n[0], down = n[1] != 0 }); break;
                case "wheel" when n.Length == 2: Send(new { type = "wheel", vertical = n[0], horizontal = n[1] }); break;
                case "leave": Send(new { type = "leave" }); break;
                case "copy":
                    byte[] text = Encoding.UTF8.GetBytes(rest);
                    if (clipboard == 0 || !Core.ci_clipboard_observe(clipboard, text.Length == 0 ? [0] : text, (nuint)text.Length)) Say("copy refused " + (clipboard == 0 ? -1 : Core.ci_clipboard_status(clipboard)));
                    break;
                default: Say("unknown " + line); break;
            }
        }
        return 0;
    }

    static bool Prompt(nint context, byte kind, nint value, nint output, nuint capacity) {
        string text = Marshal.PtrToStringUTF8(value) ?? "";
        if (kind == 4) {
            advertisement = Core.ci_discovery_new(id, 4, ushort.Parse(text.Split(':')[1]), false);
            Say("discoverable " + text);
            return true;
        }
        using var comparison = JsonDocument.Parse(text);
        Say("code " + comparison.RootElement.GetProperty("peer").GetString() + " " + comparison.RootElement.GetProperty("code").GetString());
        lock (Answers) {
            while (Answers.Count == 0) if (!Monitor.Wait(Answers, 120000)) return false;
            return Answers.Dequeue();
        }
    }

    static void Pair(string address, bool server) => new Thread(() => {
        byte[] output = new byte[65];
        lock (Answers) Answers.Clear();
        nint result = Core.ci_pair_compare(vault, address, null, server, 0, Ask, output, 65, Core.ci_pair_control_new());
        if (server) { Core.ci_discovery_free(advertisement); advertisement = Core.ci_discovery_new(id, 1, 0, false); }
        Say(result == 64 ? "paired " + Encoding.ASCII.GetString(output, 0, 64) : "pair failed");
    }) { IsBackground = true }.Start();

    static void Connect(nint browser, string device) {
        byte[] list = new byte[262144];
        string? address = null;
        for (int attempt = 0; attempt < 30 && address is null; attempt++) {
            nint size = Core.ci_discovery_browser_list(browser, list, (nuint)list.Length);
            if (size > 0)
                foreach (var entry in JsonDocument.Parse(list.AsMemory(0, (int)size)).RootElement.EnumerateArray())
                    if (entry.GetProperty("device_id").GetString() == device && entry.GetProperty("purpose").GetString() == "input")
                        address = entry.GetProperty("addresses").EnumerateArray().Select(item => item.GetString()).FirstOrDefault();
            if (address is null) Thread.Sleep(200);
        }
        connection = address is null ? 0 : Core.ci_stored_client_new(vault, address, device);
        if (connection == 0) { Say("connect failed " + (address ?? "(not heard)")); return; }
        appId = device;
        clipboard = Core.ci_clipboard_new(connection, 1, true);
        Say("connected " + device);
        new Thread(Receive) { IsBackground = true }.Start();
    }

    static void Send(object message) {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(message);
        byte[] frame = new byte[json.Length + 1];
        frame[0] = 1;
        json.CopyTo(frame, 1);
        if (connection == 0 || Core.ci_connection_send(connection, frame, (nuint)frame.Length) != 0) Say("send failed");
    }

    static void Receive() {
        byte[] buffer = new byte[4 * 1024 * 1024], output = new byte[65536], text = new byte[2 * 1024 * 1024];
        ulong session = (ulong)Random.Shared.NextInt64();
        for (;;) {
            int size = (int)Core.ci_connection_receive(connection, buffer, (nuint)buffer.Length, 50);
            if (size < 0) { Say("closed"); return; }
            if (size > 0 && buffer[0] == 2) {
                if (!Core.ci_clipboard_receive(clipboard, buffer, (nuint)size)) Say("clipboard frame rejected");
                long length = Core.ci_clipboard_text(clipboard, text, (nuint)text.Length);
                if (length >= 0) { Say("clipboard " + Encoding.UTF8.GetString(text, 0, (int)length)); Core.ci_clipboard_applied(clipboard); }
            } else if (size > 0) Handle(JsonNode.Parse(buffer.AsSpan(1, size - 1))!.AsObject());
            for (long next; (next = Core.ci_clipboard_next(clipboard, session, sequence + 1, output, (nuint)output.Length)) > 0; sequence++)
                Core.ci_connection_send(connection, output, (nuint)next);
        }
    }

    static (int X, int Y, int W, int H) Rect(JsonNode placement) {
        var display = placement["display"]!;
        var screen = display["device_id"]!.GetValue<string>() == id ? new Screen(id, "mbp", "", Width, Height, 2000)
            : appScreens.FirstOrDefault(item => item.display_id == display["display_id"]!.GetValue<string>());
        return (placement["x"]!.GetValue<int>(), placement["y"]!.GetValue<int>(),
            placement["virtual_width"]?.GetValue<int>() ?? (int)(screen?.width ?? 1280), placement["virtual_height"]?.GetValue<int>() ?? (int)(screen?.height ?? 720));
    }

    static bool Inside((int X, int Y, int W, int H) r, int x, int y) => x >= r.X && x < r.X + r.W && y >= r.Y && y < r.Y + r.H;

    /// <summary>
    /// Displays of the two computers must share an edge, and none may overlap.
    /// </summary>
    static string Check(JsonNode candidate) {
        var items = candidate["config"]!["placements"]!.AsArray().Select(item => (Mine: item!["display"]!["device_id"]!.GetValue<string>() == id, Rect: Rect(item!))).ToArray();
        for (int i = 0; i < items.Length; i++)
            for (int j = i + 1; j < items.Length; j++) {
                var (a, b) = (items[i].Rect, items[j].Rect);
                if (a.X < b.X + b.W && b.X < a.X + a.W && a.Y < b.Y + b.H && b.Y < a.Y + a.H) return "overlap";
            }
        bool shared = items.Any(first => first.Mine && items.Any(second => !second.Mine && Touch(first.Rect, second.Rect)));
        return shared ? "" : "no_shared_edge";
    }

    static bool Touch((int X, int Y, int W, int H) a, (int X, int Y, int W, int H) b) =>
        (a.X + a.W == b.X || b.X + b.W == a.X) && a.Y < b.Y + b.H && b.Y < a.Y + a.H ||
        (a.Y + a.H == b.Y || b.Y + b.H == a.Y) && a.X < b.X + b.W && b.X < a.X + a.W;

    /// <summary>
    /// The app's displays are taken to sit side by side from 0 in the order of its hello, which is
    /// where their placements start.
    /// </summary>
    static (JsonNode Placement, int OriginX)? AppDisplayAt(int x) {
        int origin = 0;
        foreach (var screen in appScreens) {
            var placement = desk?["config"]!["placements"]!.AsArray().FirstOrDefault(item => item!["display"]!["display_id"]!.GetValue<string>() == screen.display_id);
            if (placement is not null && x >= origin && x < origin + screen.width) return (placement, origin);
            origin += (int)screen.width;
        }
        return null;
    }

    static JsonNode? Mine => desk?["config"]!["placements"]!.AsArray().FirstOrDefault(item => item!["display"]!["device_id"]!.GetValue<string>() == id);

    static void Handle(JsonObject message) {
        string type = message["type"]!.GetValue<string>();
        switch (type) {
            case "hello":
                appScreens = message["screens"]!.Deserialize<Screen[]>() ?? [];
                int left = 0;
                var placements = new JsonArray(new JsonObject { ["display"] = new JsonObject { ["device_id"] = id, ["display_id"] = "mbp" }, ["x"] = -Width, ["y"] = 0, ["virtual_width"] = null, ["virtual_height"] = null });
                foreach (var screen in appScreens) {
                    placements.Add(new JsonObject { ["display"] = new JsonObject { ["device_id"] = screen.device_id, ["display_id"] = screen.display_id }, ["x"] = left, ["y"] = 0, ["virtual_width"] = null, ["virtual_height"] = null });
                    left += (int)screen.width;
                }
                desk = new JsonObject { ["version"] = 1, ["revision"] = 1UL, ["epoch"] = 1UL, ["config"] = new JsonObject { ["version"] = 1, ["placements"] = placements, ["modifier_policy"] = "mac-shortcuts", ["scroll_scale_permille"] = 1000 }, ["editing"] = false };
                Core.ci_clipboard_peer(clipboard, message["caps"]!.GetValue<uint>());
                Send(new { type = "hello", device_id = id, caps = 3, screens = new[] { new Screen(id, "mbp", "MacBook Pro", Width, Height, 2000) }, desk });
                Say($"hello {message["device_id"]} screens {appScreens.Length}");
                break;
            case "ping": Send(new { type = "pong", t = message["t"]!.GetValue<long>() }); break;
            case "pong": break;
            case "edit": Send(new { type = "edit", granted = true }); Say("edit granted"); break;
            case "end_edit": Say("end_edit"); break;
            case "submit":
                var candidate = message["desk"]!;
                string reason = Check(candidate);
                Send(new { type = "result", accepted = reason.Length == 0, reason });
                if (reason.Length == 0) {
                    candidate["revision"] = desk!["revision"]!.GetValue<ulong>() + 1;
                    desk = candidate.DeepClone();
                    Send(new { type = "desk", desk });
                }
                Say(reason.Length == 0 ? "submit accepted" : "submit refused " + reason);
                break;
            case "motion":
                int x = message["x"]!.GetValue<int>(), y = message["y"]!.GetValue<int>();
                if (captured || message["clear"]?.GetValue<bool>() != true || Mine is not { } mine || AppDisplayAt(x) is not { } at) return;
                var own = Rect(mine);
                var app = Rect(at.Placement);
                int deskX = app.X + x - at.OriginX, deskY = app.Y + y;
                foreach (var (stepX, stepY) in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) })
                    if (!Inside(app, deskX + stepX, deskY + stepY) && Inside(own, deskX + stepX, deskY + stepY)) {
                        captured = true;
                        (px, py) = (deskX + stepX - own.X, deskY + stepY - own.Y);
                        Send(new { type = "capture" });
                        Say($"capture {x} {y}");
                        return;
                    }
                break;
            case "move" when captured:
                int dx = message["dx"]!.GetValue<int>(), dy = message["dy"]!.GetValue<int>();
                Say($"move {dx} {dy}");
                var rect = Rect(Mine!);
                int nextX = px + dx, nextY = Math.Clamp(py + dy, 0, rect.H - 1);
                if (nextX >= 0 && nextX < rect.W) { (px, py) = (nextX, nextY); return; }
                int targetX = rect.X + nextX, targetY = rect.Y + nextY, origin = 0;
                foreach (var screen in appScreens) {
                    var placement = desk!["config"]!["placements"]!.AsArray().First(item => item!["display"]!["display_id"]!.GetValue<string>() == screen.display_id)!;
                    var r = Rect(placement);
                    if (Inside(r, targetX, targetY)) {
                        captured = false;
                        Send(new { type = "return", x = origin + targetX - r.X, y = targetY - r.Y });
                        Say($"return {origin + targetX - r.X} {targetY - r.Y}");
                        return;
                    }
                    origin += (int)screen.width;
                }
                (px, py) = (Math.Clamp(nextX, 0, rect.W - 1), nextY);
                break;
            case "release": captured = false; Say("release"); break;
            default: Say(type + " " + string.Join(" ", message.Where(item => item.Key != "type").Select(item => item.Value?.ToJsonString()))); break;
        }
    }
}
