/*
 * Shows live module status for one project, or for every project when the caller allows it, and
 * keeps it current. Refreshes come from a 15-second timer, from the button, from a scope change or
 * after an SOS acknowledgement. RefreshAsync reloads the modules and recent events, then rebuilds
 * the grids and sends the markers to the WebView2 map page. Selecting a module, in the grid or by
 * clicking its map marker, loads its 24-hour track and events. A scope version counter and the
 * refresh flags discard answers that arrive after the scope or the selection has changed. The map
 * only receives scripts after the page reports map_ready.
 */
using KayakAudioguide.Core;
using KayakAudioguide.Helpers;
using KayakAudioguide.Models;
using KayakAudioguide.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Text.Json;
using static System.FormattableString;

namespace KayakAudioguide.Controls
{
    /// <summary>
    /// Live tracking of the modules in a project scope: a grid refreshed by a timer, the selected
    /// module's track and events, the scope's recent events, SOS acknowledgement and a map page.
    /// </summary>
    public sealed class SuiviTempsReelControl : UserControl
    {
        /// <summary>
        /// A module counts as online when its last contact is less than this long ago; a contact 9
        /// minutes old is online, one 11 minutes old is offline.
        /// </summary>
        private static readonly TimeSpan OnlineDelay = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Measured from the SOS time, not from the acknowledgement: an SOS at 10:00 acknowledged
        /// at 10:30 stays "ack" until 10:00 the next day.
        /// </summary>
        private static readonly TimeSpan AckShownFor = TimeSpan.FromHours(24);
        private static readonly TimeSpan TrackWindow = TimeSpan.FromHours(24);

        private readonly ProjectSession _session;
        private readonly DeviceTrackingRepository _repository;
        private readonly bool _allowAllProjects;
        /// <summary>
        /// 15 s between automatic refreshes; the Tick handler skips the refresh while the control
        /// is hidden.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 15000 };
        /// <summary>
        /// Column order must match the values passed to Rows.Add in FillModulesGrid.
        /// </summary>
        private readonly DataGridView _modulesGrid = NewGrid("Module", "IMEI", "Etat", "Position", "Batterie", "Signal", "Dernier contact", "Dernier SOS", "Acquitté le");
        /// <summary>
        /// Both event grids share this layout because FillEvents fills either of them.
        /// </summary>
        private readonly DataGridView _moduleEventsGrid = NewGrid("Date", "Module", "Code", "Libellé", "Gravité", "Batterie", "Signal");
        private readonly DataGridView _recentEventsGrid = NewGrid("Date", "Module", "Code", "Libellé", "Gravité", "Batterie", "Signal");
        private readonly WebView2 _webMap = new() { Name = "webMapSuiviTempsReel", Dock = DockStyle.Fill };
        private readonly Button _btnRefresh = new() { Text = "Rafraîchir", AutoSize = true };
        private readonly Button _btnAckSos = new() { Text = "Acquitter le SOS", AutoSize = true, Enabled = false };
        private readonly Label _lblTrack = new() { AutoSize = true, Margin = new Padding(12, 9, 0, 0), ForeColor = Color.DimGray };
        private readonly Label _lblStatus = new() { Dock = DockStyle.Fill, ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleLeft };
        /// <summary>
        /// The last modules list received; FillEvents takes display names from it and
        /// PushModulesAsync builds the markers from it.
        /// </summary>
        private IReadOnlyList<ModuleLiveStatusModel> _modules = Array.Empty<ModuleLiveStatusModel>();
        private string? _projectId;
        private string? _selectedDeviceId;
        /// <summary>
        /// Incremented on each scope change; RefreshAsync compares its captured copy to drop
        /// results from a replaced scope.
        /// </summary>
        private int _scopeVersion;
        /// <summary>
        /// _filling makes the selection handler ignore events raised while a grid is rebuilt;
        /// _fitModules asks the next marker push to zoom to all modules.
        /// </summary>
        private bool _loaded, _mapReady, _fitModules = true, _refreshing, _refreshPending, _filling;

        /// <param name="allowAllProjects">
        /// True lets a null or blank scope show every project's modules and events (the
        /// repository's reading of a null project). False, as LiveProjetScreen passes, keeps the
        /// live view to the open project: without one the control is disabled and queries nothing.
        /// </param>
        public SuiviTempsReelControl(ProjectSession session, string connectionString, string? projectId, bool allowAllProjects)
        {
            _session = session;
            _repository = new DeviceTrackingRepository(connectionString);
            _allowAllProjects = allowAllProjects;
            BuildUi();

            // Only visible controls refresh on a tick; a hidden control catches up on the next
            // tick after it shows again.
            _timer.Tick += async (_, _) => { if (Visible) await RefreshAsync(); };
            _btnRefresh.Click += async (_, _) => await RefreshAsync();
            _btnAckSos.Click += async (_, _) => await AcknowledgeSosAsync();
            _modulesGrid.SelectionChanged += async (_, _) => await OnModuleSelectionChangedAsync();
            // Runs its body only once, even if Load is raised again: the map starts loading first,
            // then the first refresh, then the timer. The markers reach the map later, from the
            // map_ready handler.
            Load += async (_, _) =>
            {
                if (_loaded)
                    return;
                _loaded = true;
                await InitMapAsync();
                await RefreshAsync();
                _timer.Start();
            };
            Disposed += (_, _) => _timer.Dispose();
            // _projectId starts null, so a null scope here skips the reset branch and only sets
            // Enabled and the status text; no refresh runs yet because _loaded is still false.
            SetProjectScope(projectId);
        }

        private bool HasScope => _projectId != null || _allowAllProjects;

        /// <summary>
        /// The grid is single-selection, so the first selected row is the only one; its Tag holds
        /// the module it was built from.
        /// </summary>
        private ModuleLiveStatusModel? SelectedModule => _modulesGrid.SelectedRows.Count > 0 ? _modulesGrid.SelectedRows[0].Tag as ModuleLiveStatusModel : null;

        /// <summary>
        /// A new scope clears the grids and the map; the same scope only refreshes.
        /// </summary>
        public void SetProjectScope(string? projectId)
        {
            // "  P1 " becomes "P1", and a blank string becomes null, so a blank scope and a null
            // scope compare equal.
            projectId = string.IsNullOrWhiteSpace(projectId) ? null : projectId!.Trim();
            if (projectId != _projectId)
            {
                _projectId = projectId;
                // Any refresh still awaiting the old scope sees the new version and throws its
                // results away.
                _scopeVersion++;
                _selectedDeviceId = null;
                _modules = Array.Empty<ModuleLiveStatusModel>();
                _fitModules = true;
                // Rows.Clear can raise SelectionChanged; the flag makes the handler return instead
                // of reacting to the cleared grid.
                _filling = true;
                _modulesGrid.Rows.Clear();
                _filling = false;
                _moduleEventsGrid.Rows.Clear();
                _recentEventsGrid.Rows.Clear();
                _lblTrack.Text = "";
                _btnAckSos.Enabled = false;
                // Fire-and-forget: RunScriptAsync catches its own errors and does nothing before
                // the map is ready.
                _ = RunScriptAsync("clear()");
            }

            Enabled = HasScope;
            _lblStatus.Text = HasScope
                ? "Chargement des modules..."
                : "Aucun projet ouvert : le suivi en temps réel est désactivé.";
            // Before Load has run, the Load handler performs the first refresh instead.
            if (HasScope && _loaded)
                _ = RefreshAsync();
        }

        private void BuildUi()
        {
            // Four rows: the 38-pixel action bar, the modules grid (55 %), the event tabs (45 %)
            // and the 26-pixel status line. The map fills the right column across the two middle
            // rows.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Padding = new Padding(6) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 55F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            actions.Controls.AddRange(new Control[] { _btnRefresh, _btnAckSos, _lblTrack });
            root.Controls.Add(actions, 0, 0);
            root.SetColumnSpan(actions, 2);
            root.Controls.Add(_modulesGrid, 0, 1);
            root.Controls.Add(_webMap, 1, 1);
            root.SetRowSpan(_webMap, 2);

            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(new TabPage("Evénements du module"));
            tabs.TabPages.Add(new TabPage("Evénements récents du projet"));
            tabs.TabPages[0].Controls.Add(_moduleEventsGrid);
            tabs.TabPages[1].Controls.Add(_recentEventsGrid);
            root.Controls.Add(tabs, 0, 2);
            root.Controls.Add(_lblStatus, 0, 3);
            root.SetColumnSpan(_lblStatus, 2);

            // The colour is recomputed at each paint from Status, which reads the current clock.
            // Unacknowledged SOS rows are red, rows inside the acknowledgement day amber, all
            // others white.
            _modulesGrid.RowPrePaint += (_, e) =>
            {
                var status = _modulesGrid.Rows[e.RowIndex].Tag is ModuleLiveStatusModel m ? Status(m) : null;
                _modulesGrid.Rows[e.RowIndex].DefaultCellStyle.BackColor =
                    status == "sos" ? Color.FromArgb(254, 202, 202) : status == "ack" ? Color.FromArgb(254, 243, 199) : Color.White;
            };
            Controls.Add(root);
            Name = "SuiviTempsReelControl";
            Size = new Size(1200, 700);
        }

        /// <summary>
        /// Read-only, single full-row selection and columns that cannot be sorted, so rows keep the
        /// order in which they were added.
        /// </summary>
        private static DataGridView NewGrid(params string[] headers)
        {
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            foreach (var header in headers)
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, SortMode = DataGridViewColumnSortMode.NotSortable });
            return grid;
        }

        /// <summary>
        /// One refresh at a time; a request made meanwhile (new scope, acknowledgement) runs once
        /// the current one ends, and results of a replaced scope are dropped.
        /// </summary>
        private async Task RefreshAsync()
        {
            // A disposed control or a missing scope ends here, before _refreshing is set, so no
            // pending rerun is left behind.
            if (!HasScope || IsDisposed)
                return;
            if (_refreshing)
            {
                // Any number of requests made during a refresh collapse into one rerun from the
                // finally block.
                _refreshPending = true;
                return;
            }

            _refreshing = true;
            var version = _scopeVersion;
            try
            {
                // Both queries are started before either is awaited, so they can overlap.
                var modulesTask = _repository.GetLiveModuleStatusesAsync(_projectId);
                var eventsTask = _repository.GetRecentEventsAsync(_projectId);
                var modules = await modulesTask;
                var events = await eventsTask;
                if (version != _scopeVersion || IsDisposed)
                    return;

                // _modules must be assigned before FillEvents, which takes the module names from
                // it.
                _modules = modules;
                FillModulesGrid();
                FillEvents(_recentEventsGrid, events);
                await PushModulesAsync();
                // focus is false so a timed refresh redraws the track without moving the
                // operator's map view.
                await LoadSelectedModuleAsync(false);
                var sosCount = modules.Count(m => Status(m) == "sos");
                // Gives, for example, "Projet Lac : 3 module(s), 1 SOS non acquitté(s) - dernier
                // rafraîchissement : 14:05:12."
                _lblStatus.Text = $"{ScopeText()} : {modules.Count} module(s)" +
                                  (sosCount > 0 ? $", {sosCount} SOS non acquitté(s)" : "") +
                                  $" - dernier rafraîchissement : {DateTime.Now:HH:mm:ss}.";
            }
            catch (Exception ex)
            {
                Logger.Error("[LIVE] Refresh failed" + Environment.NewLine + ex);
                // Errors from a replaced scope are logged but not shown, so they cannot overwrite
                // the new scope's status.
                if (version == _scopeVersion && !IsDisposed)
                    _lblStatus.Text = "Erreur de rafraîchissement : " + ex.Message;
            }
            finally
            {
                // The flag is cleared before the rerun, otherwise the rerun would only set
                // _refreshPending and stop. The rerun also happens when this pass dropped its
                // results, which is how a new scope gets loaded.
                _refreshing = false;
                if (_refreshPending)
                {
                    _refreshPending = false;
                    await RefreshAsync();
                }
            }
        }

        private string ScopeText()
        {
            if (_projectId == null)
                return "Tous les projets";
            var project = _session.CurrentProject;
            // The session's project name is used only when its id matches the scope; otherwise the
            // raw id is shown.
            return project != null && project.ProjectId == _projectId ? "Projet " + project.Name : "Projet " + _projectId;
        }

        private void FillModulesGrid()
        {
            // Adding rows and setting CurrentCell raise SelectionChanged; the flag keeps those
            // events from being treated as user selections.
            _filling = true;
            try
            {
                _modulesGrid.Rows.Clear();
                DataGridViewRow? selected = null;
                foreach (var m in _modules)
                {
                    var row = _modulesGrid.Rows[_modulesGrid.Rows.Add(
                        DisplayName(m),
                        m.Imei,
                        StatusText(Status(m)),
                        m.Latitude is double lat && m.Longitude is double lon ? Invariant($"{lat:F5}, {lon:F5}") : "-",
                        m.BatteryPercent is int battery ? battery + " %" : "-",
                        m.SignalCsq?.ToString() ?? "-",
                        UtcRelativeTimeFormatter.FormatRelativeUtc(LastContact(m)),
                        FormatLocal(m.LastSosUtc),
                        FormatLocal(m.LastAckUtc))];
                    row.Tag = m;
                    // The selection is restored by device id because the rows are rebuilt on every
                    // refresh.
                    if (m.DeviceId == _selectedDeviceId)
                        selected = row;
                }

                // ClearSelection drops any selection the rebuild left, so only the remembered
                // device ends up selected.
                _modulesGrid.ClearSelection();
                if (selected != null)
                    _modulesGrid.CurrentCell = selected.Cells[0];
                else
                    _selectedDeviceId = null;
            }
            finally
            {
                _filling = false;
            }
            // Called after the flag is cleared because the selection events raised during the
            // rebuild were ignored.
            UpdateAckButton();
        }

        private void FillEvents(DataGridView grid, IReadOnlyList<DeviceEventModel> events)
        {
            grid.Rows.Clear();
            foreach (var e in events)
            {
                // Events whose module is not in the current list show the raw device id.
                var module = _modules.FirstOrDefault(m => m.DeviceId == e.DeviceId);
                var row = grid.Rows[grid.Rows.Add(
                    FormatLocal(e.DateReceptionUtc),
                    module != null ? DisplayName(module) : e.DeviceId,
                    e.EventCode,
                    e.EventLabel,
                    e.Severity,
                    e.BatteryPercent is int battery ? battery + " %" : "",
                    e.SignalCsq?.ToString() ?? "")];
                // Only SOS rows are coloured; these grids have no RowPrePaint handler.
                if (IsSos(e))
                    row.DefaultCellStyle.BackColor = Color.FromArgb(254, 202, 202);
            }
        }

        private async Task OnModuleSelectionChangedAsync()
        {
            if (_filling)
                return;
            // The button state is updated on every selection event, even when the device has not
            // changed.
            var deviceId = SelectedModule?.DeviceId;
            UpdateAckButton();
            if (deviceId == _selectedDeviceId)
                return;
            _selectedDeviceId = deviceId;
            // focus is true because this is an explicit selection, so the map centres on the
            // module.
            await LoadSelectedModuleAsync(true);
        }

        private async Task LoadSelectedModuleAsync(bool focus)
        {
            // Captured before the awaits; if the selection changes meanwhile, the later load owns
            // the display and this one returns without drawing.
            var deviceId = _selectedDeviceId;
            if (deviceId == null)
            {
                _moduleEventsGrid.Rows.Clear();
                _lblTrack.Text = "";
                await RunScriptAsync("setTrack([], false)");
                return;
            }

            try
            {
                var trackTask = _repository.GetStatusHistoryAsync(deviceId, DateTime.UtcNow - TrackWindow);
                var eventsTask = _repository.GetDeviceEventsAsync(deviceId);
                var track = await trackTask;
                var events = await eventsTask;
                if (deviceId != _selectedDeviceId || IsDisposed)
                    return;

                FillEvents(_moduleEventsGrid, events);
                _lblTrack.Text = $"Trace 24 h : {track.Count} point(s)";
                // The track is sent as a JSON array of {lat, lon} objects; positions without
                // coordinates serialize with null values.
                await RunScriptAsync($"setTrack({JsonSerializer.Serialize(track.Select(p => new { lat = p.Latitude, lon = p.Longitude }))}, false)");
                if (focus)
                    await RunScriptAsync($"focusModule({JsonSerializer.Serialize(deviceId)})");
            }
            catch (Exception ex)
            {
                Logger.Error("[LIVE] Module details failed for " + deviceId + Environment.NewLine + ex);
                _lblStatus.Text = "Erreur de chargement du module : " + ex.Message;
            }
        }

        private void UpdateAckButton()
        {
            // Only "sos" enables the button: a module already acknowledged ("ack") cannot be
            // acknowledged again.
            _btnAckSos.Enabled = SelectedModule is { } m && Status(m) == "sos";
        }

        private async Task AcknowledgeSosAsync()
        {
            var module = SelectedModule;
            if (module == null || MessageBox.Show(this,
                    $"Acquitter le SOS du module {DisplayName(module)} ({module.DeviceId}) ?",
                    "Acquitter le SOS", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // Disabled during the insert so a second click cannot send another acknowledgement.
            _btnAckSos.Enabled = false;
            try
            {
                // In the all-projects view there is no scope id, so the event is filed under the
                // module's own project.
                await _repository.InsertSosAckOperatorEventAsync(module.DeviceId, _projectId ?? module.ProjectId);
                Logger.Info("[LIVE] SOS acknowledged for " + module.DeviceId);
                // If a refresh is already running, this only queues another; the rebuilt grid then
                // sets the button state again.
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                Logger.Error("[LIVE] SOS acknowledgement failed for " + module.DeviceId + Environment.NewLine + ex);
                MessageBox.Show(this, "Impossible d'acquitter le SOS : " + ex.Message, "Acquitter le SOS", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Restores the button from the current selection after a failure.
                UpdateAckButton();
            }
        }

        // ---------------- MAP (WebView2) ----------------
        private async Task InitMapAsync()
        {
            const string unavailable = "La carte du suivi en temps réel ne peut pas être affichée.";
            try
            {
                // When the WebView2 runtime is unavailable, a placeholder takes the place of the
                // map and _mapReady stays false, so every script call is skipped.
                if (WebView2RuntimeService.ShowUnavailablePlaceholder(_webMap, unavailable))
                    return;

                await WebView2RuntimeService.EnsureCoreWebView2Async(_webMap);
                // Attached before navigating so the page's map_ready message cannot be missed.
                _webMap.CoreWebView2.WebMessageReceived += WebMap_WebMessageReceived;
                if (!WebView2MapAssetService.TryGetRequiredAssetPath("suivi_temps_reel_map.html", this, out var mapHtml, "Suivi temps réel"))
                    return;

                // A failed navigation turns scripts off again and reports it in the status line.
                _webMap.NavigationCompleted += (_, e) =>
                {
                    if (e.IsSuccess)
                        return;
                    _mapReady = false;
                    _lblStatus.Text = "La carte du suivi en temps réel n'a pas pu être chargée.";
                };
                // Setting Source starts the navigation; the page then posts map_ready.
                _webMap.Source = new Uri(mapHtml);
            }
            catch (Exception ex)
            {
                Logger.Error("[LIVE] Map initialisation failed" + Environment.NewLine + ex);
                WebView2RuntimeService.ShowUnavailablePlaceholder(_webMap, unavailable);
            }
        }

        /// <summary>
        /// async void event handler: the catch keeps a malformed or failing message from escaping
        /// to the WebView2 event.
        /// </summary>
        private async void WebMap_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                var root = doc.RootElement;
                var type = root.TryGetProperty("type", out var typeProp) && typeProp.ValueKind == JsonValueKind.String ? typeProp.GetString() : null;
                if (type == "map_ready")
                {
                    // The page may be ready only after several refreshes, so the current markers
                    // and the selected module are pushed now, fitted and focused.
                    _mapReady = true;
                    _fitModules = true;
                    await PushModulesAsync();
                    await LoadSelectedModuleAsync(true);
                }
                else if (type == "module_selected" && root.TryGetProperty("deviceId", out var idProp) && idProp.ValueKind == JsonValueKind.String)
                {
                    // Setting CurrentCell raises SelectionChanged, so the module loads through
                    // OnModuleSelectionChangedAsync exactly as with a grid click.
                    var row = _modulesGrid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (r.Tag as ModuleLiveStatusModel)?.DeviceId == idProp.GetString());
                    if (row != null)
                        _modulesGrid.CurrentCell = row.Cells[0];
                }
            }
            catch (Exception ex)
            {
                Logger.Error("[LIVE] Map message failed: " + e.WebMessageAsJson + Environment.NewLine + ex);
            }
        }

        /// <summary>
        /// The map fits the markers only on the first push after the page loads or the scope
        /// changes, so timer refreshes keep the operator's view.
        /// </summary>
        private async Task PushModulesAsync()
        {
            // Markers pushed before the page is ready are skipped; the map_ready handler sends
            // them later.
            if (!_mapReady)
                return;
            var data = _modules.Select(m => new
            {
                deviceId = m.DeviceId,
                name = DisplayName(m),
                lat = m.Latitude,
                lon = m.Longitude,
                status = Status(m),
                details = $"{StatusText(Status(m))}\nBatterie : {(m.BatteryPercent is int b ? b + " %" : "-")} | Signal : {m.SignalCsq?.ToString() ?? "-"}\n" +
                          $"Dernier contact : {UtcRelativeTimeFormatter.FormatRelativeUtc(LastContact(m))}"
            });
            // With no modules the fit is put off, so the first non-empty list still zooms the map
            // to the markers.
            var fit = _fitModules && _modules.Count > 0;
            await RunScriptAsync($"setModules({JsonSerializer.Serialize(data)}, {(fit ? "true" : "false")})");
            if (fit)
                _fitModules = false;
        }

        private async Task RunScriptAsync(string call)
        {
            if (!_mapReady || _webMap.IsDisposed || _webMap.CoreWebView2 == null)
                return;
            try
            {
                // "clear()" becomes "window.clear();". Script errors are logged and never raised
                // to the caller.
                await _webMap.CoreWebView2.ExecuteScriptAsync("window." + call + ";");
            }
            catch (Exception ex)
            {
                Logger.Error("[LIVE] Map script failed: " + call + Environment.NewLine + ex);
            }
        }

        // ---------------- Helpers ----------------
        private static string DisplayName(ModuleLiveStatusModel m) => string.IsNullOrWhiteSpace(m.NomModule) ? m.DeviceId : m.NomModule!;

        // The last live status first: DateDerniereConnexionUtc is only a fallback for modules that never reported.
        private static DateTime? LastContact(ModuleLiveStatusModel m) => m.DateReceptionUtc ?? m.DateDerniereConnexionUtc;

        /// <summary>
        /// "sos" while the newest SOS has no later acknowledgement, "ack" for a day after an
        /// acknowledged SOS, then "online" or "offline" from the last contact.
        /// </summary>
        private static string Status(ModuleLiveStatusModel m)
        {
            // An SOS counts while it has no acknowledgement or only an older one: SOS at 10:05
            // with ack at 10:00 is still "sos".
            if (m.LastSosUtc != null && (m.LastAckUtc == null || m.LastAckUtc < m.LastSosUtc))
                return "sos";
            // With no SOS, the subtraction gives null and the comparison is false, so the status
            // falls through to online or offline.
            if (DateTime.UtcNow - m.LastSosUtc < AckShownFor)
                return "ack";
            // A module with no contact date at all compares false and is shown offline.
            return DateTime.UtcNow - LastContact(m) < OnlineDelay ? "online" : "offline";
        }

        /// <summary>
        /// Every status other than the three named ones, in practice "offline", displays as "Hors
        /// ligne".
        /// </summary>
        private static string StatusText(string status) => status switch
        {
            "sos" => "SOS",
            "ack" => "SOS acquitté",
            "online" => "En ligne",
            _ => "Hors ligne"
        };

        // Same rule as the repository's SOS query.
        private static bool IsSos(DeviceEventModel e) =>
            !string.Equals(e.EventCode, "SOS_ACK_OPERATOR", StringComparison.OrdinalIgnoreCase) &&
            (string.Equals(e.EventCode, "SOS", StringComparison.OrdinalIgnoreCase) ||
             (e.EventLabel ?? "").IndexOf("SOS", StringComparison.OrdinalIgnoreCase) >= 0 ||
             string.Equals(e.Severity, "SOS", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(e.Severity, "CRITICAL", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A null date displays as an empty cell.
        /// </summary>
        private static string FormatLocal(DateTime? utc) => utc?.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss") ?? "";
    }
}
