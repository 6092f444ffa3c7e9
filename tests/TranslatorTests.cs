/*
 * Drives TranslatorService.TranslateAsync against a Responder that replays scripted HTTP replies
 * in order and records each request body, then checks both the returned TranslationResult and what
 * was sent. Each test builds its AppConfig from its Responder, so the recorded Requests show how
 * many calls went out and what they contained. The tests cover when word-by-word mode is chosen,
 * how the model's reply is parsed and fitted to the token count, and how retries, token
 * invalidation and non-JSON bodies are handled.
 */
using Xunit;

namespace IxneLio.Tests;

/// <summary>TranslatorService's rules, against scripted server replies.</summary>
public class TranslatorTests : AppTest
{
    /// <summary>
    /// Three space-separated Arabic tokens; the word tests expect exactly three entries back for
    /// this input.
    /// </summary>
    private const string ThreeWords = "قال رسول الله";

    /// <summary>
    /// Task.Run moves the async call off the caller's synchronization context before blocking on
    /// Result, so each test stays synchronous.
    /// </summary>
    private static TranslationResult Translate(string text, AppConfig cfg) =>
        Task.Run(() => TranslatorService.TranslateAsync(text, cfg)).Result;

    [Fact]
    public void ArabicUpTo120WordsGoesWordByWordAndAnythingElseInFull()
    {
        // Three Latin letters beside an Arabic word still count as Arabic, but four do not; digits
        // and punctuation alone are not Arabic.
        Assert.True(TranslatorService.IsArabic("abc كتب"));
        Assert.False(TranslatorService.IsArabic("abcd كتب"));
        Assert.False(TranslatorService.IsArabic("12 ، !"));

        // Every request gets the same reply, so only the recorded request bodies are compared
        // below.
        using var server = new Responder(Responder.Chat("tamam"));
        var cfg = server.Config();
        Translate("hello world", cfg);
        Translate(string.Join(" ", Enumerable.Repeat("كتب", 121)), cfg);
        Translate(string.Join(" ", Enumerable.Repeat("كتب", 120)), cfg);
        // Requests are indexed in send order: the Latin text and the 121-word text carry no token
        // marker, while exactly 120 words carries "[120 tokens]".
        Assert.DoesNotContain("tokens]", server.Requests[0]);
        Assert.DoesNotContain("tokens]", server.Requests[1]);
        Assert.Contains("[120 tokens]", server.Requests[2]);
        // Whitespace-only input fails without a request, which the total of three confirms.
        Assert.False(Translate("  ", cfg).Success);
        Assert.Equal(3, server.Requests.Count);
    }

    [Fact]
    public void EveryTokenGetsOneEntryWhateverTheModelReturns()
    {
        // Two pairs come back for three tokens, and the second pair's form is Latin; the result
        // keeps its meaning but uses the source token, and the missing third gets the source token
        // with an empty meaning.
        using (var few = new Responder(Responder.Chat("{\"w\":[[\"قَالَ\",\"dedi\"],[\"rasul\",\"elçi\"]],\"t\":\"dedi\"}")))
        {
            var words = Translate(ThreeWords, few.Config()).Words;
            Assert.Equal(new[] { "قَالَ", "رسول", "الله" }, words.Select(w => w.Vocalized));
            Assert.Equal(new[] { "dedi", "elçi", "" }, words.Select(w => w.Meaning));
        }
        // Four pairs for three tokens: the extra pair is dropped.
        using var many = new Responder(Responder.Chat("{\"w\":[[\"a\",\"1\"],[\"b\",\"2\"],[\"c\",\"3\"],[\"d\",\"4\"]],\"t\":\"x\"}"));
        Assert.Equal(3, Translate(ThreeWords, many.Config()).Words.Count);
    }

    [Fact]
    public void LongKeysFencesAndThinkBlocksAreRead()
    {
        // The long key names words, word, meaning and translation are read as well as the short w
        // and t form.
        using (var longKeys = new Responder(Responder.Chat("{\"words\":[{\"word\":\"قَالَ\",\"meaning\":\"dedi\"}],\"translation\":\"Resul dedi\"}")))
        {
            var r = Translate(ThreeWords, longKeys.Config());
            Assert.Equal("Resul dedi", r.Translation);
            Assert.Equal(("قَالَ", "dedi"), (r.Words[0].Vocalized, r.Words[0].Meaning));
        }
        // The think block holds its own JSON object, yet the translation comes from the fenced
        // block after it.
        using var wrapped = new Responder(Responder.Chat("<think>{\"t\":\"taslak\"}</think>\n```json\n{\"w\":[],\"t\":\"son hali\"}\n```"));
        Assert.Equal("son hali", Translate(ThreeWords, wrapped.Config()).Translation);
    }

    [Fact]
    public void CutOffJsonFallsBackToTheTranslationAndNoJsonFails()
    {
        // The reply stops before the closing brace; the escaped quotes in the t value come back
        // unescaped, Success stays true and no words are returned.
        using (var cut = new Responder(Responder.Chat("{\"w\":[[\"قال\",\"dedi\"]],\"t\":\"bir \\\"alıntı\\\" cümle\"")))
        {
            var r = Translate(ThreeWords, cut.Config());
            Assert.True(r.Success);
            Assert.Equal("bir \"alıntı\" cümle", r.Translation);
            Assert.Empty(r.Words);
        }
        // A reply with no JSON at all gives an error that mentions JSON.
        using var prose = new Responder(Responder.Chat("üzgünüm"));
        Assert.Contains("JSON", Translate(ThreeWords, prose.Config()).Error);
    }

    [Fact]
    public void A502IsRetriedOnceAndA503TwiceFails()
    {
        // A 502 followed by a good reply succeeds after one retry, two requests in all.
        using (var once = new Responder((502, ""), Responder.Chat("tamam")))
        {
            Assert.Equal("tamam", Translate("merhaba", once.Config()).Translation);
            Assert.Equal(2, once.Requests.Count);
        }
        // A server that always answers 503 is tried twice, and the error then names the status
        // code.
        using var always = new Responder((503, ""));
        Assert.Equal("Sunucu hatası (503).", Translate("merhaba", always.Config()).Error);
        Assert.Equal(2, always.Requests.Count);
    }

    [Fact]
    public void OnlyTheUnknownUserMessageClearsAndSavesTheToken()
    {
        // A 401 with any other message passes the server's text through and leaves the config's
        // token as "token".
        using (var other = new Responder(Responder.Error(401, "Erişim kodu geçersiz.")))
        {
            var cfg = other.Config();
            var r = Translate("merhaba", cfg);
            Assert.Equal(("Erişim kodu geçersiz.", false, "token"), (r.Error, r.TokenInvalidated, cfg.UserToken));
        }
        // Only this exact 401 message clears UserToken, both in memory and in the saved config.
        using var unknown = new Responder(Responder.Error(401, "Kayıtlı kullanıcı kimliği bulunamadı."));
        var cfg2 = unknown.Config();
        // Saved first so that Load afterwards proves the cleared token was written to disk.
        ConfigManager.Save(cfg2);
        Assert.True(Translate("merhaba", cfg2).TokenInvalidated);
        Assert.Equal("", cfg2.UserToken);
        Assert.Equal("", ConfigManager.Load().UserToken);
        // With the token now empty, a second call reports invalidation without sending anything,
        // as the single recorded request shows.
        Assert.True(Translate("merhaba", cfg2).TokenInvalidated);
        Assert.Single(unknown.Requests);
    }

    [Fact]
    public void ABodyThatIsNotJsonIsReported()
    {
        using (var portal = new Responder((200, "<html>giriş yapın</html>")))
            Assert.Contains("geçersiz yanıt", Translate("merhaba", portal.Config()).Error);
        // A 500 with an HTML body reports only the status code, in the same form as the 503 case.
        using var down = new Responder((500, "<html>hata</html>"));
        Assert.Equal("Sunucu hatası (500).", Translate("merhaba", down.Config()).Error);
    }
}
