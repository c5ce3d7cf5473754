/*
 * A WinForms wizard screen that edits the current project's GPS audio points (rules), both in a
 * side panel and on a map page hosted in WebView2. The project's rules and its route points,
 * sorted by order, are copied into two snapshot lists. These lists feed the owner-drawn rule list
 * and the JSON passed to the page through window.* script calls. The page answers with JSON
 * messages (map_ready, map_click, marker_selected, marker_moved, marker_delete,
 * map_style_changed), which create, select, move or delete rules. Each rule edit saves the
 * project, reloads the snapshot, rebuilds the list and then updates or removes only that rule's
 * marker. Nothing goes to the map until the page has posted map_ready, and clicked or dragged
 * positions are snapped onto the nearest route segment when they are close enough.
 */
using KayakAudioguide.Core;
using KayakAudioguide.Helpers;
using KayakAudioguide.Models;
using KayakAudioguide.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Text.Json;

namespace KayakAudioguide.Screens
{
    /// <summary>
    /// Screen control that the wizard shows through AsControl; it reads the project from the shared
    /// session each time it needs it and never keeps its own copy of the project object.
    /// </summary>
    public sealed class CartePointsScreen : UserControl, IWizardScreen
    {
        private readonly ProjectSession _session;
        private Label _lblProject;
        private Label _lblStatus;
        private ListBox _lstRules;
        private TextBox _txtPointName;
        private NumericUpDown _nudLat;
        private NumericUpDown _nudLon;
        private NumericUpDown _nudRadius;
        private CheckedListBox _clbMp3;
        private Button _btnAddPoint;
        private Button _btnApplyEdit;
        private Button _btnDeletePoint;
        private WebView2 _webMap;
        /// <summary>
        /// Set only when the page posts "map_ready" and cleared when a navigation fails; every
        /// method that writes to the map checks it first.
        /// </summary>
        private bool _mapReady;
        /// <summary>
        /// True while RefreshMapFromCurrentProjectAsync is awaiting its scripts; a second call made
        /// during that time does not start a parallel redraw.
        /// </summary>
        private bool _isRefreshingMapFromProject;
        /// <summary>
        /// Records that at least one refresh was requested while another was running, so that
        /// exactly one more pass runs afterwards, however many requests arrived.
        /// </summary>
        private bool _pendingMapRefreshFromProject;
        /// <summary>
        /// Id of the rule loaded in the editor; null means Apply has no target. PreviewRadiusOnMap
        /// and MoveRuleById use it to decide whether the editor fields belong to the rule being
        /// changed.
        /// </summary>
        private string? _selectedRuleId;
        private System.ComponentModel.IContainer? components = null;
        private TableLayoutPanel rootLayout;
        private Label lblTitle;
        private FlowLayoutPanel infoPanel;
        private TableLayoutPanel leftLayout;
        private CheckBox chkPlayAudioWarning;
        private GroupBox grpRules;
        private GroupBox grpEdit;
        private TableLayoutPanel editLayout;
        private FlowLayoutPanel buttonsPanel;
        private Label lblName;
        private Label lblLat;
        private Label lblLon;
        private Label lblRadius;
        private Label lblMp3;
        /// <summary>
        /// Snapshot of CurrentProject.Rules taken by LoadAudioPointsFromCurrentProject; the list
        /// and the map payloads are built from it, so it must be reloaded after every change to the
        /// project's rules.
        /// </summary>
        private List<RuleModel> _currentProjectRules = new();
        /// <summary>
        /// Route points of the current project sorted by Order; they are sent to the map as a
        /// read-only route.
        /// </summary>
        private List<RoutePointModel> _currentProjectRoutePoints = new();
        public CartePointsScreen(ProjectSession session)
        {
            // The session has to be stored before InitializeComponent and the handlers run,
            // because every handler reads CurrentProject through it.
            _session = session;
            InitializeComponent();

            // The list is owner-drawn, so this handler does all the painting of its rows,
            // including the status marker.
            _lstRules.DrawItem += LstRules_DrawItem;
            _lstRules.SelectedIndexChanged += (_, __) => OnRuleSelectionChanged();
            // Any change to latitude, longitude or radius redraws the selected rule's marker with
            // the unsaved editor values; nothing is saved until Apply.
            _nudLat.ValueChanged += (_, __) => PreviewRadiusOnMap();
            _nudLon.ValueChanged += (_, __) => PreviewRadiusOnMap();
            _nudRadius.ValueChanged += (_, __) => PreviewRadiusOnMap();

            _btnAddPoint.Click += (_, __) => AddPoint();
            _btnApplyEdit.Click += (_, __) => ApplyEditSelectedRule();
            _btnDeletePoint.Click += (_, __) => DeleteSelectedPoint();
            // The flag is written straight into the project config without a save here; with no
            // project loaded the change is ignored.
            chkPlayAudioWarning.CheckedChanged += (_, __) =>
            {
                if (CurrentProject == null) return;
                CurrentProject.Config.PlayAudioWarning = chkPlayAudioWarning.Checked;
            };

            // Both session handlers are removed again in Cleanup, so the session keeps no handlers
            // that point at a disposed screen.
            _session.CurrentProjectChanged += Session_CurrentProjectChanged;
            _session.MapStyleChanged += Session_MapStyleChanged;

            // InitWebMap is async void and returns at its first await, so the lines below fill the
            // panel before the map exists; the map is drawn later, when the page posts map_ready.
            InitWebMap();
            LoadRouteFromCurrentProject();
            LoadAudioPointsFromCurrentProject();
            RefreshAll();

            Disposed += (_, __) => Cleanup();
        }

        public Control AsControl() => this;

        /// <summary>
        /// Read from the session on each access, so a project switch is seen at once without any
        /// cached reference.
        /// </summary>
        private ProjectModel? CurrentProject => _session.CurrentProject;
        private void Session_CurrentProjectChanged(object? sender, EventArgs e)
        {
            // The selected point belongs to the previous project: Apply must not reach a rule of
            // the new one that has the same id.
            ResetPointEditorState();
            // Reloads both snapshots and the panel, and redraws the map too when it is ready.
            TriggerMapRefreshFromCurrentProject();
        }

        private void Session_MapStyleChanged(object? sender, EventArgs e)
        {
            ApplyCurrentMapStyle();
        }
        private void RefreshAll()
        {
            var p = CurrentProject;
            // Refreshes the header and the panel controls from the current project; it never
            // writes to the map.
            _lblProject.Text = p == null ? "Projet courant : (aucun)" : $"Projet courant : {p.Name} ({p.ProjectId})";
            _lblStatus.Text = "Mode points audio activé. Clique sur la carte pour créer un point.";

            RefreshMp3Checklist();
            RefreshRulesList();

            bool enabled = p != null;
            _txtPointName.Enabled = enabled;
            _nudLat.Enabled = enabled;
            _nudLon.Enabled = enabled;
            _nudRadius.Enabled = enabled;
            _clbMp3.Enabled = enabled;
            _btnAddPoint.Enabled = enabled;
            _btnDeletePoint.Enabled = enabled && _lstRules.SelectedIndex >= 0;
            chkPlayAudioWarning.Enabled = enabled;

            // Setting Checked raises CheckedChanged, which writes the same value back to the
            // config. With no project, the handler returns early, so forcing true only changes the
            // UI.
            if (p != null)
                chkPlayAudioWarning.Checked = p.Config.PlayAudioWarning;
            else
                chkPlayAudioWarning.Checked = true;
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);

            if (!Visible)
                return;

            // Runs each time the screen becomes visible, so project data that changed while it was
            // hidden is reloaded and redrawn.
            TriggerMapRefreshFromCurrentProject();
        }

        private void TriggerMapRefreshFromCurrentProject()
        {
            // Fire-and-forget: the task is discarded, and RefreshMapFromCurrentProjectAsync
            // handles its own overlap through the two refresh flags.
            _ = RefreshMapFromCurrentProjectAsync();
        }
        private async Task RefreshMapFromCurrentProjectAsync()
        {
            // The await points below give the UI thread back, so an event can call this again
            // before the scripts finish. Example: three calls made during one redraw set the
            // pending flag three times and cause only one extra pass.
            if (_isRefreshingMapFromProject)
            {
                _pendingMapRefreshFromProject = true;
                return;
            }
            _isRefreshingMapFromProject = true;
            try
            {
                // The snapshots and the panel are refreshed even when the map is not ready; the
                // return below only skips the script calls. It leaves through the finally block,
                // so the busy flag is still cleared.
                LoadRouteFromCurrentProject();
                LoadAudioPointsFromCurrentProject();
                RefreshAll();

                if (!_mapReady || _webMap.CoreWebView2 == null)
                {
                    return;
                }

                var routePayload = _currentProjectRoutePoints
                    .Select(p => new
                    {
                        order = p.Order,
                        lat = p.Lat,
                        lon = p.Lon,
                        alt = p.Alt
                    })
                    .ToList();

                var audioPayload = _currentProjectRules
                    .Select(r => ToAudioPointMapDto(r))
                    .ToList();

                var routeJson = JsonSerializer.Serialize(routePayload, JsonOptions.Pretty);
                var audioJson = JsonSerializer.Serialize(audioPayload, JsonOptions.Pretty);

                // Order matters: the page is emptied first, then the route is drawn and
                // registered, then the audio points are drawn, and the view is fitted last so that
                // it covers everything just drawn. The ?. in each script call skips a function the
                // page does not define.
                await _webMap.CoreWebView2.ExecuteScriptAsync("window.clearAllPointLayers?.();");

                await _webMap.CoreWebView2.ExecuteScriptAsync($"window.drawReadonlyRoute?.({routeJson});");
                await _webMap.CoreWebView2.ExecuteScriptAsync($"window.setRoutePoints?.({routeJson});");
                await _webMap.CoreWebView2.ExecuteScriptAsync($"window.drawAudioPoints?.({audioJson});");
                await _webMap.CoreWebView2.ExecuteScriptAsync("window.fitToRouteAndAudioPoints?.();");
            }
            finally
            {
                _isRefreshingMapFromProject = false;
            }

            // This check is skipped when the map was not ready, because the early return leaves
            // the method directly; a pending flag can only be set while the awaits above are
            // running.
            if (_pendingMapRefreshFromProject)
            {
                _pendingMapRefreshFromProject = false;
                await RefreshMapFromCurrentProjectAsync();
            }
        }
        private void RefreshMp3Checklist()
        {
            _clbMp3.Items.Clear();
            var p = CurrentProject;
            if (p == null) return;

            // Each entry is labelled "file — title", sorted by file name. SelectRuleById and
            // GetSelectedMp3 recover the file name by splitting the label on the em dash, so the
            // label format and that parsing must stay in step.
            foreach (var f in p.Audios.OrderBy(x => x.File))
                _clbMp3.Items.Add($"{f.File} — {f.Title}", false);
        }

        private void RefreshRulesList()
        {
            _lstRules.Items.Clear();
            var p = CurrentProject;
            if (p == null)
                return;

            // Project audio file names, compared case-insensitively and ignoring blank names; a
            // rule's MP3 entry counts as missing only when it is not in this set.
            var known = new HashSet<string>(
                p.Audios.Select(a => a.File).Where(f => !string.IsNullOrWhiteSpace(f)),
                StringComparer.OrdinalIgnoreCase);

            foreach (var r in _currentProjectRules)
            {
                var mp3 = r.Mp3 ?? new List<string>();
                // Example: with project audios {intro.mp3} and a rule listing ["INTRO.mp3",
                // "outro.mp3", "outro.MP3"], missing is ["outro.mp3"], and the row is marked as
                // having missing files.
                var missing = mp3
                    .Where(f => !string.IsNullOrWhiteSpace(f))
                    .Where(f => !known.Contains(f))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                _lstRules.Items.Add(new RuleDisplayItem
                {
                    Rule = r,
                    HasMissingMp3 = missing.Count > 0,
                    MissingFiles = missing,
                    HasZeroMp3 = mp3.Count == 0
                });
            }
        }

        private void LstRules_DrawItem(object? sender, DrawItemEventArgs e)
        {
            // Index is -1 when an empty list is repainted; there is no item to draw then.
            if (e.Index < 0) return;
            e.DrawBackground();

            var item = _lstRules.Items[e.Index] as RuleDisplayItem;
            if (item == null)
                return;

            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;

            // The text colour follows the same priority as GetRuleStatus: red for missing files,
            // orange for no MP3 at all, green otherwise. The selection highlight overrides it so
            // the text stays readable.
            Color markerColor = selected
                ? SystemColors.HighlightText
                : item.HasMissingMp3
                    ? Color.Red
                    : item.HasZeroMp3
                        ? Color.DarkOrange
                        : Color.ForestGreen;

            // marqueur triangle à gauche
            int markerSize = 12;
            // With a row starting at x = 0, the 12-pixel marker spans x 6–18 and the text box runs
            // from x 24 to 6 pixels before the right edge.
            int markerPadding = 6;
            var markerRect = new Rectangle(
                e.Bounds.Left + markerPadding,
                e.Bounds.Top + (e.Bounds.Height - markerSize) / 2,
                markerSize,
                markerSize
            );

            var textRect = new Rectangle(
                markerRect.Right + markerPadding,
                e.Bounds.Top,
                e.Bounds.Width - (markerRect.Right + 2 * markerPadding),
                e.Bounds.Height
            );

            // petit triangle pour indiquer la couleur de statut
            if (!selected && (item.HasMissingMp3 || item.HasZeroMp3))
            {
                // The triangle's apex is at the top centre of the marker box and its base runs
                // along the bottom edge.
                var triColor = item.HasMissingMp3 ? Color.Red : Color.DarkOrange;
                var p1 = new Point(markerRect.Left + markerRect.Width / 2, markerRect.Top);
                var p2 = new Point(markerRect.Left, markerRect.Bottom);
                var p3 = new Point(markerRect.Right, markerRect.Bottom);

                using (var triBrush = new SolidBrush(triColor))
                {
                    e.Graphics.FillPolygon(triBrush, new[] { p1, p2, p3 });
                    using (var triPen = new Pen(Color.Black, 1))
                    {
                        e.Graphics.DrawPolygon(triPen, new[] { p1, p2, p3 });
                    }
                }
            }

            using (var textBrush = new SolidBrush(markerColor))
            {
                // The row text comes from the display item's ToString; the focus rectangle is
                // drawn last so that it appears on top of the text.
                e.Graphics.DrawString(item.ToString(), e.Font!, textBrush, textRect);
                e.DrawFocusRectangle();
            }
        }
        private void OnRuleSelectionChanged()
        {
            // Delete is enabled only when a project is open and a rule row is selected; in every
            // other case it is turned off.
            if (CurrentProject == null)
            {
                _btnDeletePoint.Enabled = false;
                return;
            }

            if (_lstRules.SelectedItem is not RuleDisplayItem item)
            {
                _btnDeletePoint.Enabled = false;
                return;
            }

            _btnDeletePoint.Enabled = true;
            // A selection made in the list also centres the map on the marker; a selection that
            // comes from the map passes focusMap false instead.
            SelectRuleById(item.Rule.Id, focusMap: true);
        }
        /// <summary>
        /// Example: ClampDecimal(5000, 1, 2000) returns 2000 and ClampDecimal(0, 1, 2000) returns
        /// 1. Values inside the range are returned unchanged.
        /// </summary>
        private static decimal ClampDecimal(decimal value, decimal min, decimal max)
            => Math.Min(max, Math.Max(min, value));

        /// <summary>
        /// Builds the next id from the highest numeric suffix of ids that start with "R" (any case)
        /// and are at least four characters long. Ids whose suffix is not an integer are ignored.
        /// </summary>
        private string NextRuleId()
        {
            var p = CurrentProject;
            if (p == null) return "R001";

            int max = 0;
            foreach (var r in p.Rules)
            {
                if (r.Id.StartsWith("R", StringComparison.OrdinalIgnoreCase) && r.Id.Length >= 4)
                {
                    if (int.TryParse(r.Id[1..], out var n))
                        max = Math.Max(max, n);
                }
            }
            // Example: rules R001, R007 and X12 give a max of 7, so the result is "R008". D3 pads
            // to three digits, and 999 becomes R1000. It scans the project's rules rather than the
            // snapshot.
            return $"R{(max + 1):D3}";
        }

        private void AddPoint()
        {
            var p = CurrentProject;
            if (p == null) return;

            var name = _txtPointName.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Nom du point obligatoire.", "Points", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Only checked entries whose file part ends in .mp3 count; a point must have at least
            // one before it can be created.
            var mp3 = GetSelectedMp3();
            if (mp3.Count == 0)
            {
                MessageBox.Show("Coche au moins 1 MP3.", "Points", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var r = new RuleModel
            {
                Id = NextRuleId(),
                Name = name,
                Type = "point",
                Lat = (double)_nudLat.Value,
                Lon = (double)_nudLon.Value,
                RadiusM = (double)_nudRadius.Value,
                Mp3 = mp3
            };

            // After the save, the snapshot is reloaded before the list is rebuilt, because
            // RefreshRulesList reads the snapshot and not the project.
            p.Rules.Add(r);
            ProjectStore.Save(p, true);
            LoadAudioPointsFromCurrentProject();
            RefreshRulesList();
            // Pushes only this rule's marker instead of redrawing the whole map, then loads the
            // new rule into the editor and centres the map on it.
            MapUpdateRule(r);
            SelectRuleById(r.Id, focusMap: true);

            MessageBox.Show("Point ajouté ✅", "Points", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void DeleteSelectedPoint()
        {
            if (_lstRules.SelectedItem is not RuleDisplayItem item)
                return;

            // Confirmation, the save and the map update are handled by DeleteRuleById, which the
            // map's delete message also uses.
            DeleteRuleById(item.Rule.Id);
        }

        private void SelectRuleById(string ruleId, bool focusMap)
        {
            var p = CurrentProject;
            if (p == null) return;

            // An id that no longer exists in the project, for example after a deletion or a
            // project switch, leaves the editor unchanged.
            var r = p.Rules.FirstOrDefault(x => x.Id == ruleId);
            if (r == null) return;

            // _selectedRuleId is set before the numeric fields change, because each change raises
            // PreviewRadiusOnMap, which looks up the rule through this id.
            _selectedRuleId = ruleId;
            _btnApplyEdit.Enabled = true;

            _txtPointName.Text = r.Name;

            // IMPORTANT : clamp sinon exception si le JSON contient lat/lon/rayon hors bornes
            _nudLat.Value = ClampDecimal((decimal)r.Lat, _nudLat.Minimum, _nudLat.Maximum);
            _nudLon.Value = ClampDecimal((decimal)r.Lon, _nudLon.Minimum, _nudLon.Maximum);
            _nudRadius.Value = ClampDecimal((decimal)r.RadiusM, _nudRadius.Minimum, _nudRadius.Maximum);

            // checklist mp3
            for (int i = 0; i < _clbMp3.Items.Count; i++)
            {
                // The file name is taken from the label's text before the em dash. The check uses
                // the rule's list Contains, so the file name must match exactly.
                var label = _clbMp3.Items[i]!.ToString()!;
                var file = label.Split('—')[0].Trim();

                _clbMp3.SetItemChecked(i, r.Mp3.Contains(file));
            }

            if (focusMap)
                MapFocusRule(ruleId);
        }

        private void ApplyEditSelectedRule()
        {
            var p = CurrentProject;
            if (p == null) return;

            if (string.IsNullOrWhiteSpace(_selectedRuleId))
            {
                MessageBox.Show("Aucun point sélectionné.", "Points", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The rule is looked up again by id, so Apply does nothing if the rule has been
            // removed since it was selected.
            var r = p.Rules.FirstOrDefault(x => x.Id == _selectedRuleId);
            if (r == null) return;

            var name = _txtPointName.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Nom obligatoire.", "Points", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var newMp3 = GetSelectedMp3();
            if (newMp3.Count == 0)
            {
                MessageBox.Show("Coche au moins 1 MP3.", "Points", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            r.Name = name;
            r.Lat = (double)_nudLat.Value;
            r.Lon = (double)_nudLon.Value;
            r.RadiusM = (double)_nudRadius.Value;
            // The MP3 list is replaced as a whole with the currently checked files, not merged
            // with the old one.
            r.Mp3 = newMp3;

            ProjectStore.Save(p, true);
            LoadAudioPointsFromCurrentProject();
            RefreshRulesList();
            MapUpdateRule(r);

            MessageBox.Show("Modifs appliquées ✅", "Points", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void DeleteRuleById(string ruleId)
        {
            var p = CurrentProject;
            if (p == null) return;

            var r = p.Rules.FirstOrDefault(x => x.Id == ruleId);
            if (r == null) return;

            // Both a button click and a map message need the user to confirm; any answer other
            // than Yes leaves the project unchanged.
            var res = MessageBox.Show($"Supprimer {r.Id} — {r.Name} ?", "Confirmation",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (res != DialogResult.Yes) return;

            p.Rules.Remove(r);
            ProjectStore.Save(p, true);

            // The marker is removed directly by id, because the deleted rule is no longer in the
            // snapshot that the full redraw uses.
            MapRemoveRule(ruleId);
            LoadAudioPointsFromCurrentProject();
            RefreshRulesList();

            // The editor fields keep their values; only the link to the deleted rule is cleared,
            // so Apply cannot reach it.
            if (_selectedRuleId == ruleId)
            {
                _selectedRuleId = null;
                _btnApplyEdit.Enabled = false;
            }
        }
        private List<string> GetSelectedMp3()
        {
            // Example: a checked "intro.MP3 — Bienvenue" gives "intro.MP3". The suffix test
            // ignores case, but Distinct compares file names case-sensitively.
            return _clbMp3.CheckedItems
                .Cast<string>()
                .Select(s => s.Split('—')[0].Trim())
                .Where(f => f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Draws the selected rule with the editor's unsaved position and radius; the stored rule
        /// is not changed. The status still comes from the rule's saved MP3 list, not from the
        /// checklist.
        /// </summary>
        private void PreviewRadiusOnMap()
        {
            var p = CurrentProject;
            if (p == null || !_mapReady) return;

            if (string.IsNullOrWhiteSpace(_selectedRuleId))
                return;

            var r = p.Rules.FirstOrDefault(x => x.Id == _selectedRuleId);
            if (r == null) return;

            var dto = new
            {
                id = r.Id,
                name = (_txtPointName.Text.Trim().Length > 0 ? _txtPointName.Text.Trim() : r.Name),
                lat = (double)_nudLat.Value,
                lon = (double)_nudLon.Value,
                radius = (double)_nudRadius.Value,
                status = GetRuleStatus(r)
            };

            var json = JsonSerializer.Serialize(dto, JsonOptions.Pretty);
            _ = _webMap.CoreWebView2.ExecuteScriptAsync("window.updateRule(" + json + ");");
        }

        /// <summary>
        /// Returns "warning" when the rule has no MP3, "error" when any non-blank entry is missing
        /// from the project audios (case-insensitive), and "ok" otherwise, including when no
        /// project is loaded. A list that holds only blank entries counts as "ok".
        /// </summary>
        private string GetRuleStatus(RuleModel r)
        {
            var p = CurrentProject;
            if (p == null)
                return "ok";

            var known = new HashSet<string>(
                p.Audios.Select(a => a.File).Where(f => !string.IsNullOrWhiteSpace(f)),
                StringComparer.OrdinalIgnoreCase);

            var mp3 = r.Mp3 ?? new List<string>();
            if (mp3.Count == 0)
                return "warning";

            bool hasMissing = mp3.Any(f => !string.IsNullOrWhiteSpace(f) && !known.Contains(f));
            return hasMissing ? "error" : "ok";
        }

        // ---------------- MAP (WebView2) ----------------
        private async void InitWebMap()
        {
            try
            {
                // If the WebView2 runtime cannot be used, the placeholder text is shown instead of
                // the map and no navigation happens, so _mapReady stays false.
                if (WebView2RuntimeService.ShowUnavailablePlaceholder(
                    _webMap,
                    "La carte des points audio ne peut pas etre affichee."))
                {
                    return;
                }

                await WebView2RuntimeService.EnsureCoreWebView2Async(_webMap);

                // The message handler is attached before the page is loaded, so the map_ready
                // message posted during loading is not missed.
                _webMap.CoreWebView2.WebMessageReceived += WebMap_WebMessageReceived;

                if (!WebView2MapAssetService.TryGetRequiredAssetPath(
                    "map.html",
                    this,
                    out var mapHtml,
                    "Carte des points audio"))
                {
                    return;
                }

                // Removing the handler before adding it keeps exactly one subscription if this
                // method runs more than once.
                _webMap.CoreWebView2.NavigationCompleted -= WebMap_NavigationCompleted;
                _webMap.CoreWebView2.NavigationCompleted += WebMap_NavigationCompleted;
                _webMap.Source = new Uri(mapHtml);
            }
            catch (Exception)
            {
                // Any failure during setup falls back to the same placeholder.
                WebView2RuntimeService.ShowUnavailablePlaceholder(
                    _webMap,
                    "La carte des points audio ne peut pas etre affichee.");
            }
        }

        /// <summary>
        /// Readiness is set only by the page's map_ready message; a failed navigation clears it, so
        /// writes to a broken page are skipped.
        /// </summary>
        private void WebMap_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                _mapReady = false;
                return;
            }
        }
        private void WebMap_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // WebMessageAsJson returns the posted message as JSON text. A message without a
                // string "type", or with an unknown type, is ignored.
                using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                var root = doc.RootElement;

                if (!root.TryGetProperty("type", out var typeProp) || typeProp.ValueKind != JsonValueKind.String)
                    return;

                var type = typeProp.GetString();

                switch (type)
                {
                    case "map_ready":
                        {
                            // The style is applied before the full refresh, and both need
                            // _mapReady to be true first.
                            _mapReady = true;
                            ApplyCurrentMapStyle();
                            TriggerMapRefreshFromCurrentProject();
                            break;
                        }

                    case "map_click":
                        {
                            // GetProperty throws when a field is missing; the exception is caught
                            // below and shown in a message box.
                            var lat = root.GetProperty("lat").GetDouble();
                            var lon = root.GetProperty("lon").GetDouble();
                            // The click is handled as point creation: it uses the editor's name,
                            // checked files and radius, with the position snapped to the route.
                            HandleMapClickCreatePoint(lat, lon);
                            break;
                        }

                    case "marker_selected":
                        {
                            var ruleId = root.GetProperty("ruleId").GetString();
                            if (string.IsNullOrWhiteSpace(ruleId))
                                break;

                            // focusMap is false because the selection already comes from the map.
                            SelectRuleById(ruleId, focusMap: false);
                            break;
                        }

                    case "marker_delete":
                        {
                            var ruleId = root.GetProperty("ruleId").GetString();
                            if (string.IsNullOrWhiteSpace(ruleId))
                                break;

                            DeleteRuleById(ruleId);
                            break;
                        }

                    case "marker_moved":
                        {
                            var ruleId = root.GetProperty("ruleId").GetString();
                            // The coordinates are read before the id check, so a message without
                            // lat or lon fails even when its id is blank.
                            var lat = root.GetProperty("lat").GetDouble();
                            var lon = root.GetProperty("lon").GetDouble();

                            if (string.IsNullOrWhiteSpace(ruleId))
                                break;

                            MoveRuleById(ruleId, lat, lon);
                            break;
                        }
                    
                    case "map_style_changed":
                        {
                            var style = root.GetProperty("style").GetString();
                            // The new style is only passed to the session here; the map is
                            // restyled through the session's MapStyleChanged event.
                            _session.SetCurrentMapStyle(style);
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erreur message carte", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ApplyCurrentMapStyle()
        {
            if (!_mapReady)
                return;

            // Serialising the value gives a valid JavaScript literal, so quotes in a style name
            // cannot break the script string.
            var json = JsonSerializer.Serialize(_session.CurrentMapStyle);
            _ = _webMap.CoreWebView2.ExecuteScriptAsync("window.setMapStyle(" + json + ");");
        }
        private async Task RenderAudioPointsOnMapAsync()
        {
            if (!_mapReady)
                return;

            var payload = _currentProjectRules.Select(r => new
            {
                id = r.Id,
                name = r.Name,
                lat = r.Lat,
                lon = r.Lon,
                radius = r.RadiusM,
                status = GetRuleStatus(r)
            }).ToList();

            var json = JsonSerializer.Serialize(payload, JsonOptions.Pretty);
            await _webMap.CoreWebView2.ExecuteScriptAsync("window.drawAudioPoints?.(" + json + ");");
        }
        private async Task RenderRouteOnMapAsync()
        {
            if (!_mapReady)
                return;

            var payload = _currentProjectRoutePoints.Select(p => new
            {
                order = p.Order,
                lat = p.Lat,
                lon = p.Lon,
                alt = p.Alt
            }).ToList();

            var json = JsonSerializer.Serialize(payload, JsonOptions.Pretty);
            await _webMap.CoreWebView2.ExecuteScriptAsync("window.drawReadonlyRoute?.(" + json + ");");
        }

        private async Task FitMapToRouteAndAudioPointsAsync()
        {
            if (!_mapReady)
                return;

            var routePayload = _currentProjectRoutePoints.Select(p => new
            {
                order = p.Order,
                lat = p.Lat,
                lon = p.Lon,
                alt = p.Alt
            }).ToList();

            var audioPayload = _currentProjectRules.Select(r => new
            {
                id = r.Id,
                lat = r.Lat,
                lon = r.Lon,
                radius = r.RadiusM
            }).ToList();

            var routeJson = JsonSerializer.Serialize(routePayload, JsonOptions.Pretty);
            var audioJson = JsonSerializer.Serialize(audioPayload, JsonOptions.Pretty);

            if (routePayload.Count > 0)
            {
                await _webMap.CoreWebView2.ExecuteScriptAsync(
                    $"(function(){{ if (window.fitToReadonlyRoute) {{ window.fitToReadonlyRoute({routeJson}); return; }} if (window.fitToRouteAndAudioPoints) {{ window.fitToRouteAndAudioPoints({routeJson}, {audioJson}); }} }})();");
                return;
            }

            await _webMap.CoreWebView2.ExecuteScriptAsync(
                $"window.fitToRouteAndAudioPoints?.({routeJson}, {audioJson});");
        }

        private async Task ClearMapStateAsync()
        {
            if (!_mapReady)
                return;

            await _webMap.CoreWebView2.ExecuteScriptAsync("window.clearAllPointLayers?.();");
            await _webMap.CoreWebView2.ExecuteScriptAsync("window.clearReadonlyRoute?.();");
            await _webMap.CoreWebView2.ExecuteScriptAsync("window.clearRoute?.();");
        }
        private void ClearCurrentPointState(bool clearMap = true)
        {
            _currentProjectRules.Clear();
            _currentProjectRoutePoints.Clear();

            _lstRules.Items.Clear();
            ResetPointEditorState();

            if (clearMap)
            {
                _ = ClearMapStateAsync();
            }
        }
        /// <summary>
        /// Mp3Count is 0 when the rule's MP3 list is null; Status uses the same rule as the list
        /// colours.
        /// </summary>
        private AudioPointMapDto ToAudioPointMapDto(RuleModel r)
        {
            return new AudioPointMapDto
            {
                Id = r.Id,
                Name = r.Name,
                Lat = r.Lat,
                Lon = r.Lon,
                Radius = r.RadiusM,
                Mp3Count = r.Mp3?.Count ?? 0,
                Status = GetRuleStatus(r)
            };
        }
        private void LoadAudioPointsFromCurrentProject()
        {
            var p = CurrentProject;

            // ToList makes a new list, so rules added to or removed from the project later are not
            // seen here until the next reload.
            _currentProjectRules = p?.Rules.ToList() ?? new List<RuleModel>();
        }
        private void LoadRouteFromCurrentProject()
        {
            var project = CurrentProject;
            // A missing project gives an empty route; points are sorted by Order because
            // SnapToRoute and the route drawing both assume that order.
            _currentProjectRoutePoints = (project?.RoutePoints ?? Enumerable.Empty<RoutePointModel>())
                .OrderBy(p => p.Order)
                .ToList();
        }

        private void ResetPointEditorState()
        {
            // Clears the link to the selected rule and blanks the name and checklist; the latitude
            // and longitude fields keep their last values. ClearSelected also raises the list's
            // selection handler.
            _selectedRuleId = null;
            _btnApplyEdit.Enabled = false;
            _btnDeletePoint.Enabled = false;

            _lstRules.ClearSelected();
            _txtPointName.Text = string.Empty;
            _nudRadius.Value = ClampDecimal(_nudRadius.Value, _nudRadius.Minimum, _nudRadius.Maximum);

            for (int i = 0; i < _clbMp3.Items.Count; i++)
                _clbMp3.SetItemChecked(i, false);
        }
        /// <summary>
        /// Fire-and-forget call that draws one marker with the rule's saved values; AddPoint,
        /// Apply, move and map click all use it after saving.
        /// </summary>
        private void MapUpdateRule(RuleModel r)
        {
            if (!_mapReady) return;

            var dto = new
            {
                id = r.Id,
                name = r.Name,
                lat = r.Lat,
                lon = r.Lon,
                radius = r.RadiusM,
                status = GetRuleStatus(r)
            };

            var json = JsonSerializer.Serialize(dto, JsonOptions.Pretty);
            _ = _webMap.CoreWebView2.ExecuteScriptAsync("window.updateRule(" + json + ");");
        }

        private void MapRemoveRule(string ruleId)
        {
            if (!_mapReady) return;

            // The id is serialised as a JSON string so it reaches the page as a quoted JavaScript
            // literal.
            var json = JsonSerializer.Serialize(ruleId);
            _ = _webMap.CoreWebView2.ExecuteScriptAsync("window.removeRule(" + json + ");");
        }

        private void MapFocusRule(string ruleId)
        {
            if (!_mapReady) return;

            var json = JsonSerializer.Serialize(ruleId);
            _ = _webMap.CoreWebView2.ExecuteScriptAsync("window.focusRule(" + json + ");");
        }

        // Quand on clique sur la map => créer un point auto-nommé
        private void HandleMapClickCreatePoint(double lat, double lon)
        {
            // The name box wins; when it is blank the point is named after the id it is about to
            // get. Both NextRuleId calls give the same value, for example "Point R004" with id
            // R004, because no rule is added between them.
            var p = CurrentProject;
            if (p == null) return;

            var name = _txtPointName.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
                name = "Point " + NextRuleId();

            var mp3 = GetSelectedMp3();
            if (mp3.Count == 0)
            {
                MessageBox.Show("Coche au moins 1 MP3 avant de cliquer sur la carte.", "Points", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A click within 50 m of the route moves to the nearest point on it; farther clicks
            // keep their exact position.
            var snapped = SnapToRoute(lat, lon);
            if (snapped != null && snapped.DistanceMeters <= 50)
            {
                lat = snapped.Lat;
                lon = snapped.Lon;
            }

            var r = new RuleModel
            {
                Id = NextRuleId(),
                Name = name,
                Type = "point",
                Lat = lat,
                Lon = lon,
                RadiusM = (double)_nudRadius.Value,
                Mp3 = mp3
            };

            // Follows the same save-and-refresh sequence as AddPoint, but shows no confirmation
            // box after creating the point.
            p.Rules.Add(r);
            ProjectStore.Save(p, true);
            LoadAudioPointsFromCurrentProject();
            RefreshRulesList();
            MapUpdateRule(r);
            SelectRuleById(r.Id, focusMap: true);
        }

        // Callback : marqueur déplacé => update lat/lon dans projet (et refléter l'UI si sélectionné)
        private void MoveRuleById(string ruleId, double lat, double lon)
        {
            var p = CurrentProject;
            if (p == null) return;

            var r = p.Rules.FirstOrDefault(x => x.Id == ruleId);
            if (r == null) return;

            // A drag uses a wider snap distance (80 m) than a click (50 m).
            var snapped = SnapToRoute(lat, lon);
            if (snapped != null && snapped.DistanceMeters <= 80)
            {
                lat = snapped.Lat;
                lon = snapped.Lon;
            }

            r.Lat = lat;
            r.Lon = lon;

            // The editor fields follow the marker only when this rule is the one being edited.
            // Setting them raises PreviewRadiusOnMap, which sends an update before the one below.
            if (_selectedRuleId == ruleId)
            {
                _nudLat.Value = ClampDecimal((decimal)lat, _nudLat.Minimum, _nudLat.Maximum);
                _nudLon.Value = ClampDecimal((decimal)lon, _nudLon.Minimum, _nudLon.Maximum);
            }

            ProjectStore.Save(p, true);
            LoadAudioPointsFromCurrentProject();
            RefreshRulesList();
            MapUpdateRule(r);
        }
        /// <summary>
        /// Returns null without a project or with fewer than two route points. Otherwise each
        /// consecutive pair in Order is treated as a segment and the closest projection is kept; on
        /// a tie the earlier segment wins because the test is strict.
        /// </summary>
        private ProjectedPointResult? SnapToRoute(double lat, double lon)
        {
            var p = CurrentProject;
            if (p == null) return null;

            var pts = p.RoutePoints.OrderBy(x => x.Order).ToList();
            if (pts.Count < 2) return null;

            ProjectedPointResult? best = null;

            for (int i = 0; i < pts.Count - 1; i++)
            {
                var a = pts[i];
                var b = pts[i + 1];

                var proj = ProjectPointOnSegment(
                    lat, lon,
                    a.Lat, a.Lon,
                    b.Lat, b.Lon);

                if (best == null || proj.DistanceMeters < best.DistanceMeters)
                    best = proj;
            }

            return best;
        }
        /// <summary>
        /// Closest point on a route segment, with its distance from the input point in metres under
        /// the flat approximation.
        /// </summary>
        private sealed class ProjectedPointResult
        {
            public double Lat { get; set; }
            public double Lon { get; set; }
            public double DistanceMeters { get; set; }
        }
        private static ProjectedPointResult ProjectPointOnSegment(
    double pLat, double pLon,
    double aLat, double aLon,
    double bLat, double bLon)
        {
            // approximation locale vers mètres
            var meanLat = (aLat + bLat + pLat) / 3.0 * Math.PI / 180.0;
            // Equirectangular scaling: metres per degree of longitude shrink with the cosine of
            // the mean latitude of the three points, while a degree of latitude is treated as a
            // constant 110540 m.
            var mx = 111320.0 * Math.Cos(meanLat);
            var my = 110540.0;

            double ax = aLon * mx, ay = aLat * my;
            double bx = bLon * mx, by = bLat * my;
            double px = pLon * mx, py = pLat * my;

            var dx = bx - ax;
            var dy = by - ay;
            var wx = px - ax;
            var wy = py - ay;

            double segLenSq = dx * dx + dy * dy;
            double t = 0;

            // A segment shorter than 0.01 m (squared length of 0.0001 or less) keeps t at 0, so
            // the nearest point is its start and no division by almost zero happens.
            if (segLenSq > 0.0001)
            {
                t = (wx * dx + wy * dy) / segLenSq;
                // Clamping t to [0, 1] keeps the projection on the segment instead of on its
                // extension. Example near the equator: with a=(0, 0), b=(0, 0.001) and p=(0.0001,
                // 0.0005) as (lat, lon), t is 0.5, the result is (0, 0.0005) and the distance is
                // about 11.05 m.
                t = Math.Max(0, Math.Min(1, t));
            }

            var qx = ax + t * dx;
            var qy = ay + t * dy;

            var distX = px - qx;
            var distY = py - qy;

            var distanceMeters = Math.Sqrt(distX * distX + distY * distY);

            return new ProjectedPointResult
            {
                Lat = qy / my,
                Lon = qx / mx,
                DistanceMeters = distanceMeters
            };
        }
        private void Cleanup()
        {
            _session.CurrentProjectChanged -= Session_CurrentProjectChanged;
            _session.MapStyleChanged -= Session_MapStyleChanged;

            // CoreWebView2 is null when the runtime was never initialised, so there is nothing to
            // unsubscribe from then.
            if (_webMap.CoreWebView2 != null)
            {
                _webMap.CoreWebView2.WebMessageReceived -= WebMap_WebMessageReceived;
                _webMap.CoreWebView2.NavigationCompleted -= WebMap_NavigationCompleted;
            }

            _webMap.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposes the designer container; the WebView2 itself is disposed in Cleanup when
                // Disposed is raised.
                components?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: a fixed 450-pixel left column (list, editor, buttons) and a map that
        /// fills the rest. The list is OwnerDrawFixed so that LstRules_DrawItem paints it, the
        /// radius ranges from 1 to 2000 with a default of 50, and Apply starts disabled until a
        /// rule is selected.
        /// </summary>
        private void InitializeComponent()
        {
            rootLayout = new TableLayoutPanel();
            lblTitle = new Label();
            infoPanel = new FlowLayoutPanel();
            _lblProject = new Label();
            _lblStatus = new Label();
            leftLayout = new TableLayoutPanel();
            chkPlayAudioWarning = new CheckBox();
            grpRules = new GroupBox();
            _lstRules = new ListBox();
            grpEdit = new GroupBox();
            editLayout = new TableLayoutPanel();
            lblName = new Label();
            _txtPointName = new TextBox();
            lblLat = new Label();
            _nudLat = new NumericUpDown();
            lblLon = new Label();
            _nudLon = new NumericUpDown();
            lblRadius = new Label();
            _nudRadius = new NumericUpDown();
            lblMp3 = new Label();
            _clbMp3 = new CheckedListBox();
            buttonsPanel = new FlowLayoutPanel();
            _btnAddPoint = new Button();
            _btnApplyEdit = new Button();
            _btnDeletePoint = new Button();
            _webMap = new WebView2();
            rootLayout.SuspendLayout();
            infoPanel.SuspendLayout();
            leftLayout.SuspendLayout();
            grpRules.SuspendLayout();
            grpEdit.SuspendLayout();
            editLayout.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_nudLat).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_nudLon).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_nudRadius).BeginInit();
            buttonsPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_webMap).BeginInit();
            SuspendLayout();
            // 
            // rootLayout
            // 
            rootLayout.ColumnCount = 2;
            rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 450F));
            rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            rootLayout.Controls.Add(lblTitle, 0, 0);
            rootLayout.Controls.Add(infoPanel, 0, 1);
            rootLayout.Controls.Add(leftLayout, 0, 2);
            rootLayout.Controls.Add(_webMap, 1, 2);
            rootLayout.Dock = DockStyle.Fill;
            rootLayout.Location = new Point(0, 0);
            rootLayout.Name = "rootLayout";
            rootLayout.Padding = new Padding(12);
            rootLayout.RowCount = 3;
            rootLayout.RowStyles.Add(new RowStyle());
            rootLayout.RowStyles.Add(new RowStyle());
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            rootLayout.Size = new Size(1527, 661);
            rootLayout.TabIndex = 0;
            // 
            // lblTitle
            // 
            lblTitle.AutoSize = true;
            rootLayout.SetColumnSpan(lblTitle, 2);
            lblTitle.Font = new Font("Segoe UI", 18F, FontStyle.Bold);
            lblTitle.Location = new Point(15, 12);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new Size(253, 32);
            lblTitle.TabIndex = 0;
            lblTitle.Text = "4. Carte mode Points";
            // 
            // infoPanel
            // 
            infoPanel.AutoSize = true;
            rootLayout.SetColumnSpan(infoPanel, 2);
            infoPanel.Controls.Add(_lblProject);
            infoPanel.Controls.Add(_lblStatus);
            infoPanel.Dock = DockStyle.Fill;
            infoPanel.FlowDirection = FlowDirection.TopDown;
            infoPanel.Location = new Point(15, 47);
            infoPanel.Name = "infoPanel";
            infoPanel.Size = new Size(1497, 30);
            infoPanel.TabIndex = 1;
            // 
            // _lblProject
            // 
            _lblProject.AutoSize = true;
            _lblProject.Location = new Point(3, 0);
            _lblProject.Name = "_lblProject";
            _lblProject.Size = new Size(0, 15);
            _lblProject.TabIndex = 0;
            // 
            // _lblStatus
            // 
            _lblStatus.AutoSize = true;
            _lblStatus.ForeColor = Color.DimGray;
            _lblStatus.Location = new Point(3, 15);
            _lblStatus.Name = "_lblStatus";
            _lblStatus.Size = new Size(0, 15);
            _lblStatus.TabIndex = 1;
            // 
            // leftLayout
            // 
            leftLayout.ColumnCount = 1;
            leftLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            leftLayout.Controls.Add(chkPlayAudioWarning, 0, 0);
            leftLayout.Controls.Add(grpRules, 0, 1);
            leftLayout.Controls.Add(grpEdit, 0, 2);
            leftLayout.Controls.Add(buttonsPanel, 0, 3);
            leftLayout.Dock = DockStyle.Fill;
            leftLayout.Location = new Point(15, 83);
            leftLayout.Name = "leftLayout";
            leftLayout.RowCount = 4;
            leftLayout.RowStyles.Add(new RowStyle());
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 10F));
            leftLayout.Size = new Size(444, 563);
            leftLayout.TabIndex = 2;
            // 
            // chkPlayAudioWarning
            // 
            chkPlayAudioWarning.AutoSize = true;
            chkPlayAudioWarning.Checked = true;
            chkPlayAudioWarning.CheckState = CheckState.Checked;
            chkPlayAudioWarning.Dock = DockStyle.Fill;
            chkPlayAudioWarning.Location = new Point(3, 3);
            chkPlayAudioWarning.Name = "chkPlayAudioWarning";
            chkPlayAudioWarning.Size = new Size(438, 19);
            chkPlayAudioWarning.TabIndex = 0;
            chkPlayAudioWarning.Text = "Jouer un avertissement avant chaque diffusion audio";
            chkPlayAudioWarning.UseVisualStyleBackColor = true;
            // 
            // grpRules
            // 
            grpRules.Controls.Add(_lstRules);
            grpRules.Dock = DockStyle.Fill;
            grpRules.Location = new Point(3, 28);
            grpRules.Name = "grpRules";
            grpRules.Size = new Size(438, 236);
            grpRules.TabIndex = 1;
            grpRules.TabStop = false;
            grpRules.Text = "Points GPS / Rules";
            // 
            // _lstRules
            // 
            _lstRules.Dock = DockStyle.Fill;
            _lstRules.DrawMode = DrawMode.OwnerDrawFixed;
            _lstRules.Location = new Point(3, 19);
            _lstRules.Name = "_lstRules";
            _lstRules.Size = new Size(432, 214);
            _lstRules.TabIndex = 0;
            // 
            // grpEdit
            // 
            grpEdit.Controls.Add(editLayout);
            grpEdit.Dock = DockStyle.Fill;
            grpEdit.Location = new Point(3, 270);
            grpEdit.Name = "grpEdit";
            grpEdit.Size = new Size(438, 236);
            grpEdit.TabIndex = 2;
            grpEdit.TabStop = false;
            grpEdit.Text = "Edition du point";
            // 
            // editLayout
            // 
            editLayout.ColumnCount = 2;
            editLayout.ColumnStyles.Add(new ColumnStyle());
            editLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            editLayout.Controls.Add(lblName, 0, 0);
            editLayout.Controls.Add(_txtPointName, 1, 0);
            editLayout.Controls.Add(lblLat, 0, 1);
            editLayout.Controls.Add(_nudLat, 1, 1);
            editLayout.Controls.Add(lblLon, 0, 2);
            editLayout.Controls.Add(_nudLon, 1, 2);
            editLayout.Controls.Add(lblRadius, 0, 3);
            editLayout.Controls.Add(_nudRadius, 1, 3);
            editLayout.Controls.Add(lblMp3, 0, 4);
            editLayout.Controls.Add(_clbMp3, 1, 4);
            editLayout.Dock = DockStyle.Fill;
            editLayout.Location = new Point(3, 19);
            editLayout.Name = "editLayout";
            editLayout.RowCount = 6;
            editLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            editLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            editLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            editLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            editLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            editLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            editLayout.Size = new Size(432, 214);
            editLayout.TabIndex = 0;
            // 
            // lblName
            // 
            lblName.AutoSize = true;
            lblName.Location = new Point(3, 0);
            lblName.Name = "lblName";
            lblName.Size = new Size(34, 15);
            lblName.TabIndex = 0;
            lblName.Text = "Nom";
            // 
            // _txtPointName
            // 
            _txtPointName.Dock = DockStyle.Top;
            _txtPointName.Location = new Point(86, 3);
            _txtPointName.Name = "_txtPointName";
            _txtPointName.Size = new Size(343, 23);
            _txtPointName.TabIndex = 1;
            // 
            // lblLat
            // 
            lblLat.AutoSize = true;
            lblLat.Location = new Point(3, 20);
            lblLat.Name = "lblLat";
            lblLat.Size = new Size(50, 15);
            lblLat.TabIndex = 2;
            lblLat.Text = "Latitude";
            // 
            // _nudLat
            // 
            _nudLat.DecimalPlaces = 6;
            _nudLat.Dock = DockStyle.Top;
            _nudLat.Increment = new decimal(new int[] { 1, 0, 0, 262144 });
            _nudLat.Location = new Point(86, 23);
            _nudLat.Maximum = new decimal(new int[] { 90, 0, 0, 0 });
            _nudLat.Minimum = new decimal(new int[] { 90, 0, 0, int.MinValue });
            _nudLat.Name = "_nudLat";
            _nudLat.Size = new Size(343, 23);
            _nudLat.TabIndex = 3;
            // 
            // lblLon
            // 
            lblLon.AutoSize = true;
            lblLon.Location = new Point(3, 40);
            lblLon.Name = "lblLon";
            lblLon.Size = new Size(61, 15);
            lblLon.TabIndex = 4;
            lblLon.Text = "Longitude";
            // 
            // _nudLon
            // 
            _nudLon.DecimalPlaces = 6;
            _nudLon.Dock = DockStyle.Top;
            _nudLon.Increment = new decimal(new int[] { 1, 0, 0, 262144 });
            _nudLon.Location = new Point(86, 43);
            _nudLon.Maximum = new decimal(new int[] { 180, 0, 0, 0 });
            _nudLon.Minimum = new decimal(new int[] { 180, 0, 0, int.MinValue });
            _nudLon.Name = "_nudLon";
            _nudLon.Size = new Size(343, 23);
            _nudLon.TabIndex = 5;
            // 
            // lblRadius
            // 
            lblRadius.AutoSize = true;
            lblRadius.Location = new Point(3, 60);
            lblRadius.Name = "lblRadius";
            lblRadius.Size = new Size(62, 15);
            lblRadius.TabIndex = 6;
            lblRadius.Text = "Rayon (m)";
            // 
            // _nudRadius
            // 
            _nudRadius.Dock = DockStyle.Top;
            _nudRadius.Location = new Point(86, 63);
            _nudRadius.Maximum = new decimal(new int[] { 2000, 0, 0, 0 });
            _nudRadius.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            _nudRadius.Name = "_nudRadius";
            _nudRadius.Size = new Size(343, 23);
            _nudRadius.TabIndex = 7;
            _nudRadius.Value = new decimal(new int[] { 50, 0, 0, 0 });
            // 
            // lblMp3
            // 
            lblMp3.AutoSize = true;
            lblMp3.Location = new Point(3, 80);
            lblMp3.Name = "lblMp3";
            lblMp3.Size = new Size(77, 15);
            lblMp3.TabIndex = 8;
            lblMp3.Text = "MP3 associés";
            // 
            // _clbMp3
            // 
            _clbMp3.CheckOnClick = true;
            _clbMp3.Dock = DockStyle.Fill;
            _clbMp3.Location = new Point(86, 83);
            _clbMp3.Name = "_clbMp3";
            editLayout.SetRowSpan(_clbMp3, 2);
            _clbMp3.Size = new Size(343, 128);
            _clbMp3.TabIndex = 9;
            // 
            // buttonsPanel
            // 
            buttonsPanel.AutoSize = true;
            buttonsPanel.Controls.Add(_btnAddPoint);
            buttonsPanel.Controls.Add(_btnApplyEdit);
            buttonsPanel.Controls.Add(_btnDeletePoint);
            buttonsPanel.Dock = DockStyle.Fill;
            buttonsPanel.Location = new Point(3, 512);
            buttonsPanel.Name = "buttonsPanel";
            buttonsPanel.Size = new Size(438, 48);
            buttonsPanel.TabIndex = 3;
            // 
            // _btnAddPoint
            // 
            _btnAddPoint.AutoSize = true;
            _btnAddPoint.Location = new Point(3, 3);
            _btnAddPoint.Name = "_btnAddPoint";
            _btnAddPoint.Size = new Size(75, 25);
            _btnAddPoint.TabIndex = 0;
            _btnAddPoint.Text = "Ajouter";
            // 
            // _btnApplyEdit
            // 
            _btnApplyEdit.AutoSize = true;
            _btnApplyEdit.Enabled = false;
            _btnApplyEdit.Location = new Point(84, 3);
            _btnApplyEdit.Name = "_btnApplyEdit";
            _btnApplyEdit.Size = new Size(75, 25);
            _btnApplyEdit.TabIndex = 1;
            _btnApplyEdit.Text = "Appliquer";
            // 
            // _btnDeletePoint
            // 
            _btnDeletePoint.AutoSize = true;
            _btnDeletePoint.Location = new Point(165, 3);
            _btnDeletePoint.Name = "_btnDeletePoint";
            _btnDeletePoint.Size = new Size(75, 25);
            _btnDeletePoint.TabIndex = 2;
            _btnDeletePoint.Text = "Supprimer";
            // 
            // _webMap
            // 
            _webMap.AllowExternalDrop = true;
            _webMap.CreationProperties = null;
            _webMap.DefaultBackgroundColor = Color.White;
            _webMap.Dock = DockStyle.Fill;
            _webMap.Location = new Point(465, 83);
            _webMap.Name = "_webMap";
            _webMap.Size = new Size(1047, 563);
            _webMap.TabIndex = 3;
            _webMap.ZoomFactor = 1D;
            // 
            // CartePointsScreen
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(rootLayout);
            Name = "CartePointsScreen";
            Size = new Size(1527, 661);
            rootLayout.ResumeLayout(false);
            rootLayout.PerformLayout();
            infoPanel.ResumeLayout(false);
            infoPanel.PerformLayout();
            leftLayout.ResumeLayout(false);
            leftLayout.PerformLayout();
            grpRules.ResumeLayout(false);
            grpEdit.ResumeLayout(false);
            editLayout.ResumeLayout(false);
            editLayout.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_nudLat).EndInit();
            ((System.ComponentModel.ISupportInitialize)_nudLon).EndInit();
            ((System.ComponentModel.ISupportInitialize)_nudRadius).EndInit();
            buttonsPanel.ResumeLayout(false);
            buttonsPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_webMap).EndInit();
            ResumeLayout(false);
        }

        /// <summary>
        /// Shape of one audio point as it is sent to the page in a full refresh; unlike the
        /// anonymous objects used elsewhere, it also carries the MP3 count.
        /// </summary>
        private sealed class AudioPointMapDto
        {
            public double Lat { get; set; }
            public double Lon { get; set; }
            public double Radius { get; set; }
            public int Mp3Count { get; set; }
            public string Id { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            /// <summary>
            /// Defaults to "ok"; ToAudioPointMapDto always overwrites it with GetRuleStatus.
            /// </summary>
            public string Status { get; set; } = "ok";
        }
    }
}
