// Stand-in for NAudio.Lame's LameMP3FileWriter and LAMEPreset (a Windows wrapper around libmp3lame.dll,
// not served on NuGet): encodes 16-bit PCM into an MP3 file through Debian's libmp3lame.so.0.
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.Lame;

/// <summary>LAME preset numbers as in lame.h (V1 = VBR quality 90).</summary>
public enum LAMEPreset
{
    V1 = 490,
    VBR_90 = 490,
}

public class LameMP3FileWriter : IDisposable
{
    private const string Lib = "libmp3lame.so.0";

    [DllImport(Lib)] private static extern IntPtr lame_init();
    [DllImport(Lib)] private static extern int lame_set_in_samplerate(IntPtr gf, int rate);
    [DllImport(Lib)] private static extern int lame_set_num_channels(IntPtr gf, int channels);
    [DllImport(Lib)] private static extern int lame_set_VBR(IntPtr gf, int mode);
    [DllImport(Lib)] private static extern int lame_set_preset(IntPtr gf, int preset);
    [DllImport(Lib)] private static extern int lame_init_params(IntPtr gf);
    [DllImport(Lib)] private static extern int lame_encode_buffer(IntPtr gf, short[] left, short[] right, int samples, byte[] mp3, int size);
    [DllImport(Lib)] private static extern int lame_encode_buffer_interleaved(IntPtr gf, short[] pcm, int samples, byte[] mp3, int size);
    [DllImport(Lib)] private static extern int lame_encode_flush(IntPtr gf, byte[] mp3, int size);
    [DllImport(Lib)] private static extern UIntPtr lame_get_lametag_frame(IntPtr gf, byte[] buffer, UIntPtr size);
    [DllImport(Lib)] private static extern int lame_close(IntPtr gf);

    private readonly FileStream _file;
    private readonly int _channels;
    private IntPtr _gf;
    private byte[] _carry = new byte[0];

    public LameMP3FileWriter(string outFileName, WaveFormat format, LAMEPreset quality)
    {
        if (format.Encoding != WaveFormatEncoding.Pcm || format.BitsPerSample != 16 || format.Channels > 2)
            throw new ArgumentException("Only 16-bit mono or stereo PCM is supported", nameof(format));
        _channels = format.Channels;
        _gf = lame_init();
        lame_set_in_samplerate(_gf, format.SampleRate);
        lame_set_num_channels(_gf, _channels);
        lame_set_VBR(_gf, 4); // vbr_default: a V preset only tunes it, it does not switch VBR on
        lame_set_preset(_gf, (int)quality);
        if (lame_init_params(_gf) < 0)
        {
            lame_close(_gf);
            throw new ArgumentException("LAME rejected the format", nameof(format));
        }
        _file = File.Create(outFileName);
    }

    public void Write(byte[] buffer, int offset, int count)
    {
        // Whole sample frames are encoded; a trailing partial frame waits for the next call.
        var data = new byte[_carry.Length + count];
        Buffer.BlockCopy(_carry, 0, data, 0, _carry.Length);
        Buffer.BlockCopy(buffer, offset, data, _carry.Length, count);
        int frames = data.Length / (2 * _channels);
        _carry = data.Skip(frames * 2 * _channels).ToArray();

        var pcm = new short[frames * _channels];
        Buffer.BlockCopy(data, 0, pcm, 0, pcm.Length * 2);
        var mp3 = new byte[frames * 5 / 4 + 7200];
        int n = _channels == 1
            ? lame_encode_buffer(_gf, pcm, pcm, frames, mp3, mp3.Length)
            : lame_encode_buffer_interleaved(_gf, pcm, frames, mp3, mp3.Length);
        if (n < 0) throw new IOException("LAME encoding failed (" + n + ")");
        _file.Write(mp3, 0, n);
    }

    public void Dispose()
    {
        if (_gf == IntPtr.Zero) return;
        try
        {
            var mp3 = new byte[7200];
            int n = lame_encode_flush(_gf, mp3, mp3.Length);
            if (n > 0) _file.Write(mp3, 0, n);
            // The first frame was written as a placeholder for the Xing/LAME tag (length, seek table).
            int tag = (int)lame_get_lametag_frame(_gf, mp3, (UIntPtr)mp3.Length);
            if (tag > 0 && tag <= mp3.Length)
            {
                _file.Position = 0;
                _file.Write(mp3, 0, tag);
            }
        }
        finally
        {
            lame_close(_gf);
            _gf = IntPtr.Zero;
            _file.Dispose();
        }
    }
}
