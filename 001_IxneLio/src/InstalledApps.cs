/*
 * Gathers Windows applications as InstalledApp records holding a display name, a process name and
 * an exe path. Scan sends Start menu shortcut targets, Uninstall registry entries and App Paths
 * entries through one local Add callback. Add cleans each path, keeps only existing .exe files,
 * drops noise and keeps the first entry per process name, so the order of the scanners decides
 * which source wins. Running lists windowed processes other than the current one, and
 * RecentFromLog rebuilds a newest-first list from a text log under the roaming application data
 * folder. Exceptions are swallowed at each stage, so a failing source or entry only yields fewer
 * results.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace IxneLio;

/// <summary>
/// Kurulu / açık uygulamaları listeler.
///
///   Başlat menüsü   Program Files tarafı (kısayollar, gerçek yolları elde edilir)
///   Uninstall kayıtları (HKLM + HKCU, 32/64 bit)
///   App Paths
///   Çalışan pencereli süreçler
/// </summary>
public static class InstalledApps
{
    /// <summary>Süzerken kullanılan çöp: kaldırıcılar, yardımcı/boru süreçleri.</summary>
    private static bool IsNoise(string proc, string? name)
    {
        // Both inputs are lowercased before matching and proc has no extension, so "Unins000"
        // matches the prefix test and a null name matches nothing.
        string p = proc.ToLowerInvariant();
        string n = (name ?? "").ToLowerInvariant();
        return p.StartsWith("unins") || p.Contains("uninstall") ||
               p.Contains("crashpad") || p == "msiexec" || p == "rundll32" ||
               n.Contains("uninstall") || n.Contains("kaldır") || n.Contains("kaldir");
    }

    // ---------- kurulu uygulamalar (sürece bakılmaksızın) ----------

    public static List<InstalledApp> Scan()
    {
        // Keys compare case-insensitively, so "Code" and "code" are one entry and the first one
        // added is kept.
        var map = new Dictionary<string, InstalledApp>(StringComparer.OrdinalIgnoreCase);

        void Add(string? name, string? rawPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(rawPath)) return;
                string path = CleanPath(rawPath);
                // Cleaning happens before the extension test, so "x.exe,0" or a quoted path still
                // passes, while shortcuts to folders, URLs or documents are dropped.
                if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return;
                if (!File.Exists(path)) return;

                string proc = Path.GetFileNameWithoutExtension(path);
                // A process already in the map is never overwritten, so a later source cannot
                // replace an earlier entry's name or path.
                if (IsNoise(proc, name) || map.ContainsKey(proc)) return;

                // App Paths passes a null name, so those entries take their label from the exe's
                // version info via Describe.
                string display = string.IsNullOrWhiteSpace(name)
                    ? Describe(path, proc) : name.Trim();
                map[proc] = new InstalledApp(display, proc, path);
            }
            catch { }
        }

        // The Start menu scan runs first, so a shortcut's file name beats an Uninstall DisplayName
        // for the same process.
        try { ScanStartMenu(Add); } catch { }
        try { ScanUninstall(Add); } catch { }
        try { ScanAppPaths(Add); } catch { }

        return map.Values.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // ---------- şu an açık olanlar ----------

    public static List<InstalledApp> Running()
    {
        var map = new Dictionary<string, InstalledApp>(StringComparer.OrdinalIgnoreCase);

        foreach (Process p in Process.GetProcesses())
        {
            try
            {
                // Skips this application's own process so it never lists itself.
                if (p.Id == Environment.ProcessId) continue;
                // Only processes with a main window are kept, which leaves out background and
                // helper processes.
                if (p.MainWindowHandle == IntPtr.Zero) continue;
                string proc = p.ProcessName;
                if (string.IsNullOrWhiteSpace(proc)) continue;
                if (map.ContainsKey(proc)) continue;
                if (IsNoise(proc, null)) continue;

                string title = "";
                // Each property read has its own try because MainModule can throw for processes
                // this one may not inspect; the entry is then kept with an empty path.
                try { title = p.MainWindowTitle ?? ""; } catch { }
                string exe = "";
                try { exe = p.MainModule?.FileName ?? ""; } catch { }

                string name = string.IsNullOrWhiteSpace(title) ? proc : title;
                map[proc] = new InstalledApp(name, proc, exe);
            }
            catch { }
        }

        // Sorted by process name here, unlike Scan, which sorts by display name.
        return map.Values.OrderBy(a => a.Process, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // ---------- geçmiş ----------

    /// <summary>Log'a daha önce yazılmış uygulamalar — aktarım verisine dokunmaz.</summary>
    public static List<InstalledApp> RecentFromLog(int max = 30)
    {
        string path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "IxneLio", "recent.txt");
        if (!File.Exists(path)) return new List<InstalledApp>();

        var last = new Dictionary<string, (string title, DateTime at)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Only the last 1000 lines are considered, so older history drops out once the log
            // grows past that.
            foreach (string line in File.ReadLines(path).TakeLast(1000))
            {
                // Each line is expected as "timestamp|process | title". Lines with no '|', or with
                // '|' as the first character, are skipped.
                int bar = line.IndexOf('|');
                if (bar <= 0) continue;
                string ts = line[..bar].Trim();
                string rest = line[(bar + 1)..];
                // The title separator is " | " with spaces, unlike the bare first '|'. "ts|code |
                // main.py" gives process "code" and title "main.py", while "ts|code" gives an
                // empty title.
                int bar2 = rest.IndexOf(" | ", StringComparison.Ordinal);
                string proc = (bar2 >= 0 ? rest[..bar2] : rest).Trim();
                string title = bar2 >= 0 ? rest[(bar2 + 3)..].Trim() : "";
                if (string.IsNullOrWhiteSpace(proc) || IsNoise(proc, null)) continue;

                // An unparsable timestamp stays at MinValue. That entry sorts last and is replaced
                // by any later parsed entry for the same process.
                DateTime at = DateTime.MinValue;
                // Only this exact invariant-culture format parses; any other timestamp text leaves
                // MinValue.
                if (DateTime.TryParseExact(ts, "yyyy-MM-dd HH:mm:ss",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var d)) at = d;

                // Only the newest entry per process is kept. On equal timestamps, the line read
                // first wins.
                if (!last.TryGetValue(proc, out var cur) || cur.at < at)
                    last[proc] = (title, at);
            }
        }
        catch { }

        // The display text is the title, or the process name when the title is empty. The path is
        // always empty.
        return last.OrderByDescending(kv => kv.Value.at).Take(max)
            .Select(kv => new InstalledApp(
                string.IsNullOrWhiteSpace(kv.Value.title) ? kv.Key : kv.Value.title, kv.Key, ""))
            .ToList();
    }

    // ---------- tarayıcılar ----------

    private static void ScanStartMenu(Action<string?, string> add)
    {
        // Uses the WScript.Shell COM object through late binding and returns quietly when that
        // ProgID is not registered.
        Type? t = Type.GetTypeFromProgID("WScript.Shell");
        if (t == null) return;

        // .lnk → hedef yol, kabuk tarafından
        object? shell = Activator.CreateInstance(t);
        if (shell == null) return;

        try
        {
            string[] dirs =
            {
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs)
            };

            // The all-users Programs folder is scanned before the per-user one.
            foreach (string dir in dirs.Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d)))
            {
                // IgnoreInaccessible lets the recursive walk skip folders it cannot open instead
                // of throwing.
                var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
                foreach (string lnk in Directory.EnumerateFiles(dir, "*.lnk", opts))
                {
                    object? sc = null;
                    try
                    {
                        sc = t.InvokeMember("CreateShortcut",
                            System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                        // The continue still runs the finally below, so a shortcut object is
                        // released on every path.
                        if (sc == null) continue;
                        string? target = sc.GetType().InvokeMember("TargetPath",
                            System.Reflection.BindingFlags.GetProperty, null, sc, null) as string;
                        // A null TargetPath reaches Add as null, and Add returns at its whitespace
                        // check.
                        add(Path.GetFileNameWithoutExtension(lnk), target!);
                    }
                    catch { }
                    finally { if (sc != null) Marshal.ReleaseComObject(sc); }
                }
            }
        }
        finally { Marshal.ReleaseComObject(shell); }
    }

    /// <summary>
    /// Three views are read: 64- and 32-bit LocalMachine, and the 64-bit CurrentUser view only.
    /// </summary>
    private static void ScanUninstall(Action<string?, string> add)
    {
        (RegistryHive hive, RegistryView view)[] places =
        {
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.CurrentUser,  RegistryView.Registry64)
        };

        foreach (var (hive, view) in places)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var un = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
                if (un == null) continue;

                foreach (string sub in un.GetSubKeyNames())
                {
                    try
                    {
                        using var k = un.OpenSubKey(sub);
                        if (k == null) continue;
                        string? name = k.GetValue("DisplayName") as string;
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        // Entries flagged SystemComponent = 1 are skipped.
                        if (k.GetValue("SystemComponent") is int sc && sc == 1) continue;

                        // ikon genelde doğrudan .exe, bazen "yol,0" biçiminde
                        string? icon = k.GetValue("DisplayIcon") as string;
                        // CleanPath is used here only for the .exe test; the raw icon string goes
                        // to Add, which cleans it again.
                        if (!string.IsNullOrWhiteSpace(icon) &&
                            CleanPath(icon!).EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        {
                            add(name, icon!);
                            // An exe icon wins, and InstallLocation is only a fallback for entries
                            // without one.
                            continue;
                        }

                        string? loc = k.GetValue("InstallLocation") as string;
                        // GuessExe may return null, which Add then skips as an empty path.
                        if (!string.IsNullOrWhiteSpace(loc) && Directory.Exists(loc))
                            add(name, GuessExe(loc!.Trim('"'), name)!);
                    }
                    catch { }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Each App Paths subkey's default value holds the executable path; only the 64-bit view of
    /// each hive is read.
    /// </summary>
    private static void ScanAppPaths(Action<string?, string> add)
    {
        foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using var ap = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths");
                if (ap == null) continue;

                foreach (string sub in ap.GetSubKeyNames())
                {
                    try
                    {
                        using var k = ap.OpenSubKey(sub);
                        // A missing subkey gives a null path, which Add skips.
                        add(null, (k?.GetValue(null) as string)!);
                    }
                    catch { }
                }
            }
            catch { }
        }
    }

    private static string CleanPath(string p)
    {
        // Environment variables are expanded first, so "%ProgramFiles%\X\x.exe" becomes a full
        // path before the checks.
        p = Environment.ExpandEnvironmentVariables(p.Trim());
        // ikoncaki "C:\...\app.exe,0" ya da tırnaklı yol
        if (p.StartsWith('"'))
        {
            // With no closing quote, q is -1 and the string keeps its leading quote.
            int q = p.IndexOf('"', 1);
            if (q > 0) p = p[1..q];
        }
        else
        {
            int comma = p.LastIndexOf(',');
            // Drops a numeric icon index: "x.exe,-101" becomes "x.exe", while "a,b.exe" stays
            // whole. A trailing bare comma is also cut because All is true on an empty suffix.
            // Quoted paths skip this branch.
            if (comma > 3 && p[(comma + 1)..].Trim().TrimStart('-').All(char.IsDigit))
                p = p[..comma];
        }
        return p.Trim();
    }

    /// <summary>Yolu belli değilse klasörden tahmin et: önce tek exe, sonra Ad ile oyna.</summary>
    private static string? GuessExe(string folder, string displayName)
    {
        try
        {
            // Only the top folder is searched, with noise executables such as uninstallers removed
            // first.
            string[] exes = Directory.GetFiles(folder, "*.exe", SearchOption.TopDirectoryOnly)
                .Where(f => !IsNoise(Path.GetFileNameWithoutExtension(f), null))
                .ToArray();
            if (exes.Length == 1) return exes[0];

            // The token is the leading run of letters and digits, so "Notepad++ (64-bit)" gives
            // "Notepad"; a name starting with a symbol or space gives an empty token and no match.
            string token = new(displayName.TakeWhile(char.IsLetterOrDigit).ToArray());
            if (token.Length >= 3)
            {
                string? hit = exes.FirstOrDefault(f =>
                    Path.GetFileNameWithoutExtension(f).Contains(token, StringComparison.OrdinalIgnoreCase));
                if (hit != null) return hit;
            }
        }
        catch { }
        // Reached when the folder holds several exes and none contains the token, or when the
        // folder cannot be read.
        return null;
    }

    /// <summary>Exe'nin üzerindeki açıklamayı oku — Başlat menüsündeki başlık kadar iyi olsun.</summary>
    private static string Describe(string exePath, string fallback)
    {
        try
        {
            // FileDescription is tried first, then ProductName, then the process name passed as
            // fallback.
            var fvi = FileVersionInfo.GetVersionInfo(exePath);
            if (!string.IsNullOrWhiteSpace(fvi.FileDescription)) return fvi.FileDescription.Trim();
            if (!string.IsNullOrWhiteSpace(fvi.ProductName)) return fvi.ProductName.Trim();
        }
        catch { }
        return fallback;
    }
}
