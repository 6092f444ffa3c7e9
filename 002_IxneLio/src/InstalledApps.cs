/*
 * Builds lists of launchable programs, each an InstalledApp of display name, process name and
 * executable path, from three places: installed software, processes that currently have a window,
 * and a recent-activity log. Scan runs the Start Menu, uninstall-registry and App Paths scanners
 * in that order. All three report through one local add callback, which normalizes the path,
 * requires an existing .exe, filters noise and keys the entry by process name, so the first source
 * to report a process wins. IsNoise is the shared filter for all three lists, and failures are
 * caught per source and per entry, so one bad item is skipped rather than aborting the list.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace IxneLio;

public static class InstalledApps
{
    public static List<InstalledApp> Scan()
    {
        // Keyed by the executable's file name without extension, case-insensitively, so "Code.exe"
        // and "code.exe" found by different sources collapse to one entry.
        var map = new Dictionary<string, InstalledApp>(StringComparer.OrdinalIgnoreCase);

        // The name may be null (App Paths passes none) or blank; a blank rawPath, including a null
        // from GuessExe, is dropped by the first check.
        void add(string name, string rawPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(rawPath)) return;
                // CleanPath strips quotes and icon indexes, e.g. "\"C:\\A\\a.exe\",0" becomes
                // C:\A\a.exe before the .exe and existence checks.
                var path = CleanPath(rawPath);
                if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return;
                if (!File.Exists(path)) return;
                var proc = Path.GetFileNameWithoutExtension(path);
                if (IsNoise(proc, name)) return;
                // First report wins, so a Start Menu shortcut name takes precedence over an
                // uninstall DisplayName for the same executable.
                if (map.ContainsKey(proc)) return;

                // With no name, the file's FileDescription, then ProductName, then the bare
                // process name is used.
                var friendly = string.IsNullOrWhiteSpace(name) ? Describe(path, proc) : name.Trim();
                map[proc] = new InstalledApp(friendly, proc, path);
            }
            catch { }
        }

        try { ScanStartMenu(add); } catch { }
        try { ScanUninstall(add); } catch { }
        try { ScanAppPaths(add); } catch { }

        // Sorted by display name using current-culture, case-insensitive ordering.
        return map.Values.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public static List<InstalledApp> Running()
    {
        var map = new Dictionary<string, InstalledApp>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in System.Diagnostics.Process.GetProcesses())
        {
            try
            {
                // Excludes this program's own process.
                if (p.Id == Environment.ProcessId) continue;
                // Only processes with a main window are listed, which leaves out windowless
                // background processes.
                if (p.MainWindowHandle == IntPtr.Zero) continue;
                var proc = p.ProcessName;
                if (string.IsNullOrWhiteSpace(proc) || map.ContainsKey(proc)) continue;
                if (IsNoise(proc, null)) continue;
                var title = "";
                // Reading the title or main module of another process can throw, for example
                // across privilege levels; each falls back to empty, so path may be "".
                try { title = p.MainWindowTitle ?? ""; } catch { }
                string path = "";
                try { path = p.MainModule?.FileName ?? ""; } catch { }
                var name = string.IsNullOrWhiteSpace(title) ? proc : title;
                map[proc] = new InstalledApp(name, proc, path);
            }
            catch { }
        }
        // Unlike Scan, this list is ordered by process name rather than display name.
        return map.Values.OrderBy(a => a.Process, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>recent.txt: ham log satırları — zaman | süreç | başlık (eskiden yeniye).</summary>
    public static List<InstalledApp> RecentFromLog(int max = 30)
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "IxneLio", "recent.txt");
        // A missing log yields an empty list rather than an error.
        if (!File.Exists(file)) return new List<InstalledApp>();

        var seen = new Dictionary<string, (string Title, DateTime When)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Only the last 1000 lines are considered, which bounds work on a large log.
            foreach (var line in File.ReadLines(file).TakeLast(1000))
            {
                // For "T|chrome | Inbox", when is "T", proc is "chrome" and title is "Inbox";
                // without " | " the whole rest is the process and the title is empty. A bar at
                // index 0 or none skips the line.
                var bar = line.IndexOf('|');
                if (bar <= 0) continue;
                var when = line.Substring(0, bar).Trim();
                var rest = line.Substring(bar + 1);
                var sep = rest.IndexOf(" | ", StringComparison.Ordinal);
                var proc = (sep >= 0 ? rest.Substring(0, sep) : rest).Trim();
                var title = sep >= 0 ? rest.Substring(sep + 3).Trim() : "";
                if (string.IsNullOrWhiteSpace(proc) || IsNoise(proc, null)) continue;
                DateTime t = DateTime.MinValue;
                // An unparsable timestamp leaves MinValue, so the entry is still kept but sorts
                // after every dated one.
                if (DateTime.TryParseExact(when, "yyyy-MM-dd HH:mm:ss",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var dti))
                    t = dti;
                // Keeps the newest time per process; on equal times the earlier line's title
                // stays.
                if (!seen.TryGetValue(proc, out var old) || old.When < t)
                    seen[proc] = (title, t);
            }
        }
        catch { }

        // Most recent first, capped at max; the title is shown when present, otherwise the process
        // name, and the path is always empty.
        return seen.OrderByDescending(kv => kv.Value.When).Take(max)
            .Select(kv => new InstalledApp(string.IsNullOrWhiteSpace(kv.Value.Title) ? kv.Key : kv.Value.Title, kv.Key, ""))
            .ToList();
    }

    // ---------- Start Menu .lnk ----------
    private static void ScanStartMenu(Action<string, string> add)
    {
        // WScript.Shell is driven by late-bound COM; if the ProgID is not registered, shortcuts
        // are simply not scanned.
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType == null) return;
        var shell = Activator.CreateInstance(shellType);
        if (shell == null) return;
        try
        {
            // Covers both the all-users and the per-user Start Menu Programs folders, skipping any
            // that are empty or missing.
            var roots = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            }.Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d));

            // IgnoreInaccessible keeps one protected subfolder from ending the whole enumeration.
            var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            foreach (var lnkFile in roots.SelectMany(r => Directory.EnumerateFiles(r, "*.lnk", opts)))
            {
                object? sc = null;
                // Each shortcut's COM object is released in the finally block, even when reading
                // it fails.
                try
                {
                    sc = shellType.InvokeMember("CreateShortcut",
                        System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnkFile });
                    if (sc == null) continue;
                    var target = sc.GetType().InvokeMember("TargetPath",
                        System.Reflection.BindingFlags.GetProperty, null, sc, null) as string;
                    // The shortcut file name becomes the display name; targets that are not
                    // existing .exe files, such as URLs, are rejected in add.
                    add(Path.GetFileNameWithoutExtension(lnkFile), target ?? "");
                }
                catch { }
                finally { if (sc != null) Marshal.ReleaseComObject(sc); }
            }
        }
        finally { Marshal.ReleaseComObject(shell); }
    }

    // ---------- Uninstall kayıt defteri ----------
    private static void ScanUninstall(Action<string, string> add)
    {
        // Reads machine-wide entries in both the 64-bit and 32-bit registry views, plus the
        // current user's entries.
        var hives = new[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.CurrentUser,  RegistryView.Registry64),
        };
        foreach (var (hive, view) in hives)
        {
            try
            {
                using var baseK = RegistryKey.OpenBaseKey(hive, view);
                using var un = baseK.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
                if (un == null) continue;
                foreach (var sub in un.GetSubKeyNames())
                {
                    try
                    {
                        using var k = un.OpenSubKey(sub);
                        if (k == null) continue;
                        var dn = k.GetValue("DisplayName") as string;
                        if (string.IsNullOrWhiteSpace(dn)) continue;
                        // Entries flagged SystemComponent=1 are ones Windows hides from the
                        // installed-programs list, so they are skipped too.
                        if (k.GetValue("SystemComponent") is int sc && sc == 1) continue;

                        var icon = k.GetValue("DisplayIcon") as string;
                        // DisplayIcon is often "path,index"; it is cleaned only for this test, and
                        // add cleans the raw value again.
                        if (!string.IsNullOrWhiteSpace(icon) && CleanPath(icon).EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        { add(dn, icon); continue; }

                        var loc = k.GetValue("InstallLocation") as string;
                        // Without a usable icon, the executable is guessed from the install
                        // folder, after removing surrounding quotes.
                        if (!string.IsNullOrWhiteSpace(loc) && Directory.Exists(loc))
                            add(dn, GuessExe(loc.Trim('"'), dn)!);
                    }
                    catch { }
                }
            }
            catch { }
        }
    }

    // ---------- App Paths ----------
    private static void ScanAppPaths(Action<string, string> add)
    {
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            try
            {
                // Only the 64-bit registry view is read for App Paths.
                using var baseK = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using var ap = baseK.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths");
                if (ap == null) continue;
                foreach (var sub in ap.GetSubKeyNames())
                {
                    try
                    {
                        using var k = ap.OpenSubKey(sub);
                        // The key's default value holds the executable path; the null name makes
                        // add derive a name from version info.
                        add(null!, k?.GetValue(null) as string ?? "");
                    }
                    catch { }
                }
            }
            catch { }
        }
    }

    private static string CleanPath(string p)
    {
        // Environment variables such as %ProgramFiles% are expanded before any quote or comma
        // handling.
        p = Environment.ExpandEnvironmentVariables(p.Trim());
        if (p.StartsWith('"'))
        {
            // For a quoted path, only the text between the first pair of quotes is kept; anything
            // after the closing quote is dropped.
            var end = p.IndexOf('"', 1);
            if (end > 0) p = p.Substring(1, end - 1);
        }
        else
        {
            var comma = p.LastIndexOf(',');
            // Removes a trailing icon index, e.g. "C:\\A\\a.exe,-101" becomes C:\A\a.exe; comma >
            // 3 keeps very early commas in place.
            if (comma > 3 && p.Substring(comma + 1).Trim().TrimStart('-').All(char.IsDigit)) p = p.Substring(0, comma);
        }
        return p.Trim();
    }

    private static string? GuessExe(string folder, string displayName)
    {
        try
        {
            // Only the folder's top level is searched, with uninstallers and similar noise
            // excluded.
            var exes = Directory.GetFiles(folder, "*.exe", SearchOption.TopDirectoryOnly)
                .Where(f => !IsNoise(Path.GetFileNameWithoutExtension(f), null)).ToArray();
            // A single candidate is accepted whatever its name.
            if (exes.Length == 1) return exes[0];
            // Leading letters and digits of the display name, e.g. "Notepad++ 8" gives "Notepad";
            // tokens shorter than 3 characters are not used.
            var token = new string(displayName.TakeWhile(char.IsLetterOrDigit).ToArray());
            if (token.Length >= 3)
            {
                var hit = exes.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Contains(token, StringComparison.OrdinalIgnoreCase));
                if (hit != null) return hit;
            }
        }
        catch { }
        // Ambiguous or unreadable folders give null, which add discards as a blank path.
        return null;
    }

    private static string Describe(string exePath, string fallback)
    {
        try
        {
            var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
            if (!string.IsNullOrWhiteSpace(vi.FileDescription)) return vi.FileDescription.Trim();
            if (!string.IsNullOrWhiteSpace(vi.ProductName)) return vi.ProductName.Trim();
        }
        catch { }
        return fallback;
    }

    private static bool IsNoise(string proc, string? name)
    {
        var pl = proc.ToLowerInvariant();
        var nl = (name ?? "").ToLowerInvariant();
        // Matches uninstaller, crash-reporter and system-host executables by process name, and
        // entries whose display name contains the listed uninstall words.
        return pl.StartsWith("unins") || pl.Contains("uninstall") || pl.Contains("crashpad")
            || pl == "msiexec" || pl == "rundll32"
            || nl.Contains("uninstall") || nl.Contains("kaldır") || nl.Contains("kaldir");
    }
}
