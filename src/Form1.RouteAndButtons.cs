/*
 * Handles the map page's WebView2 messages and the form's button clicks for route tracing, audio
 * points and MP3 tracks. Map messages arrive as JSON with a type field and are dispatched to
 * route-point or audio-rule operations, and a plain map click means one or the other depending on
 * _routeEditMode, which the mode buttons set. Route points are identified by their Order number.
 * Adding and deleting renumber them 1..N, and each edit saves through ProjectStore, redraws via
 * window.setRoute and refreshes length and ETA. Audio points created or dragged near the route
 * snap onto its nearest segment using a flat local projection in meters. MP3 buttons resolve a
 * list entry to a file in the project's audio/mp3 folder or the system sound folder, then play,
 * boost, replace, import or delete it.
 */
using KayakAudioguide.Helpers;
using KayakAudioguide.Models;
using KayakAudioguide.Services;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace KayakAudioguide
{
    public partial class Form1 : Form
    {
        // ===================== WebView2 Message =====================

        private void WebMap_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Any exception from parsing or from a handler ends in the catch and is shown in a
            // message box, so a malformed message never escapes the WebView2 event; this includes
            // a missing property, for which GetProperty throws.
            try
            {
                // The using disposes the parsed document at the end of the block, so every value
                // is read out of root inside it.
                using var d = JsonDocument.Parse(e.WebMessageAsJson);
                var root = d.RootElement;
                // The type is read before the project check, so a message without a type reports
                // an error even with no project loaded; with no project, every message is then
                // ignored.
                string type = root.GetProperty("type").GetString()!;
                if (_project == null) return;

                // Message types not listed below fall through the switch and are ignored.
                switch (type)
                {
                    case "map_click":
                        {
                            double lat = root.GetProperty("lat").GetDouble();
                            double lon = root.GetProperty("lon").GetDouble();

                            // The same click adds a route point in route edit mode and creates an
                            // audio point otherwise.
                            if (_routeEditMode)
                                AddRoutePoint(lat, lon); // ✅ tracé parcours
                            else
                                HandleMapClickCreatePoint(lat, lon); // 📌 point audio

                            break;
                        }

                    case "marker_selected":
                        {
                            // A null ruleId becomes empty and is skipped, like a blank one.
                            string ruleId = root.GetProperty("ruleId").GetString() ?? "";
                            if (!string.IsNullOrWhiteSpace(ruleId))
                                SelectRuleById(ruleId, focusMap: false); // déjà OK : surlignage sans recentrer
                            break;
                        }

                    case "marker_delete":
                        {
                            string ruleId = root.GetProperty("ruleId").GetString() ?? "";
                            if (!string.IsNullOrWhiteSpace(ruleId))
                                DeleteRuleById(ruleId);
                            break;
                        }

                    case "marker_moved":
                        {
                            // ✅ Déplacement d'un point AUDIO depuis la carte
                            string ruleId = root.GetProperty("ruleId").GetString() ?? "";
                            // Latitude and longitude are read before the id check, so a message
                            // missing them throws even when the id is blank.
                            double lat = root.GetProperty("lat").GetDouble();
                            double lon = root.GetProperty("lon").GetDouble();

                            if (!string.IsNullOrWhiteSpace(ruleId))
                                MoveRuleById(ruleId, lat, lon);

                            break;
                        }

                    case "route_point_selected":
                        {
                            // Route points are addressed by their Order number, not by list
                            // position; the handlers look them up by Order and return silently
                            // when none matches.
                            int order = root.GetProperty("order").GetInt32();
                            SelectRoutePoint(order);
                            break;
                        }

                    case "route_point_moved":
                        {
                            int order = root.GetProperty("order").GetInt32();
                            double lat2 = root.GetProperty("lat").GetDouble();
                            double lon2 = root.GetProperty("lon").GetDouble();
                            MoveRoutePoint(order, lat2, lon2);
                            break;
                        }

                    case "route_point_delete":
                        {
                            int order = root.GetProperty("order").GetInt32();
                            DeleteRoutePoint(order);
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erreur message carte");
            }
        }

        // ===================== Parcours : ajout + insertion sur segment =====================

        private void AddRoutePoint(double lat, double lon)
        {
            if (_project == null) return;

            // Working on a copy sorted by Order makes the insertion index follow the route's
            // drawing order, whatever the order of _project.RoutePoints itself.
            var pts = _project.RoutePoints.OrderBy(p => p.Order).ToList();

            // 1. Si on a moins de 2 points, on fait «ajout simple» comme avant
            if (pts.Count < 2)
            {
                // With zero or one point the click is simply appended, getting Order 1 or 2; this
                // relies on an existing single point being numbered 1.
                _project.RoutePoints.Add(new RoutePointModel
                {
                    Order = pts.Count + 1,
                    Lat = lat,
                    Lon = lon
                });

                // Redrawing without refitting keeps the map view where the user is clicking;
                // length and ETA are then recomputed for the new geometry.
                ProjectStore.Save(_project);
                PushRouteToMap(fitToBounds: false);
                UpdateRouteLength();
                UpdateRouteEta();
                return;
            }

            // 2. On cherche le meilleur index d'insertion
            //    Par défaut = fin du tableau (pts.Count)
            int insertIndex = FindBestSegmentInsertIndex(lat, lon, pts);

            // 3. On insère temporairement le nouveau point dans la liste
            //    SANS réassigner Order tout de suite, car on veut juste
            //    recalculer l'ordre proprement ensuite.
            var newPoint = new RoutePointModel { Order = 0, Lat = lat, Lon = lon };
            // With two or more points and finite coordinates, the first segment tested always
            // beats double.MaxValue, so insertIndex lies between 1 and Count-1, or is Count for a
            // click beyond the last point, which extends the route at its end.
            pts.Insert(insertIndex, newPoint);

            // 4. On réindexe toute la liste proprement (1, 2, 3, ...)
            //    et on synchronise _project.RoutePoints avec pts.
            _project.RoutePoints.Clear();
            // Rebuilding the project list from pts gives Orders 1..N in drawing order. Example:
            // with points 1,2,3 and a click nearest segment 2→3, the index is 2, the list becomes
            // p1,p2,new,p3, and the new point gets Order 3.
            int o = 1;
            foreach (var p in pts)
            {
                p.Order = o;
                o++;
                _project.RoutePoints.Add(p);
            }

            // 5. Sauvegarde et mise à jour carte/distance
            ProjectStore.Save(_project);
            PushRouteToMap(fitToBounds: false);
            UpdateRouteLength();
            UpdateRouteEta();
        }

        /// <summary>
        /// Returns the list index at which a clicked point should be inserted: just after the start
        /// of the nearest segment, or at the end when the click lies beyond the last point.
        /// </summary>
        private int FindBestSegmentInsertIndex(
            double lat,
            double lon,
            List<RoutePointModel> pts)
        {
            // With fewer than two points there is no segment, so the index is the end of the list.
            if (pts.Count < 2)
                return pts.Count;

            int bestInsertIndex = pts.Count; // par défaut à la fin
            double bestDistance = double.MaxValue;

            // On teste chaque segment [i -> i+1]
            for (int i = 0; i < pts.Count - 1; i++)
            {
                var p1 = pts[i];         // segment from p1 -> p2
                var p2 = pts[i + 1];

                // distance perpendiculaire du point cliqué à ce segment
                double dist = DistancePointToSegmentMeters(
                    lat, lon,
                    p1.Lat, p1.Lon,
                    p2.Lat, p2.Lon
                );

                // The strict comparison keeps the earlier segment on a tie, so a click exactly on
                // a shared vertex is inserted before that vertex.
                if (dist < bestDistance)
                {
                    bestDistance = dist;

                    // si le segment le plus proche est [i -> i+1],
                    // et on clique "entre" ces deux points,
                    // alors on veut insérer à l'index "i+1"
                    // car dans la liste finale ça donnera :
                    // p0, p1, newPoint, p2, p3...
                    bestInsertIndex = i + 1;

                    // Sur le dernier segment, un clic au-delà du dernier point (projection après p2)
                    // prolonge le parcours : le point est ajouté à la fin.
                    double k = Math.Cos(p2.Lat * Math.PI / 180.0);
                    // This is the dot product of P−p2 with p2−p1, with longitude terms weighted by
                    // cos² of p2's latitude to match meter scale; a positive value means P
                    // projects past p2. Example with (lat, lon): p1 (0,0), p2 (0,1), click (0,2)
                    // gives (2−1)·(1−0)·1 + 0 = 1 > 0, so the index becomes Count. Only the last
                    // segment gets this test.
                    if (i == pts.Count - 2 && (lon - p2.Lon) * (p2.Lon - p1.Lon) * k * k + (lat - p2.Lat) * (p2.Lat - p1.Lat) > 0)
                        bestInsertIndex = pts.Count;
                }
            }

            return bestInsertIndex;
        }

        /// <summary>
        /// Gives the distance in meters from P to the closest point of segment AB on a flat local
        /// plane; the only curvature correction is the cosine of the mean latitude.
        /// </summary>
        private double DistancePointToSegmentMeters(
            double pLat, double pLon,
            double aLat, double aLon,
            double bLat, double bLon)
        {
            // 1. On fait une conversion simple degrés -> mètres (approx locale)
            //    On prend une latitude moyenne pour corriger la longueur des degrés lon
            double latMoy = (aLat + bLat + pLat) / 3.0 * Math.PI / 180.0;
            // 111320 m per degree of longitude at the equator shrinks with the cosine of the mean
            // latitude of the three points; at 45° this gives about 78,716 m.
            double metersPerDegLon = 111320.0 * Math.Cos(latMoy);
            // A degree of latitude is taken as a constant 110540 m.
            double metersPerDegLat = 110540.0;

            // Convert tout en "mètres relatifs" : x = lon * metersPerDegLon, y = lat * metersPerDegLat
            // Pour simplifier : on va travailler dans un plan local

            double px = pLon * metersPerDegLon;
            // Absolute coordinates are scaled rather than offsets from A; only differences are
            // used below, so the large magnitudes cancel.
            double py = pLat * metersPerDegLat;

            double ax = aLon * metersPerDegLon;
            double ay = aLat * metersPerDegLat;

            double bx = bLon * metersPerDegLon;
            double by = bLat * metersPerDegLat;

            // Vecteurs
            double abx = bx - ax;
            double aby = by - ay;
            double apx = px - ax;
            double apy = py - ay;

            // abLen2 is in square meters.
            double abLen2 = abx * abx + aby * aby;

            // Cas trivial : A == B (segment ultra court)
            if (abLen2 < 0.0001)
            {
                double dx = px - ax;
                double dy = py - ay;
                return Math.Sqrt(dx * dx + dy * dy);
            }

            // t = projection du point P sur le segment AB
            double t = (apx * abx + apy * aby) / abLen2;

            // On clamp t entre 0 et 1 pour rester DANS le segment
            t = Math.Max(0.0, Math.Min(1.0, t));

            // Point projeté clampé
            double projX = ax + t * abx;
            double projY = ay + t * aby;

            // distance euclid entre P et le point projeté clampé
            double dx2 = px - projX;
            double dy2 = py - projY;

            return Math.Sqrt(dx2 * dx2 + dy2 * dy2);
        }
        /// <summary>
        /// Sends the route, sorted by Order, to the page's window.setRoute. fitToBounds is passed
        /// as a JS boolean; AddRoutePoint passes false, while moves and deletions pass true.
        /// </summary>
        private void PushRouteToMap(bool fitToBounds = true)
        {
            // ✅ si la carte n'est pas ready, on ne touche pas CoreWebView2 (évite crash)
            if (!_mapReady) return;
            if (_project == null) return;

            var pts = _project.RoutePoints
                .OrderBy(p => p.Order)
                .Select(p => new { p.Order, p.Lat, p.Lon })
                .ToList();

            // The JSON text is spliced directly into the script as an array literal; its property
            // names follow JsonOptions.Pretty.
            string json = JsonSerializer.Serialize(pts, JsonOptions.Pretty);
            string fit = fitToBounds ? "true" : "false";
            // ExecuteScriptAsync is not awaited, so the method returns before the page has drawn
            // the route, and script errors are not seen here.
            webMap.CoreWebView2.ExecuteScriptAsync($"window.setRoute({json}, {fit});");
        }

        // ===================== Parcours : sélection / déplacement / suppression =====================

        private void SelectRoutePoint(int order)
        {
            if (_project == null) return;

            var rp = _project.RoutePoints.FirstOrDefault(p => p.Order == order);
            if (rp == null) return;

            // Only the Order number is stored, so after a later renumbering it refers to whichever
            // point then holds that number; btnDeleteSelectedRoutePoint_Click reads it.
            _selectedRoutePointOrder = order;

            // Petit feedback dans la barre d’état / sim
            lblSimStatus.Text = $"Point de parcours sélectionné : {order} ({rp.Lat:0.000000}, {rp.Lon:0.000000})";
        }

        private void MoveRoutePoint(int order, double lat, double lon)
        {
            if (_project == null) return;

            var rp = _project.RoutePoints.FirstOrDefault(p => p.Order == order);
            if (rp == null) return;

            // A move leaves Order unchanged, so no renumbering is needed before saving.
            rp.Lat = lat;
            rp.Lon = lon;
            ProjectStore.Save(_project);

            // ✅ on recalcule longueur + encart temps parcours
            PushRouteToMap(fitToBounds: true);
            UpdateRouteLength();
            UpdateRouteEta();

            lblSimStatus.Text = $"Point de parcours {order} déplacé : {lat:0.000000}, {lon:0.000000}";
        }

        private void DeleteRoutePoint(int order)
        {
            if (_project == null) return;

            var rp = _project.RoutePoints.FirstOrDefault(p => p.Order == order);
            if (rp == null) return;

            var confirm = MessageBox.Show(
                $"Supprimer le point de parcours n°{order} ?",
                "Suppression point parcours",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            // Any answer but Yes leaves the route untouched.
            if (confirm != DialogResult.Yes) return;

            _project.RoutePoints.Remove(rp);

            // renumérote (1..N)
            int i = 1;
            // Renumbering walks the remaining points by their old Order, keeping their sequence.
            // For example, deleting 2 from 1,2,3,4 leaves 1,3,4, which become 1,2,3.
            foreach (var p in _project.RoutePoints.OrderBy(x => x.Order))
                p.Order = i++;

            ProjectStore.Save(_project);
            PushRouteToMap(fitToBounds: true);
            UpdateRouteLength();
            UpdateRouteEta();

            lblSimStatus.Text = $"Point de parcours {order} supprimé.";
        }

        // ✅ Résultat projeté
        private sealed class ProjectedPointResult
        {
            /// <summary>
            /// Lat and Lon are the projected point on the segment, and DistanceMeters is its
            /// distance from the input point. SegmentIndex is the list index of the segment's start
            /// point, in Order order.
            /// </summary>
            public double Lat { get; set; }
            public double Lon { get; set; }
            public double DistanceMeters { get; set; }
            public int SegmentIndex { get; set; }
        }

        // ✅ projection d’un point sur un segment AB
        private ProjectedPointResult ProjectPointOnSegment(
            double pLat, double pLon,
            double aLat, double aLon,
            double bLat, double bLon,
            int segmentIndex)
        {
            // conversion approx degrés -> mètres (projection locale)
            double latMoy = (aLat + bLat + pLat) / 3.0 * Math.PI / 180.0;
            // Uses the same scale factors as DistancePointToSegmentMeters, so snapping distances
            // agree with insertion distances.
            double metersPerDegLon = 111320.0 * Math.Cos(latMoy);
            double metersPerDegLat = 110540.0;

            double px = pLon * metersPerDegLon;
            double py = pLat * metersPerDegLat;

            double ax = aLon * metersPerDegLon;
            double ay = aLat * metersPerDegLat;

            double bx = bLon * metersPerDegLon;
            double by = bLat * metersPerDegLat;

            double abx = bx - ax;
            double aby = by - ay;
            double apx = px - ax;
            double apy = py - ay;

            double abLen2 = abx * abx + aby * aby;
            double t = 0.0;

            // For a segment under 1 cm, t stays 0 and the projection is A itself.
            if (abLen2 > 0.0001)
            {
                t = (apx * abx + apy * aby) / abLen2;
                t = Math.Max(0.0, Math.Min(1.0, t));
            }

            double projX = ax + t * abx;
            double projY = ay + t * aby;

            double dx = px - projX;
            double dy = py - projY;

            double dist = Math.Sqrt(dx * dx + dy * dy);

            // Dividing by the same factors turns the projected plane point back into degrees,
            // which works because the scaling was applied to absolute coordinates.
            double projLon = projX / metersPerDegLon;
            double projLat = projY / metersPerDegLat;

            return new ProjectedPointResult
            {
                Lat = projLat,
                Lon = projLon,
                DistanceMeters = dist,
                SegmentIndex = segmentIndex
            };
        }

        // ✅ trouve le point de parcours le plus proche (projeté) du pointeur
        private ProjectedPointResult? SnapToRoute(double lat, double lon)
        {
            if (_project == null) return null;

            // A segment needs at least two points; otherwise null is returned and callers keep the
            // raw coordinates.
            var pts = _project.RoutePoints.OrderBy(p => p.Order).ToList();
            if (pts.Count < 2) return null;

            ProjectedPointResult? best = null;

            for (int i = 0; i < pts.Count - 1; i++)
            {
                var a = pts[i];
                var b = pts[i + 1];

                var proj = ProjectPointOnSegment(lat, lon, a.Lat, a.Lon, b.Lat, b.Lon, i);

                // The first segment seeds best, and a later one wins only when strictly closer.
                if (best == null || proj.DistanceMeters < best.DistanceMeters)
                    best = proj;
            }

            return best;
        }

        // ===================== Audio : création / sélection / édition =====================

        /// <summary>
        /// Clic carte en mode audio : crée un point audio à l'endroit cliqué.
        /// </summary>
        private void HandleMapClickCreatePoint(double lat, double lon)
        {
            if (_project == null) return;

            // An empty name field gives a default name built from NextRuleId.
            string name = txtPointName.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
                name = "Point " + NextRuleId();

            // Checklist entries are read as a file name before an em dash. Only entries whose
            // first part ends in .mp3 count, and at least one is required.
            if (!clbMp3.CheckedItems.Cast<string>()
       .Select(s => s.Split('—')[0].Trim())
       .Any(f => f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("Coche au moins 1 MP3 avant de cliquer sur la carte.");
                return;
            }

            // Distinct drops a file listed twice, so each MP3 appears once in the rule.
            var mp3 = clbMp3.CheckedItems.Cast<string>()
                .Select(s => s.Split('—')[0].Trim())
                .Where(f => f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                .Distinct()
                .ToList();

            // 🔥 Snap sur le parcours : si on est ASSEZ proche, on colle le point au tracé
            var snap = SnapToRoute(lat, lon);
            // Within 50 m of the route, the point is moved onto the nearest segment; farther away,
            // it stays where clicked.
            if (snap != null && snap.DistanceMeters <= 50.0)
            {
                lat = snap.Lat;
                lon = snap.Lon;
            }

            // RadiusM is taken from nudRadius at creation time.
            var rule = new RuleModel
            {
                Id = NextRuleId(),
                Name = name,
                Type = "point",
                Lat = lat,
                Lon = lon,
                RadiusM = (double)nudRadius.Value,
                Mp3 = mp3
            };

            // The rule is saved, listed and drawn before it is selected, so the selection and map
            // focus apply to a rule already present in the list and on the map.
            _project.Rules.Add(rule);
            ProjectStore.Save(_project);

            RefreshRulesList();
            MapUpdateRule(rule);

            SelectRuleById(rule.Id, focusMap: true);
        }

        private void MoveRuleById(string ruleId, double lat, double lon)
        {
            if (_project == null) return;

            var r = _project.Rules.FirstOrDefault(x => x.Id == ruleId);
            if (r == null) return;

            // 🔥 Snap sur le parcours si proche
            var snap = SnapToRoute(lat, lon);
            // Dragging snaps within 80 m, a wider margin than the 50 m used when creating a point.
            if (snap != null && snap.DistanceMeters <= 80.0)
            {
                lat = snap.Lat;
                lon = snap.Lon;
            }

            r.Lat = lat;
            r.Lon = lon;

            // met à jour les NumericUpDown si c'est le point sélectionné
            if (_selectedRuleId == ruleId)
            {
                // The editor fields follow only the selected rule. Values are clamped because
                // NumericUpDown.Value throws when set outside Minimum..Maximum.
                nudLat.Value = ClampDecimal((decimal)lat, nudLat.Minimum, nudLat.Maximum);
                nudLon.Value = ClampDecimal((decimal)lon, nudLon.Minimum, nudLon.Maximum);
            }

            // Save, list refresh and map update run on every drag, so the map shows the snapped
            // position rather than the drop position.
            ProjectStore.Save(_project);
            RefreshRulesList();
            MapUpdateRule(r);
        }

        // ===================== Parcours : UI =====================

        private void btnRouteMode_Click(object sender, EventArgs e)
        {
            // Toggles the mode and confirms it in a message box, but leaves lblmodemap unchanged,
            // unlike btnModeRoute_Click and btnModePoints_Click.
            _routeEditMode = !_routeEditMode;
            MessageBox.Show(_routeEditMode
                ? "Mode tracé parcours activé."
                : "Mode tracé parcours désactivé.");
        }

        private void btnDeleteSelectedRoutePoint_Click(object sender, EventArgs e)
        {
            if (_selectedRoutePointOrder == null)
            {
                MessageBox.Show("Aucun point de parcours sélectionné.");
                return;
            }

            // The selection is cleared after the call, whether or not the deletion was confirmed.
            DeleteRoutePoint(_selectedRoutePointOrder.Value);
            _selectedRoutePointOrder = null;
        }

        private decimal ClampDecimal(decimal value, decimal min, decimal max)
        {
            // Expects min ≤ max; a value below min returns min before max is checked.
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        // ===================== Utils =====================

        /// <summary>Double invariant (point) pour JS.</summary>
        private static string JsDouble(double value) =>
            value.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Lets the user pick the project folder and writes it to txtProjectFolder. The dialog
        /// opens on the typed folder when it exists, otherwise on its parent.
        /// </summary>
        private void BtnChercher_Click(object sender, EventArgs e)
        {
            using var dlg = new FolderBrowserDialog
            {
                Description = "Choisir le dossier du projet (ex: C:\\KayakAudioguide\\Projets\\Provins)",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true
            };

            // Si un chemin est déjà saisi, on ouvre au bon endroit
            string current = txtProjectFolder.Text?.Trim();
            // Text?.Trim() may give null, and IsNullOrWhiteSpace handles that before any path
            // call.
            if (!string.IsNullOrWhiteSpace(current))
            {
                // Malformed paths can make the path calls throw; the empty catch then lets the
                // dialog open at its default location.
                try
                {
                    if (Directory.Exists(current))
                        dlg.SelectedPath = current;
                    else
                    {
                        // si l'utilisateur a mis un chemin invalide, on remonte au parent
                        var parent = Path.GetDirectoryName(current);
                        if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
                            dlg.SelectedPath = parent;
                    }
                }
                catch { }
            }

            // Cancelling leaves the text box unchanged.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            txtProjectFolder.Text = dlg.SelectedPath.Trim();
        }
        /// <summary>
        /// These handlers only forward to the form's project, MP3, drive and export methods.
        /// </summary>
        private void btnCreateProject_Click(object sender, EventArgs e) => CreateProject();
        private void btnOpenProject_Click(object sender, EventArgs e) => OpenProject();
        private void btnImportMp3_Click(object sender, EventArgs e) => ImportMp3();
        private void btnSaveProject_Click(object sender, EventArgs e) => SaveProject();
        private void btnRefreshDrives_Click(object sender, EventArgs e) => RefreshRemovableDrives();
        private void btnExportSd_Click(object sender, EventArgs e) => ExportSd();
        private void btnPlayMp3_Click(object sender, EventArgs e)
        {
            if (_project == null) { MessageBox.Show("Charge un projet d'abord."); return; }
            if (lstMp3.SelectedItem == null) { MessageBox.Show("Sélectionne une piste dans la liste."); return; }

            // Project list entries are a file name, an em dash, then extra text. The trimmed part
            // before the dash is the file name, looked up under the project's audio/mp3 folder.
            string file = (lstMp3.SelectedItem.ToString() ?? "").Split('—')[0].Trim();
            if (!file.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
            { MessageBox.Show("Sélection invalide."); return; }

            string full = Path.Combine(_project.ProjectFolder, "audio", "mp3", file);
            if (!File.Exists(full)) { MessageBox.Show("Fichier introuvable:\r\n" + full); return; }

            PlayMp3(full);
        }
        private void btnStopMp3_Click(object sender, EventArgs e) => StopMp3Playback();

        private void btnBoostMp3_Click(object sender, EventArgs e)
        {
            if (_project == null)
            {
                MessageBox.Show("Charge un projet d'abord.");
                return;
            }

            if (lstMp3.SelectedItem == null)
            {
                MessageBox.Show("Sélectionne une piste à booster.");
                return;
            }

            string file = (lstMp3.SelectedItem.ToString() ?? "").Split('—')[0].Trim();
            if (!file.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Sélection invalide.");
                return;
            }

            string full = Path.Combine(_project.ProjectFolder, "audio", "mp3", file);
            if (!File.Exists(full))
            {
                MessageBox.Show("Fichier introuvable :\r\n" + full);
                return;
            }

            var res = MessageBox.Show(
                "Booster et convertir en mono cette piste ?\r\n\r\n" + file,
                "Booster MP3",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (res != DialogResult.Yes) return;

            try
            {
                // Playback stops before the file is rewritten in place, since the selected track
                // may be the one playing.
                StopMp3Playback();

                // nudTtsGain is read as a percentage: 150 gives a gain factor of 1.5, and 100
                // gives 1.0.
                float gain = (float)nudTtsGain.Value / 100f;
                Mp3AudioProcessor.BoostMp3InPlace(full, gain);

                MessageBox.Show("MP3 boosté ✅");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erreur boost MP3");
            }
        }

        private void btnDeleteMp3_Click(object sender, EventArgs e)
        {
            if (_project == null) { MessageBox.Show("Charge un projet d'abord."); return; }
            if (lstMp3.SelectedItem == null) { MessageBox.Show("Sélectionne une piste à supprimer."); return; }

            string file = (lstMp3.SelectedItem.ToString() ?? "").Split('—')[0].Trim();
            if (!file.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
            { MessageBox.Show("Sélection invalide."); return; }

            using var dlg = new DeleteMp3Dialog(file);
            // Closing the dialog any way but OK, or choosing Cancel, leaves everything as it was.
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Choice == DeleteMp3Dialog.DeleteChoice.Cancel) return;

            try
            {
                StopMp3Playback();

                // Each choice goes to its own helper; any other value changes nothing, but still
                // saves and refreshes below.
                if (dlg.Choice == DeleteMp3Dialog.DeleteChoice.RemoveEverywhere)
                    DeleteMp3_RemoveEverywhere(file);
                else if (dlg.Choice == DeleteMp3Dialog.DeleteChoice.RemoveFromProjectOnly)
                    DeleteMp3_RemoveFromProjectOnly(file); // fichier reste sur clé

                // After either helper, the project is saved and the MP3 lists, rules and whole
                // map, route included, are redrawn.
                ProjectStore.Save(_project);
                RefreshMp3List();
                RefreshMp3Checklist();
                RefreshRulesList();
                PushProjectToMap();
                PushRouteToMap(fitToBounds: true);
                MessageBox.Show("Action appliquée ✅");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erreur suppression MP3");
            }
        }
        private void lstMp3System_Click(object sender, EventArgs e)
        {
            // A single click plays the selected system sound at once, without the .mp3 check done
            // by btnPlayMp3System_Click. System entries are plain file names with no dash suffix.
            if (_project == null) return;
            if (lstMp3System.SelectedItem == null) return;

            var file = lstMp3System.SelectedItem.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(file)) return;

            var full = Path.Combine(Mp3Manager.GetSystemMp3Folder(_project), file);
            if (!File.Exists(full))
            {
                MessageBox.Show("Fichier introuvable :\r\n" + full);
                return;
            }

            PlayMp3(full);
        }

        private void lstMp3System_DoubleClick(object sender, EventArgs e)
        {
            // Double-click reuses the button handler, which validates the name and reports
            // problems in message boxes.
            btnPlayMp3System_Click(sender, e);
        }

        private void btnPlayMp3System_Click(object sender, EventArgs e)
        {
            if (_project == null) { MessageBox.Show("Charge un projet d'abord."); return; }
            if (lstMp3System.SelectedItem == null) { MessageBox.Show("Sélectionne une piste dans la liste."); return; }

            var file = lstMp3System.SelectedItem.ToString() ?? "";
            file = file.Trim();
            if (!file.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
            { MessageBox.Show("Sélection invalide."); return; }

            var full = Path.Combine(Mp3Manager.GetSystemMp3Folder(_project), file);
            if (!File.Exists(full))
            {
                MessageBox.Show("Fichier introuvable :\r\n" + full);
                return;
            }

            PlayMp3(full);
        }

        private void btnStopMp3System_Click(object sender, EventArgs e) => StopMp3Playback();

        private void btnBoostMp3System_Click(object sender, EventArgs e)
        {
            if (_project == null)
            {
                MessageBox.Show("Charge un projet d'abord.");
                return;
            }

            if (lstMp3System.SelectedItem == null)
            {
                MessageBox.Show("Sélectionne une piste à booster.");
                return;
            }

            string file = (lstMp3System.SelectedItem.ToString() ?? "");
            file = file.Trim();

            if (!file.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Sélection invalide.");
                return;
            }

            var full = Path.Combine(Mp3Manager.GetSystemMp3Folder(_project), file);
            if (!File.Exists(full))
            {
                MessageBox.Show("Fichier introuvable :\r\n" + full);
                return;
            }

            var res = MessageBox.Show(
                "Booster et convertir en mono ce son système ?\r\n\r\n" + file,
                "Booster MP3 système",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (res != DialogResult.Yes) return;

            try
            {
                StopMp3Playback();

                // Uses the same percentage gain as for project tracks, then refreshes the system
                // list.
                float gain = (float)nudTtsGain.Value / 100f;
                Mp3AudioProcessor.BoostMp3InPlace(full, gain);

                RefreshSystemMp3List();
                MessageBox.Show("MP3 système boosté ✅");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erreur boost MP3 système");
            }
        }
        // ✅ REMPLACE un son système déjà présent dans la liste
        private void btnRemplaceMp3System_Click(object sender, EventArgs e)
        {
            if (_project == null)
            {
                MessageBox.Show("Charge un projet d'abord.");
                return;
            }

            if (lstMp3System.SelectedItem == null)
            {
                MessageBox.Show("Sélectionne un son système à remplacer.");
                return;
            }

            string selectedName = lstMp3System.SelectedItem.ToString() ?? "";
            selectedName = selectedName.Trim();

            if (string.IsNullOrWhiteSpace(selectedName) ||
                !selectedName.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Sélection invalide.");
                return;
            }

            using var dlg = new OpenFileDialog
            {
                Title = "Remplacer " + selectedName,
                Filter = "Fichiers MP3 (*.mp3)|*.mp3",
                Multiselect = false
            };

            if (dlg.ShowDialog() != DialogResult.OK)
                return;

            try
            {
                var systemFolder = Mp3Manager.GetSystemMp3Folder(_project);
                Directory.CreateDirectory(systemFolder);

                // The destination keeps the selected system sound's name, whatever the chosen file
                // is called, so the entry keeps its name while its content changes.
                var dest = Path.Combine(systemFolder, selectedName);

                // stop audio avant remplacement
                StopMp3Playback();

                // Overwriting replaces the old sound; playback was stopped just before, since it
                // may be playing that file.
                File.Copy(dlg.FileName, dest, overwrite: true);

                // refresh visuel
                RefreshSystemMp3List();

                // re-sélectionner le même fichier
                int idx = lstMp3System.Items.IndexOf(selectedName);
                if (idx >= 0)
                    lstMp3System.SelectedIndex = idx;

                MessageBox.Show("Son système remplacé ✅\r\n\r\n" + selectedName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erreur remplacement son système");
            }
        }

        private void btnImportSystemMp3_Click(object sender, EventArgs e)
        {
            if (_project == null) { MessageBox.Show("Charge un projet d'abord."); return; }

            using var dlg = new OpenFileDialog
            {
                Title = "Importer un son système",
                Filter = "Fichiers MP3 (*.mp3)|*.mp3",
                Multiselect = false
            };

            if (dlg.ShowDialog() != DialogResult.OK) return;

            var systemFolder = Mp3Manager.GetSystemMp3Folder(_project);
            Directory.CreateDirectory(systemFolder);

            var src = dlg.FileName;
            // The imported file keeps its own name, and a system sound with the same name is
            // overwritten without asking.
            var name = Path.GetFileName(src);
            var dest = Path.Combine(systemFolder, name);

            try
            {
                // stop audio avant import : le fichier du même nom peut être en lecture
                StopMp3Playback();

                // copie (écrase si même nom)
                File.Copy(src, dest, overwrite: true);

                RefreshSystemMp3List();
                MessageBox.Show("Son système importé ✅");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erreur import son système");
            }
        }
        private void btnAddPoint_Click(object sender, EventArgs e) => AddPoint();
        private void btnApplyEdit_Click(object sender, EventArgs e) => ApplyEditSelectedRule();

        // MODE PARCOURS (trace) : on clique sur la carte => on AJOUTE un vrai point de parcours
        private void btnModeRoute_Click(object sender, EventArgs e)
        {
            _routeEditMode = true;
            lblmodemap.Text = "Mode tracé de parcours activé.";
        }

        // MODE POINTS AUDIO : on clique sur la carte => on CRÉE un point audio
        private void btnModePoints_Click(object sender, EventArgs e)
        {
            // Setting the mode rather than toggling it means repeated clicks leave it as chosen;
            // WebMap_WebMessageReceived reads it on each map click.
            _routeEditMode = false;
            lblmodemap.Text = "Mode points audio activé.";
        }
        /// <summary>
        /// GPX import and export are forwarded to the form's own methods.
        /// </summary>
        private void btnImportGpx_Click(object sender, EventArgs e) => ImportGpx();
        private void btnExportGpx_Click(object sender, EventArgs e) => ExportGpx();
    }
}
