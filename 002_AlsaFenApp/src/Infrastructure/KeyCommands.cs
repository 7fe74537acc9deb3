using System.Globalization;
using Avalonia.Input;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Persistence;

namespace AlsaFen.App.Infrastructure;

/// <summary>The app's customizable keyboard commands (gestures stored as AppSettings
/// overrides).</summary>
public sealed class KeyCommands
{
    private readonly AppSettings _settings;
    private readonly List<KeyCommand> _commands = new();

    public KeyCommands(AppSettings settings) => _settings = settings;

    public IReadOnlyList<KeyCommand> All => _commands;

    /// <summary>Raised after an assignment, reset, or an explicit change
    /// notification.</summary>
    public event EventHandler? Changed;

    public static bool IsMac => OperatingSystem.IsMacOS();
    public static KeyModifiers CommandKey => IsMac ? KeyModifiers.Meta : KeyModifiers.Control;

    public KeyCommand Add(string id, string category, string name, string defaultGesture,
                          Action run)
    {
        OperationId.Validate(id);
        var command = new KeyCommand(id, category, name, defaultGesture, run);
        var idx = _commands.FindIndex(c => c.Id == id);
        // Re-adding an id replaces the command in place and keeps its position, so its precedence
        // in Match does not change.
        if (idx >= 0) _commands[idx] = command; else _commands.Add(command);
        return command;
    }

    /// <summary>Removes a command from the registry.</summary>
    internal void Remove(string id) => _commands.RemoveAll(c => c.Id == id);

    /// <summary>Notifies Changed after commands were added/removed outside
    /// Assign/Reset.</summary>
    internal void NotifyChanged() => Changed?.Invoke(this, EventArgs.Empty);

    public KeyCommand? Find(string id) => _commands.Find(c => c.Id == id);

    /// <summary>Current gesture (override text; an empty override = disabled, null);
    /// the default when no override is stored.</summary>
    public string? GestureText(string id)
        => _settings.KeyCommands.TryGetValue(id, out var custom)
           ? (custom.Length > 0 ? custom : null)
           : Find(id)?.DefaultGesture;

    public KeyGesture? Gesture(string id)
    {
        var text = GestureText(id);
        return text == null ? null : ToKeyGesture(text);
    }

    /// <summary>True when the command's gesture differs from its default (so the
    /// shortcuts UI can offer a per-row reset).</summary>
    public bool IsCustom(string id) => _settings.KeyCommands.ContainsKey(id);

    /// <summary>Assigns a gesture; any other command carrying it is
    /// disabled. Returns the displaced commands' names (the UI reports them).</summary>
    public IReadOnlyList<string> Assign(string id, string? gesture)
    {
        var command = Find(id) ?? throw new ArgumentException($"Unknown key command '{id}'.");
        // The text is validated before anything is written, so a bad gesture leaves every existing
        // override untouched.
        if (gesture != null && ToKeyGesture(gesture) == null)
            throw new ArgumentException($"Invalid key gesture '{gesture}'.");
        var displaced = new List<string>();
        // Clearing a gesture (null) displaces nobody; only a real gesture steals from other
        // commands, which get an empty override so they stay disabled even when that was their
        // default.
        if (gesture != null)
            foreach (var other in _commands.Where(c => c.Id != id
                                                       && GestureText(c.Id) == gesture))
            {
                SetRaw(other.Id, "");
                displaced.Add(other.Name);
            }
        SetRaw(command.Id, gesture ?? "");
        Changed?.Invoke(this, EventArgs.Empty);
        return displaced;
    }

    public void Reset(string id)
    {
        // Removing the override restores the default gesture, even if another command now also
        // carries it.
        _settings.KeyCommands.Remove(id);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void ResetAll()
    {
        _settings.KeyCommands.Clear();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public IEnumerable<KeyCommand> Using(string gesture)
        => _commands.Where(c => GestureText(c.Id) == gesture);

    /// <summary>Resolves (key, modifiers) against enabled commands; the first command
    /// carrying the gesture wins, provided the optional filter accepts the
    /// gesture.</summary>
    public KeyCommand? Match(Key key, KeyModifiers modifiers, Func<string, bool>? filter = null)
    {
        var gesture = FromKey(key, modifiers);
        // Declaration order decides ties: the first registered command with this gesture wins.
        // Assign normally leaves only one holder.
        return gesture == null ? null
            : _commands.FirstOrDefault(c => GestureText(c.Id) == gesture
                                            && (filter?.Invoke(gesture) ?? true));
    }

    private void SetRaw(string id, string gesture)
    {
        var command = Find(id)!;
        // An override equal to the default is dropped rather than stored, so IsCustom stays false
        // for it and reset has nothing to undo. An empty string means disabled, and only counts as
        // the default when DefaultGesture is null.
        if (gesture == (command.DefaultGesture ?? ""))
            _settings.KeyCommands.Remove(id);
        else
            _settings.KeyCommands[id] = gesture;
    }

    /// <summary>True when the gesture uses the command modifier.</summary>
    public static bool HasCommandModifier(string gesture)
        => gesture.Split('+').Contains("Mod");

    /// <summary>
    /// True for a bare key or Shift+key, e.g. "Shift+K" but not "Mod+K". Every token except the
    /// last counts as a modifier.
    /// </summary>
    public static bool IsPlain(string gesture)
        => gesture.Split('+')[..^1].All(t => t == "Shift");

    /// <summary>Canonical gesture text for (key, modifiers) on the host OS, null
    /// for modifier-only strokes. One modifier for the command key (Ctrl on
    /// Windows/Linux, Cmd on macOS).</summary>
    public static string? FromKey(Key key, KeyModifiers modifiers)
    {
        // Modifier keys pressed on their own produce no gesture, so holding Shift or Ctrl never
        // matches a command.
        if (key is Key.None or >= Key.LeftShift and <= Key.RightAlt
                                  or >= Key.LWin and <= Key.RWin)
            return null;
        var parts = new List<string>();
        // The host's command key is written as "Mod", so one stored gesture works on every OS. The
        // other of Ctrl/Meta keeps its own name, and token order is fixed so the text compares
        // equal to stored gestures.
        if (modifiers.HasFlag(CommandKey)) parts.Add("Mod");
        if (IsMac && modifiers.HasFlag(KeyModifiers.Control)) parts.Add("Ctrl");
        if (!IsMac && modifiers.HasFlag(KeyModifiers.Meta)) parts.Add("Meta");
        if (modifiers.HasFlag(KeyModifiers.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(KeyModifiers.Shift)) parts.Add("Shift");
        // Gesture text is the Avalonia Key enum name, which is what ToKeyGesture parses back with
        // Enum.TryParse.
        parts.Add(Normalize(key).ToString());
        return string.Join('+', parts);
    }

    public static KeyGesture? ToKeyGesture(string gesture)
    {
        var parts = gesture.Split('+');
        if (parts.Length == 0 || !Enum.TryParse<Key>(parts[^1], out var key))
            return null;
        var modifiers = KeyModifiers.None;
        foreach (var part in parts[..^1])
        {
            modifiers |= part switch
            {
                "Mod" => CommandKey,
                "Ctrl" => KeyModifiers.Control,
                "Meta" => KeyModifiers.Meta,
                "Alt" => KeyModifiers.Alt,
                "Shift" => KeyModifiers.Shift,
                _ => unchecked((KeyModifiers)(-1))
            };
            // Any unknown token ORs in all bits, so the sign bit becomes set and the test rejects
            // the whole gesture text; known modifiers never set it.
            if ((int)modifiers < 0) return null;
        }
        return new KeyGesture(key, modifiers);
    }

    /// <summary>Human-readable gesture: ⌘⇧K on macOS, Ctrl+Shift+K on Windows/Linux.</summary>
    public static string Display(string? gesture)
    {
        if (string.IsNullOrEmpty(gesture)) return "";
        var parts = gesture.Split('+');
        var key = KeyName(parts[^1]);
        if (IsMac)
            return string.Concat(string.Concat(parts[..^1].Select(t => t switch
            {
                "Mod" => "⌘", "Ctrl" => "⌃", "Alt" => "⌥", "Shift" => "⇧", _ => t
            })), key);
        // Off macOS, "Mod" is shown as Ctrl and "Meta" as Win, e.g. "Mod+Shift+K" becomes
        // "Ctrl+Shift+K".
        var mods = parts[..^1].Select(t => t == "Mod" ? "Ctrl" : t == "Meta" ? "Win" : t);
        return string.Join('+', mods.Append(key));
    }

    // The numpad plus and minus keys share the main-row gestures.
    private static Key Normalize(Key key) => key switch
    {
        Key.Add => Key.OemPlus,
        Key.Subtract => Key.OemMinus,
        _ => key
    };

    private static string KeyName(string key) => key switch
    {
        "Space" => "Space",
        "OemPlus" => "=",
        "OemMinus" => "−",
        "OemOpenBrackets" => "[",
        "OemCloseBrackets" => "]",
        "OemQuestion" => "/",
        "OemSemicolon" => ";",
        "OemPeriod" => ".",
        "OemComma" => ",",
        "OemQuotes" => "'",
        "OemTilde" => "`",
        "OemPipe" => "\\",
        "Left" => "←", "Right" => "→", "Up" => "↑", "Down" => "↓",
        "Back" => "Backspace",
        _ when key.Length == 2 && key[0] == 'D' && char.IsDigit(key[1])
            => key[1].ToString(CultureInfo.InvariantCulture),
        _ => key
    };
}
