/*
 * Keeps one palette for the whole process in static properties that windows read when they build
 * their controls. The static constructor applies Dark, so the colours are set before anything
 * first reads them, and each Apply call sets Current and all ten colours together from a single
 * dark-or-light choice. CreateMenu builds context menus whose renderer looks up the palette
 * through the nested colour table. StyleWindow asks the Desktop Window Manager to draw a form's
 * title bar dark or light.
 */
using System.Runtime.InteropServices;

namespace IxneLio;

/// <summary>The colour palette, fonts and icon every window reads. Apply picks Dark or Light once
/// at start, before any window is built.</summary>
public static class Theme
{
    public static AppTheme Current { get; private set; }
    public static Color Bg { get; private set; }
    public static Color Surface { get; private set; }
    public static Color Card { get; private set; }
    public static Color Border { get; private set; }
    public static Color Text { get; private set; }
    public static Color Muted { get; private set; }
    public static Color Accent { get; private set; }
    public static Color AccentSoft { get; private set; }
    public static Color Success { get; private set; }
    public static Color Danger { get; private set; }

    /// <summary>The program's art is missing: the system's plain application icon stands in.</summary>
    public static Icon AppIcon => SystemIcons.Application;

    /// <summary>
    /// Without this call every Color property would stay Color.Empty until some code called Apply.
    /// </summary>
    static Theme() => Apply(AppTheme.Dark);

    /// <summary>
    /// Nothing tells existing windows about a change. Controls keep the colours they copied when
    /// built, while the menu colour table reads the new values the next time it paints.
    /// </summary>
    public static void Apply(AppTheme theme)
    {
        Current = theme;
        // Any value other than AppTheme.Dark selects the light palette.
        bool dark = theme == AppTheme.Dark;
        Bg = dark ? Color.FromArgb(15, 19, 28) : Color.FromArgb(243, 246, 251);
        Surface = dark ? Color.FromArgb(22, 27, 39) : Color.White;
        Card = dark ? Color.FromArgb(28, 34, 48) : Color.White;
        Border = dark ? Color.FromArgb(48, 57, 77) : Color.FromArgb(217, 224, 235);
        Text = dark ? Color.FromArgb(230, 235, 244) : Color.FromArgb(22, 28, 40);
        Muted = dark ? Color.FromArgb(139, 150, 172) : Color.FromArgb(98, 108, 128);
        Accent = dark ? Color.FromArgb(90, 140, 240) : Color.FromArgb(59, 110, 226);
        AccentSoft = dark ? Color.FromArgb(140, 178, 250) : Color.FromArgb(37, 88, 200);
        Success = dark ? Color.FromArgb(52, 168, 110) : Color.FromArgb(22, 140, 84);
        Danger = dark ? Color.FromArgb(232, 92, 92) : Color.FromArgb(206, 52, 52);
    }

    /// <summary>
    /// Each call creates a new Font, which is IDisposable, so the caller owns it.
    /// </summary>
    public static Font UI(float size, FontStyle style = FontStyle.Regular) => new("Segoe UI", size, style);

    /// <summary>A context menu in the palette's colours, for the tray icon and the language picker.</summary>
    public static ContextMenuStrip CreateMenu() => new()
    {
        BackColor = Surface,
        ForeColor = Text,
        Font = UI(10F),
        ShowImageMargin = false,
        Renderer = new ToolStripProfessionalRenderer(new MenuColors()),
    };

    /// <summary>
    /// Each override reads the static property on every call, so a menu's drop-down, borders, hover
    /// and separators follow the palette current at paint time. Colours not overridden here keep
    /// ProfessionalColorTable's defaults.
    /// </summary>
    private sealed class MenuColors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Surface;
        public override Color MenuBorder => Border;
        public override Color MenuItemBorder => Accent;
        public override Color MenuItemSelected => Card;
        public override Color SeparatorDark => Border;
        public override Color SeparatorLight => Surface;
    }

    /// <summary>
    /// The call returns an HRESULT that StyleWindow does not read.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    /// <summary>Turns the window's title bar dark or light.</summary>
    public static void StyleWindow(Form form, bool dark)
    {
        // In the Windows SDK's DWMWINDOWATTRIBUTE enum, 20 is the immersive dark mode attribute.
        const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        int on = dark ? 1 : 0;
        // Reading form.Handle creates the native window if it does not exist yet. The value passed
        // is a 4-byte int holding 1 or 0.
        DwmSetWindowAttribute(form.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int));
    }
}
