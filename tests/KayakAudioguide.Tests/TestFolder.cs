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
