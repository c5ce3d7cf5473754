namespace KayakAudioguide.Tests;

/// <summary>
/// A fresh folder under the temp folder, removed with the test class.
/// </summary>
public abstract class TestFolder : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "kayak-tests", Guid.NewGuid().ToString("N"));

    protected TestFolder() => Directory.CreateDirectory(Root);

    /// <summary>A silent MP3 shipped with the program.</summary>
    protected static string SampleMp3 => Path.Combine(AppContext.BaseDirectory, "Assets", "system_mp3", "init.mp3");

    public virtual void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>
/// The program's UI thread for tests: an STA thread with a message loop.
/// </summary>
public static class Ui
{
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new();

    /// <summary>
    /// One STA thread for every UI test, as the program has one UI thread: Mono's WinForms posts
    /// every awaited continuation to the first UI thread, so a second one would never see them.
    /// </summary>
    private static readonly Thread Loop = StartThread();

    private static Thread StartThread()
    {
        var thread = new Thread(() => { foreach (var work in Work.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    /// <summary>Runs the body on the UI thread and rethrows what it threw.</summary>
    public static void Sta(Action body)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { body(); }
            catch (Exception ex) { failure = ex; }
            finally { done.Set(); }
        });
        done.Wait();
        if (failure is not null)
            throw new Exception(failure.Message, failure);
    }

    /// <summary>Runs the test once the form is shown, then closes the form.</summary>
    public static void Run<TForm>(Func<TForm> create, Action<TForm> test) where TForm : Form => Sta(() =>
    {
        Exception? failure = null;
        using var form = create();
        form.Shown += (_, _) =>
        {
            try { test(form); }
            catch (Exception ex) { failure = ex; }
            finally { if (!form.IsDisposed) form.Close(); }
        };
        Application.Run(form);
        if (failure is not null)
            throw failure;
    });

    /// <summary>Answers the message boxes the screens show: the next one only, or every one until disposed.</summary>
    public static System.Windows.Forms.Timer AnswerMessageBoxes(DialogResult answer, bool onlyNext = true)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList())
            {
                if (onlyNext) timer.Dispose();
                box.DialogResult = answer;
                if (onlyNext) return;
            }
        };
        timer.Start();
        return timer;
    }
}
