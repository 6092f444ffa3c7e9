/*
 * Builds the main translation window in code and runs translations from it. The user types or
 * pastes text into the source card, and `RunTranslationAsync` sends the trimmed text with the
 * shared `AppConfig` to `TranslatorService.TranslateAsync`. The result fills the translation box
 * and the word-chip strip. A version counter (`_ver`) lets a newer translation or a clear make an
 * older pending result stale. Settings changes made here are written to the same `AppConfig`
 * object, saved with `ConfigManager.Save`, and shown again through `ApplyConfig`. A user close can
 * hide the window to the tray instead of closing it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxneLio
{
    public class MainForm : Form
    {
        /// <summary>
        /// Shared, mutable settings object: this form changes `AlwaysOnTop` and `FontSize` on it
        /// directly, and `RegisterForm` receives the same instance, so `ApplyConfig` re-reads it
        /// after that dialog.
        /// </summary>
        private readonly AppConfig _cfg;
        /// <summary>
        /// Generation counter for translations, raised by each start and by `ClearAll`. Example:
        /// translation A captures 1, the user clears (now 2), and when A returns with 1 ≠ 2 its
        /// result is dropped.
        /// </summary>
        private int _ver;

        /// <summary>
        /// These controls are created in `BuildUi`, which the constructor calls before
        /// `ApplyConfig` reads them.
        /// </summary>
        private Label lblUser, lblStatus, lblWordCount, lblEmpty;
        private ModernButton btnLang, btnTop, btnTranslate, btnPaste, btnClear, btnCopy;
        private TextBox txtSource, txtResult;
        private FlowLayoutPanel flowWords;

        private const string EmptyHint =
            "Arapça metin (en fazla 120 kelime) çevrildiğinde harekeli kelimeler ve anlamları burada görünür.";

        /// <summary>
        /// When true, `OnFormClosing` lets the window close even if close-to-tray is on.
        /// </summary>
        public bool ReallyExit { get; set; }
        /// <summary>
        /// Raised after a user close has been turned into `Hide()`.
        /// </summary>
        public event Action? HiddenToTray;
        /// <summary>
        /// The form only raises this event for the Ayarlar button; whoever subscribes opens the
        /// settings.
        /// </summary>
        public event Action? SettingsRequested;

        public MainForm(AppConfig cfg)
        {
            _cfg = cfg;
            // `BuildUi` must run first, because `ApplyConfig` writes to labels and buttons that
            // only exist after it.
            BuildUi();
            ApplyConfig();
        }

        // ---------------- Arayüz ----------------
        private void BuildUi()
        {
            // DPI scaling against a 96-DPI base, so the fixed pixel sizes and locations below grow
            // on high-DPI screens.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Mütercim";
            Icon = Theme.AppIcon;
            ClientSize = new Size(1120, 720);
            MinimumSize = new Size(860, 580);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Font = Theme.UI(10F);
            KeyPreview = true;

            // --- Üst başlık çubuğu ---
            var header = new Panel { Dock = DockStyle.Top, Height = 66, BackColor = Theme.Surface };
            // Draws a one-pixel bottom border at `Height - 1`, the last row inside the panel, so
            // it stays visible.
            header.Paint += (_, e) =>
            {
                using var pen = new Pen(Theme.Border);
                e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
            };

            var logo = new PictureBox
            {
                Image = Theme.AppIcon.ToBitmap(),
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(36, 36),
                Location = new Point(20, 15)
            };
            var title = new Label { Text = "Mütercim", AutoSize = true, Location = new Point(64, 11), Font = Theme.UI(13.5F, FontStyle.Bold), ForeColor = Theme.Text };

            lblUser = new Label
            {
                AutoSize = true,
                Location = new Point(66, 38),
                Font = Theme.UI(9F),
                ForeColor = Theme.Muted,
                Cursor = Cursors.Hand
            };
            // Clicking the user name reopens registration, the same path used when the service
            // rejects the token.
            lblUser.Click += (_, _) => ReRegisterUser();
            lblUser.MouseEnter += (_, _) => lblUser.ForeColor = Theme.AccentSoft;
            lblUser.MouseLeave += (_, _) => lblUser.ForeColor = Theme.Muted;

            // Sağdaki araç düğmeleri (soldan sağa: A-, A+, Dil, Üstte Tut, Ayarlar)
            var tools = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(0, 16, 14, 0),
                BackColor = Theme.Surface
            };
            var minus = new ModernButton { Text = "A-", Kind = BtnKind.Ghost, Size = new Size(38, 32) };
            minus.Click += (_, _) => ChangeFontSize(-1);
            var plus = new ModernButton { Text = "A+", Kind = BtnKind.Ghost, Size = new Size(38, 32) };
            plus.Click += (_, _) => ChangeFontSize(1);
            // The language picker comes from `UiKit`; this form only refreshes its text in
            // `ApplyConfig` and `OnActivated`.
            btnLang = UiKit.CreateLangPicker(_cfg);
            btnTop = new ModernButton { Text = "Üstte Tut", Height = 32, AutoFit = true };
            // Flips the setting, saves it, and reapplies the whole config so `TopMost` and the
            // button's highlighted kind stay in step.
            btnTop.Click += (_, _) =>
            {
                _cfg.AlwaysOnTop = !_cfg.AlwaysOnTop;
                ConfigManager.Save(_cfg);
                ApplyConfig();
            };
            var settingsBtn = new ModernButton { Text = "Ayarlar", Height = 32, AutoFit = true };
            settingsBtn.Click += (_, _) => SettingsRequested?.Invoke();
            // With `LeftToRight` flow, array order is screen order: A-, A+, language,
            // always-on-top, settings.
            tools.Controls.AddRange(new Control[] { minus, plus, btnLang, btnTop, settingsBtn });

            header.Controls.Add(tools);
            header.Controls.Add(logo);
            header.Controls.Add(title);
            header.Controls.Add(lblUser);

            // --- Alt durum çubuğu ---
            var statusBar = new Panel { Dock = DockStyle.Bottom, Height = 32, BackColor = Theme.Surface };
            lblStatus = new Label
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(20, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = Theme.UI(9F),
                ForeColor = Theme.Muted
            };
            statusBar.Controls.Add(lblStatus);

            // --- Gövde: iki kart + kelime şeridi ---
            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 18, 20, 12) };
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2
            };
            // Top row for the two cards takes 56% of the body height, the word strip the remaining
            // 44%.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 56));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 44)); // alt çözümleme satırı

            var cardsRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty
            };
            cardsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            cardsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            // --- Kaynak kartı ---
            var sourceCard = NewCard(new Padding(0, 0, 9, 9));
            txtSource = new TextBox { Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Theme.Card, ForeColor = Theme.Text };
            // Each edit restyles the source box with the current font size and recounts words.
            txtSource.TextChanged += (_, _) =>
            {
                UiKit.StyleSource(txtSource, _cfg.FontSize);
                UpdateWordCount();
            };
            // Ctrl+Enter translates; `SuppressKeyPress` keeps the Enter from also inserting a
            // newline. Ctrl+A is handled explicitly to select the whole text.
            txtSource.KeyDown += async (_, e) =>
            {
                if (e.Control && e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true;
                    await RunTranslationAsync();
                }
                else if (e.Control && e.KeyCode == Keys.A)
                {
                    e.SuppressKeyPress = true;
                    txtSource.SelectAll();
                }
            };
            var btnBar = new Panel { Dock = DockStyle.Bottom, Height = 46, Padding = new Padding(0, 10, 0, 0) };
            btnTranslate = new ModernButton { Text = "Çevir  (Ctrl+Enter)", Kind = BtnKind.Primary, Dock = DockStyle.Right, AutoFit = true, Margin = Padding.Empty };
            btnTranslate.Click += async (_, _) => await RunTranslationAsync();

            var sideBtns = new FlowLayoutPanel
            {
                Dock = DockStyle.Left,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false
            };
            btnPaste = new ModernButton { Text = "Yapıştır ve Çevir", Kind = BtnKind.Success, Height = 36, AutoFit = true, Margin = new Padding(0, 0, 8, 0) };
            // Clipboard access can throw, for example when another process holds it. On an
            // exception or non-text content the source is left unchanged and nothing is
            // translated. Setting `Text` raises `TextChanged`, so the word count updates before
            // the translation starts.
            btnPaste.Click += async (_, _) =>
            {
                try
                {
                    if (!Clipboard.ContainsText())
                        return;
                    txtSource.Text = Clipboard.GetText();
                }
                catch
                {
                    return;
                }
                await RunTranslationAsync();
            };
            btnClear = new ModernButton { Text = "Temizle", Height = 36, AutoFit = true, Margin = Padding.Empty };
            btnClear.Click += (_, _) => ClearAll();
            sideBtns.Controls.Add(btnPaste);
            sideBtns.Controls.Add(btnClear);

            btnBar.Controls.Add(btnTranslate);
            btnBar.Controls.Add(sideBtns);

            lblWordCount = new Label
            {
                Dock = DockStyle.Right,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleRight,
                Font = Theme.UI(9F),
                ForeColor = Theme.Muted
            };
            var sourceHeader = NewCardHeader("METİN", lblWordCount);

            // The Fill control is added before the Bottom and Top ones. WinForms lays out docking
            // from the end of the collection, so the header and button bar take their edges first
            // and the text box fills what remains. The same order applies to the form at the end
            // of `BuildUi`.
            sourceCard.Controls.Add(txtSource);
            sourceCard.Controls.Add(btnBar);
            sourceCard.Controls.Add(sourceHeader);

            // --- Çeviri kartı ---
            var resultCard = NewCard(new Padding(9, 0, 0, 9));
            txtResult = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Theme.Card, ForeColor = Theme.Text };
            btnCopy = new ModernButton { Text = "Kopyala", Kind = BtnKind.Ghost, Height = 26, AutoFit = true, Dock = DockStyle.Right, Margin = Padding.Empty };
            // A blank result is not copied. A clipboard exception skips the status message
            // silently.
            btnCopy.Click += (_, _) =>
            {
                if (string.IsNullOrWhiteSpace(txtResult.Text))
                    return;
                try
                {
                    Clipboard.SetText(txtResult.Text);
                }
                catch
                {
                    return;
                }
                SetStatus("Çeviri panoya kopyalandı.", Theme.Success);
            };
            var resultHeader = NewCardHeader("ÇEVİRİ", btnCopy);

            resultCard.Controls.Add(txtResult);
            resultCard.Controls.Add(resultHeader);

            cardsRow.Controls.Add(sourceCard, 0, 0);
            cardsRow.Controls.Add(resultCard, 1, 0);

            // --- Kelime şeridi kartı ---
            var wordsCard = NewCard(new Padding(0, 9, 0, 0));
            // Flows right to left for Arabic word order. It stays hidden until `ShowWords` has at
            // least one entry.
            flowWords = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = true,
                BackColor = Theme.Card,
                Visible = false
            };
            // Shares the strip's space with `flowWords`; `ShowWords` keeps exactly one of the two
            // visible.
            lblEmpty = new Label
            {
                Dock = DockStyle.Fill,
                Text = EmptyHint,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Theme.Muted,
                Font = Theme.UI(10F)
            };
            var wordsHeader = NewCardHeader("KELİME KELİME ÇÖZÜMLEME", new Label { Dock = DockStyle.Right, AutoSize = true, Text = "Kopyalamak için kelimeye tıklayın", TextAlign = ContentAlignment.MiddleRight, Font = Theme.UI(9F), ForeColor = Theme.Muted });

            wordsCard.Controls.Add(flowWords);
            wordsCard.Controls.Add(lblEmpty);
            wordsCard.Controls.Add(wordsHeader);

            layout.Controls.Add(cardsRow, 0, 0);
            layout.Controls.Add(wordsCard, 0, 1);
            body.Controls.Add(layout);

            Controls.Add(body);
            Controls.Add(statusBar);
            Controls.Add(header);

            // Runs once on the empty box, which leaves the count label blank.
            UpdateWordCount();
        }

        /// <summary>
        /// Each card fills its table cell. The 9-pixel margins on adjoining sides give an 18-pixel
        /// gutter between the two cards and between the cards and the word strip.
        /// </summary>
        private static RoundedPanel NewCard(Padding margin) => new RoundedPanel
        {
            Dock = DockStyle.Fill,
            Margin = margin,
            Padding = new Padding(18, 12, 18, 14)
        };

        /// <summary>Kartın üstündeki etiket + sağ köşedeki araç çubuğu.</summary>
        private static Panel NewCardHeader(string title, Control rightControl)
        {
            // The caller is expected to dock `rightControl` to the right; the title label sits at
            // a fixed position on the left.
            var panel = new Panel { Dock = DockStyle.Top, Height = 32 };
            var label = new Label
            {
                Text = title,
                AutoSize = true,
                Location = new Point(0, 6),
                Font = Theme.UI(8.5F, FontStyle.Bold),
                ForeColor = Theme.Muted
            };
            panel.Controls.Add(rightControl);
            panel.Controls.Add(label);
            return panel;
        }

        // ---------------- Durum ----------------
        public void ApplyConfig()
        {
            lblUser.Text = string.IsNullOrWhiteSpace(_cfg.Username) ? "Kullanıcı kaydı yok" : _cfg.Username + "  ·  değiştirmek için tıklayın";
            TopMost = _cfg.AlwaysOnTop;
            // A repaint is requested so the button is drawn in its new kind.
            btnTop.Kind = _cfg.AlwaysOnTop ? BtnKind.Accent : BtnKind.Ghost;
            btnTop.Invalidate();
            btnLang.Text = _cfg.Language;
            txtResult.Font = Theme.UI(_cfg.FontSize);
            UiKit.StyleSource(txtSource, _cfg.FontSize);
            // Replaces whatever status message was showing with the ready text.
            SetStatus(ReadyText(), Theme.Muted);
        }

        private string ReadyText()
        {
            if (!_cfg.HotkeyEnabled)
                return "Hazır  ·  Çevir: Ctrl+Enter";
            return $"Hazır  ·  Hızlı çeviri: {_cfg.Hotkey}  ·  Çevir: Ctrl+Enter";
        }

        private void ChangeFontSize(float delta)
        {
            // Keeps the size in 10–24: at 24, A+ gives 24 + 1 = 25, clamped back to 24, and it is
            // still saved. Chips already in the strip keep their old size until the next
            // `ShowWords`.
            _cfg.FontSize = Math.Clamp(_cfg.FontSize + delta, 10, 24);
            ConfigManager.Save(_cfg);
            txtResult.Font = Theme.UI(_cfg.FontSize);
            UiKit.StyleSource(txtSource, _cfg.FontSize);
        }

        private void SetStatus(string text, Color color)
        {
            lblStatus.ForeColor = color;
            lblStatus.Text = text;
        }

        private void UpdateWordCount()
        {
            // A null separator splits on whitespace, and `RemoveEmptyEntries` drops the gaps, so "
            // a  b " counts 2. The label adds "tam metin modu" only when the count exceeds
            // `TranslatorService.MaxWords` and the text is Arabic.
            int count = txtSource.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
            bool fullText = count > TranslatorService.MaxWords && TranslatorService.IsArabic(txtSource.Text);
            lblWordCount.Text = count == 0 ? "" : fullText ? $"{count} kelime  ·  tam metin modu" : $"{count} kelime";
        }

        private void SetBusy(bool busy)
        {
            // Only the two buttons are disabled. Ctrl+Enter can still start a run while busy, and
            // `_ver` then makes the earlier run stale.
            btnTranslate.Enabled = !busy;
            btnPaste.Enabled = !busy;
        }

        private void ClearAll()
        {
            // Makes any pending translation stale. Busy is cleared here because that run will now
            // return before its own `SetBusy(false)`.
            _ver++;
            SetBusy(false);
            txtSource.Clear();
            txtResult.Clear();
            // An empty list shows the default hint in place of chips.
            ShowWords(new List<WordEntry>(), EmptyHint);
            SetStatus("Temizlendi.", Theme.Muted);
            txtSource.Focus();
        }

        // ---------------- Çeviri ----------------
        /// <summary>Dışarıdan metin vermek için; istenirse hemen çevirir.</summary>
        public void LoadText(string text, bool translate)
        {
            // Setting `Text` fires `TextChanged`. The translation task is not awaited, so this
            // method returns at once.
            txtSource.Text = text;
            if (translate)
                RunTranslationAsync();
        }

        private async Task RunTranslationAsync()
        {
            // Whitespace-only input returns without changing the busy state or the status.
            string text = txtSource.Text.Trim();
            if (text.Length == 0)
                return;

            int my = ++_ver;
            SetBusy(true);
            SetStatus("Çevriliyor, lütfen bekleyin...", Theme.Accent);

            var result = await TranslatorService.TranslateAsync(text, _cfg);

            // A stale run also skips `SetBusy(false)`, leaving the busy state to the newer run or
            // to `ClearAll`.
            if (my != _ver)
                return; // bu arada yeni bir çeviri başladı

            SetBusy(false);
            if (!result.Success)
            {
                SetStatus("Hata: " + result.Error, Theme.Danger);
                // When the service reports the token as invalid, the user sees the error and is
                // sent straight into re-registration.
                if (result.TokenInvalidated)
                {
                    MessageBox.Show(this, result.Error, "Mütercim", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    ReRegisterUser();
                }
                return;
            }

            txtResult.Text = result.Translation;
            // This text only appears when no words came back, that is, after a full-text
            // translation.
            ShowWords(result.Words, "Bu metin tam metin modunda çevrildi. Kelime çözümlemesi yalnızca en fazla 120 kelimelik Arapça metinlerde yapılır.");
            SetStatus(result.Words.Count > 0 ? $"Çeviri tamamlandı ({result.Words.Count} kelime çözümlendi)." : "Tam metin çevirisi tamamlandı.", Theme.Success);
        }

        private void ShowWords(List<WordEntry> words, string emptyText)
        {
            bool any = words.Count > 0;
            flowWords.Visible = any;
            lblEmpty.Visible = !any;
            lblEmpty.Text = emptyText;
            // With no words, chips are rendered without a click handler.
            if (!any)
            {
                UiKit.RenderChips(flowWords, words, _cfg.FontSize, null);
                return;
            }
            // Clicking a chip copies that entry through `UiKit` and reports its vocalized form in
            // the status bar.
            UiKit.RenderChips(flowWords, words, _cfg.FontSize, entry =>
            {
                UiKit.CopyWord(entry);
                SetStatus($"“{entry.Vocalized}” panoya kopyalandı.", Theme.Success);
            });
        }

        // ---------------- Kullanıcı ----------------
        public void ReRegisterUser()
        {
            // Captured before the dialog, which may change the token on the shared config.
            string oldToken = _cfg.UserToken;
            using var dlg = new RegisterForm(_cfg);
            // The dialog is owned by this form only while it is visible; when the form is hidden
            // in the tray, it opens unowned.
            var res = Visible ? dlg.ShowDialog(this) : dlg.ShowDialog();
            if (res != DialogResult.OK)
                return;
            ApplyConfig();
            // Counts as the same user only if there was a token before and it is unchanged. A
            // first registration from an empty token reports a new user.
            bool sameUser = !string.IsNullOrEmpty(oldToken) && oldToken == _cfg.UserToken;
            SetStatus(sameUser ? "Görünen ad güncellendi: " + _cfg.Username : "Yeni kullanıcı aktif: " + _cfg.Username, Theme.Success);
        }

        // ---------------- Pencere ----------------
        public void ShowAndActivate()
        {
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            Show();
            // Diğer pencerelerin önüne geçirmek için geçici olarak en üste al, sonra ayara geri döndür.
            TopMost = true;
            TopMost = _cfg.AlwaysOnTop;
            Activate();
            BringToFront();
            // Also asks Windows directly to put this window's handle in the foreground, after the
            // WinForms activation calls.
            Native.SetForegroundWindow(Handle);
            txtSource.Focus();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Window styling is applied here, at the point where a native handle exists.
            Theme.StyleWindow(this, false);
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Refreshes the language label on each activation, picking up changes made while the
            // window was inactive.
            btnLang.Text = _cfg.Language;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user-initiated close is turned into hiding, and only when close-to-tray is on
            // and `ReallyExit` is false. Other close reasons, such as a system shutdown, close the
            // form normally.
            if (!ReallyExit && _cfg.CloseToTray && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                HiddenToTray?.Invoke();
                return;
            }
            base.OnFormClosing(e);
        }
    }
}
