/*
 * Declares the theme and button-style enums and the user32 P/Invoke entry points that the rest of
 * the app calls for hotkeys, window focus, synthesized key input, clipboard-change detection and
 * window identification.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace IxneLio;

public enum AppTheme { Dark, Light }

public enum BtnKind { Primary, Secondary, Ghost, Success, Danger, Accent }

/// <summary>
/// Thin extern signatures with no logic. Window handles are passed as nint, and the text functions
/// fill a caller-sized StringBuilder.
/// </summary>
internal static class Native
{
    [DllImport("user32.dll")]
    public static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// Injects a key event into the input stream; dwFlags selects press or release.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo);

    /// <summary>
    /// The returned number changes on every clipboard update, so comparing it before and after an
    /// action shows whether the clipboard was written.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetClassName(nint hWnd, System.Text.StringBuilder sb, int max);

    [DllImport("user32.dll")]
    public static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    public static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(nint hWnd, System.Text.StringBuilder sb, int max);
}
