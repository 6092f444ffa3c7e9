/*
 * Shows a fixed-size dialog that either registers a new user or changes the display name of an
 * existing one. The mode is chosen once in the constructor, from whether the config already holds
 * both a user token and a username. Pressing Enter in the name box and clicking the button both
 * run RegisterAsync, which posts the trimmed name as JSON to the server's register endpoint. On
 * success it writes the returned token and name into the shared AppConfig, saves it through
 * ConfigManager and closes with DialogResult.OK. Any failure keeps the dialog open, shows a
 * message in the status label and re-enables input.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace IxneLio;

public class RegisterForm : Form
{
    private static readonly Color GradientTop = Color.FromArgb(24, 36, 68);
    private static readonly Color GradientBottom = Color.FromArgb(8, 14, 30);
    private static readonly Color Accent = Color.FromArgb(90, 140, 240);
    private static readonly Color FooterColor = Color.FromArgb(140, 165, 200);

    private readonly AppConfig _cfg;
    /// <summary>
    /// Fixed at construction; the window texts, the X-User-Token header and the token-handling
    /// rules in RegisterAsync all branch on this flag.
    /// </summary>
    private readonly bool _isRename;

    private TextBox txtUsername = null!;
    private ModernButton btnRegister = null!;
    private Label lblStatus = null!;
    private Label lblHint = null!;
    private RoundedPanel card = null!;

    public RegisterForm(AppConfig cfg)
    {
        _cfg = cfg;
        // Both values must be non-blank, so a config holding a token but no username (or the
        // reverse) is treated as a fresh registration and sends no user token.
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
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = GradientBottom;
        ForeColor = Theme.Text;
        Font = Theme.UI(10f);

        // Children use absolute coordinates inside this 464-wide card. The centered labels span
        // the full width, while the field, button and status are inset 36 on each side, giving 464
        // - 72 = 392.
        card = new RoundedPanel
        {
            Location = new Point(48, 48),
            Size = new Size(464, 470),
            BackColor = Theme.Card,
        };

        // The X position (464 - 64) / 2 = 200 centers the 64-pixel logo horizontally in the card.
        var logo = new PictureBox
        {
            Image = Theme.AppIcon.ToBitmap(),
            SizeMode = PictureBoxSizeMode.CenterImage,
            Size = new Size(64, 64),
            Location = new Point((card.Width - 64) / 2, 24),
        };

        var kicker = new Label
        {
            Text = _isRename ? "GÖRÜNEN ADI DEĞİŞTİR" : "KULLANICI OLUŞTUR",
            Location = new Point(0, 98),
            Size = new Size(card.Width, 18),
            TextAlign = ContentAlignment.MiddleCenter,
            Font = Theme.UI(8.5f, FontStyle.Bold),
            ForeColor = Accent,
        };
        var title = new Label
        {
            Text = _isRename ? "Adınızı Güncelleyin" : "Mütercime Hoş Geldiniz",
            Location = new Point(0, 118),
            Size = new Size(card.Width, 32),
            TextAlign = ContentAlignment.MiddleCenter,
            Font = Theme.UI(15f, FontStyle.Bold),
            ForeColor = Theme.Text,
        };
        var subtitle = new Label
        {
            Text = _isRename
                ? "Kota, geçmiş ve anahtar atamanız korunur; yalnızca görünen adınız değişir."
                : "Başlamak için yalnızca bir kullanıcı adı belirleyin.",
            Location = new Point(28, 158),
            Size = new Size(card.Width - 56, 44),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Theme.Muted,
            Font = Theme.UI(9f),
        };

        var lblUser = new Label { Text = "KULLANICI ADI", Location = new Point(36, 218), AutoSize = true, Font = Theme.UI(8.5f, FontStyle.Bold), ForeColor = Theme.Muted };
        var userField = new RoundedPanel
        {
            Location = new Point(36, 240),
            Size = new Size(card.Width - 72, 46),
            Padding = new Padding(16, 12, 16, 0),
        };
        // MaxLength caps input at the 40 characters the hint mentions; the 2-character minimum is
        // enforced only in RegisterAsync, after trimming.
        txtUsername = new TextBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            BackColor = Theme.Card,
            ForeColor = Theme.Text,
            Font = Theme.UI(11f),
            MaxLength = 40,
        };
        if (_isRename)
        {
            txtUsername.Text = _cfg.Username;
        }
        // SuppressKeyPress keeps the Enter key from being passed on to the text box, so it only
        // triggers submission.
        txtUsername.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                await RegisterAsync();
            }
        };
        // The padding leaves empty space around the borderless text box, so a click there is
        // forwarded as focus and the whole rounded field behaves as the input.
        userField.Click += (_, _) => txtUsername.Focus();
        userField.Controls.Add(txtUsername);

        lblHint = new Label
        {
            Text = _isRename
                ? "Aynı kullanıcı kimliğiyle devam edersiniz, yeni kota oluşmaz."
                : "2–40 karakter arasında benzersiz bir kullanıcı adı seçin.",
            Location = new Point(36, 292),
            AutoSize = true,
            ForeColor = Theme.Muted,
            Font = Theme.UI(8.5f),
        };

        btnRegister = new ModernButton
        {
            Text = _isRename ? "Kaydet" : "Oluştur ve Başla",
            Kind = BtnKind.Primary,
            Location = new Point(36, 320),
            Size = new Size(card.Width - 72, 48),
            Font = Theme.UI(10.5f, FontStyle.Bold),
        };
        btnRegister.Click += async (_, _) => await RegisterAsync();

        lblStatus = new Label
        {
            Location = new Point(36, 376),
            Size = new Size(card.Width - 72, 68),
            ForeColor = Theme.Danger,
            Font = Theme.UI(9f),
        };
        card.Controls.AddRange(new Control[] { logo, kicker, title, subtitle, lblUser, userField, lblHint, btnRegister, lblStatus });

        var footer = new Label
        {
            Text = "Deniz Yalçın",
            Location = new Point(0, 558),
            Size = new Size(ClientSize.Width, 22),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = FooterColor,
            Font = Theme.UI(8.5f),
        };

        Controls.Add(card);
        Controls.Add(footer);
        // Focus is set here because controls can only take focus once the form is visible. In
        // rename mode, SelectAll is queued with BeginInvoke so it runs after focus handling,
        // leaving the current name selected for overwriting.
        Shown += (_, _) =>
        {
            txtUsername.Focus();
            if (_isRename)
            {
                BeginInvoke(new Action(() => txtUsername.SelectAll()));
            }
        };
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Runs after the base call so the window handle already exists when Theme.StyleWindow is
        // applied.
        Theme.StyleWindow(this, false);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // A linear gradient brush cannot be built over a zero-sized rectangle, so painting is
        // skipped for an empty client area.
        if (ClientRectangle.Width <= 0 || ClientRectangle.Height <= 0)
        {
            return;
        }

        try
        {
            using var bg = new System.Drawing.Drawing2D.LinearGradientBrush(
                ClientRectangle, GradientTop, GradientBottom, 60f);
            e.Graphics.FillRectangle(bg, ClientRectangle);
        }
        catch
        {
            // If the gradient fails, the default painting fills with BackColor, which is the
            // gradient's bottom color.
            base.OnPaintBackground(e);
        }
    }

    /// <summary>
    /// Two translucent ellipses (alpha 45 and 28) sit partly outside the client area. With the
    /// 560x620 size, the first starts at x = 560 - 200 = 360, y = -80, and the second at y = 620 -
    /// 220 = 400, so only their inner arcs show.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var glow = new SolidBrush(Color.FromArgb(45, 100, 150, 240)))
        {
            g.FillEllipse(glow, ClientSize.Width - 200, -80, 300, 300);
        }
        using (var glow2 = new SolidBrush(Color.FromArgb(28, 140, 100, 230)))
        {
            g.FillEllipse(glow2, -100, ClientSize.Height - 220, 320, 320);
        }
    }

    /// <summary>
    /// Disabling both inputs stops Enter and the button from starting a second request while one is
    /// in flight. Every path in RegisterAsync that does not close the form calls this with false.
    /// </summary>
    private void SetBusy(bool busy)
    {
        btnRegister.Enabled = !busy;
        txtUsername.Enabled = !busy;
    }

    private async Task RegisterAsync()
    {
        var username = txtUsername.Text.Trim();
        // Checked after Trim, so an entry such as " a " becomes "a", has length 1 and is rejected
        // without contacting the server.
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
            // A new client is created per attempt and disposed at the end. Hitting the 25-second
            // timeout surfaces as the TaskCanceledException handled below.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
            var url = _cfg.ServerUrl.TrimEnd('/') + "/api/register";

            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            // The access code is sent as a bearer token in both modes; the user token is added
            // only when renaming.
            req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {_cfg.AccessCode}");
            if (_isRename && !string.IsNullOrWhiteSpace(_cfg.UserToken))
            {
                req.Headers.TryAddWithoutValidation("X-User-Token", _cfg.UserToken);
            }
            req.Content = new StringContent(
                JsonSerializer.Serialize(new { username }),
                Encoding.UTF8,
                "application/json");

            using var res = await client.SendAsync(req);
            var raw = await res.Content.ReadAsStringAsync();
            JsonNode? body = null;
            // A body that is not JSON, such as an HTML page, leaves body null. This check runs
            // before the status check, so even an error status with a non-JSON body shows the
            // network message.
            try { body = JsonNode.Parse(raw); } catch { /* ignore */ }

            if (body is null)
            {
                lblStatus.ForeColor = Theme.Danger;
                lblStatus.Text = "Sunucudan geçersiz yanıt alındı. İnternet bağlantınızı veya üniversite ağı (Eduroam) kısıtlamalarını kontrol edin.";
                SetBusy(false);
                return;
            }

            if (!res.IsSuccessStatusCode)
            {
                // The server's error.message is preferred. Without it, the status code is shown,
                // for example "(500)". A non-string message makes GetValue throw, which lands in
                // the general catch.
                string? msg = body["error"]?["message"]?.GetValue<string>()
                              ?? $"Sunucu hatası ({(int)res.StatusCode})";
                lblStatus.ForeColor = Theme.Danger;
                lblStatus.Text = msg;
                SetBusy(false);
                return;
            }

            // A missing token becomes "", and a missing username falls back to the name the user
            // typed.
            var userToken = body["userToken"]?.GetValue<string>() ?? "";
            var serverUsername = body["username"]?.GetValue<string>() ?? username;
            // A new registration must receive a token; a rename may return none and keeps the
            // stored one.
            if (!_isRename && string.IsNullOrWhiteSpace(userToken))
            {
                lblStatus.ForeColor = Theme.Danger;
                lblStatus.Text = "Sunucu kullanıcı anahtarı oluşturamadı. Lütfen tekrar deneyin.";
                SetBusy(false);
                return;
            }

            if (_isRename)
            {
                if (!string.IsNullOrEmpty(userToken))
                {
                    _cfg.UserToken = userToken;
                }
            }
            else
            {
                _cfg.UserToken = userToken;
            }
            _cfg.Username = serverUsername;
            // The config is saved before DialogResult is set, so the caller sees persisted values
            // once the dialog returns OK.
            ConfigManager.Save(_cfg);

            DialogResult = DialogResult.OK;
            Close();
        }
        catch (TaskCanceledException)
        {
            lblStatus.ForeColor = Theme.Danger;
            lblStatus.Text = "Sunucu yanıt vermedi (zaman aşımı). İnternet bağlantınızı kontrol edip tekrar deneyin.";
            SetBusy(false);
        }
        catch (HttpRequestException)
        {
            lblStatus.ForeColor = Theme.Danger;
            lblStatus.Text = "Sunucuya ulaşılamadı. İnternet bağlantınızı veya güvenlik duvarı/ağ ayarlarınızı kontrol edin.";
            SetBusy(false);
        }
        catch (Exception ex)
        {
            lblStatus.ForeColor = Theme.Danger;
            lblStatus.Text = "Beklenmeyen bir hata oluştu: " + ex.Message;
            SetBusy(false);
        }
    }
}
