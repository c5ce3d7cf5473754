/*
 * Administers a module fleet: it loads modules and system events from four repositories that share
 * one connection string, shows them in two bound grids, plots modules with a position on a Leaflet
 * map inside a WebView2, and runs actions on the selected module. A full module load fills
 * _allModuleRows, and both the grid view (through the connection filter) and the map (through the
 * map filter) are rebuilt from that list, so changing a filter never queries the database. The
 * Shown handler sets up the map before the first module load, and a 30-second timer keeps
 * reloading modules afterwards. Actions open modal dialogs, write through the repositories, log
 * admin events and reload the affected data.
 */
using KayakAudioguide.Services;
using KayakAudioguide.Models;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace KayakAudioguide.Forms;

/// <summary>
/// All work runs on the UI thread: async handlers resume on the WinForms context after each await,
/// and the timer is a WinForms timer, so the fields and bound lists below are used without locking.
/// </summary>
public sealed class AdminDashboardForm : Form
{
    /// <summary>
    /// Read once, when the class is first used, from the named entry of the application
    /// configuration; if that entry is missing the indexer yields null and reading ConnectionString
    /// throws, so the form cannot be created. All four repositories below receive this same string.
    /// </summary>
    private static readonly string AdminSqlConnectionString =
        System.Configuration.ConfigurationManager.ConnectionStrings["DORREZA"].ConnectionString;

    /// <summary>
    /// Becomes true only after the map page has finished its first navigation;
    /// RefreshModulesMapAsync does nothing until then, so window.updateModuleMap is never called
    /// before the page script has defined it.
    /// </summary>
    private bool _modulesMapReady;
    // Bold fonts of the grids' cell formatting, made once rather than on every repaint.
    private Font? _modulesBoldFont;
    private Font? _eventsBoldFont;
    /// <summary>
    /// Re-entry guard for LoadModulesAsync: a call made while a load is running (a timer tick, a
    /// refresh button, a closing dialog) returns at once instead of starting a second query.
    /// </summary>
    private bool _modulesRefreshInProgress;
    /// <summary>
    /// The module and firmware repositories are also handed to the details, production, SAV and OTA
    /// dialogs, so those dialogs work through the same instances as this form.
    /// </summary>
    private readonly ModulesRepository _modulesRepository = new(AdminSqlConnectionString);
    private readonly FirmwareVersionsRepository _firmwareRepository = new(AdminSqlConnectionString);
    private readonly SystemEventsRepository _systemEventsRepository = new(AdminSqlConnectionString);
    private readonly ModuleSavRepository _savRepository = new(AdminSqlConnectionString);
    /// <summary>
    /// Grid data source: the subset of _allModuleRows that passes the connection filter, rebuilt as
    /// a whole by ApplyModuleFilter.
    /// </summary>
    private readonly BindingList<ModuleFleetModel> _moduleRows = new();
    /// <summary>
    /// Every module from the last successful load, sorted by EtatSortRank and then newest contact;
    /// the map and the module count read this list, not the filtered grid view.
    /// </summary>
    private readonly List<ModuleFleetModel> _allModuleRows = new();
    /// <summary>
    /// Events grid data source, replaced as a whole on each LoadEventsAsync.
    /// </summary>
    private readonly BindingList<SystemEventModel> _eventRows = new();

    private readonly DataGridView _modulesGrid = new();
    private readonly DataGridView _eventsGrid = new();
    private readonly ComboBox _cmbConnectionFilter = new();
    private readonly DateTimePicker _dtEventsFrom = new();
    private readonly DateTimePicker _dtEventsTo = new();
    private readonly TextBox _txtEventsImei = new();
    private readonly ComboBox _cmbEventsType = new();
    private readonly ComboBox _cmbEventsSeverity = new();
    private readonly Button _btnRefreshEvents = new();
    private readonly Label _lblEventsStatus = new();
    private readonly Button _btnRefreshModules = new();
    private readonly Button _btnModuleDetails = new();
    private readonly Button _btnProductionWorkshop = new();
    private readonly Button _btnSav = new();
    private readonly Button _btnModuleCertificate = new();
    private readonly Button _btnWorkshopChecklist = new();
    private readonly Button _btnRenameModule = new();
    private readonly Button _btnOpenOta = new();
    private readonly Button _btnModuleHistory = new();
    private readonly Button _btnLocateModule = new();
    private readonly Button _btnResetOtaStatus = new();
    private readonly Button _btnDeactivateModule = new();
    private readonly Label _lblModulesStatus = new();
    private readonly Label _lblOtaServer = new();
    private readonly Label _lblFirmwareRepository = new();
    private readonly WebView2 _modulesMapWebView = new();
    private readonly ComboBox _cmbModulesMapFilter = new();
    private readonly Button _btnRefreshModulesMap = new();
    private readonly CheckBox _chkAutoCenterModulesMap = new();
    private readonly Label _lblModulesMapStatus = new();
    /// <summary>
    /// Fires every 30 000 ms (30 s) and reloads modules and the map, not the events; it starts
    /// after the first loads in Shown and stops when the form closes.
    /// </summary>
    private readonly System.Windows.Forms.Timer _modulesMapTimer = new() { Interval = 30000 };

    public AdminDashboardForm()
    {
        // Without the admin role no controls, grids or timers are built; the form sets only its
        // caption, and once shown it passes itself to EnsureAdmin and then closes itself.
        if (!ApplicationRoleService.IsAdmin)
        {
            Text = "Administration Audioguide Nomade";
            Shown += (_, _) =>
            {
                ApplicationRoleService.EnsureAdmin(this);
                Close();
            };
            return;
        }

        Text = "Administration Audioguide Nomade";
        StartPosition = FormStartPosition.CenterParent;
        Width = 1280;
        Height = 820;
        MinimumSize = new Size(1000, 640);

        // Order matters: BuildUi creates the tabs and their controls, ConfigureModulesGrid adds
        // columns to the grid already placed in the Modules tab, and WireEvents attaches handlers
        // only once every control exists.
        BuildUi();
        ConfigureModulesGrid();
        WireEvents();

        // Runs after the window is visible. The map is set up first, so the module load, which
        // ends by pushing markers, finds the page ready. Events load next, and the periodic
        // refresh starts only after both initial loads have finished.
        Shown += async (_, _) =>
        {
            await InitializeModulesMapAsync();
            await LoadModulesAsync();
            await LoadEventsAsync();
            _modulesMapTimer.Start();
        };

        // Stopping the timer keeps later ticks from reloading data into a closed form.
        FormClosed += (_, _) =>
        {
            _modulesMapTimer.Stop();
        };
    }

    /// <summary>
    /// The top row is a fixed 50 px title and the second row takes the remaining height for the tab
    /// control; tabs are added in the order Modules, map, events, firmware, configuration.
    /// </summary>
    private void BuildUi()
    {
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(14)
        };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        root.Controls.Add(new Label
        {
            Text = "Administration Audioguide Nomade",
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 18, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(BuildModulesTab());
        tabs.TabPages.Add(BuildModulesMapTab());
        tabs.TabPages.Add(BuildEventsTab());
        tabs.TabPages.Add(BuildFirmwareTab());
        tabs.TabPages.Add(BuildConfigurationTab());
        root.Controls.Add(tabs, 0, 1);

        Controls.Add(root);
    }

    /// <summary>
    /// Three rows: a 44 px action bar, the grid filling the remaining height, and a 30 px status
    /// line that LoadModulesAsync writes.
    /// </summary>
    private TabPage BuildModulesTab()
    {
        var page = new TabPage("Modules");
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(12)
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        actions.Controls.Add(new Label { Text = "Filtre", AutoSize = true, Margin = new Padding(0, 11, 6, 0) });
        _cmbConnectionFilter.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbConnectionFilter.Width = 130;
        // These item texts are compared case-insensitively in ApplyModuleFilter; if one is changed
        // here and not there, that choice behaves like Tous.
        _cmbConnectionFilter.Items.AddRange(new object[] { "Tous", "Connectes", "Hors ligne" });
        _cmbConnectionFilter.SelectedIndex = 0;
        actions.Controls.Add(_cmbConnectionFilter);
        _btnRefreshModules.Text = "Rafraichir";
        _btnRefreshModules.AutoSize = true;
        _btnRefreshModules.Margin = new Padding(10, 7, 0, 0);
        actions.Controls.Add(_btnRefreshModules);
        _btnModuleDetails.Text = "Voir details module";
        _btnModuleDetails.AutoSize = true;
        _btnModuleDetails.Margin = new Padding(8, 7, 0, 0);
        actions.Controls.Add(_btnModuleDetails);
        _btnProductionWorkshop.Text = "Production / Atelier";
        _btnSav.Text = "SAV";
        _btnModuleCertificate.Text = "Certificat d'identification";
        _btnWorkshopChecklist.Text = "Fiche controle atelier";
        _btnRenameModule.Text = "✏ Renommer";
        _btnOpenOta.Text = "Ouvrir suivi OTA";
        _btnModuleHistory.Text = "Historique";
        _btnLocateModule.Text = "Localiser sur carte";
        _btnResetOtaStatus.Text = "Reinitialiser statut OTA";
        _btnDeactivateModule.Text = "Desactiver module";
        // The buttons in this array share size and margins and are appended after the details
        // button in this order; WrapContents is false, so the bar stays on a single row.
        foreach (var button in new[]
        {
            _btnProductionWorkshop, _btnSav, _btnModuleCertificate, _btnWorkshopChecklist,
            _btnRenameModule,
            _btnOpenOta, _btnModuleHistory, _btnLocateModule, _btnResetOtaStatus, _btnDeactivateModule
        })
        {
            button.AutoSize = true;
            button.Margin = new Padding(8, 7, 0, 0);
            actions.Controls.Add(button);
        }
        layout.Controls.Add(actions, 0, 0);

        layout.Controls.Add(_modulesGrid, 0, 1);

        _lblModulesStatus.Dock = DockStyle.Fill;
        _lblModulesStatus.ForeColor = Color.DimGray;
        _lblModulesStatus.TextAlign = ContentAlignment.MiddleLeft;
        layout.Controls.Add(_lblModulesStatus, 0, 2);

        page.Controls.Add(layout);
        return page;
    }

    /// <summary>
    /// Events tab: a 78 px filter area that may wrap onto a second line, the read-only events grid,
    /// and a status line written by LoadEventsAsync.
    /// </summary>
    private TabPage BuildEventsTab()
    {
        var page = new TabPage("Journal evenements");
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(12)
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));

        var filters = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true
        };

        _dtEventsFrom.Format = DateTimePickerFormat.Custom;
        _dtEventsFrom.CustomFormat = "yyyy-MM-dd HH:mm";
        _dtEventsFrom.Width = 145;
        // The default window runs from seven days ago to one hour ahead of now, in local time;
        // LoadEventsAsync converts both ends to UTC before querying.
        _dtEventsFrom.Value = DateTime.Now.AddDays(-7);
        _dtEventsTo.Format = DateTimePickerFormat.Custom;
        _dtEventsTo.CustomFormat = "yyyy-MM-dd HH:mm";
        _dtEventsTo.Width = 145;
        _dtEventsTo.Value = DateTime.Now.AddHours(1);
        _txtEventsImei.Width = 150;
        _txtEventsImei.PlaceholderText = "IMEI";
        _cmbEventsType.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbEventsType.Width = 180;
        // Any entry other than Tous is passed unchanged as the event type, so it has to match the
        // stored type strings; the four types this form writes through AddAdminEventAsync all
        // appear here.
        _cmbEventsType.Items.AddRange(new object[]
        {
            "Tous", "MODULE_CREATED", "PROJECT_TRANSFER", "PROJECT_IMPORTED", "PROJECT_EXPORTED",
            "OTA_REQUESTED", "OTA_STARTED", "OTA_SUCCESS", "OTA_FAILED", "SOS_TRIGGERED",
            "OUT_OF_ZONE", "END_ROUTE_REACHED", "MODULE_DISABLED", "PRODUCTION_STATE_CHANGED",
            "CERTIFICATE_GENERATED", "WORKSHOP_CHECKLIST_GENERATED",
            "SAV_CREATED", "SAV_UPDATED", "SAV_CLOSED"
        });
        _cmbEventsType.SelectedIndex = 0;
        _cmbEventsSeverity.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbEventsSeverity.Width = 110;
        // Toutes maps to no severity filter; the other entries are passed as the severity string.
        _cmbEventsSeverity.Items.AddRange(new object[] { "Toutes", "INFO", "WARNING", "ERROR" });
        _cmbEventsSeverity.SelectedIndex = 0;
        _btnRefreshEvents.Text = "Rafraichir";
        _btnRefreshEvents.AutoSize = true;

        AddFilterControl(filters, "Du", _dtEventsFrom);
        AddFilterControl(filters, "Au", _dtEventsTo);
        AddFilterControl(filters, "IMEI", _txtEventsImei);
        AddFilterControl(filters, "Type", _cmbEventsType);
        AddFilterControl(filters, "Gravite", _cmbEventsSeverity);
        _btnRefreshEvents.Margin = new Padding(10, 7, 0, 0);
        filters.Controls.Add(_btnRefreshEvents);
        layout.Controls.Add(filters, 0, 0);

        _eventsGrid.Dock = DockStyle.Fill;
        _eventsGrid.ReadOnly = true;
        _eventsGrid.AllowUserToAddRows = false;
        _eventsGrid.AllowUserToDeleteRows = false;
        _eventsGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _eventsGrid.MultiSelect = false;
        _eventsGrid.RowHeadersVisible = false;
        _eventsGrid.AutoGenerateColumns = false;
        _eventsGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // AutoGenerateColumns is off, so ConfigureEventsGrid adds the columns; binding to
        // _eventRows means LoadEventsAsync only has to refill that list.
        _eventsGrid.DataSource = _eventRows;
        ConfigureEventsGrid();
        layout.Controls.Add(_eventsGrid, 0, 1);

        _lblEventsStatus.Dock = DockStyle.Fill;
        _lblEventsStatus.ForeColor = Color.DimGray;
        _lblEventsStatus.TextAlign = ContentAlignment.MiddleLeft;
        layout.Controls.Add(_lblEventsStatus, 0, 2);

        page.Controls.Add(layout);
        return page;
    }

    /// <summary>
    /// Map tab: a filter bar, the WebView2 that hosts the page from BuildModulesMapHtml, and a
    /// status line that InitializeModulesMapAsync and RefreshModulesMapAsync overwrite.
    /// </summary>
    private TabPage BuildModulesMapTab()
    {
        var page = new TabPage("Carte modules");
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(12)
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        actions.Controls.Add(new Label { Text = "Filtre", AutoSize = true, Margin = new Padding(0, 11, 6, 0) });
        _cmbModulesMapFilter.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbModulesMapFilter.Width = 140;
        // These texts must match the cases of MatchesModulesMapFilter exactly, because that switch
        // is case-sensitive; any other text shows every module.
        _cmbModulesMapFilter.Items.AddRange(new object[] { "Tous", "En ligne", "Inactifs", "Hors ligne", "Desactives" });
        _cmbModulesMapFilter.SelectedIndex = 0;
        actions.Controls.Add(_cmbModulesMapFilter);
        _btnRefreshModulesMap.Text = "Rafraichir carte";
        _btnRefreshModulesMap.AutoSize = true;
        _btnRefreshModulesMap.Margin = new Padding(10, 7, 0, 0);
        actions.Controls.Add(_btnRefreshModulesMap);
        _chkAutoCenterModulesMap.Text = "Centrer automatiquement sur les modules visibles";
        // Checked by default, so every redraw fits the view to the visible markers; toggling it
        // triggers a redraw through WireEvents.
        _chkAutoCenterModulesMap.Checked = true;
        _chkAutoCenterModulesMap.AutoSize = true;
        _chkAutoCenterModulesMap.Margin = new Padding(14, 10, 0, 0);
        actions.Controls.Add(_chkAutoCenterModulesMap);
        layout.Controls.Add(actions, 0, 0);

        _modulesMapWebView.Dock = DockStyle.Fill;
        _modulesMapWebView.DefaultBackgroundColor = Color.White;
        layout.Controls.Add(_modulesMapWebView, 0, 1);

        _lblModulesMapStatus.Dock = DockStyle.Fill;
        _lblModulesMapStatus.ForeColor = Color.DimGray;
        _lblModulesMapStatus.TextAlign = ContentAlignment.MiddleLeft;
        _lblModulesMapStatus.Text = "Carte modules en attente de chargement.";
        layout.Controls.Add(_lblModulesMapStatus, 0, 2);

        page.Controls.Add(layout);
        return page;
    }


    /// <summary>
    /// Only a launcher: the button opens the OTA firmware dialog with the shared firmware
    /// repository and disposes of it once the dialog closes.
    /// </summary>
    private TabPage BuildFirmwareTab()
    {
        var page = new TabPage("Firmware / OTA");
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(24)
        };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        panel.Controls.Add(new Label
        {
            Text = "Firmware / OTA",
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 15, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);

        var openOtaButton = new Button
        {
            Text = "Ouvrir gestion Firmware OTA",
            AutoSize = true,
            Anchor = AnchorStyles.Left
        };
        openOtaButton.Click += (_, _) =>
        {
            using var form = new OtaFirmwareMonitorForm(_firmwareRepository);
            form.ShowDialog(this);
        };
        panel.Controls.Add(openOtaButton, 0, 1);

        panel.Controls.Add(new Label
        {
            Text = "La gestion OTA conserve ses onglets Firmwares, Deploiements OTA, Historique et Configuration.",
            Dock = DockStyle.Top,
            ForeColor = Color.DimGray,
            TextAlign = ContentAlignment.TopLeft
        }, 0, 2);

        page.Controls.Add(panel);
        return page;
    }

    /// <summary>
    /// Values are read from FirmwareHttpServerService.Current once, when the tab is built, so they
    /// do not follow server state changes made while the form is open.
    /// </summary>
    private TabPage BuildConfigurationTab()
    {
        var page = new TabPage("Configuration");
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 5,
            Padding = new Padding(24)
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        panel.Controls.Add(new Label
        {
            Text = "Configuration",
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 15, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        // Controls[^1] is the title label just added; spanning both columns gives it the full
        // width.
        panel.SetColumnSpan(panel.Controls[^1], 2);

        panel.Controls.Add(CreateLeftLabel("URL serveur OTA"), 0, 1);
        _lblOtaServer.Dock = DockStyle.Fill;
        _lblOtaServer.TextAlign = ContentAlignment.MiddleLeft;
        _lblOtaServer.Text = FirmwareHttpServerService.Current.OtaPublicBaseUrl;
        panel.Controls.Add(_lblOtaServer, 1, 1);

        panel.Controls.Add(CreateLeftLabel("Depot firmware"), 0, 2);
        _lblFirmwareRepository.Dock = DockStyle.Fill;
        _lblFirmwareRepository.TextAlign = ContentAlignment.MiddleLeft;
        _lblFirmwareRepository.Text = FirmwareHttpServerService.Current.RepositoryPath;
        panel.Controls.Add(_lblFirmwareRepository, 1, 2);

        panel.Controls.Add(CreateLeftLabel("Informations"), 0, 3);
        // A non-blank LastStartupError takes precedence over IsRunning: the text then reports the
        // error and the label turns amber; otherwise it shows actif or arrete in grey.
        var status = string.IsNullOrWhiteSpace(FirmwareHttpServerService.Current.LastStartupError)
            ? "Serveur local OTA : " + (FirmwareHttpServerService.Current.IsRunning ? "actif" : "arrete")
            : "Serveur local OTA indisponible : " + FirmwareHttpServerService.Current.LastStartupError;
        panel.Controls.Add(new Label
        {
            Text = status,
            Dock = DockStyle.Fill,
            ForeColor = string.IsNullOrWhiteSpace(FirmwareHttpServerService.Current.LastStartupError)
                ? Color.DimGray
                : Color.FromArgb(180, 83, 9),
            TextAlign = ContentAlignment.MiddleLeft
        }, 1, 3);

        page.Controls.Add(panel);
        return page;
    }

    /// <summary>
    /// With AutoGenerateColumns off only the fifteen columns below appear. The numbers are
    /// FillWeight values, relative shares of the width: Projet (18) gets 1.5 times the width of
    /// Etat (12).
    /// </summary>
    private void ConfigureModulesGrid()
    {
        _modulesGrid.Dock = DockStyle.Fill;
        _modulesGrid.ReadOnly = true;
        _modulesGrid.AllowUserToAddRows = false;
        _modulesGrid.AllowUserToDeleteRows = false;
        _modulesGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _modulesGrid.MultiSelect = false;
        _modulesGrid.RowHeadersVisible = false;
        _modulesGrid.AutoGenerateColumns = false;
        _modulesGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _modulesGrid.DataSource = _moduleRows;

        AddModuleColumn(nameof(ModuleFleetModel.EtatDisplay), "Etat", 12);
        AddModuleColumn(nameof(ModuleFleetModel.Imei), "IMEI", 16);
        AddModuleColumn(nameof(ModuleFleetModel.DisplayName), "Nom", 14);
        AddModuleColumn(nameof(ModuleFleetModel.NumeroSerieDisplay), "Numero serie", 12);
        AddModuleColumn(nameof(ModuleFleetModel.ProductionStateDisplay), "Etat production", 12);
        AddModuleColumn(nameof(ModuleFleetModel.ClientDisplay), "Client", 12);
        AddModuleColumn(nameof(ModuleFleetModel.ProjectDisplay), "Projet", 18);
        AddModuleColumn(nameof(ModuleFleetModel.LastContactDisplay), "Dernier contact", 17);
        AddModuleColumn(nameof(ModuleFleetModel.BatteryDisplay), "Batterie", 10);
        AddModuleColumn(nameof(ModuleFleetModel.SignalDisplay), "Signal", 8);
        AddModuleColumn(nameof(ModuleFleetModel.FirmwareDisplay), "Firmware", 12);
        AddModuleColumn(nameof(ModuleFleetModel.VariantDisplay), "Variante", 10);
        AddModuleColumn(nameof(ModuleFleetModel.LatitudeDisplay), "Latitude", 12);
        AddModuleColumn(nameof(ModuleFleetModel.LongitudeDisplay), "Longitude", 12);
        AddModuleColumn(nameof(ModuleFleetModel.ActiveDisplay), "Actif", 8);
    }

    private void ConfigureEventsGrid()
    {
        AddEventColumn(nameof(SystemEventModel.EventLocalDisplay), "Date", 14);
        AddEventColumn(nameof(SystemEventModel.Severity), "Gravite", 9);
        AddEventColumn(nameof(SystemEventModel.EventType), "Type", 18);
        AddEventColumn(nameof(SystemEventModel.ModuleImeiDisplay), "IMEI", 14);
        AddEventColumn(nameof(SystemEventModel.ProjectIdDisplay), "Projet", 14);
        AddEventColumn(nameof(SystemEventModel.UserNameDisplay), "Utilisateur", 12);
        AddEventColumn(nameof(SystemEventModel.Title), "Titre", 28);
    }

    /// <summary>
    /// DataPropertyName binds the column to the named property of each bound item; nameof at the
    /// call sites keeps those names checked at compile time.
    /// </summary>
    private void AddModuleColumn(string propertyName, string headerText, float fillWeight)
    {
        _modulesGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = propertyName,
            HeaderText = headerText,
            FillWeight = fillWeight
        });
    }

    private void AddEventColumn(string propertyName, string headerText, float fillWeight)
    {
        _eventsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = propertyName,
            HeaderText = headerText,
            FillWeight = fillWeight
        });
    }

    /// <summary>
    /// Adds a caption label and then the control, with top margins of 10 and 6 px so the caption
    /// text lines up with the taller input; the panel owns both controls.
    /// </summary>
    private static void AddFilterControl(FlowLayoutPanel panel, string label, Control control)
    {
        panel.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 10, 5, 0) });
        control.Margin = new Padding(0, 6, 10, 0);
        panel.Controls.Add(control);
    }

    /// <summary>
    /// The history button, the details button and a double-click on a module row all open the same
    /// details dialog. The rename, OTA reset and deactivate handlers go through
    /// RunModuleActionAsync, so their database errors reach a message box.
    /// </summary>
    private void WireEvents()
    {
        _btnRefreshModules.Click += async (_, _) => await LoadModulesAsync();
        _cmbConnectionFilter.SelectedIndexChanged += (_, _) => ApplyModuleFilter();
        _btnModuleDetails.Click += (_, _) => ShowSelectedModuleDetails();
        _btnProductionWorkshop.Click += async (_, _) => await OpenProductionWorkshopAsync();
        _btnSav.Click += async (_, _) => await OpenSavAsync();
        _btnModuleCertificate.Click += (_, _) => GenerateSelectedModuleCertificate();
        _btnWorkshopChecklist.Click += (_, _) => GenerateSelectedModuleWorkshopChecklist();
        _btnRenameModule.Click += async (_, _) => await RunModuleActionAsync(RenameSelectedModuleAsync);
        _btnOpenOta.Click += (_, _) => OpenOtaMonitor();
        _btnModuleHistory.Click += (_, _) => ShowSelectedModuleDetails();
        _btnLocateModule.Click += (_, _) => LocateSelectedModule();
        _btnResetOtaStatus.Click += async (_, _) => await RunModuleActionAsync(ResetSelectedModuleOtaAsync);
        _btnDeactivateModule.Click += async (_, _) => await RunModuleActionAsync(DeactivateSelectedModuleAsync);
        _btnRefreshEvents.Click += async (_, _) => await LoadEventsAsync();
        _eventsGrid.CellFormatting += EventsGrid_CellFormatting;
        // RowIndex is -1 for a header double-click, which is ignored.
        _eventsGrid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex >= 0)
            {
                ShowSelectedEventDetails();
            }
        };
        // The map refresh button reloads modules from the database, which also redraws the map,
        // whereas changing the map filter or the auto-center box only redraws from rows already
        // loaded.
        _btnRefreshModulesMap.Click += async (_, _) => await LoadModulesAsync();
        _cmbModulesMapFilter.SelectedIndexChanged += async (_, _) => await RefreshModulesMapAsync();
        _chkAutoCenterModulesMap.CheckedChanged += async (_, _) => await RefreshModulesMapAsync();
        // Ticks share the guard in LoadModulesAsync, so a tick that arrives while a load is
        // running is skipped.
        _modulesMapTimer.Tick += async (_, _) => await LoadModulesAsync();
        // RowPrePaint sets the background of the whole row from GetContactColor before the cells
        // paint; CellFormatting then adds bold text and colour for particular columns.
        _modulesGrid.RowPrePaint += (_, e) => PaintModuleRow(e);
        _modulesGrid.CellFormatting += ModulesGrid_CellFormatting;
        _modulesGrid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex >= 0)
            {
                ShowSelectedModuleDetails();
            }
        };
    }

    /// <summary>
    /// Loads every module, keeps them in _allModuleRows, then rebuilds the grid view and the map
    /// from that list. Both refresh buttons are disabled for the duration and re-enabled in
    /// finally, and the guard flag is cleared last.
    /// </summary>
    private async Task LoadModulesAsync()
    {
        if (_modulesRefreshInProgress)
        {
            return;
        }

        try
        {
            _modulesRefreshInProgress = true;
            _btnRefreshModules.Enabled = false;
            _btnRefreshModulesMap.Enabled = false;
            // The stored list is replaced only after the query succeeds; if the query throws, the
            // previous rows stay in place and the error is shown in a message box.
            var rows = await _modulesRepository.GetModulesAsync();
            _allModuleRows.Clear();
            // Sorted by EtatSortRank ascending, then by most recent contact first.
            _allModuleRows.AddRange(
                rows
                    .OrderBy(m => m.EtatSortRank)
                    .ThenByDescending(m => m.DernierContactUtc));
            ApplyModuleFilter();
            // The map is redrawn inside the guard, so it shows the same rows the grid was just
            // built from.
            await RefreshModulesMapAsync();
            // Counts every loaded module, not only those that pass the grid filter: with 40 loaded
            // and 12 shown under Connectes, the label still reads 40.
            _lblModulesStatus.Text = $"{_allModuleRows.Count} module(s) connu(s) - dernier rafraichissement : {DateTime.Now:HH:mm:ss}.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Administration modules", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _btnRefreshModules.Enabled = true;
            _btnRefreshModulesMap.Enabled = true;
            _modulesRefreshInProgress = false;
        }
    }

    /// <summary>
    /// Rebuilds the bound list without touching the database. Tous, or any unrecognised text, keeps
    /// every row; Connectes keeps modules contacted within the last five minutes, and Hors ligne
    /// keeps the rest, including modules never contacted. The Actif flag is not consulted here.
    /// </summary>
    private void ApplyModuleFilter()
    {
        var selectedFilter = _cmbConnectionFilter.SelectedItem?.ToString();
        IEnumerable<ModuleFleetModel> rows = _allModuleRows;
        if (string.Equals(selectedFilter, "Connectes", StringComparison.OrdinalIgnoreCase))
        {
            rows = rows.Where(m => IsOnline(m));
        }
        else if (string.Equals(selectedFilter, "Hors ligne", StringComparison.OrdinalIgnoreCase))
        {
            rows = rows.Where(m => !IsOnline(m));
        }

        // Re-sorts with the same keys as LoadModulesAsync, so the grid order matches the stored
        // list.
        rows = rows
            .OrderBy(m => m.EtatSortRank)
            .ThenByDescending(m => m.DernierContactUtc);

        // Change notifications are off while the list is refilled, so the grid does not redraw for
        // each added row; ResetBindings then tells it once that the whole list has changed.
        _moduleRows.RaiseListChangedEvents = false;
        _moduleRows.Clear();
        foreach (var module in rows)
        {
            _moduleRows.Add(module);
        }
        _moduleRows.RaiseListChangedEvents = true;
        _moduleRows.ResetBindings();
    }

    /// <summary>
    /// Only a dialog result of OK triggers a reload. That reload is not awaited: LoadModulesAsync
    /// handles its own errors, and its guard skips the reload if a load is already running.
    /// </summary>
    private void ShowSelectedModuleDetails()
    {
        var module = GetSelectedModule();
        if (module is null)
        {
            return;
        }

        using var form = new ModuleDetailsForm(module, _modulesRepository, _firmwareRepository);
        if (form.ShowDialog(this) == DialogResult.OK)
        {
            _ = LoadModulesAsync();
        }
    }

    /// <summary>
    /// The production dialog reports through HasChanges rather than its DialogResult; modules are
    /// reloaded only when it reports a change.
    /// </summary>
    private async Task OpenProductionWorkshopAsync()
    {
        var module = GetSelectedModule();
        if (module is null)
        {
            return;
        }

        using var form = new ProductionModuleForm(module, _modulesRepository, _systemEventsRepository);
        form.ShowDialog(this);
        if (form.HasChanges)
        {
            await LoadModulesAsync();
        }
    }

    /// <summary>
    /// Changes made in the SAV dialog can add events as well as alter modules, so both lists are
    /// reloaded, modules first.
    /// </summary>
    private async Task OpenSavAsync()
    {
        var module = GetSelectedModule();
        if (module is null)
        {
            return;
        }

        using var form = new ModuleSavForm(module, _savRepository, _modulesRepository, _systemEventsRepository);
        form.ShowDialog(this);
        if (form.HasChanges)
        {
            await LoadModulesAsync();
            await LoadEventsAsync();
        }
    }

    /// <summary>
    /// The save prompt comes first, with a file name from the PDF service and the user's Documents
    /// folder; cancelling ends without writing or logging anything. Failures in the dialog, the PDF
    /// generation or the opening of the file all land in the single catch.
    /// </summary>
    private void GenerateSelectedModuleCertificate()
    {
        var module = GetSelectedModule();
        if (module is null)
        {
            return;
        }

        try
        {
            var service = new ModuleCertificatePdfService();
            using var dialog = new SaveFileDialog
            {
                Title = "Generer le certificat d'identification module",
                Filter = "Document PDF (*.pdf)|*.pdf",
                FileName = service.BuildDefaultFileName(module),
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                OverwritePrompt = true,
                AddExtension = true,
                DefaultExt = "pdf"
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            service.Generate(module, dialog.FileName);
            // Not awaited: the log write and the events reload that follows run while the
            // open-file question is shown; AddAdminEventAsync absorbs its own exceptions, so this
            // call adds no failure path here.
            _ = AddAdminEventAsync(
                "CERTIFICATE_GENERATED",
                SystemEventsRepository.SeverityInfo,
                "Certificat d'identification genere",
                "Fichier : " + dialog.FileName,
                module.Imei);

            if (MessageBox.Show(
                    "Certificat genere. Ouvrir le PDF apres generation ?",
                    "Certificat d'identification",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // UseShellExecute opens the PDF with whatever application the system associates
                // with that file type.
                Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Generation du certificat impossible : " + ex.Message, "Certificat d'identification", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Same flow as the certificate, using the checklist file name and generator of the same PDF
    /// service, and logging WORKSHOP_CHECKLIST_GENERATED.
    /// </summary>
    private void GenerateSelectedModuleWorkshopChecklist()
    {
        var module = GetSelectedModule();
        if (module is null)
        {
            return;
        }

        try
        {
            var service = new ModuleCertificatePdfService();
            using var dialog = new SaveFileDialog
            {
                Title = "Generer la fiche de controle atelier",
                Filter = "Document PDF (*.pdf)|*.pdf",
                FileName = service.BuildWorkshopChecklistFileName(module),
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                OverwritePrompt = true,
                AddExtension = true,
                DefaultExt = "pdf"
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            service.GenerateWorkshopChecklist(module, dialog.FileName);
            _ = AddAdminEventAsync(
                "WORKSHOP_CHECKLIST_GENERATED",
                SystemEventsRepository.SeverityInfo,
                "Fiche de controle atelier generee",
                "Fichier : " + dialog.FileName,
                module.Imei);

            if (MessageBox.Show(
                    "Fiche de controle atelier generee. Ouvrir le PDF apres generation ?",
                    "Fiche controle atelier",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) == DialogResult.Yes)
            {
                Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Generation de la fiche impossible : " + ex.Message, "Fiche controle atelier", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Runs a module button's work; a database failure is shown in a message box instead of
    /// escaping the async handler and ending the program.
    /// </summary>
    private async Task RunModuleActionAsync(Func<Task> action)
    {
        // Only the rename, OTA reset and deactivate buttons pass through here; any confirmation or
        // message box shown by the wrapped method runs inside this try.
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Modules", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// The rename dialog is prefilled with the current name and description; on OK both values are
    /// written for the module's IMEI, and the grid reloads to show them.
    /// </summary>
    private async Task RenameSelectedModuleAsync()
    {
        var module = GetSelectedModule();
        if (module is null)
        {
            return;
        }

        using var form = new ModuleRenameForm(module.Nom, module.Description);
        if (form.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        await _modulesRepository.UpdateModuleIdentityAsync(module.Imei, form.ModuleName, form.ModuleDescription);
        // If a timer load is already running, the guard skips this reload and the grid shows
        // whatever that running load returns.
        await LoadModulesAsync();
    }

    private void OpenOtaMonitor()
    {
        using var form = new OtaFirmwareMonitorForm(_firmwareRepository);
        form.ShowDialog(this);
    }

    private void LocateSelectedModule()
    {
        var module = GetSelectedModule();
        if (module is null)
        {
            return;
        }

        if (!module.Latitude.HasValue || !module.Longitude.HasValue)
        {
            MessageBox.Show("Aucune position GPS disponible pour ce module.", "Modules", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var form = new ModuleMapForm(module);
        form.ShowDialog(this);
    }

    /// <summary>
    /// Picks the newest OTA assignment for this IMEI, matching case-insensitively and ordering by
    /// RequestedAtUtc, and resets it to pending after a Yes. With requests at 09:00 and 14:00 for
    /// the same module, only the 14:00 one is reset.
    /// </summary>
    private async Task ResetSelectedModuleOtaAsync()
    {
        var module = GetSelectedModule();
        if (module is null)
        {
            return;
        }

        // All assignments are fetched, then filtered to this module in memory.
        var assignments = await _firmwareRepository.GetOtaAssignmentsAsync();
        var latest = assignments
            .Where(a => string.Equals(a.Imei, module.Imei, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(a => a.RequestedAtUtc)
            .FirstOrDefault();

        if (latest is null)
        {
            MessageBox.Show("Aucune demande OTA trouvee pour ce module.", "Modules", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (MessageBox.Show(
                "Reinitialiser la derniere demande OTA du module " + module.Imei + " en PENDING ?",
                "Reinitialiser statut OTA",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        await _firmwareRepository.ResetAssignmentToPendingAsync(latest.Id);
        // Awaited, unlike the PDF logging, so the events list has been refreshed before the
        // confirmation message appears. The module grid is not reloaded by this action.
        await AddAdminEventAsync(
            "OTA_REQUESTED",
            SystemEventsRepository.SeverityInfo,
            "Demande OTA relancee",
            $"AssignmentId={latest.Id}; Firmware={latest.FirmwareCode} {latest.Version} {latest.FirmwareVariant}",
            module.Imei);
        MessageBox.Show("Statut OTA reinitialise.", "Modules", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Marks the module inactive only after a Yes, logs MODULE_DISABLED with SeverityWarning and
    /// the display name, then reloads so the row shows as deactivated.
    /// </summary>
    private async Task DeactivateSelectedModuleAsync()
    {
        var module = GetSelectedModule();
        if (module is null)
        {
            return;
        }

        if (MessageBox.Show(
                "Desactiver le module " + module.Imei + " ?",
                "Desactiver module",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        await _modulesRepository.SetModuleActiveAsync(module.Imei, false);
        await AddAdminEventAsync(
            "MODULE_DISABLED",
            SystemEventsRepository.SeverityWarning,
            "Module desactive",
            "Module : " + module.DisplayName,
            module.Imei);
        await LoadModulesAsync();
    }

    /// <summary>
    /// Writes one event attributed to Environment.UserName and then reloads the events grid;
    /// projectId stays null unless a caller gives one. Every exception, from the write or the
    /// reload, is swallowed, so logging never interrupts the action that called it.
    /// </summary>
    private async Task AddAdminEventAsync(string eventType, string severity, string title, string? details, string? moduleImei, string? projectId = null)
    {
        try
        {
            await _systemEventsRepository.AddEventAsync(
                eventType,
                severity,
                title,
                details,
                moduleImei,
                projectId,
                Environment.UserName);
            await LoadEventsAsync();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the module bound to the grid's current row; when there is none it shows the
    /// selection prompt itself, so callers only need to return on null.
    /// </summary>
    private ModuleFleetModel? GetSelectedModule()
    {
        if (_modulesGrid.CurrentRow?.DataBoundItem is ModuleFleetModel module)
        {
            return module;
        }

        MessageBox.Show("Selectionnez un module.", "Modules", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return null;
    }

    /// <summary>
    /// Rows outside the grid's range, and rows not bound to a module, keep their existing style.
    /// </summary>
    private void PaintModuleRow(DataGridViewRowPrePaintEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= _modulesGrid.Rows.Count)
        {
            return;
        }

        if (_modulesGrid.Rows[e.RowIndex].DataBoundItem is not ModuleFleetModel module)
        {
            return;
        }

        _modulesGrid.Rows[e.RowIndex].DefaultCellStyle.BackColor = GetContactColor(module);
    }

    /// <summary>
    /// Both bold branches reuse the cached bold font, which is created once from the grid's font on
    /// first need.
    /// </summary>
    private void ModulesGrid_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= _modulesGrid.Rows.Count)
        {
            return;
        }

        if (_modulesGrid.Rows[e.RowIndex].DataBoundItem is not ModuleFleetModel module)
        {
            return;
        }

        var column = _modulesGrid.Columns[e.ColumnIndex];
        // When the event supplies no style, a new one is created and assigned back, so the changes
        // below always reach the painted cell.
        var style = e.CellStyle ?? new DataGridViewCellStyle();
        e.CellStyle = style;

        // A Batterie value of -1 gets a blue, bold battery cell; all other values keep the row's
        // style.
        if (column.DataPropertyName == nameof(ModuleFleetModel.BatteryDisplay) && module.Batterie == -1)
        {
            style.ForeColor = Color.FromArgb(29, 78, 216);
            style.Font = _modulesBoldFont ??= new Font(_modulesGrid.Font, FontStyle.Bold);
        }

        if (column.DataPropertyName == nameof(ModuleFleetModel.EtatDisplay))
        {
            style.Font = _modulesBoldFont ??= new Font(_modulesGrid.Font, FontStyle.Bold);
        }
    }

    /// <summary>
    /// Colours every cell of an event row by severity: a red tint for the error constant, orange
    /// for the warning constant, and blue for anything else, including info. The severity column is
    /// also bold.
    /// </summary>
    private void EventsGrid_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= _eventsGrid.Rows.Count)
        {
            return;
        }

        if (_eventsGrid.Rows[e.RowIndex].DataBoundItem is not SystemEventModel item)
        {
            return;
        }

        var style = e.CellStyle ?? new DataGridViewCellStyle();
        e.CellStyle = style;
        style.BackColor = item.Severity switch
        {
            SystemEventsRepository.SeverityError => Color.FromArgb(254, 226, 226),
            SystemEventsRepository.SeverityWarning => Color.FromArgb(255, 237, 213),
            _ => Color.FromArgb(219, 234, 254)
        };

        if (_eventsGrid.Columns[e.ColumnIndex].DataPropertyName == nameof(SystemEventModel.Severity))
        {
            style.Font = _eventsBoldFont ??= new Font(_eventsGrid.Font, FontStyle.Bold);
        }
    }

    /// <summary>
    /// Reads the filter controls at call time: both dates are converted to UTC, Tous and Toutes
    /// become null, the IMEI text is passed as typed, and 1000 is passed as the last argument. The
    /// bound list is replaced in one reset; on failure the old rows stay and a message box shows
    /// the error, and finally re-enables the button.
    /// </summary>
    private async Task LoadEventsAsync()
    {
        try
        {
            _btnRefreshEvents.Enabled = false;
            var type = _cmbEventsType.SelectedItem?.ToString();
            var severity = _cmbEventsSeverity.SelectedItem?.ToString();
            var events = await _systemEventsRepository.GetEventsAsync(
                _dtEventsFrom.Value.ToUniversalTime(),
                _dtEventsTo.Value.ToUniversalTime(),
                _txtEventsImei.Text,
                string.Equals(type, "Tous", StringComparison.OrdinalIgnoreCase) ? null : type,
                string.Equals(severity, "Toutes", StringComparison.OrdinalIgnoreCase) ? null : severity,
                1000);

            _eventRows.RaiseListChangedEvents = false;
            _eventRows.Clear();
            foreach (var item in events)
            {
                _eventRows.Add(item);
            }

            _eventRows.RaiseListChangedEvents = true;
            _eventRows.ResetBindings();
            _lblEventsStatus.Text = $"{events.Count} evenement(s) - dernier rafraichissement : {DateTime.Now:HH:mm:ss}.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Journal evenements", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _btnRefreshEvents.Enabled = true;
        }
    }

    /// <summary>
    /// Reached by a double-click on an event row; the prompt appears only if the current row is not
    /// bound to an event.
    /// </summary>
    private void ShowSelectedEventDetails()
    {
        if (_eventsGrid.CurrentRow?.DataBoundItem is not SystemEventModel item)
        {
            MessageBox.Show("Selectionnez un evenement.", "Journal evenements", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var form = new SystemEventDetailsForm(item);
        form.ShowDialog(this);
    }

    /// <summary>
    /// Row colour, first match wins: a recognised production state; grey when inactive; white when
    /// never contacted; then the EtatDisplay text, green if it contains En ligne, orange for
    /// Inactif, red otherwise. A deactivated module in state EN_SERVICE therefore stays green.
    /// </summary>
    private static Color GetContactColor(ModuleFleetModel module)
    {
        var productionColor = GetProductionStateColor(module.EtatProduction);
        if (productionColor.HasValue)
        {
            return productionColor.Value;
        }

        if (!module.Actif)
        {
            return Color.FromArgb(229, 231, 235);
        }

        if (module.DernierContactUtc is null)
        {
            return Color.White;
        }

        if (module.EtatDisplay.Contains("En ligne", StringComparison.OrdinalIgnoreCase))
        {
            return Color.FromArgb(220, 252, 231);
        }

        return module.EtatDisplay.Contains("Inactif", StringComparison.OrdinalIgnoreCase)
            ? Color.FromArgb(255, 237, 213)
            : Color.FromArgb(254, 226, 226);
    }

    /// <summary>
    /// The state is trimmed and upper-cased before matching, so " en_service " gets the same green
    /// as EN_SERVICE; a null or unknown state returns null, and GetContactColor falls through to
    /// the contact checks.
    /// </summary>
    private static Color? GetProductionStateColor(string? state)
    {
        return state?.Trim().ToUpperInvariant() switch
        {
            "STOCK" => Color.FromArgb(229, 231, 235),
            "PRODUCTION" => Color.FromArgb(219, 234, 254),
            "TEST" => Color.FromArgb(255, 237, 213),
            "EN_SERVICE" => Color.FromArgb(220, 252, 231),
            "SAV" => Color.FromArgb(243, 232, 255),
            "HS" => Color.FromArgb(254, 202, 202),
            _ => null
        };
    }

    /// <summary>
    /// Online means a contact less than five minutes old, measured against the current UTC time: a
    /// contact 4 min 59 s ago counts, one exactly 5 min ago does not. A module never contacted is
    /// not online.
    /// </summary>
    private static bool IsOnline(ModuleFleetModel module)
    {
        return module.DernierContactUtc.HasValue &&
               DateTime.UtcNow - module.DernierContactUtc.Value < TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// Sets up the map page once. When the runtime is unavailable a placeholder is shown and the
    /// ready flag stays false, so later redraws do nothing. Otherwise it waits for the core, loads
    /// the generated HTML and awaits the first NavigationCompleted through a TaskCompletionSource
    /// before marking the map ready.
    /// </summary>
    private async Task InitializeModulesMapAsync()
    {
        if (_modulesMapReady)
        {
            return;
        }

        try
        {
            // A true result is treated as a missing runtime: the placeholder is already displayed
            // and set-up stops with the map not ready.
            if (WebView2RuntimeService.ShowUnavailablePlaceholder(_modulesMapWebView, "La carte modules ne peut pas etre affichee."))
            {
                _lblModulesMapStatus.Text = "Carte modules indisponible : Microsoft Edge WebView2 Runtime est manquant.";
                return;
            }

            await WebView2RuntimeService.EnsureCoreWebView2Async(_modulesMapWebView);
            var navigationCompleted = new TaskCompletionSource();
            // The handler is attached before NavigateToString so the completion cannot be missed,
            // and it detaches itself on the first call. It completes the wait whatever the
            // navigation's outcome.
            _modulesMapWebView.NavigationCompleted += OnNavigationCompleted;
            void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
            {
                _modulesMapWebView.NavigationCompleted -= OnNavigationCompleted;
                navigationCompleted.TrySetResult();
            }
            _modulesMapWebView.NavigateToString(BuildModulesMapHtml());
            await navigationCompleted.Task;
            _modulesMapReady = true;
        }
        catch (Exception)
        {
            // Any exception from set-up or navigation shows the same placeholder and leaves the
            // map not ready.
            WebView2RuntimeService.ShowUnavailablePlaceholder(_modulesMapWebView, "La carte modules ne peut pas etre affichee.");
            _lblModulesMapStatus.Text = "Carte modules indisponible : Microsoft Edge WebView2 Runtime est manquant ou endommage.";
        }
    }

    /// <summary>
    /// Redraws markers from _allModuleRows without any database call. Modules are kept when
    /// HasValidGps passes and the map filter matches, sorted by EtatSortRank and then name,
    /// projected into the lower-case fields the page script reads, and sent as one JSON literal to
    /// window.updateModuleMap.
    /// </summary>
    private async Task RefreshModulesMapAsync()
    {
        if (!_modulesMapReady || _modulesMapWebView.CoreWebView2 is null)
        {
            return;
        }

        var filter = _cmbModulesMapFilter.SelectedItem?.ToString() ?? "Tous";
        var visibleModules = _allModuleRows
            .Where(HasValidGps)
            .Where(m => MatchesModulesMapFilter(m, filter))
            .OrderBy(m => m.EtatSortRank)
            .ThenBy(m => m.DisplayName)
            .ToList();

        // The Value reads on the coordinates are covered by HasValidGps, which has already
        // excluded missing coordinates.
        var data = visibleModules.Select(m => new
        {
            imei = m.Imei,
            name = m.DisplayName,
            project = m.ProjectDisplay,
            firmware = m.FirmwareDisplay,
            variant = m.VariantDisplay,
            battery = m.BatteryDisplay,
            signal = m.SignalDisplay,
            lastContact = m.LastContactDisplay,
            lastContactRelative = m.LastContactRelativeDisplay,
            latitude = m.Latitude!.Value,
            longitude = m.Longitude!.Value,
            status = GetModulesMapStatus(m),
            color = GetModulesMapMarkerColor(m),
            active = m.Actif
        }).ToList();

        // The serialized array is inserted directly into the script text as a JavaScript literal,
        // and autoCenter becomes a bare true or false.
        var json = JsonSerializer.Serialize(data);
        var autoCenter = _chkAutoCenterModulesMap.Checked ? "true" : "false";
        await _modulesMapWebView.CoreWebView2.ExecuteScriptAsync($"window.updateModuleMap({json}, {autoCenter});");

        // The status compares the filtered count with every module that has a valid GPS position,
        // for example 4 of 12 under En ligne; when no module has a valid position, a fixed message
        // is shown instead.
        var gpsCount = _allModuleRows.Count(HasValidGps);
        _lblModulesMapStatus.Text = gpsCount == 0
            ? "Aucun module avec position GPS valide."
            : $"{visibleModules.Count} module(s) visible(s) sur {gpsCount} avec GPS valide - dernier rafraichissement : {DateTime.Now:HH:mm:ss}.";
    }

    /// <summary>
    /// Rejects missing values, latitudes outside -90..90, longitudes outside -180..180, and the
    /// point where both are within 0.000001 of zero. So (0, 0) and (91, 5) fail, while (0, 2.35)
    /// passes.
    /// </summary>
    private static bool HasValidGps(ModuleFleetModel module)
    {
        if (module.Latitude is null || module.Longitude is null)
        {
            return false;
        }

        var latitude = module.Latitude.Value;
        var longitude = module.Longitude.Value;
        return latitude >= -90 && latitude <= 90
            && longitude >= -180 && longitude <= 180
            && (Math.Abs(latitude) > 0.000001 || Math.Abs(longitude) > 0.000001);
    }

    /// <summary>
    /// The first three filters also require Actif, so a deactivated module appears only under
    /// Desactives or Tous.
    /// </summary>
    private static bool MatchesModulesMapFilter(ModuleFleetModel module, string filter)
    {
        return filter switch
        {
            "En ligne" => module.Actif && GetModulesMapStatus(module) == "online",
            "Inactifs" => module.Actif && GetModulesMapStatus(module) == "inactive",
            "Hors ligne" => module.Actif && GetModulesMapStatus(module) == "offline",
            "Desactives" => !module.Actif,
            _ => true,
        };
    }

    /// <summary>
    /// Deactivation overrides any contact age, and no contact means offline; otherwise under 5
    /// minutes is online, under 30 is inactive, and anything older is offline. An active module
    /// last contacted 12 minutes ago is inactive; one contacted 45 minutes ago is offline.
    /// </summary>
    private static string GetModulesMapStatus(ModuleFleetModel module)
    {
        if (!module.Actif)
        {
            return "disabled";
        }

        if (module.DernierContactUtc is null)
        {
            return "offline";
        }

        var age = DateTime.UtcNow - module.DernierContactUtc.Value;
        if (age < TimeSpan.FromMinutes(5))
        {
            return "online";
        }

        return age < TimeSpan.FromMinutes(30) ? "inactive" : "offline";
    }

    /// <summary>
    /// Hex marker fills; any status other than online, inactive or disabled gets the offline red.
    /// </summary>
    private static string GetModulesMapMarkerColor(ModuleFleetModel module)
    {
        return GetModulesMapStatus(module) switch
        {
            "online" => "#16a34a",
            "inactive" => "#f97316",
            "disabled" => "#6b7280",
            _ => "#dc2626"
        };
    }

    /// <summary>
    /// Self-contained page that loads Leaflet from unpkg and OpenStreetMap tiles, starting at a
    /// fixed centre and zoom. window.updateModuleMap(modules, autoCenter) clears the marker layer
    /// and adds one round coloured marker with an HTML popup per module. It shows the empty notice
    /// when there are none, fits the bounds (padding 42, max zoom 16) only when autoCenter is set,
    /// and calls invalidateSize after 50 ms. Popup text passes through escapeHtml, which turns null
    /// into '-'.
    /// </summary>
    private static string BuildModulesMapHtml()
    {
        return """
<!doctype html>
<html>
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width, initial-scale=1.0">
  <link rel="stylesheet" href="https://unpkg.com/leaflet@1.9.4/dist/leaflet.css">
  <script src="https://unpkg.com/leaflet@1.9.4/dist/leaflet.js"></script>
  <style>
    html, body, #map { height: 100%; margin: 0; }
    body { font-family: Segoe UI, Arial, sans-serif; }
    #empty {
      position: absolute;
      z-index: 1000;
      top: 16px;
      left: 50%;
      transform: translateX(-50%);
      display: none;
      padding: 10px 14px;
      border: 1px solid #d1d5db;
      border-radius: 6px;
      background: #ffffff;
      color: #374151;
      box-shadow: 0 8px 24px rgba(15, 23, 42, .12);
    }
    .module-marker {
      width: 18px;
      height: 18px;
      border: 3px solid #ffffff;
      border-radius: 50%;
      box-shadow: 0 2px 8px rgba(15, 23, 42, .35);
    }
    .popup-title { font-weight: 700; margin-bottom: 6px; }
    .popup-row { display: grid; grid-template-columns: 100px 1fr; gap: 8px; margin: 2px 0; }
    .popup-label { color: #6b7280; }
  </style>
</head>
<body>
  <div id="map"></div>
  <div id="empty">Aucun module avec position GPS valide.</div>
  <script>
    const map = L.map('map').setView([46.6, 2.4], 6);
    L.tileLayer('https://{s}.tile.openstreetmap.org/{z}/{x}/{y}.png', {
      maxZoom: 19,
      attribution: '&copy; OpenStreetMap'
    }).addTo(map);

    const markerLayer = L.layerGroup().addTo(map);
    const empty = document.getElementById('empty');

    function escapeHtml(value) {
      return String(value ?? '-')
        .replaceAll('&', '&amp;')
        .replaceAll('<', '&lt;')
        .replaceAll('>', '&gt;')
        .replaceAll('"', '&quot;')
        .replaceAll("'", '&#039;');
    }

    function statusLabel(status) {
      if (status === 'online') return 'En ligne';
      if (status === 'inactive') return 'Inactif';
      if (status === 'disabled') return 'Desactive';
      return 'Hors ligne';
    }

    function popupHtml(module) {
      const firmware = `${module.firmware || '-'} ${module.variant || ''}`.trim();
      return `
        <div class="popup-title">${escapeHtml(module.name)}</div>
        <div class="popup-row"><span class="popup-label">IMEI</span><span>${escapeHtml(module.imei)}</span></div>
        <div class="popup-row"><span class="popup-label">Projet</span><span>${escapeHtml(module.project)}</span></div>
        <div class="popup-row"><span class="popup-label">Firmware</span><span>${escapeHtml(firmware || '-')}</span></div>
        <div class="popup-row"><span class="popup-label">Batterie</span><span>${escapeHtml(module.battery)}</span></div>
        <div class="popup-row"><span class="popup-label">Signal</span><span>${escapeHtml(module.signal)}</span></div>
        <div class="popup-row"><span class="popup-label">Contact</span><span>${escapeHtml(module.lastContact)} (${escapeHtml(module.lastContactRelative)})</span></div>
        <div class="popup-row"><span class="popup-label">Etat</span><span>${escapeHtml(statusLabel(module.status))}</span></div>
        <div class="popup-row"><span class="popup-label">Latitude</span><span>${Number(module.latitude).toFixed(6)}</span></div>
        <div class="popup-row"><span class="popup-label">Longitude</span><span>${Number(module.longitude).toFixed(6)}</span></div>
      `;
    }

    window.updateModuleMap = function(modules, autoCenter) {
      markerLayer.clearLayers();
      const bounds = [];

      for (const module of modules || []) {
        const icon = L.divIcon({
          className: '',
          html: `<div class="module-marker" style="background:${escapeHtml(module.color)}"></div>`,
          iconSize: [24, 24],
          iconAnchor: [12, 12],
          popupAnchor: [0, -12]
        });
        const latLng = [module.latitude, module.longitude];
        L.marker(latLng, { icon }).bindPopup(popupHtml(module)).addTo(markerLayer);
        bounds.push(latLng);
      }

      empty.style.display = bounds.length === 0 ? 'block' : 'none';
      if (autoCenter && bounds.length > 0) {
        map.fitBounds(bounds, { padding: [42, 42], maxZoom: 16 });
      }
      setTimeout(() => map.invalidateSize(), 50);
    };
  </script>
</body>
</html>
""";
    }

    /// <summary>
    /// Left-hand caption cell of the configuration grid, filling its cell with the text centred
    /// vertically.
    /// </summary>
    private static Label CreateLeftLabel(string text)
    {
        return new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft
        };
    }
}
