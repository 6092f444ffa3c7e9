using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using IxneLio.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxneLio.Tests;

/// <summary>Each test gets an app-data folder of its own (never the user's), and runs its windows'
/// async work on its own thread by pumping the message queue.</summary>
public abstract class AppTest : IDisposable
{
    public const string AccessCode = "test-code";
    private static readonly Lazy<string> StubUrl = new(() =>
    {
        int port = FreePort();
        new StubServer(port, AccessCode).Start();
        return $"http://localhost:{port}";
    });
    protected readonly string AppData = Path.Combine(Path.GetTempPath(), "ixnelio-test-" + Guid.NewGuid().ToString("N"));

    protected AppTest()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    }

    public void Dispose()
    {
        foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
        try { Directory.Delete(AppData, true); } catch { }
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>A config pointed at the server stand-in, with no user yet.</summary>
    protected static AppConfig Unregistered() => new() { ServerUrl = StubUrl.Value, AccessCode = AccessCode };

    /// <summary>A config with a user the server stand-in knows.</summary>
    protected static AppConfig Registered()
    {
        var cfg = Unregistered();
        cfg.Username = "u" + Guid.NewGuid().ToString("N").Substring(0, 10);
        using var http = new HttpClient();
        var req = new HttpRequestMessage(HttpMethod.Post, cfg.ServerUrl + "/api/register")
        {
            Content = new StringContent(JsonSerializer.Serialize(new { username = cfg.Username }), Encoding.UTF8, "application/json"),
        };
        req.Headers.Add("Authorization", "Bearer " + AccessCode);
        var body = http.SendAsync(req).Result.Content.ReadAsStringAsync().Result;
        cfg.UserToken = JsonDocument.Parse(body).RootElement.GetProperty("userToken").GetString()!;
        ConfigManager.Save(cfg);
        return cfg;
    }

    protected static void PumpUntil(Func<bool> done, int timeoutMs = 10000)
    {
        var until = DateTime.Now.AddMilliseconds(timeoutMs);
        while (!done())
        {
            if (DateTime.Now > until) throw new TimeoutException("the window did not get there in time");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    protected static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    protected static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control =>
        All(root).OfType<T>().First(c => match?.Invoke(c) ?? true);

    protected static void Click(Control root, string text) => Find<ModernButton>(root, b => b.Text == text).PerformClick();

    /// <summary>Clicks a control that has no PerformClick, such as a label.</summary>
    protected static void RaiseClick(Control control) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, new object[] { EventArgs.Empty });

    protected static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>Answers the modal dialogs that open while the test runs: the handler is given each
    /// one once; a MessageBox it leaves alone is closed.</summary>
    protected static IDisposable AnswerDialogs(Action<Form> handler)
    {
        var seen = new HashSet<Form>();
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal && seen.Add(f)).ToList())
            {
                handler(f);
                if (f.GetType().Name == "MessageBoxForm" && !f.IsDisposed) f.Close();
            }
        };
        timer.Start();
        return timer;
    }
}

/// <summary>An HTTP server on this machine that gives the scripted answers in turn and keeps the
/// request bodies, for the replies the server stand-in never gives.</summary>
public sealed class Responder : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Queue<(int Status, string Body)> _answers;
    public readonly List<string> Requests = new();
    public string Url { get; }

    public Responder(params (int Status, string Body)[] answers)
    {
        _answers = new(answers);
        Url = $"http://localhost:{AppTest.FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var ctx = await _listener.GetContextAsync();
                lock (Requests) Requests.Add(new StreamReader(ctx.Request.InputStream).ReadToEnd());
                var (status, body) = _answers.Count > 1 ? _answers.Dequeue() : _answers.Peek();
                var bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        });
    }

    /// <summary>A chat-completions reply whose message is the given content.</summary>
    public static (int, string) Chat(string content) =>
        (200, JsonSerializer.Serialize(new { choices = new[] { new { message = new { content } } } }));

    public static (int, string) Error(int status, string message) =>
        (status, JsonSerializer.Serialize(new { error = new { message } }));

    public AppConfig Config() => new() { ServerUrl = Url, AccessCode = "x", UserToken = "token" };

    public void Dispose() => _listener.Close();
}

public static class ConfigExtensions
{
    public static AppConfig With(this AppConfig cfg, Action<AppConfig> change)
    {
        change(cfg);
        return cfg;
    }
}
