// Stand-in for the program's translation server, which cannot be had here. It keeps users in
// memory and, as it cannot translate, answers each request with the input's Arabic letters
// transliterated into Latin ones. Start: mono StubServer.exe PORT ACCESS_CODE
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace IxneLio.Stubs;

public sealed class StubServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _accessCode;
    private readonly Dictionary<string, string> _users = new(); // user token → username
    private static readonly JsonSerializerOptions Readable = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly Regex WordsRequest = new(@"^\[(\d+) tokens\] (.*)$", RegexOptions.Singleline);

    public StubServer(int port, string accessCode)
    {
        _accessCode = accessCode;
        _listener.Prefixes.Add($"http://localhost:{port}/");
    }

    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
        using var server = new StubServer(port, args.Length > 1 ? args[1] : "");
        server.Start();
        Console.WriteLine($"Stand-in server on http://localhost:{port}/ (Ctrl+C stops it)");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        });
    }

    public void Dispose() => _listener.Close();

    private void Handle(HttpListenerContext ctx)
    {
        var (status, body) = Answer(ctx.Request);
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString(Readable));
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    private static (int, JsonNode) Error(int status, string message) =>
        (status, new JsonObject { ["error"] = new JsonObject { ["message"] = message } });

    private (int, JsonNode) Answer(HttpListenerRequest req)
    {
        if (req.Headers["Authorization"] != "Bearer " + _accessCode)
            return Error(401, "Erişim kodu geçersiz.");
        if (req.HttpMethod != "POST")
            return Error(405, "Yalnızca POST istekleri kabul edilir.");
        JsonNode? json;
        using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
        {
            try { json = JsonNode.Parse(reader.ReadToEnd()); }
            catch { return Error(400, "İstek gövdesi geçerli JSON değil."); }
        }
        string? token = req.Headers["X-User-Token"];
        return req.Url!.AbsolutePath switch
        {
            "/api/register" => Register(json, token),
            "/" => Chat(json, token),
            _ => Error(404, "Böyle bir adres yok."),
        };
    }

    private (int, JsonNode) Register(JsonNode? json, string? token)
    {
        string name = (json?["username"] as JsonValue)?.TryGetValue(out string? s) == true ? s!.Trim() : "";
        if (name.Length < 2 || name.Length > 40)
            return Error(400, "Kullanıcı adı 2 ile 40 karakter arasında olmalıdır.");
        lock (_users)
        {
            bool taken = _users.Any(u => u.Key != token && string.Equals(u.Value, name, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(token))
            {
                if (taken) return Error(409, "Bu kullanıcı adı zaten alınmış.");
                string newToken = Guid.NewGuid().ToString("N");
                _users[newToken] = name;
                return (200, new JsonObject { ["userToken"] = newToken, ["username"] = name });
            }
            if (!_users.ContainsKey(token!)) return Error(401, "Kayıtlı kullanıcı kimliği bulunamadı.");
            if (taken) return Error(409, "Bu kullanıcı adı zaten alınmış.");
            _users[token!] = name;
            return (200, new JsonObject { ["username"] = name });
        }
    }

    private (int, JsonNode) Chat(JsonNode? json, string? token)
    {
        lock (_users)
        {
            if (string.IsNullOrEmpty(token) || !_users.ContainsKey(token!))
                return Error(401, "Kayıtlı kullanıcı kimliği bulunamadı. Lütfen yeniden kayıt olun.");
        }
        var user = (json?["messages"] as JsonArray)?.LastOrDefault(m => (string?)m?["role"] == "user");
        string text = (string?)user?["content"] ?? "";
        string content;
        var words = WordsRequest.Match(text);
        if (words.Success)
        {
            var w = new JsonArray();
            foreach (var t in words.Groups[2].Value.Split(' '))
                w.Add(new JsonArray(t, Transliterate(t)));
            content = new JsonObject { ["w"] = w, ["t"] = Transliterate(words.Groups[2].Value) }.ToJsonString(Readable);
        }
        else content = Transliterate(text);
        var message = new JsonObject { ["role"] = "assistant", ["content"] = content };
        return (200, new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["message"] = message }) });
    }

    private static readonly Dictionary<char, string> Letters = new()
    {
        ['ا'] = "a", ['أ'] = "a", ['إ'] = "i", ['آ'] = "ā", ['ب'] = "b", ['ت'] = "t", ['ث'] = "th", ['ج'] = "j",
        ['ح'] = "ḥ", ['خ'] = "kh", ['د'] = "d", ['ذ'] = "dh", ['ر'] = "r", ['ز'] = "z", ['س'] = "s", ['ش'] = "sh",
        ['ص'] = "ṣ", ['ض'] = "ḍ", ['ط'] = "ṭ", ['ظ'] = "ẓ", ['ع'] = "ʿ", ['غ'] = "gh", ['ف'] = "f", ['ق'] = "q",
        ['ك'] = "k", ['ل'] = "l", ['م'] = "m", ['ن'] = "n", ['ه'] = "h", ['و'] = "w", ['ي'] = "y", ['ى'] = "ā",
        ['ة'] = "h", ['ء'] = "ʾ", ['ؤ'] = "ʾ", ['ئ'] = "ʾ", ['\u064E'] = "a", ['\u0650'] = "i", ['\u064F'] = "u",
        ['\u064B'] = "an", ['\u064D'] = "in", ['\u064C'] = "un", ['\u0652'] = "", ['،'] = ",", ['؟'] = "?", ['؛'] = ";",
    };

    /// <summary>Arabic letters and vowel marks become Latin ones; a shadda doubles the letter before it.</summary>
    public static string Transliterate(string text)
    {
        var sb = new StringBuilder();
        string lastLetter = "";
        foreach (char c in text)
        {
            if (c == '\u0651') { sb.Append(lastLetter); continue; }
            string latin = Letters.TryGetValue(c, out var l) ? l : c.ToString();
            if (char.IsLetter(c)) lastLetter = latin;
            sb.Append(latin);
        }
        return sb.ToString();
    }
}
