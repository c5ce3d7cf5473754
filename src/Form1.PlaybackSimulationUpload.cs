/*
 * Handles the main form's route editing buttons, MP3 preview playback, a timer-driven walk along
 * the route that plays point-rule audio, and the serial upload of a project to the device, along
 * with the route length and time estimates. Each route edit saves the project, then redraws the
 * map and refreshes the length and time labels. The simulation keeps its position in
 * _simSegmentIndex and _simSegmentProgress, which SimTick advances on each timer tick before
 * calling EvaluateActivePointForSimulation. That method shares _simTriggeredRules and
 * _simAudioBusyUntil with StartSim and plays sound through PlayMp3 and StopMp3Playback, which own
 * _mp3Out and _mp3Reader. An upload builds the project data files, probes serial ports until one
 * answers HELLO, uploads, reboots, and then disposes the uploader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using NAudio.Wave;
using KayakAudioguide.Helpers;
using KayakAudioguide.Models;
using KayakAudioguide.Services;

namespace KayakAudioguide
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Removes the point with the highest Order, not the last one in list order, then renumbers
        /// the rest from 1 so the orders stay contiguous. For example, orders 1, 3, 7 become 1, 2
        /// once 7 is removed.
        /// </summary>
        private void btnRouteUndo_Click(object sender, EventArgs e)
        {
            if (_project == null) return;
            if (_project.RoutePoints.Count == 0) return;

            // OrderBy is a stable sort, so if several points share the highest Order, the last of
            // them in list order is the one removed.
            var last = _project.RoutePoints
                               .OrderBy(p => p.Order)
                               .Last();

            _project.RoutePoints.Remove(last);

            // The points are renumbered in their existing sorted order, so gaps close up without
            // changing the sequence of the route.
            int order = 1;
            foreach (var p in _project.RoutePoints.OrderBy(p => p.Order))
                p.Order = order++;

            // The project is saved before the refresh calls, and those calls all read
            // _project.RoutePoints, so they show the route without the removed point.
            KayakAudioguide.Services.ProjectStore.Save(_project, true);
            PushRouteToMap(true);
            UpdateRouteLength();
            UpdateRouteEta();
        }

        private void btnRouteClear_Click(object sender, EventArgs e)
        {
            if (_project == null) return;

            // Any answer other than Yes, including closing the dialog, leaves the route untouched.
            if (MessageBox.Show("Supprimer tout le parcours ?", "Parcours",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            // With no points, GetRouteLengthMeters returns 0, so the length label shows "0 m" and
            // the time label shows "--".
            _project.RoutePoints.Clear();
            KayakAudioguide.Services.ProjectStore.Save(_project, true);
            PushRouteToMap(true);
            UpdateRouteLength();
            UpdateRouteEta();
        }

        private void lstRules_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_project == null) return;
            // Same rule as UpdateUiState: deleting needs a selected point.
            btnDeletePoint.Enabled = lstRules.SelectedIndex >= 0;
            // SelectedIndex is used directly as an index into _project.Rules, so the list items
            // must be in the same order as Rules. An out-of-range index returns without selecting
            // anything.
            if (lstRules.SelectedIndex < 0 || lstRules.SelectedIndex >= _project.Rules.Count) return;

            var rule = _project.Rules[lstRules.SelectedIndex];
            SelectRuleById(rule.Id, focusMap: true);
        }

        private void btnDeletePoint_Click(object sender, EventArgs e)
        {
            DeleteSelectedPoint();
        }

        private void btnPreviewTts_Click(object sender, EventArgs e)
        {
            PreviewTts();
        }

        private void btnStopTts_Click(object sender, EventArgs e)
        {
            StopPreviewTts();
        }

        private void btnGenerateTts_Click(object sender, EventArgs e)
        {
            GenerateTts();
        }

        private void btnSimStart_Click(object sender, EventArgs e)
        {
            StartSim();
        }

        private void btnSimStop_Click(object sender, EventArgs e)
        {
            StopSim();
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Both the speech preview and the MP3 output are stopped so that neither keeps playing
            // while the form closes.
            StopPreviewTts();
            StopMp3Playback();
        }
        
        /// <summary>
        /// Play is enabled only when a project is loaded, an item is selected and nothing is
        /// playing. Delete and boost test _mp3Out directly rather than the isPlaying argument, so
        /// they stay disabled whenever an output exists.
        /// </summary>
        private void UpdateMp3ButtonsState(bool isPlaying)
        {
            btnPlayMp3.Enabled = (_project != null && lstMp3.SelectedIndex >= 0 && !isPlaying);
            btnStopMp3.Enabled = isPlaying;
            btnDeleteMp3.Enabled = (_project != null && lstMp3.SelectedIndex >= 0 && _mp3Out == null);
            btnBoostMp3.Enabled = (_project != null && lstMp3.SelectedIndex >= 0 && _mp3Out == null);
        }
        
        /// <summary>
        /// Opens a fresh reader and output for each call. Previous playback is torn down first, so
        /// at most one pair is alive at a time. If the file is missing or unreadable, state is
        /// reset and the error is shown instead of being thrown.
        /// </summary>
        private void PlayMp3(string path)
        {
            try
            {
                StopMp3Playback();

                _currentMp3Path = path;
                _mp3Reader = new AudioFileReader(path);
                _mp3Out = new WaveOutEvent();
                _mp3Out.Init(_mp3Reader);
                // The stop handler is attached before Play, so a natural end of file also runs the
                // cleanup.
                _mp3Out.PlaybackStopped += Mp3Out_PlaybackStopped;
                _mp3Out.Play();

                UpdateMp3ButtonsState(true);
            }
            catch (Exception ex)
            {
                StopMp3Playback();
                MessageBox.Show(ex.Message, "Erreur lecture MP3");
            }
        }

        /// <summary>
        /// Stops the output and releases both the output and the reader. Calling it when nothing is
        /// playing only resets the path and the buttons.
        /// </summary>
        private void StopMp3Playback()
        {
            try
            {
                if (_mp3Out != null)
                {
                    // The handler is detached before Stop, so stopping here does not queue a
                    // second StopMp3Playback through Mp3Out_PlaybackStopped.
                    _mp3Out.PlaybackStopped -= Mp3Out_PlaybackStopped;
                    _mp3Out.Stop();
                    _mp3Out.Dispose();
                    _mp3Out = null;
                }

                if (_mp3Reader != null)
                {
                    _mp3Reader.Dispose();
                    _mp3Reader = null;
                }
            }
            catch
            {
                // on évite de casser l'UI si le stop arrive pendant la fermeture
            }
            finally
            {
                // The finally block clears the path and re-enables the buttons even if Stop or
                // Dispose threw.
                _currentMp3Path = null;
                UpdateMp3ButtonsState(false);
            }
        }
        
        /// <summary>
        /// The cleanup is queued with BeginInvoke so it runs on the UI thread. The IsDisposed check
        /// skips it once the form is gone, because BeginInvoke on a disposed form would throw.
        /// </summary>
        private void Mp3Out_PlaybackStopped(object? sender, StoppedEventArgs e)
        {
            if (IsDisposed) return;

            BeginInvoke(new Action(() =>
            {
                // The playback error is read from the event arguments after the cleanup, so a
                // failed playback still releases the device before the message box appears.
                StopMp3Playback();

                if (e.Exception != null)
                    MessageBox.Show(e.Exception.Message, "Erreur lecture MP3");
            }));
        }
        
        private void lstMp3_SelectedIndexChanged(object? sender, EventArgs e)
        {
            // Whether an output object exists is used as the "playing" state.
            UpdateMp3ButtonsState(_mp3Out != null);
        }

        private void lstMp3_DoubleClick(object? sender, EventArgs e)
        {
            // On the personal tab a double-click plays the selected personal MP3. On any other tab
            // it runs the system-sound list's click handler instead.
            if (tabControl1.SelectedTab == TPpersonnel)
            {
                btnPlayMp3_Click(lstMp3, EventArgs.Empty);
                return;
            }
            lstMp3System_Click(lstMp3System, EventArgs.Empty);
        }
        
        private void CBBsimSpeedMps_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateRouteEta();
        }
        
        /// <summary>
        /// Reads the base speed from the text after '=' in the selected combo item and multiplies
        /// it by numSimSpeedX. For example, an item ending in "= 2,0 m/s" with a multiplier of 3
        /// gives 6.0 m/s. A missing item, a missing '=', unparsable text or a value of 0.1 or less
        /// falls back to 1.4 m/s times the multiplier.
        /// </summary>
        private double GetSimulationSpeedMps()
        {
            if (CBBsimSpeedMps.SelectedItem == null)
                return Convert.ToDouble(1.4m * numSimSpeedX.Value);

            string text = CBBsimSpeedMps.SelectedItem.ToString() ?? "";
            int idx = text.IndexOf('=');
            if (idx < 0)
                return Convert.ToDouble(1.4m * numSimSpeedX.Value);

            // The comma is turned into a dot so that a French-style decimal parses under the
            // invariant culture.
            string raw = text.Substring(idx + 1)
                              .Replace("m/s", "")
                              .Replace(",", ".")
                              .Trim();

            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && v > 0.1)
                return Convert.ToDouble((decimal)v * numSimSpeedX.Value);

            return Convert.ToDouble(1.4m * numSimSpeedX.Value);
        }

        /// <summary>
        /// Uses the same parsing as GetSimulationSpeedMps but without the numSimSpeedX multiplier.
        /// UpdateRouteEta uses this one, so the estimate shows the base speed regardless of the
        /// simulation multiplier.
        /// </summary>
        private double GetSpeedMps()
        {
            if (CBBsimSpeedMps.SelectedItem == null) return 1.4;

            string text = CBBsimSpeedMps.SelectedItem.ToString() ?? "";
            int idx = text.IndexOf('=');
            if (idx < 0) return 1.4;

            string raw = text.Substring(idx + 1)
                              .Replace("m/s", "")
                              .Replace(",", ".")
                              .Trim();

            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && v > 0.1)
                return v;

            return 1.4;
        }
        
        private void StartSim()
        {
            if (_project == null) return;

            var points = _project.RoutePoints.OrderBy(p => p.Order).ToList();
            // At least two points are needed because the simulation moves along segments between
            // consecutive points.
            if (points.Count < 2)
            {
                MessageBox.Show("Le parcours doit contenir au moins 2 points.");
                return;
            }

            // on arrête un audio éventuel avant de lancer la simulation
            StopMp3Playback();
            
            // On force la carte à recalculer sa taille réelle avant de placer le point de simulation
            if (_mapReady)
                webMap.CoreWebView2.ExecuteScriptAsync("window.refreshMapSize && window.refreshMapSize();");

            // on repart proprement
            _simSegmentIndex = 0;
            _simSegmentProgress = 0.0;
            // Clearing the set of triggered rules lets every point rule fire again on a new run.
            _simTriggeredRules.Clear();
            // MinValue means the first rule reached does not wait for any earlier audio.
            _simAudioBusyUntil = DateTime.MinValue;
            _simRunning = true;
            // The speed is read once here. Changing the combo or the multiplier during a run has
            // no effect until the next StartSim.
            _simSpeedMps = GetSimulationSpeedMps();

            // The timer is created lazily and reused across runs.
            if (_simTimer == null)
                _simTimer = new System.Windows.Forms.Timer();

            _simTimer.Interval = 250; // 4x par seconde
            // Removing the handler before adding it keeps exactly one SimTick subscription when
            // the simulation is restarted. Removing a handler that is not attached does nothing.
            _simTimer.Tick -= SimTick; // au cas où
            _simTimer.Tick += SimTick;
            _simTimer.Start();

            // on met le point de simulation au premier point du parcours
            var a = points[0];
           // The marker is placed on the first point immediately instead of waiting for the first
           // tick.
           UpdateSimMarker(a.Lat, a.Lon);

            if (_simAutoCenterMap)
                FocusSimMarker(a.Lat, a.Lon);

            lblSimStatus.Text = $"Simulation: ON ({_simSpeedMps:0.0} m/s)";
        }
        
        private void StopSim()
        {
            // Audio that is already playing is left running. A delayed rule MP3 that is still
            // queued checks _simRunning and is skipped.
            _simRunning = false;
            _simTimer?.Stop();
            ClearSimMarker();
            lblSimStatus.Text = "Simulation: OFF";
        }
        
        /// <summary>
        /// Points are re-read and re-sorted on every tick, so route edits made during a run take
        /// effect at once. Progress is a fraction from 0 to 1 of the current segment's length.
        /// </summary>
        private void SimTick(object? sender, EventArgs e)
        {
            if (!_simRunning || _project == null) return;

            var points = _project.RoutePoints.OrderBy(p => p.Order).ToList();
            if (points.Count < 2)
            {
                StopSim();
                return;
            }

            // The last segment starts at index Count-2, so an index at or beyond Count-1 means the
            // route is finished. This also covers a route that was shortened mid-run.
            if (_simSegmentIndex >= points.Count - 1)
            {
                StopSim();
                lblSimStatus.Text = "Simulation: terminée";
                return;
            }

            var a = points[_simSegmentIndex];
            var b = points[_simSegmentIndex + 1];

            // distance du segment courant
           double segDist = DistanceMeters(a.Lat, a.Lon, b.Lat, b.Lon);
            // A segment shorter than 0.5 m is skipped, one per tick, which keeps moveMeters /
            // segDist from dividing by a near-zero length.
            if (segDist < 0.5)
            {
                _simSegmentIndex++;
                _simSegmentProgress = 0;
                return;
            }

            // distance à parcourir pendant ce tick
            double dt = _simTimer!.Interval / 1000.0;
            // At 1.4 m/s and 250 ms this is 0.35 m per tick.
            double moveMeters = _simSpeedMps * dt;

            // avancement dans le segment
            _simSegmentProgress += moveMeters / segDist;

            // on avance éventuellement vers le prochain segment
            while (_simSegmentProgress >= 1.0)
            {
                // The overflow fraction carries over unchanged into the next segment. For example,
                // progress 1.2 becomes 0.2 of the next segment's length.
                _simSegmentProgress -= 1.0;
                _simSegmentIndex++;

                // When the index passes the last segment, the marker snaps to the final point
                // before stopping, so the run ends exactly on the route's end.
                if (_simSegmentIndex >= points.Count - 1)
                {
                    // fin du parcours
                    var last = points[points.Count - 1];
                    UpdateSimMarker(last.Lat, last.Lon);

                    if (_simAutoCenterMap)
                        FocusSimMarker(last.Lat, last.Lon);

                    StopSim();
                    lblSimStatus.Text = "Simulation: terminée";
                    return;
                }

                a = points[_simSegmentIndex];
                b = points[_simSegmentIndex + 1];
                // The loop keeps stepping while the fraction still covers whole segments,
                // recomputing the length for each new pair of points.
                segDist = DistanceMeters(a.Lat, a.Lon, b.Lat, b.Lon);
            }

            // interpolation latitude/longitude
            double lat = a.Lat + (b.Lat - a.Lat) * _simSegmentProgress;
            // The interpolation is linear in degrees rather than along the great circle. At
            // progress 0.5 the marker sits at the midpoint of the two coordinate pairs.
            double lon = a.Lon + (b.Lon - a.Lon) * _simSegmentProgress;

            UpdateSimMarker(lat, lon);

            if (_simAutoCenterMap)
            {
                FocusSimMarker(lat, lon);
            }

            // règles actives au point simulé (1er contact / boucle si dans le rayon)
            var triggeredRule = EvaluateActivePointForSimulation(lat, lon);

            if (triggeredRule != null)
            {
                // The nearest in-range rule is shown even when its audio already played or was
                // deferred.
                lblSimStatus.Text = $"Simulation: {lat:0.000000}, {lon:0.000000} -> {triggeredRule.Id} {triggeredRule.Name}";
            }
            else
            {
                lblSimStatus.Text = $"Simulation: {lat:0.000000}, {lon:0.000000}";
            }
        }
        
        /// <summary>
        /// Returns the nearest "point" rule whose RadiusM contains the position, or null if there
        /// is none. Audio for a rule plays at most once per run. While the busy window is open the
        /// rule is not recorded, so it is tried again on later ticks as long as the position stays
        /// within its radius.
        /// </summary>
        private RuleModel? EvaluateActivePointForSimulation(double lat, double lon)
        {
            if (_project == null) return null;

            // règles point uniquement, triées par proximité décroissante 
            var candidates = _project.Rules
                .Where(r => r.Type == "point")
                .Select(r => new { Rule = r, Dist = DistanceMeters(lat, lon, r.Lat, r.Lon) })
                .Where(x => x.Dist <= x.Rule.RadiusM)
                .OrderBy(x => x.Dist)
                .ToList();

            if (candidates.Count == 0)
                return null;

            // OrderBy is stable, so when two rules are at the same distance, the earlier one in
            // Rules wins.
            var winner = candidates.First().Rule;

            // déjà joué au moins une fois -> on ne relance pas
            if (_simTriggeredRules.Contains(winner.Id))
                return winner;

            // un audio est déjà en cours / en attente -> on ne bloque pas, on attend
            if (DateTime.Now < _simAudioBusyUntil)
                return winner;

            // The rule is recorded before any playback is attempted, so a missing or failing file
            // does not cause repeated attempts on later ticks.
            _simTriggeredRules.Add(winner.Id);

            // fichier MP3 de la règle
                string? selectedMp3Path = null;

                if (winner.Mp3 != null && winner.Mp3.Count > 0)
                {
                    // Only the first entry of the rule's Mp3 list is used, and it is read from the
                    // "audio/mp3" subfolder of the project. If that file is absent, the chime alone
                    // plays.
                    var primaryMp3 = Path.Combine(_project.ProjectFolder, "audio", "mp3", winner.Mp3[0]);
                    if (File.Exists(primaryMp3))
                        selectedMp3Path = primaryMp3;
                }

                // bip global
                var chimePath = Path.Combine(Mp3Manager.GetSystemMp3Folder(_project), SystemSounds.Announcement);
                // The announcement chime comes from the project's system-sound folder. If that
                // file is absent, only the rule's own MP3 plays.
                bool hasChime = File.Exists(chimePath);

                try
                {
                    // Any preview or earlier rule audio is stopped so the chime starts cleanly.
                    StopMp3Playback();

                    // With a chime, the chime plays first and the rule MP3 follows 900 ms later.
                    // The busy window runs 1200 ms from the chime and is pushed to 4 s once the
                    // rule MP3 starts. These windows are fixed times, not the real lengths of the
                    // files.
                    if (hasChime)
                    {
                        PlayMp3(chimePath);
                        _simAudioBusyUntil = DateTime.Now.AddMilliseconds(1200);

                        if (selectedMp3Path != null)
                        {
                            var audioToPlay = selectedMp3Path;
                            // This is a one-shot UI-thread timer: its first tick stops and
                            // disposes it, so it fires only once.
                            var delayTimer = new System.Windows.Forms.Timer();
                            delayTimer.Interval = 900;
                            delayTimer.Tick += (s, e) =>
                            {
                                delayTimer.Stop();
                                delayTimer.Dispose();

                                // If the simulation was stopped during the 900 ms delay, the rule
                                // MP3 is not played.
                                if (_simRunning)
                                {
                                    // PlayMp3 stops the chime first if it is still playing.
                                    PlayMp3(audioToPlay);
                                    _simAudioBusyUntil = DateTime.Now.AddSeconds(4.0);
                                }
                            };
                            delayTimer.Start();
                        }
                    }
                    else if (selectedMp3Path != null)
                    {
                        // Without a chime, the rule MP3 plays at once with a 4 s busy window.
                        PlayMp3(selectedMp3Path);
                        _simAudioBusyUntil = DateTime.Now.AddSeconds(4.0);
                    }
                }
                catch
                {
                    // on évite d'interrompre la simulation si le MP3 échoue
                }

                // The rule is returned whether or not any audio actually started.
                return winner;
        }

        private void UpdateSimMarker(double lat, double lon)
        {
            // Marker calls are skipped until the map reports it is ready, because CoreWebView2 is
            // used directly.
            if (!_mapReady) return;

            string latJs = JsDouble(lat);
            string lonJs = JsDouble(lon);

            // The script runs without being awaited, so its result and any script error are
            // ignored.
            webMap.CoreWebView2.ExecuteScriptAsync($"window.setSimMarker({latJs}, {lonJs});");
        }

        private void ClearSimMarker()
        {
            if (!_mapReady) return;
            webMap.CoreWebView2.ExecuteScriptAsync("window.clearSimMarker();");
        }

        private void FocusSimMarker(double lat, double lon)
        {
            if (!_mapReady) return;

            string latJs = JsDouble(lat);
            string lonJs = JsDouble(lon);

            webMap.CoreWebView2.ExecuteScriptAsync($"window.focusSimMarker({latJs}, {lonJs});");
        }

        /// <summary>
        /// Great-circle distance by the haversine formula on a sphere of radius 6,371 km. For
        /// example, 0.001° of latitude gives about 111 m.
        /// </summary>
        private static double HaversineMeters(double lat1, double lon1, double lat2, double lon2)
        {
            const double R = 6371000.0;
            double dLat = (lat2 - lat1) * Math.PI / 180.0;
            double dLon = (lon2 - lon1) * Math.PI / 180.0;

            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                       Math.Cos(lat1 * Math.PI / 180.0) * Math.Cos(lat2 * Math.PI / 180.0) *
                       Math.Sin(dLon / 2) * Math.Sin(dLon / 2);

            // The atan2 form stays numerically stable for both very small and near-antipodal
            // distances.
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return R * c;
        }
        
        private void AppendLog(string message)
        {
            // This can be called from any thread; off the UI thread it re-queues itself with
            // BeginInvoke.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(AppendLog), message);
                return;
            }

            // Each line is stamped with the local time as HH:mm:ss.
            txtLog.AppendText($"{DateTime.Now:HH:mm:ss} - {message}{Environment.NewLine}");
        }

        private void btnEnvoyerProjet_Click(object sender, EventArgs e)
        {
            txtLog.Clear();
            lblProgress.Text = "Initialisation du transfert...";

            AudioguideUploader? uploader = null;

            try
            {
                // The folder typed in the text box is checked before the loaded project, and that
                // folder is what gets uploaded.
                string projectFolder = txtProjectFolder.Text.Trim();
                if (!Directory.Exists(projectFolder))
                {
                    MessageBox.Show("Le dossier projet est introuvable.");
                    return;
                }

                if (_project == null)
                {
                    MessageBox.Show("Charge un projet d'abord.");
                    return;
                }

                ResetTransferUI();

                // Génération des fichiers projet avant l'envoi
                BuildProjectDataFiles();

                // The data files are built before any port is opened, so an error while building
                // reaches the catch block without touching the device.
                lblProgress.Text = "Recherche automatique du module...";
                AppendLog("Recherche automatique du module...");

                uploader = OpenDetectedAudioguide(AppendLog);

                if (uploader == null)
                {
                    lblProgress.Text = "Aucun module détecté.";
                    MessageBox.Show("Aucun audioguide détecté.");
                    return;
                }

                // The progress handlers are attached before DrainAfterHello and UploadProject, so
                // no progress report is missed.
                uploader.Progress += UpdateProgress;
                uploader.TotalInit += InitTotalProgress;
                uploader.TotalProgress += UpdateTotalProgress;
                uploader.TotalFinished += FinishTotalProgress;

                // Leftover bytes from the HELLO exchange are drained before the upload, and the
                // reboot is sent only after UploadProject returns without throwing.
                uploader.DrainAfterHello();
                uploader.UploadProject(projectFolder);
                uploader.Reboot();

                lblProgress.Text = "Projet transféré avec succès.";
                AppendLog("Transfert terminé.");
                MessageBox.Show("Projet transféré avec succès.");
            }
            catch (Exception ex)
            {
                AppendLog("ERREUR : " + ex.Message);
                MessageBox.Show(ex.Message);
            }
            finally
            {
                // The uploader is disposed on every path, including the early returns. It is still
                // null if no module was found.
                uploader?.Dispose();
            }
        }
        /// <summary>
        /// Tries a single named port with the same settings as OpenDetectedAudioguide. On a
        /// successful HELLO the port is returned open, and the caller owns it and must dispose it.
        /// Otherwise the port is disposed, logged and null is returned.
        /// </summary>
        private AudioguideUploader? OpenSpecificAudioguide(string portName, Action<string>? log = null)
        {
            AudioguideUploader? uploader = null;

            try
            {
                uploader = new AudioguideUploader(portName, 115200, 10000, 10000);
                if (log != null) uploader.Log += log;

                uploader.Open();

                if (uploader.Hello())
                {
                    return uploader;
                }

                log?.Invoke($"[{portName}] HELLO non validé.");
                uploader.Dispose();
                return null;
            }
            catch (Exception ex)
            {
                log?.Invoke($"[{portName}] non retenu : {ex.Message}");
                uploader?.Dispose();
                return null;
            }
        }
        
        /// <summary>
        /// Tries each available port in the order given. The first port that opens and answers
        /// HELLO is returned open. Every port that fails is disposed and logged before the next one
        /// is tried, and null is returned if none answers.
        /// </summary>
        private AudioguideUploader? OpenDetectedAudioguide(Action<string>? log = null)
        {
            var ports = AudioguideUploader.GetAvailablePorts();

            foreach (var portName in ports)
            {
                AudioguideUploader? uploader = null;

                try
                {
                    log?.Invoke($"Test du port {portName}...");
                    uploader = new AudioguideUploader(portName, 115200, 10000, 10000);
                    if (log != null) uploader.Log += log;

                    uploader.Open();

                    if (uploader.Hello())
                    {
                        log?.Invoke($"Module détecté sur {portName}");
                        return uploader;
                    }

                    log?.Invoke($"[{portName}] HELLO non validé.");
                    uploader.Dispose();
                }
                catch (Exception ex)
                {
                    log?.Invoke($"[{portName}] non retenu : {ex.Message}");
                    uploader?.Dispose();
                }
            }

            return null;
        }
        
        /// <summary>
        /// Clamps the byte counts to int because ProgressBar uses int. A total of 0 gives a maximum
        /// of 1, and the value is capped at the maximum so setting Value cannot throw. For example,
        /// 5000 of 20000 bytes shows a quarter-full bar.
        /// </summary>
        private void UpdateProgress(long current, long total, string fileName)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<long, long, string>(UpdateProgress), current, total, fileName);
                return;
            }

            int maximum = total > int.MaxValue ? int.MaxValue : (int)Math.Max(1, total);
            int value = current > int.MaxValue ? int.MaxValue : (int)Math.Min(current, total);

            progressBar1.Maximum = maximum;
            progressBar1.Value = Math.Min(value, progressBar1.Maximum);

            lblProgress.Text = $"{fileName} : {current}/{total} octets";
        }
        
        /// <summary>
        /// A maximum of 1 with a value of 0 shows an empty bar. A maximum of 0 is avoided.
        /// </summary>
        private void ResetTransferUI()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(ResetTransferUI));
                return;
            }

            progressBar1.Minimum = 0;
            progressBar1.Maximum = 1;
            progressBar1.Value = 0;
            lblProgress.Text = "Aucun transfert en cours...";

            progressBarTotal.Minimum = 0;
            progressBarTotal.Maximum = 1;
            progressBarTotal.Value = 0;
            lblAvancetransfert.Text = "Aucun transfert.";
        }

        private void InitTotalProgress(int totalFiles)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<int>(InitTotalProgress), totalFiles);
                return;
            }

            progressBarTotal.Minimum = 0;
            // Math.Max keeps the maximum at 1 or more even when an upload has zero files.
            progressBarTotal.Maximum = Math.Max(1, totalFiles);
            progressBarTotal.Value = 0;

            lblAvancetransfert.Text = $"Préparation du transfert : 0/{totalFiles} fichier(s)";
        }

        private void UpdateTotalProgress(int currentFileIndex, int totalFiles, string fileName)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<int, int, string>(UpdateTotalProgress),
                    currentFileIndex, totalFiles, fileName);
                return;
            }

            progressBarTotal.Maximum = Math.Max(1, totalFiles);
            // The file index is capped at the maximum. When the index reaches the total, the label
            // switches to the finished text.
            progressBarTotal.Value = Math.Min(currentFileIndex, progressBarTotal.Maximum);

            if (currentFileIndex >= totalFiles)
            {
                lblAvancetransfert.Text = $"Transfert terminé : {totalFiles}/{totalFiles} fichier(s)";
            }
            else
            {
                lblAvancetransfert.Text = $"Fichiers transférés : {currentFileIndex}/{totalFiles} - en cours : {fileName}";
            }
        }

        private void FinishTotalProgress(int totalFiles)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<int>(FinishTotalProgress), totalFiles);
                return;
            }

            progressBarTotal.Maximum = Math.Max(1, totalFiles);
            // The bar is forced full regardless of the last reported index.
            progressBarTotal.Value = progressBarTotal.Maximum;
            lblAvancetransfert.Text = $"Transfert terminé : {totalFiles}/{totalFiles} fichier(s)";
        }

        // =============================
        // KPI PARCOURS (longueur + temps estimé)
        // =============================
        private double DistanceMeters(double lat1, double lon1, double lat2, double lon2)
        {
            // This is the same haversine computation as HaversineMeters. This instance method is
            // the one used for route length, simulation movement and rule radius checks.
            const double R = 6371000.0; // rayon terrestre (m)
            double dLat = (lat2 - lat1) * Math.PI / 180.0;
            double dLon = (lon2 - lon1) * Math.PI / 180.0;

            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                       Math.Cos(lat1 * Math.PI / 180.0) * Math.Cos(lat2 * Math.PI / 180.0) *
                       Math.Sin(dLon / 2) * Math.Sin(dLon / 2);

            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return R * c;
        }

        private void UpdateRouteLength()
        {
            if (_project == null)
            {
                lblRouteLength.Text = "";
                return;
            }

            double meters = GetRouteLengthMeters();

            // The threshold is checked before rounding, so 999.6 m shows as "1000 m", while 2500 m
            // shows as "2.50 km".
            if (meters < 1000)
                lblRouteLength.Text = $"Parcours : {Math.Round(meters)} m";
            else
                lblRouteLength.Text = $"Parcours : {(meters / 1000.0):0.00} km";
        }

        private void UpdateRouteEta()
        {
            if (_project == null)
            {
                lblRouteEta.Text = "";
                return;
            }

            // The estimate uses the base speed from GetSpeedMps, not the multiplied simulation
            // speed.
            double meters = GetRouteLengthMeters();
            double speed = GetSpeedMps();

            if (meters <= 0 || speed <= 0.1)
            {
                lblRouteEta.Text = "Temps estimé : --";
                return;
            }

            // For example, 5040 m at 1.4 m/s is 3600 s, which shows as "1 h 0 min 0 s". TotalHours
            // is truncated to an int, so a route of a day or more still shows everything in hours.
            var t = TimeSpan.FromSeconds(meters / speed);

            if (t.TotalHours >= 1)
                lblRouteEta.Text = $"Temps estimé : {(int)t.TotalHours} h {t.Minutes} min {t.Seconds} s";
            else if (t.TotalMinutes >= 1)
                lblRouteEta.Text = $"Temps estimé : {t.Minutes} min {t.Seconds} s";
            else
                lblRouteEta.Text = $"Temps estimé : {t.Seconds} s";
        }

        /// <summary>
        /// Sums the distances between consecutive points in Order sequence. A route with zero or
        /// one point returns 0.
        /// </summary>
        private double GetRouteLengthMeters()
        {
            if (_project == null) return 0.0;

            double total = 0.0;
            var pts = _project.RoutePoints.OrderBy(p => p.Order).ToList();

            for (int i = 1; i < pts.Count; i++)
            {
                total += DistanceMeters(pts[i - 1].Lat, pts[i - 1].Lon, pts[i].Lat, pts[i].Lon);
            }

            return total;
        }
    }
}
