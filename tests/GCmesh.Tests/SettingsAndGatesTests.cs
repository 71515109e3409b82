using CrossInput.Platform;
using Xunit;

public class SettingsAndGatesTests {
    [Fact]
    public async Task FirstStartWritesDefaultsAndPreferencesSurviveARestart() {
        // The gcmesh folder does not exist yet, so the constructor must create it before writing
        // the first settings file.
        string path = Path.Combine(TestEnvironment.Folder(), "gcmesh", "settings.json");
        var model = new WindowsAppModel(new InlineContext(), false, path, "http://127.0.0.1:1/");
        Assert.True(File.Exists(path));
        // A first run starts paused.
        Assert.True(model.Settings.paused);
        // The settings file is readable and writable by its owner only.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
        await model.SavePreferencesAsync(false, false);
        await model.SaveLanguageAsync("pl");
        await model.ShutdownAsync();

        var restarted = new WindowsAppModel(new InlineContext(), false, path, "http://127.0.0.1:1/");
        Assert.False(restarted.Settings.auto_connect);
        Assert.False(restarted.Settings.clipboard_enabled);
        Assert.Equal("pl", restarted.Settings.language);
        // Loading a saved language also sets the process-wide L10n language, so the test resets it
        // to English before it ends.
        Assert.Equal("pl", L10n.Language);
        await restarted.ShutdownAsync();
        L10n.Configure("en");
    }

    [Fact]
    public async Task UnreadableSettingsAreKeptAndReported() {
        // The cases are truncated JSON, a value of the wrong type and a negative scale. Each must
        // leave the file byte for byte as it was, fall back to the "auto" defaults and report a
        // message.
        foreach (string text in new[] { "{\"language\": \"pl\"", "{\"language\": \"pl\", \"auto_connect\": \"yes\"}", "{\"language\": \"pl\", \"scroll_scale_permille\": -1}" }) {
            string path = Path.Combine(TestEnvironment.Folder(), "settings.json");
            File.WriteAllText(path, text);
            var model = new WindowsAppModel(new InlineContext(), false, path, "http://127.0.0.1:1/");
            Assert.Equal(text, File.ReadAllText(path));
            Assert.Equal("auto", model.Settings.language);
            Assert.NotEqual("", model.Message);
            await model.ShutdownAsync();
        }
    }

    /// <summary>
    /// These inputs are an array, two top-level values, a bad literal and JSON null. Load refuses
    /// each of them and does not rewrite the file.
    /// </summary>
    [Theory]
    [InlineData("[1, 2]")]
    [InlineData("{\"a\": 1} {}")]
    [InlineData("{\"a\": tru}")]
    [InlineData("null")]
    public void SettingsThatAreNotOneObjectAreRefused(string text) {
        string path = Path.Combine(TestEnvironment.Folder(), "settings.json");
        File.WriteAllText(path, text);
        Assert.Throws<IOException>(() => NativeSettings.Load(path));
        Assert.Equal(text, File.ReadAllText(path));
    }

    [Fact]
    public void OversizedSettingsAreRefusedAndMissingOnesAreDefaults() {
        string path = Path.Combine(TestEnvironment.Folder(), "settings.json");
        // A missing file counts as a first run with default settings, not as an error.
        var (settings, firstRun) = NativeSettings.LoadForLaunch(path);
        Assert.True(firstRun);
        Assert.Equal("auto", settings.language);
        // A 17000-character value makes the file larger than Load accepts.
        File.WriteAllText(path, "{\"language\": \"" + new string('x', 17000) + "\"}");
        Assert.Throws<IOException>(() => NativeSettings.Load(path));
    }

    [Fact]
    public void RunGateTicketsSuspendAndResume() {
        using var gate = new AppRunGate();
        ulong ticket = gate.Action(1);
        Assert.True(gate.Valid(ticket));
        gate.Suspend(1, true);
        // Suspending invalidates tickets issued before it.
        Assert.False(gate.Valid(ticket));
        Assert.False(gate.Available);
        Assert.False(gate.ResumePending);
        gate.Suspend(3, false);
        gate.Restore(1);
        Assert.False(gate.Available);
        gate.Restore(3);
        Assert.True(gate.Available);
        Assert.True(gate.ResumePending);
        gate.Action(2);
        Assert.False(gate.ResumePending);
        gate.Suspend(2, false);
        gate.Restore(2);
        Assert.False(gate.ResumePending);
    }

    [Fact]
    public void LicenceGateNeedsTheBitAnUnexpiredDateAndAClockThatDidNotGoBack() {
        ulong utc = 1_000_000_000, tick = 5000;
        var gate = new LicenseAccessGate(() => utc, () => tick);
        Assert.False(gate.Allows(Capability.Input));
        gate.Replace(new DesktopLicenseState("active", 1_000_100, true, false, ""));
        Assert.True(gate.Allows(Capability.Input));
        Assert.False(gate.Allows(Capability.Clipboard));
        // A tick below the last one seen (5000) counts as a clock that went back.
        tick = 4000;
        Assert.False(gate.Allows(Capability.Input));
        // The tick moves forward again, so only the later utc can close the gate.
        tick = 6000;
        utc = 1_000_100_000;
        Assert.False(gate.Allows(Capability.Input));
        utc = 1_000_000_000;
        gate.Replace(null);
        Assert.False(gate.Allows(Capability.Input));
    }

    [Fact]
    public void LanguageResolutionAndFormatting() {
        // "auto" takes Polish only from a Polish system locale and English otherwise. An explicit
        // choice ignores the locale.
        Assert.Equal("pl", L10n.Resolve("auto", "pl-PL"));
        Assert.Equal("en", L10n.Resolve("auto", "de-DE"));
        Assert.Equal("en", L10n.Resolve("en", "pl-PL"));
        Assert.Equal("pl", L10n.Resolve("pl", "en-US"));
        L10n.Configure("en");
        // Polish source texts are the keys, and the English catalogue maps them.
        Assert.Equal("Paired device 5.", L10n.Format("Sparowano urządzenie {0}.", 5));
        // A text not in the catalogue is formatted as it stands: {2} has no argument, so it stays
        // literal.
        Assert.Equal("5 z {2}", L10n.Format("{0} z {2}", 5, 6));
        Assert.Equal("Nie ma takiego tekstu", L10n.T("Nie ma takiego tekstu"));
        L10n.Configure("pl");
        Assert.Equal("Sparowano urządzenie 5.", L10n.Format("Sparowano urządzenie {0}.", 5));
        L10n.Configure("en");
    }

    [Fact]
    public void EveryPolishTextHasAnEnglishEntry() {
        using var stream = typeof(L10n).Assembly.GetManifestResourceStream("GCmesh.English.json")!;
        var english = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
        string source = Path.Combine(AppContext.BaseDirectory, "../../../../../src");
        // The regex collects every literal first argument of L10n.T and L10n.Format, including
        // escaped quotes. Texts built at run time are not seen.
        var texts = Directory.GetFiles(source, "*.cs", SearchOption.AllDirectories)
            .SelectMany(file => System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(file), "L10n\\.(?:T|Format)\\(\"((?:[^\"\\\\]|\\\\.)*)\""))
            .Select(match => match.Groups[1].Value).ToArray();
        // An empty match list would mean the relative src path is wrong and the check below proves
        // nothing.
        Assert.NotEmpty(texts);
        Assert.All(texts, text => Assert.True(english.ContainsKey(text), text));
    }

    [Fact]
    public void DisplaysAreDescribedInNameOrderWithStableIds() {
        var displays = DisplayTopology.Describe([
            new X11.Monitor { Name = "HDMI-1", X = 1920, Width = 1280, Height = 1024 },
            new X11.Monitor { Name = "DP-1", Width = 1920, Height = 1080, Primary = 1, Rotation = 90 }]);
        // Output is ordered by name, whatever the input order.
        Assert.Equal(["DP-1", "HDMI-1"], displays.Select(display => display.Name));
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData("xrandr:DP-1"u8.ToArray())), displays[0].Id);
        // Right is inclusive: 1920 + 1280 - 1 = 3199.
        Assert.Equal(3199, displays[1].Right);
        Assert.True(displays[0].Primary);
        Assert.Equal(90, displays[0].RotationDegrees);
        // A 10-by-100 monitor is refused, and so are two monitors sharing a name.
        Assert.Throws<InvalidOperationException>(() => DisplayTopology.Describe([new X11.Monitor { Name = "A", Width = 10, Height = 100 }]));
        Assert.Throws<InvalidOperationException>(() => DisplayTopology.Describe([new X11.Monitor { Name = "A", Width = 100, Height = 100 }, new X11.Monitor { Name = "A", Width = 100, Height = 100 }]));
    }

    [Fact]
    public void ThisComputersDisplaysComeFromRandR() {
        // This needs a live X display with RandR. Every display it reports must still count as
        // current.
        var displays = DisplayTopology.Enumerate();
        Assert.NotEmpty(displays);
        Assert.All(displays, display => Assert.True(DisplayTopology.IsCurrent(display)));
    }
}
