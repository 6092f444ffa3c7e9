namespace IxneLio;

/// <summary>The small translate window that the hotkey, the tray and the selection popup open by
/// the cursor. Closing it only hides it; CloseForReal ends it.</summary>
public class QuickForm : Form
{
    private const int WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 2;
    private readonly AppConfig _cfg;
    private readonly TextBox txtSource, txtResult;
    private readonly FlowLayoutPanel flowWords;
    private readonly ModernButton btnTranslate, btnLang;
    private readonly Label lblStatus;
    private bool _reallyClose;
    /// <summary>Bumped by every translation, so one that returns after a newer one drops its result.</summary>
    private int _ver;

    public event Action? TokenInvalid;
    public event Action<string>? OpenInMainRequested;

    public QuickForm(AppConfig cfg)
    {
        _cfg = cfg;
        Text = "Mütercim — Hızlı Çeviri";
        Icon = Theme.AppIcon;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        Size = new Size(480, 460);
        BackColor = Theme.Border;
        ForeColor = Theme.Text;
        Font = Theme.UI(10F);
        KeyPreview = true;
        Padding = new Padding(1);

        var header = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Theme.Surface, Padding = new Padding(12, 6, 8, 6) };
        var title = new Label { Text = "Hızlı Çeviri", Dock = DockStyle.Left, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.UI(10.5F, FontStyle.Bold) };
        var btnClose = new ModernButton { Text = "✕", Kind = BtnKind.Ghost, Dock = DockStyle.Right, Width = 32 };
        btnClose.Click += (_, _) => HideQuick();
        btnLang = UiKit.CreateLangPicker(_cfg);
        btnLang.Dock = DockStyle.Right;
        header.Controls.AddRange(new Control[] { title, btnLang, btnClose });
        // Dragging the header moves the borderless window.
        MouseEventHandler drag = (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            Native.ReleaseCapture();
            Native.SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
        };
        header.MouseDown += drag;
        title.MouseDown += drag;

        var body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(12, 10, 12, 8) };
        txtSource = new TextBox { Dock = DockStyle.Top, Height = 96, Multiline = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Card, ForeColor = Theme.Text };
        txtSource.TextChanged += (_, _) => UiKit.StyleSource(txtSource, _cfg.FontSize);
        txtSource.KeyDown += async (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await TranslateAsync(); }
        };
        var buttons = new Panel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(0, 8, 0, 4) };
        btnTranslate = new ModernButton { Text = "Çevir", Kind = BtnKind.Primary, Dock = DockStyle.Right, AutoFit = true };
        btnTranslate.Click += async (_, _) => await TranslateAsync();
        var btnMain = new ModernButton { Text = "Ana Pencerede Aç", Kind = BtnKind.Ghost, Dock = DockStyle.Left, AutoFit = true };
        btnMain.Click += (_, _) =>
        {
            string text = txtSource.Text;
            HideQuick();
            OpenInMainRequested?.Invoke(text);
        };
        buttons.Controls.AddRange(new Control[] { btnTranslate, btnMain });
        txtResult = new TextBox { Dock = DockStyle.Top, Height = 96, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Card, ForeColor = Theme.Text };
        flowWords = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.RightToLeft, BackColor = Theme.Bg };
        lblStatus = new Label { Dock = DockStyle.Bottom, Height = 22, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.UI(9F), ForeColor = Theme.Muted };
        // Docked controls are laid out in reverse order of adding: Fill first, then the top rows from the bottom up.
        body.Controls.AddRange(new Control[] { flowWords, lblStatus, txtResult, buttons, txtSource });

        Controls.Add(body);
        Controls.Add(header);
        ApplyConfig();
    }

    public void ApplyConfig()
    {
        btnLang.Text = _cfg.Language;
        txtResult.Font = Theme.UI(_cfg.FontSize);
        UiKit.StyleSource(txtSource, _cfg.FontSize);
    }

    /// <summary>Shows the window by the cursor; a text is translated at once, none leaves an empty box.</summary>
    public void ShowForText(string? text)
    {
        var cursor = Cursor.Position;
        var area = Screen.FromPoint(cursor).WorkingArea;
        Location = new Point(
            Math.Max(area.Left, Math.Min(cursor.X + 16, area.Right - Width)),
            Math.Max(area.Top, Math.Min(cursor.Y + 16, area.Bottom - Height)));
        Show();
        Activate();
        Native.SetForegroundWindow(Handle);
        txtSource.Text = text?.Trim() ?? "";
        txtSource.Focus();
        if (txtSource.TextLength > 0) _ = TranslateAsync();
        else
        {
            // A translation still running drops its result, so it will not enable the button again.
            _ver++;
            btnTranslate.Enabled = true;
            txtResult.Clear();
            UiKit.RenderChips(flowWords, new List<WordEntry>(), _cfg.FontSize, null);
            lblStatus.Text = "Çevrilecek metni yazın ve Ctrl+Enter'a basın.";
        }
    }

    private async Task TranslateAsync()
    {
        string text = txtSource.Text.Trim();
        if (text.Length == 0) return;
        int my = ++_ver;
        btnTranslate.Enabled = false;
        lblStatus.ForeColor = Theme.Accent;
        lblStatus.Text = "Çevriliyor...";
        var result = await TranslatorService.TranslateAsync(text, _cfg);
        if (my != _ver) return;
        btnTranslate.Enabled = true;
        if (!result.Success)
        {
            lblStatus.ForeColor = Theme.Danger;
            lblStatus.Text = "Hata: " + result.Error;
            if (result.TokenInvalidated)
            {
                MessageBox.Show(this, result.Error, "Mütercim", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                HideQuick();
                TokenInvalid?.Invoke();
            }
            return;
        }
        txtResult.Text = result.Translation;
        UiKit.RenderChips(flowWords, result.Words, _cfg.FontSize, entry =>
        {
            UiKit.CopyWord(entry);
            lblStatus.ForeColor = Theme.Success;
            lblStatus.Text = $"“{entry.Vocalized}” panoya kopyalandı.";
        });
        lblStatus.ForeColor = Theme.Success;
        lblStatus.Text = result.Words.Count > 0 ? $"{result.Words.Count} kelime çözümlendi." : "Tam metin çevirisi tamamlandı.";
    }

    public void HideQuick() => Hide();

    public void CloseForReal()
    {
        _reallyClose = true;
        Close();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape) { e.Handled = true; HideQuick(); return; }
        base.OnKeyDown(e);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_reallyClose && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            HideQuick();
            return;
        }
        base.OnFormClosing(e);
    }
}
