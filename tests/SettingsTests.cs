/*
 * Drives SettingsForm either directly or through the tray menu. Results are then read back from
 * ConfigManager, the current user's registry Run key and, by reflection, private fields of
 * TrayApp. Other tests cover how InstalledApps.RecentFromLog reads the selection log, the defaults
 * and round trip of the config file, and HotkeyWindow's shortcut parser. Registry entries the
 * tests write are removed again: Startup.Set(false) removes the Run value, and the uninstall key
 * is deleted in a finally block.
 */
using Microsoft.Win32;
using Xunit;

namespace IxneLio.Tests;

/// <summary>The settings dialog, the app lists it offers, the config file and the shortcut parser.</summary>
public class SettingsTests : AppTest
{
    /// <summary>
    /// This is the same key Startup writes to.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static CheckBox Check(Form f, string text) => Find<CheckBox>(f, c => c.Text == text);
    private static TextBox HotkeyBox(Form f) => Find<TextBox>(f);

    [Fact]
    public void OkSavesTheSettingsAndTheTrayPutsThemInForce()
    {
        var app = new TrayApp(Registered(), new EventWaitHandle(false, EventResetMode.AutoReset), false);
        // The handler fills the settings dialog once it shows as a modal form. The tray menu's
        // "Ayarlar" item, clicked inside the using block, is what opens it.
        using (AnswerDialogs(d =>
        {
            HotkeyBox(d).Text = "Ctrl+Alt+Q";
            Check(d, "Metin seçilince \"Çevir\" düğmesini göster").Checked = true;
            Check(d, "Sistemle birlikte başlat").Checked = true;
            Find<ComboBox>(d).SelectedItem = "English";
            Click(d, "Kaydet");
        }))
            Field<NotifyIcon>(app, "_tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "Ayarlar").PerformClick();

        var saved = ConfigManager.Load();
        Assert.Equal(("Ctrl+Alt+Q", true, true, "English"), (saved.Hotkey, saved.SelectionPopup, saved.StartWithWindows, saved.Language));
        // The tray text and the main window's label already show the new shortcut after saving,
        // without a restart.
        Assert.Equal("Mütercim — Ctrl+Alt+Q", Field<NotifyIcon>(app, "_tray").Text);
        Assert.Contains(All(Field<MainForm>(app, "_main")).OfType<Label>(), l => l.Text.Contains("Hızlı çeviri: Ctrl+Alt+Q"));
        Assert.True(Field<SelectionPopup>(app, "_selPopup").Enabled);
        using (var run = Registry.CurrentUser.OpenSubKey(RunKey)!)
            Assert.EndsWith("\" --tray", (string)run.GetValue("IxneLio")!);
        Startup.Set(false);
        using (var run = Registry.CurrentUser.OpenSubKey(RunKey)!)
            Assert.Null(run.GetValue("IxneLio"));
    }

    [Fact]
    public void CancelChangesNothingAndABadShortcutIsRefused()
    {
        var cfg = new AppConfig();
        var dlg = new SettingsForm(cfg);
        dlg.Show();
        Check(dlg, "Kapatınca tepsiye küçült").Checked = false;
        Click(dlg, "İptal");
        // Cancel leaves the default true in cfg, and no config file is written.
        Assert.True(cfg.CloseToTray);
        Assert.False(File.Exists(ConfigManager.FilePath));

        dlg = new SettingsForm(cfg);
        dlg.Show();
        // "Ctrl+" has a modifier but no key. Kaydet then keeps the dialog open, and none of the
        // changes, not even the checkbox, reach cfg.
        HotkeyBox(dlg).Text = "Ctrl+";
        Check(dlg, "Kapatınca tepsiye küçült").Checked = false;
        Click(dlg, "Kaydet");
        Assert.Equal(DialogResult.None, dlg.DialogResult);
        Assert.Contains(All(dlg).OfType<Label>(), l => l.Text.Contains("geçerli bir kısayol değil"));
        Assert.Equal(("Ctrl+Shift+T", true), (cfg.Hotkey, cfg.CloseToTray));
    }

    [Fact]
    public void TheAppListOffersRecentAndInstalledAppsAndKeepsThePicks()
    {
        string exe = Path.Combine(AppData, "ornekprogram.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(SelectionGrabber.RecentLogPath)!);
        File.WriteAllText(exe, "");
        // Log lines have the form "time|process | title". winword's entry is the newer of the two.
        File.WriteAllLines(SelectionGrabber.RecentLogPath, new[] { "2026-12-01 10:00:00|notepad | Not", "2026-12-02 10:00:00|winword | Rapor" });
        const string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\IxneLioTestApp";
        using (var k = Registry.CurrentUser.CreateSubKey(key))
        {
            k.SetValue("DisplayName", "Örnek Program");
            k.SetValue("DisplayIcon", exe + ",0");
        }
        try
        {
            var cfg = new AppConfig();
            var dlg = new SettingsForm(cfg);
            dlg.Show();
            var apps = Find<ComboBox>(dlg, c => c.DropDownStyle == ComboBoxStyle.DropDown);
            // The list fills asynchronously. Three items means the two recent apps plus at least
            // one installed app.
            PumpUntil(() => apps.Items.Count >= 3);
            var offered = apps.Items.Cast<InstalledApp>().ToList();
            // winword is dated a day later than notepad, so it comes first.
            Assert.Equal(new[] { "winword", "notepad" }, offered.Take(2).Select(a => a.Process));
            // The process name is taken from DisplayIcon: the path without ",0" and without the
            // .exe extension.
            Assert.Contains(offered, a => a.Name == "Örnek Program" && a.Process == "ornekprogram");

            apps.SelectedItem = offered.Last(a => a.Process == "ornekprogram");
            Click(dlg, "Ekle");
            apps.Text = "firefox";
            Click(dlg, "Ekle");
            var list = Find<ListBox>(dlg);
            // Index 0 is ornekprogram, the first one added, so after Kaldır only the typed
            // "firefox" is saved.
            list.SelectedIndex = 0;
            Click(dlg, "Kaldır");
            Click(dlg, "Kaydet");
            Assert.Equal(new[] { "firefox" }, cfg.SelectionPopupApps);
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(key); }
    }

    [Fact]
    public void TheRecentLogGivesEachAppOnceNewestFirstWithoutNoise()
    {
        // With no log file the result is empty.
        Assert.Empty(InstalledApps.RecentFromLog());
        Directory.CreateDirectory(Path.GetDirectoryName(SelectionGrabber.RecentLogPath)!);
        File.WriteAllLines(SelectionGrabber.RecentLogPath, new[]
        {
            "2026-12-01 10:00:00|notepad | Eski başlık",
            "2026-12-03 10:00:00|notepad | Yeni başlık",
            "2026-12-02 10:00:00|winword | Rapor",
            "2026-12-02 10:00:00|winword | Aynı anda",
            "bozuk satır",
            "|zamansız",
            "2026-12-04 10:00:00|unins000 | Kaldır",
            "2026-12-05 10:00:00 | notepad | Boşluklu satır",
            "dün|eskiprogram",
        });
        var apps = InstalledApps.RecentFromLog();
        // In the expected result, notepad appears once, from its newest line dated the 5th; spaces
        // around the bars are trimmed and its title becomes the name. winword keeps "Rapor" from
        // the first of its two lines with the same time. "bozuk satır", "|zamansız" and unins000
        // are dropped. "dün|eskiprogram" stays, uses its process as its name, and comes last.
        Assert.Equal(new[] { ("Boşluklu satır", "notepad"), ("Rapor", "winword"), ("eskiprogram", "eskiprogram") },
            apps.Select(a => (a.Name, a.Process)));
        // The argument caps how many apps are returned.
        Assert.Equal(2, InstalledApps.RecentFromLog(2).Count);
    }

    [Fact]
    public void TheConfigFileRoundTripsAndAMissingOrBrokenOneGivesTheDefaults()
    {
        var fresh = ConfigManager.Load();
        // These are the defaults when no config file exists.
        Assert.Equal(("Türkçe", AppTheme.Dark, true, ""), (fresh.Language, fresh.Theme, fresh.HotkeyEnabled, fresh.AccessCode));
        Assert.StartsWith("http://localhost", fresh.ServerUrl);

        ConfigManager.Save(new AppConfig { Theme = AppTheme.Light, FontSize = 17, SelectionPopupApps = { "notepad" }, Username = "Ömer" });
        // The enum is stored by name, not by number.
        Assert.Contains("\"Light\"", File.ReadAllText(ConfigManager.FilePath));
        var loaded = ConfigManager.Load();
        Assert.Equal((AppTheme.Light, 17F, "notepad", "Ömer"), (loaded.Theme, loaded.FontSize, loaded.SelectionPopupApps.Single(), loaded.Username));

        // A file that is not valid JSON gives the defaults instead of an exception.
        File.WriteAllText(ConfigManager.FilePath, "{ bozuk");
        Assert.Equal(AppTheme.Dark, ConfigManager.Load().Theme);
    }

    [Fact]
    public void AShortcutNeedsModifiersAndExactlyOneKey()
    {
        using var hotkey = new HotkeyWindow();
        foreach (var good in new[] { "Ctrl+Shift+T", "alt + F5", "Ctrl+Alt+5" })
            Assert.True(hotkey.Register(good), good);
        foreach (var bad in new[] { "T", "Ctrl+", "Ctrl+Shift+T+Y", "Ctrl+Banana", "Ctrl+Shift", "" })
            Assert.False(hotkey.Register(bad), bad);
        Assert.True(HotkeyWindow.TryParse("Ctrl+Alt+5", out uint mods, out Keys key));
        // For RegisterHotKey, MOD_ALT is 1 and MOD_CONTROL is 2, so Ctrl+Alt gives 3. The digit 5
        // parses as Keys.D5.
        Assert.Equal((3u, Keys.D5), (mods, key));
    }
}
