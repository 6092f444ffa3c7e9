using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using System.Text;

namespace IxneLio;

/// <summary>Copies the foreground app's selection by sending it Ctrl+C, and logs the app to recent.txt.</summary>
public static class SelectionGrabber
{
    private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LWIN = 0x5B, VK_RWIN = 0x5C;
    private const byte VK_C = 0x43;
    private const uint KEYEVENTF_KEYUP = 2;

    public static string RecentLogPath => Path.Combine(ConfigManager.Folder, "recent.txt");

    /// <summary>The clipboard text after the copy, or null when nothing new was copied.</summary>
    public static async Task<string?> GrabAsync()
    {
        LogForeground();

        // The hotkey's own modifiers would turn Ctrl+C into another shortcut, so wait until they are let go.
        for (int i = 0; i < 40 && IsHeld(VK_SHIFT, VK_CONTROL, VK_MENU, VK_LWIN, VK_RWIN); i++)
            await Task.Delay(25);

        uint before = Native.GetClipboardSequenceNumber();
        Native.keybd_event(VK_CONTROL, 0, 0, 0);
        Native.keybd_event(VK_C, 0, 0, 0);
        Native.keybd_event(VK_C, 0, KEYEVENTF_KEYUP, 0);
        Native.keybd_event(VK_CONTROL, 0, KEYEVENTF_KEYUP, 0);

        for (int i = 0; i < 12 && Native.GetClipboardSequenceNumber() == before; i++)
            await Task.Delay(25);
        if (Native.GetClipboardSequenceNumber() == before) return null;
        try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
        catch { return null; }
    }

    private static bool IsHeld(params int[] keys) => keys.Any(k => (Native.GetAsyncKeyState(k) & 0x8000) != 0);

    /// <summary>The foreground window with its owner's process id and name; (0, 0, "") when there is none.</summary>
    internal static (nint Window, uint Pid, string Name) ForegroundProcess()
    {
        nint hwnd = Native.GetForegroundWindow();
        if (hwnd == 0) return (0, 0, "");
        Native.GetWindowThreadProcessId(hwnd, out uint pid);
        try { using var p = Process.GetProcessById((int)pid); return (hwnd, pid, p.ProcessName); }
        catch { return (hwnd, pid, ""); }
    }

    private static void LogForeground()
    {
        try
        {
            var (hwnd, pid, name) = ForegroundProcess();
            if (pid == 0) return;
            var title = new StringBuilder(256);
            Native.GetWindowText(hwnd, title, title.Capacity);
            Directory.CreateDirectory(ConfigManager.Folder);
            File.AppendAllText(RecentLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}|{name} | {title}\n");
        }
        catch { }
    }

    /// <summary>True when the foreground app runs elevated and this one does not: Windows then
    /// drops the simulated keys, and opening the other process is refused.</summary>
    public static bool IsBlockedByAdminPrivilege()
    {
        using (var me = WindowsIdentity.GetCurrent())
            if (new WindowsPrincipal(me).IsInRole(WindowsBuiltInRole.Administrator)) return false;
        var (_, pid, _) = ForegroundProcess();
        if (pid == 0) return false;
        try
        {
            using var p = Process.GetProcessById((int)pid);
            _ = p.Handle;
            return false;
        }
        catch (Win32Exception) { return true; }
        catch { return false; }
    }
}
