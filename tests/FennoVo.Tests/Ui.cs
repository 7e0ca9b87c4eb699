using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FennoVo.Tests;

/// <summary>
/// Runs a test's windows on a thread of their own (Xvfb's $DISPLAY), pumps their messages, and
/// answers the modal dialogs they open.
/// </summary>
internal sealed class Ui
{
    private readonly List<string> messages = [];
    private Func<Form, bool>? dialog;

    /// <summary>The texts of the message boxes that were shown and closed.</summary>
    public IReadOnlyList<string> Messages => messages;

    public static void Run(Action<Ui> body)
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(null);
            var ui = new Ui();
            using var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) => ui.AnswerDialogs();
            timer.Start();
            try { body(ui); }
            catch (Exception e) { failure = e; }
            finally { foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) form.Dispose(); }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure is not null) throw new Exception(failure.Message, failure);
    }

    /// <summary>The next modal dialog other than a message box goes to handle; it returns true when done with it.</summary>
    public void OnDialog(Func<Form, bool> handle) => dialog = handle;

    public static void Pump(Func<bool> until, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!until())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("A condição esperada não ocorreu.");
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Application.DoEvents();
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
            else if (dialog is not null && dialog(form)) dialog = null;
        }
    }
}
