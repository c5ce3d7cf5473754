/*
 * Lets the user manage a project's map points, preview and generate spoken audio, and export
 * project data, all on the shared _project model. Each point edit changes _project.Rules, saves
 * through ProjectStore.Save, rebuilds the rules list and then sends the change to the WebView2 map
 * by calling window.* script functions. Those map calls do nothing until _mapReady is set when the
 * map page finishes loading. A point's status compares its MP3 names, ignoring case, with the
 * project's audio files. The spoken preview keeps one SpeechSynthesizer in _previewSynth, and
 * _isPreviewPlaying drives which TTS buttons are enabled.
 */
using KayakAudioguide.Helpers;
using KayakAudioguide.Models;
using KayakAudioguide.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Speech.Synthesis;
using System.Text.Json;

#nullable disable
namespace KayakAudioguide
{
    public partial class Form1 : Form
    {
        #region RefreshDrives (SD)
        private void RefreshRemovableDrives()
        {
            // The combo is cleared first so that calling this again does not add duplicate
            // entries.
            cbbDrive.Items.Clear();

            foreach (var d in System.IO.DriveInfo.GetDrives())
            {
                // Reading IsReady or DriveType can throw for a drive that changes state during the
                // scan, so a failing drive is skipped and the others are still listed.
                try
                {
                    if (d.DriveType == System.IO.DriveType.Removable && d.IsReady)
                        cbbDrive.Items.Add(d.RootDirectory.FullName);
                }
                catch
                {
                    // ignore
                }
            }

            // The first removable drive is pre-selected; with none, SelectedItem stays null, and
            // ExportSd then asks the user to pick a drive.
            if (cbbDrive.Items.Count > 0)
                cbbDrive.SelectedIndex = 0;

            // Runs last so that button states reflect the drive list just built.
            UpdateUiState();
        }
        #endregion

        #region Project data export
        private object BuildProjectExportPayload(ProjectModel project)
        {
            // A null project fails fast here instead of inside the payload factory.
            if (project == null) throw new ArgumentNullException(nameof(project));
            return ExportPayloadFactory.BuildProjectPayload(project);
        }

        /// <summary>
        /// Génère les fichiers data (points.json + config.json + project.json) dans
        /// ProjectFolder\ {data}\ puis synchronise la config runtime.
        /// </summary>
        private void BuildProjectDataFiles(bool normalizeEndRouteWithoutRecipients = false)
        {
            // Throws rather than returning silently, so callers must handle the no-project case.
            if (_project == null)
                throw new InvalidOperationException("Aucun projet chargé.");

            // Runs before any file is written, so all three files reflect the same normalized end
            // route.
            if (normalizeEndRouteWithoutRecipients)
                AgnProjectFileService.NormalizeEndRouteForProjectSave(_project);

            string dataFolder = Path.Combine(_project.ProjectFolder, "data");
            // Creates the data folder if it is missing and does nothing if it already exists; each
            // file below is then overwritten whole.
            Directory.CreateDirectory(dataFolder);

            // 1) points.json (Format = rules)
            string rulesJson = Path.Combine(dataFolder, "points.json");
            // The rules file is wrapped with version = 1 and keeps only id, name, type,
            // coordinates, radius and MP3 list, not the whole RuleModel.
            var rulesObj = new
            {
                version = 1,
                rules = _project.Rules.Select(r => new
                {
                    id = r.Id,
                    name = r.Name,
                    type = r.Type,
                    lat = r.Lat,
                    lon = r.Lon,
                    radiusM = r.RadiusM,
                    mp3 = r.Mp3
                }).ToList()
            };
            File.WriteAllText(rulesJson, JsonSerializer.Serialize(rulesObj, JsonOptions.Pretty));

            // 2) config.json (depuis ProjectModel.Config)
            string cfgJson = Path.Combine(dataFolder, "config.json");
            File.WriteAllText(cfgJson, JsonSerializer.Serialize(_project.Config, JsonOptions.Pretty));

            // 3) project.json
            string pjson = Path.Combine(dataFolder, "project.json");
            var projObj = BuildProjectExportPayload(_project);
            File.WriteAllText(pjson, JsonSerializer.Serialize(projObj, JsonOptions.Pretty));

            // Runs only after all three files are written, so if a write throws, the runtime
            // config is not synced.
            ProjectStore.SyncRuntimeConfig(_project);
        }
        #endregion

        #region SD Export
        private void ExportSd()
        {
            // Does nothing without a project, and cbbDrive.SelectedItem holds a root path such as
            // a drive root taken from RefreshRemovableDrives.
            if (_project is null)
                return;

            if (cbbDrive.SelectedItem == null)
            {
                MessageBox.Show("Sélectionne un lecteur SD.");
                return;
            }

            // Any exception from the export is shown to the user by message and not rethrown, so a
            // failed export leaves the form usable.
            try
            {
                SdExporter.ExportToSd(_project, cbbDrive.SelectedItem.ToString()!);
                MessageBox.Show("Export terminé ✅");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erreur export SD");
            }
        }
        #endregion

        #region UI helpers
        private void RefreshRulesList()
        {
            // One list item is added per rule, in rule order, so a list index equals an index into
            // _project.Rules; DeleteSelectedPoint relies on this.
            lstRules.Items.Clear();
            if (_project == null)
                return;

            // Set of audio file names known to the project, ignoring case, so "Intro.MP3" matches
            // "intro.mp3".
            var known = _project.Audios
                .Select(a => a.File)
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var r in _project.Rules)
            {
                // A rule with a null MP3 list is treated as having zero MP3s, not as an error.
                var mp3s = r.Mp3 ?? new List<string>();
                int mp3Count = mp3s.Count;

                // Missing names are listed once each, ignoring case, and blank entries are neither
                // counted as missing nor excluded from mp3Count.
                var missing = mp3s
                    .Where(f => !string.IsNullOrWhiteSpace(f))
                    .Where(f => !known.Contains(f))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                bool hasMissingMp3 = missing.Count > 0;
                bool hasZeroMp3 = mp3Count == 0;
                // A rule is valid only when it has at least one MP3 and all of its named MP3s
                // exist among the project audios.
                bool isValid = !hasMissingMp3 && !hasZeroMp3;

                lstRules.Items.Add(new RuleDisplayItem
                {
                    Rule = r,
                    HasMissingMp3 = hasMissingMp3,
                    MissingFiles = missing,
                    HasZeroMp3 = hasZeroMp3,
                    IsValid = isValid
                });
            }
        }

        private void lstRules_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Index -1 is passed when the list is empty or has no item to draw.
            if (e.Index < 0) return;

            e.DrawBackground();

            var item = lstRules.Items[e.Index] as RuleDisplayItem;
            if (item == null)
                return;

            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;

            // couleur texte
            Color fore;
            // Selected rows use the system highlight text colour so they stay readable. Otherwise
            // missing files (red) take priority over an empty MP3 list (orange).
            if (selected)
                fore = SystemColors.HighlightText;
            else if (item.HasMissingMp3)
                fore = Color.Red;
            else if (item.HasZeroMp3)
                fore = Color.DarkOrange;
            else
                fore = Color.ForestGreen; // OK

            // --- Zone icône triangle ---
            int mark = 12;   // taille triangle
            int pad = 6;

            // The icon box is centred vertically; for a 20 px row it starts 4 px down ((20 - 12) /
            // 2).
            var markRect = new Rectangle(
                e.Bounds.Left + pad,
                e.Bounds.Top + (e.Bounds.Height - mark) / 2,
                mark,
                mark);

            // --- Zone texte (décalée) ---
            var textRect = new Rectangle(
                markRect.Right + pad,
                e.Bounds.Top,
                e.Bounds.Width - (markRect.Right + (2 * pad)),
                e.Bounds.Height);

            // --- Dessin triangle SEULEMENT si pas sélectionné ---
            if (!selected && (item.HasMissingMp3 || item.HasZeroMp3))
            {
                // Same priority as the text colour, so a rule with missing files shows a red
                // triangle even if it also lacks other data.
                Color tri = item.HasMissingMp3 ? Color.Red : Color.DarkOrange;

                // triangle centré dans markRect
                Point p1 = new Point(markRect.Left + markRect.Width / 2, markRect.Top);
                Point p2 = new Point(markRect.Left, markRect.Bottom);
                Point p3 = new Point(markRect.Right, markRect.Bottom);

                using (var b = new SolidBrush(tri))
                {
                    e.Graphics.FillPolygon(b, new[] { p1, p2, p3 });

                    // contour + "!"
                    using (var pen = new Pen(Color.Black, 1))
                        e.Graphics.DrawPolygon(pen, new[] { p1, p2, p3 });

                    // The bold font, white brush and other GDI objects are created per draw and
                    // disposed in each using block.
                    using (var f = new Font(e.Font, FontStyle.Bold))
                    using (var w = new SolidBrush(Color.White))
                    {
                        string sym = "!";
                        var sz = e.Graphics.MeasureString(sym, f);

                        float cx = markRect.Left + (markRect.Width - sz.Width) / 2f;
                        // Centres the "!" using its measured size, then moves it up 1 px.
                        float cy = markRect.Top + (markRect.Height - sz.Height) / 2f - 1f;

                        e.Graphics.DrawString(sym, f, w, cx, cy);
                    }
                }
            }

            // --- Texte à la même "colonne" ---
            using (var textBrush = new SolidBrush(fore))
            {
                // The text comes from RuleDisplayItem.ToString, so its format is defined by that
                // class.
                e.Graphics.DrawString(item.ToString(), e.Font, textBrush, textRect);
            }

            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Finds the highest number among ids shaped like "R" plus digits and returns the next one
        /// padded to three digits: with R001 and R012 present it returns "R013". Past 999 the
        /// result grows wider, for example "R1000".
        /// </summary>
        private string NextRuleId()
        {
            if (_project is null)
                return "R001";

            int max = 0;
            foreach (var r in _project.Rules)
            {
                // Ids shorter than four characters, such as "R7", and ids whose remainder is not
                // an integer are ignored, so they never raise the next number.
                if (r.Id.StartsWith("R", StringComparison.OrdinalIgnoreCase) &&
                    r.Id.Length >= 4 && int.TryParse(r.Id[1..], out int n))
                {
                    if (n > max) max = n;
                }
            }
            return $"R{(max + 1):D3}";
        }
        #endregion

        #region Points (ajout + édition + suppression)
        /// <summary>
        /// Adds a point rule from the form inputs, then saves, refreshes the list and map, and
        /// selects the new point.
        /// </summary>
        private void AddPoint()
        {
            if (_project is null)
                return;

            string name = txtPointName.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Nom du point obligatoire.");
                return;
            }

            // Checklist entries have the form "file — extra text". The part before the em dash is
            // kept, trimmed, so "intro.mp3 — 12 s" gives "intro.mp3". Only names ending in .mp3,
            // ignoring case, are kept, and duplicates are removed with case-sensitive comparison.
            var selectedMp3 = clbMp3.CheckedItems
                .Cast<string>()
                .Select(s => s.Split('—')[0].Trim())
                .Where(f => f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                .Distinct()
                .ToList();

            if (selectedMp3.Count == 0)
            {
                MessageBox.Show("Coche au moins 1 MP3.");
                return;
            }

            // The id is derived before the rule is added, so it is one past the highest existing
            // "R" number.
            var r = new RuleModel
            {
                Id = NextRuleId(),
                Name = name,
                Type = "point",
                Lat = (double)nudLat.Value,
                Lon = (double)nudLon.Value,
                RadiusM = (double)nudRadius.Value,
                Mp3 = selectedMp3
            };

            // The project is saved before the UI is refreshed, so the list and map show what is on
            // disk.
            _project.Rules.Add(r);
            ProjectStore.Save(_project);

            RefreshRulesList();
            MapUpdateRule(r);
            // Selecting the new rule sets _selectedRuleId and enables the edit button. The true
            // argument also centres the map on the point.
            SelectRuleById(r.Id, true);

            MessageBox.Show("Point ajouté ✅");
        }

        private void DeleteSelectedPoint()
        {
            if (_project is null)
                return;

            // An index outside the rules range means no valid selection, and nothing happens.
            if (lstRules.SelectedIndex < 0 || lstRules.SelectedIndex >= _project.Rules.Count)
                return;

            // This works because RefreshRulesList keeps list order equal to rule order.
            var id = _project.Rules[lstRules.SelectedIndex].Id;
            DeleteRuleById(id);
        }

        private void SelectRuleById(string ruleId, bool focusMap)
        {
            if (_project == null) return;
            // The id is matched with case-sensitive ==, and an unknown id leaves the current
            // selection unchanged.
            var r = _project.Rules.FirstOrDefault(x => x.Id == ruleId);
            if (r == null) return;

            _selectedRuleId = ruleId;
            btnApplyEdit.Enabled = true;

            txtPointName.Text = r.Name;
            // NumericUpDown throws when Value is set outside Minimum to Maximum, so stored
            // coordinates and radius are passed through ClampDecimal with the control's bounds
            // first.
            nudLat.Value = ClampDecimal((decimal)r.Lat, nudLat.Minimum, nudLat.Maximum);
            nudLon.Value = ClampDecimal((decimal)r.Lon, nudLon.Minimum, nudLon.Maximum);
            nudRadius.Value = ClampDecimal((decimal)r.RadiusM, nudRadius.Minimum, nudRadius.Maximum);

            // cocher les MP3 associés
            for (int i = 0; i < clbMp3.Items.Count; i++)
            {
                var file = clbMp3.Items[i].ToString().Split('—')[0].Trim();
                // Each checklist entry is checked only if its file name, before the dash, is in
                // the rule's MP3 list; List.Contains compares with case sensitivity.
                clbMp3.SetItemChecked(i, r.Mp3.Contains(file));
            }

            if (focusMap)
                MapFocusRule(ruleId);
        }

        /// <summary>
        /// Updates the selected rule in place with the same validation as AddPoint; Id and Type are
        /// never changed.
        /// </summary>
        private void ApplyEditSelectedRule()
        {
            if (_project == null) return;
            if (string.IsNullOrWhiteSpace(_selectedRuleId))
            {
                MessageBox.Show("Aucun point sélectionné.");
                return;
            }

            var r = _project.Rules.FirstOrDefault(x => x.Id == _selectedRuleId);
            // The selected id may belong to a rule removed elsewhere; then nothing is changed.
            if (r == null) return;

            var name = txtPointName.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Nom obligatoire.");
                return;
            }

            var selectedMp3 = clbMp3.CheckedItems
                .Cast<string>()
                .Select(s => s.Split('—')[0].Trim())
                .Where(f => f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                .Distinct()
                .ToList();

            if (selectedMp3.Count == 0)
            {
                MessageBox.Show("Coche au moins 1 MP3.");
                return;
            }

            r.Name = name;
            r.Lat = (double)nudLat.Value;
            r.Lon = (double)nudLon.Value;
            r.RadiusM = (double)nudRadius.Value;
            // The MP3 list is replaced, not merged, so unchecked files are dropped from the rule.
            r.Mp3 = selectedMp3;

            ProjectStore.Save(_project);
            RefreshRulesList();
            MapUpdateRule(r);

            MessageBox.Show("Modifs appliquées ✅");
        }

        private void DeleteRuleById(string ruleId)
        {
            if (_project == null) return;

            var r = _project.Rules.FirstOrDefault(x => x.Id == ruleId);
            if (r == null) return;

            // The user must confirm with Yes; any other answer leaves the rule untouched.
            var confirm = MessageBox.Show($"Supprimer {r.Id} — {r.Name} ?", "Confirmation",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes) return;

            _project.Rules.Remove(r);
            ProjectStore.Save(_project);

            // The map marker is removed by id, because the rule object is already gone from the
            // project.
            MapRemoveRule(ruleId);
            RefreshRulesList();

            // Clears the edit selection only if the deleted rule was the one being edited, so
            // Apply cannot target a missing id.
            if (_selectedRuleId == ruleId)
            {
                _selectedRuleId = null;
                btnApplyEdit.Enabled = false;
            }
        }

        /// <summary>
        /// Shows the unsaved values from the form on the map for the rule being edited. The project
        /// itself is not changed until ApplyEditSelectedRule.
        /// </summary>
        private void PreviewRadiusOnMap()
        {
            if (_project == null || !_mapReady) return;

            // preview uniquement sur le point sélectionné si on est en mode edit
            if (!string.IsNullOrWhiteSpace(_selectedRuleId))
            {
                var r = _project.Rules.FirstOrDefault(x => x.Id == _selectedRuleId);
                if (r == null) return;

                var dyn = new
                {
                    id = r.Id,
                    name = txtPointName.Text.Trim().Length > 0 ? txtPointName.Text.Trim() : r.Name, // temps réel
                    lat = (double)nudLat.Value,
                    lon = (double)nudLon.Value,
                    radiusM = (double)nudRadius.Value
                };

                // The serialized object is pasted into the script as a JavaScript object literal.
                // The call sends no status field, unlike MapUpdateRule.
                var json = System.Text.Json.JsonSerializer.Serialize(dyn, JsonOptions.Pretty);
                webMap.CoreWebView2.ExecuteScriptAsync($"window.updateRule({json});");
            }
        }
        #endregion

        #region TTS Preview/Stop/Generate
        private void LoadVoices()
        {
            cbbVoices.Items.Clear();
            // Voice names are added as returned; the selected name is later passed to SelectVoice
            // and to generation.
            foreach (var v in TtsToMp3.GetInstalledVoices())
                cbbVoices.Items.Add(v);

            if (cbbVoices.Items.Count > 0)
                cbbVoices.SelectedIndex = 0;
        }

        private void UpdateTtsButtonsState()
        {
            // Preview and Generate are both blocked while a preview is speaking, and Stop is
            // enabled only then.
            btnPreviewTts.Enabled = !_isPreviewPlaying && _project != null;
            btnStopTts.Enabled = _isPreviewPlaying;
            btnGenerateTts.Enabled = !_isPreviewPlaying && _project != null;
        }

        private void PreviewTts()
        {
            if (_project is null)
                return;

            string text = txtTtsText.Text.Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                MessageBox.Show("Saisis un texte.");
                return;
            }

            string voice = cbbVoices.SelectedItem?.ToString() ?? "";
            int rate = (int)nudRate.Value;
            int vol = (int)nudVolume.Value;

            try
            {
                // Any earlier preview is cancelled and disposed first, so only one synthesizer is
                // ever held in _previewSynth.
                StopPreviewTts();

                _previewSynth = new SpeechSynthesizer();
                if (!string.IsNullOrWhiteSpace(voice))
                    _previewSynth.SelectVoice(voice);

                // SpeechSynthesizer accepts Rate only from -10 to 10 and Volume only from 0 to
                // 100, so the control values are clamped to those ranges.
                _previewSynth.Rate = Math.Clamp(rate, -10, 10);
                _previewSynth.Volume = Math.Clamp(vol, 0, 100);

                _previewSynth.SpeakCompleted += PreviewSynth_SpeakCompleted;

                // The flag is set before SpeakAsync so the buttons are already locked when speech
                // starts.
                _isPreviewPlaying = true;
                UpdateTtsButtonsState();

                _previewSynth.SpeakAsync(text);
            }
            catch (Exception ex)
            {
                // A failure here, for example an unknown voice in SelectVoice, resets the playing
                // flag so the buttons are usable again.
                MessageBox.Show(ex.Message, "Erreur lecture TTS");
                _isPreviewPlaying = false;
                UpdateTtsButtonsState();
            }
        }

        private void PreviewSynth_SpeakCompleted(object sender, SpeakCompletedEventArgs e)
        {
            // Skips cleanup if the form is already disposed, since BeginInvoke needs a live
            // control.
            if (IsDisposed) return;

            // Cleanup and button updates are posted to the form's UI thread with BeginInvoke.
            BeginInvoke(new Action(() =>
            {
                _isPreviewPlaying = false;

                if (_previewSynth is not null)
                {
                    // The handler is detached before Dispose, so the old synthesizer no longer
                    // calls back into the form.
                    _previewSynth.SpeakCompleted -= PreviewSynth_SpeakCompleted;
                    _previewSynth.Dispose();
                    _previewSynth = null;
                }

                UpdateTtsButtonsState();
            }));
        }

        /// <summary>
        /// Errors during cancel or dispose are ignored. The finally block still clears the playing
        /// flag and re-enables the buttons.
        /// </summary>
        private void StopPreviewTts()
        {
            try
            {
                if (_previewSynth is not null)
                {
                    _previewSynth.SpeakAsyncCancelAll();
                    _previewSynth.SpeakCompleted -= PreviewSynth_SpeakCompleted;
                    _previewSynth.Dispose();
                    _previewSynth = null;
                }
            }
            catch { /* ignore */ }
            finally
            {
                _isPreviewPlaying = false;
                UpdateTtsButtonsState();
            }
        }

        private void GenerateTts()
        {
            if (_project is null)
                return;

            try
            {
                string text = txtTtsText.Text.Trim();
                if (string.IsNullOrWhiteSpace(text))
                {
                    MessageBox.Show("Saisis un texte.");
                    return;
                }

                string voice = cbbVoices.SelectedItem?.ToString() ?? "";
                int rate = (int)nudRate.Value;
                int vol = (int)nudVolume.Value;
                // The gain control is a percentage: a value of 150 becomes a factor of 1.5f.
                float gain = (float)nudTtsGain.Value / 100f;

                TtsToMp3.GenerateMp3FromText(_project, text, voice, rate, vol, gain);
                // The project is saved after generation, and both MP3 lists are refreshed so the
                // new file can be picked for a point.
                ProjectStore.Save(_project);

                RefreshMp3List();
                RefreshMp3Checklist();

                // The text box is cleared only on success, so the text is kept if generation
                // throws.
                txtTtsText.Clear();
                MessageBox.Show("MP3 généré ✅");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erreur TTS");
            }
        }
        #endregion

        #region Map (legacy)
        /// <summary>
        /// async void: exceptions after an await are not seen by the caller, so the catch shows the
        /// placeholder instead.
        /// </summary>
        private async void InitWebMap()
        {
            try
            {
                // When the WebView2 runtime is unavailable, a placeholder is shown and no map is
                // set up.
                if (WebView2RuntimeService.ShowUnavailablePlaceholder(webMap, "La carte ne peut pas etre affichee."))
                    return;

                await WebView2RuntimeService.EnsureCoreWebView2Async(webMap);

                // Messages posted from the map page are handled by WebMap_WebMessageReceived.
                webMap.CoreWebView2.WebMessageReceived += WebMap_WebMessageReceived;

                if (!WebView2MapAssetService.TryGetRequiredAssetPath("map.html", this, out var mapHtmlPath, "Carte legacy"))
                    return;

                webMap.Source = new Uri(mapHtmlPath);

                // _mapReady turns true only after navigation completes. All Map* and Push* methods
                // do nothing before then, and this handler then sends the whole project and route
                // once.
                webMap.CoreWebView2.NavigationCompleted += (_, __) =>
                {
                    _mapReady = true;
                    PushProjectToMap();
                    PushRouteToMap(true); // ✅ affiche le circuit au chargement
                };
            }
            catch
            {
                WebView2RuntimeService.ShowUnavailablePlaceholder(webMap, "La carte ne peut pas etre affichee.");
            }
        }

        /// <summary>
        /// Returns "warning" for an empty or null MP3 list and "error" when any named MP3 is not a
        /// project audio file, ignoring case; otherwise it returns "ok". The known-file set is
        /// rebuilt on every call.
        /// </summary>
        private string GetRuleStatus(RuleModel r)
        {
            // "ok" | "warning" | "error"
            if (_project == null) return "ok";

            var known = _project.Audios.Select(a => a.File).Where(f => !string.IsNullOrWhiteSpace(f))
                                     .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var mp3s = r.Mp3 ?? new List<string>();

            if (mp3s.Count == 0) return "warning";

            bool hasMissing = mp3s.Any(f => !string.IsNullOrWhiteSpace(f) && !known.Contains(f));
            return hasMissing ? "error" : "ok";
        }

        /// <summary>
        /// Replaces the map's whole rule set in one window.setProject call, with a status for each
        /// rule.
        /// </summary>
        private void PushProjectToMap()
        {
            if (!_mapReady) return;
            if (_project == null) return;

            var payload = new
            {
                rules = _project.Rules.Select(r => new
                {
                    id = r.Id,
                    name = r.Name,
                    lat = r.Lat,
                    lon = r.Lon,
                    radiusM = r.RadiusM,

                    // ✅ statut rule
                    status = GetRuleStatus(r)
                }).ToList(),

                view = _project.Rules.Count > 0
                    ? new { lat = _project.Rules.Last().Lat, lon = _project.Rules.Last().Lon, zoom = 15 }
                    : new { lat = 48.56, lon = 3.299, zoom = 14 }
            };
            var json = System.Text.Json.JsonSerializer.Serialize(payload, JsonOptions.Pretty);
            webMap.CoreWebView2.ExecuteScriptAsync($"window.setProject({json});");
        }

        private void MapUpdateRule(RuleModel r)
        {
            if (!_mapReady) return;

            // Sends the stored rule values, including the recomputed status, so the map marker and
            // its colour match the saved rule.
            var dyn = new
            {
                id = r.Id,
                name = r.Name,
                lat = r.Lat,
                lon = r.Lon,
                radiusM = r.RadiusM,
                status = GetRuleStatus(r)
            };

            var json = System.Text.Json.JsonSerializer.Serialize(dyn, JsonOptions.Pretty);
            webMap.CoreWebView2.ExecuteScriptAsync($"window.updateRule({json});");
        }

        private void MapRemoveRule(string ruleId)
        {
            if (!_mapReady) return;
            // Serializing the id gives a quoted JavaScript string literal, with quotes in the id
            // escaped, for the script call.
            var jsonId = System.Text.Json.JsonSerializer.Serialize(ruleId);
            webMap.CoreWebView2.ExecuteScriptAsync($"window.removeRule({jsonId});");
        }

        private void MapFocusRule(string ruleId)
        {
            // Only centres the map on an existing marker; nothing is sent before the map is ready.
            if (!_mapReady) return;
            var jsonId = System.Text.Json.JsonSerializer.Serialize(ruleId);
            webMap.CoreWebView2.ExecuteScriptAsync($"window.focusRule({jsonId});");
        }

        #endregion
    }
}
