/*
 * Keeps the fixed list of keyboard actions in Definitions and works out each action's effective
 * shortcut by laying per-user overrides from UserPreferencesService.Current.KeyBindings over that
 * action's default gestures. Gestures travel as '+'-joined strings. TryParseChord turns them into
 * a Key and ModifierKeys pair, and NormalizeChord writes them back with modifiers in a fixed
 * order. Comparisons go through that round trip, so casing, spacing and aliases do not matter.
 * SetCustomBinding, ClearCustomBinding and ResetAllToDefaults save preferences and then raise
 * BindingsChanged. At key-down time, GestureFromKeyEvent builds the same canonical string from a
 * WPF event, and TryExecuteFromKeyDown runs the first handler whose action in the given context
 * has that gesture bound.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using InRef.Models;

namespace InRef.Services;

/// <summary>
/// Central registry + effective bindings for InRef.
///
/// IMPORTANT:
/// - This service does NOT fetch user preferences directly.
/// - UserPreferencesService remains the single owner of persisted preferences.
/// - KeyBindingService reads/writes ONLY the in-memory shared preferences state via UserPreferencesService.Current
///   and triggers UserPreferencesService.Save() only when the user explicitly changes bindings.
/// </summary>
public static class KeyBindingService
{
    // Explicit "unbind" marker so defaults can't come back and a user can truly clear a binding.
    public const string UnboundOverride = "<unbound>";

    /// <summary>
    /// Raised after a saved binding change. NotifyBindingsChanged calls each subscriber separately,
    /// so a subscriber that throws does not stop the rest.
    /// </summary>
    public static event Action? BindingsChanged;

    /// <summary>
    /// Call once after the UI is ready (no preferences load timing assumptions).
    /// </summary>
    public static void Initialize()
    {
        // Creates the override dictionary when preferences carry none, because the other methods
        // here index into it without a null check.
        var prefs = UserPreferencesService.Current;
        if (prefs.KeyBindings == null)
            prefs.KeyBindings = new Dictionary<string, KeyBindingPair>();

        // Drops stored overrides whose key matches no action id, ignoring case. ToList snapshots
        // the keys first, because removing entries while enumerating the dictionary would throw.
        var known = new HashSet<string>(Definitions.Select(d => d.Id), StringComparer.OrdinalIgnoreCase);
        foreach (var k in UserPreferencesService.Current.KeyBindings.Keys.Where(k => !known.Contains(k)).ToList())
            UserPreferencesService.Current.KeyBindings.Remove(k);

    }

    /// <summary>
    /// Linear search of Definitions with a case-insensitive id match. It returns null for unknown
    /// ids, and the methods below treat that as a no-op or a failure.
    /// </summary>
    public static ActionDef? GetDefinition(string actionId)
        => Definitions.FirstOrDefault(d => string.Equals(d.Id, actionId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns both slots already normalized, with an empty string meaning no binding; an unknown
    /// action id gives an empty pair. For example, with no override board.redo yields Primary
    /// "Ctrl+Y" and Secondary "Ctrl+Shift+Z". After ClearCustomBinding on its secondary slot,
    /// Secondary becomes "".
    /// </summary>
    public static KeyBindingPair GetEffectiveBinding(string actionId)
    {
        var def = GetDefinition(actionId);
        if (def == null)
            return new KeyBindingPair();

        // A missing entry or a null pair falls back to an empty pair, so both slots resolve to
        // their defaults below.
        if (!UserPreferencesService.Current.KeyBindings.TryGetValue(def.Id, out var b) || b == null)
            b = new KeyBindingPair();

        // Each slot resolves on its own, so an override on Primary leaves Secondary on its
        // default.
        var primary = ResolveOverride(b.Primary, def.DefaultPrimary);
        var secondary = ResolveOverride(b.Secondary, def.DefaultSecondary);

        // Normalize for menu display
        return new KeyBindingPair
        {
            Primary = NormalizeGestureString(primary) ?? "",
            Secondary = NormalizeGestureString(secondary) ?? "",
        };
    }

    /// <summary>
    /// Validates the gesture, checks for conflicts within the action's context, stores the
    /// normalized gesture and saves. The returned message is user-facing text. Passing the unbound
    /// marker clears the slot instead of storing the marker as a gesture.
    /// </summary>
    public static (bool ok, string message) SetCustomBinding(string actionId, bool isPrimary, string? gesture)
    {
        var def = GetDefinition(actionId);
        if (def == null)
            return (false, "Unknown action.");

        // Explicit clear (lets user remove a default binding)
        if (string.Equals(gesture?.Trim(), UnboundOverride, StringComparison.OrdinalIgnoreCase))
        {
            // The marker test has to run before normalization. "<unbound>" is not a parsable
            // gesture and would otherwise be rejected as invalid.
            ClearCustomBinding(actionId, isPrimary);
            return (true, "Cleared.");
        }

        // Null, blank or unparsable input comes back null here. For example, " shift + ctrl + d5 "
        // becomes "Ctrl+Shift+5".
        var normalized = NormalizeGestureString(gesture);
        if (string.IsNullOrWhiteSpace(normalized))
            return (false, "Invalid shortcut.");

        // Only actions that share this action's context count as conflicts, and their defaults
        // count too, so giving "Ctrl+S" to another main action fails while file.save still uses
        // it. This action is excluded as a whole, so its Primary and Secondary may be set to the
        // same gesture.
        var conflict = FindActionUsingGesture(def.Context, normalized, excludeActionId: def.Id);
        if (conflict != null)
            return (false, $"Shortcut already used by: {conflict.DisplayName}");

        // The entry is keyed by def.Id rather than the caller's actionId, so stored keys use the
        // casing from Definitions.
        if (!UserPreferencesService.Current.KeyBindings.TryGetValue(def.Id, out var b) || b == null)
        {
            b = new KeyBindingPair();
            UserPreferencesService.Current.KeyBindings[def.Id] = b;
        }

        if (isPrimary) b.Primary = normalized;
        else b.Secondary = normalized;

        // Saves only here, on an explicit change, and then notifies so menus can redraw their
        // shortcut text.
        UserPreferencesService.Save();
        NotifyBindingsChanged();
        return (true, "Saved.");
    }

    /// <summary>
    /// Writes the unbound marker instead of removing the entry, because a removed or blank slot
    /// would fall back to the default in ResolveOverride. Unknown action ids are ignored without
    /// any message.
    /// </summary>
    public static void ClearCustomBinding(string actionId, bool isPrimary)
    {
        var def = GetDefinition(actionId);
        if (def == null) return;

        // Creates the entry on demand, as SetCustomBinding does, so an action that has no override
        // yet can still be cleared.
        if (!UserPreferencesService.Current.KeyBindings.TryGetValue(def.Id, out var b) || b == null)
        {
            b = new KeyBindingPair();
            UserPreferencesService.Current.KeyBindings[def.Id] = b;
        }

        // Explicit "unbound" (so defaults don't reappear)
        if (isPrimary) b.Primary = UnboundOverride;
        else b.Secondary = UnboundOverride;


        UserPreferencesService.Save();
        NotifyBindingsChanged();
    }

    /// <summary>
    /// Three cases. The marker, in any casing and with any padding, gives an empty string. A
    /// non-blank value wins as given. Anything else returns the default, which may itself be empty.
    /// Values returned here are not yet normalized.
    /// </summary>
    private static string? ResolveOverride(string? value, string? fallback)
    {
        // Explicit "unbound" marker => no binding.
        if (string.Equals(value?.Trim(), UnboundOverride, StringComparison.OrdinalIgnoreCase))
            return string.Empty;

        // If user set a real value, use it.
        if (!string.IsNullOrWhiteSpace(value))
            return value;

        // Otherwise fall back to the action's default gesture.
        return fallback;
    }

    /// <summary>
    /// Clearing the dictionary also drops the unbound markers, so every action returns to its
    /// defaults.
    /// </summary>
    public static void ResetAllToDefaults()
    {
        UserPreferencesService.Current.KeyBindings.Clear();
        UserPreferencesService.Save();
        NotifyBindingsChanged();
    }

    private static void NotifyBindingsChanged()
    {
        // Copies the delegate to a local so an unsubscribe cannot turn it null between the check
        // and the loop.
        var handlers = BindingsChanged;
        if (handlers == null)
            return;

        // Invoking each delegate separately, instead of calling the multicast delegate once, is
        // what lets the catch below skip a single failing subscriber.
        foreach (Action handler in handlers.GetInvocationList())
        {
            try
            {
                handler();
            }
            catch
            {
                // Ignore a badly-behaved subscriber so other menus still refresh.
            }
        }
    }

    /// <summary>
    /// Builds a menu label by parsing the gesture and then using symbols for Oem keys. For example,
    /// "Ctrl+OemMinus" shows as "Ctrl+-" and "D5" shows as "5". Blank or unparsable input gives an
    /// empty string.
    /// </summary>
    public static string GetDisplayString(string gesture)
    {
        if (!TryParseChord(gesture, out var chord))
            return "";

        var key = chord.Key;
        var mods = chord.Modifiers;

        var keyStr = KeyToNiceString(key);
        var modStr = ModsToNiceString(mods);

        if (!string.IsNullOrWhiteSpace(modStr))
            return modStr + "+" + keyStr;

        return keyStr;
    }


    /// <summary>
    /// Runs at most one handler and returns true when it does. It picks the first entry, in the
    /// dictionary's enumeration order, whose action is in the given context and whose primary or
    /// secondary binding matches the pressed gesture. Handler keys that are not defined actions are
    /// skipped.
    /// </summary>
    public static bool TryExecuteFromKeyDown(
    KeyEventArgs e,
    string context,
    IReadOnlyDictionary<string, Action> handlers)
    {
        // Null for a press of a lone modifier key, so holding Ctrl by itself matches nothing.
        var gesture = GestureFromKeyEvent(e);
        if (string.IsNullOrWhiteSpace(gesture))
            return false;

        foreach (var kv in handlers)
        {
            var actionId = kv.Key;
            var def = GetDefinition(actionId);
            if (def == null)
                continue;

            // Filtering by context lets one key serve different actions. For example, "G" is Move
            // Mode in board and Gradient Mode in eyedropper.
            if (!string.Equals(def.Context, context, StringComparison.OrdinalIgnoreCase))
                continue;

            // The effective binding is worked out again for each handler on every key press, so
            // changed bindings apply at once with no cache to refresh.
            var pair = GetEffectiveBinding(def.Id);
            if (GestureEquals(gesture, pair.Primary) || GestureEquals(gesture, pair.Secondary))
            {
                kv.Value();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Produces the canonical string for the pressed key, or null for a modifier-only press. For
    /// example, holding Alt and pressing G gives "Alt+G".
    /// </summary>
    public static string? GestureFromKeyEvent(KeyEventArgs e)
    {
        // Standard WPF mapping:
        // - Normal keys: Key is the translated key
        // - IME keys: translated key comes from ImeProcessedKey
        // - System keys (Alt+G, Alt+F4, etc.): the ORIGINAL key is in SystemKey
        //
        // Many apps incorrectly only look at Key, which breaks Alt-based shortcuts.

        Key key = e.Key switch
        {
            Key.ImeProcessed => e.ImeProcessedKey,
            Key.System => e.SystemKey,
            _ => e.Key
        };

        // A lone Alt press arrives as Key.System with LeftAlt or RightAlt in SystemKey. The switch
        // above unwraps it, which is what lets this check reject it.
        if (IsModifierKey(key))
            return null;

        // Modifier state is read from the static Keyboard class at call time, not from the event
        // arguments.
        var mods = Keyboard.Modifiers;

        return NormalizeChord(key, mods);
    }

    /// <summary>
    /// True only when the focused element is itself a text-entry control and sits under root. Focus
    /// outside root, or a null root, gives false. Only the focused element's own type is checked,
    /// not the types of its ancestors.
    /// </summary>
    public static bool IsTextInputFocused(DependencyObject? root)
    {
        DependencyObject? d = Keyboard.FocusedElement as DependencyObject;
        if (d == null)
            return false;

        // Only consider text-entry if focus is inside our main window (prevents global shortcut blocking).
        if (!IsDescendantOf(d, root))
            return false;

        // Common text editing controls
        if (d is TextBoxBase) return true;
        if (d is PasswordBox) return true;
        // An editable ComboBox counts as text entry; a non-editable one does not.
        if (d is ComboBox cb && cb.IsEditable) return true;
        if (d is RichTextBox) return true;

        return false;
    }

    /// <summary>
    /// Walks upward from child and compares each node by reference against root. A null root gives
    /// false.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject child, DependencyObject? root)
    {
        if (root == null)
            return false;

        DependencyObject? current = child;
        while (current != null)
        {
            if (ReferenceEquals(current, root))
                return true;

            DependencyObject? parent = null;
            try
            {
                // VisualTreeHelper.GetParent throws for elements that are not Visual or Visual3D,
                // so it is only called for those. Any exception is swallowed so the walk can fall
                // back to the logical tree.
                if (current is Visual || current is System.Windows.Media.Media3D.Visual3D)
                    parent = VisualTreeHelper.GetParent(current);
            }
            catch { }

            // Content elements such as text inlines have no visual parent, so the logical parent
            // is tried next.
            if (parent == null)
                parent = LogicalTreeHelper.GetParent(current);

            // Last resort when both lookups return null: FrameworkElement.Parent, then its
            // TemplatedParent, or FrameworkContentElement.Parent. When every lookup is null, the
            // loop ends and the method returns false.
            if (parent == null && current is FrameworkElement fe)
                parent = fe.Parent ?? fe.TemplatedParent;
            else if (parent == null && current is FrameworkContentElement fce)
                parent = fce.Parent;

            current = parent;
        }

        return false;
    }

    /// <summary>
    /// Returns the first action, in Definitions order, that is in the context, is not excluded, and
    /// has an effective primary or secondary equal to the gesture. Returns null when nothing
    /// matches or the gesture does not parse.
    /// </summary>
    public static ActionDef? FindActionUsingGesture(string context, string gesture, string? excludeActionId = null)
    {
        var want = NormalizeGestureString(gesture);
        if (string.IsNullOrWhiteSpace(want))
            return null;

        foreach (var def in Definitions)
        {
            if (!string.Equals(def.Context, context, StringComparison.OrdinalIgnoreCase))
                continue;

            if (!string.IsNullOrWhiteSpace(excludeActionId) &&
                string.Equals(def.Id, excludeActionId, StringComparison.OrdinalIgnoreCase))
                continue;

            // Compares against effective bindings, so defaults count and cleared slots, which are
            // empty, never match.
            var pair = GetEffectiveBinding(def.Id);

            if (GestureEquals(want, pair.Primary) || GestureEquals(want, pair.Secondary))
                return def;
        }

        return null;
    }

    /// <summary>
    /// Normalizes a gesture string into the app's canonical hotkey format.
    ///
    /// Canonical storage format: Ctrl+Alt+Shift+Win+Key (order fixed).
    /// Returns null if the input is invalid.
    /// </summary>
    public static string? NormalizeGestureString(string? gesture)
    {
        if (!TryParseChord(gesture, out var chord))
            return null;

        return NormalizeChord(chord.Key, chord.Modifiers);
    }

    /// <summary>
    /// Modifiers come out in Ctrl, Alt, Shift, Win order whatever the input order, so different
    /// spellings of one chord give the same string.
    /// </summary>
    private static string? NormalizeChord(Key key, ModifierKeys mods)
    {
        var parts = new List<string>();

        if (mods.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (mods.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (mods.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (mods.HasFlag(ModifierKeys.Windows)) parts.Add("Win");

        // A chord with no modifiers is just the key name, for example "F11".
        parts.Add(KeyToStorageString(key));
        return string.Join("+", parts);
    }

    /// <summary>
    /// Parsed form of a gesture, handed from TryParseChord to NormalizeChord and GetDisplayString.
    /// </summary>
    private readonly record struct KeyChord(Key Key, ModifierKeys Modifiers);

    /// <summary>
    /// Needs at least one non-modifier token. When several appear, the last one wins, so "Ctrl+A+B"
    /// parses as Ctrl+B. Repeated modifiers merge through the flag OR.
    /// </summary>
    private static bool TryParseChord(string? gesture, out KeyChord chord)
    {
        chord = default;

        var s = (gesture ?? "").Trim();
        if (string.IsNullOrWhiteSpace(s))
            return false;

        // Parts are separated by '+' ('Ctrl+G').
        var parts = s.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Empty entries are dropped, so "Ctrl++G" parses as Ctrl+G, and "Ctrl+" leaves no key part
        // and fails below. The plus key cannot be written with its own symbol; "=" maps to OemPlus
        // instead.
        if (parts.Length == 0)
            return false;

        var mods = ModifierKeys.None;
        string? keyPart = null;

        foreach (var p in parts)
        {
            if (TryParseModifier(p, out var m))
            {
                mods |= m;
            }
            else
            {
                // Each token that is not a modifier name overwrites keyPart, so only the last one
                // survives.
                keyPart = p;
            }
        }

        if (string.IsNullOrWhiteSpace(keyPart))
            return false;

        if (!TryParseKeyToken(keyPart, out var key))
            return false;

        // Also catches a literal "None" token, which Enum.TryParse accepts.
        if (key == Key.None)
        {
            // String contained an unknown key/token
            return false;
        }

        // Block modifier-only bindings (e.g. "Ctrl")
        if (IsModifierKey(key))
            return false;

        chord = new KeyChord(key, mods);

        return true;
    }

    /// <summary>
    /// Accepts Ctrl or Control, Alt, Shift, and Win or Windows, ignoring case. The caller treats
    /// any other token as the key part.
    /// </summary>
    private static bool TryParseModifier(string token, out ModifierKeys mod)
    {
        mod = ModifierKeys.None;

        var t = (token ?? "").Trim();
        if (t.Length == 0)
            return false;

        if (t.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) || t.Equals("Control", StringComparison.OrdinalIgnoreCase))
        {
            mod = ModifierKeys.Control;
            return true;
        }
        if (t.Equals("Alt", StringComparison.OrdinalIgnoreCase))
        {
            mod = ModifierKeys.Alt;
            return true;
        }
        if (t.Equals("Shift", StringComparison.OrdinalIgnoreCase))
        {
            mod = ModifierKeys.Shift;
            return true;
        }
        if (t.Equals("Win", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("Windows", StringComparison.OrdinalIgnoreCase))
        {
            mod = ModifierKeys.Windows;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Tries, in order: a single digit, a single letter, a single punctuation symbol, a WPF Key
    /// enum name, and then the "Backtick" alias.
    /// </summary>
    private static bool TryParseKeyToken(string token, out Key key)
    {
        key = Key.None;

        var t = (token ?? "").Trim();
        if (t.Length == 0)
            return false;

        // Single-character inputs
        if (t.Length == 1)
        {
            char ch = t[0];

            // Digits -> D0..D9
            if (ch >= '0' && ch <= '9')
            {
                // Relies on D0 through D9 being consecutive in the Key enum. For example, '7'
                // gives D0 + 7 = D7.
                key = (Key)((int)Key.D0 + (ch - '0'));
                return true;
            }

            // Letters -> A..Z
            if (ch >= 'a' && ch <= 'z' || ch >= 'A' && ch <= 'Z')
            {
                // Letter keys are named by single uppercase letters in the Key enum, so "a" parses
                // to Key.A.
                char up = char.ToUpperInvariant(ch);

                if (Enum.TryParse(up.ToString(), ignoreCase: true, out key))
                    return true;

                return false;
            }

            // Common punctuation aliases:
            // Allow user-friendly single chars to map to WPF Key symbol names.
            Key punct = ch switch
            {
                '`' => Key.OemTilde,
                '-' => Key.OemMinus,
                '=' => Key.OemPlus,
                '[' => Key.OemOpenBrackets,
                ']' => Key.OemCloseBrackets,
                '\\' => Key.OemPipe,
                ';' => Key.OemSemicolon,
                '\'' => Key.OemQuotes,
                ',' => Key.OemComma,
                '.' => Key.OemPeriod,
                '/' => Key.OemQuestion,
                _ => Key.None
            };

            // Other single characters, such as '*', fall through to the enum parse below, which
            // fails for them.
            if (punct != Key.None)
            {
                key = punct;
                return true;
            }
        }

        // Final: native WPF symbol parsing for long names (e.g. "OemTilde", "F11", "Space")
        if (Enum.TryParse(t, ignoreCase: true, out key))
            return true;

        // Friendly long-form aliases (do these AFTER TryParse so we don't hide real names)
        if (t.Equals("Backtick", StringComparison.OrdinalIgnoreCase))
        {
            key = Key.OemTilde;
            return true;
        }

        return false;
    }


    /// <summary>
    /// The left and right variants of the four modifiers. Used to reject modifier-only gestures
    /// both when parsing strings and when reading key events.
    /// </summary>
    private static bool IsModifierKey(Key k)
        => k is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin;

    /// <summary>
    /// Normalizes both sides before comparing, so "ctrl+oemminus" equals "Ctrl+-". Blank input on
    /// either side never matches.
    /// </summary>
    private static bool GestureEquals(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            return false;

        var na = NormalizeGestureString(a);
        var nb = NormalizeGestureString(b);

        // Requiring na to be non-blank stops two unparsable strings, which both normalize to null,
        // from comparing equal.
        return !string.IsNullOrWhiteSpace(na) &&
               string.Equals(na, nb, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the same fixed order as NormalizeChord, so labels and stored strings list modifiers
    /// alike.
    /// </summary>
    private static string ModsToNiceString(ModifierKeys mods)
    {
        var parts = new List<string>();
        if (mods.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (mods.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (mods.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (mods.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        return string.Join("+", parts);
    }

    /// <summary>
    /// Display-only mapping that reverses the single-character aliases in TryParseKeyToken. A label
    /// such as "Ctrl+-" therefore parses back to the same chord.
    /// </summary>
    private static string KeyToNiceString(Key key)
    {
        // D0..D9 -> 0..9
        if (key >= Key.D0 && key <= Key.D9)
            return ((int)key - (int)Key.D0).ToString();

        // Friendly punctuation labels
        return key switch
        {
            Key.OemTilde => "`",
            Key.OemMinus => "-",
            Key.OemPlus => "=",
            Key.OemOpenBrackets => "[",
            Key.OemCloseBrackets => "]",
            Key.OemPipe => "\\",
            Key.OemSemicolon => ";",
            Key.OemQuotes => "'",
            Key.OemComma => ",",
            Key.OemPeriod => ".",
            Key.OemQuestion => "/",
            _ => key.ToString()
        };
    }

    /// <summary>
    /// Storage keeps enum names for punctuation, which parse back through Enum.TryParse. Digits
    /// become plain numbers, which the single-digit branch maps back to D0..D9, so "Ctrl+5"
    /// round-trips unchanged.
    /// </summary>
    private static string KeyToStorageString(Key key)
    {
        // Store stable without aliases:
        // - Digits: 0..9 (not D0..D9)
        // - Punctuation: WPF symbol names (OemTilde, OemPlus, etc.)
        if (key >= Key.D0 && key <= Key.D9)
            return ((int)key - (int)Key.D0).ToString();

        return key.ToString(); // includes OemXxx, F-keys, Enter, Tab, etc.
    }

    // Master list (authoritative)
    public sealed record ActionDef(
        string Id,
        string Context,
        string Group,
        string DisplayName,
        string Description,
        string DefaultPrimary,
        string DefaultSecondary
    )
    {
        // Backward-compat alias. Prefer Id in new code.
        public string ActionId => Id;
    }

    /// <summary>
    /// Fixed action table. Context decides which actions can conflict and which handlers
    /// TryExecuteFromKeyDown may run. An empty default means the action has no binding until the
    /// user sets one. The contexts used here are main, board and eyedropper. The same key may
    /// appear in more than one context, for example "I" and "R" in both board and eyedropper.
    /// </summary>
    public static readonly IReadOnlyList<ActionDef> Definitions = new List<ActionDef>
    {
        new("file.open",                 "main", "File",        "Open",           "Open an InRef project/board file.", "Ctrl+O", ""),
        new("file.save",                 "main", "File",        "Save",           "Save the current board.",         "Ctrl+S", ""),
        new("app.toggle_console",       "main", "Application", "Toggle Console", "Show/hide the console panel.", "F12", "Ctrl+Oem3"),
        new("app.toggle_fullscreen",    "main", "Application", "Toggle Fullscreen", "Enter/exit fullscreen.", "F11", ""),
        new("app.toggle_reference_overlay", "main", "Application", "Toggle Reference Overlay", "Show only the board contents as a click-through, always-on-top overlay.", "Ctrl+Shift+F11", ""),
        new("app.command_search",              "main", "Application", "Search", "Find and run an InRef action.", "Space", "F3"),
        new("app.focus_next_surface",          "main", "Application", "Focus Next Workspace Surface",     "Move keyboard focus to the next major workspace surface.", "F6", ""),
        new("app.focus_previous_surface",      "main", "Application", "Focus Previous Workspace Surface", "Move keyboard focus to the previous major workspace surface.", "Shift+F6", ""),
        new("app.focus_command_bar",           "main", "Application", "Focus Command Bar",                "Move keyboard focus to the main command bar.", "Alt+F6", ""),

        new("edit.copy_selection",      "main", "Edit",       "Copy",          "Copy selection to clipboard.", "Ctrl+C", ""),
        new("edit.paste",               "main", "Edit",       "Paste",         "Paste from clipboard.", "Ctrl+V", ""),
        new("board.undo",               "board", "Edit",      "Undo",          "Undo the last change.", "Ctrl+Z", ""),
        new("board.redo",               "board", "Edit",      "Redo",          "Redo the last undone change.", "Ctrl+Y", "Ctrl+Shift+Z"),
        new("edit.create_group",        "main", "Create",     "Create Group",  "Create a group from the current selection.", "Ctrl+G", ""),
        new("create.add_text",           "main", "Create",      "Add Text",       "Choose where to place a text label on the board.",                 "", ""),
        new("create.add_note",           "main", "Create",      "Add Note",       "Choose where to place a note (post-it) on the board.",             "", ""),
        new("create.add_table",          "main", "Create",      "Add Table",      "Choose where to place an editable table on the board.",            "", ""),
        new("create.add_flow_box",       "main", "Create",      "Add Shape",      "Add a shape that can contain text and connect with arrows.",        "", ""),
        new("create.add_icon",           "main", "Create",      "Add Icon",       "Choose an emoji/icon, then place it on the board.",                 "", ""),

        new("edit.parent_to_active",    "main", "Hierarchy",  "Parent to Active", "Parent selected items to the active item.", "Ctrl+P", ""),
        new("edit.clear_parent",        "main", "Hierarchy",  "Clear Parent",     "Clear parenting on selected items.", "Ctrl+Shift+P", ""),


        new("board.delete_selected",    "board", "Board",      "Delete",          "Delete the current selection.", "Delete", ""),
        new("board.frame_selection",    "board", "Board",      "Frame",           "Frame the current selection, or frame all content when nothing is selected.", "F", ""),
        new("board.select_all",         "board", "Board",      "Select All",      "Select all items.", "Ctrl+A", ""),
        new("board.zoom_1_to_1",        "board", "Board",      "Zoom 1:1",        "Reset zoom to 100%.", "Ctrl+0", ""),
        new("board.cycle_view_bookmarks", "board", "View",     "Next View Bookmark", "Jump to the next saved Outliner view bookmark.", "Tab", ""),

        new("board.join_selected_strokes", "board", "Edit",   "Join",            "Join the current selection when the selected items support join behavior.", "Ctrl+J", ""),
        new("board.normalize_size",     "board", "Layout",   "Normalize Size", "Normalize the size of selected images so they match.", "Ctrl+Shift+N", ""),
        new("board.arrange_selection",  "board", "Layout",   "Arrange Selection", "Arrange selected canvas items into a compact layout.", "Ctrl+Shift+A", ""),
        new("board.toggle_snap",        "board", "View",       "Toggle Snap",     "Toggle board snapping for pen and transform interactions.", "Shift+Tab", ""),
        new("board.toggle_arrow_tool",  "board", "Board",      "Toggle Arrow Tool", "Toggle the Arrow tool for connecting objects or drawing free arrows.", "A", ""),
        new("board.activate_eyedropper", "board", "Board", "Sample From Screen", "Activate the Eyedropper in Pixel mode and sample anywhere on the desktop.", "I", ""),
        new("board.crop_selection",     "board", "Transform",   "Crop Image",      "Crop the selected image directly on the board.", "C", ""),
        new("board.transform_move_mode",   "board", "Transform",  "Move Mode",     "Arm move mode for the current selection so you can drag it in the viewport.", "G", ""),
        new("board.transform_scale_mode",  "board", "Transform",  "Scale Mode",    "Show scale handles for the current selection (drag handles to resize).",     "S", ""),
        new("board.transform_rotate_mode", "board", "Transform",  "Rotate Mode",   "Show the rotate handle for the current selection (drag handle to rotate).", "R", ""),
        new("board.transform_skew_mode",     "board", "Transform", "Skew Mode", "Drag across the selected image to adjust horizontal and vertical skew.", "K", ""),
        new("board.transform_perspective_mode", "board", "Transform", "Perspective Mode", "Drag across the selected image to adjust horizontal and vertical perspective.", "P", ""),

        new("board.mirror_horizontal",  "board", "Transform",  "Mirror Horizontally", "Mirror selected objects horizontally in place.", "Alt+H", ""),
        new("board.mirror_vertical",    "board", "Transform",  "Mirror Vertically",   "Mirror selected objects vertically in place.", "Alt+V", ""),
        new("board.reset_rotation",     "board", "Transform",  "Reset Rotation",      "Reset the active selected item's rotation to zero degrees.", "Alt+R", ""),
        new("board.transform_cancel",   "board", "Transform",  "Cancel Transform / Exit Mode", "Cancel the current transform or exit transform mode.", "Escape", ""),

        new("eyedropper.mode_point", "eyedropper", "Eyedropper", "Pixel Mode",
            "Use single-pixel sampling while the Eyedropper is active.", "I", ""),
        new("eyedropper.mode_average", "eyedropper", "Eyedropper", "Average Mode",
            "Use a circular average while the Eyedropper is active.", "R", ""),
        new("eyedropper.mode_gradient", "eyedropper", "Eyedropper", "Gradient Mode",
            "Drag to capture an ordered eight-stop gradient.", "G", ""),
        new("eyedropper.radius_decrease", "eyedropper", "Eyedropper", "Decrease Average Radius",
            "Reduce the circular average radius by one physical screen pixel.", "[", ""),
        new("eyedropper.radius_increase", "eyedropper", "Eyedropper", "Increase Average Radius",
            "Increase the circular average radius by one physical screen pixel.", "]", ""),
    };
}
