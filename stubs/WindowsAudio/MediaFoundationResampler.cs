// Stand-in for NAudio's MediaFoundationResampler (Windows Media Foundation): converts a wave provider to
// the requested rate, channel count (mono/stereo) and 16/24-bit PCM or float, resampling with
// NAudio.Core's WDL resampler.
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave;

public class MediaFoundationResampler : IWaveProvider, IDisposable
{
    private readonly IWaveProvider _output;

    public MediaFoundationResampler(IWaveProvider sourceProvider, WaveFormat outputFormat)
    {
        ISampleProvider samples = sourceProvider.ToSampleProvider();
        if (samples.WaveFormat.SampleRate != outputFormat.SampleRate)
            samples = new WdlResamplingSampleProvider(samples, outputFormat.SampleRate);
        if (samples.WaveFormat.Channels == 2 && outputFormat.Channels == 1) samples = samples.ToMono();
        else if (samples.WaveFormat.Channels == 1 && outputFormat.Channels == 2) samples = samples.ToStereo();
        else if (samples.WaveFormat.Channels != outputFormat.Channels)
            throw new ArgumentException("Unsupported channel conversion", nameof(outputFormat));

        _output = outputFormat.Encoding == WaveFormatEncoding.IeeeFloat ? new SampleToWaveProvider(samples)
            : outputFormat.BitsPerSample switch
            {
                16 => new SampleToWaveProvider16(samples),
                24 => new SampleToWaveProvider24(samples),
                _ => throw new ArgumentException("Unsupported output format", nameof(outputFormat))
            };
    }

    /// <summary>1 (linear) to 60 (best) in Media Foundation; the WDL resampler has one quality.</summary>
    public int ResamplerQuality { get; set; } = 60;

    public WaveFormat WaveFormat => _output.WaveFormat;

    public int Read(byte[] buffer, int offset, int count) => _output.Read(buffer, offset, count);

    public void Dispose() { }
}
