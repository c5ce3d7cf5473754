/*
 * Lets the user manage a project's MP3 files, a per-project folder of system MP3 files, and speech
 * generated from typed text. The constructor wires every control to its handler, subscribes to the
 * session's project-change event, loads the voices and calls RefreshAll, which fills both lists
 * from the current project. Both lists share one NAudio output and reader pair, so only one MP3
 * plays at a time. Text preview has its own synthesizer and busy flag. Button availability is
 * always recomputed from that shared state, and Cleanup, run on Disposed, unsubscribes from the
 * session and releases both players.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Speech.Synthesis;
using KayakAudioguide.Core;
using KayakAudioguide.Models;
using KayakAudioguide.Services;

// NAudio (MP3 preview)
using NAudio.Wave;

namespace KayakAudioguide.Screens
{
    /// <summary>
    /// Ecran TTS + MP3 (projet + system) + Preview MP3 (NAudio)
    /// </summary>
    public sealed partial class Mp3TtsScreen : UserControl, IWizardScreen
    {
        /// <summary>
        /// Shared with the rest of the wizard; every read of the current project goes through it,
        /// so a change made elsewhere is seen here.
        /// </summary>
        private readonly ProjectSession _session;
        public Mp3TtsScreen(ProjectSession session)
        {
            _session = session;

            // Must run before any handler is attached, because the controls are only created
            // inside InitializeComponent and the fields hold null until then.
            InitializeComponent();

            // A selection change only re-evaluates which buttons are enabled; a double-click plays
            // the entry directly.
            _lstMp3.SelectedIndexChanged += (_, __) => UpdateButtonsState();
            _lstMp3.DoubleClick += (_, __) => PlaySelectedProjectMp3();
            _btnImportMp3.Click += (_, __) => ImportMp3();
            _btnPlayMp3.Click += (_, __) => PlaySelectedProjectMp3();
            // Both Stop buttons call the same method because the project list and the system list
            // share one player.
            _btnStopMp3.Click += (_, __) => StopMp3Playback();
            _btnDeleteMp3.Click += (_, __) => DeleteSelectedProjectMp3();

            _btnBoostMp3.Click += (_, __) => BoostSelectedProjectMp3();

            _lstMp3System.DoubleClick += (_, __) => PlaySelectedSystemMp3();
            _lstMp3System.SelectedIndexChanged += (_, __) => UpdateButtonsState();
            _btnImportSystemMp3.Click += (_, __) => ImportSystemMp3();
            _btnPlaySystemMp3.Click += (_, __) => PlaySelectedSystemMp3();
            _btnStopSystemMp3.Click += (_, __) => StopMp3Playback();

            _btnBoostSystemMp3.Click += (_, __) => BoostSelectedSystemMp3();

            _btnReplaceSystemMp3.Click += (_, __) => ReplaceSelectedSystemMp3();

            _btnPreviewTts.Click += (_, __) => PreviewTts();
            _btnStopTts.Click += (_, __) => StopPreviewTts();
            _btnGenerateTts.Click += (_, __) => GenerateTts();

            // Removed again in Cleanup; without that, the session would keep calling RefreshAll on
            // this screen's disposed controls.
            _session.CurrentProjectChanged += Session_CurrentProjectChanged;

            // Voices are read once here, not on every project change, since they do not depend on
            // the project.
            LoadVoices();
            RefreshAll();

            // Cleanup runs when the control is disposed, so playback and speech stop with the
            // screen.
            Disposed += (_, __) => Cleanup();
        }

        public Control AsControl() => this;

        private void Session_CurrentProjectChanged(object? sender, EventArgs e)
        {
            RefreshAll();
        }

        private ProjectModel? CurrentProject => _session.CurrentProject;

        /// <summary>
        /// Rebuilds everything that depends on the current project; with no project, both lists are
        /// emptied, and the button states then turn off every project action.
        /// </summary>
        private void RefreshAll()
        {
            var project = CurrentProject;

            _lblProject.Text = project == null
                ? "Projet courant : (aucun)"
                : $"Projet courant : {project.Name} ({project.ProjectId})";

            if (project != null)
            {
                // Copies the bundled default sounds first so that they already appear in the
                // system list filled just after.
                EnsureSystemSoundFiles(project);
                RefreshMp3List(project);
                RefreshSystemMp3List(project);
            }
            else
            {
                _lstMp3.Items.Clear();
                _lstMp3System.Items.Clear();
            }

            UpdateButtonsState();
            UpdateTtsButtonsState();
        }

        private void RefreshMp3List(ProjectModel project)
        {
            _lstMp3.Items.Clear();

            foreach (var a in project.Audios.OrderBy(x => x.File))
            {
                // Each entry reads "file — title", for example "intro.mp3 — Accueil"; Play, Boost
                // and Delete recover "intro.mp3" by splitting on the em dash and trimming.
                _lstMp3.Items.Add(a.File + " — " + a.Title);
            }
        }

        private void RefreshSystemMp3List(ProjectModel project)
        {
            _lstMp3System.Items.Clear();

            var folder = Mp3Manager.GetSystemMp3Folder(project);

            // Only top-level .mp3 files are listed, as bare names sorted without regard to case,
            // so each item is exactly the name later passed to ResolveSystemMp3Path.
            var files = Directory.GetFiles(folder, "*.mp3", SearchOption.TopDirectoryOnly)
                                 .Select(Path.GetFileName)
                                 .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                                 .ToList();

            foreach (var f in files)
                _lstMp3System.Items.Add(f);
        }

        /// <summary>
        /// Each chosen file goes through Mp3Manager.ImportMp3 and the project is saved once at the
        /// end; if one file throws, the files before it remain in memory but nothing is saved.
        /// </summary>
        private void ImportMp3()
        {
            var project = CurrentProject;
            if (project == null) return;

            using var dlg = new OpenFileDialog
            {
                Title = "Importer un ou plusieurs MP3",
                Filter = "Fichiers MP3 (*.mp3)|*.mp3",
                Multiselect = true
            };

            if (dlg.ShowDialog(this) != DialogResult.OK)
                return;

            try
            {
                foreach (var path in dlg.FileNames)
                    Mp3Manager.ImportMp3(project, path);

                ProjectStore.Save(project, createBackup: true);
                RefreshMp3List(project);
                UpdateButtonsState();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erreur import MP3", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void DeleteSelectedProjectMp3()
        {
            var project = CurrentProject;
            if (project == null || _lstMp3.SelectedItem == null)
                return;

            // Same recovery of the file name as in PlaySelectedProjectMp3; an entry whose first
            // part is not an .mp3 name is ignored.
            var file = (_lstMp3.SelectedItem.ToString() ?? string.Empty).Split('—')[0].Trim();
            if (!file.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                return;

            using var dlg = new DeleteMp3Dialog(file);
            var res = dlg.ShowDialog(this);

            // Closing the dialog any way other than OK, or picking Cancel, leaves the project
            // untouched.
            if (res != DialogResult.OK || dlg.Choice == DeleteMp3Dialog.DeleteChoice.Cancel)
                return;

            try
            {
                // Releases any reader opened on the file before it may be deleted from disk.
                StopMp3Playback();

                if (dlg.Choice == DeleteMp3Dialog.DeleteChoice.RemoveEverywhere)
                {
                    DeleteMp3_RemoveEverywhere(project, file);
                }
                else
                {
                    DeleteMp3_RemoveFromProjectOnly(project, file);
                }

                ProjectStore.Save(project, createBackup: true);
                RefreshMp3List(project);
                UpdateButtonsState();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erreur suppression MP3", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Removes the file from Audios and from every rule's Mp3 list, comparing names without
        /// regard to case. A "point" rule left with no MP3 is then dropped: a point rule holding
        /// only ["a.mp3"] disappears when a.mp3 is removed, while rules of other types stay even
        /// when their list is empty. The file is deleted last, and only if it exists.
        /// </summary>
        private static void DeleteMp3_RemoveEverywhere(ProjectModel project, string file)
        {
            project.Audios.RemoveAll(a => string.Equals(a.File, file, StringComparison.OrdinalIgnoreCase));

            foreach (var r in project.Rules)
            {
                if (r.Mp3 != null)
                {
                    r.Mp3 = r.Mp3.Where(m => !string.Equals(m, file, StringComparison.OrdinalIgnoreCase)).ToList();
                }
            }

            project.Rules.RemoveAll(r => r.Type == "point" && (r.Mp3 == null || r.Mp3.Count == 0));

            var path = Mp3Manager.ResolveProjectMp3Path(project, file);
            if (File.Exists(path))
                File.Delete(path);
        }

        /// <summary>
        /// Only the Audios entry goes; the file on disk and any rule references to it are left as
        /// they are.
        /// </summary>
        private static void DeleteMp3_RemoveFromProjectOnly(ProjectModel project, string file)
        {
            project.Audios.RemoveAll(a => string.Equals(a.File, file, StringComparison.OrdinalIgnoreCase));
        }

        private void PlaySelectedProjectMp3()
        {
            var project = CurrentProject;
            if (project == null || _lstMp3.SelectedItem == null)
                return;

            var file = (_lstMp3.SelectedItem.ToString() ?? string.Empty).Split('—')[0].Trim();
            if (!file.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                return;

            // A missing file is reported with its full resolved path instead of being handed to
            // the player.
            var path = Mp3Manager.ResolveProjectMp3Path(project, file);
            if (!File.Exists(path))
            {
                MessageBox.Show("Fichier introuvable:\r\n" + path);
                return;
            }

            PlayMp3(path);
        }

        private void BoostSelectedProjectMp3()
        {
            var project = CurrentProject;
            if (project == null || _lstMp3.SelectedItem == null)
                return;

            var file = (_lstMp3.SelectedItem.ToString() ?? string.Empty).Split('—')[0].Trim();
            if (!file.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                return;

            var path = Mp3Manager.ResolveProjectMp3Path(project, file);
            if (!File.Exists(path))
            {
                MessageBox.Show("Fichier introuvable :\r\n" + path);
                return;
            }

            try
            {
                // Playback is stopped before the file is rewritten in place.
                StopMp3Playback();

                // Uses the same gain control as TTS generation, from 10 to 400 percent, turned
                // into a factor: 150 becomes 1.5 and 100 becomes 1.0.
                float gain = (float)_nudTtsGain.Value / 100f;
                Mp3AudioProcessor.BoostMp3InPlace(path, gain);

                MessageBox.Show("Boost MP3 appliqué ✅",
                    "MP3",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                RefreshMp3List(project);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message,
                    "Erreur boost MP3",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private void PlaySelectedSystemMp3()
        {
            var project = CurrentProject;
            if (project == null || _lstMp3System.SelectedItem == null)
                return;

            // System items are bare file names, so no splitting is needed.
            var file = _lstMp3System.SelectedItem.ToString() ?? string.Empty;
            if (!file.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                return;

            var path = Mp3Manager.ResolveSystemMp3Path(project, file);
            if (!File.Exists(path))
            {
                MessageBox.Show("Fichier introuvable :\r\n" + path);
                return;
            }

            PlayMp3(path);
        }

        private void BoostSelectedSystemMp3()
        {
            var project = CurrentProject;
            if (project == null || _lstMp3System.SelectedItem == null)
                return;

            var file = _lstMp3System.SelectedItem.ToString() ?? string.Empty;
            if (!file.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                return;

            var path = Mp3Manager.ResolveSystemMp3Path(project, file);
            if (!File.Exists(path))
            {
                MessageBox.Show("Fichier introuvable :\r\n" + path);
                return;
            }

            try
            {
                StopMp3Playback();

                float gain = (float)_nudTtsGain.Value / 100f;
                Mp3AudioProcessor.BoostMp3InPlace(path, gain);

                MessageBox.Show("Boost MP3 system appliqué ✅",
                    "System",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                RefreshSystemMp3List(project);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message,
                    "Erreur boost MP3 system",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private void ReplaceSelectedSystemMp3()
        {
            var project = CurrentProject;
            if (project == null || _lstMp3System.SelectedItem == null)
                return;

            var fileName = _lstMp3System.SelectedItem.ToString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(fileName) ||
                !fileName.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                return;

            using var dlg = new OpenFileDialog
            {
                Title = "Choisir le nouveau fichier pour " + fileName,
                Filter = "Fichiers MP3 (*.mp3)|*.mp3",
                Multiselect = false
            };

            if (dlg.ShowDialog(this) != DialogResult.OK)
                return;

            try
            {
                StopMp3Playback();

                // The destination keeps the selected name whatever the source file is called, so
                // anything that refers to that name picks up the new sound; the folder is created
                // if it is absent.
                string destPath = Mp3Manager.ResolveSystemMp3Path(project, fileName);
                Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);

                File.Copy(dlg.FileName, destPath, overwrite: true);

                RefreshSystemMp3List(project);

                // The refresh clears the selection, so the replaced file is selected again by
                // name.
                int idx = _lstMp3System.Items.IndexOf(fileName);
                if (idx >= 0)
                    _lstMp3System.SelectedIndex = idx;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erreur remplacement MP3 system", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ImportSystemMp3()
        {
            var project = CurrentProject;
            if (project == null) return;

            using var dlg = new OpenFileDialog
            {
                Title = "Importer des MP3 system",
                Filter = "Fichiers MP3 (*.mp3)|*.mp3",
                Multiselect = true
            };

            if (dlg.ShowDialog(this) != DialogResult.OK)
                return;

            try
            {
                // Files are copied under their own names and overwrite same-named ones; the
                // project is not saved because system files are only folder contents, not project
                // entries.
                var folder = Mp3Manager.GetSystemMp3Folder(project);

                foreach (var src in dlg.FileNames)
                {
                    var fileName = Path.GetFileName(src);
                    var dest = Path.Combine(folder, fileName);
                    File.Copy(src, dest, overwrite: true);
                }

                RefreshSystemMp3List(project);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erreur import MP3 system", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ------------------------------------------------------------
        // TTS -> MP3
        // ------------------------------------------------------------
        private SpeechSynthesizer? _previewSynth;
        /// <summary>
        /// Guards against starting a second preview; it is reset by SpeakCompleted, by
        /// StopPreviewTts and on failure.
        /// </summary>
        private bool _isPreviewPlaying;

        private void LoadVoices()
        {
            _cbbVoices.Items.Clear();

            // The selected item's ToString() is later passed as the voice name to SelectVoice and
            // GenerateMp3FromText.
            foreach (var v in TtsToMp3.GetInstalledVoices())
                _cbbVoices.Items.Add(v);

            if (_cbbVoices.Items.Count > 0)
                _cbbVoices.SelectedIndex = 0;
        }

        private void PreviewTts()
        {
            if (_isPreviewPlaying)
                return;

            var text = _txtTts.Text.Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                MessageBox.Show("Saisis un texte à préécouter.", "TTS",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // An empty name keeps the synthesizer's default voice.
            var voice = _cbbVoices.SelectedItem?.ToString() ?? string.Empty;

            try
            {
                // Disposes any earlier synthesizer so that only one speaks at a time.
                StopPreviewTts();

                _previewSynth = new SpeechSynthesizer();
                if (!string.IsNullOrWhiteSpace(voice))
                    _previewSynth.SelectVoice(voice);

                // The rate control is limited to -10..10 and the volume control keeps the
                // NumericUpDown default range of 0..100, the ranges that SpeechSynthesizer accepts
                // for Rate and Volume.
                _previewSynth.Rate = (int)_nudTtsRate.Value;
                _previewSynth.Volume = (int)_nudTtsVolume.Value;

                // The event can arrive off the UI thread, so the button update is marshalled with
                // BeginInvoke; BeginInvoke throws when the control has no window handle, hence the
                // IsHandleCreated check.
                _previewSynth.SpeakCompleted += (_, __) =>
                {
                    _isPreviewPlaying = false;

                    if (IsHandleCreated)
                    {
                        BeginInvoke(new Action(() =>
                        {
                            UpdateTtsButtonsState();
                        }));
                    }
                };

                // The flag is set before SpeakAsync so the Preview button is disabled at once and
                // a second click is ignored.
                _isPreviewPlaying = true;
                UpdateTtsButtonsState();

                _previewSynth.SpeakAsync(text);
            }
            catch (Exception ex)
            {
                _isPreviewPlaying = false;
                UpdateTtsButtonsState();

                MessageBox.Show(ex.Message, "Erreur lecture TTS",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void StopPreviewTts()
        {
            try
            {
                // Cancel comes before Dispose; any exception is swallowed so the flag and buttons
                // are always reset afterwards.
                _previewSynth?.SpeakAsyncCancelAll();
                _previewSynth?.Dispose();
                _previewSynth = null;
            }
            catch { }

            _isPreviewPlaying = false;
            UpdateTtsButtonsState();
        }

        private void GenerateTts()
        {
            var project = CurrentProject;
            if (project == null) return;

            var text = _txtTts.Text.Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                MessageBox.Show("Saisis un texte à convertir.", "TTS",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                var voice = _cbbVoices.SelectedItem?.ToString() ?? string.Empty;
                // The controls have no decimal places, so the int casts lose nothing.
                var rate = (int)_nudTtsRate.Value;
                var volume = (int)_nudTtsVolume.Value;

                // Same percent-to-factor conversion as the boost buttons, for example 200 becomes
                // 2.0.
                var gain = (float)_nudTtsGain.Value / 100f;
                TtsToMp3.GenerateMp3FromText(project, text, voice, rate, volume, gain);

                // Saved after generation so that whatever the generator recorded in the project is
                // persisted, then the project list is refreshed.
                ProjectStore.Save(project, createBackup: true);
                RefreshMp3List(project);

                MessageBox.Show("MP3 généré ✅", "TTS", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erreur TTS", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Copies the default sounds shipped under Assets/system_mp3 in the application folder;
        /// existing files are never overwritten, so replaced sounds survive. A missing default
        /// comes back on the next refresh, and if the source folder is absent nothing happens.
        /// </summary>
        private static void EnsureSystemSoundFiles(ProjectModel project)
        {
            var src = Path.Combine(AppContext.BaseDirectory, "Assets", "system_mp3");
            if (!Directory.Exists(src)) return;

            var dst = Mp3Manager.GetSystemMp3Folder(project);

            foreach (var file in Directory.GetFiles(src, "*.mp3", SearchOption.TopDirectoryOnly))
            {
                var target = Path.Combine(dst, Path.GetFileName(file));
                if (!File.Exists(target))
                    File.Copy(file, target, overwrite: false);
            }
        }

        // ============================================================
        // Preview MP3 (NAudio)
        // ============================================================
        private IWavePlayer? _mp3Out;
        private AudioFileReader? _mp3Reader;

        /// <summary>
        /// Any earlier playback is released first; AudioFileReader decodes the file and
        /// WaveOutEvent plays it in the background.
        /// </summary>
        private void PlayMp3(string path)
        {
            try
            {
                StopMp3Playback();

                _mp3Reader = new AudioFileReader(path);
                _mp3Out = new WaveOutEvent();
                _mp3Out.Init(_mp3Reader);
                // Fires when the file reaches its end, so the player is released and the buttons
                // come back without a manual stop.
                _mp3Out.PlaybackStopped += Mp3Out_PlaybackStopped;
                _mp3Out.Play();

                // _mp3Out is now non-null, which UpdateButtonsState reads as "playing".
                UpdateButtonsState();
            }
            catch (Exception ex)
            {
                // Releases whatever was created before the failure, for example a reader opened
                // before Init threw.
                StopMp3Playback();
                MessageBox.Show(ex.Message, "Erreur lecture MP3", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void StopMp3Playback()
        {
            try
            {
                if (_mp3Out != null)
                {
                    // Unsubscribes before Stop so a manual stop does not also queue
                    // Mp3Out_PlaybackStopped for a second cleanup.
                    _mp3Out.PlaybackStopped -= Mp3Out_PlaybackStopped;
                    _mp3Out.Stop();
                    _mp3Out.Dispose();
                    _mp3Out = null;
                }

                _mp3Reader?.Dispose();
                _mp3Reader = null;
            }
            catch { }

            // With _mp3Out null, the Stop buttons turn off and the other file actions turn back
            // on.
            UpdateButtonsState();
        }

        /// <summary>
        /// May be raised outside the UI thread, so the release is marshalled with BeginInvoke, and
        /// it is skipped once no window handle exists.
        /// </summary>
        private void Mp3Out_PlaybackStopped(object? sender, StoppedEventArgs e)
        {
            if (!IsHandleCreated) return;

            BeginInvoke(new Action(() =>
            {
                StopMp3Playback();
            }));
        }

        private void UpdateButtonsState()
        {
            var hasProject = CurrentProject != null;

            // "Playing" means an output object exists, whatever it is doing; only StopMp3Playback
            // clears it.
            bool isPlaying = _mp3Out != null;
            _btnImportMp3.Enabled = hasProject;
            // Every action on a selected file requires a project and a selection and is blocked
            // during playback, while Import depends only on a project.
            _btnPlayMp3.Enabled = hasProject && _lstMp3.SelectedIndex >= 0 && !isPlaying;
            _btnStopMp3.Enabled = isPlaying;
            _btnDeleteMp3.Enabled = hasProject && _lstMp3.SelectedIndex >= 0 && !isPlaying;
            _btnBoostMp3.Enabled = hasProject && _lstMp3.SelectedIndex >= 0 && !isPlaying;

            _btnImportSystemMp3.Enabled = hasProject;
            _btnPlaySystemMp3.Enabled = hasProject && _lstMp3System.SelectedIndex >= 0 && !isPlaying;
            _btnStopSystemMp3.Enabled = isPlaying;
            _btnBoostSystemMp3.Enabled = hasProject && _lstMp3System.SelectedIndex >= 0 && !isPlaying;
            _btnReplaceSystemMp3.Enabled = hasProject && _lstMp3System.SelectedIndex >= 0 && !isPlaying;
        }

        private void UpdateTtsButtonsState()
        {
            var hasProject = CurrentProject != null;

            // Preview needs no project, but generation does because the MP3 is written into the
            // current project.
            _btnPreviewTts.Enabled = !_isPreviewPlaying;
            _btnStopTts.Enabled = _isPreviewPlaying;
            _btnGenerateTts.Enabled = !_isPreviewPlaying && hasProject;
        }

        private void Cleanup()
        {
            // Unsubscribes first so no refresh can run during teardown, then stops speech and MP3
            // playback.
            _session.CurrentProjectChanged -= Session_CurrentProjectChanged;
            StopPreviewTts();
            StopMp3Playback();
        }
    }
}
