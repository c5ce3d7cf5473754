// Stand-in for NAudio's WaveOutEvent (the Windows sound card through waveOut): plays into nothing.
// A background thread pulls the stream at real-time pace and raises PlaybackStopped at its end or
// after Stop, on the SynchronizationContext of the creating thread when there is one, like the real one.
using System.Diagnostics;

namespace NAudio.Wave;

public class WaveOutEvent : IWavePlayer
{
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly AutoResetEvent _wake = new(false);
    private IWaveProvider? _source;
    private Thread? _thread;
    private volatile PlaybackState _state;

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public float Volume { get; set; } = 1f;

    public PlaybackState PlaybackState => _state;

    public WaveFormat OutputWaveFormat => _source!.WaveFormat;

    public void Init(IWaveProvider waveProvider) => _source = waveProvider;

    public void Play()
    {
        if (_source == null) throw new InvalidOperationException("Must call Init first");
        bool start = _state == PlaybackState.Stopped;
        _state = PlaybackState.Playing;
        _wake.Set();
        if (start)
        {
            _thread = new Thread(PlaybackThread) { IsBackground = true, Name = "WaveOutEvent" };
            _thread.Start();
        }
    }

    public void Pause()
    {
        if (_state == PlaybackState.Playing) _state = PlaybackState.Paused;
    }

    /// <summary>Returns once the playback thread has stopped reading the source.</summary>
    public void Stop()
    {
        if (_state == PlaybackState.Stopped) return;
        _state = PlaybackState.Stopped;
        _wake.Set();
        if (_thread != Thread.CurrentThread) _thread?.Join();
    }

    private void PlaybackThread()
    {
        Exception? error = null;
        try
        {
            var format = _source!.WaveFormat;
            var buffer = new byte[Math.Max(1, format.AverageBytesPerSecond / 10 / format.BlockAlign) * format.BlockAlign];
            var clock = Stopwatch.StartNew();
            long played = 0;
            while (_state != PlaybackState.Stopped)
            {
                if (_state == PlaybackState.Paused)
                {
                    clock.Stop();
                    _wake.WaitOne();
                    clock.Start();
                    continue;
                }
                // Sleep until the audio handed out so far has "sounded", then pull the next 100 ms.
                var ahead = TimeSpan.FromSeconds((double)played / format.AverageBytesPerSecond) - clock.Elapsed;
                if (ahead > TimeSpan.Zero)
                {
                    _wake.WaitOne(ahead);
                    continue;
                }
                int read = _source.Read(buffer, 0, buffer.Length);
                if (read == 0) break;
                played += read;
            }
        }
        catch (Exception e)
        {
            error = e;
        }
        _state = PlaybackState.Stopped;

        var handler = PlaybackStopped;
        if (handler == null) return;
        var args = new StoppedEventArgs(error);
        if (_context == null) handler(this, args);
        else _context.Post(_ => handler(this, args), null);
    }

    public void Dispose() => Stop();
}
