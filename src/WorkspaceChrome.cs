/*
 * Builds the workspace look and the small widget helpers that lay it out. WorkspaceStyle puts a
 * light or dark color palette in front of an embedded stylesheet and loads the result into one CSS
 * provider registered for the default screen. It reloads whenever the GTK theme name or dark
 * preference changes. WorkspaceWidgets creates boxes, labels, icons and separators, applies
 * space-separated style classes and packs children into parents.
 */
using System.Reflection;
using System.Runtime.InteropServices;

internal sealed class WorkspaceStyle : IDisposable {
    readonly nint window, settings, provider;
    readonly string? theme, stylesheet;
    readonly Gtk.Notify onThemeChanged;
    [DllImport("libgobject-2.0.so.0")] private static extern void g_signal_handler_disconnect(nint instance, ulong handler);
    readonly ulong themeHandler, preferenceHandler;
    internal bool Dark { get; private set; }
    internal WorkspaceStyle(nint window, string? theme) {
        this.window = window; this.theme = theme; settings = Gtk.gtk_settings_get_default();
        // A non-null theme also sets the application dark preference: "dark" sets it, and any
        // other value clears it. A null theme leaves the system setting untouched.
        if (theme != null) Gtk.SetBoolean(settings, "gtk-application-prefer-dark-theme", theme == "dark" ? 1 : 0, 0);
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("GCMesh.Workspace.css")!;
        using StreamReader reader = new(stream); stylesheet = reader.ReadToEnd(); provider = Gtk.gtk_css_provider_new();
        Reload(); Gtk.gtk_style_context_add_provider_for_screen(Gtk.gdk_screen_get_default(), provider, 600);
        // The delegate is kept in a field because native code holds only its function pointer. It
        // must be assigned before Watch connects the two signals.
        onThemeChanged = delegate { Reload(); };
        themeHandler = Watch("notify::gtk-theme-name"); preferenceHandler = Watch("notify::gtk-application-prefer-dark-theme");
    }
    private ulong Watch(string signal) => Gtk.g_signal_connect_data(settings, signal, Marshal.GetFunctionPointerForDelegate(onThemeChanged), 0, 0, 0);
    private void Reload() {
        Gtk.GetBoolean(settings, "gtk-application-prefer-dark-theme", out int preferred, 0);
        // Computes the relative luminance of the theme background with the Rec. 709 weights; a
        // value below 0.45 counts as dark. Example: grey 0.2, 0.2, 0.2 gives 0.2, which is dark,
        // while white gives 1.0, which is light.
        bool themeIsDark = Gtk.gtk_style_context_lookup_color(Gtk.gtk_widget_get_style_context(window), "theme_bg_color", out Gtk.Color background) != 0 &&
            ((background.Red * 0.2126) + (background.Green * 0.7152) + (background.Blue * 0.0722)) < 0.45;
        // Only a null theme follows the system; "dark" forces dark and any other name forces
        // light.
        Dark = theme switch { null => preferred != 0 || themeIsDark, "dark" => true, _ => false };
        // Roles and values pair by position through Zip, which stops at the shorter array, so both
        // palettes must keep thirteen entries in this order. Each pair becomes @define-color
        // gc_<role>.
        string[] roles = ["bg", "surface", "border", "inset", "text", "secondary", "muted", "accent", "hover", "on_accent", "success", "warning", "error"];
        string[] values = Dark ? ["0E1014", "171A21", "2A2F39", "1D2129", "F4F5F7", "9CA3AF", "8A919D", "FF7A1A", "FF934D", "111111", "50C878", "F4B942", "E85D5D"]
            : ["F5F6F8", "FFFFFF", "DDE1E7", "ECEFF3", "15171C", "5F6672", "68707D", "B54700", "963A00", "FFFFFF", "298F52", "A86800", "C33D3D"];
        var definitions = string.Join("\n", roles.Zip(values, (name, value) => $"@define-color gc_{name} #{value};"));
        definitions += "\n@define-color gc_selected rgba(255,122,26," + (Dark ? "0.12" : "0.10") + ");\n" + stylesheet;
        string logo = new Uri(Path.Combine(AppContext.BaseDirectory, "workspace-logo.png")).AbsoluteUri;
        definitions += "\n.quamelia-workspace .workspace-logo { background-image: url(\"" + logo + "\"); }";
        // On failure the GError is freed and a message is written to standard error; no exception
        // is raised.
        if (Gtk.gtk_css_provider_load_from_data(provider, definitions, -1, out nint error) == 0) {
            if (error != 0) Gtk.g_error_free(error);
            Console.Error.WriteLine("GCMesh workspace stylesheet could not be loaded.");
        }
    }
    public void Dispose() { g_signal_handler_disconnect(settings, themeHandler); g_signal_handler_disconnect(settings, preferenceHandler); Gtk.g_object_unref(provider); }
}

internal static class WorkspaceWidgets {
    /// <summary>
    /// These match the GtkAlign numbering for start, end and center.
    /// </summary>
    internal const int Start = 1, End = 2, Center = 3;
    internal static nint Box(bool vertical = true, int spacing = 0, string? style = null) {
        nint box = Gtk.gtk_box_new(vertical ? 1 : 0, spacing); if (style != null) Apply(box, style); return box;
    }
    internal static nint Added(nint parent, nint child, bool expand = false) { Gtk.Pack(parent, child, expand); return child; }
    /// <summary>
    /// Returns a vertical box styled as workspace-card plus the padding classes, already packed
    /// into the parent.
    /// </summary>
    internal static nint Card(nint parent, int spacing = 16, string padding = "standard-card") => Added(parent, Styled(Box(true, spacing, "workspace-card"), padding));
    internal static nint Styled(nint widget, string style) { Apply(widget, style); return widget; }
    private static void Apply(nint widget, string styles) { foreach (string style in styles.Split(' ', StringSplitOptions.RemoveEmptyEntries)) Gtk.Style(widget, style); }
    internal static nint Row(nint parent, int spacing = 8) => Added(parent, Box(false, spacing));
    internal static nint Text(string text, string? style = null, bool wrap = true) { nint label = Gtk.gtk_label_new(text); Gtk.gtk_label_set_xalign(label, 0); if (wrap) Gtk.gtk_label_set_line_wrap(label, 1); if (style != null) Apply(label, style); return label; }
    internal static nint AddText(nint parent, string text, string? style = null, bool expand = false) => Added(parent, Text(text, style), expand);
    internal static nint Icon(string name, int pixels) { nint icon = Gtk.gtk_image_new_from_icon_name(name, 1); Gtk.gtk_image_set_pixel_size(icon, pixels); Gtk.gtk_widget_set_size_request(icon, pixels, pixels); return icon; }
    internal static void Divider(nint parent) => Added(parent, Styled(Gtk.gtk_separator_new(0), "workspace-divider"));
    /// <summary>
    /// Adds an empty expanding box that takes the spare room, pushing later siblings toward the
    /// end.
    /// </summary>
    internal static void Spacer(nint parent) => Added(parent, Box(true), true);
}
