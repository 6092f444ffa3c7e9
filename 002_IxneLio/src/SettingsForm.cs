namespace IxneLio;

/// <summary>Edits the shared config. Nothing is changed or saved until OK; the caller applies it then.</summary>
public class SettingsForm : Form
{
    private readonly AppConfig _cfg;
    private readonly ComboBox cmbLang, cmbTheme, cmbApp;
    private readonly CheckBox chkHotkey, chkCapture, chkPopup, chkStartup, chkTray;
    private readonly TextBox txtHotkey;
    private readonly ListBox lstApps;
    private readonly Label lblError;

    public SettingsForm(AppConfig cfg)
    {
        _cfg = cfg;
        Text = "Mütercim — Ayarlar";
        Icon = Theme.AppIcon;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(520, 650);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        Font = Theme.UI(10F);

        int y = 20;
        Label Caption(string text, int height = 24)
        {
            var label = new Label { Text = text, Location = new Point(24, y), Size = new Size(472, height), ForeColor = Theme.Muted };
            Controls.Add(label);
            y += height;
            return label;
        }
        T Add<T>(T control, int height, int x = 24, int width = 472) where T : Control
        {
            control.Location = new Point(x, y);
            control.Size = new Size(width, height);
            control.BackColor = control is CheckBox ? Theme.Bg : Theme.Card;
            control.ForeColor = Theme.Text;
            Controls.Add(control);
            y += height + 8;
            return control;
        }

        Caption("Çeviri dili");
        cmbLang = Add(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 28);
        cmbLang.Items.AddRange(TranslatorService.Langs.Keys.ToArray<object>());
        cmbLang.SelectedItem = TranslatorService.Langs.ContainsKey(cfg.Language) ? cfg.Language : "Türkçe";

        Caption("Tema (bir sonraki açılışta uygulanır)");
        cmbTheme = Add(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 28);
        cmbTheme.Items.AddRange(new object[] { "Koyu", "Açık" });
        cmbTheme.SelectedIndex = cfg.Theme == AppTheme.Light ? 1 : 0;

        chkHotkey = Add(new CheckBox { Text = "Genel kısayol", Checked = cfg.HotkeyEnabled }, 26, width: 200);
        y -= 34;
        txtHotkey = Add(new TextBox { Text = cfg.Hotkey, BorderStyle = BorderStyle.FixedSingle }, 26, 236, 260);
        chkCapture = Add(new CheckBox { Text = "Kısayolda seçili metni kopyala", Checked = cfg.CaptureSelection }, 26);
        chkPopup = Add(new CheckBox { Text = "Metin seçilince \"Çevir\" düğmesini göster", Checked = cfg.SelectionPopup }, 26);

        Caption("Düğmenin çıkacağı uygulamalar (boş liste: tümü)");
        lstApps = Add(new ListBox { BorderStyle = BorderStyle.FixedSingle }, 110);
        lstApps.Items.AddRange(cfg.SelectionPopupApps.ToArray<object>());
        cmbApp = Add(new ComboBox { DropDownStyle = ComboBoxStyle.DropDown }, 28, width: 290);
        y -= 36;
        var btnAdd = Add(new ModernButton { Text = "Ekle" }, 28, 322, 84);
        y -= 36;
        var btnRemove = Add(new ModernButton { Text = "Kaldır" }, 28, 412, 84);
        btnAdd.Click += (_, _) => AddApp();
        btnRemove.Click += (_, _) => { if (lstApps.SelectedIndex >= 0) lstApps.Items.RemoveAt(lstApps.SelectedIndex); };

        chkStartup = Add(new CheckBox { Text = "Sistemle birlikte başlat", Checked = cfg.StartWithWindows }, 26);
        chkTray = Add(new CheckBox { Text = "Kapatınca tepsiye küçült", Checked = cfg.CloseToTray }, 26);
        lblError = Caption("", 40);
        lblError.ForeColor = Theme.Danger;

        var btnOk = new ModernButton { Text = "Kaydet", Kind = BtnKind.Primary, Location = new Point(306, ClientSize.Height - 56), Size = new Size(92, 36) };
        var btnCancel = new ModernButton { Text = "İptal", Location = new Point(404, ClientSize.Height - 56), Size = new Size(92, 36), DialogResult = DialogResult.Cancel };
        btnOk.Click += (_, _) => Save();
        Controls.AddRange(new Control[] { btnOk, btnCancel });
        AcceptButton = btnOk;
        CancelButton = btnCancel;
    }

    /// <summary>The apps to pick from: recently used first, then the running and the installed ones.</summary>
    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        var apps = await Task.Run(() => InstalledApps.RecentFromLog()
            .Concat(InstalledApps.Running()).Concat(InstalledApps.Scan())
            .GroupBy(a => a.Process, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToArray());
        if (!IsDisposed) cmbApp.Items.AddRange(apps);
    }

    private void AddApp()
    {
        // A name typed over a picked app wins over the pick.
        string process = cmbApp.SelectedItem is InstalledApp app && cmbApp.Text == app.ToString() ? app.Process : cmbApp.Text.Trim();
        if (process.Length == 0 || lstApps.Items.Cast<string>().Contains(process, StringComparer.OrdinalIgnoreCase)) return;
        lstApps.Items.Add(process);
        cmbApp.SelectedIndex = -1;
        cmbApp.Text = "";
    }

    private void Save()
    {
        string hotkey = txtHotkey.Text.Trim();
        if (!HotkeyWindow.TryParse(hotkey, out _, out _))
        {
            lblError.Text = $"\"{hotkey}\" geçerli bir kısayol değil. Örnek: Ctrl+Shift+T";
            return;
        }
        _cfg.Language = (string)cmbLang.SelectedItem;
        _cfg.Theme = cmbTheme.SelectedIndex == 1 ? AppTheme.Light : AppTheme.Dark;
        _cfg.HotkeyEnabled = chkHotkey.Checked;
        _cfg.Hotkey = hotkey;
        _cfg.CaptureSelection = chkCapture.Checked;
        _cfg.SelectionPopup = chkPopup.Checked;
        _cfg.SelectionPopupApps = lstApps.Items.Cast<string>().ToList();
        _cfg.StartWithWindows = chkStartup.Checked;
        _cfg.CloseToTray = chkTray.Checked;
        ConfigManager.Save(_cfg);
        DialogResult = DialogResult.OK;
    }
}
