/*
 * Main window that holds the single ProjectSession and opens its wizard screens. A screen is built
 * on the first visit to its step, then kept, and switching steps only toggles visibility. When the
 * session's project changes, every screen built so far that implements IProjectAwareScreen loads
 * or clears it, and step buttons that need a project are enabled or disabled. Saving and exporting
 * first make those screens commit their edits into the project. Menu actions run through RunAsync,
 * which logs failures and reports them in a message box.
 */
using KayakAudioguide.Core;
using KayakAudioguide.Legacy;
using KayakAudioguide.Models;
using KayakAudioguide.Screens;
using KayakAudioguide.Services;

namespace KayakAudioguide.Forms;

/// <summary>
/// Main window: the project session, the wizard steps and the entries to the other windows.
/// </summary>
public sealed class MainShellForm : Form
{
    private readonly ProjectSession _session = new();
    private readonly AgnPackageService _agnService = new();
    private readonly RecentProjectsService _recentProjects = new();
    /// <summary>
    /// List order sets the order of the sidebar buttons, and the first entry is shown when a
    /// project opens with no step yet displayed.
    /// </summary>
    private readonly List<WizardStep> _steps =
    [
        new("mp3", "2. MP3 / TTS", s => new Mp3TtsScreen(s)),
        new("carte", "4. Carte mode Points", s => new CartePointsScreen(s)),
        new("fin", "Fin de parcours", s => new EndRouteScreen(s, s.CurrentProject)),
        new("secours", "6. Secours", s => new SecoursAlertesScreen(s)),
        new("live", "Live modules", s => new LiveProjetScreen(s))
    ];
    /// <summary>
    /// Filled only by ShowStep, so screens never visited receive no project notifications.
    /// </summary>
    private readonly Dictionary<WizardStep, IWizardScreen> _screens = new();
    private readonly Dictionary<WizardStep, Button> _stepButtons = new();
    private readonly Panel _host = new() { Dock = DockStyle.Fill };
    private readonly ToolStripStatusLabel _lblStatus = new();
    private readonly ToolStripMenuItem _mnuRecent = new("Projets récents");
    private readonly ToolStripMenuItem _mnuRole = new();
    private WizardStep? _currentStep;

    public MainShellForm()
    {
        Text = "Audioguide Nomade";
        Size = new Size(1280, 820);
        StartPosition = FormStartPosition.CenterScreen;

        var stepsPanel = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 200, FlowDirection = FlowDirection.TopDown, Padding = new Padding(8) };
        foreach (var step in _steps)
        {
            var button = new Button { Text = step.Title, Width = 180, Height = 36 };
            // foreach gives each iteration its own step variable, so every button opens its own
            // step.
            button.Click += (_, _) => ShowStep(step);
            _stepButtons[step] = button;
            stepsPanel.Controls.Add(button);
        }

        var mnuProject = new ToolStripMenuItem("Projet");
        // Failures in these actions are logged and shown in a dialog, not raised to the menu
        // event.
        mnuProject.DropDownItems.Add("Nouveau projet...", null, async (_, _) => await RunAsync(NewProject));
        mnuProject.DropDownItems.Add("Ouvrir un dossier projet...", null, async (_, _) => await RunAsync(OpenProjectFolder));
        mnuProject.DropDownItems.Add("Ouvrir un fichier .agn...", null, async (_, _) => await RunAsync(OpenAgnFromDialogAsync));
        mnuProject.DropDownItems.Add(_mnuRecent);
        mnuProject.DropDownItems.Add("Enregistrer", null, async (_, _) => await RunAsync(SaveProjectAsync));
        mnuProject.DropDownItems.Add("Exporter en .agn...", null, (_, _) => ExportAgn());
        // Rebuilt each time the menu opens, so the list reflects the latest openings.
        mnuProject.DropDownOpening += (_, _) => FillRecentProjects();

        var mnuTools = new ToolStripMenuItem("Outils");
        mnuTools.DropDownItems.Add("Ancienne interface", null, (_, _) => new LegacyMainForm().Show(this));
        mnuTools.DropDownItems.Add("Parc modules", null, (_, _) => ShowInWindow(new ParcModulesScreen(), "Parc modules"));
        mnuTools.DropDownItems.Add("Production modules", null, (_, _) => new ModuleProductionForm(_session).Show(this));
        mnuTools.DropDownItems.Add("Transfert multi-modules", null, (_, _) => new MultiModuleTransferForm(_session).Show(this));

        var mnuAdmin = new ToolStripMenuItem("Administration");
        mnuAdmin.DropDownItems.Add(_mnuRole);
        mnuAdmin.DropDownItems.Add("Tableau de bord admin", null, (_, _) => new AdminDashboardForm().Show(this));
        mnuAdmin.DropDownItems.Add("Recette V1", null, (_, _) => new RecetteV1Form().Show(this));
        _mnuRole.Click += (_, _) => ToggleRole();

        var menu = new MenuStrip();
        menu.Items.AddRange([mnuProject, mnuTools, mnuAdmin]);
        var status = new StatusStrip();
        status.Items.Add(_lblStatus);

        Controls.Add(_host);
        Controls.Add(stepsPanel);
        Controls.Add(menu);
        Controls.Add(status);
        MainMenuStrip = menu;

        _session.CurrentProjectChanged += (_, _) => OnProjectChanged();
        ApplicationRoleService.RoleChanged += OnRoleChanged;
        // RoleChanged is static and would keep calling this form after it closes without this
        // unsubscription.
        FormClosed += (_, _) => ApplicationRoleService.RoleChanged -= OnRoleChanged;
        // Sets the initial button states and status text before any project is open.
        OnProjectChanged();
        OnRoleChanged(null, EventArgs.Empty);
    }

    public ProjectSession Session => _session;

    /// <summary>
    /// The indexer cannot miss: _currentStep is set only after its screen has been stored.
    /// </summary>
    public IWizardScreen? CurrentScreen => _currentStep is null ? null : _screens[_currentStep];

    /// <summary>
    /// Shows a step, creating its screen on the first visit. Returns false when the step needs a
    /// project that is not open, or when the screen being left refuses.
    /// </summary>
    public bool ShowStep(WizardStep step)
    {
        if (step.RequiresProject && !_session.HasProject)
            return false;
        // The guard is asked only when switching to another step; choosing the current step again
        // never consults it.
        if (CurrentScreen is IWizardStepGuard guard && step != _currentStep && !guard.CanLeaveStep())
            return false;

        if (!_screens.TryGetValue(step, out var screen))
        {
            screen = step.CreateScreen(_session);
            var control = screen.AsControl();
            control.Dock = DockStyle.Fill;
            _host.Controls.Add(control);
            _screens[step] = screen;
        }

        // Exactly one screen stays visible; the others keep their state while hidden.
        foreach (var pair in _screens)
            pair.Value.AsControl().Visible = pair.Key == step;
        foreach (var pair in _stepButtons)
            pair.Value.Font = new Font(pair.Value.Font, pair.Key == step ? FontStyle.Bold : FontStyle.Regular);
        _currentStep = step;
        return true;
    }

    public IReadOnlyList<WizardStep> Steps => _steps;

    private void OnProjectChanged()
    {
        var project = _session.CurrentProject;
        // Only screens already built are notified; a screen built later gets the session at
        // creation.
        foreach (var screen in _screens.Values.OfType<IProjectAwareScreen>())
        {
            if (project is null)
                screen.ClearProject();
            else
                screen.LoadProject(project);
        }

        foreach (var pair in _stepButtons)
            pair.Value.Enabled = !pair.Key.RequiresProject || project is not null;
        UpdateStatus();
        // Only the first project opened selects a step automatically; later changes keep the
        // current step.
        if (project is not null && _currentStep is null)
            ShowStep(_steps[0]);
    }

    private void OnRoleChanged(object? sender, EventArgs e)
    {
        _mnuRole.Text = ApplicationRoleService.IsAdmin ? "Revenir en mode client" : "Passer en mode administrateur...";
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        var project = _session.CurrentProject;
        // The path shown is the current .agn file, or the project folder when the project has
        // none.
        _lblStatus.Text = $"Mode : {ApplicationRoleService.DisplayMode}   |   Projet : " +
                          (project is null ? "aucun" : project.Name + " (" + (_session.CurrentAgnFilePath ?? project.ProjectFolder) + ")");
    }

    private void ToggleRole()
    {
        // Leaving admin mode needs no confirmation; entering it asks for a login and password.
        if (ApplicationRoleService.IsAdmin)
        {
            ApplicationRoleService.SwitchToClient();
            return;
        }

        var login = new TextBox { Width = 220 };
        var password = new TextBox { Width = 220, UseSystemPasswordChar = true };
        if (!AskFields("Mode administrateur", ("Identifiant", login), ("Mot de passe", password)))
            return;

        if (!ApplicationRoleService.ValidateTemporaryAdminCredentials(login.Text, password.Text))
        {
            MessageBox.Show(this, "Identifiant ou mot de passe incorrect.", "Mode administrateur", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        ApplicationRoleService.SwitchToAdmin();
    }

    private void NewProject()
    {
        var name = new TextBox { Width = 260 };
        // Cancel and a blank name both abort before any folder is checked.
        if (!AskFields("Nouveau projet", ("Nom du projet", name)) || string.IsNullOrWhiteSpace(name.Text))
            return;

        var folder = Path.Combine(AgnProjectFileService.ProjectsRoot, AgnProjectFileService.SanitizeFileName(name.Text.Trim()));
        // A missing or empty folder is accepted; only a folder with content is refused.
        if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
        {
            MessageBox.Show(this, "Un projet existe déjà dans " + folder, "Nouveau projet", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The .agn path is cleared before the project is set, so handlers of the change see a
        // project with no .agn.
        _session.SetCurrentAgnFilePath(null);
        _session.SetCurrentProject(AgnProjectFileService.CreateSkeleton(folder, name.Text));
    }

    private void OpenProjectFolder()
    {
        using var dialog = new FolderBrowserDialog { Description = "Dossier du projet", SelectedPath = AgnProjectFileService.ProjectsRoot };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        var project = ProjectStore.Load(dialog.SelectedPath);
        _session.SetCurrentAgnFilePath(null);
        _session.SetCurrentProject(project);
    }

    private async Task OpenAgnFromDialogAsync()
    {
        using var dialog = new OpenFileDialog { Filter = "Fichier Audioguide (*.agn)|*.agn", InitialDirectory = AgnProjectFileService.ExportsRoot };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            await OpenAgnAsync(dialog.FileName);
    }

    public async Task OpenAgnAsync(string agnPath)
    {
        var project = await _agnService.LoadProjectFromAgnAsync(agnPath);
        _session.SetCurrentProject(project, agnPath);
        // Reached only when loading succeeded; a failed load throws before the recent list
        // changes.
        _recentProjects.AddOrUpdate(agnPath, project.Name);
    }

    /// <summary>
    /// Screens write their edits back, the project is saved, and the .agn is rebuilt when the
    /// project came from one.
    /// </summary>
    public async Task SaveProjectAsync()
    {
        var project = _session.CurrentProject;
        if (project is null)
            return;

        // Screens write their edits first, otherwise the store would save the project without
        // them.
        foreach (var screen in _screens.Values.OfType<IProjectAwareScreen>())
            screen.CommitToProject();
        ProjectStore.Save(project);
        AgnProjectFileService.BuildProjectDataFiles(project);

        // A project opened from a folder or created here is saved without rebuilding an .agn.
        if (_session.HasAgnProject)
        {
            await _agnService.CreateAgnAsync(project.ProjectFolder, _session.CurrentAgnFilePath);
            _recentProjects.AddOrUpdate(_session.CurrentAgnFilePath, project.Name);
        }

        _lblStatus.Text = "Projet enregistré : " + project.Name;
    }

    private void ExportAgn()
    {
        var project = _session.CurrentProject;
        if (project is null)
            return;

        // The export wizard receives the project with the screens' current edits.
        foreach (var screen in _screens.Values.OfType<IProjectAwareScreen>())
            screen.CommitToProject();
        using var wizard = new AgnExportWizardForm(project);
        if (wizard.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(wizard.ExportedAgnPath))
            return;

        // Records the exported file as the session's current .agn and refreshes the status line to
        // show it.
        _session.SetCurrentAgnFilePath(wizard.ExportedAgnPath);
        _recentProjects.AddOrUpdate(wizard.ExportedAgnPath, project.Name);
        UpdateStatus();
    }

    private void FillRecentProjects()
    {
        _mnuRecent.DropDownItems.Clear();
        foreach (var entry in _recentProjects.GetExistingProjects())
            _mnuRecent.DropDownItems.Add($"{entry.Name} — {entry.FolderDisplay} ({entry.LastOpenedDisplay})", null,
                async (_, _) => await RunAsync(() => OpenAgnAsync(entry.AgnPath)));
        // The menu stays disabled when no recent project exists.
        _mnuRecent.Enabled = _mnuRecent.DropDownItems.Count > 0;
    }

    /// <summary>
    /// Wraps a synchronous action as a completed task so it shares the same error handling.
    /// </summary>
    private Task RunAsync(Action action) => RunAsync(() => { action(); return Task.CompletedTask; });

    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            // Exceptions thrown by the action are logged and shown here and never propagate to the
            // caller.
            await action();
        }
        catch (Exception ex)
        {
            Logger.Error("[SHELL] " + ex);
            MessageBox.Show(this, ex.Message, "Audioguide Nomade", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ShowInWindow(Control content, string title)
    {
        var window = new Form { Text = title, Size = new Size(1100, 700), StartPosition = FormStartPosition.CenterParent };
        content.Dock = DockStyle.Fill;
        window.Controls.Add(content);
        // Opened modeless and owned by this form.
        window.Show(this);
    }

    private bool AskFields(string title, params (string Label, TextBox Box)[] fields)
    {
        using var dialog = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(10), Dock = DockStyle.Fill };
        // Each field takes one row: its label in the first column, its box in the second.
        foreach (var (label, box) in fields)
        {
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            layout.Controls.Add(box);
        }

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Annuler", DialogResult = DialogResult.Cancel };
        layout.Controls.Add(ok);
        layout.Controls.Add(cancel);
        dialog.Controls.Add(layout);
        // Enter confirms and Escape cancels; only OK returns true, and the callers then read the
        // boxes.
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        return dialog.ShowDialog(this) == DialogResult.OK;
    }
}
