/*
 * Edits a project's end-of-route notification: on/off switch, SMS recipients, trigger radius and
 * the once-per-rental option, next to a WebView2 map that draws the route and a draggable end
 * marker. Control events write straight into the project's EndRouteNotification, and RefreshUi
 * copies the model back into the controls while _isLoadingProject is set, so those writes do not
 * echo back into the model. The map starts only once its surface is visible, retrying every 200
 * ms. Every load, clear or dispose increments _projectLoadVersion, and async map work stops when
 * the version it captured no longer matches. CanLeaveStep lets the wizard leave the step only once
 * the settings are consistent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using KayakAudioguide.Core;
using KayakAudioguide.Models;
using KayakAudioguide.Services;
using Microsoft.Web.WebView2.WinForms;

namespace KayakAudioguide.Screens;

public sealed partial class EndRouteScreen : UserControl, IWizardScreen, IProjectAwareScreen, IWizardStepGuard
{
    /// <summary>
    /// Shared session; supplies the current map style and receives style changes chosen inside the
    /// map.
    /// </summary>
    private readonly ProjectSession _session;
    /// <summary>
    /// Cancelled and disposed in DisposeRuntime.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    /// <summary>
    /// Project being edited, or null after ClearProject; read through Project.
    /// </summary>
    private ProjectModel? _project;
    /// <summary>
    /// True once EnsureMapReadyAsync has found window.map in the page. Reset on each navigation;
    /// scripts that draw or resize the map check it first.
    /// </summary>
    private bool _mapReady;
    /// <summary>
    /// Set after ConfigureEndRouteMapLayoutAsync has hidden the elevation panel, so the layout
    /// script runs once per loaded page.
    /// </summary>
    private bool _endRouteMapLayoutConfigured;
    /// <summary>
    /// While true, control change handlers return early, so values set by code are not written back
    /// into the model as user edits.
    /// </summary>
    private bool _isLoadingProject;
    /// <summary>
    /// Limits the "route must be defined" message box to one showing per loaded project;
    /// LoadProject and ClearProject reset it.
    /// </summary>
    private bool _missingRouteMessageShown;
    private bool _disposed;
    /// <summary>
    /// Guards BeginMapInitialization so InitMapAsync starts once; set back to false when the
    /// surface was hidden or map.html was missing, which allows a later retry.
    /// </summary>
    private bool _mapInitStarted;
    /// <summary>
    /// Marks a map start that was wanted but deferred; RequestMapInitWhenVisible starts it when the
    /// surface becomes visible.
    /// </summary>
    private bool _mapInitPending;
    /// <summary>
    /// Counts visibility retries, capped at 20 (about 4 s at 200 ms each); reset to 0 once the
    /// surface is visible.
    /// </summary>
    private int _mapVisibleRetryCount;
    /// <summary>
    /// Generation counter. Async map methods capture it first and stop if it changed, so a slow
    /// script never acts on a replaced, cleared or disposed project.
    /// </summary>
    private int _projectLoadVersion;
    /// <summary>
    /// Largest distance in metres allowed between the end point and the nearest route segment
    /// before the point is rejected.
    /// </summary>
    private const double MaxEndRouteDistanceMeters = 300.0;
    /// <summary>
    /// Country choices for the recipient dialog. The first entry is the dialog's fallback when no
    /// code can be detected from the phone number.
    /// </summary>
    private static readonly CountryDialCode[] SupportedDialCodes =
    {
        new("France (+33)", "+33"),
        new("Belgique (+32)", "+32"),
        new("Suisse (+41)", "+41"),
        new("Luxembourg (+352)", "+352"),
        new("Espagne (+34)", "+34"),
        new("Italie (+39)", "+39"),
        new("Allemagne (+49)", "+49"),
        new("Pays-Bas (+31)", "+31"),
        new("Portugal (+351)", "+351")
    };

    /// <summary>
    /// The handler delegates are stored in fields so that DisposeRuntime can remove the same
    /// instances; a fresh lambda would not match a subscribed one.
    /// </summary>
    private readonly EventHandler _mapStyleChangedHandler;
    private readonly EventHandler _enableEndRouteChangedHandler;
    private readonly EventHandler _radiusChangedHandler;
    private readonly EventHandler _triggerOnceChangedHandler;
    private readonly EventHandler _addRecipientClickHandler;
    private readonly EventHandler _editRecipientClickHandler;
    private readonly EventHandler _deleteRecipientClickHandler;
    private readonly EventHandler _resizeHandler;
    private readonly EventHandler _webViewResizeHandler;
    /// <summary>
    /// Assigned only once CoreWebView2 exists; kept so a repeat InitMapAsync or DisposeRuntime can
    /// remove the earlier subscription.
    /// </summary>
    private EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs>? _navigationCompletedHandler;

    /// <summary>
    /// Dial code entry shown in the country combo box. ToString returns Label, which is the text
    /// the combo box displays.
    /// </summary>
    private sealed record CountryDialCode(string Label, string Code)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Builds the screen with no project; the editor starts cleared and disabled.
    /// </summary>
    public EndRouteScreen(ProjectSession session) : this(session, null)
    {
    }

    /// <summary>
    /// Creates every handler delegate before InitializeComponent and Wire, because Wire subscribes
    /// those instances and the controls must exist first.
    /// </summary>
    public EndRouteScreen(ProjectSession session, ProjectModel? project)
    {
        _session = session;
        _mapStyleChangedHandler = (_, _) => ApplyCurrentMapStyle();
        _enableEndRouteChangedHandler = ChkEnableEndRoute_CheckedChanged;
        _radiusChangedHandler = NudRadiusMeters_ValueChanged;
        _triggerOnceChangedHandler = ChkTriggerOnce_CheckedChanged;
        _addRecipientClickHandler = (_, _) => UpsertRecipient(false);
        _editRecipientClickHandler = (_, _) => UpsertRecipient(true);
        _deleteRecipientClickHandler = (_, _) => DeleteRecipient();
        _resizeHandler = (_, _) => RefreshMapSize();
        _webViewResizeHandler = (_, _) => RefreshMapSize();

        InitializeComponent();
        Wire();
        // Asks for the map straight away. Before a handle exists the surface is not visible yet,
        // so this usually schedules a retry.
        RequestMapInitWhenVisible();
        if (project is not null)
            LoadProject(project);
        else
            ClearProject();
    }

    /// <summary>
    /// Exposes the screen to the wizard host as a plain control.
    /// </summary>
    public Control AsControl() => this;

    private ProjectModel? Project => _project;

    /// <summary>
    /// Resets the screen to its no-project state, with unchecked switch, radius 80 and trigger-once
    /// checked, disables the editor and clears the map.
    /// </summary>
    public void ClearProject()
    {
        if (_disposed || IsDisposed)
            return;

        // Increments the version first so pending map tasks for the previous project stop before
        // their next script.
        _projectLoadVersion++;
        _project = null;
        _missingRouteMessageShown = false;
        _endRouteMapLayoutConfigured = false;
        _isLoadingProject = true;
        try
        {
            chkEnableEndRoute.Checked = false;
            // Clamp(80, 10, 5000) gives 80 with the designer's range; the clamp keeps this line
            // valid if that range changes.
            nudRadiusMeters.Value = Math.Clamp(80, (int)nudRadiusMeters.Minimum, (int)nudRadiusMeters.Maximum);
            chkTriggerOnce.Checked = true;
            dgvRecipients.DataSource = null;
            dgvRecipients.Rows.Clear();
            lblValidationMessage.Visible = false;
        }
        finally
        {
            _isLoadingProject = false;
        }

        // Disables the editor and clears the map outside the try block, once the controls hold
        // their reset values.
        SetEditorEnabled(false);
        ClearEndRouteMapState();
    }

    /// <summary>
    /// Binds a project. Null throws ArgumentNullException after the version has already moved on.
    /// The normalizer runs before the model is read, then the UI is rebuilt from the model.
    /// </summary>
    public void LoadProject(ProjectModel project)
    {
        if (_disposed || IsDisposed)
            return;

        _projectLoadVersion++;
        _project = project ?? throw new ArgumentNullException(nameof(project));
        ProjectEndRouteNormalizer.NormalizeForProjectSaveAndLoad(_project);
        _missingRouteMessageShown = false;

        // Ensures the notification and its recipient list exist, so later code can dereference
        // them without null checks.
        var endRoute = _project.EndRouteNotification ?? (_project.EndRouteNotification = new EndRouteNotificationModel());
        endRoute.Recipients ??= new List<EndRouteRecipient>();

        RefreshUi();
    }

    /// <summary>
    /// Wizard guard. Leaving is allowed when disposed, without a project, or with the notification
    /// off. Otherwise the controls are committed first, and leaving is allowed if at least one
    /// recipient passes IsValidRecipient.
    /// </summary>
    public bool CanLeaveStep()
    {
        if (_disposed || IsDisposed)
            return true;

        var project = Project;
        var endRoute = project?.EndRouteNotification;
        if (project is null || endRoute is null || !endRoute.Enabled)
            return true;

        CommitToProject();

        if (endRoute.Recipients.Any(ProjectEndRouteNormalizer.IsValidRecipient))
            return true;

        // With no valid recipient the user picks: Yes turns the notification off and continues, No
        // keeps the wizard on this step.
        var result = MessageBox.Show(
            "La notification de fin de parcours est activee, mais aucun destinataire n'est renseigne." +
            "\r\nVoulez-vous desactiver cette notification et continuer ?",
            "Notification fin de parcours incomplete",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);

        if (result != DialogResult.Yes)
            return false;

        endRoute.Enabled = false;
        Logger.Info("[ENDROUTE] Notification desactivee depuis l'ecran Fin de parcours : aucun destinataire actif.");
        // Unchecks the box under the loading flag so the change handler does not run and re-enable
        // or re-validate it.
        _isLoadingProject = true;
        try
        {
            chkEnableEndRoute.Checked = false;
        }
        finally
        {
            _isLoadingProject = false;
        }
        RefreshUi();
        return true;
    }

    /// <summary>
    /// Subscribes to the session's style changes, the controls' change events and the resize events
    /// that keep the map sized to its panel.
    /// </summary>
    private void Wire()
    {
        _session.MapStyleChanged += _mapStyleChangedHandler;
        // Switch handler. Enabling without at least two route points is refused. Otherwise the
        // flag is stored, a default point is placed, and the flag is turned back off if that point
        // lies beyond 300 m of the route.
        chkEnableEndRoute.CheckedChanged += (_, _) =>
        {
            if (_disposed || _isLoadingProject || Project is null)
                return;

            if (chkEnableEndRoute.Checked && !HasRoute(Project))
            {
                // RefreshUi then unchecks the box again, because it copies the model's false value
                // into the control.
                Project.EndRouteNotification.Enabled = false;
                MessageBox.Show("Le parcours doit être défini avant de placer un point de fin.", "Fin de parcours", MessageBoxButtons.OK, MessageBoxIcon.Information);
                RefreshUi();
                return;
            }

            Project.EndRouteNotification.Enabled = chkEnableEndRoute.Checked;
            // A newly enabled notification without coordinates gets the last route point, which
            // lies on the route and so passes the distance check.
            EnsureDefaultPoint();
            if (Project.EndRouteNotification.Enabled && IsEndRouteTooFar(Project))
            {
                Project.EndRouteNotification.Enabled = false;
                MessageBox.Show("Le point de fin de parcours est trop éloigné du tracé.", "Fin de parcours", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            RefreshUi();
        };
        // Named delegates are attached for these events so DisposeRuntime can detach the same
        // instances.
        nudRadiusMeters.ValueChanged += _radiusChangedHandler;
        chkTriggerOnce.CheckedChanged += _triggerOnceChangedHandler;
        btnAddRecipient.Click += _addRecipientClickHandler;
        btnEditRecipient.Click += _editRecipientClickHandler;
        btnDeleteRecipient.Click += _deleteRecipientClickHandler;
        Resize += _resizeHandler;
        webViewMap.Resize += _webViewResizeHandler;
    }

    /// <summary>
    /// Applies the same rules as the switch lambda in Wire: no route refuses, otherwise store the
    /// flag, place a default point and reject a point beyond 300 m.
    /// </summary>
    private void ChkEnableEndRoute_CheckedChanged(object? sender, EventArgs e)
    {
        if (_disposed || _isLoadingProject || Project is null)
            return;

        if (chkEnableEndRoute.Checked && !HasRoute(Project))
        {
            Project.EndRouteNotification.Enabled = false;
            MessageBox.Show("Le parcours doit etre defini avant de placer un point de fin.", "Fin de parcours", MessageBoxButtons.OK, MessageBoxIcon.Information);
            RefreshUi();
            return;
        }

        Project.EndRouteNotification.Enabled = chkEnableEndRoute.Checked;
        EnsureDefaultPoint();
        if (Project.EndRouteNotification.Enabled && IsEndRouteTooFar(Project))
        {
            Project.EndRouteNotification.Enabled = false;
            MessageBox.Show("Le point de fin de parcours est trop eloigne du trace.", "Fin de parcours", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        RefreshUi();
    }

    /// <summary>
    /// Writes the radius into the model, cast from decimal, and redraws the map so the circle shows
    /// the new radius.
    /// </summary>
    private void NudRadiusMeters_ValueChanged(object? sender, EventArgs e)
    {
        if (_disposed || _isLoadingProject)
            return;

        if (Project is not null)
            Project.EndRouteNotification.RadiusMeters = (int)nudRadiusMeters.Value;
        _ = SyncMapAsync();
    }

    /// <summary>
    /// Stores the once-per-rental choice; the map does not show it, so no redraw is needed.
    /// </summary>
    private void ChkTriggerOnce_CheckedChanged(object? sender, EventArgs e)
    {
        if (_disposed || _isLoadingProject)
            return;

        if (Project is not null)
            Project.EndRouteNotification.TriggerOnce = chkTriggerOnce.Checked;
    }

    /// <summary>
    /// Starts the WebView2 map. The surface must be visible, the runtime must be available and
    /// map.html must be found. Navigation then raises NavigationCompleted, which finishes the
    /// setup. Exceptions during disposal are ignored; any other exception shows the unavailable
    /// placeholder.
    /// </summary>
    private async Task InitMapAsync()
    {
        try
        {
            Logger.Info("[ENDROUTE MAP] Init start");
            if (_disposed || IsDisposed)
                return;

            PrepareMapSurface();
            if (!IsMapSurfaceVisible())
            {
                // The surface was hidden again in the meantime, so the start flags are reset and
                // the start waits for the next visibility check.
                _mapInitStarted = false;
                _mapInitPending = true;
                Logger.Info("[MAP INIT] visible retry EndRoute init delayed by invisible surface");
                RequestMapInitWhenVisible();
                return;
            }

            Logger.Info($"[ENDROUTE MAP] WebView2 size={webViewMap.Width}x{webViewMap.Height} visible={webViewMap.Visible} dock={webViewMap.Dock}");
            // When the runtime is missing, a placeholder is shown in place of the web view and
            // setup stops.
            if (WebView2RuntimeService.ShowUnavailablePlaceholder(
                    webViewMap,
                    "La carte de fin de parcours ne peut pas etre affichee."))
            {
                Logger.Info("[ENDROUTE MAP] WebView2 unavailable");
                return;
            }

            await WebView2RuntimeService.EnsureCoreWebView2Async(webViewMap);
            // The control may have been disposed, or left without a core, while the environment
            // was being created.
            if (_disposed || IsDisposed || webViewMap.CoreWebView2 is null)
                return;

            // Removing each handler before adding it keeps a single subscription when
            // initialisation runs more than once.
            webViewMap.CoreWebView2.WebMessageReceived -= WebViewMap_WebMessageReceived;
            webViewMap.CoreWebView2.WebMessageReceived += WebViewMap_WebMessageReceived;
            if (_navigationCompletedHandler is not null)
                webViewMap.CoreWebView2.NavigationCompleted -= _navigationCompletedHandler;
            _navigationCompletedHandler = WebViewMap_NavigationCompleted;
            webViewMap.CoreWebView2.NavigationCompleted += _navigationCompletedHandler;

            // A missing asset leaves the start pending, so a later visibility request can try
            // again once the files exist.
            if (!WebView2MapAssetService.TryGetRequiredAssetPath("map.html", this, out var mapPath, "Carte de fin de parcours"))
            {
                _mapInitStarted = false;
                _mapInitPending = true;
                ShowMapInitializationError("Carte non initialisee", "Fichiers carte manquants dans l'installation.\r\n" + mapPath);
                return;
            }

            // Setting Source starts the navigation; the map only counts as ready after
            // WebViewMap_NavigationCompleted.
            webViewMap.Source = new Uri(mapPath);
            Logger.Info("[MAP INIT] starting WebView2 navigation");
            Logger.Info("[ENDROUTE MAP] Init done");
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException) when (_disposed || IsDisposed)
        {
        }
        catch (Exception ex)
        {
            Logger.Error($"[ENDROUTE MAP] WebView2 unavailable{Environment.NewLine}{ex}");
            if (!_disposed && !IsDisposed)
            {
                WebView2RuntimeService.ShowUnavailablePlaceholder(
                    webViewMap,
                    "La carte de fin de parcours ne peut pas etre affichee.");
            }
        }
    }

    /// <summary>
    /// Starts initialisation once. A hidden surface marks it pending and schedules a retry; an
    /// earlier start ends the call.
    /// </summary>
    private void BeginMapInitialization()
    {
        if (_disposed || IsDisposed)
            return;

        if (!IsMapSurfaceVisible())
        {
            _mapInitPending = true;
            Logger.Info("[MAP INIT] visible retry EndRoute deferred");
            RequestMapInitWhenVisible();
            return;
        }

        if (_mapInitStarted)
            return;

        _mapInitStarted = true;
        _mapInitPending = false;

        // InitMapAsync is started without waiting; it handles its own exceptions.
        InitMapAsync();
    }

    /// <summary>
    /// Checks visibility and starts the map when the surface can be shown. Otherwise it schedules
    /// another check in 200 ms, at most 20 times, which is about 4 seconds in total.
    /// </summary>
    private void RequestMapInitWhenVisible()
    {
        if (_disposed || IsDisposed)
            return;

        PrepareMapSurface();
        if (IsMapSurfaceVisible())
        {
            _mapVisibleRetryCount = 0;
            Logger.Info("[MAP INIT] visible confirmed EndRoute");
            // Starts only if a start is wanted: pending after a failed or deferred attempt, or
            // never tried.
            if (_mapInitPending || !_mapInitStarted)
                BeginMapInitialization();
            return;
        }

        if (_mapVisibleRetryCount >= 20)
        {
            Logger.Info("[MAP INIT] visible retry EndRoute stopped after 20 attempts");
            return;
        }

        _mapVisibleRetryCount++;
        Logger.Info($"[MAP INIT] visible retry EndRoute attempt={_mapVisibleRetryCount}");
        RetryMapInitWhenVisibleAsync(_mapVisibleRetryCount);
    }

    /// <summary>
    /// Waits 200 ms and then queues a new check on the UI thread through BeginInvoke. Only the
    /// newest retry goes on: a scheduled retry whose attempt number has since been overtaken
    /// returns without acting.
    /// </summary>
    private async Task RetryMapInitWhenVisibleAsync(int attempt)
    {
        try
        {
            await Task.Delay(200);
            if (!_disposed && !IsDisposed && IsHandleCreated && attempt == _mapVisibleRetryCount)
                BeginInvoke(new Action(RequestMapInitWhenVisible));
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// True only when this control and the web view are live, have visible parents, a handle exists
    /// and the web view has a non-zero width and height.
    /// </summary>
    private bool IsMapSurfaceVisible()
    {
        return !_disposed &&
               !IsDisposed &&
               IsHandleCreated &&
               Visible &&
               Parent?.Visible == true &&
               webViewMap is not null &&
               !webViewMap.IsDisposed &&
               webViewMap.Visible &&
               webViewMap.Parent?.Visible == true &&
               webViewMap.Width > 0 &&
               webViewMap.Height > 0;
    }

    /// <summary>
    /// Makes the web view's panel and the web view itself visible and fills the cell. Error
    /// overlays left by earlier failures are removed so they do not cover the map.
    /// </summary>
    private void PrepareMapSurface()
    {
        if (_disposed || IsDisposed || webViewMap is null)
            return;

        var panel = webViewMap.Parent;
        if (panel is not null)
        {
            panel.Visible = true;
            Logger.Info($"[ENDROUTE MAP] panel visible={panel.Visible}");

            // Retirer les panels placeholders d'échec s'ils existent (évite superpositions)
            RemoveMapOverlay(panel, webViewMap.Name + "_map_init_error");
            RemoveMapOverlay(panel, webViewMap.Name + "_webview2_missing");
        }
        else
        {
            Logger.Info("[ENDROUTE MAP] panel visible=false");
        }

        webViewMap.Dock = DockStyle.Fill;
        webViewMap.Visible = true;
        Logger.Info($"[ENDROUTE MAP] webview visible={webViewMap.Visible}");
        webViewMap.BringToFront();
        Logger.Info("[ENDROUTE MAP] bring to front");
    }

    /// <summary>
    /// Removes and disposes direct children with the given name; nested controls are not searched.
    /// </summary>
    private static void RemoveMapOverlay(Control parent, string name)
    {
        foreach (var ctrl in parent.Controls.Find(name, false))
        {
            parent.Controls.Remove(ctrl);
            ctrl.Dispose();
        }
    }

    /// <summary>
    /// Runs after each page load. A failed load shows the error overlay. A successful one waits for
    /// window.map, hides the elevation panel, resizes and draws the project. Each step stops if the
    /// project changed meanwhile.
    /// </summary>
    private async void WebViewMap_NavigationCompleted(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
    {
        if (_disposed || IsDisposed || !IsHandleCreated)
            return;

        var loadVersion = _projectLoadVersion;
        try
        {
            Logger.Info($"[ENDROUTE MAP] Navigation completed success={e.IsSuccess}");
            // A new page discards the earlier script state, so readiness and layout must be
            // established again.
            _mapReady = false;
            _endRouteMapLayoutConfigured = false;

            if (!e.IsSuccess)
            {
                ShowMapInitializationError("Carte non initialisee", "Navigation Leaflet echouee.");
                return;
            }

            if (!await EnsureMapReadyAsync(loadVersion))
                return;

            await ConfigureEndRouteMapLayoutAsync(loadVersion);
            if (_disposed || IsDisposed || loadVersion != _projectLoadVersion)
                return;

            RefreshMapSize();
            _ = SyncMapAsync();
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException) when (_disposed || IsDisposed)
        {
        }
        catch (NullReferenceException ex)
        {
            Logger.Error($"[END ROUTE] Ignored WebView2 navigation callback exception{Environment.NewLine}{ex}");
        }
        catch (Exception ex)
        {
            Logger.Error($"[ENDROUTE MAP] Navigation callback failed{Environment.NewLine}{ex}");
            ShowMapInitializationError("Carte non initialisee", ex.Message);
        }
    }

    /// <summary>
    /// Handles JSON messages from the page, keyed by a string "type". map_ready re-checks readiness
    /// and applies style and drawing. marker_moved stores the dragged coordinates and re-validates
    /// them. map_style_changed passes the style name on to the session. Messages without a string
    /// type are ignored.
    /// </summary>
    private void WebViewMap_WebMessageReceived(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (_disposed || IsDisposed || !IsHandleCreated)
            return;

        try
        {
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            var root = document.RootElement;
            if (!root.TryGetProperty("type", out var typeElement) || typeElement.ValueKind != JsonValueKind.String)
                return;

            var type = typeElement.GetString();
            if (string.Equals(type, "map_ready", StringComparison.OrdinalIgnoreCase))
            {
                if (_disposed || IsDisposed || !IsHandleCreated)
                    return;

                // Not awaited: style and drawing are requested at once and return early until
                // _mapReady is true.
                _ = EnsureMapReadyAsync(_projectLoadVersion);
                ApplyCurrentMapStyle();
                _ = SyncMapAsync();
                return;
            }

            if (string.Equals(type, "marker_moved", StringComparison.OrdinalIgnoreCase))
            {
                // A marker move arriving while the model is being copied into the controls is
                // dropped.
                if (_disposed || _isLoadingProject)
                    return;

                var project = Project;
                if (project is null)
                    return;

                // Both lat and lon must be present; otherwise the message changes nothing.
                if (root.TryGetProperty("lat", out var latElement) && root.TryGetProperty("lon", out var lonElement))
                {
                    project.EndRouteNotification.Latitude = latElement.GetDouble();
                    project.EndRouteNotification.Longitude = lonElement.GetDouble();
                    // Re-checks the 300 m rule so the warning label follows the dragged marker.
                    RefreshEndRouteValidation();
                    _ = SyncMapAsync();
                }
                return;
            }

            if (string.Equals(type, "map_style_changed", StringComparison.OrdinalIgnoreCase))
            {
                if (_disposed || IsDisposed || !IsHandleCreated)
                    return;

                var styleName = root.GetProperty("style").GetString();
                _session.SetCurrentMapStyle(styleName);
            }
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException) when (_disposed || IsDisposed)
        {
        }
        catch (NullReferenceException ex)
        {
            Logger.Error($"[END ROUTE] Ignored WebView2 message callback exception{Environment.NewLine}{ex}");
        }
    }

    /// <summary>
    /// Copies the model into the controls and redraws. Without a project the controls are reset and
    /// the map cleared. With one, the editor is enabled only when the notification is on and the
    /// route has at least two points.
    /// </summary>
    private void RefreshUi()
    {
        var project = Project;
        if (project is null)
        {
            _isLoadingProject = true;
            try
            {
                chkEnableEndRoute.Checked = false;
                dgvRecipients.DataSource = null;
                nudRadiusMeters.Value = 80;
                chkTriggerOnce.Checked = true;
            }
            finally
            {
                _isLoadingProject = false;
            }

            SetEditorEnabled(false);
            lblValidationMessage.Visible = false;
            ClearEndRouteMapState();
            return;
        }

        var endRoute = project.EndRouteNotification;
        _isLoadingProject = true;
        try
        {
            chkEnableEndRoute.Checked = endRoute.Enabled;
            nudRadiusMeters.Value = Math.Clamp(endRoute.RadiusMeters, (int)nudRadiusMeters.Minimum, (int)nudRadiusMeters.Maximum);
            chkTriggerOnce.Checked = endRoute.TriggerOnce;
            dgvRecipients.DataSource = null;
            // Resetting to null and then binding a fresh list makes the grid rebuild its rows. The
            // list holds the same recipient objects, so edits made through a row reach the
            // project.
            dgvRecipients.DataSource = endRoute.Recipients.ToList();
        }
        finally
        {
            _isLoadingProject = false;
        }

        SetEditorEnabled(endRoute.Enabled && HasRoute(project));

        // The notification is on but the route has fewer than two points; the user is told once
        // per loaded project.
        if (endRoute.Enabled && !HasRoute(project))
        {
            if (!_missingRouteMessageShown)
            {
                _missingRouteMessageShown = true;
                MessageBox.Show("Le parcours doit être défini avant de placer un point de fin.", "Fin de parcours", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        RefreshEndRouteValidation();
        _ = SyncMapAsync();
    }

    /// <summary>
    /// Enables or disables every recipient and setting control together; the enable switch itself
    /// is left as it is.
    /// </summary>
    private void SetEditorEnabled(bool enabled)
    {
        dgvRecipients.Enabled = enabled;
        btnAddRecipient.Enabled = enabled;
        btnEditRecipient.Enabled = enabled;
        btnDeleteRecipient.Enabled = enabled;
        nudRadiusMeters.Enabled = enabled;
        chkTriggerOnce.Enabled = enabled;
    }

    /// <summary>
    /// Each time the screen becomes visible it clears leftover overlays, starts the map if needed,
    /// redraws and resizes. Before the map is ready the draw and resize calls return early.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible && !_disposed && !IsDisposed)
        {
            PrepareMapSurface();
            RequestMapInitWhenVisible();
            _ = SyncMapAsync();
            RefreshMapSize();
        }
    }

    /// <summary>
    /// Changing parent can make the surface visible, so visibility is checked again.
    /// </summary>
    protected override void OnParentChanged(EventArgs e)
    {
        base.OnParentChanged(e);
        RequestMapInitWhenVisible();
    }

    /// <summary>
    /// A created handle is one of the visibility conditions, so this is a point where the map can
    /// first start.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        RequestMapInitWhenVisible();
    }

    /// <summary>
    /// Clears the route, the end rule, the audio points and the simulation from the page. The
    /// optional calls (?.) skip functions the page does not define. Does nothing before the map is
    /// ready or once the project has changed.
    /// </summary>
    private async Task ClearEndRouteMapStateAsync(int loadVersion)
    {
        if (_disposed || IsDisposed || !_mapReady || webViewMap.CoreWebView2 is null)
            return;

        if (_disposed || IsDisposed || loadVersion != _projectLoadVersion)
            return;

        await webViewMap.CoreWebView2.ExecuteScriptAsync(
            @"(() => {
    window.removeRule?.('end_route');
    window.clearAudioPoints?.();
    window.clearSimulationState?.();
    window.clearReadonlyRoute?.();
    window.clearRoute?.();
    window.refreshMapSize?.();
})();");
    }

    /// <summary>
    /// Captures the current version before starting the clearing script, so the script is skipped
    /// if another load follows first.
    /// </summary>
    private void ClearEndRouteMapState()
    {
        var loadVersion = _projectLoadVersion;
        _ = ClearEndRouteMapStateAsync(loadVersion);
    }

    /// <summary>
    /// Polls the page up to 20 times, 100 ms apart (about 2 seconds), until window.map has
    /// invalidateSize. On success it resizes the map and sets _mapReady. After 20 failures it shows
    /// the error overlay. A changed version or missing core returns false at once.
    /// </summary>
    private async Task<bool> EnsureMapReadyAsync(int loadVersion)
    {
        try
        {
            if (_disposed || IsDisposed || loadVersion != _projectLoadVersion || webViewMap.CoreWebView2 is null)
                return false;

            Logger.Info($"[ENDROUTE MAP] WebView2 size={webViewMap.Width}x{webViewMap.Height} visible={webViewMap.Visible} dock={webViewMap.Dock}");
            for (var attempt = 0; attempt < 20; attempt++)
            {
                if (_disposed || IsDisposed || loadVersion != _projectLoadVersion || webViewMap.CoreWebView2 is null)
                    return false;

                // ExecuteScriptAsync returns the result as JSON text, so a true boolean arrives as
                // the string "true".
                var ready = string.Equals(
                    await webViewMap.CoreWebView2.ExecuteScriptAsync(
                        "Boolean(window.map && typeof window.map.invalidateSize === 'function')"),
                    "true",
                    StringComparison.OrdinalIgnoreCase);
                Logger.Info($"[ENDROUTE MAP] window.map ready={ready}");

                if (ready)
                {
                    await webViewMap.CoreWebView2.ExecuteScriptAsync(
                        "window.map.invalidateSize(); window.refreshMapSize?.();");
                    Logger.Info("[ENDROUTE MAP] invalidateSize done");
                    _mapReady = true;
                    Logger.Info("[MAP INIT] completed EndRoute");
                    return true;
                }

                await Task.Delay(100);
            }

            _mapReady = false;
            ShowMapInitializationError("Carte non initialisee", "window.map indisponible apres chargement Leaflet.");
            return false;
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException or NullReferenceException)
        {
            Logger.Error($"[ENDROUTE MAP] EnsureMapReadyAsync failed{Environment.NewLine}{ex}");
            return false;
        }
    }

    /// <summary>
    /// Replaces the web view with a panel showing the title and detail. An existing overlay is
    /// shown again instead of adding a second one. Nothing happens when the web view has no parent.
    /// </summary>
    private void ShowMapInitializationError(string title, string detail)
    {
        if (_disposed || IsDisposed || webViewMap.Parent is null)
            return;

        Logger.Error("[ENDROUTE MAP] " + title + ": " + detail);

        var overlayName = webViewMap.Name + "_map_init_error";
        var current = webViewMap.Parent.Controls.Find(overlayName, false).FirstOrDefault();
        if (current is not null)
        {
            current.Visible = true;
            webViewMap.Visible = false;
            return;
        }

        var overlay = new Panel
        {
            Name = overlayName,
            Dock = webViewMap.Dock,
            Bounds = webViewMap.Bounds,
            Margin = webViewMap.Margin,
            Padding = new Padding(24),
            BackColor = System.Drawing.Color.FromArgb(248, 250, 252),
            BorderStyle = BorderStyle.FixedSingle
        };

        overlay.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Text = title + "\r\n\r\n" + detail,
            ForeColor = System.Drawing.Color.FromArgb(51, 65, 85),
            Font = new System.Drawing.Font("Segoe UI", 10.5f)
        });

        webViewMap.Parent.Controls.Add(overlay);
        // In the table the overlay takes the web view's cell; added without one it would open a
        // new row over the settings column.
        if (webViewMap.Parent is TableLayoutPanel table)
            table.SetCellPosition(overlay, table.GetCellPosition(webViewMap));
        // Gives the overlay the web view's z-order position, then hides the web view so the
        // overlay alone fills its space.
        webViewMap.Parent.Controls.SetChildIndex(overlay, webViewMap.Parent.Controls.GetChildIndex(webViewMap));
        webViewMap.Visible = false;
    }

    /// <summary>
    /// Turns the route into a list ordered by Order, each entry carrying order, lat, lon and alt
    /// for the map scripts. Without a project the list is empty.
    /// </summary>
    private static List<object> BuildRoutePayload(ProjectModel? project)
    {
        return (project?.RoutePoints ?? Enumerable.Empty<RoutePointModel>())
            .OrderBy(p => p.Order)
            .Select(p => (object)new
            {
                order = p.Order,
                lat = p.Lat,
                lon = p.Lon,
                alt = p.Alt
            })
            .ToList();
    }

    /// <summary>
    /// Draws the route, then the end point with its radius while the notification is on and
    /// placed (removed otherwise), and fits the map to both.
    /// </summary>
    private async Task SyncMapAsync()
    {
        // The version is captured before any await so FitMapAsync can tell whether this draw still
        // belongs to the current project.
        var loadVersion = _projectLoadVersion;
        var project = Project;
        if (_disposed || IsDisposed || !_mapReady || project is null || webViewMap.CoreWebView2 is null)
            return;

        var endRoute = project.EndRouteNotification;
        var route = JsonSerializer.Serialize(BuildRoutePayload(project));
        // The end rule is drawn only when the notification is on and both coordinates are set; in
        // every other case the rule is removed from the map.
        var marker = endRoute is { Enabled: true, Latitude: not null, Longitude: not null }
            ? "window.updateRule?.(" + JsonSerializer.Serialize(new { id = "end_route", name = endRoute.Name, lat = endRoute.Latitude, lon = endRoute.Longitude, radiusM = endRoute.RadiusMeters, status = "ok" }) + ");"
            : "window.removeRule?.('end_route');";
        // The same route JSON is passed to both the read-only route drawing and the route point
        // setter.
        await webViewMap.CoreWebView2.ExecuteScriptAsync($"window.drawReadonlyRoute?.({route}); window.setRoutePoints?.({route}); {marker}");
        await FitMapAsync(loadVersion);
    }

    /// <summary>
    /// Fits the view to the drawn route and points, unless the project changed meanwhile.
    /// </summary>
    private async Task FitMapAsync(int loadVersion)
    {
        if (_disposed || IsDisposed || loadVersion != _projectLoadVersion || webViewMap.CoreWebView2 is null)
            return;

        await webViewMap.CoreWebView2.ExecuteScriptAsync("window.fitToRouteAndAudioPoints?.();");
    }

    /// <summary>
    /// Hides the elevation panel and lets the map element fill the page height. The flag is set
    /// only after the script, and only if the version is unchanged, so a superseded run is repeated
    /// on the next load.
    /// </summary>
    private async Task ConfigureEndRouteMapLayoutAsync(int loadVersion)
    {
        if (_disposed || IsDisposed || loadVersion != _projectLoadVersion || _endRouteMapLayoutConfigured || webViewMap.CoreWebView2 is null)
            return;

        await webViewMap.CoreWebView2.ExecuteScriptAsync(
            @"(() => {
    const panel = document.getElementById('elevation-panel');
    if (panel) panel.style.display = 'none';

    const layout = document.getElementById('map-layout');
    if (layout) layout.style.height = '100%';

    const mapEl = document.getElementById('map');
    if (mapEl) {
        mapEl.style.flex = '1 1 auto';
        mapEl.style.height = '100%';
    }

    window.refreshMapSize?.();
})();");

        if (_disposed || IsDisposed || loadVersion != _projectLoadVersion)
            return;

        _endRouteMapLayoutConfigured = true;
    }

    /// <summary>
    /// Asks the page to recompute the map size after the control or web view is resized; the script
    /// runs without being awaited.
    /// </summary>
    private void RefreshMapSize()
    {
        if (_disposed || IsDisposed || !_mapReady || webViewMap.CoreWebView2 is null)
            return;

        _ = webViewMap.CoreWebView2.ExecuteScriptAsync("window.refreshMapSize?.();");
    }

    /// <summary>
    /// Sends the session's current style to the page as a JSON literal; does nothing until the map
    /// is ready.
    /// </summary>
    private void ApplyCurrentMapStyle()
    {
        if (_disposed || IsDisposed || !_mapReady || webViewMap.CoreWebView2 is null)
            return;

        var styleJson = JsonSerializer.Serialize(_session.CurrentMapStyle);
        _ = webViewMap.CoreWebView2.ExecuteScriptAsync($"window.setMapStyle({styleJson});");
    }

    /// <summary>
    /// Places the end point on the last route point by Order when the notification is on and a
    /// coordinate is missing. Without route points the coordinates stay unset.
    /// </summary>
    private void EnsureDefaultPoint()
    {
        var project = Project;
        if (project is null || !project.EndRouteNotification.Enabled)
            return;

        if (project.EndRouteNotification.Latitude.HasValue && project.EndRouteNotification.Longitude.HasValue)
            return;

        var lastPoint = project.RoutePoints.OrderBy(x => x.Order).LastOrDefault();
        if (lastPoint is not null)
        {
            project.EndRouteNotification.Latitude = lastPoint.Lat;
            project.EndRouteNotification.Longitude = lastPoint.Lon;
        }
    }

    /// <summary>
    /// At least two points are needed to form the one segment the distance check measures against.
    /// </summary>
    private static bool HasRoute(ProjectModel project) => project.RoutePoints.Count >= 2;

    /// <summary>
    /// Shows the red label only for an enabled notification whose placed point lies more than 300 m
    /// from the route.
    /// </summary>
    private void RefreshEndRouteValidation()
    {
        var project = Project;
        lblValidationMessage.Visible = project is not null && project.EndRouteNotification.Enabled && IsEndRouteTooFar(project);
    }

    /// <summary>
    /// False when the notification is off, the point is not placed or the route is too short; only
    /// a measured distance above 300 m returns true.
    /// </summary>
    private static bool IsEndRouteTooFar(ProjectModel project)
    {
        var endRoute = project.EndRouteNotification;
        if (!endRoute.Enabled || !endRoute.Latitude.HasValue || !endRoute.Longitude.HasValue || !HasRoute(project))
            return false;

        var distance = DistanceToRouteMeters(endRoute.Latitude.Value, endRoute.Longitude.Value, project.RoutePoints);
        return distance > MaxEndRouteDistanceMeters;
    }

    /// <summary>
    /// Minimum distance from the point to each consecutive pair of route points, ordered by Order.
    /// Three points form two segments, and the smaller of their two distances is returned. Fewer
    /// than two points give infinity.
    /// </summary>
    private static double DistanceToRouteMeters(double lat, double lon, IEnumerable<RoutePointModel> routePoints)
    {
        var points = routePoints.OrderBy(p => p.Order).ToList();
        if (points.Count < 2)
            return double.PositiveInfinity;

        var min = double.PositiveInfinity;
        for (var i = 0; i < points.Count - 1; i++)
        {
            var a = points[i];
            var b = points[i + 1];
            min = Math.Min(min, DistancePointToSegmentMeters(lat, lon, a.Lat, a.Lon, b.Lat, b.Lon));
        }

        return min;
    }

    /// <summary>
    /// Projects all three positions onto a flat plane in metres: 110540 m per degree of latitude
    /// and 111320·cos(mean latitude) per degree of longitude. It then measures the distance to the
    /// segment. Example: a=(45, 5), b=(45, 5.01), p=(45.001, 5.005) gives about 78715 m per
    /// longitude degree and t = 0.5, so the result is the 110.5 m north offset.
    /// </summary>
    private static double DistancePointToSegmentMeters(double pLat, double pLon, double aLat, double aLon, double bLat, double bLon)
    {
        const double latMeters = 110540.0;
        var meanLatRadians = ((aLat + bLat + pLat) / 3.0) * Math.PI / 180.0;
        var lonMeters = 111320.0 * Math.Cos(meanLatRadians);

        var pX = pLon * lonMeters;
        var pY = pLat * latMeters;
        var aX = aLon * lonMeters;
        var aY = aLat * latMeters;
        var bX = bLon * lonMeters;
        var bY = bLat * latMeters;

        var dx = bX - aX;
        var dy = bY - aY;
        var wx = pX - aX;
        var wy = pY - aY;
        var denom = dx * dx + dy * dy;
        // A segment shorter than about 1 cm (squared length ≤ 0.0001) is treated as the single
        // point a, which avoids a division by near-zero.
        var t = denom <= 0.0001 ? 0 : (wx * dx + wy * dy) / denom;
        // Clamping t to [0, 1] measures to the nearest endpoint when the projection falls beyond a
        // or b.
        t = Math.Max(0, Math.Min(1, t));

        var projX = aX + t * dx;
        var projY = aY + t * dy;
        var ddx = pX - projX;
        var ddy = pY - projY;
        return Math.Sqrt(ddx * ddx + ddy * ddy);
    }

    /// <summary>
    /// Runs an action on the UI thread. From another thread it is queued through SafeInvoke.Begin;
    /// on the UI thread it runs directly, and any exception is logged. Does nothing once disposed
    /// or before a handle exists.
    /// </summary>
    private void SafeUi(Action action)
    {
        if (_disposed || IsDisposed || !IsHandleCreated)
            return;

        try
        {
            if (InvokeRequired)
                SafeInvoke.Begin(this, action, nameof(EndRouteScreen));
            else
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Logger.Error($"[END ROUTE] Ignored SafeUi callback exception{Environment.NewLine}{ex}");
                }
            }
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Runs once. It marks the control disposed, increments the version so pending map work stops
    /// and cancels the lifetime token. Handlers are detached only when disposing is true, as
    /// managed objects must not be touched from a finalizer.
    /// </summary>
    private void DisposeRuntime(bool disposing)
    {
        if (_disposed)
            return;

        _disposed = true;
        _projectLoadVersion++;

        try
        {
            _lifetimeCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        if (!disposing)
            return;

        _session.MapStyleChanged -= _mapStyleChangedHandler;
        chkEnableEndRoute.CheckedChanged -= _enableEndRouteChangedHandler;
        nudRadiusMeters.ValueChanged -= _radiusChangedHandler;
        chkTriggerOnce.CheckedChanged -= _triggerOnceChangedHandler;
        btnAddRecipient.Click -= _addRecipientClickHandler;
        btnEditRecipient.Click -= _editRecipientClickHandler;
        btnDeleteRecipient.Click -= _deleteRecipientClickHandler;
        Resize -= _resizeHandler;
        webViewMap.Resize -= _webViewResizeHandler;
        if (webViewMap.CoreWebView2 is not null)
        {
            webViewMap.CoreWebView2.WebMessageReceived -= WebViewMap_WebMessageReceived;
            if (_navigationCompletedHandler is not null)
                webViewMap.CoreWebView2.NavigationCompleted -= _navigationCompletedHandler;
        }

        _lifetimeCts.Dispose();
    }

    /// <summary>
    /// Opens the recipient dialog, pre-filled when editing the selected row. The name is trimmed
    /// and the phone normalised. An invalid phone only shows a warning. A new recipient gets
    /// channel SMS and is active. An edited one is updated in place and set active. With no row
    /// selected, Edit adds a new recipient.
    /// </summary>
    private void UpsertRecipient(bool edit = false)
    {
        var project = Project;
        if (project is null)
            return;

        project.EndRouteNotification ??= new EndRouteNotificationModel();
        project.EndRouteNotification.Recipients ??= new();
        EndRouteRecipient? recipient = null;
        if (edit)
        {
            // The grid's bound items are the project's own recipient objects, so changing this
            // instance changes the model.
            recipient = dgvRecipients.CurrentRow?.DataBoundItem as EndRouteRecipient;
        }

        using var dialog = new EndRouteRecipientDialog(recipient?.Name ?? string.Empty, recipient?.Phone ?? string.Empty);
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        var normalizedName = dialog.RecipientName.Trim();
        var normalizedPhone = NormalizePhoneNumber(dialog.Phone, dialog.CountryCode);
        if (normalizedPhone is null)
        {
            MessageBox.Show("Numéro de téléphone invalide.", "Destinataire", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (recipient is null)
        {
            project.EndRouteNotification.Recipients.Add(new EndRouteRecipient
            {
                Name = normalizedName,
                Phone = normalizedPhone,
                Channel = "SMS",
                Active = true
            });
        }
        else
        {
            recipient.Name = normalizedName;
            recipient.Phone = normalizedPhone;
            recipient.Active = true;
        }

        LogRecipientsForSave(project);
        RefreshUi();
    }

    /// <summary>
    /// Removes spaces, dots, dashes, underscores, slashes and parentheses from the number, and
    /// keeps only digits and '+' in the code, adding a leading '+'. Returns null for an empty
    /// number, a malformed code, or a result that is not '+' followed by 8 to 15 digits; "12" with
    /// +33 gives "+3312", which has too few digits.
    /// </summary>
    private static string? NormalizePhoneNumber(string input, string countryCode)
    {
        var phone = System.Text.RegularExpressions.Regex.Replace(input ?? string.Empty, @"[\s\.\-_/()]", string.Empty);
        var indicatif = System.Text.RegularExpressions.Regex.Replace(countryCode ?? string.Empty, @"[^\d+]", string.Empty);
        if (!indicatif.StartsWith("+", StringComparison.Ordinal))
            indicatif = "+" + indicatif;

        if (phone.Length == 0 || !System.Text.RegularExpressions.Regex.IsMatch(indicatif, @"^\+\d+$"))
            return null;

        // Examples with +33 selected: "06 12 34 56 78" becomes "+33612345678" (national 0
        // replaced), "0033612345678" becomes "+33612345678" (00 prefix), "33612345678" becomes
        // "+33612345678" (starts with the selected code), and "612345678" becomes "+33612345678".
        // Only the selected code is recognised at the start, so an Italian "347…" stays a +39
        // number. A number already starting with '+' is kept as is.
        if (!phone.StartsWith("+", StringComparison.Ordinal))
        {
            // A leading 00 is read as an international prefix whatever code is selected.
            if (phone.StartsWith("00", StringComparison.Ordinal))
                phone = "+" + phone[2..];
            else if (phone.StartsWith("0", StringComparison.Ordinal))
                phone = indicatif + phone[1..];
            else if (phone.StartsWith(indicatif[1..], StringComparison.Ordinal))
                phone = "+" + phone;
            else
                phone = indicatif + phone;
        }

        if (!System.Text.RegularExpressions.Regex.IsMatch(phone, @"^\+\d{8,15}$"))
            return null;

        return phone;
    }

    /// <summary>
    /// Guesses the dialog's country from a stored number, with separators removed and a leading 00
    /// read as '+'. It matches a code with or without its '+', so "33612345678" picks France. Codes
    /// are tried longest first. A national number like "0612…" matches no code, and the dialog then
    /// falls back to the first entry.
    /// </summary>
    private static CountryDialCode? DetectDialCode(string phone)
    {
        var normalized = System.Text.RegularExpressions.Regex.Replace(phone ?? string.Empty, @"[\s\.\-_/()]", string.Empty);
        if (normalized.StartsWith("00", StringComparison.Ordinal))
            normalized = "+" + normalized[2..];

        return SupportedDialCodes.OrderByDescending(c => c.Code.Length).FirstOrDefault(c => normalized.StartsWith(c.Code, StringComparison.Ordinal) || normalized.StartsWith(c.Code[1..], StringComparison.Ordinal));
    }
    /// <summary>
    /// Removes the selected row's recipient from the project, then logs and redraws. With no
    /// selection nothing is removed but the grid is still refreshed.
    /// </summary>
    private void DeleteRecipient()
    {
        var project = Project;
        if (project is null)
            return;

        if (dgvRecipients.CurrentRow?.DataBoundItem is EndRouteRecipient recipient)
            project.EndRouteNotification.Recipients.Remove(recipient);

        LogRecipientsForSave(project);
        RefreshUi();
    }

    /// <summary>
    /// Writes the controls into the model before the step is left. Enabled is taken from the
    /// checkbox only when no load is in progress; radius and trigger-once always are. Recipients
    /// are rebuilt from the grid rows.
    /// </summary>
    public void CommitToProject()
    {
        var project = Project;
        if (project is null || _disposed || IsDisposed)
            return;

        project.EndRouteNotification ??= new EndRouteNotificationModel();
        project.EndRouteNotification.Recipients ??= new List<EndRouteRecipient>();

        var endRoute = project.EndRouteNotification;
        if (!_isLoadingProject)
            endRoute.Enabled = chkEnableEndRoute.Checked;
        endRoute.RadiusMeters = (int)nudRadiusMeters.Value;
        endRoute.TriggerOnce = chkTriggerOnce.Checked;
        endRoute.Recipients = BuildRecipientsFromGrid();
        // Bound again so the rows point at the rebuilt recipients that edit and delete act on.
        dgvRecipients.DataSource = endRoute.Recipients.ToList();
        LogRecipientsForSave(project);
    }

    /// <summary>
    /// Builds a new recipient list from the grid, one entry per row that resolves to a non-blank
    /// phone; rows without one are dropped. A blank channel becomes SMS and Active defaults to
    /// true.
    /// </summary>
    private List<EndRouteRecipient> BuildRecipientsFromGrid()
    {
        var recipients = new List<EndRouteRecipient>();
        Logger.Info($"[ENDROUTE COMMIT GRID] rows={dgvRecipients.Rows.Count}");

        foreach (DataGridViewRow row in dgvRecipients.Rows)
        {
            if (row.IsNewRow)
                continue;

            var name = ReadRecipientString(row, "Name", "Nom", "Label", "Libelle");
            var phone = ReadRecipientString(row, "Phone", "Telephone", "Téléphone", "Destination", "Value");
            var channel = ReadRecipientString(row, "Channel", "Canal");
            var active = ReadRecipientBool(row, defaultValue: true, "Active", "Actif", "Enabled", "Actif?");

            Logger.Info($"[ENDROUTE COMMIT GRID] phone={phone}");
            if (string.IsNullOrWhiteSpace(phone))
                continue;

            recipients.Add(new EndRouteRecipient
            {
                Name = name?.Trim() ?? string.Empty,
                Phone = phone.Trim(),
                Channel = string.IsNullOrWhiteSpace(channel) ? "SMS" : channel.Trim(),
                Active = active
            });
        }

        return recipients;
    }

    private static string? ReadRecipientString(DataGridViewRow row, params string[] names)
    {
        // Source de vérité : BoundItem (l'objet lié à la ligne), pas les cellules de l'affichage.
        if (row.DataBoundItem is EndRouteRecipient recipient)
        {
            foreach (var name in names)
            {
                // Aliases are compared lower-cased; the phone comes through
                // ProjectEndRouteNormalizer.ResolvePhone rather than a property read directly.
                var value = name.ToLowerInvariant() switch
                {
                    "name" or "nom" or "label" or "libelle" => recipient.Name,
                    "phone" or "value" or "telephone" or "téléphone" or "destination" => ProjectEndRouteNormalizer.ResolvePhone(recipient),
                    "canal" or "channel" => recipient.Channel,
                    _ => null
                };

                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }
        }

        // Filet de sécurité si BoundItem n'est pas disponible.
        foreach (var name in names)
        {
            // Without a bound item, cells are looked up by column Name, DataPropertyName or
            // HeaderText, ignoring case, and the first non-blank value wins.
            var value = ReadGridCell(row, name);
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }

        return null;
    }

    /// <summary>
    /// A bound row returns its recipient's Active flag. Otherwise a cell holding a bool, or text
    /// parsing as one, is used; failing both, defaultValue is returned.
    /// </summary>
    private static bool ReadRecipientBool(DataGridViewRow row, bool defaultValue, params string[] names)
    {
        // Source de vérité : BoundItem.
        if (row.DataBoundItem is EndRouteRecipient recipient)
            return recipient.Active;

        // Filet de sécurité.
        foreach (var name in names)
        {
            var column = row.DataGridView?.Columns
                .Cast<DataGridViewColumn>()
                .FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(c.DataPropertyName, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(c.HeaderText, name, StringComparison.OrdinalIgnoreCase));

            if (column is not null)
            {
                var value = row.Cells[column.Index].Value;
                if (value is bool boolValue)
                    return boolValue;
                if (bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out var parsed))
                    return parsed;
            }
        }

        return defaultValue;
    }

    /// <summary>
    /// Returns the row's cell text for the first column whose Name, DataPropertyName or HeaderText
    /// matches ignoring case, or null when no column matches.
    /// </summary>
    private static string? ReadGridCell(DataGridViewRow row, string name)
    {
        var column = row.DataGridView?.Columns
            .Cast<DataGridViewColumn>()
            .FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.DataPropertyName, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.HeaderText, name, StringComparison.OrdinalIgnoreCase));

        return column is null ? null : Convert.ToString(row.Cells[column.Index].Value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Logs the recipient count and each name, resolved phone and active flag; a missing list logs
    /// zero.
    /// </summary>
    private static void LogRecipientsForSave(ProjectModel project)
    {
        var recipients = project.EndRouteNotification?.Recipients ?? new List<EndRouteRecipient>();
        Logger.Info($"[ENDROUTE SAVE] recipients count={recipients.Count}");
        foreach (var recipient in recipients)
            Logger.Info($"[ENDROUTE SAVE] recipient name={recipient?.Name ?? ""} phone={ProjectEndRouteNormalizer.ResolvePhone(recipient ?? new EndRouteRecipient())} active={recipient?.Active ?? true}");
    }

    /// <summary>
    /// Runtime teardown comes first so event sources stop calling back before designer components
    /// and the base control are disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        DisposeRuntime(disposing);
        if (disposing && components is not null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Modal form asking for a name, a country code and a phone number; the caller reads the three
    /// properties after an OK result.
    /// </summary>
    private sealed class EndRouteRecipientDialog : Form
    {
        private readonly TextBox _txtName = new() { Dock = DockStyle.Fill };
        private readonly ComboBox _cmbCountry = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox _txtPhone = new() { Dock = DockStyle.Fill };
        /// <summary>
        /// Buttons with a DialogResult close the modal form with that result; AcceptButton and
        /// CancelButton tie them to Enter and Esc.
        /// </summary>
        private readonly Button _btnOk = new() { Text = "OK", DialogResult = DialogResult.OK };
        private readonly Button _btnCancel = new() { Text = "Annuler", DialogResult = DialogResult.Cancel };

        public EndRouteRecipientDialog(string name, string phone)
        {
            Text = "Destinataire";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new System.Drawing.Size(420, 170);
            AcceptButton = _btnOk;
            CancelButton = _btnCancel;

            _txtName.Text = name;
            _txtPhone.Text = phone;
            _cmbCountry.Items.AddRange(SupportedDialCodes.Cast<object>().ToArray());
            // Preselects the country detected from the existing number, or the first supported
            // code.
            _cmbCountry.SelectedItem = DetectDialCode(phone) ?? SupportedDialCodes[0];

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 4,
                Padding = new Padding(10)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));

            layout.Controls.Add(new Label { Text = "Nom", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 0);
            layout.Controls.Add(_txtName, 1, 0);
            layout.Controls.Add(new Label { Text = "Pays / Indicatif", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 1);
            layout.Controls.Add(_cmbCountry, 1, 1);
            layout.Controls.Add(new Label { Text = "Téléphone", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 2);
            layout.Controls.Add(_txtPhone, 1, 2);

            // Right-to-left flow puts Cancel, added first, at the far right with OK to its left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(_btnCancel);
            buttons.Controls.Add(_btnOk);
            layout.SetColumnSpan(buttons, 2);
            layout.Controls.Add(buttons, 0, 3);

            Controls.Add(layout);
        }

        public string RecipientName => _txtName.Text;
        public string Phone => _txtPhone.Text;
        /// <summary>
        /// Falls back to +33 when nothing is selected in the combo box.
        /// </summary>
        public string CountryCode => (_cmbCountry.SelectedItem as CountryDialCode)?.Code ?? "+33";
    }
}
