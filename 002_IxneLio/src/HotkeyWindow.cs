namespace IxneLio;

/// <summary>A hidden window that owns the global hotkey and raises Pressed on WM_HOTKEY.</summary>
public sealed class HotkeyWindow : NativeWindow, IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const int HotkeyId = 0x1A7;
    private const uint MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_WIN = 8, MOD_NOREPEAT = 0x4000;
    private bool _registered;

    public event Action? Pressed;

    public HotkeyWindow() => CreateHandle(new CreateParams { Caption = "" });

    /// <summary>Parses a shortcut such as "Ctrl+Shift+T": modifiers, then exactly one key.</summary>
    public static bool TryParse(string? text, out uint modifiers, out Keys key)
    {
        modifiers = 0;
        key = Keys.None;
        foreach (var raw in (text ?? "").Split('+'))
        {
            string part = raw.Trim();
            uint mod = part.ToLowerInvariant() switch
            {
                "ctrl" or "control" => MOD_CONTROL,
                "shift" => MOD_SHIFT,
                "alt" => MOD_ALT,
                "win" => MOD_WIN,
                _ => 0,
            };
            if (mod != 0) { modifiers |= mod; continue; }
            if (key != Keys.None) return false;
            // A bare digit is the digit key, not the enum's numeric value.
            if (part.Length == 1 && char.IsDigit(part[0])) key = Keys.D0 + (part[0] - '0');
            else if (part.Length == 0 || char.IsDigit(part[0]) || !Enum.TryParse(part, true, out key)
                     || key is Keys.ControlKey or Keys.ShiftKey or Keys.Menu || (key & Keys.Modifiers) != 0)
                return false;
        }
        return modifiers != 0 && key != Keys.None;
    }

    /// <summary>Replaces any earlier registration; false when the text does not parse or the system refuses it.</summary>
    public bool Register(string text)
    {
        Unregister();
        if (!TryParse(text, out uint mods, out Keys key)) return false;
        _registered = Native.RegisterHotKey(Handle, HotkeyId, mods | MOD_NOREPEAT, (uint)key);
        return _registered;
    }

    public void Unregister()
    {
        if (_registered) Native.UnregisterHotKey(Handle, HotkeyId);
        _registered = false;
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_HOTKEY && (int)m.WParam == HotkeyId) Pressed?.Invoke();
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        Unregister();
        // Mono cannot destroy a window that belongs to no control; the process then ends it.
        try { DestroyHandle(); } catch (InvalidCastException) { }
    }
}
