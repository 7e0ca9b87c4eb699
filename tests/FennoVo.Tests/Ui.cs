using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("FennoVo.Tests.ClipboardFirst", "FennoVo.Tests")]

namespace FennoVo.Tests;

/// <summary>
/// Runs a test's windows on a thread of their own (Xvfb's $DISPLAY), pumps their messages, and
/// answers the modal dialogs they open.
/// </summary>
internal sealed class Ui
{
    private readonly List<string> messages = [];
    private Func<Form, bool>? dialog;
    private readonly Dictionary<Form, DateTime> seen = [];

    /// <summary>The texts of the message boxes that were shown and closed.</summary>
    public IReadOnlyList<string> Messages => messages;

    // Mono posts every Windows Forms continuation to the thread that first made its
    // synchronization context, so all tests' windows live on one thread.
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> work = new();
    private static readonly Thread thread = StartThread();

    private static Thread StartThread()
    {
        var ui = new Thread(() => { foreach (var item in work.GetConsumingEnumerable()) item(); }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        return ui;
    }

    public static void Run(Action<Ui> body)
    {
        Exception? failure = null;
        var ui = new Ui();
        using var done = new ManualResetEventSlim();
        work.Add(() =>
        {
            using var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) => ui.AnswerDialogs();
            timer.Start();
            try { body(ui); }
            catch (Exception e) { failure = e; }
            finally
            {
                // The windows close the way the program closes them, which ends hosts and sessions.
                foreach (var main in Application.OpenForms.OfType<MainForm>().ToArray())
                {
                    _ = main.ShutdownFromService();
                    try { Pump(() => main.IsDisposed || !main.Visible); } catch (TimeoutException) { }
                }
                foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) form.Dispose();
                done.Set();
            }
        });
        done.Wait();
        if (failure is not null) throw new Exception(failure.Message + string.Concat(ui.messages.Select(text => " | Mensagem: " + text)), failure);
    }

    /// <summary>The next modal dialog other than a message box goes to handle; it returns true when done with it.</summary>
    public void OnDialog(Func<Form, bool> handle) => dialog = handle;

    public static void Pump(Func<bool> until, int seconds = 20, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!until())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Não ocorreu a condição da linha " + line);
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Application.DoEvents();
    }

    /// <summary>Waits for a task while the windows keep running.</summary>
    public static void Await(Task task, int seconds = 30)
    {
        Pump(() => task.IsCompleted, seconds);
        task.GetAwaiter().GetResult();
    }

    public static T Await<T>(Task<T> task, int seconds = 30)
    {
        Await((Task)task, seconds);
        return task.Result;
    }

    public static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        All(root).OfType<T>().First(match);

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    public static T OpenForm<T>() where T : Form => Application.OpenForms.OfType<T>().Single();

    private void AnswerDialogs()
    {
        foreach (var form in Application.OpenForms.Cast<Form>().Where(form => form.Modal && form.Visible).ToArray())
        {
            var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            if (text is not null) { messages.Add((string)text.GetValue(form)!); form.Close(); }
            else if (dialog is { } handle)
            {
                // Answered from the message queue, not inside this tick, so that what the answer
                // opens (another dialog, a message box) is answered by later ticks.
                dialog = null;
                form.BeginInvoke(new Action(() => { if (!handle(form)) dialog ??= handle; }));
            }
            // A dialog that nobody answers would hold the test forever: it is closed and reported.
            else if (!seen.TryGetValue(form, out var since)) seen[form] = DateTime.UtcNow;
            else if (DateTime.UtcNow - since > TimeSpan.FromSeconds(45)) { messages.Add("Diálogo sem resposta: " + form.Text); form.Close(); }
        }
    }
}

/// <summary>Gives each test its own settings and history (the user's folder under XDG_CONFIG_HOME).</summary>
public abstract class WindowTest : IDisposable
{
    private readonly string settings = Path.Combine(Path.GetTempPath(), "fennovo-settings-" + Guid.NewGuid().ToString("N"));

    protected WindowTest() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", settings);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        if (Directory.Exists(settings)) Directory.Delete(settings, true);
    }
}

/// <summary>
/// Runs the viewer's Ctrl+V test before every other: Mono reads what another program copies only
/// until this process has set its clipboard (README), which the other tests do.
/// </summary>
public sealed class ClipboardFirst : ITestCollectionOrderer, Xunit.Sdk.ITestCaseOrderer
{
    public IEnumerable<Xunit.Abstractions.ITestCollection> OrderTestCollections(IEnumerable<Xunit.Abstractions.ITestCollection> collections) =>
        collections.OrderBy(collection => !collection.DisplayName.EndsWith(nameof(ViewerTests)));

    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : Xunit.Abstractions.ITestCase =>
        cases.OrderBy(test => test.TestMethod.Method.Name != nameof(ViewerTests.FilesAreSentReceivedAndBrowsedFromTheSessionWindow));
}
