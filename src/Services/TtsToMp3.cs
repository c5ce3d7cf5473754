/*
 * Turns text into an MP3 using Windows speech synthesis, NAudio and LAME, then adds the result to
 * the project's audio list. The speech is written to a temporary WAV file and read back. It is
 * downmixed to mono, given the requested gain, converted to 16-bit and resampled to 44.1 kHz mono.
 * It is then encoded with the V1 preset into the project's MP3 folder under the next name from
 * Mp3Manager. The temporary WAV is deleted in the finally block whether encoding succeeds or not.
 */
using System.Speech.Synthesis;
using KayakAudioguide.Models;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NAudio.Lame;

namespace KayakAudioguide.Services;

public static class TtsToMp3
{
    public static string[] GetInstalledVoices()
    {
        using var tts = new SpeechSynthesizer();
        // These display names are the values accepted as voiceName by GenerateMp3FromText.
        return tts.GetInstalledVoices().Select(v => v.VoiceInfo.Name).ToArray();
    }

    public static AudioItem GenerateMp3FromText(
        ProjectModel project,
        string text,
        string voiceName,
        int rate,
        int volume,
        float gain)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new ArgumentException("Texte vide.");

        var mp3Folder = Mp3Manager.GetMp3Folder(project);
        Directory.CreateDirectory(mp3Folder);

        var file = Mp3Manager.GetNextMp3Name(project);
        var fullMp3 = Path.Combine(mp3Folder, file);
        // A GUID name keeps concurrent or repeated calls from sharing a temporary file.
        var tempWav = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");

        try
        {
            using (var tts = new SpeechSynthesizer())
            {
                if (!string.IsNullOrWhiteSpace(voiceName))
                    tts.SelectVoice(voiceName);

                // Values are clamped to the synthesizer's accepted ranges: rate from -10 to 10 and
                // volume from 0 to 100.
                tts.Rate = Math.Clamp(rate, -10, 10);
                tts.Volume = Math.Clamp(volume, 0, 100);
                tts.SetOutputToWaveFile(tempWav);
                tts.Speak(text);
                // Detaches the synthesizer from the WAV file before AudioFileReader opens it
                // below.
                tts.SetOutputToNull();
            }

            using var reader = new AudioFileReader(tempWav);

            ISampleProvider sp = reader;
            // Stereo input is averaged, half from each channel.
            if (reader.WaveFormat.Channels == 2)
            {
                sp = new StereoToMonoSampleProvider(sp)
                {
                    LeftVolume = 0.5f,
                    RightVolume = 0.5f
                };
            }

            // Gain multiplies every sample: 1.0 leaves the level unchanged and 2.0 doubles it.
            var vol = new VolumeSampleProvider(sp) { Volume = gain };
            var wave16 = vol.ToWaveProvider16();

            // The MP3 writer is created with the same format the resampler produces.
            var target = new WaveFormat(44100, 16, 1);
            using var resampler = new MediaFoundationResampler(wave16, target)
            {
                ResamplerQuality = 60
            };

            using var mp3 = new LameMP3FileWriter(fullMp3, target, LAMEPreset.V1);
            var buffer = new byte[4096];
            int read;
            while ((read = resampler.Read(buffer, 0, buffer.Length)) > 0)
                mp3.Write(buffer, 0, read);

            var item = new AudioItem
            {
                File = file,
                Title = text.Length > 40 ? text[..40] + "..." : text,
                SourceText = text
            };

            project.Audios.Add(item);
            return item;
        }
        finally
        {
            if (File.Exists(tempWav))
                File.Delete(tempWav);
        }
    }
}
