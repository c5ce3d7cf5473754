// Stand-in for System.Speech.Synthesis (SAPI, Windows only): the voices and the speech come from
// Debian's espeak-ng. Speak writes the WAV named by SetOutputToWaveFile; on the default audio device
// (none here) the speech is synthesised to a temporary WAV and "played" into nothing for its duration.
// SpeakAsync queues the same work in the background and raises SpeakCompleted on the SynchronizationContext
// of the creating thread when there is one.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using NAudio.Wave;

namespace System.Speech.Synthesis;

public sealed class VoiceInfo
{
    internal VoiceInfo(string name, string language)
    {
        Name = name;
        Language = language;
    }

    public string Name { get; }

    /// <summary>espeak-ng language code, passed to -v.</summary>
    internal string Language { get; }
}

public sealed class InstalledVoice
{
    internal InstalledVoice(VoiceInfo voiceInfo) => VoiceInfo = voiceInfo;

    public VoiceInfo VoiceInfo { get; }
}

public class SpeakCompletedEventArgs : AsyncCompletedEventArgs
{
    internal SpeakCompletedEventArgs(Exception? error, bool cancelled) : base(error, cancelled, null) { }
}

public sealed class SpeechSynthesizer : IDisposable
{
    // "espeak-ng --voices" columns: Pty Language Age/Gender VoiceName File [Other languages].
    // French voices come first, as on the French Windows this program targets.
    private static readonly Lazy<InstalledVoice[]> Voices = new(() => Run("--voices").Split('\n').Skip(1)
        .Select(line => line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        .Where(cols => cols.Length >= 5)
        .Select(cols => new InstalledVoice(new VoiceInfo(cols[3].Replace('_', ' '), cols[1])))
        .OrderBy(v => v.VoiceInfo.Language.StartsWith("fr") ? 0 : 1)
        .ToArray());

    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private CancellationTokenSource _cancel = new();
    private Task _queue = Task.CompletedTask;
    private string? _voice = Voices.Value.FirstOrDefault()?.VoiceInfo.Language;
    private string? _waveFile;
    private bool _toNull, _disposed;
    private int _rate, _volume = 100;

    public event EventHandler<SpeakCompletedEventArgs>? SpeakCompleted;

    /// <summary>-10..10; 0 is espeak-ng's 175 words per minute, ±10 is three times faster/slower.</summary>
    public int Rate
    {
        get => _rate;
        set => _rate = value is >= -10 and <= 10 ? value : throw new ArgumentOutOfRangeException(nameof(value));
    }

    /// <summary>0..100, espeak-ng's amplitude (100 is its default).</summary>
    public int Volume
    {
        get => _volume;
        set => _volume = value is >= 0 and <= 100 ? value : throw new ArgumentOutOfRangeException(nameof(value));
    }

    public ReadOnlyCollection<InstalledVoice> GetInstalledVoices() => Array.AsReadOnly(Voices.Value);

    public void SelectVoice(string name) =>
        _voice = Voices.Value.FirstOrDefault(v => v.VoiceInfo.Name == name)?.VoiceInfo.Language
            ?? throw new ArgumentException("Cannot set voice. No matching voice is installed or the voice was disabled.", nameof(name));

    public void SetOutputToWaveFile(string path)
    {
        _waveFile = path;
        _toNull = false;
    }

    public void SetOutputToNull()
    {
        _waveFile = null;
        _toNull = true;
    }

    public void Speak(string textToSpeak) => Job(textToSpeak)(CancellationToken.None);

    public void SpeakAsync(string textToSpeak)
    {
        var job = Job(textToSpeak);
        var token = _cancel.Token;
        _queue = _queue.ContinueWith(_ =>
        {
            Exception? error = null;
            try
            {
                token.ThrowIfCancellationRequested();
                job(token);
            }
            catch (Exception e)
            {
                error = e;
            }
            var args = new SpeakCompletedEventArgs(token.IsCancellationRequested ? null : error, token.IsCancellationRequested);
            if (_context == null) OnCompleted(args);
            else _context.Post(_ => OnCompleted(args), null);
        }, TaskScheduler.Default);
    }

    public void SpeakAsyncCancelAll()
    {
        _cancel.Cancel();
        _cancel = new CancellationTokenSource();
    }

    /// <summary>Cancels queued speech; a disposed synthesizer raises no more events.</summary>
    public void Dispose()
    {
        _disposed = true;
        SpeakAsyncCancelAll();
    }

    private void OnCompleted(SpeakCompletedEventArgs args)
    {
        if (!_disposed) SpeakCompleted?.Invoke(this, args);
    }

    // Takes the settings as they are now, so later changes do not touch queued speech.
    private Action<CancellationToken> Job(string text)
    {
        string? file = _waveFile;
        bool toNull = _toNull;
        int speed = Math.Max(80, Math.Min(450, (int)Math.Round(175 * Math.Pow(3, _rate / 10.0))));
        string args = (_voice == null ? "" : "-v " + _voice + " ") + $"-s {speed} -a {_volume} -b 1 --stdin -w ";
        return token =>
        {
            if (toNull) return;
            var wav = file ?? Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
            try
            {
                Run(args + "\"" + wav + "\"", text, token);
                if (file == null)
                    using (var played = new WaveFileReader(wav))
                        token.WaitHandle.WaitOne(played.TotalTime);
            }
            finally
            {
                if (file == null) File.Delete(wav);
            }
        };
    }

    private static string Run(string arguments, string? input = null, CancellationToken token = default)
    {
        using var p = Process.Start(new ProcessStartInfo("espeak-ng", arguments)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        using (token.Register(() => { try { p.Kill(); } catch { } }))
        {
            var error = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEndAsync();
            var bytes = Encoding.UTF8.GetBytes(input ?? "");
            p.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
            p.StandardInput.Close();
            p.WaitForExit();
            token.ThrowIfCancellationRequested();
            if (p.ExitCode != 0) throw new InvalidOperationException("espeak-ng: " + error.Result.Trim());
            return output.Result;
        }
    }
}
