/*
 * A WinForms dialog that either creates a user on the configured server or, when the config
 * already holds both a user token and a name, changes only the display name. BuildUi lays out a
 * centered card whose button and Enter key both run RegisterAsync. RegisterAsync posts the trimmed
 * name as JSON, reads a JSON reply and writes the returned token and name into the shared
 * AppConfig. It then saves the config and closes with OK. Every failure leaves the dialog open
 * with a message in lblStatus and the inputs re-enabled.
 */
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxneLio;

public class RegisterForm : Form
{
    /// <summary>
    /// Shared config object owned by the caller; it is mutated and saved only after a successful
    /// reply.
    /// </summary>
    private readonly AppConfig _cfg;
    /// <summary>
    /// Set once in the constructor and never changed; it drives the titles, the prefilled text, the
    /// extra request header and how the returned token is applied.
    /// </summary>
    private readonly bool _isRename;
    private TextBox txtUsername = null!;
    private ModernButton btnRegister = null!;
    private Label lblStatus = null!, lblHint = null!;
    private RoundedPanel card = null!;

    /// <summary>
    /// These are properties rather than fields, so each paint picks up the theme that is current at
    /// that moment.
    /// </summary>
    private static Color GradientTop => Theme.Current == AppThemeMode.Dark ? Color.FromArgb(24, 36, 68) : Color.FromArgb(232, 240, 253);
    private static Color GradientBottom => Theme.Current == AppThemeMode.Dark ? Color.FromArgb(8, 14, 30) : Color.FromArgb(243, 246, 251);

    public RegisterForm(AppConfig cfg)
    {
        _cfg = cfg;
        // Both values must be non-blank, e.g. a saved name with an empty token still counts as a
        // new registration.
        _isRename = !string.IsNullOrWhiteSpace(cfg.UserToken) && !string.IsNullOrWhiteSpace(cfg.Username);
        DoubleBuffered = true;
        BuildUi();
    }

    private void BuildUi()
    {
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = _isRename ? "Mütercim — Görünen Adı Değiştir" : "Mütercim — Kullanıcı Kaydı";
        Icon = Theme.AppIcon;
        ClientSize = new Size(560, 620);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = MinimizeBox = false;
        BackColor = GradientBottom; ForeColor = Theme.Text; Font = Theme.UI(10);

        // Children are positioned from card.Width (464), so the 64px icon lands at x = (464 − 64)
        // / 2 = 200 and the input and button are 464 − 72 = 392 wide.
        card = new RoundedPanel { Location = new Point(48, 48), Size = new Size(464, 470), Fill = Theme.Card, Stroke = Theme.Border, BackColor = Theme.Card };

        var iconPic = new PictureBox { Image = Theme.AppIcon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(64, 64), Location = new Point((card.Width - 64) / 2, 24) };
        var badge = new Label { Text = _isRename ? "GÖRÜNEN ADI DEĞİŞTİR" : "KULLANICI OLUŞTUR", Location = new Point(0, 98), Size = new Size(card.Width, 18), TextAlign = ContentAlignment.MiddleCenter, Font = Theme.UI(8.5f, FontStyle.Bold), ForeColor = Theme.Accent };
        var title = new Label { Text = _isRename ? "Adınızı Güncelleyin" : "Mütercime Hoş Geldiniz", Location = new Point(0, 118), Size = new Size(card.Width, 32), TextAlign = ContentAlignment.MiddleCenter, Font = Theme.UI(15f, FontStyle.Bold), ForeColor = Theme.Text };
        var sub = new Label
        {
            Text = _isRename
                ? "Kota, geçmiş ve anahtar atamanız korunur; yalnızca görünen adınız değişir."
                : "Başlamak için yalnızca bir kullanıcı adı belirleyin.",
            Location = new Point(28, 158),
            Size = new Size(card.Width - 56, 44),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Theme.Muted,
            Font = Theme.UI(9f)
        };

        var ulbl = new Label { Text = "KULLANICI ADI", Location = new Point(36, 218), AutoSize = true, Font = Theme.UI(8.5f, FontStyle.Bold), ForeColor = Theme.Muted };
        var inputWrap = new RoundedPanel { Location = new Point(36, 240), Size = new Size(card.Width - 72, 46), Padding = new Padding(16, 12, 16, 0), Fill = Theme.Card, Stroke = Theme.Border };
        // MaxLength caps input at 40 characters; the 2-character minimum is checked in
        // RegisterAsync.
        txtUsername = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Theme.Card, ForeColor = Theme.Text, Font = Theme.UI(11f), MaxLength = 40 };
        if (_isRename)
        {
            txtUsername.Text = _cfg.Username;
        }
        // SuppressKeyPress keeps the Enter keystroke from reaching the text box itself; exceptions
        // inside RegisterAsync are caught there, so this async lambda does not throw.
        txtUsername.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await RegisterAsync(); } };
        // Clicking the padded border area of the wrapper still moves focus into the text box.
        inputWrap.Click += (_, _) => txtUsername.Focus();
        inputWrap.Controls.Add(txtUsername);

        lblHint = new Label
        {
            Text = _isRename
                ? "Aynı kullanıcı kimliğiyle devam edersiniz, yeni kota oluşmaz."
                : "2–40 karakter arasında benzersiz bir kullanıcı adı seçin.",
            Location = new Point(36, 292),
            AutoSize = true,
            ForeColor = Theme.Muted,
            Font = Theme.UI(8.5f)
        };

        btnRegister = new ModernButton { Text = _isRename ? "Kaydet" : "Oluştur ve Başla", Kind = BtnKind.Primary, Location = new Point(36, 320), Size = new Size(card.Width - 72, 48), Font = Theme.UI(10.5f, FontStyle.Bold) };
        btnRegister.Click += async (_, _) => await RegisterAsync();

        // Shared by all paths of RegisterAsync, which set ForeColor before Text: Danger for
        // errors, Muted for progress.
        lblStatus = new Label { Location = new Point(36, 376), Size = new Size(card.Width - 72, 68), ForeColor = Theme.Danger, Font = Theme.UI(9f) };

        card.Controls.AddRange(new Control[] { iconPic, badge, title, sub, ulbl, inputWrap, lblHint, btnRegister, lblStatus });

        var colophon = new Label
        {
            Text = "Ayşe Demir", Location = new Point(0, 558), Size = new Size(ClientSize.Width, 22),
            TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Muted, Font = Theme.UI(8.5f)
        };

        Controls.Add(card);
        Controls.Add(colophon);

        Shown += (_, _) =>
        {
            txtUsername.Focus();
            if (_isRename)
            {
                // BeginInvoke defers SelectAll until after the current focus handling, so the
                // prefilled name ends up selected and typing replaces it.
                BeginInvoke(new Action(() => txtUsername.SelectAll()));
            }
        };
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.StyleWindow(this, dark: false);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // A gradient brush cannot be built over an empty rectangle, e.g. while minimized; any
        // other failure falls back to the default background.
        if (ClientRectangle.Width <= 0 || ClientRectangle.Height <= 0) return;
        try
        {
            using var b = new LinearGradientBrush(ClientRectangle, GradientTop, GradientBottom, 60);
            e.Graphics.FillRectangle(b, ClientRectangle);
        }
        catch { base.OnPaintBackground(e); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var b1 = new SolidBrush(Theme.Current == AppThemeMode.Dark ? Color.FromArgb(45, 100, 150, 240) : Color.FromArgb(35, 59, 130, 246));
        // Both circles deliberately spill past the client area: the first starts at x = 560 − 200
        // = 360, y = −80; the second at x = −100, y = 620 − 220 = 400.
        e.Graphics.FillEllipse(b1, ClientSize.Width - 200, -80, 300, 300);
        using var b2 = new SolidBrush(Theme.Current == AppThemeMode.Dark ? Color.FromArgb(28, 140, 100, 230) : Color.FromArgb(28, 147, 51, 234));
        e.Graphics.FillEllipse(b2, -100, ClientSize.Height - 220, 320, 320);
    }

    private void SetBusy(bool busy)
    {
        // Disabling both controls blocks a second submit while a request is pending; every failure
        // path calls SetBusy(false), while success closes the form instead.
        btnRegister.Enabled = !busy;
        txtUsername.Enabled = !busy;
    }

    private async Task RegisterAsync()
    {
        // Trimming happens before the length check, so "  a " becomes "a" and is rejected.
        var username = txtUsername.Text.Trim();
        if (username.Length < 2)
        {
            lblStatus.ForeColor = Theme.Danger;
            lblStatus.Text = "Lütfen en az 2 karakterli bir kullanıcı adı girin.";
            return;
        }

        SetBusy(true);
        lblStatus.ForeColor = Theme.Muted;
        lblStatus.Text = _isRename ? "Görünen ad güncelleniyor..." : "Sunucuya bağlanılıyor, kimlik oluşturuluyor...";
        try
        {
            // A new client per attempt with a 25-second limit; hitting it surfaces as
            // TaskCanceledException, caught below.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
            var url = _cfg.ServerUrl.TrimEnd('/') + "/api/register";
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {_cfg.AccessCode}");
            // Only renames send the existing token.
            if (_isRename && !string.IsNullOrWhiteSpace(_cfg.UserToken))
            {
                req.Headers.TryAddWithoutValidation("X-User-Token", _cfg.UserToken);
            }
            // The anonymous type serializes to a body like {"username":"ali"}.
            req.Content = new StringContent(JsonSerializer.Serialize(new { username }), Encoding.UTF8, "application/json");

            using var res = await client.SendAsync(req);
            var text = await res.Content.ReadAsStringAsync();
            JsonNode? data = null;
            // A body that is not JSON, including an empty one, leaves data null instead of
            // throwing.
            try { data = JsonNode.Parse(text); } catch { }

            if (data == null)
            {
                lblStatus.ForeColor = Theme.Danger;
                lblStatus.Text = "Sunucudan geçersiz yanıt alındı. İnternet bağlantınızı veya üniversite ağı (Eduroam) kısıtlamalarını kontrol edin.";
                SetBusy(false);
                return;
            }

            if (!res.IsSuccessStatusCode)
            {
                // Falls back to the numeric status, e.g. a 500 reply with no error.message shows
                // "Sunucu hatası (500)".
                var msg = data["error"]?["message"]?.GetValue<string>() ?? $"Sunucu hatası ({(int)res.StatusCode})";
                lblStatus.ForeColor = Theme.Danger;
                lblStatus.Text = msg;
                SetBusy(false);
                return;
            }

            var token = data["userToken"]?.GetValue<string>() ?? "";
            // If the reply omits a name, the trimmed input is stored instead.
            var name = data["username"]?.GetValue<string>() ?? username;
            // A new registration is useless without a token, so it fails here; a rename may
            // legitimately return none.
            if (!_isRename && string.IsNullOrWhiteSpace(token))
            {
                lblStatus.ForeColor = Theme.Danger;
                lblStatus.Text = "Sunucu kullanıcı anahtarı oluşturamadı. Lütfen tekrar deneyin.";
                SetBusy(false);
                return;
            }

            // A rename keeps the existing token unless the server sends a non-empty replacement.
            if (_isRename)
            {
                if (!string.IsNullOrEmpty(token))
                {
                    _cfg.UserToken = token;
                }
            }
            else
            {
                _cfg.UserToken = token;
            }
            _cfg.Username = name;
            // Saving happens before the OK result and Close, so the caller sees persisted values
            // once the dialog returns.
            ConfigManager.Save(_cfg);

            DialogResult = DialogResult.OK;
            Close();
        }
        catch (TaskCanceledException)
        {
            // Raised when the 25-second timeout expires.
            lblStatus.ForeColor = Theme.Danger;
            lblStatus.Text = "Sunucu yanıt vermedi (zaman aşımı). İnternet bağlantınızı kontrol edip tekrar deneyin.";
            SetBusy(false);
        }
        catch (HttpRequestException)
        {
            // Covers connection failures such as DNS or refused connections.
            lblStatus.ForeColor = Theme.Danger;
            lblStatus.Text = "Sunucuya ulaşılamadı. İnternet bağlantınızı veya güvenlik duvarı/ağ ayarlarınızı kontrol edin.";
            SetBusy(false);
        }
        catch (Exception ex)
        {
            // Catches anything else, such as a reply field whose JSON type is not a string when
            // read with GetValue<string>.
            lblStatus.ForeColor = Theme.Danger;
            lblStatus.Text = "Beklenmeyen bir hata oluştu: " + ex.Message;
            SetBusy(false);
        }
    }
}
