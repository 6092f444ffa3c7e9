/*
 * Drives a shown MainForm through its buttons, word panel, clipboard and saved config. Each test's
 * config is registered against the local server that AppTest starts, and that server
 * transliterates Arabic instead of translating, which fixes the expected strings. The constructor
 * finds the source, result and word controls by their properties rather than by name. Translate
 * empties the result before clicking, so that PumpUntil waits for the new answer.
 */
using Xunit;

namespace IxneLio.Tests;

/// <summary>The main window's jobs, against the server stand-in.</summary>
public class MainFormTests : AppTest
{
    private readonly AppConfig _cfg = Registered();
    private readonly MainForm _main;
    private readonly TextBox _source, _result;
    private readonly FlowLayoutPanel _words;

    public MainFormTests()
    {
        _main = new MainForm(_cfg);
        _main.Show();
        // The first editable TextBox is taken as the source and the first read-only one as the
        // result. The word panel is the first FlowLayoutPanel that flows right to left.
        _source = Find<TextBox>(_main, t => !t.ReadOnly);
        _result = Find<TextBox>(_main, t => t.ReadOnly);
        _words = Find<FlowLayoutPanel>(_main, p => p.FlowDirection == FlowDirection.RightToLeft);
    }

    private void Translate(string text)
    {
        _source.Text = text;
        // This step is needed because PumpUntil stops on any non-empty text, so a result left over
        // from an earlier call would end the wait at once.
        _result.Text = "";
        Click(_main, "Çevir  (Ctrl+Enter)");
        PumpUntil(() => _result.Text != "");
    }

    [Fact]
    public void ArabicIsTranslatedWordByWordAndAClickCopiesTheWord()
    {
        Translate("قال رسول الله");
        // With no vowel marks in the input, each letter maps alone. For example ق ا ل gives "qal",
        // رسول gives "rswl" and الله gives "allh".
        Assert.Equal("qal rswl allh", _result.Text);
        Assert.True(_words.Visible);
        // Three words give three child controls, and index 1 is the second word, رسول.
        Assert.Equal(3, _words.Controls.Count);
        var word = All(_words.Controls[1]).OfType<Label>().First();
        Assert.Equal("رسول", word.Text);
        RaiseClick(word);
        Assert.Equal("رسول", Clipboard.GetText());

        Translate("hello world");
        Assert.Equal("hello world", _result.Text);
        Assert.False(_words.Visible);
    }

    [Fact]
    public void PasteTranslatesClearEmptiesAndCopyTakesTheResult()
    {
        Clipboard.SetText("مرحبا");
        Click(_main, "Yapıştır ve Çevir");
        PumpUntil(() => _result.Text != "");
        // Each letter of مرحبا maps alone: m, r, ḥ, b, a.
        Assert.Equal(("مرحبا", "mrḥba"), (_source.Text, _result.Text));

        // Other text is put on the clipboard first, so the next check shows that Kopyala wrote the
        // result.
        Clipboard.SetText("başka");
        Click(_main, "Kopyala");
        Assert.Equal("mrḥba", Clipboard.GetText());

        Click(_main, "Temizle");
        Assert.Equal(("", ""), (_source.Text, _result.Text));
        Assert.False(_words.Visible);
    }

    [Fact]
    public void FontSizeLanguageAndAlwaysOnTopAreKept()
    {
        float size = _cfg.FontSize;
        Click(_main, "A+");
        Assert.Equal(size + 1, ConfigManager.Load().FontSize);
        Assert.Equal(size + 1, _result.Font.Size);
        // The test expects A+ to stop at 24: a click at that size saves 24 again.
        _cfg.FontSize = 24;
        Click(_main, "A+");
        Assert.Equal(24, ConfigManager.Load().FontSize);

        var picker = Find<ModernButton>(_main, b => b.Text == "Türkçe");
        // The language is chosen from the picker button's own context menu, not from a ComboBox.
        picker.ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text == "Deutsch").PerformClick();
        Assert.Equal(("Deutsch", "Deutsch"), (picker.Text, ConfigManager.Load().Language));

        Click(_main, "Üstte Tut");
        Assert.True(_main.TopMost);
        Assert.True(ConfigManager.Load().AlwaysOnTop);
        Assert.Equal(BtnKind.Accent, Find<ModernButton>(_main, b => b.Text == "Üstte Tut").Kind);
    }

    [Fact]
    public void ARejectedTokenIsClearedAndRegistrationOpens()
    {
        // The server never issued this token, so it answers 401. The test expects a message box
        // first, then RegisterForm, and the saved token emptied.
        _cfg.UserToken = "bilinmeyen";
        var shown = new List<string>();
        using (AnswerDialogs(d => { shown.Add(d.GetType().Name); if (d is RegisterForm) d.Close(); }))
        {
            _source.Text = "merhaba";
            Click(_main, "Çevir  (Ctrl+Enter)");
            PumpUntil(() => shown.Contains(nameof(RegisterForm)));
        }
        Assert.Equal("MessageBoxForm", shown[0]);
        Assert.Equal("", ConfigManager.Load().UserToken);
    }
}
