/*
 * Rewrites an MP3 file in place as mono, 44.1 kHz, 16-bit audio with a volume gain applied.
 * Samples flow from the reader through an optional stereo-to-mono mix, the volume stage, 16-bit
 * PCM conversion and the resampler into a LAME encoder. The encoder writes a temporary file beside
 * the source, which then replaces the original.
 */
using System;
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NAudio.Lame;

namespace KayakAudioguide.Services
{
    public static class Mp3AudioProcessor
    {
        public static void BoostMp3InPlace(string mp3Path, float gain)
        {
            if (string.IsNullOrWhiteSpace(mp3Path))
                throw new ArgumentException("Chemin MP3 vide.");

            if (!File.Exists(mp3Path))
                throw new FileNotFoundException("MP3 introuvable.", mp3Path);

            // Gains below 0.1 are rejected, and there is no upper bound here.
            if (gain < 0.1f)
                throw new ArgumentException("Gain trop faible.");

            // The temporary file sits next to the source, so song.mp3 gives song_boost_tmp.mp3 in
            // the same folder.
            string tempPath = Path.Combine(
                Path.GetDirectoryName(mp3Path)!,
                Path.GetFileNameWithoutExtension(mp3Path) + "_boost_tmp.mp3");

            try
            {
                using (var reader = new AudioFileReader(mp3Path))
                {
                    ISampleProvider provider = reader;

                    // Stéréo -> mono
                    if (reader.WaveFormat.Channels == 2)
                    {
                        // Each channel is weighted 0.5, so two full-scale channels mix to at most
                        // full scale.
                        provider = new StereoToMonoSampleProvider(provider)
                        {
                            LeftVolume = 0.5f,
                            RightVolume = 0.5f
                        };
                    }

                    // Volume + passage en PCM 16-bit
                    IWaveProvider monoWave = new VolumeSampleProvider(provider)
                    {
                        Volume = gain
                    }.ToWaveProvider16();

                    // Format cible
                    WaveFormat targetFormat = new WaveFormat(44100, 16, 1);

                    // Resampling + réécriture via LAME
                    using (var resampler = new MediaFoundationResampler(monoWave, targetFormat)
                    {
                        ResamplerQuality = 60
                    })
                    using (var writer = new LameMP3FileWriter(
                        tempPath,
                        targetFormat,
                        LAMEPreset.VBR_90))
                    {
                        byte[] buffer = new byte[4096];
                        int read;

                        // Copies until the resampler returns 0, which ends the input.
                        while ((read = resampler.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            writer.Write(buffer, 0, read);
                        }
                    }
                }

                // This runs only after both using blocks have closed, so the encoder has finished
                // the temporary file before it replaces the original.
                File.Delete(mp3Path);
                File.Move(tempPath, mp3Path);
            }
            catch
            {
                // On any failure the partial temporary file is removed and the exception is
                // rethrown unchanged.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
                throw;
            }
        }
    }
}
