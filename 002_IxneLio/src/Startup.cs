using Microsoft.Win32;

namespace IxneLio;

/// <summary>Starts the program, hidden in the tray, when the user signs in.</summary>
public static class Startup
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "IxneLio";

    public static void Set(bool on)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on) key.SetValue(ValueName, $"\"{Application.ExecutablePath}\" --tray");
        else key.DeleteValue(ValueName, false);
    }
}

/// <summary>What a .NET 6+ Windows Forms project generates for Program.Main; written out for net48.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
