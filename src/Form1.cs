/*
 * Drives the main window for an audioguide project: it opens, creates or imports a project, keeps
 * it in _project, and refreshes the MP3 lists, rules, map and button states from it. _project is
 * the state the handlers share; most of them return early or show a message when it is null, and
 * UpdateUiState enables controls according to whether it is set. AGN export first normalizes and
 * saves the project and builds its data files, then asks for a destination and packages the
 * project folder. AGN import replaces _project with the package's project and replays the same
 * refresh sequence used when a folder is loaded. BeginAgnOperation and EndAgnOperation wrap each
 * package operation, switching the progress bars and disabling the import and export buttons while
 * it runs.
 */
using KayakAudioguide.Helpers;
using KayakAudioguide.Models;
using KayakAudioguide.Services;
using NAudio.Wave;
using System.ComponentModel;

namespace KayakAudioguide;

public partial class Form1 : Form
{
    /// <summary>
    /// Null until a project is opened, created or imported; every handler that edits the project
    /// checks it first.
    /// </summary>
    private ProjectModel? _project;
    /// <summary>
    /// Built once in the constructor from AlertSqlConnectionString.
    /// </summary>
    private AlertService? _alertService;
    /// <summary>
    /// Adds the three AGN buttons in code to grpProject, so it must run after InitializeComponent
    /// has created that group box, as the constructor does. Each button is anchored top-right, 132
    /// px wide, with x positions 1097, 1235 and 1373 (6 px gaps), and is brought to the front so it
    /// draws above designer controls in the same area.
    /// </summary>
    private void InitializeAgnControls()
    {
        _btnExportAgn = new Button
        {
            Name = "btnExportAgn",
            Text = "Exporter en .agn",
            Size = new Size(132, 30),
            Location = new Point(1235, 44),
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        // ExportAgnAsync catches its own exceptions, so this async lambda only has to await it.
        _btnExportAgn.Click += async (_, _) => await ExportAgnAsync();

        _btnImportAgn = new Button
        {
            Name = "btnImportAgn",
            Text = "Importer un .agn",
            Size = new Size(132, 30),
            Location = new Point(1373, 44),
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        // ImportAgnAsync wraps its whole body in try/catch, so errors end up in a message box
        // rather than escaping the event handler.
        _btnImportAgn.Click += async (_, _) => await ImportAgnAsync();

        _btnSelectAgnCover = new Button
        {
            Name = "btnSelectAgnCover",
            Text = "Couverture AGN",
            Size = new Size(132, 30),
            Location = new Point(1097, 44),
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        _btnSelectAgnCover.Click += (_, _) => SelectAgnCoverImage();

        grpProject.Controls.Add(_btnSelectAgnCover);
        grpProject.Controls.Add(_btnExportAgn);
        grpProject.Controls.Add(_btnImportAgn);
        _btnSelectAgnCover.BringToFront();
        _btnExportAgn.BringToFront();
        _btnImportAgn.BringToFront();
    }

    /// <summary>
    /// Stores the chosen image path on the project and saves it at once with a backup. Cancelling
    /// the dialog leaves the project unchanged.
    /// </summary>
    private void SelectAgnCoverImage()
    {
        if (_project == null)
        {
            MessageBox.Show("Charge un projet avant de choisir une couverture AGN.", "Couverture AGN", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dlg = new OpenFileDialog
        {
            Title = "Choisir une couverture AGN",
            Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
            Multiselect = false
        };

        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // The path is stored exactly as the dialog returns it.
        _project.CoverImagePath = dlg.FileName;
        ProjectStore.Save(_project, createBackup: true);

        MessageBox.Show(
            "Image de couverture AGN enregistree.",
            "Couverture AGN",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    /// <summary>
    /// Export order: normalize the end of the route, save, build the data files, then ask for a
    /// destination and package the folder. The save and the built files stay on disk even if the
    /// user then cancels the dialog.
    /// </summary>
    private async Task ExportAgnAsync()
    {
        if (_project == null)
        {
            MessageBox.Show("Charge un projet avant l'export AGN.", "Export AGN", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            // Normalizing before the save means the saved project.json and the packaged folder
            // contain the same route.
            AgnProjectFileService.NormalizeEndRouteForProjectSave(_project);
            ProjectStore.Save(_project, createBackup: true);
            BuildProjectDataFiles();

            using var sfd = new SaveFileDialog
            {
                Title = "Exporter en fichier AGN",
                Filter = "Fichier Audioguide (*.agn)|*.agn|Tous les fichiers (*.*)|*.*",
                DefaultExt = "agn",
                AddExtension = true,
                FileName = _project.ProjectId + ".agn"
            };

            // Cancelling returns before BeginAgnOperation, so the progress bars and buttons are
            // never touched.
            if (sfd.ShowDialog(this) != DialogResult.OK) return;

            BeginAgnOperation("Export AGN en cours...");
            // Packages the entire project folder, not only the saved model, into the chosen file.
            await _agnPackageService.CreateAgnAsync(_project.ProjectFolder, sfd.FileName, createBackup: true);
            EndAgnOperation("Export AGN terminé ✅");

            // The report is read from the service after CreateAgnAsync completes. A null report
            // shows only the title.
            MessageBox.Show(
                BuildAgnReportMessage("Export AGN terminé", _agnPackageService.LastExportReport),
                "Export AGN",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Also reached when saving or building fails before BeginAgnOperation ran. The bars
            // are then simply set to full and the buttons re-enabled.
            EndAgnOperation("Erreur export AGN.");
            MessageBox.Show(ex.Message, "Erreur export AGN", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Needs no open project. The import button stays enabled in UpdateUiState whatever the project
    /// state.
    /// </summary>
    private async Task ImportAgnAsync()
    {
        try
        {
            using var ofd = new OpenFileDialog
            {
                Title = "Importer un fichier AGN",
                Filter = "Fichier Audioguide (*.agn)|*.agn|Tous les fichiers (*.*)|*.*",
                Multiselect = false
            };

            if (ofd.ShowDialog(this) != DialogResult.OK) return;

            BeginAgnOperation("Import AGN en cours...");
            var loadedProject = await _agnPackageService.LoadProjectFromAgnAsync(ofd.FileName);
            // _project is replaced only after the package has loaded, so a failed load keeps the
            // previous project.
            _project = loadedProject;

            // Same refresh sequence as LoadProjectIntoUi, except that the imported project is not
            // saved afterwards.
            txtProjectFolder.Text = _project.ProjectFolder;
            lblProject.Text = $"Projet: {_project.Name} | ID: {_project.ProjectId} | Dossier: {_project.ProjectFolder}";
            lblTenant.Text = (_project.TenantCode ?? "DEFAULT");
            LoadVoices();
            EnsureSystemSoundFiles();
            RefreshMp3List();
            RefreshMp3Checklist();
            RefreshSystemMp3List();
            RefreshRulesList();
            // Any rule selected in the previous project no longer applies, so the selection and
            // the edit button are reset.
            _selectedRuleId = null;
            btnApplyEdit.Enabled = false;
            PushProjectToMap();
            PushRouteToMap(fitToBounds: true);
            UpdateRouteLength();
            UpdateRouteEta();
            UpdateUiState();

            EndAgnOperation("Import AGN terminé ✅");

            MessageBox.Show(
                BuildAgnReportMessage("Import AGN terminé", _agnPackageService.LastImportReport),
                "Import AGN",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            EndAgnOperation("Erreur import AGN.");
            MessageBox.Show(ex.Message, "Erreur import AGN", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// progressBar1 becomes an indeterminate marquee, and progressBarTotal shows 0 of 1. Only
    /// export and import are disabled; the cover button stays usable.
    /// </summary>
    private void BeginAgnOperation(string message)
    {
        progressBar1.Style = ProgressBarStyle.Marquee;
        progressBar1.MarqueeAnimationSpeed = 30;

        progressBarTotal.Style = ProgressBarStyle.Blocks;
        progressBarTotal.Minimum = 0;
        progressBarTotal.Maximum = 1;
        progressBarTotal.Value = 0;

        lblProgress.Text = message;
        lblAvancetransfert.Text = "Traitement AGN en cours...";

        if (_btnExportAgn != null) _btnExportAgn.Enabled = false;
        if (_btnImportAgn != null) _btnImportAgn.Enabled = false;
    }

    /// <summary>
    /// Sets both bars to 1 of 1 whether the operation succeeded or failed; the message tells the
    /// two cases apart. It re-enables export and import unconditionally.
    /// </summary>
    private void EndAgnOperation(string message)
    {
        progressBar1.Style = ProgressBarStyle.Blocks;
        // Minimum and Maximum are set before Value, so Value 1 always falls inside the range after
        // the marquee style.
        progressBar1.Minimum = 0;
        progressBar1.Maximum = 1;
        progressBar1.Value = 1;

        progressBarTotal.Style = ProgressBarStyle.Blocks;
        progressBarTotal.Minimum = 0;
        progressBarTotal.Maximum = 1;
        progressBarTotal.Value = 1;

        lblProgress.Text = message;
        lblAvancetransfert.Text = message;

        if (_btnExportAgn != null) _btnExportAgn.Enabled = true;
        if (_btnImportAgn != null) _btnImportAgn.Enabled = true;
    }

    /// <summary>
    /// With a report the result is the title, a blank line, then the report text under the heading
    /// "Rapport AGN". For example, "Export AGN terminé", two newlines, then that text.
    /// </summary>
    private static string BuildAgnReportMessage(string title, AgnPackageReport? report)
    {
        if (report == null) return title;
        return title + Environment.NewLine + Environment.NewLine + report.ToDisplayText("Rapport AGN");
    }

    private List<AlertProfileModel> _alertProfiles = new();
    private BindingList<AlertDestinationModel> _alertDestinations = new();
    private List<int> _deletedAlertDestinationIds = new();
    /// <summary>
    /// UpdateUiState treats a non-null _mp3Out as "MP3 playback busy" when setting the MP3 buttons.
    /// </summary>
    private NAudio.Wave.IWavePlayer? _mp3Out;
    private AudioFileReader? _mp3Reader;
    private string? _currentMp3Path;
    /// <summary>
    /// Read once, when the Form1 type is initialized, from the DORREZA entry in the application
    /// configuration. If that entry is absent, ConnectionStrings returns null and type
    /// initialization fails.
    /// </summary>
    private static readonly string AlertSqlConnectionString =
        System.Configuration.ConfigurationManager.ConnectionStrings["DORREZA"].ConnectionString;
    // ================= TTS PREVIEW =================
    private System.Speech.Synthesis.SpeechSynthesizer _previewSynth;
    private bool _isPreviewPlaying = false;

    // Carte
    private bool _mapReady;
    /// <summary>
    /// Reset to null every time a project is loaded, created or imported.
    /// </summary>
    private string? _selectedRuleId;
    private int? _selectedRoutePointOrder;
    private bool _routeEditMode = true;

    private readonly AgnPackageService _agnPackageService = new();

    private Button? _btnExportAgn;
    private Button? _btnImportAgn;
    private Button? _btnSelectAgnCover;

    // Simulation
    private System.Windows.Forms.Timer? _simTimer;
    private bool _simRunning;
    private int _simSegmentIndex;
    private double _simSegmentProgress;
    /// <summary>
    /// Simulated movement speed in metres per second.
    /// </summary>
    private double _simSpeedMps = 1.4;
    private HashSet<string> _simTriggeredRules = new();
    private DateTime _simAudioBusyUntil = DateTime.MinValue;
    private bool _simAutoCenterMap = true;

    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.GroupBox grpProject;
    private System.Windows.Forms.TextBox txtProjectFolder;
    private System.Windows.Forms.Button btnOpenProject;
    private System.Windows.Forms.Label lblProject;
    private System.Windows.Forms.GroupBox grpMp3;
    private System.Windows.Forms.ListBox lstMp3;
    private System.Windows.Forms.Button btnImportMp3;
    private System.Windows.Forms.Button btnSaveProject;
    private System.Windows.Forms.GroupBox grpSd;
    private System.Windows.Forms.ComboBox cbbDrive;
    private System.Windows.Forms.Button btnRefreshDrives;
    private System.Windows.Forms.Button btnExportSd;
    private System.Windows.Forms.Label lblSdInfo;
    private System.Windows.Forms.GroupBox grpMap;
    private Microsoft.Web.WebView2.WinForms.WebView2 webMap;
    private System.Windows.Forms.GroupBox grpTts;
    private System.Windows.Forms.TextBox txtTtsText;
    private System.Windows.Forms.ComboBox cbbVoices;
    private System.Windows.Forms.Label lblRate;
    private System.Windows.Forms.NumericUpDown nudRate;
    private System.Windows.Forms.Label lblVolume;
    private System.Windows.Forms.NumericUpDown nudVolume;
    private System.Windows.Forms.Button btnPreviewTts;
    private System.Windows.Forms.Button btnStopTts;
    private System.Windows.Forms.Button btnGenerateTts;
    private System.Windows.Forms.GroupBox grpPoints;
    private System.Windows.Forms.Label lblPointName;
    private System.Windows.Forms.TextBox txtPointName;
    private System.Windows.Forms.Label lblLat;
    private System.Windows.Forms.NumericUpDown nudLat;
    private System.Windows.Forms.Label lblLon;
    private System.Windows.Forms.NumericUpDown nudLon;
    private System.Windows.Forms.Label lblRadius;
    private System.Windows.Forms.NumericUpDown nudRadius;
    private System.Windows.Forms.Label lblMp3Assoc;
    private System.Windows.Forms.CheckedListBox clbMp3;
    private System.Windows.Forms.Button btnAddPoint;
    private System.Windows.Forms.Button btnApplyEdit;
    private System.Windows.Forms.ListBox lstRules;
    private System.Windows.Forms.Button btnDeletePoint;
    private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
    private System.Windows.Forms.Button btnSimStart;
    private System.Windows.Forms.Button btnSimStop;
    private System.Windows.Forms.Label lblSimStatus;
    private System.Windows.Forms.Panel panel1;
    private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
    private System.Windows.Forms.TableLayoutPanel tableLayoutPanel3;
    private System.Windows.Forms.TableLayoutPanel tableLayoutPanel4;
    private System.Windows.Forms.TableLayoutPanel tableLayoutPanel5;
    private System.Windows.Forms.Panel panel2;
    private System.Windows.Forms.Button btnChercher;
    private System.Windows.Forms.Panel panel3;
    private System.Windows.Forms.Button btnPlayMp3;
    private System.Windows.Forms.Button btnStopMp3;
    private System.Windows.Forms.Button button1;
    private System.Windows.Forms.Button button2;
    private System.Windows.Forms.Button btnDeleteMp3;
    private System.Windows.Forms.TableLayoutPanel tableLayoutPanel7;
    private System.Windows.Forms.Panel panel4;
    private System.Windows.Forms.TableLayoutPanel tableLayoutPanel8;
    private System.Windows.Forms.Panel panel5;
    private System.Windows.Forms.TableLayoutPanel tableLayoutPanel9;
    private System.Windows.Forms.GroupBox groupBox1;
    private System.Windows.Forms.Label lblGain;
    private System.Windows.Forms.NumericUpDown nudTtsGain;
    private System.Windows.Forms.Button btnBoostMp3;
    private System.Windows.Forms.Button btnEnvoyerProjet;
    private System.Windows.Forms.ProgressBar progressBar1;
    private System.Windows.Forms.Label lblProgress;
    private System.Windows.Forms.GroupBox groupBox2;
    private System.Windows.Forms.TabControl tabControl1;
    private System.Windows.Forms.TabPage TPpersonnel;
    private System.Windows.Forms.TabPage TPsystem;
    private System.Windows.Forms.ListBox lstMp3System;
    private System.Windows.Forms.ProgressBar progressBarTotal;
    private System.Windows.Forms.Label lblAvancetransfert;
    private System.Windows.Forms.Panel panel7;
    private System.Windows.Forms.Button btnBoostMp3System;
    private System.Windows.Forms.Button btnPlayMp3System;
    private System.Windows.Forms.Button btnStopMp3System;
    private System.Windows.Forms.Panel panel8;
    private System.Windows.Forms.Button btnImportSystemMp3;
    private System.Windows.Forms.Button btnRemplaceMp3System;
    private System.Windows.Forms.Panel panel9;
    private System.Windows.Forms.Label lblmodemap;
    private System.Windows.Forms.Button btnModePoints;
    private System.Windows.Forms.Button btnModeRoute;
    private System.Windows.Forms.TableLayoutPanel tableLayoutPanel6;
    private System.Windows.Forms.Panel panel10;
    private System.Windows.Forms.Button btnRouteClear;
    private System.Windows.Forms.Button btnRouteUndo;
    private System.Windows.Forms.Label lblRouteLength;
    private System.Windows.Forms.Button btnImportGpx;
    private System.Windows.Forms.ComboBox CBBsimSpeedMps;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.NumericUpDown numSimSpeedX;
    private System.Windows.Forms.Label lblRouteEta;
    private System.Windows.Forms.Button btnDeleteSelectedRoutePoint;
    private System.Windows.Forms.Button btnExportGpx;
    private System.Windows.Forms.TabControl tabControl2;
    private System.Windows.Forms.TabPage tabPage1;
    private System.Windows.Forms.TabPage tabPage2;
    private System.Windows.Forms.TabPage tabPage3;
    private System.Windows.Forms.Button btnGestionSecoursAlertes;
    private System.Windows.Forms.TextBox txtLog;
    private System.Windows.Forms.Label lblTenant;
    private System.Windows.Forms.Button btnCreateProject;

    /// <summary>
    /// InitializeComponent must come first, because the AGN buttons are added to grpProject.
    /// Removable drives are refreshed before UpdateUiState because SD export is enabled only when
    /// cbbDrive has at least one item.
    /// </summary>
    public Form1()
    {
        InitializeComponent();
        InitializeAgnControls();
        _alertService = new AlertService(AlertSqlConnectionString);

        // Rayon : preview dynamique autour du point courant
        nudRadius.ValueChanged += (_, _) => PreviewRadiusOnMap();
        // Latitude, longitude and radius changes all redraw the radius preview, so the circle
        // follows every edit.
        nudLat.ValueChanged += (_, _) => PreviewRadiusOnMap();
        nudLon.ValueChanged += (_, _) => PreviewRadiusOnMap();

        btnApplyEdit.Enabled = false;
        btnStopTts.Enabled = false;

        InitWebMap();

        RefreshRemovableDrives();
        UpdateUiState();
        // Set last, after the map and the drives have been initialized.
        CBBsimSpeedMps.SelectedIndex = 1;
    }

    // ==========================================================
    // Projet
    // ==========================================================

    private void OpenOrCreateProject()
    {
        // Loads the folder typed in txtProjectFolder, offering to create it if it is missing. The
        // project is saved with a backup right after the UI is populated, and any exception is
        // shown in one error box.
        try
        {
            var folder = txtProjectFolder.Text?.Trim();
            if (string.IsNullOrWhiteSpace(folder))
            {
                MessageBox.Show("Saisis un dossier de projet.");
                return;
            }

            if (!Directory.Exists(folder))
            {
                var res = MessageBox.Show("Le dossier n'existe pas.\r\nCréer ce projet ?\r\n\r\n" + folder,
                    "Créer projet", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (res != DialogResult.Yes) return;
                Directory.CreateDirectory(folder);
            }

            _project = ProjectStore.Load(folder);
            // Turns a null result from ProjectStore.Load into an exception, which the catch below
            // displays.
            if (_project is null) throw new Exception("Le projet n'a pas pu être chargé ou créé.");

            lblProject.Text = $"Projet: {_project.Name} | ID: {_project.ProjectId} | Dossier: {_project.ProjectFolder}";
            lblTenant.Text = (_project.TenantCode ?? "DEFAULT");
            LoadVoices();
            EnsureSystemSoundFiles();
            RefreshMp3List();
            RefreshMp3Checklist();
            RefreshSystemMp3List();
            RefreshRulesList();
            _selectedRuleId = null;
            btnApplyEdit.Enabled = false;
            PushProjectToMap();
            PushRouteToMap(fitToBounds: true);
            UpdateUiState();
            // Saved only after every refresh step succeeded. An exception in an earlier step
            // leaves _project set but unsaved.
            ProjectStore.Save(_project, createBackup: true);

            MessageBox.Show("Projet chargé ✅");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Erreur projet");
        }
    }

    /// <summary>
    /// Does nothing without a project. Errors from the store are shown, not rethrown.
    /// </summary>
    private void SaveProject()
    {
        if (_project is null) return;

        try
        {
            ProjectStore.Save(_project, createBackup: true);
            MessageBox.Show("Projet sauvegardé ✅");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Erreur sauvegarde");
        }
    }

    /// <summary>
    /// Recomputes enabled states from _project, the drive list and the rule selection. Deleting a
    /// point needs both a project and a selected rule.
    /// </summary>
    private void UpdateUiState()
    {
        var hasProject = _project is not null;

        btnImportMp3.Enabled = hasProject;
        btnSaveProject.Enabled = hasProject;
        btnExportSd.Enabled = hasProject && cbbDrive.Items.Count > 0;

        if (_btnExportAgn != null) _btnExportAgn.Enabled = hasProject;
        // Import is always enabled, because it is the one way to get a project without a folder.
        if (_btnImportAgn != null) _btnImportAgn.Enabled = true;
        if (_btnSelectAgnCover != null) _btnSelectAgnCover.Enabled = hasProject;

        txtPointName.Enabled = hasProject;
        nudLat.Enabled = hasProject;
        nudLon.Enabled = hasProject;
        nudRadius.Enabled = hasProject;
        clbMp3.Enabled = hasProject;
        btnAddPoint.Enabled = hasProject;

        lstRules.Enabled = hasProject;
        btnDeletePoint.Enabled = hasProject && lstRules.SelectedIndex >= 0;

        UpdateTtsButtonsState();
        bool mp3Busy = _mp3Out != null;
        UpdateMp3ButtonsState(mp3Busy);
    }

    /// <summary>
    /// Copies each file named in SystemSounds.All from the application's Assets/system_mp3 folder
    /// into the project's system MP3 folder. It throws if the source folder or a source file is
    /// missing. Files are checked one at a time, so entries earlier in the list may already be
    /// copied when a later one is missing.
    /// </summary>
    private void EnsureSystemSoundFiles()
    {
        if (_project == null) return;

        var srcFolder = Path.Combine(AppContext.BaseDirectory, "Assets", "system_mp3");
        if (!Directory.Exists(srcFolder))
            throw new DirectoryNotFoundException("Dossier system_mp3 introuvable: " + srcFolder);

        var dstFolder = Mp3Manager.GetSystemMp3Folder(_project);
        Directory.CreateDirectory(dstFolder);

        // Only the file name from each tuple is used; the second element is ignored.
        foreach (var (file, _) in KayakAudioguide.Helpers.SystemSounds.All)
        {
            var src = Path.Combine(srcFolder, file);
            if (!File.Exists(src))
                throw new FileNotFoundException("Fichier système manquant: " + src);

            var dst = Path.Combine(dstFolder, file);
            // Existing files are never overwritten, so a project's replaced system sounds survive
            // a reload.
            if (!File.Exists(dst)) File.Copy(src, dst, overwrite: false);
        }
    }

    /// <summary>
    /// Refuses when project.json already exists in the folder, so an existing project is never
    /// replaced. It creates the folder if needed and hands whatever ProjectStore.Load returns to
    /// LoadProjectIntoUi, whose save writes the project to the folder.
    /// </summary>
    private void CreateProject()
    {
        try
        {
            var folder = txtProjectFolder.Text?.Trim();
            if (string.IsNullOrWhiteSpace(folder))
            {
                MessageBox.Show("Saisis ou sélectionne un dossier pour créer le projet.");
                return;
            }

            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            // Si un projet existe déjà, on refuse (sécurité)
            var jsonPath = ProjectStore.GetProjectJsonPath(folder);
            if (File.Exists(jsonPath))
            {
                MessageBox.Show("Un projet existe déjà dans ce dossier.");
                return;
            }

            var project = ProjectStore.Load(folder);

            LoadProjectIntoUi(project);

            MessageBox.Show("Projet créé ✅");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Erreur création projet");
        }
    }

    /// <summary>
    /// Opposite check to CreateProject: the folder and its project.json must already exist,
    /// otherwise a message is shown and nothing is loaded.
    /// </summary>
    private void OpenProject()
    {
        try
        {
            var folder = txtProjectFolder.Text?.Trim();
            if (string.IsNullOrWhiteSpace(folder))
            {
                MessageBox.Show("Saisis ou sélectionne un dossier de projet.");
                return;
            }

            if (!Directory.Exists(folder))
            {
                MessageBox.Show("Le dossier du projet n'existe pas.");
                return;
            }

            var jsonPath = ProjectStore.GetProjectJsonPath(folder);
            if (!File.Exists(jsonPath))
            {
                MessageBox.Show("Aucun projet existant trouvé dans ce dossier (project.json introuvable).");
                return;
            }

            var project = ProjectStore.Load(folder);

            LoadProjectIntoUi(project);

            MessageBox.Show("Projet chargé ✅");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Erreur ouverture projet");
        }
    }

    /// <summary>
    /// Throws ArgumentNullException on null before touching the UI. System sounds are copied before
    /// RefreshSystemMp3List, so that list shows them. If any step throws, _project is already
    /// replaced but the closing save is not reached.
    /// </summary>
    private void LoadProjectIntoUi(ProjectModel project)
    {
        _project = project ?? throw new ArgumentNullException(nameof(project));

        lblProject.Text = $"Projet: {_project.Name} | ID: {_project.ProjectId} | Dossier: {_project.ProjectFolder}";
        lblTenant.Text = (_project.TenantCode ?? "DEFAULT");
        LoadVoices();
        EnsureSystemSoundFiles();
        RefreshMp3List();
        RefreshMp3Checklist();
        RefreshSystemMp3List();
        RefreshRulesList();
        _selectedRuleId = null;
        btnApplyEdit.Enabled = false;
        PushProjectToMap();
        PushRouteToMap(fitToBounds: true);
        UpdateRouteLength();
        UpdateRouteEta();
        UpdateUiState();
        ProjectStore.Save(_project, createBackup: true);
    }




    /// <summary>
    /// Entries are sorted by File and shown as "file — title". RefreshMp3Checklist uses the same
    /// ordering, so the two lists have matching indexes.
    /// </summary>
    private void RefreshMp3List()
    {
        lstMp3.Items.Clear();
        if (_project is null) return;

        foreach (var a in _project.Audios.OrderBy(a => a.File))
            lstMp3.Items.Add($"{a.File} — {a.Title}");
    }

    private void RefreshMp3Checklist()
    {
        clbMp3.Items.Clear();
        if (_project is null) return;

        // Every entry starts unchecked; nothing here restores which MP3s belong to a rule.
        foreach (var a in _project.Audios.OrderBy(a => a.File))
            clbMp3.Items.Add($"{a.File} — {a.Title}", false);
    }

    /// <summary>
    /// Lists the .mp3 files actually present in the folder, not a model list. Names are sorted
    /// case-insensitively and the folder is created if absent.
    /// </summary>
    private void RefreshSystemMp3List()
    {
        lstMp3System.Items.Clear();
        if (_project == null) return;

        var dir = Mp3Manager.GetSystemMp3Folder(_project);
        Directory.CreateDirectory(dir); // au cas où

        foreach (var f in Directory.GetFiles(dir, "*.mp3", SearchOption.TopDirectoryOnly)
                                  .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase))
        {
            lstMp3System.Items.Add(Path.GetFileName(f));
        }
    }

    /// <summary>
    /// Imports each selected file through Mp3Manager, then saves and refreshes both lists once. If
    /// one file throws, the ones before it have already gone through Mp3Manager, but this call
    /// neither saves nor refreshes.
    /// </summary>
    private void ImportMp3()
    {
        if (_project is null) return;

        using var ofd = new OpenFileDialog
        {
            Title = "Importer MP3",
            Filter = "Fichiers MP3 (*.mp3)|*.mp3",
            Multiselect = true
        };

        if (ofd.ShowDialog() != DialogResult.OK) return;

        try
        {
            foreach (var src in ofd.FileNames)
                Mp3Manager.ImportMp3(_project, src, null);

            ProjectStore.Save(_project, createBackup: true);
            RefreshMp3List();
            RefreshMp3Checklist();
            MessageBox.Show("MP3 importés ✅");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Erreur import MP3");
        }
    }

    /// <summary>
    /// File names are matched case-insensitively. For example, deleting "b.mp3" turns a rule's
    /// ["a.mp3","B.mp3"] into ["a.mp3"]. Only rules of type "point" left with no MP3 are removed;
    /// other rule types keep an empty list. The changes stay in memory, since nothing here saves
    /// the project.
    /// </summary>
    private void DeleteMp3_RemoveEverywhere(string file)
    {
        if (_project is null) return;

        _project.Audios.RemoveAll(a => string.Equals(a.File, file, StringComparison.OrdinalIgnoreCase));

        foreach (var rule in _project.Rules)
        {
            if (rule.Mp3 != null)
                rule.Mp3 = rule.Mp3.Where(m => !string.Equals(m, file, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // Un point sans MP3 associé n'a plus de raison d'exister
        _project.Rules.RemoveAll(r => r.Type == "point" && (r.Mp3 == null || r.Mp3.Count == 0));

        // Deletes the file from the project's audio/mp3 folder only if it exists there, so a
        // missing file does not throw.
        var path = Path.Combine(_project.ProjectFolder, "audio", "mp3", file);
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>
    /// Removes only the Audios entry. Rule references and the file on disk are left as they are.
    /// </summary>
    private void DeleteMp3_RemoveFromProjectOnly(string file)
    {
        if (_project is null) return;

        _project.Audios.RemoveAll(a => string.Equals(a.File, file, StringComparison.OrdinalIgnoreCase));
    }
}
