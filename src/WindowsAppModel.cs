using System.Net;
using CrossInput.Discovery;
using CrossInput.Mesh.Transport;
using CrossInput.Platform;

/// <summary>
/// The state MainWindow shows and the actions it takes. Changed is raised on the GTK thread. In
/// preview there is no vault, network, capture or file: demo settings, one demo display and a demo
/// identity stand in.
/// </summary>
internal sealed class WindowsAppModel {
    readonly SynchronizationContext context;
    readonly bool preview;
    readonly string settingsPath;
    readonly WindowsVault? vault;
    readonly NearbyBrowser? browser;
    readonly WindowsNetworkMonitor? network;
    Thread? loop;
    WindowsPairOperation? pairing;
    Task pairingTask = Task.CompletedTask;
    bool locked, displaysChanged, stopped;
    /// <summary>
    /// This is written from the NetworkChange thread and consumed by RefreshAsync.
    /// </summary>
    volatile bool networkChanged;

    internal AppRunGate Gate { get; } = new();
    public WindowsSourceOptions SourceOptions { get; set; } = new(false);
    public NativeSettings Settings { get; private set; }
    public ReceiverSnapshot? Session { get; private set; }
    public string ConnectionPhase => Session is not null ? "connected" : Busy ? "listening" : "idle";
    public string Status { get; private set; } = "";
    public string Message { get; private set; } = "";
    public bool Ready => vault is not null || preview;
    public bool PairingBusy => pairing is not null;
    public IReadOnlyList<DisplayInfo> Displays { get; private set; } = [];
    public string PublicID { get; } = "";
    public VaultPeer[] Peers { get; private set; } = [];
    public NearbyDevice[] Nearby { get; private set; } = [];
    public PairViewState Pairing { get; private set; } = new("idle");
    public DeskCommands Commands { get; } = new();
    public AccountModel Account { get; }
    public bool Busy => loop is not null;
    public bool HasPairedSelection => Peers.Any(peer => peer.IsActive && peer.device_id == Settings.selected_peer);
    public bool CanRequestConnection => !preview && vault is not null && HasPairedSelection && !Busy && !PairingBusy;
    public bool CanStart => CanRequestConnection && Gate.Available && LinuxDesktopSession.AllowsInput && Account.License.Access.Allows(Capability.Input);
    public event Action? Changed;

    public WindowsAppModel(SynchronizationContext context, bool preview, string? settingsPath, string? accountOrigin) {
        this.context = context;
        this.preview = preview;
        // An empty XDG_CONFIG_HOME counts as unset, so settings then go to
        // ~/.config/gcmesh/settings.json.
        string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } home ? home : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        this.settingsPath = settingsPath ?? Path.Combine(config, "gcmesh", "settings.json");
        // An explicit origin wins over the environment variable, which in turn wins over the
        // built-in default.
        Account = new AccountModel(accountOrigin ?? Environment.GetEnvironmentVariable("QUAMELIA_ACCOUNT_ORIGIN") ?? "https://vendor.example/quamelia/api/", preview);
        Account.Changed += Raise;
        if (preview) {
            PublicID = "3F9A0C41D2B7E85A6C19F04B7D2E3A58C6B1F09E4D7A2C35B8E61F0A9D4C27B3";
            Settings = new NativeSettings { selected_peer = "8B2E7F40A1C95D36E0B4F7A2C81D69E5F3A0B7C42D1E86F59A3C0B7E24D1F68A", paused = false };
            Peers = [new VaultPeer(Settings.selected_peer, true)];
            Displays = DisplayTopology.Describe([new X11.Monitor { Name = "DP-1", Width = 1920, Height = 1080, Primary = 1 }]);
            L10n.Configure(Settings.language);
            return;
        }
        string issue = "";
        try {
            var (settings, firstRun) = NativeSettings.LoadForLaunch(this.settingsPath);
            Settings = settings;
            // Only a first run writes the file here; a file that failed to load is not written at
            // startup.
            if (firstRun) Settings.Save(this.settingsPath);
        } catch (Exception error) when (error is IOException or System.Text.Json.JsonException) {
            Settings = new NativeSettings();
            issue = "Nie można odczytać pliku ustawień. Użyto ustawień domyślnych, a plik pozostał bez zmian.";
        }
        L10n.Configure(Settings.language);
        Message = L10n.T(issue);
        try { Displays = DisplayTopology.Enumerate(); }
        catch (InvalidOperationException) { Message = L10n.T("Nie można odczytać układu ekranów."); }
        try {
            vault = new WindowsVault();
            PublicID = vault.DeviceId;
            Peers = vault.Peers();
            browser = new NearbyBrowser(vault.DeviceId);
        } catch (Exception error) when (error is IOException or DllNotFoundException) {
            // A vault that opened before a later step failed keeps its identity, so this message
            // appears only when there is none.
            if (vault is null) Message = L10n.T("Tożsamość urządzenia jest niedostępna.");
        }
        // A network change suspends at once from the network thread, passing whether a session
        // runs. The matching restore waits for the next RefreshAsync.
        network = new WindowsNetworkMonitor(() => { Gate.Suspend(3, Busy); networkChanged = true; });
        _ = Account.StartAsync();
        Status = IdleStatus();
    }

    void Raise() => context.Post(_ => Changed?.Invoke(), null);

    /// <summary>
    /// From the session thread. Anything from a session whose ticket is gone is dropped.
    /// </summary>
    internal void Publish(ReceiverSnapshot? snapshot, ulong ticket, string status) => context.Post(_ => {
        if (!Gate.Valid(ticket)) return;
        Session = snapshot;
        Status = status;
        Changed?.Invoke();
    }, null);

    internal void EmergencyFromSession(ulong ticket) {
        if (!Gate.Valid(ticket)) return;
        Gate.Action(3);
        // The gate action happens at once on the calling thread, while stopping the loop and
        // saving the pause wait for the UI thread.
        context.Post(_ => _ = EmergencyAsync(), null);
    }

    string IdleStatus() => L10n.T(vault is null ? "Tożsamość urządzenia jest niedostępna." : !HasPairedSelection ? "Wybierz sparowany komputer." :
        !Gate.Available ? "Połączenie zawieszone do czasu ustąpienia przyczyny." : Settings.paused ? "Połączenie wstrzymane." :
        !Account.License.Access.Allows(Capability.Input) ? "Sterowanie wymaga aktywnej licencji." : "Gotowy do połączenia.");

    /// <summary>
    /// Reads the vault, nearby devices and the suspend reasons, starts again when a suspended
    /// connection may resume, and retries a pending activation.
    /// </summary>
    public Task RefreshAsync() {
        if (preview) return Task.CompletedTask;
        if (vault is not null) Peers = vault.Peers();
        if (browser is not null) Nearby = browser.List();
        // Suspend and Restore are called once per lock or unlock transition, not on every refresh.
        if (locked != !LinuxDesktopSession.AllowsInput) {
            locked = !locked;
            if (locked) Gate.Suspend(1, Busy); else Gate.Restore(1);
        }
        // A display change takes two refreshes: one suspends and re-enumerates, and the next
        // restores. If enumeration fails, Displays is empty and nothing looks stale, so the next
        // refresh still restores.
        if (displaysChanged) { displaysChanged = false; Gate.Restore(2); }
        else if (Displays.Any(display => { try { return !DisplayTopology.IsCurrent(display); } catch (InvalidOperationException) { return true; } })) {
            Gate.Suspend(2, Busy);
            try { Displays = DisplayTopology.Enumerate(); } catch (InvalidOperationException) { Displays = []; }
            displaysChanged = true;
        }
        if (networkChanged) { networkChanged = false; Gate.Restore(3); }
        if (Gate.ResumePending && CanStart) Start();
        if (!Busy) Status = IdleStatus();
        // The signed-in account is handed on again, so that a refused activation is retried once its
        // cooldown has passed.
        return Account.Info is { } info && !Account.Busy ? Account.License.SignedInAsync(info.Id) : Task.CompletedTask;
    }

    public void Start() {
        if (!CanStart || vault is null) return;
        string peer = Settings.selected_peer;
        if (Settings.paused) { Settings.paused = false; Save(); }
        ulong ticket = Gate.Action(1);
        // The variable is declared first so the cleanup closure can compare loop against its own
        // thread.
        Thread? thread = null;
        thread = new Thread(() => {
            string issue = "";
            try { ReceiverLoop.Run(this, vault, peer, ticket); }
            catch (Exception) { issue = "Nie można uruchomić odbiornika."; }
            context.Post(_ => {
                // A loop that was already joined or replaced leaves the current state alone.
                if (loop != thread) return;
                loop = null;
                Session = null;
                Commands.Attach(null);
                if (issue.Length != 0) Message = L10n.T(issue);
                Status = IdleStatus();
                Changed?.Invoke();
            }, null);
        }) { IsBackground = true, Name = "GCmesh receiver" };
        loop = thread;
        Status = L10n.T("Uruchamianie odbiornika…");
        thread.Start();
        Raise();
    }

    async Task StopAsync() {
        // The thread is joined on the thread pool so the UI thread is not blocked. Every caller
        // takes a gate action before this.
        if (loop is { } thread) await Task.Run(thread.Join);
        // Clearing loop here makes the thread's own posted cleanup skip, since loop no longer
        // matches.
        loop = null;
        Session = null;
        Status = IdleStatus();
    }

    public async Task PauseAsync(bool persist) {
        Gate.Action(2);
        await StopAsync();
        if (persist) { Settings.paused = true; Save(); }
        Raise();
    }

    /// <summary>
    /// Local control at once: the session ends, which releases held input, and the pause is saved.
    /// </summary>
    public async Task EmergencyAsync() {
        Gate.Action(3);
        await StopAsync();
        Settings.paused = true;
        Save();
        Message = L10n.T("Awaryjny powrót: przywrócono sterowanie lokalne, połączenie wstrzymane.");
        Raise();
    }

    public async Task SelectPeerAsync(string id) {
        // Choosing the current peer or an inactive one does nothing, not even a gate action.
        if (!Peers.Any(peer => peer.device_id == id && peer.IsActive) || id == Settings.selected_peer) return;
        Gate.Action(4);
        await StopAsync();
        Settings.selected_peer = id;
        Save();
        Raise();
    }

    public async Task RevokeAsync(string id) {
        if (vault is null) return;
        if (id == Settings.selected_peer) { Gate.Action(4); await StopAsync(); }
        if (!vault.Revoke(id)) Message = L10n.T("Nie można usunąć zaufania.");
        Peers = vault.Peers();
        Raise();
    }

    /// <summary>
    /// A null device makes this computer discoverable; otherwise it pairs with that nearby device.
    /// A peer paired with windows set is recorded in windows_peers.
    /// </summary>
    public void BeginPair(string? deviceId, bool windows) {
        if (vault is null || pairing is not null) return;
        // Only entries advertised for pairing count, and the first address that parses as an IP
        // endpoint is used.
        string? address = deviceId is null ? null : Nearby.Where(device => device.device_id == deviceId && device.purpose == "pairing")
            .SelectMany(device => device.addresses).FirstOrDefault(item => IPEndPoint.TryParse(item, out _));
        if (deviceId is not null && address is null) { Message = L10n.T("Urządzenie nie ma już otwartego okna parowania."); return; }
        WindowsPairOperation? operation = null;
        operation = new WindowsPairOperation(state => context.Post(_ => {
            if (pairing != operation) return;
            Pairing = state;
            Changed?.Invoke();
        }, null));
        pairing = operation;
        Pairing = new("waiting");
        Message = "";
        pairingTask = Task.Run(() => operation.Run(vault, deviceId, address)).ContinueWith(task => context.Post(_ => {
            // After shutdown, the completion is skipped entirely.
            if (stopped) return;
            pairing = null;
            operation.Dispose();
            Pairing = new("idle");
            // A faulted or cancelled run counts as not paired.
            string? peer = task.IsCompletedSuccessfully ? task.Result : null;
            if (peer is not null) {
                if (windows && !Settings.windows_peers.Contains(peer)) { Settings.windows_peers = [.. Settings.windows_peers, peer]; Save(); }
                Peers = vault.Peers();
                Message = L10n.Format("Sparowano urządzenie {0}.", peer[..12]);
            } else Message = L10n.T("Parowanie nie zostało ukończone. Nic nie zapisano.");
            Changed?.Invoke();
        }, null));
        Raise();
    }

    public void Approve(bool value) => pairing?.Approve(value);
    public void CancelPair() => pairing?.Cancel();

    public Task SavePreferencesAsync(bool autoConnect, bool? clipboard = null) {
        Settings.auto_connect = autoConnect;
        if (clipboard is { } enabled) Settings.clipboard_enabled = enabled;
        Save();
        Raise();
        return Task.CompletedTask;
    }

    public Task SaveLanguageAsync(string language) {
        if (language is not ("auto" or "pl" or "en")) return Task.CompletedTask;
        Settings.language = language;
        Save();
        Message = L10n.T("Nowy język pojawi się po ponownym uruchomieniu aplikacji.");
        Raise();
        return Task.CompletedTask;
    }

    void Save() { if (!preview) Settings.Save(settingsPath); }

    public void SetPreviewSession(ReceiverSnapshot snapshot) { if (preview) Session = snapshot; }

    public async Task ShutdownAsync() {
        // stopped is set first so a pairing completion posted during shutdown is ignored. The
        // vault is disposed last, after the loop and the pairing task have finished.
        stopped = true;
        Gate.Action(2);
        pairing?.Cancel();
        await StopAsync();
        await pairingTask;
        browser?.Dispose();
        network?.Dispose();
        Account.Stop();
        vault?.Dispose();
    }
}
