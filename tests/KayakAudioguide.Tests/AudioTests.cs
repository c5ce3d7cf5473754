/*
 * Checks MP3 import and numbering, in-place gain processing and text-to-speech, then drives the
 * legacy form and the shell's MP3 step. Test audio is a synthetic tone from ToneMp3, encoded with
 * LAME. Measure decodes files with NAudio into format, duration and RMS, so gain is checked as an
 * RMS ratio instead of bytes. UI tests go through OnUiThread, whose polling timer answers delete
 * dialogs and message boxes while a click is blocked.
 */
using System.Drawing;
using KayakAudioguide.Forms;
using KayakAudioguide.Legacy;
using KayakAudioguide.Models;
using KayakAudioguide.Services;
using NAudio.Lame;
using NAudio.Wave;

namespace KayakAudioguide.Tests;

public class AudioTests : TestFolder
{
    /// <summary>
    /// Longer than 40 characters, so the generated title is truncated.
    /// </summary>
    private const string Speech = "Bienvenue sur le parcours. Au pont, restez sur la rive gauche.";

    private ProjectModel NewProject(string name) => AgnProjectFileService.CreateSkeleton(Path.Combine(Root, name), name);

    /// <summary>A 2 s stereo 22.05 kHz MP3 of a 440 Hz tone, at half scale unless told.</summary>
    private string ToneMp3(short amplitude = 16384)
    {
        // Every call writes the same file in Root, so a second call overwrites the first.
        // ImportMp3 takes a copy, so this is harmless there.
        var path = Path.Combine(Root, "tone.mp3");
        // 22050 samples per second × 2 bytes × 2 channels × 2 seconds = 176400 bytes.
        var pcm = new byte[22050 * 2 * 2 * 2];
        // One iteration per stereo frame: 176400 / 4 = 44100 frames.
        for (int i = 0; i < pcm.Length / 4; i++)
        {
            var s = (short)(amplitude * Math.Sin(2 * Math.PI * 440 * i / 22050));
            // Little-endian 16-bit: the low byte goes into both channels, then the high byte into
            // both.
            pcm[4 * i] = pcm[4 * i + 2] = (byte)s;
            pcm[4 * i + 1] = pcm[4 * i + 3] = (byte)(s >> 8);
        }
        // The writer is disposed before the path is returned, so the file is complete when read.
        using (var writer = new LameMP3FileWriter(path, new WaveFormat(22050, 16, 2), LAMEPreset.V1))
            writer.Write(pcm, 0, pcm.Length);
        return path;
    }

    private static (WaveFormat Format, double Seconds, double Rms) Measure(string mp3)
    {
        using var reader = new AudioFileReader(mp3);
        // The buffer holds SampleRate floats, which is one second of mono or half a second of
        // stereo.
        var buffer = new float[reader.WaveFormat.SampleRate];
        double sum = 0;
        long count = 0;
        int read;
        // Squares every decoded float sample across all channels.
        while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
            for (int i = 0; i < read; i++, count++)
                sum += buffer[i] * buffer[i];
        // Duration is samples / rate / channels, for example 88200 / 22050 / 2 = 2 s. A half-scale
        // sine has an RMS of about 0.5 / √2 ≈ 0.354.
        return (reader.WaveFormat, (double)count / reader.WaveFormat.SampleRate / reader.WaveFormat.Channels, Math.Sqrt(sum / count));
    }

    [Fact]
    public void Import_copies_each_mp3_into_audio_mp3_under_the_next_number()
    {
        var project = NewProject("Import");

        // With no title given, the import is expected to be titled "init".
        Mp3Manager.ImportMp3(project, SampleMp3);
        // The title is stored trimmed.
        var second = Mp3Manager.ImportMp3(project, ToneMp3(), "  Pont  ");

        Assert.Equal(["0001.mp3", "0002.mp3"], project.Audios.Select(a => a.File));
        Assert.Equal(["init", "Pont"], project.Audios.Select(a => a.Title));
        Assert.True(File.Exists(Path.Combine(project.ProjectFolder, "audio", "mp3", second.File)));
    }

    [Fact]
    public void Next_name_follows_the_highest_numbered_mp3_and_an_import_skips_a_file_kept_on_disk()
    {
        var project = NewProject("Noms");
        project.Audios.AddRange([new AudioItem { File = "0001.mp3" }, new AudioItem { File = "0007.mp3" }, new AudioItem { File = "intro.mp3" }]);
        // The highest numbered name is 0007, so the next is 0008; "intro.mp3" is ignored for
        // numbering.
        Assert.Equal("0008.mp3", Mp3Manager.GetNextMp3Name(project));

        // A file removed from the project only stays on disk: the next import takes the next free name.
        File.WriteAllText(Mp3Manager.ResolveProjectMp3Path(project, "0008.mp3"), "gardé");
        // 0008.mp3 already exists on disk, so the import moves on to 0009.
        Assert.Equal("0009.mp3", Mp3Manager.ImportMp3(project, SampleMp3).File);
        // A missing source throws, and the list count below shows nothing was added: 3 + 1 = 4.
        Assert.Throws<FileNotFoundException>(() => Mp3Manager.ImportMp3(project, Path.Combine(Root, "absent.mp3")));
        Assert.Equal(4, project.Audios.Count);
        // The existing file is not overwritten.
        Assert.Equal("gardé", File.ReadAllText(Mp3Manager.ResolveProjectMp3Path(project, "0008.mp3")));
    }

    [Fact]
    public void Boost_rewrites_a_stereo_22kHz_mp3_as_44kHz_mono_at_the_given_gain()
    {
        var mp3 = ToneMp3();
        var before = Measure(mp3);

        Mp3AudioProcessor.BoostMp3InPlace(mp3, 0.5f);

        var after = Measure(mp3);
        // The output is resampled to 44100 Hz and downmixed to mono.
        Assert.Equal((44100, 1), (after.Format.SampleRate, after.Format.Channels));
        Assert.InRange(after.Seconds, before.Seconds - 0.1, before.Seconds + 0.1);
        // A 0.5 gain should halve the RMS, within ±10%.
        Assert.InRange(after.Rms / before.Rms, 0.45, 0.55);
        // No temporary or backup file is left beside the rewritten one.
        Assert.Equal(["tone.mp3"], Directory.GetFiles(Root).Select(Path.GetFileName));
    }

    [Fact]
    public void Boost_refuses_a_missing_file_and_a_gain_below_0_1_and_leaves_the_file_as_it_was()
    {
        var mp3 = ToneMp3();
        var bytes = File.ReadAllBytes(mp3);

        Assert.Throws<FileNotFoundException>(() => Mp3AudioProcessor.BoostMp3InPlace(Path.Combine(Root, "absent.mp3"), 1f));
        // 0.09 is below the accepted floor, while 0.1 itself is accepted further down.
        Assert.Throws<ArgumentException>(() => Mp3AudioProcessor.BoostMp3InPlace(mp3, 0.09f));

        // Both refusals leave the file byte-for-byte intact.
        Assert.Equal(bytes, File.ReadAllBytes(mp3));
        Assert.Single(Directory.GetFiles(Root));
        Mp3AudioProcessor.BoostMp3InPlace(mp3, 0.1f);
        // Half-scale RMS of 0.354 × 0.1 ≈ 0.035, inside the 0.02–0.04 window.
        Assert.InRange(Measure(mp3).Rms, 0.02, 0.04);
    }

    [Fact]
    public void Tts_generates_an_mp3_of_the_speech_with_an_espeak_voice()
    {
        var project = NewProject("Tts");
        // Exactly one installed voice must carry this name.
        var voice = Assert.Single(TtsToMp3.GetInstalledVoices(), v => v == "French (France)");

        var item = TtsToMp3.GenerateMp3FromText(project, Speech, voice, 0, 100, 1f);

        Assert.Equal("0001.mp3", Assert.Single(project.Audios).File);
        // The full text is kept as SourceText, and the title is the first 40 characters plus
        // "...".
        Assert.Equal((Speech, Speech.Substring(0, 40) + "..."), (item.SourceText, item.Title));
        var audio = Measure(Mp3Manager.ResolveProjectMp3Path(project, item.File));
        Assert.Equal((44100, 1), (audio.Format.SampleRate, audio.Format.Channels));
        // Duration between 2 and 10 seconds, and the RMS check below rules out silent output.
        Assert.InRange(audio.Seconds, 2, 10);
        Assert.True(audio.Rms > 0.02, "silence: rms " + audio.Rms);
    }

    [Fact]
    public void Tts_refuses_empty_text_and_adds_nothing()
    {
        var project = NewProject("Vide");

        // Whitespace-only text is refused before any file is written or any item added.
        Assert.Throws<ArgumentException>(() => TtsToMp3.GenerateMp3FromText(project, " \r\n", "", 0, 100, 1f));

        Assert.Empty(project.Audios);
        // The project's MP3 folder must exist from the skeleton and stay empty.
        Assert.Empty(Directory.GetFiles(Mp3Manager.GetProjectMp3Folder(project)));
    }

    /// <summary>
    /// Runs the form on an STA thread with a message loop; message boxes are answered OK and the
    /// delete dialog with the button whose text starts with deleteChoice.
    /// </summary>
    private static void OnUiThread<TForm>(Func<TForm> create, Action<TForm, Func<string, Control>, Action<string>> test) where TForm : Form
        => Ui.Run(create, form =>
        {
            // Captured by the tick handler, which reads the current value on each tick; the third
            // callback sets it before each delete click.
            var deleteChoice = "";
            using var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                // A snapshot, because clicking or closing forms changes OpenForms during the loop.
                foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Exactly one button caption may start with the chosen prefix, or Single
                    // throws.
                    if (open is DeleteMp3Dialog dialog)
                        dialog.Controls.OfType<Button>().Single(b => b.Text.StartsWith(deleteChoice)).PerformClick();
                    else if (open.GetType().Name.Contains("MessageBox"))
                        open.DialogResult = DialogResult.OK;
                }
            };
            timer.Start();
            // find searches the whole control tree and requires exactly one control with that
            // name.
            test(form, name => form.Controls.Find(name, true).Single(), choice => deleteChoice = choice);
        });

    private ProjectModel ProjectWithTwoMp3AndAPoint(string name)
    {
        var project = NewProject(name);
        // At amplitude 4096 the peak is 0.125, so the ×2.5 boost below reaches about 0.31 and
        // stays clear of clipping.
        Mp3Manager.ImportMp3(project, ToneMp3(4096), "Pont");
        Mp3Manager.ImportMp3(project, SampleMp3, "Plage");
        // The rule references 0001.mp3, so deleting that file everywhere must also remove the
        // rule.
        project.Rules.Add(new RuleModel { Id = "R001", Name = "Pont", Lat = 45.1, Lon = 5.2, RadiusM = 40, Mp3 = ["0001.mp3"] });
        // Saved so that the forms load the project from disk.
        ProjectStore.Save(project);
        return project;
    }

    [Fact]
    public void Legacy_form_opens_a_project_plays_stops_and_deletes_its_mp3s()
    {
        var project = ProjectWithTwoMp3AndAPoint("Ancien");
        OnUiThread(() => new LegacyMainForm(), (form, find, setDeleteChoice) =>
        {
            find("txtProjectFolder").Text = project.ProjectFolder;
            ((Button)find("btnOpenProject")).PerformClick();
            var list = (ListBox)find("lstMp3");
            var stop = find("btnStopMp3");
            // Each entry is shown as "file — title".
            Assert.Equal(["0001.mp3 — Pont", "0002.mp3 — Plage"], list.Items.Cast<string>());

            list.SelectedIndex = 0;
            ((Button)find("btnPlayMp3")).PerformClick();
            // Stop is enabled only while playback runs.
            Assert.True(stop.Enabled);
            ((Button)stop).PerformClick();
            Assert.False(stop.Enabled);

            list.SelectedIndex = 1;
            // "Retirer du projet" drops the entry but keeps the file on disk.
            setDeleteChoice("Retirer du projet");
            ((Button)find("btnDeleteMp3")).PerformClick();
            Assert.True(File.Exists(Mp3Manager.ResolveProjectMp3Path(project, "0002.mp3")));

            list.SelectedIndex = 0;
            // "Supprimer partout" deletes the file and the rule that used it.
            setDeleteChoice("Supprimer partout");
            ((Button)find("btnDeleteMp3")).PerformClick();
            Assert.False(File.Exists(Mp3Manager.ResolveProjectMp3Path(project, "0001.mp3")));
            Assert.Empty(list.Items);
        });
        // The form has written its changes to the project file.
        var saved = ProjectStore.Load(project.ProjectFolder);
        Assert.Empty(saved.Audios);
        Assert.Empty(saved.Rules);
    }

    [Fact]
    public void Mp3_step_boosts_at_its_gain_box_lists_system_sounds_and_deletes_project_mp3s()
    {
        var project = ProjectWithTwoMp3AndAPoint("Etape");
        OnUiThread(() => new MainShellForm(), (shell, find, setDeleteChoice) =>
        {
            shell.Session.SetCurrentProject(project);
            Assert.True(shell.ShowStep(shell.Steps[0]));
            var system = (ListBox)find("_lstMp3System");
            Assert.Equal(23, system.Items.Count);
            Assert.NotEmpty(((ComboBox)find("_cbbVoices")).Items);

            // The Gain box is the control a click at its centre reaches.
            var gain = (NumericUpDown)find("_nudTtsGain");
            var click = gain.PointToScreen(new Point(gain.Width / 2, gain.Height / 2));
            Control hit = shell;
            // Walks down from the shell through GetChildAtPoint to the deepest control under the
            // box's centre; any control covering the box fails the assertion.
            while (hit.GetChildAtPoint(hit.PointToClient(click)) is { } child)
                hit = child;
            Assert.True(hit == gain || gain.Contains(hit), "Gain caché sous " + hit.Name);
            // A value of 250 gives the expected 2.5× RMS ratio, inside the 2.3–2.7 window.
            gain.Value = 250;
            var before = Measure(Mp3Manager.ResolveProjectMp3Path(project, "0001.mp3"));
            var list = (ListBox)find("_lstMp3");
            list.SelectedIndex = 0;
            ((Button)find("_btnBoostMp3")).PerformClick();
            Assert.InRange(Measure(Mp3Manager.ResolveProjectMp3Path(project, "0001.mp3")).Rms / before.Rms, 2.3, 2.7);

            system.SelectedItem = "init.mp3";
            ((Button)find("_btnBoostSystemMp3")).PerformClick();
            // The system sound is rewritten in place as 44100 Hz mono.
            var boosted = Measure(Mp3Manager.ResolveSystemMp3Path(project, "init.mp3"));
            Assert.Equal((44100, 1), (boosted.Format.SampleRate, boosted.Format.Channels));

            list.SelectedIndex = 1;
            setDeleteChoice("Retirer du projet");
            ((Button)find("_btnDeleteMp3")).PerformClick();
            list.SelectedIndex = 0;
            setDeleteChoice("Supprimer partout");
            ((Button)find("_btnDeleteMp3")).PerformClick();
            Assert.Empty(list.Items);
        });
        // 0002.mp3 was only removed from the project, so it stays on disk; 0001.mp3 was deleted.
        Assert.Equal(["0002.mp3"], Directory.GetFiles(Mp3Manager.GetProjectMp3Folder(project)).Select(Path.GetFileName));
        Assert.Empty(ProjectStore.Load(project.ProjectFolder).Rules);
    }
}
