/*
 * Starts the tray application the way the entry point does and exercises its menu, hotkey,
 * selection popup and quick-translate window, reaching private fields and methods through
 * reflection. Start builds a TrayApp and keeps it in _app so Menu can find items in the private
 * tray icon's context menu; most tests that start the app end by clicking the exit item. Window
 * appearance is awaited with PumpUntil, and dialogs shown during a call are captured through
 * AnswerDialogs.
 */
using System.Reflection;
using Xunit;

namespace IxneLio.Tests;

/// <summary>Start-up and the tray's jobs, joined as Program and TrayApp join them.</summary>
public class TrayTests : AppTest
{
    /// <summary>
    /// Looked up by name because its non-public static Main and LogAndShowCrash are called through
    /// reflection.
    /// </summary>
    private static readonly Type Program = typeof(TrayApp).Assembly.GetType("IxneLio.Program")!;
    private TrayApp? _app;

    /// <summary>
    /// Each start gets a new, unsignaled wait handle; hidden is passed straight through to TrayApp.
    /// </summary>
    private TrayApp Start(AppConfig cfg, bool hidden = false) =>
        _app = new TrayApp(cfg, new EventWaitHandle(false, EventResetMode.AutoReset), hidden);

    /// <summary>
    /// Items are matched by display text; First throws when none matches, so a renamed item fails
    /// the test here.
    /// </summary>
    private ToolStripItem Menu(string text) =>
        Field<NotifyIcon>(_app!, "_tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text);

    /// <summary>
    /// Quick windows can exist while hidden, so only a visible one counts.
    /// </summary>
    private QuickForm? VisibleQuick() => Application.OpenForms.OfType<QuickForm>().FirstOrDefault(q => q.Visible);

    /// <summary>
    /// Searches instance and static non-public methods by name alone; GetMethod throws if several
    /// overloads share that name.
    /// </summary>
    private static object? CallPrivate(object target, string name, params object[] args) =>
        target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!.Invoke(target, args);

    [Fact]
    public void AFirstStartAsksForRegistrationAndCancelEndsIt()
    {
        // An unregistered config with the light theme is saved before Main runs, so Main starts
        // from it.
        ConfigManager.Save(Unregistered().With(c => c.Theme = AppTheme.Light));
        var shown = new List<Form>();
        // Each dialog Main shows is recorded and closed at once, standing in for cancelling
        // registration.
        using (AnswerDialogs(d => { shown.Add(d); d.Close(); }))
            Program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { new string[0] });
        // Only the registration form appears and no main window opens, yet the saved light theme
        // is already applied.
        Assert.IsType<RegisterForm>(Assert.Single(shown));
        Assert.Empty(Application.OpenForms.OfType<MainForm>());
        Assert.Equal((AppTheme.Light, Color.FromArgb(243, 246, 251)), (Theme.Current, Theme.Bg));
        // Theme is global state, so it is set back to dark for the tests that follow.
        Theme.Apply(AppTheme.Dark);
    }

    [Fact]
    public void ACrashIsLoggedAndShown()
    {
        var shown = new List<Form>();
        // Dialogs are recorded but not closed here.
        using (AnswerDialogs(shown.Add))
            Program.GetMethod("LogAndShowCrash", BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, new object[] { new InvalidOperationException("beklenmedik durum") });
        // The crash log is written under the test AppData folder, in an IxneLio subfolder.
        Assert.Contains("beklenmedik durum", File.ReadAllText(Path.Combine(AppData, "IxneLio", "crash.log")));
        Assert.Single(shown);
    }

    [Fact]
    public void TheTrayMenuOpensTheWindowsAndClosingHidesToTheTray()
    {
        // Started hidden, so the main window exists but stays invisible until the menu opens it.
        Start(Registered(), hidden: true);
        var main = Field<MainForm>(_app!, "_main");
        Assert.False(main.Visible);
        Menu("Ana Pencereyi Aç").PerformClick();
        Assert.True(main.Visible);

        // Closing the main window hides it instead of disposing it, and sets _hintShown.
        main.Close();
        Assert.False(main.Visible);
        Assert.False(main.IsDisposed);
        Assert.True(Field<bool>(_app!, "_hintShown"));

        Menu("Hızlı Çeviri").PerformClick();
        PumpUntil(() => VisibleQuick() != null);

        var dialogs = new List<Form>();
        using (AnswerDialogs(d => { dialogs.Add(d); d.Close(); }))
            Menu("Ayarlar").PerformClick();
        Assert.IsType<SettingsForm>(Assert.Single(dialogs));

        bool ended = false;
        // Exit must raise ThreadExit, hide the tray icon and leave no quick window visible.
        _app!.ThreadExit += (_, _) => ended = true;
        var tray = Field<NotifyIcon>(_app, "_tray");
        Menu("Çıkış").PerformClick();
        Assert.True(ended);
        Assert.False(tray.Visible);
        Assert.Null(VisibleQuick());
    }

    [Fact]
    public void TheHotkeyGrabsTheSelectionLogsTheAppAndOpensTheQuickWindow()
    {
        Start(Registered());
        var hotkey = Field<HotkeyWindow>(_app!, "_hotkey");
        // Sends a WM_HOTKEY (0x0312) message straight into the hotkey window's WndProc, as the
        // system would on a key press.
        CallPrivate(hotkey, "WndProc", Message.Create(hotkey.Handle, 0x0312, (IntPtr)0x1A7, IntPtr.Zero));
        PumpUntil(() => VisibleQuick() != null);

        // No other app exists here: the foreground window is the program's own, and nothing new is copied.
        var quick = VisibleQuick()!;
        Assert.Equal("", Find<TextBox>(quick, t => !t.ReadOnly).Text);
        // The grab writes exactly one log line, a timestamp, a pipe, then the app entry, and
        // RecentFromLog reads that line back as the test process.
        var line = File.ReadAllLines(SelectionGrabber.RecentLogPath).Single();
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\|.+ \| ", line);
        string process = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
        Assert.Equal(process, InstalledApps.RecentFromLog().Single().Process);
        Menu("Çıkış").PerformClick();
    }

    [Fact]
    public void ThePopupButtonOpensTheQuickWindowButNeverOverTheProgramsOwnWindows()
    {
        // The selection popup is switched on through the config before start.
        Start(Registered().With(c => c.SelectionPopup = true));
        var popup = Field<SelectionPopup>(_app!, "_selPopup");
        Assert.True(popup.Enabled);
        // IsWatched is false while the program's own window is in front, so the button is shown
        // directly with ShowAt.
        Assert.False((bool)CallPrivate(popup, "IsWatched")!);

        CallPrivate(popup, "ShowAt", new Point(200, 200));
        // Searches the control tree of every open form for the visible button that ShowAt
        // displayed.
        var button = Application.OpenForms.Cast<Form>().SelectMany(All).OfType<ModernButton>().First(b => b.Text == "Çevir" && b.Visible);
        button.PerformClick();
        PumpUntil(() => VisibleQuick() != null);
        // After the quick window opens, the popup button is hidden again.
        Assert.False(button.Visible);
        Menu("Çıkış").PerformClick();
    }

    [Fact]
    public void TheQuickWindowTranslatesAndHandsTheTextToTheMainWindow()
    {
        Start(Registered());
        Menu("Hızlı Çeviri").PerformClick();
        PumpUntil(() => VisibleQuick() != null);
        var quick = VisibleQuick()!;
        Find<TextBox>(quick, t => !t.ReadOnly).Text = "قال رسول الله";
        Click(quick, "Çevir");
        // Waits for the read-only output box to hold the expected text; the word panel then has
        // one control for each of the three tokens.
        PumpUntil(() => Find<TextBox>(quick, t => t.ReadOnly).Text == "qal rswl allh");
        Assert.Equal(3, Find<FlowLayoutPanel>(quick).Controls.Count);

        // Handing off hides the quick window and fills the main window's input with the same text,
        // then its output is awaited.
        Click(quick, "Ana Pencerede Aç");
        Assert.False(quick.Visible);
        var main = Field<MainForm>(_app!, "_main");
        PumpUntil(() => Find<TextBox>(main, t => t.ReadOnly).Text == "qal rswl allh");
        Assert.Equal("قال رسول الله", Find<TextBox>(main, t => !t.ReadOnly).Text);

        // ShowForText(null) after a text leaves the input empty and the translate button enabled.
        quick.ShowForText("قال");
        quick.ShowForText(null);
        Assert.Equal("", Find<TextBox>(quick, t => !t.ReadOnly).Text);
        Assert.True(Find<ModernButton>(quick, b => b.Text == "Çevir").Enabled);
        // The ✕ button hides the quick window.
        Click(quick, "✕");
        Assert.False(quick.Visible);
        Menu("Çıkış").PerformClick();
    }
}
