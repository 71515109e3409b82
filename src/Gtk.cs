/*
 * Declares P/Invoke bindings to native GTK 3 and the libraries around it (GDK, GLib, GObject, ATK,
 * Cairo and libc's strnlen), plus a few helpers that wrap common calls. Callers hold widgets and
 * other GObjects as raw nint handles and pass them back into these functions. GLib booleans travel
 * as int, 0 for false and nonzero for true. Callbacks are cdecl delegates turned into function
 * pointers; native code keeps only the pointer, so whoever registers a delegate must keep it
 * referenced for as long as GTK may call it. Widgets are built and wired here, and gtk_main then
 * runs the loop that dispatches signals, idle and timeout sources.
 */
using System.Runtime.InteropServices;

static class Gtk
{

	// GTK 3 has no bindings on .NET, but all we use is the following:

	const string Library = "libgtk-3.so.0";
	/// <summary>
	/// Library names carry their major version suffixes so the native loader resolves the runtime
	/// packages directly; GTK, GDK, GLib, GObject, ATK and Cairo ship as separate shared objects,
	/// so each import names the library that exports its symbol.
	/// </summary>
	const string Gdk = "libgdk-3.so.0";
	const string Glib = "libglib-2.0.so.0";
	const string GObject = "libgobject-2.0.so.0";
	const string Atk = "libatk-1.0.so.0";
	const string Cairo = "libcairo.so.2";


	/// <summary>
	/// Returns nonzero on success and zero when no display can be opened, instead of exiting the
	/// process; argc and argv are raw pointers so callers can pass zero for both.
	/// </summary>
	[DllImport(Library)] internal static extern int gtk_init_check(nint argc, nint argv);
	[DllImport(Library)] internal static extern void gtk_main();
	[DllImport(Library)] internal static extern void gtk_main_quit();
	/// <summary>
	/// type is a GtkWindowType value, where 0 is a normal top-level window.
	/// </summary>
	[DllImport(Library)] internal static extern nint gtk_window_new(int type);
	[DllImport(Library)] internal static extern void gtk_window_set_title(nint window, [MarshalAs(UnmanagedType.LPUTF8Str)] string title);
	[DllImport(Library)] internal static extern void gtk_window_set_icon_name(nint window, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
	[DllImport(Library)] internal static extern void gtk_window_set_default_size(nint window, int width, int height);
	[DllImport(Library)] internal static extern nint gtk_header_bar_new();
	[DllImport(Library)] internal static extern void gtk_header_bar_set_title(nint header, [MarshalAs(UnmanagedType.LPUTF8Str)] string title);
	[DllImport(Library)] internal static extern void gtk_header_bar_set_subtitle(nint header, [MarshalAs(UnmanagedType.LPUTF8Str)] string subtitle);
	[DllImport(Library)] internal static extern void gtk_header_bar_set_show_close_button(nint header, int show);
	[DllImport(Library)] internal static extern void gtk_window_set_titlebar(nint window, nint titlebar);
	[DllImport(Library)] internal static extern nint gtk_box_new(int orientation, int spacing);
	/// <summary>
	/// expand and fill are gboolean ints; padding is extra space in pixels around the child.
	/// </summary>
	[DllImport(Library)] internal static extern void gtk_box_pack_start(nint box, nint child, int expand, int fill, uint padding);
	[DllImport(Library)] internal static extern void gtk_container_add(nint container, nint widget);
	[DllImport(Library)] internal static extern void gtk_container_set_border_width(nint container, uint width);
	[DllImport(Library)] internal static extern nint gtk_grid_new();
	[DllImport(Library)] internal static extern void gtk_grid_set_column_spacing(nint grid, uint spacing);
	[DllImport(Library)] internal static extern void gtk_grid_set_row_spacing(nint grid, uint spacing);
	[DllImport(Library)] internal static extern void gtk_grid_attach(nint grid, nint widget, int left, int top, int width, int height);
	[DllImport(Library)] internal static extern nint gtk_notebook_new();
	[DllImport(Library)] internal static extern void gtk_notebook_set_current_page(nint notebook, int page);
	[DllImport(Library)] internal static extern void gtk_button_set_label(nint button, [MarshalAs(UnmanagedType.LPUTF8Str)] string label);
	/// <summary>
	/// Returns the new page's index, or -1 on failure.
	/// </summary>
	[DllImport(Library)] internal static extern int gtk_notebook_append_page(nint notebook, nint page, nint label);
	[DllImport(Library)] internal static extern nint gtk_label_new([MarshalAs(UnmanagedType.LPUTF8Str)] string text);
	[DllImport(Library)] internal static extern void gtk_label_set_text(nint widget, [MarshalAs(UnmanagedType.LPUTF8Str)] string text);
	[DllImport(Library)] internal static extern void gtk_label_set_selectable(nint widget, int selectable);
	[DllImport(Library)] internal static extern void gtk_label_set_xalign(nint widget, float alignment);
	[DllImport(Library)] internal static extern void gtk_label_set_line_wrap(nint widget, int wrap);
	[DllImport(Library)] internal static extern void gtk_label_set_max_width_chars(nint widget, int chars);
	[DllImport(Library)] internal static extern nint gtk_button_new_with_label([MarshalAs(UnmanagedType.LPUTF8Str)] string text);
	[DllImport(Library)] internal static extern nint gtk_check_button_new_with_label([MarshalAs(UnmanagedType.LPUTF8Str)] string text);
	[DllImport(Library)] internal static extern int gtk_toggle_button_get_active(nint widget);
	[DllImport(Library)] internal static extern void gtk_toggle_button_set_active(nint widget, int value);
	[DllImport(Library)] internal static extern nint gtk_combo_box_text_new();
	[DllImport(Library)] internal static extern void gtk_combo_box_text_append(nint widget, [MarshalAs(UnmanagedType.LPUTF8Str)] string id, [MarshalAs(UnmanagedType.LPUTF8Str)] string label);
	[DllImport(Library)] internal static extern void gtk_combo_box_text_remove_all(nint widget);
	/// <summary>
	/// Returns nonzero only if an item with that id exists; otherwise the selection is left
	/// unchanged.
	/// </summary>
	[DllImport(Library)] internal static extern int gtk_combo_box_set_active_id(nint widget, [MarshalAs(UnmanagedType.LPUTF8Str)] string id);
	/// <summary>
	/// The returned string belongs to the combo box and must not be freed; it is null when nothing
	/// is selected, which Text turns into an empty string.
	/// </summary>
	[DllImport(Library)] internal static extern nint gtk_combo_box_get_active_id(nint widget);
	/// <summary>
	/// step is the increment applied by the arrow buttons; the widget clamps any value to min..max.
	/// </summary>
	[DllImport(Library)] internal static extern nint gtk_spin_button_new_with_range(double min, double max, double step);
	[DllImport(Library)] internal static extern int gtk_spin_button_get_value_as_int(nint widget);
	[DllImport(Library)] internal static extern void gtk_spin_button_set_value(nint widget, double value);
	[DllImport(Library)] internal static extern void gtk_widget_set_sensitive(nint widget, int sensitive);
	[DllImport(Library)] internal static extern void gtk_widget_set_visible(nint widget, int visible);
	[DllImport(Library)] internal static extern void gtk_widget_set_hexpand(nint widget, int expand);
	[DllImport(Library)] internal static extern nint gtk_widget_get_style_context(nint widget);
	[DllImport(Library)] internal static extern void gtk_style_context_add_class(nint context, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
	[DllImport(Library)] internal static extern void gtk_widget_show_all(nint widget);
	[DllImport(Library)] internal static extern void gtk_widget_destroy(nint widget);
	[DllImport(Library)] internal static extern nint gtk_dialog_new();
	[DllImport(Library)] internal static extern nint gtk_dialog_get_content_area(nint dialog);
	[DllImport(Library)] internal static extern nint gtk_dialog_add_button(nint dialog, [MarshalAs(UnmanagedType.LPUTF8Str)] string label, int response);
	[DllImport(Library)] internal static extern int gtk_dialog_run(nint dialog);
	[DllImport(Library)] internal static extern void gtk_window_set_transient_for(nint window, nint parent);
	[DllImport(Library)] internal static extern void gtk_window_set_modal(nint window, int modal);
	[DllImport(Library)] internal static extern nint gtk_entry_new();
	[DllImport(Library)] internal static extern void gtk_entry_set_visibility(nint entry, int visible);
	[DllImport(Library)] internal static extern void gtk_entry_set_placeholder_text(nint entry, [MarshalAs(UnmanagedType.LPUTF8Str)] string text);
	/// <summary>
	/// The buffer belongs to the entry and changes on the next edit, so convert it with Text right
	/// away and never pass it to g_free.
	/// </summary>
	[DllImport(Library)] internal static extern nint gtk_entry_get_text(nint entry);
	[DllImport(Library)] internal static extern void gtk_entry_set_text(nint entry, [MarshalAs(UnmanagedType.LPUTF8Str)] string text);
	/// <summary>
	/// Returns the handler id as a gulong, 64 bits on Linux; flags 0 means the handler runs before
	/// the default handler and without swapped arguments.
	/// </summary>
	[DllImport(GObject)] internal static extern ulong g_signal_connect_data(nint widget, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, nint callback, nint data, nint destroy, uint flags);
	[DllImport(GObject)] internal static extern nint g_object_get_type();
	/// <summary>
	/// count and properties describe an array of GParameter; pass 0 and zero for none.
	/// </summary>
	[DllImport(GObject)] internal static extern nint g_object_newv(nint type, uint count, nint properties);
	/// <summary>
	/// interval is in milliseconds; the callback keeps firing while it returns nonzero and is
	/// removed when it returns zero. The returned value is the source id.
	/// </summary>
	[DllImport(Glib)] internal static extern uint g_timeout_add(uint interval, Source callback, nint data);
	/// <summary>
	/// Runs the callback from the main loop whenever no higher-priority events are pending, with
	/// the same return convention as g_timeout_add.
	/// </summary>
	[DllImport(Glib)] internal static extern uint g_idle_add(Source callback, nint data);
	/// <summary>
	/// Frees strings that GLib hands over to the caller, such as the result of gdk_atom_name.
	/// </summary>
	[DllImport(Glib)] internal static extern void g_free(nint pointer);
	[DllImport(Gdk)] internal static extern nint gdk_atom_intern_static_string([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
	[DllImport(Gdk)] internal static extern nint gdk_atom_name(nint atom);
	[DllImport(Library)] internal static extern nint gtk_clipboard_get(nint atom);
	[DllImport(Library)] internal static extern nint gtk_clipboard_get_owner(nint clipboard);
	/// <summary>
	/// Both requests complete asynchronously: the callback runs later from the main loop with the
	/// state value handed back as userData.
	/// </summary>
	[DllImport(Library)] internal static extern void gtk_clipboard_request_targets(nint clipboard, Targets callback, nint state);
	[DllImport(Library)] internal static extern void gtk_clipboard_request_text(nint clipboard, TextReceived callback, nint state);
	/// <summary>
	/// targets lists the formats offered; GTK calls get with the matching entry's Info when another
	/// client asks for data, and clear when ownership is lost. Returns nonzero when ownership was
	/// taken.
	/// </summary>
	[DllImport(Library)] internal static extern int gtk_clipboard_set_with_owner(nint clipboard, [In] Target[] targets, uint count, ClipboardGet get, ClipboardClear clear, nint owner);
	/// <summary>
	/// A length of -1 means the text is NUL-terminated.
	/// </summary>
	[DllImport(Library)] internal static extern int gtk_selection_data_set_text(nint selection, [MarshalAs(UnmanagedType.LPUTF8Str)] string text, int length);
	/// <summary>
	/// Zero targets with count 0 marks every offered format as storable, so a clipboard manager can
	/// keep the data after this process exits once gtk_clipboard_store runs.
	/// </summary>
	[DllImport(Library)] internal static extern void gtk_clipboard_set_can_store(nint clipboard, nint targets, int count);
	[DllImport(Library)] internal static extern void gtk_clipboard_store(nint clipboard);
	/// <summary>
	/// Measures a native string while reading at most maximum bytes; nuint matches size_t.
	/// </summary>
	[DllImport("libc")] internal static extern nuint strnlen(nint bytes, nuint maximum);
	[DllImport(Library)] internal static extern nint gtk_settings_get_default();
	/// <summary>
	/// g_object_get and g_object_set are variadic, taking name/value pairs ended by a NULL. These
	/// bindings fix a single pair, so end must always be zero and value must be a gboolean
	/// property.
	/// </summary>
	[DllImport(GObject, EntryPoint = "g_object_get")] internal static extern void GetBoolean(nint propertyOwner, string property, out int value, nint end);
	[DllImport(GObject, EntryPoint = "g_object_set")] internal static extern void SetBoolean(nint propertyOwner, string property, int value, nint end);
	[DllImport(Library)] internal static extern nint gtk_css_provider_new();
	/// <summary>
	/// A length of -1 means the CSS is NUL-terminated; on failure it returns zero and sets error,
	/// which must be released with g_error_free.
	/// </summary>
	[DllImport(Library)] internal static extern int gtk_css_provider_load_from_data(nint provider, [MarshalAs(UnmanagedType.LPUTF8Str)] string css, nint length, out nint error);
	[DllImport(Glib)] internal static extern void g_error_free(nint error);
	/// <summary>
	/// Drops one reference; after a provider has been added for the screen, the screen holds its
	/// own reference, so the caller's can be released.
	/// </summary>
	[DllImport(GObject)] internal static extern void g_object_unref(nint obj);
	[DllImport(Gdk)] internal static extern nint gdk_screen_get_default();
	/// <summary>
	/// priority is a GTK_STYLE_PROVIDER_PRIORITY value; a provider with higher priority wins over
	/// lower ones for the same property.
	/// </summary>
	[DllImport(Library)] internal static extern void gtk_style_context_add_provider_for_screen(nint screen, nint provider, uint priority);
	/// <summary>
	/// Returns nonzero only when the theme defines the named color, and fills color as a GdkRGBA.
	/// </summary>
	[DllImport(Library)] internal static extern int gtk_style_context_lookup_color(nint context, string name, out Color color);
	[DllImport(Library)] internal static extern void gtk_style_context_remove_class(nint context, string cssClass);
	[DllImport(Library)] internal static extern nint gtk_stack_new();
	[DllImport(Library)] internal static extern void gtk_stack_add_named(nint stack, nint child, string name);
	[DllImport(Library)] internal static extern void gtk_stack_set_visible_child_name(nint stack, string name);
	/// <summary>
	/// Passing zero for both adjustments lets the scrolled window create its own.
	/// </summary>
	[DllImport(Library)] internal static extern nint gtk_scrolled_window_new(nint horizontal, nint vertical);
	/// <summary>
	/// horizontal and vertical are GtkPolicyType values controlling when each scrollbar appears.
	/// </summary>
	[DllImport(Library)] internal static extern void gtk_scrolled_window_set_policy(nint widget, int horizontal, int vertical);
	[DllImport(Library)] internal static extern nint gtk_separator_new(int orientation);
	[DllImport(Library)] internal static extern void gtk_widget_set_size_request(nint widget, int width, int height);
	[DllImport(Library)] internal static extern int gtk_widget_get_allocated_width(nint widget);
	[DllImport(Library)] internal static extern int gtk_widget_get_allocated_height(nint widget);
	/// <summary>
	/// alignment is a GtkAlign value and is applied within the space the parent allocates.
	/// </summary>
	[DllImport(Library)] internal static extern void gtk_widget_set_halign(nint widget, int alignment);
	[DllImport(Library)] internal static extern void gtk_widget_set_valign(nint widget, int alignment);
	[DllImport(Library)] internal static extern void gtk_widget_set_can_focus(nint widget, int canFocus);
	/// <summary>
	/// mode is a PangoEllipsizeMode; 0 turns ellipsizing off.
	/// </summary>
	[DllImport(Library)] internal static extern void gtk_label_set_ellipsize(nint widget, int mode);
	[DllImport(Library)] internal static extern void gtk_label_set_single_line_mode(nint widget, int singleLine);
	[DllImport(Library)] internal static extern void gtk_label_set_justify(nint widget, int justify);
	[DllImport(Library)] internal static extern nint gtk_button_new();
	/// <summary>
	/// With zero the button starts a new group; otherwise it joins member's group, so only one
	/// button in the group can be active.
	/// </summary>
	[DllImport(Library)] internal static extern nint gtk_radio_button_new_from_widget(nint member);
	/// <summary>
	/// Passing 0 draws the radio or check button as a plain toggle button without its indicator.
	/// </summary>
	[DllImport(Library)] internal static extern void gtk_toggle_button_set_mode(nint widget, int drawIndicator);
	/// <summary>
	/// The accessible object belongs to the widget and needs no unref.
	/// </summary>
	[DllImport(Library)] internal static extern nint gtk_widget_get_accessible(nint widget);
	[DllImport(Atk)] internal static extern void atk_object_set_name(nint widget, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
	/// <summary>
	/// size is a GtkIconSize; gtk_image_set_pixel_size overrides it with an exact pixel size.
	/// </summary>
	[DllImport(Library)] internal static extern nint gtk_image_new_from_icon_name(string name, int size);
	[DllImport(Library)] internal static extern void gtk_image_set_pixel_size(nint image, int size);
	[DllImport(Library)] internal static extern nint gtk_link_button_new_with_label(string url, [MarshalAs(UnmanagedType.LPUTF8Str)] string text);
	/// <summary>
	/// Calls callback once for each child with data as its second argument.
	/// </summary>
	[DllImport(Library)] internal static extern void gtk_container_foreach(nint container, Signal callback, nint data);
	[DllImport(Library)] internal static extern nint gtk_overlay_new();
	[DllImport(Library)] internal static extern void gtk_overlay_add_overlay(nint overlay, nint child);
	[DllImport(Library)] internal static extern nint gtk_fixed_new();
	/// <summary>
	/// x and y are pixel offsets from the fixed container's top-left corner; gtk_fixed_move
	/// repositions a child already placed.
	/// </summary>
	[DllImport(Library)] internal static extern void gtk_fixed_put(nint fixedBox, nint child, int x, int y);
	[DllImport(Library)] internal static extern void gtk_fixed_move(nint fixedBox, nint child, int x, int y);
	[DllImport(Library)] internal static extern nint gtk_drawing_area_new();
	[DllImport(Library)] internal static extern nint gtk_size_group_new(int mode);
	[DllImport(Library)] internal static extern void gtk_size_group_add_widget(nint group, nint widget);
	/// <summary>
	/// cr is the cairo context a draw handler receives; this paints the theme background for the
	/// given rectangle.
	/// </summary>
	[DllImport(Library)] internal static extern void gtk_render_background(nint context, nint cr, double x, double y, double width, double height);
	/// <summary>
	/// The gesture's drag-begin signal passes the start point and drag-update and drag-end pass the
	/// offset from it, all matching the Drag delegate.
	/// </summary>
	[DllImport(Library)] internal static extern nint gtk_gesture_drag_new(nint widget);
	/// <summary>
	/// Color components and alpha range from 0 to 1.
	/// </summary>
	[DllImport(Cairo)] internal static extern void cairo_set_source_rgba(nint cr, double red, double green, double blue, double alpha);
	[DllImport(Cairo)] internal static extern void cairo_set_line_width(nint cr, double width);
	[DllImport(Cairo)] internal static extern void cairo_move_to(nint cr, double x, double y);
	[DllImport(Cairo)] internal static extern void cairo_line_to(nint cr, double x, double y);
	/// <summary>
	/// Draws the current path with the current source and line width, then clears the path.
	/// </summary>
	[DllImport(Cairo)] internal static extern void cairo_stroke(nint cr);

	/// <summary>
	/// Each delegate mirrors a GTK C callback signature; int returns are gboolean results read by
	/// the signal emitter.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void ClipboardClear(nint clipboard, nint owner);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void ClipboardGet(nint clipboard, nint selection, uint info, nint owner);
	/// <summary>
	/// For delete-event, returning nonzero stops the window from being destroyed.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int DeleteSignal(nint widget, nint e, nint data);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Drag(nint gesture, double x, double y, nint data);
	/// <summary>
	/// Returning nonzero stops other draw handlers from running after this one.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int Draw(nint widget, nint cr, nint data);
	/// <summary>
	/// Returning nonzero from activate-link stops the link button from opening the URI itself.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int LinkActivation(nint widget, nint data);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Notify(nint widget, nint property, nint data);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void OwnerChanged(nint clipboard, nint e, nint data);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Signal(nint widget, nint data);
	/// <summary>
	/// Returning nonzero keeps the source scheduled, and returning zero removes it.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int Source(nint data);
	/// <summary>
	/// atoms points to an array of count GdkAtom values, which gdk_atom_name can turn into strings.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Targets(nint clipboard, nint atoms, int count, nint userData);
	/// <summary>
	/// text is null when the clipboard holds no text.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void TextReceived(nint clipboard, nint text, nint userData);
	/// <summary>
	/// Field order and double types match GdkRGBA so it can be written to directly by
	/// gtk_style_context_lookup_color.
	/// </summary>
	internal struct Color { internal double Red, Green, Blue, Alpha; }
	/// <summary>
	/// Mirrors GtkTargetEntry: the format name, GtkTargetFlags, and an app-chosen Info number
	/// passed back to the ClipboardGet callback.
	/// </summary>
	internal struct Target { [MarshalAs(UnmanagedType.LPUTF8Str)] public string Name; public uint Flags, Info; }

	// Convenience functions for common tasks:

	static readonly Signal DestroyChild = (child, _) => gtk_widget_destroy(child);
	/// <summary>
	/// Copies the UTF-8 bytes into a managed string and turns a null pointer into an empty string;
	/// the native buffer is never freed here.
	/// </summary>
	internal static string Text(nint text) => Marshal.PtrToStringUTF8(text) ?? "";
	internal static void Set(nint widget, string text) => gtk_label_set_text(widget, text);
	internal static void Sensitive(nint widget, bool enable) => gtk_widget_set_sensitive(widget, enable ? 1 : 0);
	internal static void Visible(nint widget, bool visible) => gtk_widget_set_visible(widget, visible ? 1 : 0);
	internal static void Style(nint widget, string style) => gtk_style_context_add_class(gtk_widget_get_style_context(widget), style);
	/// <summary>
	/// Fill is always on and padding is zero, so expand alone decides whether the child takes extra
	/// space along the box's axis.
	/// </summary>
	internal static void Pack(nint box, nint widget, bool expand = false) => gtk_box_pack_start(box, widget, expand ? 1 : 0, 1, 0); // 1 = fill

	/// <summary>
	/// Builds a left-aligned, wrapping label capped at 65 characters wide, so long text wraps onto
	/// more lines instead of widening the window.
	/// </summary>
	internal static nint Label(string text)
	{
		var label = gtk_label_new(text);
		gtk_label_set_xalign(label, 0f);
		gtk_label_set_line_wrap(label, 1);
		gtk_label_set_max_width_chars(label, 65);
		return label;
	}

	/// <summary>
	/// Passes no user data, no destroy notifier and flags 0, and discards the handler id, so the
	/// handler can't later be disconnected. Only the function pointer reaches GTK, so the caller
	/// must keep the delegate referenced while the widget lives.
	/// </summary>
	internal static void Connect(nint widget, string signal, Delegate callback)
	{
		g_signal_connect_data(widget, signal, Marshal.GetFunctionPointerForDelegate(callback), nint.Zero, nint.Zero, 0);
	}

	/// <summary>
	/// Destroys every child of the container through the static DestroyChild delegate, which stays
	/// referenced so its function pointer remains valid.
	/// </summary>
	internal static void Clear(nint container) => gtk_container_foreach(container, DestroyChild, 0);
	internal static void ClearStyle(nint widget, string cssClass) => gtk_style_context_remove_class(gtk_widget_get_style_context(widget), cssClass);
	/// <summary>
	/// Sets the name that assistive technologies such as screen readers announce for the widget.
	/// </summary>
	internal static void AccessibleName(nint widget, string name) => atk_object_set_name(gtk_widget_get_accessible(widget), name);
}
