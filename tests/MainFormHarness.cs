using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace TorneVex.Tests;

// MainForm harness. LoopbackServer: a scoring server on http://127.0.0.1:<free port>/ that answers each .nxscript by its
// name (Scripts; defaults cover a connect, with NO server identity: a connect that succeeds with an identity broadcasts
// Beacon discovery on the real interfaces) and records "METHOD /path?query body" in Requests. MainFormHarness.Run makes a
// MainForm (first-run test mode by default) on its own UI thread, aims it at the server and pumps messages while the test
// body awaits. Classes using it join [Collection("MainForm")] (serial). SettingsScope restores Settings.Default.

[CollectionDefinition("MainForm", DisableParallelization = true)]
public class MainFormCollection;

sealed class LoopbackServer : IDisposable
{
    readonly HttpListener listener = new();
    internal readonly int Port;
    internal readonly List<string> Requests = [];
    /// <summary>Script name without ".nxscript" -> answer (status, content type, body) from the request and its body.</summary>
    internal readonly Dictionary<string, Func<HttpListenerRequest, string, (int Status, string ContentType, string Body)>> Scripts = new(StringComparer.OrdinalIgnoreCase);

    internal LoopbackServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Json("display_list_v1", """{"ok":true}""");
        Json("serveridentity_v1", """{"ok":false,"error":"Server identity not initialized"}""");
        Json("deviceregister_v1", """{"ok":true}""");
        Json("deviceheartbeat_v1", """{"ok":true}""");
        Json("displayoperations_list_v1", """{"ok":true,"displays":[]}""");
        Json("displaymeetselection_get_v1", """{"ok":true,"configured":false,"revision":0,"meets":[],"sessions":[]}""");
        Json("meetlist_v1", """{"ok":true,"meets":[]}""");
        Json("deviceassignments_get_v1", """{"ok":true,"found":false,"encodedAssignments":""}""");
        Json("liveview_requests_v1", """{"ok":true,"displays":[]}""");
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        listener.Start();
        Task.Run(ServeAsync);
    }

    internal void Json(string script, string body, int status = 200) => Scripts[script] = (_, _) => (status, "application/json", body);

    /// <summary>The recorded requests of one script.</summary>
    internal string[] Seen(string script) { lock (Requests) return [.. Requests.Where(r => r.Contains("/" + script + ".nxscript"))]; }

    async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    void Answer(HttpListenerContext context)
    {
        string body;
        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
        lock (Requests) Requests.Add(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + (body.Length > 0 ? " " + body : ""));
        string script = Path.GetFileNameWithoutExtension(context.Request.Url.AbsolutePath);
        var (status, type, text) = Scripts.TryGetValue(script, out var handler) ? handler(context.Request, body) : (404, "application/json", """{"ok":false}""");
        var bytes = Encoding.UTF8.GetBytes(text);
        try
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
        catch (Exception) { }
    }

    public void Dispose() { try { listener.Stop(); listener.Close(); } catch (Exception) { } }
}

static class MainFormHarness
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>
    /// Runs body with a new MainForm (handle created, address and port aimed at server) on a fresh UI thread, pumping
    /// messages until the body ends (30 s cap); rethrows its failure. Monitor preferences go to a temp folder.
    /// </summary>
    internal static void Run(LoopbackServer server, Func<MainForm, Task> body, bool firstRunTest = true)
    {
        string folder = Path.Combine(Path.GetTempPath(), "tornevex-mainform-" + Guid.NewGuid().ToString("N"));
        var preferences = typeof(MainForm).Assembly.GetType("TorneVex.LocalDisplayPreferences")!.GetField("FilePath", Any)!;
        var savedPreferences = preferences.GetValue(null);
        preferences.SetValue(null, Path.Combine(folder, "display-preferences.json"));
        Exception? failure = null;
        var invokeControl = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", Any);
        var previousInvokeControl = invokeControl?.GetValue(null);
        var thread = new Thread(() =>
        {
            try
            {
                // Mono's WindowsFormsSynchronizationContext posts through one static control (made by the first thread that
                // used it, and re-installed by modal loops), so it is pointed at a control of this thread.
                using var marshal = new Control();
                marshal.CreateControl();
                invokeControl?.SetValue(null, marshal);
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                var form = new MainForm(firstRunTest);
                _ = form.Handle;
                form.Get<TextBox>("txtServerAddress").Text = "127.0.0.1";
                form.Get<TextBox>("txtPort").Text = server.Port.ToString();
                var task = body(form);
                var until = DateTime.UtcNow.AddSeconds(30);
                while (!task.IsCompleted && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(2); }
                string state = task.IsCompleted ? "" : $"The test body did not finish within 30 s. Open forms: {string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.Text + (f.Modal ? " (modal)" : "")))}; "
                    + $"{(form.IsDisposed ? "" : form.Status())}; requests: {string.Join(" | ", server.Requests.Select(r => r.Length > 120 ? r.Substring(0, 120) : r))}";
                // A test may have closed (and so disposed) the form; the form's Dispose must run only once.
                if (!form.IsDisposed) form.Dispose();
                if (!task.IsCompleted) throw new TimeoutException(state);
                task.GetAwaiter().GetResult();
            }
            catch (Exception ex) { failure = ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        invokeControl?.SetValue(null, previousInvokeControl);
        preferences.SetValue(null, savedPreferences);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>A private field of the form (controls, flags, lists).</summary>
    internal static T Get<T>(this MainForm form, string field) => Private.Field<T>(form, field);

    internal static void Set(this MainForm form, string field, object? value) => typeof(MainForm).GetField(field, Any)!.SetValue(form, value);

    /// <summary>Calls a private method of the form and awaits it when it returns a task.</summary>
    internal static async Task<object?> CallAsync(this MainForm form, string method, params object?[] args)
    {
        var result = Private.Call(typeof(MainForm), form, method, args);
        if (result is not Task task) return result;
        await task;
        return task.GetType().GetProperty("Result")?.GetValue(task);
    }

    /// <summary>ConnectToServerAsync(false) with the address and port in the form's boxes.</summary>
    internal static async Task<bool> ConnectAsync(this MainForm form) => (bool)(await form.CallAsync("ConnectToServerAsync", false))!;

    internal static string Status(this MainForm form) => form.Get<Label>("lblStatus").Text;

    /// <summary>
    /// From now until the returned timer is disposed, answers every modal dialog (MessageBox included) with answer and
    /// records "title: message" (a MessageBox's text, else the dialog's label texts); act may change the dialog first.
    /// </summary>
    internal static System.Windows.Forms.Timer Dismiss(List<string> seen, DialogResult answer = DialogResult.OK, Action<Form>? act = null)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
            {
                var text = dialog.GetType().GetField("msgbox_text", Any)?.GetValue(dialog) as string
                    ?? string.Join(" ", dialog.Controls.Cast<Control>().SelectMany(Flatten).OfType<Label>().Select(l => l.Text));
                seen.Add(dialog.Text + ": " + text);
                act?.Invoke(dialog);
                dialog.DialogResult = answer;
            }
        };
        timer.Start();
        return timer;
    }

    /// <summary>Awaits (pumping) until the condition holds; fails after 10 s.</summary>
    internal static async Task WaitUntil(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("The awaited condition did not hold within 10 s.");
            await Task.Delay(20);
        }
    }

    internal static IEnumerable<Control> Flatten(Control control) => control.Controls.Cast<Control>().SelectMany(Flatten).Prepend(control);
}

/// <summary>Snapshots the user settings the form reads or writes and restores (and saves) them on Dispose.</summary>
sealed class SettingsScope : IDisposable
{
    static readonly string[] Names = ["LastServerIdentity", "LastServerAddress", "LastServerPort", "DeviceId", "OperatingRole", "HideToTrayNoticeDismissed", "SiteFolder"];
    readonly object[] values = [.. Names.Select(name => Settings.Default[name])];

    // No saved server identity, so no test can start a rediscovery sweep of this machine's networks.
    public SettingsScope() => Settings.Default.LastServerIdentity = "";

    public void Dispose()
    {
        for (int i = 0; i < Names.Length; i++) Settings.Default[Names[i]] = values[i];
        Settings.Default.Save();
    }
}
