/*
 * Mirrors the GTK CLIPBOARD selection as text in both directions. A GTK owner-change handler bumps
 * a shared generation counter whenever someone else takes the clipboard. Tick is driven from
 * outside and calls Pump on the current instance. Pump first records a baseline generation. After
 * that it asynchronously asks for the offered targets and, only for plain text with no file list,
 * for the text itself, which TakeChange hands out once. Apply queues outgoing text, and a later
 * Pump claims ownership and serves that text through SupplyText; SetEnabled and Dispose discard
 * in-flight state.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace CrossInput.Platform;

[SupportedOSPlatform("linux")]
sealed class LinuxClipboard : IDisposable {
  static readonly UTF8Encoding Utf8 = new(false, true);
  /// <summary>
  /// Most recently constructed instance; Tick reads it, and Dispose clears it only while it is
  /// still this one.
  /// </summary>
  static LinuxClipboard? current;
  static nint clipboard, owner;
  /// <summary>
  /// Counts owner changes not made by owner; each difference from seen starts a new read.
  /// </summary>
  static long generation;
  /// <summary>
  /// Text served to other applications while owner holds the selection; GTK clears it when
  /// ownership is lost.
  /// </summary>
  static string? ownedText;

  readonly Func<bool> allowed;
  bool enabled, closed;
  bool baseline;
  /// <summary>
  /// Bumped on enable changes and read timeouts so that late callbacks carrying an older epoch are
  /// ignored.
  /// </summary>
  int epoch;
  long seen, startedAt;
  /// <summary>
  /// Generation of the read in flight, or null when none.
  /// </summary>
  long? requested;
  Change? change;
  /// <summary>
  /// pending is text waiting to be written; completed is the last write that took ownership,
  /// reported once to the matching Apply.
  /// </summary>
  PendingWrite? pending, completed;
  readonly object sync = new();

  internal LinuxClipboard(Func<bool> allowed) {
    this.allowed = allowed;
    Volatile.Write(ref current, this);
  }

  static readonly Gtk.ClipboardGet SupplyText = (_, selection, _, _) => {
    if (ownedText is { } text) Gtk.gtk_selection_data_set_text(selection, text, -1);
  };
  static readonly Gtk.ClipboardClear ClearText = (_, _) => ownedText = null;
  /// <summary>
  /// Changes back to our own owner object are ignored, so our own writes don't come back as
  /// incoming changes.
  /// </summary>
  static readonly Gtk.OwnerChanged OwnerChanged = (_, _, _) => {
    if (Gtk.gtk_clipboard_get_owner(clipboard) != owner) generation++;
  };

  /// <summary>
  /// Must run before Tick does anything, since Tick returns early while clipboard is zero.
  /// </summary>
  internal static void Initialize() {
    clipboard = Gtk.gtk_clipboard_get(Gtk.gdk_atom_intern_static_string("CLIPBOARD"));
    owner = Gtk.g_object_newv(Gtk.g_object_get_type(), 0, 0);
    Gtk.Connect(clipboard, "owner-change", OwnerChanged);
  }

  internal void SetEnabled(bool value) {
    lock (sync) {
      if (enabled == value) return;
      enabled = value;
      epoch++;
      // Clearing baseline makes the next Pump re-record the current generation rather than report
      // it as a change.
      baseline = false;
      requested = null;
      change = null;
      pending = completed = null;
    }
  }

  internal record Change(string Text);
  record PendingWrite(string Text, long Generation);
  record Request(LinuxClipboard Instance, int Epoch, long Generation) {
    /// <summary>
    /// A callback counts only if the instance is active, no reset bumped the epoch, this read is
    /// still the requested one and no newer owner change occurred.
    /// </summary>
    internal bool Valid => Instance.Active && Instance.epoch == Epoch && Instance.requested == Generation && LinuxClipboard.generation == Generation;

    internal void Complete(string? text) {
      if (!Valid) return;
      // The generation is marked seen even when text is null, so a rejected read isn't retried
      // until the owner changes again.
      Instance.seen = Generation;
      Instance.requested = null;
      Instance.change = new(text);
    }
  }
  /// <summary>
  /// Receives the GCHandle from Pump and either hands it on to OnText or frees it here; zero or
  /// more than 256 targets end the read.
  /// </summary>
  static readonly Gtk.Targets OnTargets = (_, atoms, count, state) => {
    GCHandle handle = GCHandle.FromIntPtr(state);
    Request request = (Request)handle.Target!;
    lock (request.Instance.sync) {
      if (!request.Valid || count is <= 0 or > 256) {
        request.Complete(null);
        handle.Free();
        return;
      }
      bool text = false, files = false;
      for (int index = 0; index < count; index++) {
        nint name = Gtk.gdk_atom_name(Marshal.ReadIntPtr(atoms, index * nint.Size));
        string? target = Gtk.Text(name);
        Gtk.g_free(name);
        // Any file-list target keeps the content from being reported as text, even alongside text
        // targets.
        files |= target is "text/uri-list" or "x-special/gnome-copied-files";
        text |= target is "UTF8_STRING" or "STRING" or "TEXT" or "text/plain" or "text/plain;charset=utf-8";
      }
      if (text && !files) Gtk.gtk_clipboard_request_text(clipboard, OnText, state);
      else { request.Complete(null); handle.Free(); }
    }
  };

  static readonly Gtk.Target[] SupportedTargets = [
    new(){ Name = "UTF8_STRING" },
    new(){ Name = "TEXT" },
    new(){ Name = "STRING" },
    new(){ Name = "text/plain;charset=utf-8" },
  ];
  /// <summary>
  /// The handle is freed first so every exit releases it. A null pointer gets a length over the 1
  /// MiB cap, so it completes as null. A 2 MB string also completes as null, because strnlen
  /// returns 1048577, which exceeds 1048576. Invalid UTF-8 makes the strict encoder throw, which
  /// likewise yields null.
  /// </summary>
  static readonly Gtk.TextReceived OnText = (_, text, state) => {
    GCHandle handle = GCHandle.FromIntPtr(state);
    Request request = (Request)handle.Target!;
    handle.Free();
    lock (request.Instance.sync) {
      if (!request.Valid) return;
      nuint length = text == 0 ? 1024 * 1024 + 1 : Gtk.strnlen(text, 1024 * 1024 + 1);
      if (length > 1024 * 1024) { request.Complete(null); return; }
      byte[] bytes = new byte[(int)length];
      try {
        if (bytes.Length != 0) Marshal.Copy(text, bytes, 0, bytes.Length);
        request.Complete(Utf8.GetString(bytes));
      } catch (DecoderFallbackException) { request.Complete(null); } finally {
        // Clears the copied bytes after decoding.
        CryptographicOperations.ZeroMemory(bytes);
      }
    }
  };

  internal Change? TakeChange() {
    lock (sync) { Change? value = change; change = null; return value; }
  }

  /// <summary>
  /// Queues the first text offered and returns false. A later call with the same text returns true
  /// once Pump has taken ownership for it. Calls are refused before the baseline, during a read, or
  /// while a change awaits TakeChange.
  /// </summary>
  internal bool Apply(string text) {
    lock (sync) {
    if (!Active || !baseline || change is not null || requested.HasValue) return false;
    if (completed?.Text == text) { completed = null; return true; }
    pending ??= new(text, seen);
    return false;
    }
  }

  bool Active => enabled && !closed && allowed();

  internal static void Tick() {
    LinuxClipboard? instance = Volatile.Read(ref current);
    if (instance is null || clipboard == 0) return;
    instance.Pump();
  }

  void Pump() {
    lock (sync) {
      if (!Active) return;
      if (!baseline) { seen = generation; baseline = true; return; }
      // A read unanswered for 1.5 s is abandoned: the epoch bump invalidates its callbacks and its
      // generation is marked seen.
      if (requested is { } && Environment.TickCount64 - startedAt > 1500) { epoch++; seen = requested.Value; requested = null; }
      // A newer generation replaces an in-flight read, and Valid drops the older one.
      if (generation != seen && requested != generation) {
        requested = generation;
        startedAt = Environment.TickCount64;
        pending = completed = null;
        GCHandle handle = GCHandle.Alloc(new Request(this, epoch, generation));
        Gtk.gtk_clipboard_request_targets(clipboard, OnTargets, GCHandle.ToIntPtr(handle));
      } else if (!requested.HasValue && pending is { } value) {
        pending = null;
        // A write queued before a newer owner change is dropped so it can't overwrite that
        // content.
        if (value.Generation != generation || !Active) return;
        if (Gtk.gtk_clipboard_set_with_owner(clipboard, SupportedTargets, (uint)SupportedTargets.Length, SupplyText, ClearText, owner) == 0) return;
        ownedText = value.Text;
        Gtk.gtk_clipboard_set_can_store(clipboard, 0, 0);
        // completed is set only when GTK confirms our owner holds the selection.
        if (Gtk.gtk_clipboard_get_owner(clipboard) == owner) completed = value;
      }
    }
  }

  internal static void PersistLocalSelection() {
    // Only content we still own is handed to gtk_clipboard_store.
    if (clipboard != 0 && Gtk.gtk_clipboard_get_owner(clipboard) == owner) {
      Gtk.gtk_clipboard_store(clipboard);
    }
  }

  /// <summary>
  /// Closed instances stop being Active; current is cleared only if no newer instance replaced it.
  /// </summary>
  public void Dispose() { lock (sync) { closed = true; change = null; pending = completed = null; } Interlocked.CompareExchange(ref current, null, this); }
}
