/*
 * Runs the tray application: one ApplicationContext wires the main window, a lazily created
 * quick-translate window, the global hotkey, the selection popup and the tray menu to the same
 * AppConfig instance. A hotkey press, popup click or menu item optionally grabs the selected text
 * and hands it to the quick window. The settings dialog works on that same config, and on OK every
 * component re-reads it. Closing the main window or choosing Exit runs ExitApp once, which tears
 * down the tray, hotkey and popup and ends the message loop.
 */
using System.Drawing;
using System.Windows.Forms;

namespace IxneLio;

/// <summary>Owns the lifecycle: tray icon, global hotkey, selection popup and the windows.</summary>
public sealed class TrayApp : ApplicationContext
{
    private readonly AppConfig _cfg;
    private readonly NotifyIcon _tray;
    private readonly MainForm _main;
    private readonly HotkeyWindow _hotkey = new();
    private readonly SelectionPopup _selPopup = new();
    /// <summary>
    /// Never shown; exists only so the thread-pool wait callback has a control to BeginInvoke onto.
    /// </summary>
    private readonly Control _invoker = new(); // gives the background threads a window to marshal onto
    private QuickForm? _quick;
    /// <summary>
    /// OnHotkeyAsync awaits the selection grab, so a second press could otherwise start a parallel
    /// run before the first finishes.
    /// </summary>
    private bool _busy; // only one hotkey press handled at a time
    /// <summary>
    /// ExitApp can be reached from both the tray menu and the main form's FormClosed event; this
    /// makes the teardown run once.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// The hidden-to-tray balloon appears only on the first hide of each run.
    /// </summary>
    private bool _hintShown;

    public TrayApp(AppConfig cfg, EventWaitHandle showEvent, bool startHidden)
    {
        _cfg = cfg;
        // Reading Handle forces the window handle to be created here on the UI thread. BeginInvoke
        // from the pool thread needs that handle to exist.
        _ = _invoker.Handle;

        _main = new MainForm(_cfg);
        _main.SettingsRequested += () => OpenSettings(_main);
        _main.HiddenToTray += OnHiddenToTray;
        // Closing the main window ends the whole application, not just the window.
        _main.FormClosed += (_, _) => ExitApp();

        var menu = Theme.CreateMenu();
        menu.Items.Add(MenuItem("Ana Pencereyi Aç", ShowMain));
        menu.Items.Add(MenuItem("Hızlı Çeviri", () => ShowQuickAsync(false)));
        menu.Items.Add(MenuItem("Ayarlar", () => OpenSettings(null)));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(MenuItem("Çıkış", ExitApp));

        _tray = new NotifyIcon { Icon = Theme.AppIcon, Visible = true, ContextMenuStrip = menu };
        _tray.DoubleClick += (_, _) => ShowMain();
        UpdateTrayText();

        // The returned task is discarded; OnHotkeyAsync catches everything, so nothing escapes
        // unobserved.
        _hotkey.Pressed += () => OnHotkeyAsync();
        RegisterHotkey();

        _selPopup.TranslateClicked += () => ShowQuickAsync(true);
        // Passed as a delegate so the popup reads the current app list each time, including after
        // settings change it.
        _selPopup.AppFilter = () => _cfg.SelectionPopupApps;
        _selPopup.Enabled = _cfg.SelectionPopup;

        // A second launch signals this instance to come to the front. The wait is registered on a
        // thread-pool thread, so the show is marshalled back onto the UI thread.
        ThreadPool.RegisterWaitForSingleObject(showEvent, (_, _) =>
        {
            // Exceptions from BeginInvoke are swallowed so the pool callback never throws. The
            // false passed below keeps the wait registered for every later signal.
            try { _invoker.BeginInvoke(ShowMain); } catch { }
        }, null, Timeout.Infinite, false);

        if (!startHidden) ShowMain();
    }

    private static ToolStripMenuItem MenuItem(string text, Action onClick)
    {
        var item = new ToolStripMenuItem(text) { Padding = new Padding(4, 5, 4, 5) };
        item.Click += (_, _) => onClick();
        return item;
    }

    private void UpdateTrayText() =>
        _tray.Text = _cfg.HotkeyEnabled ? $"Mütercim — {_cfg.Hotkey}" : "Mütercim";

    private void RegisterHotkey()
    {
        // Refreshed first so the tray tooltip matches the setting even when registration fails or
        // the hotkey is off.
        UpdateTrayText();
        if (!_cfg.HotkeyEnabled) { _hotkey.Unregister(); return; }
        // A failed registration only shows a warning; the app keeps running without a hotkey.
        if (!_hotkey.Register(_cfg.Hotkey))
        {
            _tray.ShowBalloonTip(5000, "Kısayol kaydedilemedi",
                $"{_cfg.Hotkey} başka bir uygulama tarafından kullanılıyor olabilir. Ayarlar'dan farklı bir kısayol seçin.",
                ToolTipIcon.Warning);
        }
    }

    private QuickForm GetQuick()
    {
        // A single instance is reused, so its event handlers are attached only once.
        if (_quick != null) return _quick;
        _quick = new QuickForm(_cfg);
        _quick.TokenInvalid += () => { ShowMain(); _main.ReRegisterUser(); };
        _quick.OpenInMainRequested += text => { ShowMain(); _main.LoadText(text, translate: true); };
        return _quick;
    }

    // ── translation actions ────────────────────────────────────────────────

    private async Task OnHotkeyAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            var q = GetQuick();
            // A second press while it is already showing acts as a toggle.
            if (q.Visible && q.ContainsFocus) { q.HideQuick(); return; }

            // When capture is off, or the grab yields nothing, the quick window opens with null
            // text.
            string? sel = _cfg.CaptureSelection ? await GrabSelectionOrWarnAsync() : null;
            q.ShowForText(sel);
        }
        catch { /* never surface an exception through the hotkey handler */ }
        finally { _busy = false; }
    }

    private async Task ShowQuickAsync(bool captureSelection)
    {
        try
        {
            // True when triggered by the selection popup's button; false from the tray menu.
            string? sel = captureSelection ? await GrabSelectionOrWarnAsync() : null;
            GetQuick().ShowForText(sel);
        }
        catch { }
    }

    private async Task<string?> GrabSelectionOrWarnAsync()
    {
        string? text = await SelectionGrabber.GrabAsync();
        // A null result alone is not a warning case; the balloon appears only when privilege
        // blocking is also detected. The null is still returned.
        if (text == null && SelectionGrabber.IsBlockedByAdminPrivilege())
        {
            _tray.ShowBalloonTip(5000, "Yönetici Yetkisi Gerekli",
                "Şamile yönetici olarak çalıştığı için metin kopyalanamıyor. Mütercim'i kapatıp sağ tıklayarak 'Yönetici olarak çalıştır' ile açın.",
                ToolTipIcon.Warning);
        }
        return text;
    }

    private void ShowMain() => _main.ShowAndActivate();

    private void OnHiddenToTray()
    {
        if (_hintShown) return;
        _hintShown = true;
        string how = _cfg.HotkeyEnabled
            ? $"Arka planda çalışıyor. Hızlı çeviri için {_cfg.Hotkey} tuşlarına basın."
            : "Arka planda çalışıyor. Tepsi simgesinden açabilirsiniz.";
        _tray.ShowBalloonTip(3500, "Mütercim", how, ToolTipIcon.Info);
    }

    // ── settings ───────────────────────────────────────────────────────────

    private void OpenSettings(Form? owner)
    {
        using var dlg = new SettingsForm(_cfg);
        // The dialog is owned by the given form only if that form is visible; otherwise it opens
        // unowned. Anything but OK leaves every component untouched.
        if ((owner != null && owner.Visible ? dlg.ShowDialog(owner) : dlg.ShowDialog()) != DialogResult.OK)
            return;

        // Pushes the values held in the shared config to startup registration, hotkey, popup and
        // both windows.
        Startup.Set(_cfg.StartWithWindows);
        RegisterHotkey();
        _selPopup.Enabled = _cfg.SelectionPopup;
        _main.ApplyConfig();
        _quick?.ApplyConfig();
    }

    private void ExitApp()
    {
        if (_exiting) return;
        _exiting = true;
        // Set before any window closes, so the main form's closing logic sees that a real exit is
        // in progress.
        _main.ReallyExit = true;
        _hotkey.Dispose();
        _selPopup.Dispose();
        // Hiding before Dispose takes the icon out of the notification area right away.
        _tray.Visible = false;
        _tray.Dispose();
        _quick?.CloseForReal();
        ExitThread();
    }
}
