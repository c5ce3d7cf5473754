// Stand-in for NAudio's AudioFileReader (NAudio.dll, Windows ACM / Media Foundation decoders): opens a
// WAV through NAudio.Core's WaveFileReader or an MP3 through NAudio.Core's Mp3FileReaderBase with NLayer
// decoding the frames, and hands it out as 32-bit float samples. Length and Position count bytes of those
// float samples, as in the real one. NLayer 1.14 mis-decodes 16/22.05/24 kHz (MPEG-2) MP3s: its MpegFile
// miscounts their frame size, so NAudio.Core cuts the frames, and its band tables for these rates hold the
// 32-48 kHz values (fixed upstream, naudio/NLayer#26), which the static constructor below corrects.
using System.Reflection;
using NLayer;

namespace NAudio.Wave;

public class AudioFileReader : WaveStream, ISampleProvider
{
    private readonly WaveStream _reader;
    private readonly ISampleProvider _samples;

    public AudioFileReader(string fileName)
    {
        _reader = Path.GetExtension(fileName).Equals(".mp3", StringComparison.OrdinalIgnoreCase)
            ? new Mp3FileReaderBase(fileName, format => new NLayerFrameDecompressor(format))
            : new WaveFileReader(fileName);
        _samples = _reader.ToSampleProvider();
    }

    public override WaveFormat WaveFormat => _samples.WaveFormat;

    public override long Length => _reader.Length / _reader.BlockAlign * WaveFormat.BlockAlign;

    public override long Position
    {
        get => _reader.Position / _reader.BlockAlign * WaveFormat.BlockAlign;
        set => _reader.Position = value / WaveFormat.BlockAlign * _reader.BlockAlign;
    }

    public int Read(float[] buffer, int offset, int count) => _samples.Read(buffer, offset, count);

    public override int Read(byte[] buffer, int offset, int count)
    {
        var samples = new float[count / 4];
        int read = Read(samples, 0, samples.Length);
        Buffer.BlockCopy(samples, 0, buffer, offset, read * 4);
        return read * 4;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _reader.Dispose();
        base.Dispose(disposing);
    }

    // Decodes NAudio.Core's MP3 frames to float with NLayer.
    private sealed class NLayerFrameDecompressor : IMp3FrameDecompressor, IMpegFrame
    {
        private readonly MpegFrameDecoder _decoder = new();
        private Mp3Frame _frame = null!;
        private int _readOffset, _bitsRead;
        private ulong _bitBucket;

        static NLayerFrameDecompressor()
        {
            var decoder = typeof(MpegFrameDecoder).Assembly.GetType("NLayer.Decoder.LayerIIIDecoder");
            int[][]? Table(string name) => decoder?.GetField(name, BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) as int[][];
            // Rows: 44.1, 48, 32, 22.05, 24, 16, 11.025, 12, 8 kHz; the 11.025 kHz rows are right.
            if (Table("_sfBandIndexLTable") is { Length: 9 } l && Table("_sfBandIndexSTable") is { Length: 9 } s && l[3][1] == 4)
            {
                l[3] = l[5] = l[6];
                l[4] = new[] { 0, 6, 12, 18, 24, 30, 36, 44, 54, 66, 80, 96, 114, 136, 162, 194, 232, 278, 332, 394, 464, 540, 576 };
                s[3] = new[] { 0, 4, 8, 12, 18, 24, 32, 42, 56, 74, 100, 132, 174, 192 };
                s[4] = new[] { 0, 4, 8, 12, 18, 26, 36, 48, 62, 80, 104, 136, 180, 192 };
                s[5] = s[6];
            }
        }

        public NLayerFrameDecompressor(WaveFormat mp3Format) =>
            OutputFormat = WaveFormat.CreateIeeeFloatWaveFormat(mp3Format.SampleRate, mp3Format.Channels);

        public WaveFormat OutputFormat { get; }

        public int DecompressFrame(Mp3Frame frame, byte[] dest, int destOffset)
        {
            _frame = frame;
            return _decoder.DecodeFrame(this, dest, destOffset);
        }

        void IMp3FrameDecompressor.Reset() => _decoder.Reset();

        public void Dispose() { }

        // IMpegFrame, read from the 4-byte frame header.
        private int H(int i) => _frame.RawData[i];
        public int SampleRate => _frame.SampleRate;
        public int SampleRateIndex => (H(2) >> 2) & 3;
        public int FrameLength => _frame.FrameLength;
        public int BitRate => _frame.BitRate;
        public NLayer.MpegVersion Version => ((H(1) >> 3) & 3) switch { 3 => NLayer.MpegVersion.Version1, 2 => NLayer.MpegVersion.Version2, _ => NLayer.MpegVersion.Version25 };
        public NLayer.MpegLayer Layer => (NLayer.MpegLayer)(4 - ((H(1) >> 1) & 3));
        public MpegChannelMode ChannelMode => (MpegChannelMode)(H(3) >> 6);
        public int ChannelModeExtension => (H(3) >> 4) & 3;
        public int SampleCount => _frame.SampleCount;
        public int BitRateIndex => H(2) >> 4;
        public bool IsCopyrighted => (H(3) & 8) != 0;
        public bool HasCrc => (H(1) & 1) == 0;
        public bool IsCorrupted => false;

        void IMpegFrame.Reset()
        {
            _readOffset = HasCrc ? 6 : 4;
            _bitBucket = 0;
            _bitsRead = 0;
        }

        public int ReadBits(int bitCount)
        {
            while (_bitsRead < bitCount)
            {
                if (_readOffset >= _frame.RawData.Length) throw new EndOfStreamException();
                _bitBucket = (_bitBucket << 8) | _frame.RawData[_readOffset++];
                _bitsRead += 8;
            }
            _bitsRead -= bitCount;
            return (int)((_bitBucket >> _bitsRead) & ((1UL << bitCount) - 1));
        }
    }
}
