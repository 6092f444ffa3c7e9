/*
 * Exercises RegisterForm for a new user, for a rename opened from the main window's user label,
 * and for server replies the form must reject. Submit records every label's text, types the name,
 * clicks the button and pumps until the dialog closes with OK or the button is enabled again. It
 * then returns the first label whose text changed, or "" if none did.
 */
using Xunit;

namespace IxneLio.Tests;

/// <summary>RegisterForm (whichever part's build this is) against the server stand-in.</summary>
public class RegisterTests : AppTest
{
    private static RegisterForm Open(AppConfig cfg)
    {
        var form = new RegisterForm(cfg);
        form.Show();
        return form;
    }

    private static string Submit(RegisterForm form, string name, string button)
    {
        // The snapshot is keyed by label object, so a changed text can be compared with that same
        // label's old text.
        var labels = All(form).OfType<Label>().ToDictionary(l => l, l => l.Text);
        Find<TextBox>(form).Text = name;
        Click(form, button);
        // The wait relies on the button being enabled again after a failed request. Otherwise,
        // unless the dialog closes with OK, PumpUntil throws after 10 seconds.
        PumpUntil(() => form.DialogResult == DialogResult.OK || Find<ModernButton>(form, b => b.Text == button).Enabled);
        return labels.Keys.FirstOrDefault(l => l.Text != labels[l])?.Text ?? "";
    }

    [Fact]
    public void ANewNameRegistersAndSavesTheToken()
    {
        var cfg = Unregistered();
        var form = Open(cfg);
        // " a " trims to one character. The expected text is the form's own message, not the
        // server's length message.
        Assert.Equal("Lütfen en az 2 karakterli bir kullanıcı adı girin.", Submit(form, " a ", "Oluştur ve Başla"));
        Submit(form, "  Zeynep Kaya ", "Oluştur ve Başla");
        Assert.Equal(DialogResult.OK, form.DialogResult);
        var saved = ConfigManager.Load();
        // The name is saved trimmed, and the token saved is the one the form wrote into the cfg
        // object it was given.
        Assert.Equal(("Zeynep Kaya", cfg.UserToken), (saved.Username, saved.UserToken));
        Assert.NotEqual("", saved.UserToken);
    }

    [Fact]
    public void ClickingTheUserLabelRenamesAndKeepsTheToken()
    {
        var cfg = Registered();
        string token = cfg.UserToken, newName = cfg.Username + "x";
        var main = new MainForm(cfg);
        main.Show();
        var label = Find<Label>(main, l => l.Text.StartsWith(cfg.Username));
        // The handler fills in the rename dialog that the label click opens and submits it with
        // "Kaydet".
        using (AnswerDialogs(d => { if (d is RegisterForm r) Submit(r, newName, "Kaydet"); }))
        {
            RaiseClick(label);
        }
        // A rename keeps the user's token: the server's rename path only replaces the name stored
        // for that token.
        Assert.Equal((newName, token), (ConfigManager.Load().Username, ConfigManager.Load().UserToken));
        Assert.StartsWith(newName, label.Text);
        Assert.Contains(All(main).OfType<Label>(), l => l.Text == "Görünen ad güncellendi: " + newName);
    }

    [Fact]
    public void TheServersMessageIsShownAndTheDialogStaysOpen()
    {
        var taken = Registered().Username;
        var form = Open(Unregistered());
        Assert.Equal("Bu kullanıcı adı zaten alınmış.", Submit(form, taken, "Oluştur ve Başla"));
        Assert.NotEqual(DialogResult.OK, form.DialogResult);

        // An HTML page with status 200 is not JSON, so the form is expected to report an invalid
        // reply.
        using var portal = new Responder((200, "<html>giriş</html>"));
        Assert.Contains("geçersiz yanıt", Submit(Open(portal.Config().With(c => c.UserToken = "")), "Zeynep", "Oluştur ve Başla"));
        // Valid JSON without userToken must also be refused, with a different message.
        using var noToken = new Responder((200, "{\"username\":\"Zeynep\"}"));
        Assert.Contains("anahtarı oluşturamadı", Submit(Open(noToken.Config().With(c => c.UserToken = "")), "Zeynep", "Oluştur ve Başla"));
    }
}
