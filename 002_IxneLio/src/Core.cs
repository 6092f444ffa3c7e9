/*
 * Turns user text into a translation by prompting a chat-completion server. TranslateAsync splits
 * the text on whitespace and sends mostly-Arabic input of up to MaxWords tokens down a
 * word-by-word path; everything else goes down a plain path. Both paths build a system prompt
 * around the target language taken from Langs and go through PostToServerAsync, which uses the one
 * shared HttpClient, retries once on gateway errors and clears a rejected user token. The word
 * path extracts a JSON object from the reply, aligns its pairs to the input tokens, and falls back
 * to a regex scan when parsing fails.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace IxneLio;

/// <summary>
/// Error carries the user-facing message when Success is false. TokenInvalidated is true only when
/// the user token was missing or the server rejected it, so the UI can prompt re-registration.
/// </summary>
public record TranslationResult(bool Success, string Translation, List<WordEntry> Words, string? Error, bool TokenInvalidated = false);

/// <summary>
/// Translation engine. Short Arabic input goes through a small JSON schema so the UI can
/// render a word-by-word breakdown (Arabic word + meaning, book-translation style).
/// </summary>
public static class TranslatorService
{
    /// <summary>
    /// Arabic input with more whitespace-separated tokens than this skips the word breakdown and is
    /// translated as plain text.
    /// </summary>
    public const int MaxWords = 120;

    /// <summary>
    /// Keys are the display names stored in AppConfig.Language; values are inserted into the
    /// prompts. An unknown key falls back to Turkish at each call site.
    /// </summary>
    public static readonly Dictionary<string, string> Langs = new() // display name → English language name
    {
        ["Türkçe"] = "Turkish", ["English"] = "English", ["Deutsch"] = "German",
        ["Français"] = "French", ["Русский"] = "Russian", ["Bahasa Indonesia"] = "Indonesian", ["Українська"] = "Ukrainian",
    };

    /// <summary>
    /// Matches a single character from the Unicode Arabic script blocks, including the
    /// presentation-form ranges.
    /// </summary>
    private static readonly Regex ArabicRe = new("[\\u0600-\\u06FF\\u0750-\\u077F\\u08A0-\\u08FF\\uFB50-\\uFDFF\\uFE70-\\uFEFF]",
        RegexOptions.Compiled);
    /// <summary>
    /// Non-greedy, so each think block is removed separately rather than everything between the
    /// first opening tag and the last closing tag.
    /// </summary>
    private static readonly Regex ThinkTagRe = new("<think>[\\s\\S]*?</think>", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// One static client is reused for every request. Its 90-second timeout surfaces as the
    /// TaskCanceledException handled in PostToServerAsync.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(90) };

    /// <summary>
    /// Counts only letters, so digits, spaces and punctuation don't dilute the ratio. For example,
    /// "كتاب book" has 8 letters, 4 of them Arabic, giving 0.5, which counts as Arabic. Text with
    /// no letters is never Arabic.
    /// </summary>
    public static bool IsArabic(string text)
    {
        int letters = 0, arabic = 0;
        foreach (char c in text)
        {
            if (!char.IsLetter(c)) continue;
            letters++;
            if (ArabicRe.IsMatch(c.ToString())) arabic++;
        }
        return letters > 0 && (double)arabic / letters >= 0.5;
    }

    public static async Task<TranslationResult> TranslateAsync(string text, AppConfig cfg)
    {
        // A null separator array splits on any whitespace; RemoveEmptyEntries drops the gaps from
        // repeated spaces or newlines.
        string[] words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return new TranslationResult(false, "", new(), "Lütfen çevrilecek bir metin girin.");

        // Both conditions must hold for the word-by-word path: mixed or long input always takes
        // the plain path.
        if (IsArabic(text) && words.Length <= MaxWords)
            return await TranslateWordsAsync(words, cfg);
        return await TranslatePlainAsync(text, cfg);
    }

    private static async Task<TranslationResult> TranslatePlainAsync(string text, AppConfig cfg)
    {
        string lang = Langs.TryGetValue(cfg.Language, out var v) ? v : "Turkish";
        string system = "Klasik Arapça ve İslami ilimler (tefsir, hadis, fıkıh, akaid, tarih, sözlükbilimi) alanında uzman bir mütercimsin. "
            + $"Kullanıcının metnini katıksız, akıcı, doğal ve edebi bir {lang} üslubuyla çevir.\n"
            + "Dil kuralları:\n"
            + $"- YALNIZCA {lang} kullan. Çevrilmemiş hiçbir Arapça kelime ya da İngilizce/başka yabancı kelimeler bırakma.\n"
            + $"- Klasik, fıkhi ve dilbilgisi terimlerini {lang} dilindeki yerleşik ve doğal karşılıklarıyla ifade et.\n"
            + $"- Şahıs ve yer adlarını {lang} yazım kurallarına uygun aktar.\n"
            + "- SADECE nihai çeviriyi yaz; açıklama veya yorum ekleme.";

        // On failure, PostToServerAsync returns the error text in content, so the same variable
        // becomes either the translation or the error.
        var (ok, content, tokenInvalidated) = await PostToServerAsync(cfg, system, text, 4000);
        return ok
            ? new TranslationResult(true, content, new(), null)
            : new TranslationResult(false, "", new(), content, tokenInvalidated);
    }

    private static async Task<TranslationResult> TranslateWordsAsync(string[] tokens, AppConfig cfg)
    {
        string lang = Langs.TryGetValue(cfg.Language, out var v) ? v : "Turkish";
        // Rejoins with single spaces, so the model sees exactly the tokens that ExtractWordEntries
        // will later align against.
        string sentence = string.Join(' ', tokens);
        string system =
            "Classical Arabic (nahw/sarf) & lexicography expert. Output ONLY minified JSON: {\"w\":[[\"vocalized\",\"gloss\"],...],\"t\":\"translation\"}.\n"
              + "\"w\": 1-to-1 array matching every space-separated input token in exact order (never merge/split/skip):\n"
              + "- vocalized: complete, accurate i'rab/harakat in context; keep existing harakat; never alter rasm letters or punctuation.\n"
              + $"- gloss: 1-4 words in pure {lang} reflecting morphological form (tense, person, number, voice) and all attached prefixes/pronouns; no grammar tags, Arabic script, or transliteration.\n"
              + $"\"t\": fluent, eloquent, idiomatic {lang} translation of the full sentence; render classical/legal terms naturally in {lang}; zero untranslated Arabic or foreign words.";

        // Prefixing the token count, e.g. "[3 tokens] ...", gives the model the length its "w"
        // array must match.
        string user = $"[{tokens.Length} tokens] {sentence}";

        var (ok, content, tokenInvalidated) = await PostToServerAsync(cfg, system, user, 5000);
        if (!ok)
            return new TranslationResult(false, "", new(), content, tokenInvalidated);

        // Accepts either the short "t" key requested in the prompt or a spelled-out "translation"
        // key. A reply with word pairs but no translation is treated as unparsed and goes to the
        // fallback.
        if (ParseJson(content) is JsonObject obj)
        {
            string translation = SafeGetString(obj["t"]);
            if (string.IsNullOrWhiteSpace(translation))
                translation = SafeGetString(obj["translation"]);
            if (!string.IsNullOrWhiteSpace(translation))
            {
                var entries = ExtractWordEntries(obj, tokens);
                return new TranslationResult(true, translation.Trim(), entries, null);
            }
        }

        // Recovers just the translation string from malformed JSON; the word breakdown is then
        // empty.
        string? fallback = TryExtractTranslationFallback(content);
        if (!string.IsNullOrWhiteSpace(fallback))
            return new TranslationResult(true, fallback, new(), null);

        return new TranslationResult(false, "", new(), "Model geçerli bir JSON yanıtı üretemedi. Lütfen tekrar deneyin.");
    }

    /// <summary>
    /// Always returns exactly one entry per input token, in input order. Surplus model entries are
    /// dropped, and missing ones are padded with the bare token and an empty meaning. For example,
    /// with 3 tokens and 2 model pairs, the third entry is the token itself with no gloss.
    /// </summary>
    private static List<WordEntry> ExtractWordEntries(JsonObject obj, string[] tokens)
    {
        var entries = new List<WordEntry>(tokens.Length);
        var wArr = obj["w"] as JsonArray ?? obj["words"] as JsonArray;

        if (wArr != null)
        {
            int len = Math.Min(wArr.Count, tokens.Length);
            for (int i = 0; i < len; i++)
            {
                string vocalized = tokens[i];
                string meaning = "";

                if (wArr[i] is JsonArray pair && pair.Count >= 2)
                {
                    string modelArabic = SafeGetString(pair[0]).Trim();
                    // The model's vocalized form replaces the original token only if it contains
                    // at least one Arabic character; otherwise the unvocalized token is kept.
                    if (!string.IsNullOrEmpty(modelArabic) && ArabicRe.IsMatch(modelArabic))
                        vocalized = modelArabic;
                    meaning = SafeGetString(pair[1]).Trim();
                }
                else if (wArr[i] is JsonObject dict)
                {
                    string modelArabic = SafeGetString(dict["w"] ?? dict["word"]).Trim();
                    if (!string.IsNullOrEmpty(modelArabic) && ArabicRe.IsMatch(modelArabic))
                        vocalized = modelArabic;
                    meaning = SafeGetString(dict["m"] ?? dict["meaning"]).Trim();
                }

                entries.Add(new WordEntry(tokens[i], vocalized, meaning));
            }
        }

        for (int i = entries.Count; i < tokens.Length; i++)
            entries.Add(new WordEntry(tokens[i], tokens[i], ""));

        return entries;
    }

    private static async Task<(bool ok, string content, bool tokenInvalidated)> PostToServerAsync(AppConfig cfg, string system, string user, int maxTokens)
    {
        // No request is made without a user token; the true flag makes the caller treat it like an
        // invalidated token.
        if (string.IsNullOrWhiteSpace(cfg.UserToken))
            return (false, "Kullanıcı kimliği bulunamadı. Lütfen kayıt olun.", true);

        var url = cfg.ServerUrl.TrimEnd('/');
        const int maxAttempts = 2;

        // Only the first attempt can be retried, after a 502 or 503 and a 1.5-second pause. Every
        // other outcome returns from inside the loop.
        for (int attempt = 0; attempt <= maxAttempts; attempt++)
        {
            try
            {
                using var reqMsg = new HttpRequestMessage(HttpMethod.Post, url);
                // TryAddWithoutValidation adds the headers without .NET's header-format checks.
                reqMsg.Headers.TryAddWithoutValidation("Authorization", "Bearer " + cfg.AccessCode);
                reqMsg.Headers.TryAddWithoutValidation("X-User-Token", cfg.UserToken);
                reqMsg.Content = new StringContent(
                    JsonSerializer.Serialize(new
                    {
                        temperature = 0.2,
                        max_tokens = maxTokens,
                        messages = new[]
                        {
                            new { role = "system", content = system },
                            new { role = "user", content = user },
                        },
                    }),
                    Encoding.UTF8,
                    "application/json");

                using var resp = await Http.SendAsync(reqMsg);
                int status = (int)resp.StatusCode;
                string body = await resp.Content.ReadAsStringAsync();

                if ((status == 502 || status == 503) && attempt < 1)
                {
                    await Task.Delay(1500);
                    continue;
                }

                if (status >= 400)
                {
                    string msg = ExtractErrorMessage(body) ?? $"Sunucu hatası ({status}).";
                    // Only a 401 carrying this specific server message clears the stored token and
                    // persists the config; other 401s are reported as ordinary errors.
                    bool invalidated = (status == 401)
                        && msg.Contains("Kayıtlı kullanıcı kimliği bulunamadı", StringComparison.OrdinalIgnoreCase);
                    if (invalidated)
                    {
                        cfg.UserToken = "";
                        ConfigManager.Save(cfg);
                    }
                    return (false, msg, invalidated);
                }

                JsonNode? json = null;
                try { json = JsonNode.Parse(body); } catch { }

                if (json == null)
                    return (false, "Sunucudan geçersiz yanıt alındı. İnternet veya üniversite ağı (Eduroam) bağlantınızı kontrol edin.",
                        false);

                // Reads choices[0].message.content from a chat-completion response. A missing path
                // yields an empty string via SafeGetString and is reported as an empty reply.
                string content = SafeGetString(json["choices"]?[0]?["message"]?["content"]);
                return string.IsNullOrWhiteSpace(content)
                    ? (false, "Sunucudan boş yanıt döndü.", false)
                    : (true, content.Trim(), false);
            }
            catch (TaskCanceledException)
            {
                return (false, "Sunucu 90 sn içinde yanıt vermedi. İnternet bağlantınızı kontrol edip tekrar deneyin.",
                    false);
            }
            catch (HttpRequestException)
            {
                return (false, "Sunucuya bağlanılamadı. İnternet bağlantınızı veya güvenlik duvarı ayarlarınızı kontrol edin.",
                    false);
            }
            catch (Exception ex)
            {
                return (false, "Beklenmeyen bağlantı hatası: " + ex.Message, false);
            }
        }
        return (false, "Çeviri isteği başarısız oldu.", false);
    }

    /// <summary>
    /// Objects, arrays and JSON null give ""; string values come back as-is; other values such as
    /// numbers use their text form, so a gloss of 5 becomes "5".
    /// </summary>
    private static string SafeGetString(JsonNode? node)
    {
        if (node is not JsonValue val)
            return "";
        if (val.TryGetValue<string>(out string? str))
            return str ?? "";
        return val.ToString();
    }

    private static string? ExtractErrorMessage(string body)
    {
        try
        {
            var n = JsonNode.Parse(body);
            // Expects {"error":{"message":...}}. Any parse failure, or a message that isn't a
            // string, returns null, and the caller then uses a status-code message.
            return n?["error"]?["message"]?.GetValue<string>();
        }
        catch { }
        return null;
    }

    private static JsonNode? ParseJson(string s)
    {
        // Strips reasoning blocks and Markdown code fences first, so the brace search below isn't
        // misled by braces inside them.
        s = ThinkTagRe.Replace(s, "").Trim();
        s = Regex.Replace(s, @"^```(?:json)?|```$", "", RegexOptions.Multiline).Trim();

        // Keeps only the first '{' through the last '}', discarding surrounding prose. For
        // example, "Here: {\"t\":\"x\"} done" parses as {"t":"x"}.
        int start = s.IndexOf('{');
        int end = s.LastIndexOf('}');
        if (start < 0 || end <= start) return null;
        try
        {
            // Tolerates trailing commas and comments, which are otherwise invalid JSON.
            return JsonNode.Parse(s[start..(end + 1)], new JsonNodeOptions(),
                new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        }
        catch
        {
            return null;
        }
    }

    private static string? TryExtractTranslationFallback(string s)
    {
        // Finds the first "t" or "translation" string value, allowing backslash-escaped quotes
        // inside it.
        var match = Regex.Match(s, "\"(?:t|translation)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        if (!match.Success) return null;
        // Turns escapes such as \n into characters. If unescaping throws, the raw captured text is
        // returned instead.
        try { return Regex.Unescape(match.Groups[1].Value).Trim(); }
        catch { return match.Groups[1].Value.Trim(); }
    }
}
