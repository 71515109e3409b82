/*
 * Builds and runs a GTK 3 window that shows one machine's link to a paired computer: connection
 * state, paired and nearby devices, the shared display layout, input and startup preferences, a
 * security summary, and account and license status. The constructor builds a sidebar of radio
 * buttons and a stack with one scrolled page per WorkspacePage. Each Build method fills its page
 * and keeps the widget handles it will later change in fields. Update reads the model and pushes
 * its state into all pages through the matching Update methods. It runs on model changes, after
 * each action started through Run, and on every tenth tick of a 75 ms timer.
 */
using CrossInput.Discovery;
using CrossInput.Platform;

internal sealed class MainWindow
{
    /// <summary>
    /// Handles for one tile on the display canvas: the button, its name, size and platform labels,
    /// and the desk identity it stands for.
    /// </summary>
    private sealed class DisplayTile
    {
        internal required nint Button;
        internal required nint Name;
        internal required nint Details;
        internal required nint Platform;
        internal required DeskIdentity Identity;
        /// <summary>
        /// Last position and size pushed to GTK for this tile, so PositionDisplayTiles can skip
        /// tiles whose geometry did not change.
        /// </summary>
        internal (int X, int Y, int Width, int Height) Bounds;
    }

    private readonly WindowsAppModel model;
    private readonly GtkContext context;
    private readonly nint window;
    private readonly nint stack;
    private readonly nint sidebarDot;
    private readonly nint sidebarState;
    private readonly nint sidebarDetail;
    private readonly nint liveMark;
    private readonly nint messageBar;
    private readonly WorkspaceStyle style;
    /// <summary>
    /// Timer callback kept in a field so the delegate given to g_timeout_add stays reachable as
    /// long as the window. It is only assigned outside preview.
    /// </summary>
    private readonly Gtk.Source tick;
    private readonly bool preview;
    /// <summary>
    /// Callbacks connected to GTK signals are added here, or to a caller-supplied list, so the
    /// managed delegates stay referenced while native code can still call them.
    /// </summary>
    private readonly List<Delegate> signals = [];
    /// <summary>
    /// Maps each page to its sidebar radio button, so ShowPage can check the right button when the
    /// page is changed from code.
    /// </summary>
    private readonly Dictionary<WorkspacePage, nint> navigation = [];
    private WorkspacePage currentPage;
    /// <summary>
    /// Set while Update runs. It stops nested Update calls, and it lets Check handlers ignore the
    /// toggled signals raised when UpdatePreferences sets check buttons from the settings.
    /// </summary>
    private bool updating;
    private bool closing;
    /// <summary>
    /// True while ConnectWorkspace waits for a license check. It blocks a second request and greys
    /// out the connect buttons and the license actions.
    /// </summary>
    private bool connectionRequested;
    /// <summary>
    /// Starts true. It is cleared after the automatic start in Tick, after a manual connect, or
    /// after the auto-connect check box is toggled, so the automatic start happens at most once per
    /// window.
    /// </summary>
    private bool launchIntentPending = true;
    private int ticks;
    /// <summary>
    /// When non-null, this window-local text replaces model.Message in the message bar. Run sets it
    /// on failure, and several actions reset it to null.
    /// </summary>
    private string? extraMessage;

    private nint displayCanvas;
    private nint displayGrid;
    private nint displayTilesLayer;
    private nint displayEmpty;
    private nint displaySelection;
    private nint displayName;
    private nint displayDetails;
    private nint displayX;
    private nint displayY;
    private nint editDisplays;
    private nint saveDisplays;
    private nint closeDisplays;
    private nint displayLegend;
    private nint connectDisplays;
    private nint localDisplaySummary;
    /// <summary>
    /// Editable copy of the shared desk while the layout is being edited. When it is null, the
    /// tiles show the session's desk and cannot be moved.
    /// </summary>
    private SharedDesk? displayDraft;
    private DeskIdentity? selectedDisplay;
    /// <summary>
    /// Identity token of the edit request that BeginDisplayDraft is waiting on. FinishDisplayDraft
    /// clears it, and the waiting loop reads that as an abandoned request.
    /// </summary>
    private object? displayEditRequest;
    /// <summary>
    /// Guards the spin buttons' value-changed handler while UpdateDisplays writes the selected
    /// placement's coordinates, so that write is not treated as a user move.
    /// </summary>
    private bool settingCoordinates;
    /// <summary>
    /// Merges the many size-allocate signals of one layout pass into a single posted
    /// PositionDisplayTiles call.
    /// </summary>
    private bool displayReflowScheduled;
    /// <summary>
    /// Tile being dragged, with its desk coordinates and the viewport scale at drag start. Each
    /// drag-update offset is added to these start values, not to the current position.
    /// </summary>
    private (DeskIdentity Identity, int X, int Y, double Scale)? displayDrag;
    /// <summary>
    /// Pixel offset and scale last used to map desk coordinates onto the canvas. It stays fixed
    /// while a drag is active.
    /// </summary>
    private (double X, double Y, double Scale)? displayViewport;
    /// <summary>
    /// Kept in the same order as placements. Positioning pairs tiles and placements by index, and
    /// UpdateDisplays rebuilds the list whenever that order changes.
    /// </summary>
    private readonly List<DisplayTile> displayTiles = [];
    /// <summary>
    /// Delegates for tile buttons and drag gestures. The list is reset together with the tiles in
    /// RebuildDisplayTiles.
    /// </summary>
    private readonly List<Delegate> displaySignals = [];
    /// <summary>
    /// Placements currently shown: the draft's while editing, otherwise the session desk's,
    /// otherwise empty.
    /// </summary>
    private DeskPlacement[] placements = Array.Empty<DeskPlacement>();

    private nint resume;
    private nint pause;
    private nint emergency;
    private nint sessionDot;
    private nint sessionState;
    private nint direction;
    private nint peerTitle;
    private nint peerDetails;
    private nint peerCaption;
    private nint localDetails;
    private nint localBadge;
    private nint peerBadge;
    private nint overviewHelp;

    private nint pairDevice;
    private nint pairedRows;
    private nint nearbyRows;
    private nint publicId;
    private nint pairStatus;
    private nint pairState;
    private nint pairApprove;
    private nint pairReject;
    private nint pairCancel;
    /// <summary>
    /// Delegates of the paired-device row buttons. The list is cleared whenever those rows are
    /// rebuilt.
    /// </summary>
    private readonly List<Delegate> peerSignals = [];
    /// <summary>
    /// Text key of the last rendered paired list. The rows are rebuilt only when a newly computed
    /// key differs; nearbyContent and registeredContent work the same way for their lists.
    /// </summary>
    private string? pairedContent;
    private string? nearbyContent;

    private nint clipboard;
    private nint clipboardStatus;
    private nint keyboardDirection;
    private nint controlMapping;
    private nint altMapping;
    private nint scrollScale;
    private nint automatic;
    private nint sessionPermission;
    private nint identityPermission;
    private nint language;

    private nint trustedPeer;
    private nint authentication;
    private nint encryption;
    private nint diagnostics;

    private nint accountInfo;
    private nint accountIssue;
    private nint browserLogin;
    private nint emailLogin;
    private nint signOut;
    private nint licenseIcon;
    private nint licenseLabel;
    private nint licenseDate;
    private nint licenseProof;
    private nint licenseFeatures;
    private nint licenseIssue;
    private nint activate;
    private nint renew;
    private nint refreshLicense;
    private nint deactivate;
    private nint subscriptionInfo;
    private nint portal;
    private nint registeredTitle;
    private nint devicesRelease;
    private nint registeredRows;
    private string? registeredContent;

    /// <summary>
    /// Fake nearby advertisements used instead of model.Nearby in preview. SetDemo fills it.
    /// </summary>
    private NearbyDevice[] demoNearby = Array.Empty<NearbyDevice>();

    /// <summary>
    /// Takes the page to show first and an optional theme name for WorkspaceStyle. Preview mode
    /// renders demo data and leaves every control inert.
    /// </summary>
    internal MainWindow(GtkContext context, bool preview = false,
        WorkspacePage initialPage = WorkspacePage.Overview, string? theme = null)
    {
        this.preview = preview;
        this.context = context;
        model = new WindowsAppModel(context, preview, null, null);
        model.SourceOptions = new WindowsSourceOptions(true);
        // Demo data is loaded before the widgets are built, so the first Update already shows it.
        if (preview) SetDemo();

        window = Gtk.gtk_window_new(0);
        Gtk.gtk_window_set_title(window, "QuameLia");
        Gtk.gtk_window_set_icon_name(window, "quamelia");
        Gtk.gtk_window_set_default_size(window, 1220, 790);
        // Minimum size the window can shrink to, below the 1220×790 default size.
        Gtk.gtk_widget_set_size_request(window, 1000, 680);
        style = new WorkspaceStyle(window, theme);

        var workspace = WorkspaceWidgets.Box(false, 0, "quamelia-workspace");
        Gtk.gtk_container_add(window, workspace);
        var sidebar = WorkspaceWidgets.Added(workspace, WorkspaceWidgets.Box(true, 22, "sidebar"), false);
        Gtk.gtk_widget_set_size_request(sidebar, 231, -1);

        var brand = WorkspaceWidgets.Row(sidebar, 10);
        var logo = WorkspaceWidgets.Added(brand, WorkspaceWidgets.Box(true, 0, "workspace-logo"), false);
        Gtk.gtk_widget_set_size_request(logo, 56, 56);
        Gtk.gtk_widget_set_valign(logo, WorkspaceWidgets.Center);
        var names = WorkspaceWidgets.Added(brand, WorkspaceWidgets.Box(true, 3), true);
        Gtk.gtk_widget_set_valign(names, WorkspaceWidgets.Center);
        WorkspaceWidgets.AddText(names, "QuameLia", "brand", false);
        WorkspaceWidgets.AddText(names, "by TelroZo",
            "small secondary", false);
        var computer = WorkspaceWidgets.Row(WorkspaceWidgets.Card(sidebar, 0, "this-device"), 10);
        WorkspaceWidgets.Added(computer, WorkspaceWidgets.Styled(
            WorkspaceWidgets.Icon("computer-symbolic", 18), "device-icon"), false);
        var identity = WorkspaceWidgets.Added(computer, WorkspaceWidgets.Box(true, 4), true);
        Gtk.gtk_widget_set_valign(identity, WorkspaceWidgets.Center);
        Ellipsize(WorkspaceWidgets.AddText(identity, ComputerName, "small semibold", false));
        WorkspaceWidgets.AddText(identity, Tr("Linux · To urządzenie", "Linux · This device"),
            "caption secondary", false);
        var nav = WorkspaceWidgets.Added(sidebar, WorkspaceWidgets.Box(true, 4), false);
        nint radioGroup = IntPtr.Zero;
        nint mark = IntPtr.Zero;
        // One radio button per enum value, in declaration order. The first button becomes the
        // group that later buttons join, so exactly one page button is checked at a time.
        foreach (WorkspacePage page in Enum.GetValues<WorkspacePage>())
        {
            nint button = Gtk.gtk_radio_button_new_from_widget(radioGroup);
            if (radioGroup == IntPtr.Zero) radioGroup = button;
            // Mode 0 draws the radio button as a plain toggle button without the round indicator.
            Gtk.gtk_toggle_button_set_mode(button, 0);
            Gtk.Style(button, "workspace-nav");
            Gtk.AccessibleName(button, PageTitle(page));
            var navContent = WorkspaceWidgets.Box(false, 12);
            Gtk.gtk_container_add(button, navContent);
            WorkspaceWidgets.Added(navContent, WorkspaceWidgets.Icon(PageIcon(page), 18), false);
            var title = WorkspaceWidgets.AddText(navContent, PageTitle(page), null, true);
            Ellipsize(title);
            // Only the Overview entry gets the LIVE mark. Update shows it while connected.
            if (page == WorkspacePage.Overview)
                mark = WorkspaceWidgets.AddText(navContent, "LIVE", "live-mark success", false);
            WorkspaceWidgets.Added(nav, button, false);
            navigation.Add(page, button);
            // toggled also fires on the button losing its check, so only the newly checked button
            // switches the page.
            Connect(button, "toggled", (_, _) =>
            {
                if (Checked(button)) ShowPage(page);
            });
        }
        liveMark = mark;

        WorkspaceWidgets.Spacer(sidebar);
        var state = WorkspaceWidgets.Added(sidebar, WorkspaceWidgets.Box(true, 21), false);
        WorkspaceWidgets.Divider(state);
        var status = WorkspaceWidgets.Row(state, 10);
        sidebarDot = WorkspaceWidgets.Added(status, WorkspaceWidgets.Box(false, 0, "dot"), false);
        Gtk.gtk_widget_set_size_request(sidebarDot, 8, 8);
        Gtk.gtk_widget_set_valign(sidebarDot, WorkspaceWidgets.Center);
        var session = WorkspaceWidgets.Added(status, WorkspaceWidgets.Box(true, 4), true);
        // The status labels start empty; the Update call at the end of the constructor fills them.
        sidebarState = WorkspaceWidgets.AddText(session, "", "small semibold", false);
        sidebarDetail = WorkspaceWidgets.AddText(session, "", "caption secondary", false);

        var content = WorkspaceWidgets.Added(workspace, WorkspaceWidgets.Box(true, 0), true);
        if (preview)
        {
            var banner = WorkspaceWidgets.AddText(content, Tr(
                "PODGLĄD · dane demonstracyjne · sterowanie wyłączone",
                "PREVIEW · demo data · control disabled"), "preview-strip", false);
            Gtk.gtk_label_set_xalign(banner, 0.5f);
        }
        // The Build calls below must run after the stack exists, because Page adds each page to it
        // by name.
        stack = WorkspaceWidgets.Added(content, Gtk.gtk_stack_new(), true);
        BuildOverview();
        BuildDevices();
        BuildDisplays();
        BuildInput();
        BuildStartup();
        BuildSecurity();
        BuildAccount();
        messageBar = WorkspaceWidgets.AddText(content, "", "message-bar", false);

        // Returning 1 stops GTK from destroying the window at once. Close destroys it only after
        // the model has shut down.
        Gtk.DeleteSignal deleteWindow = (_, _, _) =>
        {
            Close();
            return 1;
        };
        Observe(window, "delete-event", deleteWindow);
        // Preview gets no timer and no model subscription, so its demo state stays as SetDemo left
        // it.
        if (!preview)
        {
            tick = _ => Tick();
            // Ticks every 75 ms. Tick serves the clipboard on every call and refreshes the model
            // on every tenth call, about every 750 ms.
            Gtk.g_timeout_add(75, tick, IntPtr.Zero);
            model.Changed += Update;
        }
        Gtk.gtk_widget_show_all(window);
        // The page is shown before the first Update, so that Update already reflects the chosen
        // page.
        ShowPage(initialPage);
        Update();
    }

    private string ComputerName => preview ? "Ubuntu Desktop" : Environment.MachineName;
    private bool Connected => model.ConnectionPhase == "connected";
    /// <summary>
    /// Pairing needs a live (non-preview) model that is ready, no pairing already running, and a
    /// desktop session that allows input.
    /// </summary>
    private bool CanPair => !preview && model.Ready && !model.PairingBusy &&
        LinuxDesktopSession.AllowsInput;

    /// <summary>
    /// Wraps a page's content box in a scrolled window and adds it to the stack under the enum
    /// value's name. ShowPage uses the same name to pick the page. Policy 2 for horizontal is
    /// GTK_POLICY_NEVER and 1 for vertical is GTK_POLICY_AUTOMATIC, so pages scroll only
    /// vertically.
    /// </summary>
    private nint Page(WorkspacePage page)
    {
        var scroll = Gtk.gtk_scrolled_window_new(IntPtr.Zero, IntPtr.Zero);
        Gtk.gtk_scrolled_window_set_policy(scroll, 2, 1);
        Gtk.gtk_widget_set_can_focus(scroll, 0);
        Gtk.gtk_stack_add_named(stack, scroll, page.ToString());
        var content = WorkspaceWidgets.Box(true, 20, "page-content");
        Gtk.gtk_container_add(scroll, content);
        return content;
    }

    /// <summary>
    /// Returns the header row so callers can place buttons beside the title. Overview gets its own
    /// heading instead of its page title.
    /// </summary>
    private nint Header(nint page, WorkspacePage section)
    {
        var row = WorkspaceWidgets.Row(page, 12);
        var text = WorkspaceWidgets.Added(row, WorkspaceWidgets.Box(true, 6), true);
        WorkspaceWidgets.AddText(text, section == WorkspacePage.Overview
            ? Tr("Połączone miejsce pracy", "Connected workspace")
            : PageTitle(section), "page-title", false);
        WorkspaceWidgets.AddText(text, PageSubtitle(section), "page-subtitle", false);
        return row;
    }

    /// <summary>
    /// Leaving the Displays page abandons any layout draft. Checking the radio button calls
    /// ShowPage again through its toggled handler. By then currentPage already matches and the
    /// button is checked, so the second pass changes nothing.
    /// </summary>
    private void ShowPage(WorkspacePage page)
    {
        if (currentPage == WorkspacePage.Displays && page != WorkspacePage.Displays)
            FinishDisplayDraft();
        currentPage = page;
        Gtk.gtk_stack_set_visible_child_name(stack, page.ToString());
        nint button = navigation[page];
        if (!Checked(button)) Gtk.gtk_toggle_button_set_active(button, 1);
    }

    /// <summary>
    /// Returning 0 removes the GLib timeout once closing has started; returning 1 keeps it running.
    /// </summary>
    private int Tick()
    {
        if (closing) return 0;
        LinuxClipboard.Tick();
        // Every tenth call, about every 750 ms, refreshes the model in the background and then
        // re-renders.
        if (++ticks % 10 == 0)
        {
            Run(model.RefreshAsync);
            // Auto-connect fires once: the flag is cleared before Start. It waits until the saved
            // settings allow it, there is no saved pause, and the model can start.
            if (launchIntentPending && model.Settings.auto_connect &&
                !model.Settings.paused && model.CanStart)
            {
                launchIntentPending = false;
                model.Start();
            }
            Update();
        }
        return 1;
    }

    /// <summary>
    /// Re-renders every page from the model. Calls made while closing, or from inside a running
    /// Update, are dropped. The finally block clears updating even if a page update throws.
    /// </summary>
    private void Update()
    {
        if (closing || updating) return;
        updating = true;
        try
        {
            // Computed once and shared by the sidebar and the Overview page so both name the peer
            // the same way.
            string platform = PeerPlatform(model.Settings.selected_peer);
            Gtk.Visible(liveMark, Connected);
            if (Connected) Gtk.Style(sidebarDot, "online");
            else Gtk.ClearStyle(sidebarDot, "online");
            Gtk.Set(sidebarState, Connected ? platform + Tr(" · Połączono", " · Connected")
                : Tr("Sterowanie lokalne", "Local control"));
            // While connected with a measured round trip, the sidebar shows e.g. "RTT 2.4 ms".
            // Otherwise it shows the model's status text.
            string statusDetail = Connected && model.Session?.RttMs is { } rtt
                ? $"RTT {rtt:F1} ms" : model.Status;
            Gtk.Set(sidebarDetail, statusDetail);
            string visibleMessage = extraMessage ?? model.Message;
            Gtk.Set(messageBar, visibleMessage);
            // The bar is hidden when there is nothing to say, and always hidden in preview.
            Gtk.Visible(messageBar, !preview && visibleMessage.Length > 0);
            UpdateOverview(platform);
            UpdateDevices();
            UpdateDisplays();
            UpdatePreferences();
            UpdateSecurity();
            UpdateAccount();
            UpdatePairing();
        }
        finally { updating = false; }
    }

    /// <summary>
    /// Picks the label for a peer id. A nearby advertisement with that id and role "controller" is
    /// checked first and gives Mac. Membership in windows_peers gives Windows. Anything else,
    /// including a null id, gets the generic label. Example: an id listed in windows_peers that
    /// also advertises as controller is shown as Mac.
    /// </summary>
    private string PeerPlatform(string? id)
    {
        if (id is not null && Nearby.Any(device => device.device_id == id && device.role == "controller"))
            return "Mac";
        if (id is not null && model.Settings.windows_peers.Contains(id)) return "Windows";
        return Tr("Komputer", "Computer");
    }

    /// <summary>
    /// The default arm covers Account, the last page.
    /// </summary>
    private static string PageTitle(WorkspacePage page) => page switch
    {
        WorkspacePage.Overview => Tr("Przegląd", "Overview"),
        WorkspacePage.Devices => Tr("Urządzenia", "Devices"),
        WorkspacePage.Displays => Tr("Ekrany", "Displays"),
        WorkspacePage.Input => Tr("Klawiatura i wskaźnik", "Keyboard and pointer"),
        WorkspacePage.Startup => Tr("Uruchamianie", "Startup"),
        WorkspacePage.Security => Tr("Bezpieczeństwo", "Security"),
        _ => Tr("Konto i licencja", "Account & License")
    };

    private static string PageSubtitle(WorkspacePage page) => page switch
    {
        WorkspacePage.Overview => Tr("Wiele komputerów. Jedna klawiatura.", "Multiple computers. One keyboard."),
        WorkspacePage.Devices => Tr("Sparowane komputery i urządzenia dostępne w sieci lokalnej.",
            "Paired computers and available devices on your local network."),
        WorkspacePage.Displays => Tr(
            "Ustaw ekrany tak, jak stoją na Twoim biurku. Wspólne krawędzie wyznaczają przejścia.",
            "Arrange your displays like they stand on your desk. Shared edges define crossings."),
        WorkspacePage.Input => Tr("Sprawdź mapowanie skrótów, przewijanie i synchronizację tekstu.",
            "Review shortcut mapping, scrolling and text clipboard sync."),
        WorkspacePage.Startup => Tr("Przygotuj uprawnienia i połączenie po uruchomieniu aplikacji.",
            "Check permissions and configure how QuameLia connects on launch."),
        WorkspacePage.Security => Tr("Dostęp wymaga parowania oraz uwierzytelnienia obu urządzeń.",
            "Access requires pairing and authentication on both devices."),
        _ => Tr("Zarządzaj kontem, subskrypcją i aktywacją tego komputera.",
            "Manage your account, subscription and this computer’s activation.")
    };

    private static string PageIcon(WorkspacePage page) => page switch
    {
        WorkspacePage.Overview => "view-grid-symbolic",
        WorkspacePage.Devices => "computer-symbolic",
        WorkspacePage.Displays => "video-display-symbolic",
        WorkspacePage.Input => "input-keyboard-symbolic",
        WorkspacePage.Startup => "system-shutdown-symbolic",
        WorkspacePage.Security => "security-high-symbolic",
        _ => "avatar-default-symbolic"
    };

    /// <summary>
    /// Stores the callback before connecting it, in signals unless a list with a shorter lifetime
    /// is given, so GTK never holds a delegate that nothing references.
    /// </summary>
    private void Observe(nint widget, string signal, Delegate callback,
        List<Delegate>? keep = null)
    {
        (keep ?? signals).Add(callback);
        Gtk.Connect(widget, signal, callback);
    }

    private void Connect(nint widget, string signal, Gtk.Signal callback) =>
        Observe(widget, signal, callback);

    /// <summary>
    /// Creates a left-aligned button and adds it to parent. In preview the button is greyed out and
    /// its click is ignored, unless worksInPreview is set. The action runs synchronously on the GTK
    /// thread; async work goes through Run.
    /// </summary>
    private nint Button(nint parent, string label, Action action, string? appearance = null,
        bool worksInPreview = false, List<Delegate>? keep = null)
    {
        var button = WorkspaceWidgets.Styled(Gtk.gtk_button_new_with_label(label), "workspace-button");
        if (appearance is not null) Gtk.Style(button, appearance);
        Gtk.gtk_widget_set_halign(button, WorkspaceWidgets.Start);
        Gtk.gtk_widget_set_valign(button, WorkspaceWidgets.Start);
        Observe(button, "clicked", new Gtk.Signal((_, _) =>
        {
            if (!preview || worksInPreview) action();
        }), keep);
        if (preview && !worksInPreview) Gtk.Sensitive(button, false);
        return WorkspaceWidgets.Added(parent, button, false);
    }

    /// <summary>
    /// Toggles made while updating are ignored. Update sets check states from the settings, and
    /// reacting to those would save the same values straight back. Preview disables the box
    /// entirely.
    /// </summary>
    private nint Check(nint parent, string label, Action action)
    {
        var check = Gtk.gtk_check_button_new_with_label(label);
        Gtk.Sensitive(check, !preview);
        Connect(check, "toggled", (_, _) =>
        {
            if (!updating && !preview) action();
        });
        return WorkspaceWidgets.Added(parent, check, false);
    }

    /// <summary>
    /// Keeps a label on one line and cuts overflow at the end (ellipsize mode 3 is
    /// PANGO_ELLIPSIZE_END), so long names cannot widen the layout.
    /// </summary>
    private static void Ellipsize(nint label)
    {
        Gtk.gtk_label_set_line_wrap(label, 0);
        Gtk.gtk_label_set_single_line_mode(label, 1);
        Gtk.gtk_label_set_ellipsize(label, 3);
    }

    /// <summary>
    /// Sets the text and hides the label when the text is empty, so empty notes leave no gap.
    /// </summary>
    private static void HideEmpty(nint label, string text)
    {
        Gtk.Set(label, text);
        Gtk.Visible(label, text.Length != 0);
    }

    private static bool Checked(nint widget) => Gtk.gtk_toggle_button_get_active(widget) != 0;

    /// <summary>
    /// Returns the id, not the visible text, of the combo's active entry.
    /// </summary>
    private static string Selected(nint widget) => Gtk.Text(Gtk.gtk_combo_box_get_active_id(widget));
    /// <summary>
    /// Returns the Polish text only when the interface language is "pl"; every other language gets
    /// English.
    /// </summary>
    private static string Tr(string polish, string english) =>
        L10n.Language == "pl" ? polish : english;

    /// <summary>
    /// Example: a 64-character device id is shown as its first 12 characters. Ids of 12 characters
    /// or fewer are shown whole.
    /// </summary>
    private static string Short(string id) => id.Length > 12 ? id[..12] : id;

    /// <summary>
    /// Shuts down once. Later calls return at once because closing is set first. The same flag also
    /// stops Tick, Update, Run and posted reflows.
    /// </summary>
    internal async void Close()
    {
        if (closing) return;
        closing = true;
        // Ends any layout edit while the model can still receive the EndEdit, then stops listening
        // for model changes before the asynchronous shutdown.
        FinishDisplayDraft();
        model.Changed -= Update;
        try
        {
            await model.ShutdownAsync();
            if (!preview)
                LinuxClipboard.PersistLocalSelection();
        }
        finally
        {
            style.Dispose();
            Gtk.gtk_widget_destroy(window);
            Gtk.gtk_main_quit();
        }
    }

    /// <summary>
    /// Starts an async action from a signal handler. Nothing runs while closing or in preview. On
    /// failure, only the exception's type name goes to stderr, and the user sees a generic retry
    /// message. Update follows in both cases, so the pages show whatever the action changed.
    /// </summary>
    private async void Run(Func<Task> work)
    {
        if (closing || preview) return;
        try { await work(); }
        catch (Exception error)
        {
            Console.Error.WriteLine($"QuameLia operation failed ({error.GetType().Name})");
            extraMessage = Tr("Operacja się nie powiodła. Spróbuj ponownie.",
                "Operation failed. Please try again.");
        }
        Update();
    }

    /// <summary>
    /// Explains why a paired, paused connection cannot resume. It returns an empty string unless
    /// the caller reports that situation and the license does not allow input. The checks go in
    /// order: license work still busy, then not signed in, then every device slot taken by other
    /// devices, then a general entitlement hint.
    /// </summary>
    private string LicenseConnectionNotice(bool pairedAndPaused)
    {
        if (!pairedAndPaused || model.Account.License.Access.Allows(Capability.Input))
            return "";
        AccountModel account = model.Account;
        LicenseModel license = account.License;
        if (account.Busy || license.Busy)
            return Tr("Sprawdzam stan licencji…", "Checking license status…");
        if (account.Info is null)
            return Tr("Zaloguj się w zakładce Konto i licencja, aby aktywować sterowanie.",
                "Sign in under Account and license to activate control.");
        // If this device is itself being retired, a full set of slots does not count against it,
        // so it falls through to the general hint.
        if (license.AllSlotsOccupied && !license.ThisDeviceRetiring)
            return Tr(
                $"Sterowanie czeka na wolne miejsce ({license.OccupiedSlots}/{license.Limit}).",
                $"Control is waiting for an available device slot ({license.OccupiedSlots}/{license.Limit}).") +
                ReleaseNotice(license);
        return Tr("Ten komputer potrzebuje aktywnego uprawnienia. Wybierz Połącz, aby je sprawdzić.",
            "This computer needs an active entitlement. Choose Connect to check it.");
    }

    /// <summary>
    /// Short license label for the Account page when the license does not grant input. A license
    /// that does grant input shows its own status label. The order is: licensing not configured,
    /// access granted, not signed in, no free slot, then renewal or first activation depending on
    /// whether this device is already active.
    /// </summary>
    private static string LocalLicenseStatus(LicenseModel license, bool signedIn)
    {
        if (!license.Configured)
            return Tr("Obsługa licencji niedostępna", "Licensing unavailable");
        if (license.Access.Allows(Capability.Input)) return LicenseModel.Label(license.State.Status);
        if (!signedIn) return Tr("Oczekuje na zalogowanie", "Sign-in required");
        if (license.AllSlotsOccupied && !license.ThisDeviceRetiring) return Tr("Brak wolnego miejsca", "No device slot available");
        return license.ThisDeviceActive
            ? Tr("Wymaga odnowienia uprawnienia", "Entitlement renewal required")
            : Tr("Oczekuje na aktywację", "Activation required");
    }

    /// <summary>
    /// Formats a Unix time in seconds as short local date and time (format "g"), using Polish
    /// culture when the interface language is pl. Zero, and values above 253402300799 (the largest
    /// second count DateTimeOffset.FromUnixTimeSeconds accepts), show a dash instead.
    /// </summary>
    private static string DisplayTime(ulong timestamp)
    {
        if (timestamp == 0 || timestamp > 253402300799UL) return "—";
        return DateTimeOffset.FromUnixTimeSeconds((long)timestamp).ToLocalTime().ToString("g",
            L10n.Language == "pl" ? System.Globalization.CultureInfo.GetCultureInfo("pl-PL")
            : System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Returns a sentence with a leading space so callers can append it to another sentence. It is
    /// empty when no release time is known or the value cannot be converted. If the release time
    /// has already passed, it suggests a refresh instead of showing a past date.
    /// </summary>
    private static string ReleaseNotice(LicenseModel license)
    {
        ulong release = license.NextSlotRelease;
        if (release > 253402300799UL || release == 0) return "";
        if (release <= (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            return Tr(" Odśwież stan, aby sprawdzić dostępność miejsca.", " Refresh status to check for an available slot.");
        return Tr(" Najbliższe zwolnienie miejsca:", " Next slot release:") + " " + DisplayTime(release) + ".";
    }

    /// <summary>
    /// Connects on user request. If the model can start now, it starts directly. Otherwise it
    /// switches to the Account page and, when signed in and nothing is busy, asks the license for
    /// input access. It then starts only if the window is still open and the selected peer has not
    /// changed while waiting.
    /// </summary>
    private async Task ConnectWorkspace()
    {
        if (connectionRequested || !model.CanRequestConnection) return;
        // A manual request cancels the pending automatic start, so Tick will not start a second
        // time.
        launchIntentPending = false;
        extraMessage = null;
        // Captured before the await, so a peer change during the license check stops the delayed
        // start.
        string? intendedPeer = model.Settings.selected_peer;
        if (model.CanStart)
        {
            model.Start();
            return;
        }
        ShowPage(WorkspacePage.Account);
        var account = model.Account;
        // The user is left on the Account page to sign in or wait when no license request can be
        // made.
        if (account.Info is null || account.Busy || !account.License.Configured ||
            account.License.Busy) return;
        // Set before the await and cleared in finally, so the connect buttons stay disabled
        // exactly while the license request runs.
        connectionRequested = true;
        Update();
        try
        {
            await account.License.EnsureInputAsync();
            if (!closing && model.Settings.selected_peer == intendedPeer && model.CanStart)
            {
                ShowPage(WorkspacePage.Overview);
                model.Start();
            }
        }
        finally { connectionRequested = false; }
    }

    /// <summary>
    /// Asks for email and password in a modal dialog and signs in only if the user pressed the
    /// sign-in button. -5 is GTK_RESPONSE_OK; Cancel and closing the dialog return other codes.
    /// </summary>
    private async Task SignIn()
    {
        nint dialog = Dialog(Tr("Logowanie do TelroZo", "TelroZo sign-in"), out nint area);
        nint email = Gtk.gtk_entry_new();
        nint password = Gtk.gtk_entry_new();
        Gtk.gtk_entry_set_placeholder_text(email, Tr("Adres e-mail", "Email address"));
        Gtk.gtk_entry_set_placeholder_text(password, Tr("Hasło", "Password"));
        // Visibility 0 masks the typed password characters.
        Gtk.gtk_entry_set_visibility(password, 0);
        Gtk.Pack(area, email, false);
        Gtk.Pack(area, password, false);
        Gtk.gtk_dialog_add_button(dialog, Tr("Zaloguj", "Sign in"), -5);
        Gtk.gtk_widget_show_all(dialog);
        bool confirmed = Gtk.gtk_dialog_run(dialog) == -5;
        string username = confirmed ? Gtk.Text(Gtk.gtk_entry_get_text(email)) : "";
        string secret = confirmed ? Gtk.Text(Gtk.gtk_entry_get_text(password)) : "";
        // The password entry is emptied before the dialog is destroyed; the text read above is the
        // only value passed on.
        Gtk.gtk_entry_set_text(password, "");
        Gtk.gtk_widget_destroy(dialog);
        if (confirmed) await model.Account.SignInAsync(username, secret);
    }

    /// <summary>
    /// Removes trust in a peer only after confirmation.
    /// </summary>
    private async Task Revoke(string id)
    {
        if (Confirm(Tr("Usunąć zaufanie?", "Remove trust?"),
            Tr("Ponowne sterowanie będzie wymagało parowania.",
                "Control will require pairing again.")))
            await model.RevokeAsync(id);
    }

    /// <summary>
    /// Deactivation is sent as the "deactivate" action of ActivateAsync, behind a confirmation.
    /// </summary>
    private async Task Deactivate()
    {
        if (Confirm(Tr("Dezaktywować urządzenie?", "Deactivate this device?"),
            Tr("Sterowanie zostanie wstrzymane do ponownej aktywacji.",
                "Control will pause until you reactivate.")))
            await model.Account.License.ActivateAsync("deactivate");
    }

    /// <summary>
    /// Returns true only when the confirm button (GTK_RESPONSE_OK, -5) ends the modal run. Cancel,
    /// closing the dialog or Escape give false.
    /// </summary>
    private bool Confirm(string title, string text)
    {
        nint dialog = Dialog(title, out nint area);
        Gtk.Pack(area, Gtk.Label(text), false);
        Gtk.gtk_dialog_add_button(dialog, Tr("Potwierdź", "Confirm"), -5);
        Gtk.gtk_widget_show_all(dialog);
        bool confirmed = Gtk.gtk_dialog_run(dialog) == -5;
        Gtk.gtk_widget_destroy(dialog);
        return confirmed;
    }

    /// <summary>
    /// Creates a modal dialog kept above the main window, with a padded vertical box for content
    /// returned in area and a Cancel button that answers -6 (GTK_RESPONSE_CANCEL). Callers add the
    /// confirm button and run the dialog.
    /// </summary>
    private nint Dialog(string title, out nint area)
    {
        nint dialog = Gtk.gtk_dialog_new();
        Gtk.gtk_window_set_title(dialog, title);
        Gtk.gtk_window_set_transient_for(dialog, window);
        Gtk.gtk_window_set_modal(dialog, 1);
        area = WorkspaceWidgets.Box(true, 8);
        Gtk.gtk_container_set_border_width(area, 16);
        Gtk.Pack(Gtk.gtk_dialog_get_content_area(dialog), area, true);
        Gtk.gtk_dialog_add_button(dialog, Tr("Anuluj", "Cancel"), -6);
        return dialog;
    }

    /// <summary>
    /// Builds the Displays page. An overlay stacks the grid drawing area, a fixed layer where tiles
    /// are placed by pixel position, and an empty-state box. Below them go the selection row with
    /// X/Y spin buttons and a legend.
    /// </summary>
    private void BuildDisplays()
    {
        nint page = Page(WorkspacePage.Displays);
        Header(page, WorkspacePage.Displays);
        nint card = WorkspaceWidgets.Card(page, 16, "standard-card");
        nint actions = WorkspaceWidgets.Row(card, 8);
        nint texts = WorkspaceWidgets.Added(actions, WorkspaceWidgets.Box(true, 4), true);
        WorkspaceWidgets.AddText(texts, Tr("Rozmieszczenie ekranów", "Display arrangement"), "section-title", false);
        WorkspaceWidgets.AddText(texts, Tr("Przeciągnij ekrany, aby połączyć ich krawędzie.",
            "Drag the displays to join their edges."), "small secondary", false);
        // Both edit actions are asynchronous because the model must grant the draft or apply the
        // save. Finish editing drops the draft at once.
        editDisplays = Button(actions, Tr("Edytuj układ", "Edit layout"), () => Run(BeginDisplayDraft));
        saveDisplays = Button(actions, Tr("Zapisz", "Save"), () => Run(SaveDisplayDraft), "primary");
        closeDisplays = Button(actions, Tr("Zakończ edycję", "Finish editing"), () =>
        {
            FinishDisplayDraft();
            Update();
        });

        displayCanvas = Gtk.gtk_overlay_new();
        WorkspaceWidgets.Added(card, displayCanvas, false);
        displayGrid = WorkspaceWidgets.Styled(Gtk.gtk_drawing_area_new(), "display-surface");
        Gtk.gtk_widget_set_size_request(displayGrid, -1, 360);
        Gtk.gtk_container_add(displayCanvas, displayGrid);
        Observe(displayGrid, "draw", new Gtk.Draw(DrawDisplayGrid));
        displayTilesLayer = Gtk.gtk_fixed_new();
        Gtk.gtk_overlay_add_overlay(displayCanvas, displayTilesLayer);
        // size-allocate can fire many times per layout pass. Only the first one posts a reflow,
        // and the flag is cleared when the posted callback runs. Moving tiles inside the
        // allocation handler itself would trigger a new allocation.
        Observe(displayCanvas, "size-allocate", new Gtk.Notify((_, _, _) =>
        {
            if (displayReflowScheduled) return;
            displayReflowScheduled = true;
            context.Post(_ =>
            {
                displayReflowScheduled = false;
                if (!closing) PositionDisplayTiles();
            }, null);
        }));

        // Shown instead of tiles when there are no placements. It offers a connect button and
        // lists the local displays.
        displayEmpty = WorkspaceWidgets.Box(true, 9);
        Gtk.gtk_widget_set_halign(displayEmpty, WorkspaceWidgets.Center);
        Gtk.gtk_widget_set_valign(displayEmpty, WorkspaceWidgets.Center);
        WorkspaceWidgets.Added(displayEmpty, WorkspaceWidgets.Styled(
            WorkspaceWidgets.Icon("video-display-symbolic", 30), "muted"), false);
        CenterText(WorkspaceWidgets.AddText(displayEmpty,
            Tr("Brak wspólnego układu", "No shared layout"), "card-title", false));
        CenterText(WorkspaceWidgets.AddText(displayEmpty,
            Tr("Połącz komputery, aby zobaczyć wspólny układ ekranów.",
                "Connect your computers to see a shared display layout."),
            "small secondary", false));
        connectDisplays = Button(displayEmpty, Tr("Połącz z drugim komputerem",
            "Connect to the other computer"), () => Run(ConnectWorkspace), "primary");
        Gtk.gtk_widget_set_halign(connectDisplays, WorkspaceWidgets.Center);
        localDisplaySummary = WorkspaceWidgets.AddText(displayEmpty, "", "small secondary", false);
        CenterText(localDisplaySummary);
        Gtk.gtk_overlay_add_overlay(displayCanvas, displayEmpty);

        displaySelection = WorkspaceWidgets.Row(card, 12);
        var selectionText = WorkspaceWidgets.Added(displaySelection, WorkspaceWidgets.Box(true, 4), true);
        displayName = WorkspaceWidgets.AddText(selectionText, "", "card-title", false);
        displayDetails = WorkspaceWidgets.AddText(selectionText, "", "small secondary", false);
        displayX = DisplayCoordinate(displaySelection, "X");
        displayY = DisplayCoordinate(displaySelection, "Y");
        displayLegend = WorkspaceWidgets.AddText(card, "", "small secondary", false);
    }

    private static void CenterText(nint label)
    {
        Gtk.gtk_label_set_xalign(label, 0.5f);
        Gtk.gtk_label_set_justify(label, 2);  // GTK_JUSTIFY_CENTER
    }

    /// <summary>
    /// Adds a labelled spin button limited to ±100000, the same range MoveDisplay clamps to. Either
    /// spin button moves the selected display to the current values of both, so X and Y share one
    /// handler. It is ignored outside editing, while a command is pending, and while UpdateDisplays
    /// sets the values.
    /// </summary>
    private nint DisplayCoordinate(nint parent, string name)
    {
        nint spin = Gtk.gtk_spin_button_new_with_range(-100000, 100000, 1);
        Gtk.AccessibleName(spin, Tr("Współrzędna ", "Coordinate ") + name);
        WorkspaceWidgets.AddText(parent, name, "small mono secondary", false);
        WorkspaceWidgets.Added(parent, spin, false);
        Connect(spin, "value-changed", (_, _) =>
        {
            if (settingCoordinates || displayDraft is null || selectedDisplay is null ||
                model.Commands.Pending) return;
            MoveDisplay(selectedDisplay, Gtk.gtk_spin_button_get_value_as_int(displayX),
                Gtk.gtk_spin_button_get_value_as_int(displayY));
        });
        return spin;
    }

    /// <summary>
    /// Paints the theme background and a 24-pixel grid. The lines are white in a dark theme and
    /// black otherwise, at 5.5% opacity.
    /// </summary>
    private int DrawDisplayGrid(nint widget, nint cr, nint _)
    {
        int width = Gtk.gtk_widget_get_allocated_width(widget);
        int height = Gtk.gtk_widget_get_allocated_height(widget);
        Gtk.gtk_render_background(Gtk.gtk_widget_get_style_context(widget), cr, 0, 0,
            width, height);
        double color = style.Dark ? 1 : 0;
        Gtk.cairo_set_source_rgba(cr, color, color, color, 0.055);
        Gtk.cairo_set_line_width(cr, 1);
        // Half-pixel offsets centre each 1-pixel line on a pixel, so the lines are drawn sharp
        // instead of spread over two pixels.
        for (int x = 24; x < width; x += 24)
        {
            Gtk.cairo_move_to(cr, x + 0.5, 1);
            Gtk.cairo_line_to(cr, x + 0.5, height - 1);
        }
        for (int y = 24; y < height; y += 24)
        {
            Gtk.cairo_move_to(cr, 1, y + 0.5);
            Gtk.cairo_line_to(cr, width - 1, y + 0.5);
        }
        Gtk.cairo_stroke(cr);
        // Returning 0 lets GTK continue with any other draw handlers.
        return 0;
    }

    /// <summary>
    /// Syncs the Displays page with the model: ends a draft the model no longer supports, chooses
    /// which placements to show, rebuilds the tiles when the set or order of displays changed,
    /// keeps a valid selection, and enables controls for the current edit state before
    /// repositioning the tiles.
    /// </summary>
    private void UpdateDisplays()
    {
        // A draft is dropped when the session desk disappears or the model no longer reports the
        // draft as ready. This is skipped while a command is pending, because the result is still
        // on its way.
        if (displayDraft is not null && (model.Session?.Desk is null ||
            !model.Commands.DraftReady) && !model.Commands.Pending)
            FinishDisplayDraft();
        placements = (displayDraft ?? model.Session?.Desk)?.config.placements
            ?? Array.Empty<DeskPlacement>();
        // Compares identities in order, because tiles and placements are paired by index; a
        // reorder alone forces a rebuild.
        if (!displayTiles.Select(tile => tile.Identity).SequenceEqual(placements.Select(item => item.display)))
            RebuildDisplayTiles();
        // A removed or missing selection falls back to the first placement, or to null when there
        // are none.
        if (!placements.Any(item => item.display == selectedDisplay))
            selectedDisplay = placements.FirstOrDefault()?.display;

        Gtk.Visible(displayEmpty, placements.Length == 0);
        Gtk.Sensitive(connectDisplays, !preview && model.CanRequestConnection && !connectionRequested);
        // ScaleMilli is divided by 10 to show a percentage: 1250 becomes 125%, and integer
        // division turns 1333 into 133%.
        if (placements.Length == 0)
            Gtk.Set(localDisplaySummary, string.Join("\n", model.Displays.Select(display =>
                $"{display.Name} · {display.LogicalWidth} × {display.LogicalHeight} · " +
                $"{display.ScaleMilli / 10}%")));
        Gtk.Visible(displaySelection, selectedDisplay is not null);
        bool pending = model.Commands.Pending;
        // A pending command makes the draft read-only: Save, Finish, the spin buttons and
        // drag-begin all check this or Pending.
        bool editing = displayDraft is not null && !pending;
        Gtk.Sensitive(editDisplays, !preview && model.Session?.CanEdit == true &&
            placements.Length > 0 && displayEditRequest is null && !editing && !pending);
        Gtk.Sensitive(saveDisplays, editing);
        Gtk.Sensitive(closeDisplays, editing);
        Gtk.Set(displayLegend, editing
            ? Tr("Przeciągnij ekran albo ustaw X i Y. Po zapisie sąsiednie ekrany muszą mieć wspólną krawędź.",
                "Drag a display or enter X and Y. Adjacent displays must share an edge when saved.")
            : Tr("Pomarańczowy: ten komputer · szary: drugi komputer",
                "Orange: this computer · gray: other computer"));

        foreach (DisplayTile tile in displayTiles)
        {
            // The tiles were rebuilt above to match placements, so each tile finds its placement.
            var item = placements.First(item => item.display == tile.Identity);
            var meta = DisplayMetadata(item);
            Gtk.Set(tile.Name, meta.Name);
            Gtk.Set(tile.Details, $"{meta.Width} × {meta.Height}");
            Gtk.Set(tile.Platform, meta.Platform);
            Gtk.AccessibleName(tile.Button, meta.Name + ", " + meta.Platform);
            if (tile.Identity == selectedDisplay) Gtk.Style(tile.Button, "selected");
            else Gtk.ClearStyle(tile.Button, "selected");
        }
        var selection = placements.FirstOrDefault(item => item.display == selectedDisplay);
        if (selection is not null)
        {
            var meta = DisplayMetadata(selection);
            Gtk.Set(displayName, meta.Name);
            // Logical, native and scale details are shown only when the selected display belongs
            // to this machine; otherwise the platform and the size from DisplayMetadata are shown.
            var local = model.Displays.FirstOrDefault(display =>
                selection.display.device_id == model.PublicID && selection.display.display_id == display.Id);
            string details = local is not null
                ? Tr("Logiczne", "Logical") + $" {local.LogicalWidth} × {local.LogicalHeight} · " +
                  Tr("Natywne", "Native") + $" {local.NativeWidth} × {local.NativeHeight} · {local.ScaleMilli / 10}%"
                : $"{meta.Platform} · {meta.Width} × {meta.Height}";
            Gtk.Set(displayDetails, details);
            // Raised around the programmatic writes so the value-changed handler does not turn
            // them into a MoveDisplay.
            settingCoordinates = true;
            Gtk.gtk_spin_button_set_value(displayX, selection.x);
            Gtk.gtk_spin_button_set_value(displayY, selection.y);
            settingCoordinates = false;
        }
        Gtk.Sensitive(displayX, editing);
        Gtk.Sensitive(displayY, editing);
        PositionDisplayTiles();
    }

    /// <summary>
    /// Resolves what a tile shows. The name comes from the session's screen list, then the local
    /// display, then the shortened display id. The size comes from the placement's virtual size,
    /// then the session screen, then the local logical size, then 1280×720. Displays whose device
    /// id is this machine's public id are labelled Linux.
    /// </summary>
    private (string Name, double Width, double Height, string Platform) DisplayMetadata(
        DeskPlacement item)
    {
        var remote = model.Session?.Screens?.FirstOrDefault(screen =>
            screen.DeviceId == item.display.device_id && screen.DisplayId == item.display.display_id);
        bool local = item.display.device_id == model.PublicID;
        var display = local ? model.Displays.FirstOrDefault(display => display.Id == item.display.display_id) : null;
        string name = remote?.Name ?? display?.Name ?? Short(item.display.display_id);
        double width = item.virtual_width ?? remote?.Width ?? (uint?)display?.LogicalWidth ?? 1280;
        double height = item.virtual_height ?? remote?.Height ?? (uint?)display?.LogicalHeight ?? 720;
        return (name, width, height, local ? "Linux" : PeerPlatform(item.display.device_id));
    }

    /// <summary>
    /// Recreates one button per placement on the fixed layer, in placements order. Tiles are put at
    /// 0,0 and given a position by PositionDisplayTiles. Local displays get the "local" style.
    /// Clicking a tile only selects it.
    /// </summary>
    private void RebuildDisplayTiles()
    {
        Gtk.Clear(displayTilesLayer);
        displayTiles.Clear();
        displaySignals.Clear();
        foreach (DeskPlacement item in placements)
        {
            var identity = item.display;
            nint button = WorkspaceWidgets.Styled(Gtk.gtk_button_new(), "display-tile");
            if (identity.device_id == model.PublicID) Gtk.Style(button, "local");
            nint content = WorkspaceWidgets.Box(true, 5);
            Gtk.gtk_widget_set_valign(content, WorkspaceWidgets.Center);
            Gtk.gtk_container_add(button, content);
            WorkspaceWidgets.Added(content, WorkspaceWidgets.Icon("video-display-symbolic", 23), false);
            nint name = WorkspaceWidgets.AddText(content, "", "card-title", false);
            nint size = WorkspaceWidgets.AddText(content, "", "caption mono secondary", false);
            nint platform = WorkspaceWidgets.AddText(content, "", "caption secondary", false);
            CenterText(name);
            CenterText(size);
            CenterText(platform);
            Ellipsize(name);
            Ellipsize(platform);
            Ellipsize(size);
            Observe(button, "clicked", new Gtk.Signal((_, _) =>
            {
                selectedDisplay = identity;
                UpdateDisplays();
            }), displaySignals);
            // Drag gestures are wired only outside preview, so demo tiles can be selected but
            // never moved.
            if (!preview) WireDisplayDrag(button, identity);
            Gtk.gtk_fixed_put(displayTilesLayer, button, 0, 0);
            displayTiles.Add(new DisplayTile { Button = button, Identity = identity,
                Name = name, Details = size, Platform = platform });
            Gtk.gtk_widget_show_all(button);
        }
    }

    /// <summary>
    /// Attaches a drag gesture to a tile. The gesture is released when the button is destroyed.
    /// drag-begin records the start, drag-update moves the draft placement, and drag-end snaps it
    /// to neighbouring edges.
    /// </summary>
    private void WireDisplayDrag(nint button, DeskIdentity identity)
    {
        nint drag = Gtk.gtk_gesture_drag_new(button);
        Observe(button, "destroy", new Gtk.Signal((_, _) => Gtk.g_object_unref(drag)), displaySignals);
        Observe(drag, "drag-begin", new Gtk.Drag((_, _, _, _) =>
        {
            // A drag starts only while a draft is editable, the viewport scale is known, and the
            // tile still has a placement.
            if (displayDraft is null || model.Commands.Pending || displayViewport is not { } viewport ||
                placements.FirstOrDefault(item => item.display == identity) is not DeskPlacement item) return;
            selectedDisplay = identity;
            displayDrag = (identity, item.x, item.y, viewport.Scale);
            UpdateDisplays();
        }), displaySignals);
        Observe(drag, "drag-update", new Gtk.Drag((_, x, y, _) =>
        {
            if (displayDrag is not { } current || current.Identity != identity) return;
            // Pixel offsets are turned into desk units through the scale from drag start. At scale
            // 0.18, dragging 90 pixels right adds 90 / 0.18 = 500 to the start X.
            MoveDisplay(identity, current.X + (int)Math.Round(x / current.Scale),
                current.Y + (int)Math.Round(y / current.Scale));
        }), displaySignals);
        Observe(drag, "drag-end", new Gtk.Drag((_, _, _, _) =>
        {
            if (displayDrag is not { } current || current.Identity != identity) return;
            // Snapping reaches 18 screen pixels converted to desk units: at scale 0.18 that is 100
            // units.
            SnapDisplay(identity, 18.0 / current.Scale);
            displayDrag = null;
            UpdateDisplays();
        }), displaySignals);
    }

    /// <summary>
    /// Maps desk coordinates onto the canvas. It takes the bounding box of all placements, scales
    /// it to fit the grid with 28 pixels of margin on each side (at most 0.18), and centres it.
    /// Example: a 1920×1080 display at 0,0 and a 1512×982 one at 1920,0 give a 3432×1080 box. On a
    /// 900×360 canvas the fit would be about 0.246, capped to 0.18, so the box starts at about
    /// 141,83.
    /// </summary>
    private void PositionDisplayTiles()
    {
        if (placements.Length == 0) return;
        int availableWidth = Gtk.gtk_widget_get_allocated_width(displayGrid);
        int availableHeight = Gtk.gtk_widget_get_allocated_height(displayGrid);
        // Before the first real allocation, or on a canvas too small to hold the margins, the
        // tiles are left where they are.
        if (availableWidth <= 56 || availableHeight <= 56) return;
        var sizes = placements.Select(DisplayMetadata).ToArray();
        double minX = placements.Min(item => item.x);
        double minY = placements.Min(item => item.y);
        double width = placements.Select((item, index) => item.x + sizes[index].Width).Max() - minX;
        double height = placements.Select((item, index) => item.y + sizes[index].Height).Max() - minY;
        // Math.Max(…, 1) keeps a zero-width or zero-height layout from dividing by zero.
        double areaScale = Math.Min(0.18, Math.Min((availableWidth - 56) / Math.Max(width, 1),
            (availableHeight - 56) / Math.Max(height, 1)));
        (double X, double Y, double Scale) viewport = displayDrag is not null && displayViewport is { } current
            ? current
            : ((availableWidth - width * areaScale) / 2 - minX * areaScale,
               (availableHeight - height * areaScale) / 2 - minY * areaScale,
               areaScale);
        // The viewport is kept fixed while displayDrag is set, so a drag that grows the bounding
        // box does not rescale or re-centre the tiles under the pointer. The stored value also
        // gives drag-begin its scale.
        displayViewport = viewport;
        for (int index = 0; index < displayTiles.Count; index++)
        {
            DisplayTile tile = displayTiles[index];
            DeskPlacement item = placements[index];
            // Tiles are at least 70×58 pixels, so small displays stay readable. In the example
            // above, the second tile lands at about 487,83 with size 272×177.
            var bounds = ((int)Math.Round(viewport.X + item.x * viewport.Scale),
                (int)Math.Round(viewport.Y + item.y * viewport.Scale),
                Math.Max(70, (int)Math.Round(sizes[index].Width * viewport.Scale)),
                Math.Max(58, (int)Math.Round(sizes[index].Height * viewport.Scale)));
            // Unchanged tiles are skipped, so the GTK calls below, which queue a new layout, run
            // only when something moved.
            if (bounds == tile.Bounds) continue;
            tile.Bounds = bounds;
            Gtk.gtk_widget_set_size_request(tile.Button, bounds.Item3, bounds.Item4);
            Gtk.gtk_fixed_move(displayTilesLayer, tile.Button, bounds.Item1, bounds.Item2);
        }
    }

    /// <summary>
    /// Replaces one placement in the draft with clamped coordinates, building new immutable records
    /// with "with", then re-renders. It does nothing outside editing or while a command is pending.
    /// </summary>
    private void MoveDisplay(DeskIdentity identity, int x, int y)
    {
        if (displayDraft is null || model.Commands.Pending) return;
        var items = displayDraft.config.placements.Select(item => item.display == identity
            ? item with { x = Math.Clamp(x, -100000, 100000),
                y = Math.Clamp(y, -100000, 100000) }
            : item).ToArray();
        displayDraft = displayDraft with { config = displayDraft.config with { placements = items } };
        UpdateDisplays();
    }

    /// <summary>
    /// Moves a placement flush against neighbouring edges that lie within threshold desk units. For
    /// each other display that overlaps it vertically (within the threshold), its X may snap to
    /// either side of that display; the same holds for Y with horizontal overlap. The nearest
    /// candidate on each axis wins. Example: a 1512×982 display dropped at 1950,40 next to a
    /// 1920×1080 one at 0,0, with threshold 100, snaps X to 1920 (30 away). Y stays 40, because
    /// -982 and 1080 are both over 100 away.
    /// </summary>
    private void SnapDisplay(DeskIdentity identity, double threshold)
    {
        var item = placements.FirstOrDefault(item => item.display == identity);
        if (item is null) return;
        var size = DisplayMetadata(item);
        // Starting the best distances at the threshold means only candidates strictly closer than
        // the threshold can replace the current coordinate.
        double bestX = threshold, bestY = threshold;
        int x = item.x, y = item.y;
        foreach (var other in placements.Where(other => other.display != identity))
        {
            var otherSize = DisplayMetadata(other);
            if (item.y < other.y + otherSize.Height + threshold &&
                item.y + size.Height > other.y - threshold)
                foreach (double candidate in new[] { other.x - size.Width, other.x + otherSize.Width })
                    if (Math.Abs(item.x - candidate) < bestX)
                    {
                        x = (int)candidate;
                        bestX = Math.Abs(item.x - candidate);
                    }
            if (item.x < other.x + otherSize.Width + threshold &&
                item.x + size.Width > other.x - threshold)
                foreach (double candidate in new[] { other.y - size.Height, other.y + otherSize.Height })
                    if (Math.Abs(item.y - candidate) < bestY)
                    {
                        y = (int)candidate;
                        bestY = Math.Abs(item.y - candidate);
                    }
        }
        MoveDisplay(identity, x, y);
    }

    /// <summary>
    /// Asks the model for permission to edit the shared desk, then polls for up to 30 × 40 ms = 1.2
    /// s while the request is still outstanding. On success, the session's current desk becomes the
    /// draft. On failure or timeout, the edit is ended and the model's result is shown.
    /// </summary>
    private async Task BeginDisplayDraft()
    {
        if (!model.Commands.RequestEdit()) return;
        // A fresh object identifies this request. If FinishDisplayDraft clears the field, or a
        // newer request replaces it, the reference comparisons below detect it.
        var requestId = new object();
        displayEditRequest = requestId;
        Update();
        for (int attempt = 0; attempt < 30 && displayEditRequest == requestId && model.Commands.DraftRequested; attempt++)
            await Task.Delay(40);
        // The request was abandoned while waiting, and whoever abandoned it already ended the
        // edit.
        if (displayEditRequest != requestId) return;
        displayEditRequest = null;
        if (closing || !model.Commands.DraftReady || model.Session?.Desk is not SharedDesk draft)
        {
            model.Commands.EndEdit();
            extraMessage = L10n.T(model.Commands.Result);
            return;
        }
        extraMessage = null;
        displayDraft = draft;
    }

    /// <summary>
    /// Submits the draft and waits up to 60 × 80 ms = 4.8 s for the command to stop being pending,
    /// then shows the model's result. If there is no ready draft or the submit is refused, the edit
    /// is dropped instead.
    /// </summary>
    private async Task SaveDisplayDraft()
    {
        if (displayDraft is not SharedDesk draft || !model.Commands.DraftReady ||
            !model.Commands.Submit(draft))
        {
            FinishDisplayDraft();
            return;
        }
        Update();
        for (int attempt = 0; attempt < 60 && model.Commands.Pending && !closing; attempt++)
            await Task.Delay(80);
        extraMessage = L10n.T(model.Commands.Result);
    }

    /// <summary>
    /// Drops all draft and drag state. EndEdit is sent only when a request or draft existed and no
    /// command is pending, so a submitted save is not interrupted. The local state is cleared in
    /// all cases.
    /// </summary>
    private void FinishDisplayDraft()
    {
        if ((displayEditRequest is not null || displayDraft is not null) && !model.Commands.Pending)
            model.Commands.EndEdit();
        displayEditRequest = null;
        displayDraft = null;
        displayDrag = null;
    }

    /// <summary>
    /// Nearby advertisements, replaced by the demo list in preview.
    /// </summary>
    private IEnumerable<NearbyDevice> Nearby => preview ? demoNearby : model.Nearby;

    /// <summary>
    /// Builds the Overview page: resume and pause buttons in the header, a status card with a tile
    /// for each computer joined by an arrow, quick actions including the emergency return, and a
    /// help label for blocking conditions.
    /// </summary>
    private void BuildOverview()
    {
        nint page = Page(WorkspacePage.Overview);
        nint header = Header(page, WorkspacePage.Overview);
        resume = Button(header, Tr("Wznów połączenie", "Resume connection"),
            () => Run(ConnectWorkspace), "primary");
        pause = Button(header, Tr("Zatrzymaj połączenie", "Pause connection"),
            () => Run(() => model.PauseAsync(true)), "primary");

        nint hero = WorkspaceWidgets.Added(page, WorkspaceWidgets.Box(true, 16), false);
        nint card = WorkspaceWidgets.Card(hero, 24, "overview-card");
        nint statusRow = WorkspaceWidgets.Row(card, 10);
        nint status = WorkspaceWidgets.Added(statusRow,
            WorkspaceWidgets.Box(false, 5, "connection-pill"), false);
        sessionDot = WorkspaceWidgets.Added(status, WorkspaceWidgets.Box(false, 0, "dot"), false);
        Gtk.gtk_widget_set_valign(sessionDot, WorkspaceWidgets.Center);
        sessionState = WorkspaceWidgets.AddText(status, "", "small semibold secondary", false);
        WorkspaceWidgets.Spacer(statusRow);
        direction = WorkspaceWidgets.AddText(statusRow, "", "small secondary route-pill", false);
        Gtk.gtk_widget_set_valign(direction, WorkspaceWidgets.Center);

        nint computers = WorkspaceWidgets.Row(card, 10);
        var (localCard, localBrand, localName, localInfo, localMapping) =
            ComputerTile(computers, true);
        nint routeArrow = WorkspaceWidgets.Text("⇄", "route-arrow focus-color", false);
        CenterText(routeArrow);
        Gtk.gtk_widget_set_size_request(routeArrow, 30, -1);
        Gtk.gtk_widget_set_valign(routeArrow, WorkspaceWidgets.Center);
        WorkspaceWidgets.Added(computers, routeArrow, false);
        var (peerCard, peerKind, peerTitleLabel, peerInfo, peerMapping) =
            ComputerTile(computers, false);
        // A horizontal size group (mode 1) gives both computer cards the same width. Dropping the
        // local reference right away is fine, because the member widgets hold the group.
        nint group = Gtk.gtk_size_group_new(1); // GTK_SIZE_GROUP_HORIZONTAL
        Gtk.gtk_size_group_add_widget(group, localCard);
        Gtk.gtk_size_group_add_widget(group, peerCard);
        Gtk.g_object_unref(group);
        (localDetails, localBadge) = (localInfo, localMapping);
        (peerTitle, peerDetails, peerCaption, peerBadge) =
            (peerTitleLabel, peerInfo, peerKind, peerMapping);

        nint actions = WorkspaceWidgets.Card(hero, 14, "overview-card");
        WorkspaceWidgets.AddText(actions, Tr("Szybkie działania", "Quick actions"), "card-title", false);
        WorkspaceWidgets.AddText(actions, Tr("Ustaw biurko lub odzyskaj lokalne sterowanie.",
            "Arrange your desk or return to local control."), "small secondary", false);
        Button(actions, Tr("Rozmieść ekrany", "Arrange displays"),
            () => ShowPage(WorkspacePage.Displays), worksInPreview: true);
        emergency = Button(actions, Tr("Awaryjny powrót", "Emergency return"),
            () => Run(model.EmergencyAsync), "destructive");
        WorkspaceWidgets.AddText(actions, Tr("Awaryjnie: Escape × 3",
            "Emergency shortcut: Escape × 3"), "small secondary", false);

        overviewHelp = WorkspaceWidgets.AddText(page, "", "connection-help", false);
    }

    /// <summary>
    /// Builds one computer card and returns the labels UpdateOverview rewrites. The local card is
    /// pre-filled with this machine's name; the remote one starts empty.
    /// </summary>
    private (nint Card, nint Brand, nint Name, nint Info, nint Mapping) ComputerTile(
        nint parent, bool local)
    {
        var card = WorkspaceWidgets.Box(true, 12, local ? "computer-card computer-local" : "computer-card computer-remote");
        Gtk.gtk_widget_set_size_request(card, 0, 172);
        WorkspaceWidgets.Added(parent, card, true);
        WorkspaceWidgets.Spacer(card);
        var head = WorkspaceWidgets.Row(card, 5);
        WorkspaceWidgets.Added(head, WorkspaceWidgets.Styled(WorkspaceWidgets.Icon(
            local ? "computer-symbolic" : "video-display-symbolic", 13), "secondary"), false);
        var brand = WorkspaceWidgets.AddText(head, local ? Tr("Linux · To urządzenie", "Linux · This device") : "",
            "caption secondary semibold", false);
        var name = WorkspaceWidgets.AddText(card, local ? ComputerName : "", "computer-title", false);
        Ellipsize(name);
        var details = WorkspaceWidgets.AddText(card, "", "small secondary", false);
        var mapping = WorkspaceWidgets.AddText(card, "", "caption semibold computer-pill", false);
        Gtk.gtk_widget_set_halign(mapping, WorkspaceWidgets.Start);
        WorkspaceWidgets.Spacer(card);
        return (card, brand, name, details, mapping);
    }

    /// <summary>
    /// Renders the Overview page. Only one of resume and pause is visible, depending on the saved
    /// pause. The direction pill uses a two-way arrow for bidirectional sessions. Each card shows
    /// the primary (or first) local display and the first session screen from another device.
    /// </summary>
    private void UpdateOverview(string platform)
    {
        bool paused = model.Settings.paused;
        Gtk.Visible(resume, paused);
        Gtk.Visible(pause, !paused);
        Gtk.Sensitive(resume, model.CanRequestConnection && !connectionRequested && !preview);
        // Pause is enabled only while the model reports work in progress.
        Gtk.Sensitive(pause, !preview && model.Busy);
        Gtk.Sensitive(emergency, !preview);
        Gtk.Set(sessionState, Connected ? Tr("Połączono", "Connected")
            : (paused ? Tr("Wstrzymano", "Paused") : Tr("Łączenie…", "Connecting…")));
        if (Connected)
        {
            Gtk.Style(sessionDot, "online");
            Gtk.Style(sessionState, "success");
        }
        else
        {
            Gtk.ClearStyle(sessionDot, "online");
            Gtk.ClearStyle(sessionState, "success");
        }
        Gtk.Set(direction, "Linux " + (model.Session?.Bidirectional == true
            ? "↔" : "→") + " " + platform);
        var localDisplay = model.Displays.FirstOrDefault(display => display.Primary)
            ?? model.Displays.FirstOrDefault();
        var remote = model.Session?.Screens?.FirstOrDefault(screen =>
            screen.DeviceId != model.PublicID);
        Gtk.Set(localDetails, localDisplay is null
            ? Tr("Oczekiwanie na topologię", "Waiting for display information")
            : $"{localDisplay.LogicalWidth} × {localDisplay.LogicalHeight} · {localDisplay.ScaleMilli / 10}%");
        Gtk.Set(peerTitle, remote?.Name ?? (model.HasPairedSelection ? platform : Tr("Wybierz komputer", "Choose a computer")));
        Gtk.Set(peerDetails, remote is null
            ? Tr("Oczekiwanie na topologię", "Waiting for display information")
            : $"{remote.Width} × {remote.Height} · {remote.ScaleMilli / 10}%");
        Gtk.Set(peerCaption, platform + (model.HasPairedSelection ? Tr(" · Sparowane urządzenie", " · Paired device") : ""));
        string cursorHere = Tr("Tu jest kursor", "Cursor is here");
        string inputHere = Tr("Twoja mysz i klawiatura", "Your keyboard and mouse");
        string localControl = Tr("Sterowanie lokalne", "Local control");
        // The two badges mirror each other: in "active" the local card shows the cursor and the
        // peer card the keyboard and mouse, in "sending" they swap, and any other state shows
        // local control on both.
        Gtk.Set(localBadge, model.Session?.State switch
        {
            "active" => cursorHere,
            "sending" => inputHere,
            _ => localControl
        });
        Gtk.Set(peerBadge, model.Session?.State switch
        {
            "active" => inputHere,
            "sending" => cursorHere,
            _ => localControl
        });
        string help = "";
        if (!preview && !LinuxDesktopSession.AllowsInput)
            help = Tr("Sterowanie wymaga aktywnej, odblokowanej sesji Xorg.",
                "Control requires an active, unlocked Xorg session.");
        // The license hint is requested only for a paired selection that is paused and idle. It is
        // appended below a session warning when both apply.
        string licenseNotice = preview ? "" :
            LicenseConnectionNotice(paused && model.HasPairedSelection && !model.Busy);
        if (licenseNotice.Length != 0)
            help = string.IsNullOrEmpty(help) ? licenseNotice : help + "\n" + licenseNotice;
        HideEmpty(overviewHelp, help);
    }

    /// <summary>
    /// Builds the Devices page: a pair button, a pairing status box with approve, decline and
    /// cancel, the paired-device rows, the nearby rows and this machine's selectable public id.
    /// </summary>
    private void BuildDevices()
    {
        nint page = Page(WorkspacePage.Devices);
        Header(page, WorkspacePage.Devices);
        nint card = WorkspaceWidgets.Card(page, 16, "standard-card");
        nint topRow = WorkspaceWidgets.Row(card, 12);
        WorkspaceWidgets.AddText(topRow, Tr("Sparowane urządzenia", "Paired devices"), "section-title", true);
        pairDevice = Button(topRow, Tr("Sparuj urządzenie", "Pair a device"),
            OpenPairing, "primary");

        pairStatus = WorkspaceWidgets.Added(card, WorkspaceWidgets.Box(true, 10, "inset"), false);
        pairState = WorkspaceWidgets.AddText(pairStatus, "", null, false);
        nint pairActions = WorkspaceWidgets.Row(pairStatus, 8);
        pairApprove = Button(pairActions, Tr("Kody są zgodne", "Codes match"),
            () => model.Approve(true), "primary");
        pairReject = Button(pairActions, Tr("Odrzuć", "Decline"), () => model.Approve(false));
        pairCancel = Button(pairActions, Tr("Anuluj parowanie", "Cancel pairing"), model.CancelPair);

        pairedRows = WorkspaceWidgets.Added(card, WorkspaceWidgets.Box(true, 8), false);
        WorkspaceWidgets.Divider(card);
        WorkspaceWidgets.AddText(card, Tr("W pobliżu", "Nearby"), "section-title", false);
        WorkspaceWidgets.AddText(card, Tr(
            "Urządzenia z tej listy są wskazówkami sieciowymi. Parowanie wymaga kodu i zgody na obu komputerach.",
            "This list shows network hints. Pairing requires matching codes and approval on both computers."),
            "small secondary", false);
        nearbyRows = WorkspaceWidgets.Added(card, WorkspaceWidgets.Box(true, 2), false);
        publicId = WorkspaceWidgets.AddText(card, "", "small mono", false);
        Gtk.gtk_label_set_selectable(publicId, 1);
    }

    /// <summary>
    /// Renders paired and nearby devices. Both lists are rebuilt only when their text key changes,
    /// because Update runs about every 750 ms and rebuilding would drop focus and signal handlers
    /// each time.
    /// </summary>
    private void UpdateDevices()
    {
        Gtk.Sensitive(pairDevice, CanPair);
        Gtk.Set(publicId, Tr("Publiczny identyfikator", "Public ID") + " · " +
            (model.PublicID.Length == 0 ? "—" : model.PublicID));

        // Each peer's state, in order: inactive trust, connected (only for the selected peer while
        // connected), seen nearby, or offline.
        var paired = model.Peers.Select(peer => (
            Peer: peer,
            Platform: PeerPlatform(peer.device_id),
            Selected: model.Settings.selected_peer == peer.device_id,
            State: !peer.IsActive ? Tr("Zaufanie nieaktywne", "Trust inactive")
                : (Connected && model.Settings.selected_peer == peer.device_id ? Tr("Połączono", "Connected")
                : (Nearby.Any(device => device.device_id == peer.device_id)
                    ? Tr("Dostępne w sieci", "Available on the network") : Tr("Offline", "Offline")))
        )).ToArray();
        // The tuple's ToString covers every shown field. The busy flag is added because it changes
        // which row buttons are enabled.
        string pairedKey = string.Join("\n", paired.Select(item => item.ToString())) + "|" +
            model.PairingBusy;
        if (pairedKey != pairedContent)
        {
            pairedContent = pairedKey;
            Gtk.Clear(pairedRows);
            peerSignals.Clear();
            if (paired.Length == 0)
                WorkspaceWidgets.AddText(pairedRows, Tr("Nie masz jeszcze sparowanego komputera.",
                    "You do not have a paired computer yet."), "secondary", false);
            foreach (var item in paired)
            {
                nint row = WorkspaceWidgets.Added(pairedRows, WorkspaceWidgets.Box(false, 8, "device-row"), false);
                nint text = WorkspaceWidgets.Added(row, WorkspaceWidgets.Box(true, 3), true);
                WorkspaceWidgets.AddText(text, $"{item.Platform} · {Short(item.Peer.device_id)}",
                    "card-title", false);
                WorkspaceWidgets.AddText(text, item.State, "secondary", false);
                // A peer can be selected only when it is active, not already selected, and no
                // pairing is running. The row buttons keep their delegates in peerSignals, which
                // is cleared on each rebuild.
                Gtk.Sensitive(Button(row, item.Selected ? Tr("Wybrane", "Selected") : Tr("Wybierz", "Select"), () => Run(
                    () => model.SelectPeerAsync(item.Peer.device_id)), keep: peerSignals),
                    !preview && !item.Selected && item.Peer.IsActive && !model.PairingBusy);
                Gtk.Sensitive(Button(row, Tr("Usuń zaufanie", "Remove trust"),
                    () => Run(() => Revoke(item.Peer.device_id)), "destructive", keep: peerSignals),
                    !preview && !model.PairingBusy);
            }
            Gtk.gtk_widget_show_all(pairedRows);
        }

        // A device can advertise several purposes. One row is kept per id, preferring the pairing
        // advertisement, then input, then any other purpose.
        var nearby = Nearby.GroupBy(device => device.device_id)
            .Select(group => group.OrderBy(device =>
                device.purpose == "pairing" ? 0 : (device.purpose == "input" ? 1 : 2)).First())
            .ToArray();
        string nearbyKey = string.Join("\n", nearby.Select(device =>
            $"{device.device_id}/{device.role}/{device.purpose}/{device.comparison_compatible}/{device.input_compatible}"));
        if (nearbyKey == nearbyContent) return;
        nearbyContent = nearbyKey;
        Gtk.Clear(nearbyRows);
        if (nearby.Length == 0)
            WorkspaceWidgets.AddText(nearbyRows,
                Tr("Brak urządzeń w pobliżu. Sprawdź wspólną sieć lokalną i zaporę.",
                    "No devices nearby. Check your local network and firewall."), "secondary", false);
        foreach (var device in nearby)
        {
            nint row = WorkspaceWidgets.Added(nearbyRows, WorkspaceWidgets.Box(false, 12, "nearby-row"), false);
            WorkspaceWidgets.AddText(row, $"{PeerPlatform(device.device_id)} · {Short(device.device_id)}",
                null, true);
            WorkspaceWidgets.AddText(row, NearbyStatus(device), "secondary", false);
        }
        Gtk.gtk_widget_show_all(nearbyRows);
    }

    /// <summary>
    /// Status text for a nearby row. Pairing adverts report compatibility of the comparison step,
    /// presence adverts ask for pairing on the other side, and other adverts report input
    /// compatibility.
    /// </summary>
    private static string NearbyStatus(NearbyDevice device)
    {
        if (device.purpose == "pairing")
            return device.comparison_compatible
                ? Tr("Okno parowania otwarte", "Pairing window open")
                : Tr("Niezgodna wersja parowania", "Incompatible pairing version");
        if (device.purpose == "presence") return Tr("Otwórz parowanie na drugim komputerze", "Open pairing on the other computer");
        return device.input_compatible ? Tr("Odbiornik dostępny", "Receiver available")
            : Tr("Wymagana zgodna wersja", "Compatible version required");
    }

    /// <summary>
    /// Runs the modal pairing dialog. Response 1 makes this machine discoverable, and response 2
    /// pairs with the device chosen in the combo. Only compatible pairing adverts with at least one
    /// address that parses as an IP endpoint are offered, one per device id.
    /// </summary>
    private void OpenPairing()
    {
        if (!CanPair) return;
        nint dialog = Dialog(Tr("Sparuj urządzenie", "Pair a device"), out nint area);
        WorkspaceWidgets.AddText(area, Tr("Wybierz komputer z otwartym oknem parowania albo udostępnij ten komputer.",
            "Choose a computer with its pairing window open, or make this computer discoverable."), null, false);
        var devices = Nearby.Where(device => device.purpose == "pairing" &&
            device.comparison_compatible && device.addresses.Any(address =>
                System.Net.IPEndPoint.TryParse(address, out _)))
            .DistinctBy(device => device.device_id).ToArray();
        nint combo = WorkspaceWidgets.Added(area, Gtk.gtk_combo_box_text_new(), false);
        foreach (var device in devices)
            Gtk.gtk_combo_box_text_append(combo, device.device_id,
                $"{PeerPlatform(device.device_id)} · {Short(device.device_id)}");
        if (devices.Length != 0) Gtk.gtk_combo_box_set_active_id(combo, devices[0].device_id);
        else WorkspaceWidgets.AddText(area, Tr(
            "Otwórz QuameLia na drugim komputerze, aby rozpocząć parowanie.",
            "Open QuameLia on the other computer to start pairing."), "secondary", false);
        Gtk.gtk_dialog_add_button(dialog, Tr("Udostępnij do parowania", "Make discoverable"), 1);
        // Pair is disabled when no device can be offered, so response 2 with an empty selection is
        // not expected.
        Gtk.Sensitive(Gtk.gtk_dialog_add_button(dialog, Tr("Sparuj", "Pair"), 2), devices.Length != 0);
        Gtk.gtk_widget_show_all(dialog);
        int response = Gtk.gtk_dialog_run(dialog);
        // The selection is read before the dialog, and the combo with it, is destroyed.
        string selected = Selected(combo);
        Gtk.gtk_widget_destroy(dialog);
        // CanPair is checked again because the model may have changed while the modal dialog ran.
        if (!CanPair) return;
        extraMessage = null;
        if (response == 1) model.BeginPair(null, false);
        if (response == 2 && selected.Length > 0) model.BeginPair(selected, false);
        Update();
    }

    /// <summary>
    /// The pairing box shows while pairing is busy. In the compare stage it shows the code and a
    /// shortened peer id, with approve and decline buttons; before that it shows a waiting note.
    /// Approving also needs a session that allows input.
    /// </summary>
    private void UpdatePairing()
    {
        bool comparing = model.Pairing.Stage == "compare";
        Gtk.Visible(pairStatus, model.PairingBusy);
        Gtk.Visible(pairApprove, comparing);
        Gtk.Visible(pairReject, comparing);
        Gtk.Visible(pairCancel, model.PairingBusy);
        Gtk.Sensitive(pairApprove, !preview && LinuxDesktopSession.AllowsInput);
        Gtk.Set(pairState, comparing
            ? Tr("Kod parowania", "Pairing code") + "  " + model.Pairing.Code + " · " +
                Short(model.Pairing.PublicPeer)
            : Tr("Parowanie w toku. Okno pozostaje aktywne do 2 minut.",
                "Pairing is available for up to two minutes."));
    }

    /// <summary>
    /// Builds the Input page: the Ctrl and Alt mapping tiles, a scroll-scale line, and the
    /// clipboard sync check with its status.
    /// </summary>
    private void BuildInput()
    {
        nint page = Page(WorkspacePage.Input);
        Header(page, WorkspacePage.Input);
        nint card = WorkspaceWidgets.Card(page, 16, "standard-card");
        WorkspaceWidgets.AddText(card, Tr("Mapowanie klawiatury", "Keyboard mapping"), "card-title", false);
        keyboardDirection = WorkspaceWidgets.AddText(card, "", "small secondary", false);
        controlMapping = ModifierTile(card, "Ctrl");
        altMapping = ModifierTile(card, "Alt");
        WorkspaceWidgets.AddText(card, Tr(
            "Znaki zależą od układu klawiatury komputera docelowego.",
            "The destination computer’s keyboard layout determines the characters."), "small secondary", false);
        WorkspaceWidgets.Divider(card);
        WorkspaceWidgets.AddText(card, Tr("Wskaźnik i przewijanie", "Pointer and scrolling"), "card-title", false);
        scrollScale = WorkspaceWidgets.AddText(card, "", "mono", false);
        WorkspaceWidgets.AddText(card, Tr(
            "Mysz przechodzi przez wspólne krawędzie zdefiniowane w układzie ekranów.",
            "The pointer crosses shared edges defined in the display layout."), "small secondary", false);
        WorkspaceWidgets.Divider(card);
        // Saves the clipboard choice together with the unchanged auto-connect value, since
        // SavePreferencesAsync receives both.
        clipboard = Check(card, Tr("Synchronizuj schowek tekstowy", "Sync text clipboard"),
            () => Run(() => model.SavePreferencesAsync(model.Settings.auto_connect, Checked(clipboard))));
        clipboardStatus = WorkspaceWidgets.AddText(card, "", "secondary", false);
        WorkspaceWidgets.AddText(card, Tr(
            "Tekst do 1 MiB jest przekazywany w trakcie połączenia, gdy obie strony mają włączoną synchronizację.",
            "Text up to 1 MiB is shared while connected when clipboard sync is enabled on both computers."),
            "small secondary", false);
    }

    /// <summary>
    /// Builds a "key → mapped key" row. A horizontal size group makes both key boxes the same
    /// width. Only the mapped label is returned, because the source key never changes.
    /// </summary>
    private static nint ModifierTile(nint card, string key)
    {
        nint row = WorkspaceWidgets.Row(card, 12);
        nint source = WorkspaceWidgets.AddText(row, key, "modifier-key semibold", true);
        CenterText(source);
        WorkspaceWidgets.AddText(row, "→", "secondary", false);
        nint mapped = WorkspaceWidgets.AddText(row, "", "modifier-key semibold", true);
        CenterText(mapped);
        nint group = Gtk.gtk_size_group_new(1); // GTK_SIZE_GROUP_HORIZONTAL
        Gtk.gtk_size_group_add_widget(group, source);
        Gtk.gtk_size_group_add_widget(group, mapped);
        Gtk.g_object_unref(group);
        return mapped;
    }

    /// <summary>
    /// Builds the Startup page: the language picker and save button, status rows for the desktop
    /// session and device identity, the auto-connect check, and the installed version.
    /// </summary>
    private void BuildStartup()
    {
        nint page = Page(WorkspacePage.Startup);
        Header(page, WorkspacePage.Startup);
        nint card = WorkspaceWidgets.Card(page, 20, "standard-card");
        WorkspaceWidgets.AddText(card, Tr("Język interfejsu", "Interface language"), "card-title", false);
        nint row = WorkspaceWidgets.Row(card, 8);
        language = WorkspaceWidgets.Added(row, Gtk.gtk_combo_box_text_new(), false);
        Gtk.gtk_combo_box_text_append(language, "auto",
            Tr("Automatycznie (język systemu)", "Automatic (system language)"));
        Gtk.gtk_combo_box_text_append(language, "pl", "Polski");
        Gtk.gtk_combo_box_text_append(language, "en", "English");
        // Preselects the combo entry whose id equals the saved language ("auto", "pl" or "en").
        Gtk.gtk_combo_box_set_active_id(language, model.Settings.language);
        Gtk.Sensitive(language, !preview);
        Button(row, Tr("Zapisz język", "Save language"),
            () => Run(() => model.SaveLanguageAsync(Selected(language))));
        WorkspaceWidgets.AddText(card, Tr(
            "Nowy język pojawi się po ponownym uruchomieniu aplikacji.",
            "The new language takes effect after restarting QuameLia."), "small secondary", false);

        WorkspaceWidgets.AddText(card, Tr("Konfiguracja i uruchamianie", "Setup and startup"), "section-title", false);
        sessionPermission = Permission(card, Tr("Sesja Xorg", "Xorg session"),
            Tr("Sterowanie wymaga aktywnej, odblokowanej sesji Xorg.",
                "Control requires an active, unlocked Xorg session."));
        identityPermission = Permission(card, Tr("Tożsamość urządzenia", "Device identity"),
            Tr("QuameLia korzysta z magazynu kluczy bieżącego użytkownika.",
                "QuameLia uses the current user’s system keyring."));
        WorkspaceWidgets.Divider(card);
        // Toggling by hand cancels the pending launch start, so the user's choice is not
        // overridden by Tick.
        automatic = Check(card, Tr("Łącz automatycznie po uruchomieniu", "Connect automatically on launch"),
            () =>
            {
                launchIntentPending = false;
                Run(() => model.SavePreferencesAsync(Checked(automatic)));
            });
        WorkspaceWidgets.AddText(card, Tr(
            "Zapisana pauza pozostaje aktywna po restarcie.",
            "A saved pause remains in effect after restarting."), "small secondary", false);
        WorkspaceWidgets.AddText(card, Tr("Awaryjny powrót: Esc × 3.",
            "Emergency return: Esc × 3."), "semibold", false);
        WorkspaceWidgets.Divider(card);
        WorkspaceWidgets.AddText(card, Tr("Zainstalowana wersja", "Installed version") + " · " +
            BuildInformation.Current.Label, "small secondary", false);
    }

    /// <summary>
    /// Returns the empty status label of a titled permission row for UpdatePreferences to fill.
    /// </summary>
    private static nint Permission(nint card, string title, string description)
    {
        nint row = WorkspaceWidgets.Added(card, WorkspaceWidgets.Box(true, 5, "inset"), false);
        WorkspaceWidgets.AddText(row, title, "semibold", false);
        WorkspaceWidgets.AddText(row, description, "small secondary", false);
        return WorkspaceWidgets.AddText(row, "", "small", false);
    }

    /// <summary>
    /// Renders the Input and Startup pages from settings and session state. While Update runs, the
    /// updating flag keeps the check-button writes from being saved back.
    /// </summary>
    private void UpdatePreferences()
    {
        string platform = PeerPlatform(model.Settings.selected_peer);
        Gtk.Set(keyboardDirection, "Linux → " + platform);
        bool windows = model.Settings.selected_peer is not null &&
            model.Settings.windows_peers.Contains(model.Settings.selected_peer);
        // Ctrl stays Ctrl for a Windows peer, becomes Command for a Mac, and shows a combined
        // Super/Command hint otherwise. Windows is tested first, so a Windows peer that advertises
        // as controller still maps Ctrl to Ctrl while Alt shows Option.
        Gtk.Set(controlMapping, windows ? "Ctrl" : (platform == "Mac" ? "⌘ Command" : "Super / ⌘"));
        Gtk.Set(altMapping, platform == "Mac" ? "⌥ Option" : "Alt");
        // The scroll scale appears only while the session has a shared desk, in permille: a value
        // of 1000 shows as "1000‰".
        HideEmpty(scrollScale, model.Session?.Desk is SharedDesk desk
            ? $"{Tr("Skala przewijania", "Scroll scale")} · {desk.config.scroll_scale_permille}‰" : "");
        // Clipboard sync counts as on for any value but false. Auto-connect counts as on only when
        // it is exactly true.
        Gtk.gtk_toggle_button_set_active(clipboard, model.Settings.clipboard_enabled != false ? 1 : 0);
        Gtk.gtk_toggle_button_set_active(automatic, model.Settings.auto_connect == true ? 1 : 0);
        Gtk.Set(clipboardStatus, model.Session?.ClipboardStatus ??
            Tr("Brak aktywnego połączenia", "No active connection"));
        Gtk.Set(sessionPermission, preview || LinuxDesktopSession.AllowsInput
            ? Tr("Dostępna", "Available") : Tr("Oczekuje na odblokowanie", "Waiting for unlock"));
        Gtk.Set(identityPermission, model.Ready ? Tr("Gotowa", "Ready") : Tr("Niedostępna", "Unavailable"));
    }

    /// <summary>
    /// Builds the Security page. Authentication and encryption values follow the session. Input
    /// release, local network and input logging get fixed values here, and two rows hold links.
    /// </summary>
    private void BuildSecurity()
    {
        nint page = Page(WorkspacePage.Security);
        Header(page, WorkspacePage.Security);
        nint top = WorkspaceWidgets.Added(page, WorkspaceWidgets.Box(true, 16), false);
        nint card = WorkspaceWidgets.Card(top, 16, "standard-card");
        WorkspaceWidgets.AddText(card, Tr("Bezpieczeństwo połączenia", "Connection security"), "card-title", false);
        trustedPeer = WorkspaceWidgets.AddText(card, "", "small mono", false);
        Gtk.gtk_label_set_selectable(trustedPeer, 1);
        authentication = SecurityRow(card, Tr("Wzajemne uwierzytelnienie", "Mutual authentication"),
            Tr("Oba komputery weryfikują sparowaną tożsamość.",
                "Both computers verify the paired identity."));
        WorkspaceWidgets.Divider(card);
        encryption = SecurityRow(card, Tr("Szyfrowanie TLS", "TLS encryption"),
            Tr("Zdarzenia wejścia są szyfrowane w sieci lokalnej.",
                "Input events are encrypted on the local network."));
        WorkspaceWidgets.Divider(card);
        Gtk.Set(SecurityRow(card, Tr("Zwalnianie wejścia", "Input release"),
            Tr("Rozłączenie zwalnia przytrzymane klawisze i przyciski.",
                "Disconnection releases held keys and buttons.")), Tr("Wbudowane", "Built in"));

        nint privacyCard = WorkspaceWidgets.Card(top, 16, "standard-card");
        WorkspaceWidgets.AddText(privacyCard, Tr("Prywatność", "Privacy"), "card-title", false);
        Gtk.Set(SecurityRow(privacyCard, Tr("Sieć lokalna", "Local network"),
            Tr("Sterowanie i schowek działają przez sieć lokalną. Konto TelroZo korzysta z HTTPS.",
                "Control and clipboard use the local network. Your TelroZo account uses HTTPS.")),
            Tr("Tak", "Yes"));
        WorkspaceWidgets.Divider(privacyCard);
        Gtk.Set(SecurityRow(privacyCard, Tr("Zapisywanie wejścia", "Input logging"),
            Tr("Kody klawiszy, znaki i surowe sekwencje nie są zapisywane.",
                "Key codes, characters and raw sequences are not recorded.")), Tr("Wyłączone", "Off"));
        nint links = WorkspaceWidgets.Row(privacyCard, 8);
        Link(links, Tr("Regulamin", "Terms"), "https://vendor.example/quamelia/terms/");
        Link(links, Tr("Polityka prywatności", "Privacy policy"),
            "https://vendor.example/quamelia/privacy/");
        WorkspaceWidgets.AddText(privacyCard, Tr("Zaufaniem zarządzasz w zakładce Urządzenia.",
            "Manage trust on the Devices page."), "small secondary", false);

        nint diagnosticsCard = WorkspaceWidgets.Card(top, 16, "standard-card");
        WorkspaceWidgets.AddText(diagnosticsCard, Tr("Diagnostyka połączenia", "Connection diagnostics"), "card-title", false);
        diagnostics = WorkspaceWidgets.AddText(diagnosticsCard, "", "small secondary mono", false);
        Gtk.gtk_label_set_selectable(diagnostics, 1);
    }

    /// <summary>
    /// Returns the value label at the right of a titled security row.
    /// </summary>
    private static nint SecurityRow(nint parent, string title, string detail)
    {
        nint row = WorkspaceWidgets.Row(parent, 12);
        nint text = WorkspaceWidgets.Added(row, WorkspaceWidgets.Box(true, 5), true);
        WorkspaceWidgets.AddText(text, title, "semibold", false);
        WorkspaceWidgets.AddText(text, detail, "small secondary", false);
        nint value = WorkspaceWidgets.AddText(row, "", "small semibold secondary", false);
        Gtk.gtk_widget_set_valign(value, WorkspaceWidgets.Center);
        return value;
    }

    /// <summary>
    /// Link buttons are disabled in preview; BuildAccount re-enables one of them with its own
    /// handler.
    /// </summary>
    private nint Link(nint parent, string text, string url)
    {
        nint link = WorkspaceWidgets.Styled(Gtk.gtk_link_button_new_with_label(url, text), "workspace-link");
        Gtk.gtk_widget_set_halign(link, WorkspaceWidgets.Start);
        Gtk.Sensitive(link, !preview);
        return WorkspaceWidgets.Added(parent, link, false);
    }

    /// <summary>
    /// Renders the selected peer, the session-based security values and a diagnostics block. The
    /// block shows events per second and RTT (a dash when unmeasured), plus the non-empty clipboard
    /// status and last error, each on its own line. Without a session it shows the model status.
    /// </summary>
    private void UpdateSecurity()
    {
        Gtk.Set(trustedPeer, model.Settings.selected_peer is { } id
            ? Tr("Zaufany partner", "Trusted peer") + " · " + Short(id)
            : Tr("Brak wybranego partnera", "No selected peer"));
        string active = Connected ? Tr("Aktywne", "Active") : Tr("Brak sesji", "No session");
        Gtk.Set(authentication, active);
        Gtk.Set(encryption, active);
        var session = model.Session;
        Gtk.Set(diagnostics, session is null ? model.Status :
            $"{session.EventsPerSecond:F0} {Tr("zdarzeń/s", "events/s")} · RTT " +
            $"{session.RttMs?.ToString("F1", System.Globalization.CultureInfo.CurrentCulture) ?? "—"} ms\n" +
            string.Join("\n", new[] { L10n.T(session.ClipboardStatus), session.LastError }
                .Where(detail => detail.Length != 0)));
    }

    /// <summary>
    /// Builds the Account page: sign-in and sign-out buttons, the license card with activation and
    /// maintenance actions, the subscription card with a dashboard link and portal button, and the
    /// list of registered devices.
    /// </summary>
    private void BuildAccount()
    {
        nint page = Page(WorkspacePage.Account);
        Header(page, WorkspacePage.Account);
        nint top = WorkspaceWidgets.Added(page, WorkspaceWidgets.Box(true, 16), false);
        nint account = WorkspaceWidgets.Card(top, 12, "standard-card");
        WorkspaceWidgets.AddText(account, Tr("Konto TelroZo", "TelroZo account"), "card-title", false);
        WorkspaceWidgets.AddText(account, Tr(
            "Konto TelroZo służy do usług konta. Sterowanie komputerami nadal wymaga osobnego parowania.",
            "Your TelroZo account is used for account services. Sharing control requires separate device pairing."), "small secondary", false);
        accountInfo = WorkspaceWidgets.AddText(account, "", null, false);
        Gtk.gtk_label_set_selectable(accountInfo, 1);
        nint accountActions = WorkspaceWidgets.Row(account, 8);
        browserLogin = Button(accountActions, Tr("Zaloguj się przez przeglądarkę", "Sign in with browser"),
            () => Run(model.Account.BrowserSignInAsync), "primary");
        emailLogin = Button(accountActions, Tr("Zaloguj e-mailem", "Sign in with email"),
            () => Run(SignIn));
        signOut = Button(accountActions, Tr("Wyloguj na tym urządzeniu", "Sign out on this device"),
            () => Run(model.Account.SignOutAsync));
        accountIssue = WorkspaceWidgets.AddText(account, "", "small warning", false);

        nint licenseCard = WorkspaceWidgets.Card(top, 14, "standard-card");
        WorkspaceWidgets.AddText(licenseCard, Tr("Licencja tego komputera", "License for this computer"), "card-title", false);
        nint licenseState = WorkspaceWidgets.Row(licenseCard, 6);
        licenseIcon = WorkspaceWidgets.Added(licenseState, WorkspaceWidgets.Styled(
            WorkspaceWidgets.Icon("security-high-symbolic", 16), "secondary"), false);
        licenseLabel = WorkspaceWidgets.AddText(licenseState, "", "license-state", false);
        licenseDate = WorkspaceWidgets.AddText(licenseCard, "", null, false);
        licenseProof = WorkspaceWidgets.AddText(licenseCard, "", "small secondary", false);
        licenseFeatures = WorkspaceWidgets.AddText(licenseCard, "", "small", false);
        nint licenseActions = WorkspaceWidgets.Row(licenseCard, 8);
        activate = Button(licenseActions, Tr("Aktywuj ten komputer", "Activate this computer"),
            () => Run(model.Account.License.EnsureInputAsync), "primary");
        renew = Button(licenseActions, Tr("Odnów uprawnienie", "Renew entitlement"),
            () => Run(() => model.Account.License.ActivateAsync("refresh")));
        nint maintenance = WorkspaceWidgets.Row(licenseCard, 8);
        refreshLicense = Button(maintenance, Tr("Odśwież status", "Refresh status"), () => Run(model.Account.License.RefreshAsync));
        deactivate = Button(maintenance, Tr("Dezaktywuj ten komputer", "Deactivate this computer"),
            () => Run(Deactivate), "destructive");
        licenseIssue = WorkspaceWidgets.AddText(licenseCard, "", "small warning", false);

        nint subscriptionCard = WorkspaceWidgets.Card(top, 12, "standard-card");
        Gtk.Style(subscriptionCard, "subscription-card");
        WorkspaceWidgets.AddText(subscriptionCard, Tr("Subskrypcja i płatności", "Subscription and payments"), "card-title", false);
        subscriptionInfo = WorkspaceWidgets.AddText(subscriptionCard, "", "secondary", false);
        nint dashboard = Link(subscriptionCard, Tr("Otwórz panel konta", "Open account dashboard"),
            "https://vendor.example/quamelia/account/");
        // In preview the dashboard link stays clickable, but its activate-link handler returns 1,
        // which tells GTK the link is handled, so nothing opens.
        if (preview)
        {
            Observe(dashboard, "activate-link", new Gtk.LinkActivation((_, _) => 1));
            Gtk.Sensitive(dashboard, true);
        }
        portal = Button(subscriptionCard, Tr("Zarządzaj subskrypcją", "Manage subscription"),
            () => Run(() => model.Account.License.OpenAsync("billing/portal")));

        nint registered = WorkspaceWidgets.Card(top, 12, "standard-card");
        registeredTitle = WorkspaceWidgets.AddText(registered, "", "card-title", false);
        devicesRelease = WorkspaceWidgets.AddText(registered, "", "small secondary", false);
        registeredRows = WorkspaceWidgets.Added(registered, WorkspaceWidgets.Box(true, 10), false);
        WorkspaceWidgets.AddText(registered, Tr(
            "Dezaktywacja zwalnia miejsce po wygaśnięciu wcześniej wydanego uprawnienia offline.",
            "A deactivated device occupies its slot until the previous offline entitlement expires."), "small secondary", false);
    }

    /// <summary>
    /// Renders account and license state. In preview, sharing and clipboard rights come from the
    /// license state flags instead of the access check. The sign-in buttons and sign-out swap with
    /// the sign-in state, and every action waits for idle account and license work.
    /// </summary>
    private void UpdateAccount()
    {
        AccountModel account = model.Account;
        LicenseModel license = account.License;
        bool signedIn = account.Info is not null;
        bool canShare = preview ? license.State.Sharing : license.Access.Allows(Capability.Input);
        bool canCopy = preview ? license.State.Clipboard : license.Access.Allows(Capability.Clipboard);
        Gtk.Set(accountInfo, signedIn ? account.Info!.Email ?? Tr("Zalogowano", "Signed in")
            : Tr("Zaloguj się na konto TelroZo", "Sign in to your TelroZo account"));
        Gtk.Visible(browserLogin, !signedIn);
        Gtk.Visible(emailLogin, !signedIn);
        Gtk.Visible(signOut, signedIn);
        Gtk.Sensitive(browserLogin, !preview && account.Configured && !account.Busy && !signedIn);
        Gtk.Sensitive(emailLogin, !preview && account.Configured && !account.Busy && !signedIn);
        Gtk.Sensitive(signOut, !preview && signedIn && !account.Busy);
        HideEmpty(accountIssue, account.Busy ? Tr("Sprawdzam stan konta…", "Checking your account…") : account.Issue);
        // When sharing or clipboard is allowed, the license's own status label is shown with a
        // success style; otherwise the local explanation from LocalLicenseStatus is shown.
        Gtk.Set(licenseLabel, canShare || canCopy ? LicenseModel.Label(license.State.Status)
            : LocalLicenseStatus(license, signedIn));
        foreach (nint widget in new[] { licenseIcon, licenseLabel })
        {
            if (canShare || canCopy)
                Gtk.Style(widget, "success");
            else
                Gtk.ClearStyle(widget, "success");
        }
        // The end date, or the note that it is unknown, shows only when signed in, configured and
        // not busy, so a stale value is hidden while a check runs.
        bool knownLicenseEnd = signedIn && license.Configured && !license.Busy;
        string licenseDateText = license.LicenseEndsAt is { } endsAt
            ? Tr("Koniec licencji: ", "License ends: ") + DisplayTime(endsAt)
            : Tr("Data końca licencji jest niedostępna.", "The license end date is unavailable.");
        HideEmpty(licenseDate, knownLicenseEnd ? licenseDateText : "");
        // A non-zero Expires means a license proof has been received, which unlocks the
        // verification note and the feature summary.
        bool collected = license.State.Expires != 0;
        HideEmpty(licenseProof, collected ? Tr("Podpis zweryfikowany lokalnie.", "Signature verified locally.") : "");
        HideEmpty(licenseFeatures, collected
            ? Tr("Sterowanie", "Control") + " · " + Available(canShare) + "     " +
              Tr("Schowek", "Clipboard") + " · " + Available(canCopy)
            : "");
        HideEmpty(licenseIssue, license.Busy ? Tr("Sprawdzam stan licencji…", "Checking the license…") : license.Issue);
        // Activation, renewal, refresh, deactivation and the portal need a signed-in, configured,
        // idle account and no connection request in flight. Preview additionally blocks everything
        // but the portal.
        bool entitlementActions = signedIn && license.Configured && !account.Busy && !license.Busy && !connectionRequested;
        bool licenseActionsPermitted = !preview && entitlementActions;
        // Activate applies only to a device that is neither active nor able to share. Renew and
        // deactivate require one of the two.
        Gtk.Sensitive(activate, licenseActionsPermitted && !license.ThisDeviceActive && !canShare);
        Gtk.Sensitive(renew, licenseActionsPermitted && (license.ThisDeviceActive || canShare));
        Gtk.Sensitive(refreshLicense, licenseActionsPermitted);
        Gtk.Sensitive(deactivate, licenseActionsPermitted && (license.ThisDeviceActive || canShare));
        Gtk.Sensitive(portal, entitlementActions);
        // Subscription text is shown only after the subscription list has loaded for a signed-in
        // user.
        Gtk.Set(subscriptionInfo, !signedIn || !license.SubscriptionsLoaded
            ? Tr("Status niedostępny", "Status unavailable")
            : license.Subscriptions.Length != 0 ? license.Subscriptions
            : Tr("Brak subskrypcji", "No subscription"));
        UpdateRegistered(license);
    }

    private static string Available(bool enabled) => enabled ? Tr("Dostępne", "Available")
        : Tr("Niedostępne", "Unavailable");

    /// <summary>
    /// Lists activated devices, marking this computer and translating statuses ("active",
    /// "retiring", anything else shown as expired). In preview with a signed-in account, a fixed
    /// two-device list replaces the real one and its length is used as the slot count.
    /// </summary>
    private void UpdateRegistered(LicenseModel license)
    {
        bool previewDevices = preview && model.Account.Info is not null;
        var devices = previewDevices
            ? new[] {
                new LicensedDevice { device_key = license.State.DeviceKey, status = "active" },
                new LicensedDevice { device_key = new string('C', 64), status = "active" }
            }
            : license.Devices;
        int used = previewDevices ? devices.Length : license.OccupiedSlots;
        Gtk.Set(registeredTitle, Tr("Zarejestrowane urządzenia", "Registered devices") +
            (license.DevicesLoaded && (!preview || previewDevices) ? $" ({used}/{license.Limit})" : ""));
        HideEmpty(devicesRelease, ReleaseNotice(license).Trim());
        // The key includes this device's key, so a change of identity also redraws which row is
        // marked as this computer.
        string content = license.State.DeviceKey + string.Join("|", devices.Select(device =>
            device.device_key + device.status));
        if (content == registeredContent) return;
        registeredContent = content;
        Gtk.Clear(registeredRows);
        if (devices.Length == 0)
            WorkspaceWidgets.AddText(registeredRows, Tr("Brak pobranej listy aktywacji.",
                "No activation list has been loaded."), "small secondary", false);
        foreach (var device in devices)
        {
            nint row = WorkspaceWidgets.Row(registeredRows, 10);
            WorkspaceWidgets.AddText(row, device.device_key == license.State.DeviceKey
                ? Tr("Ten komputer", "This computer") : Short(device.device_key),
                "small mono", true);
            WorkspaceWidgets.AddText(row, device.status switch
            {
                "active" => Tr("Aktywne", "Active"),
                "retiring" => Tr("Oczekuje na zwolnienie miejsca", "Waiting for slot release"),
                _ => Tr("Wygasło", "Expired")
            }, "small secondary", false);
        }
        Gtk.gtk_widget_show_all(registeredRows);
    }

    /// <summary>
    /// Fills the model with demo data for preview. Two environment variables can switch the account
    /// to signed out or hide the license end date. The demo desk places this machine's first
    /// display at 0,0 and a demo Mac screen to its right at 1920,0. It relies on the model already
    /// having a selected peer and at least one display.
    /// </summary>
    private void SetDemo()
    {
        bool signedOut = Environment.GetEnvironmentVariable("QUAMELIA_PREVIEW_ACCOUNT") == "signed-out";
        ulong? previewLicenseEnd = Environment.GetEnvironmentVariable("QUAMELIA_PREVIEW_LICENSE_END") == "unavailable"
            ? null : (ulong?)DateTimeOffset.UtcNow.AddMonths(1).ToUnixTimeSeconds();
        model.Account.SetPreview(signedOut ? "signedOut" : "active", signedOut ? null : previewLicenseEnd);
        model.Settings.paused = false;
        string publicPeer = model.Settings.selected_peer!;
        // The first display is used both as the placement identity and as the 1920×1080 screen in
        // the session list, whatever its real size.
        var display = model.Displays[0];
        var desk = new SharedDesk(1, 1, 1, new DeskConfiguration(1, [
            new DeskPlacement(new DeskIdentity(model.PublicID, display.Id), 0, 0, null, null),
            new DeskPlacement(new DeskIdentity(publicPeer, "demo-mac"), 1920, 0, null, null)
        ], "mac-shortcuts", 1000), false);
        var screens = new[] {
            new SessionScreen(model.PublicID, display.Id, display.Name, 1920, 1080, 1000),
            new SessionScreen(publicPeer, "demo-mac", "MacBook Pro", 1512, 982, 2000)
        };
        model.SetPreviewSession(new ReceiverSnapshot(
            "authenticated", model.Displays, display.Id, 0, 0, "", true, desk, screens,
            true, 2.4, 0, null, 0, 0, 0,
            Tr("Synchronizacja schowka aktywna", "Clipboard sync active")));
        // The selected peer advertises as a controller, so PeerPlatform labels it Mac. The second
        // entry is an open, compatible pairing advert for the nearby list.
        demoNearby = [
            new NearbyDevice(publicPeer, "controller", "presence", [], false, false, false),
            new NearbyDevice(new string('D', 64), "receiver", "pairing", [], false, true, true)
        ];
    }

}
