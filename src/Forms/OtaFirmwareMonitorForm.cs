using System.ComponentModel;
using KayakAudioguide.Models;
using KayakAudioguide.Services;

namespace KayakAudioguide.Forms;

/// <summary>
/// OTA management: firmware versions (add, delete, assign to a module), OTA deployments (filter,
/// mark failed, cancel, reset, delete, details), per-module history and server configuration.
/// </summary>
internal sealed class OtaFirmwareMonitorForm : Form
{
    private const string Title = "Firmware OTA";
    private static readonly string[] StatusFilters = { "Toutes", "En attente", "En cours", "Reussies", "Echouees", "Annulees" };

    private readonly FirmwareVersionsRepository _repository;
    private readonly BindingList<FirmwareVersionModel> _versions = new();
    private readonly BindingList<OtaAssignmentMonitorModel> _assignments = new();
    private readonly BindingList<OtaAssignmentMonitorModel> _history = new();

    private readonly DataGridView _versionsGrid;
    private readonly DataGridView _assignmentsGrid;
    private readonly DataGridView _historyGrid;
    private readonly TextBox _txtCode = new() { Dock = DockStyle.Fill, MaxLength = 50 };
    private readonly TextBox _txtVersion = new() { Dock = DockStyle.Fill, MaxLength = 50 };
    private readonly ComboBox _cmbVariant = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _chkMandatory = new() { Text = "Mise a jour obligatoire", AutoSize = true };
    private readonly TextBox _txtFile = new() { Dock = DockStyle.Fill, ReadOnly = true };
    private readonly TextBox _txtUrl = new() { Dock = DockStyle.Fill, MaxLength = 500, PlaceholderText = "https://... (sinon URL publique OTA + fichier)" };
    private readonly TextBox _txtNotes = new() { Dock = DockStyle.Fill };
    private readonly TextBox _txtAssignImei = new() { Width = 160, PlaceholderText = "IMEI" };
    private readonly ComboBox _cmbStatusFilter = new() { Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _txtHistoryImei = new() { Width = 160, PlaceholderText = "IMEI (vide = tous)" };

    public OtaFirmwareMonitorForm(FirmwareVersionsRepository repository)
    {
        _repository = repository;
        Text = "Gestion Firmware OTA";
        StartPosition = FormStartPosition.CenterParent;
        Width = 1180;
        Height = 760;
        MinimumSize = new Size(900, 600);

        _versionsGrid = CreateGrid(_versions,
            (nameof(FirmwareVersionModel.Id), "N°", 5),
            (nameof(FirmwareVersionModel.FirmwareCode), "Code", 12),
            (nameof(FirmwareVersionModel.Version), "Version", 10),
            (nameof(FirmwareVersionModel.FirmwareVariant), "Variante", 9),
            (nameof(FirmwareVersionModel.IsMandatory), "Obligatoire", 8),
            (nameof(FirmwareVersionModel.BinUrl), "URL", 32),
            (nameof(FirmwareVersionModel.CreatedAtUtc), "Creee le (UTC)", 12),
            (nameof(FirmwareVersionModel.ReleaseNotes), "Notes", 20));
        var assignmentColumns = new[]
        {
            (nameof(OtaAssignmentMonitorModel.Id), "N°", 5f),
            (nameof(OtaAssignmentMonitorModel.Imei), "IMEI", 14f),
            (nameof(OtaAssignmentMonitorModel.FirmwareCode), "Firmware", 11f),
            (nameof(OtaAssignmentMonitorModel.Version), "Version", 9f),
            (nameof(OtaAssignmentMonitorModel.FirmwareVariant), "Variante", 8f),
            (nameof(OtaAssignmentMonitorModel.Status), "Statut", 10f),
            (nameof(OtaAssignmentMonitorModel.ProgressText), "Progression", 8f),
            (nameof(OtaAssignmentMonitorModel.RequestedAtUtc), "Demande (UTC)", 12f),
            (nameof(OtaAssignmentMonitorModel.CompletedAtUtc), "Fin (UTC)", 12f),
            (nameof(OtaAssignmentMonitorModel.ErrorMessage), "Erreur", 20f)
        };
        _assignmentsGrid = CreateGrid(_assignments, assignmentColumns);
        _historyGrid = CreateGrid(_history, assignmentColumns);
        _assignmentsGrid.CellDoubleClick += (_, e) => ShowDetails(_assignmentsGrid, e.RowIndex);
        _historyGrid.CellDoubleClick += (_, e) => ShowDetails(_historyGrid, e.RowIndex);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(BuildFirmwaresTab());
        tabs.TabPages.Add(BuildDeploymentsTab());
        tabs.TabPages.Add(BuildHistoryTab());
        tabs.TabPages.Add(BuildConfigurationTab());
        Controls.Add(tabs);

        Shown += async (_, _) =>
        {
            await LoadVersionsAsync();
            await LoadAssignmentsAsync();
        };
    }

    private TabPage BuildFirmwaresTab()
    {
        var add = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 4 };
        add.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        add.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        add.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        add.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        for (var i = 0; i < 4; i++)
        {
            add.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        }
        _cmbVariant.Items.AddRange(new object[] { "NORMAL", "SOS", "FULL" });
        _cmbVariant.SelectedIndex = 0;
        var filePanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        filePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        filePanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var browse = new Button { Text = "Parcourir...", AutoSize = true };
        browse.Click += (_, _) => BrowseFirmwareFile();
        filePanel.Controls.Add(_txtFile, 0, 0);
        filePanel.Controls.Add(browse, 1, 0);
        var addButton = new Button { Text = "Ajouter la version", AutoSize = true };
        addButton.Click += async (_, _) => await AddFirmwareAsync();
        AddField(add, "Code firmware", _txtCode, 0, 0);
        AddField(add, "Version", _txtVersion, 2, 0);
        AddField(add, "Variante", _cmbVariant, 0, 1);
        add.Controls.Add(_chkMandatory, 3, 1);
        AddField(add, "Fichier .bin", filePanel, 0, 2);
        AddField(add, "URL (optionnelle)", _txtUrl, 2, 2);
        AddField(add, "Notes", _txtNotes, 0, 3);
        add.Controls.Add(addButton, 3, 3);
        var group = new GroupBox { Text = "Ajouter une version firmware", Dock = DockStyle.Fill };
        group.Controls.Add(add);

        var actions = CreateActions(
            ("Rafraichir", LoadVersionsAsync),
            ("Supprimer la version", DeleteVersionAsync));
        actions.Controls.Add(new Label { Text = "Assigner la version selectionnee au module", AutoSize = true, Margin = new Padding(24, 11, 6, 0) });
        _txtAssignImei.Margin = new Padding(0, 7, 6, 0);
        actions.Controls.Add(_txtAssignImei);
        AddAction(actions, "Assigner", AssignAsync);

        return BuildPage("Firmwares", group, 160, _versionsGrid, actions);
    }

    private TabPage BuildDeploymentsTab()
    {
        var filters = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        filters.Controls.Add(new Label { Text = "Statut", AutoSize = true, Margin = new Padding(0, 11, 6, 0) });
        _cmbStatusFilter.Items.AddRange(StatusFilters);
        _cmbStatusFilter.SelectedIndex = 0;
        _cmbStatusFilter.Margin = new Padding(0, 7, 6, 0);
        _cmbStatusFilter.SelectedIndexChanged += async (_, _) => await LoadAssignmentsAsync();
        filters.Controls.Add(_cmbStatusFilter);
        AddAction(filters, "Rafraichir", LoadAssignmentsAsync);

        var actions = CreateActions(
            ("Details", () => { ShowDetails(_assignmentsGrid, _assignmentsGrid.CurrentRow?.Index ?? -1); return Task.CompletedTask; }),
            ("Marquer en echec", () => AssignmentActionAsync("Marquer en echec le deploiement", true,
                id => _repository.MarkAssignmentFailedAsync(id, "Marque en echec par " + Environment.UserName))),
            ("Annuler", () => AssignmentActionAsync("Annuler le deploiement", true, id => _repository.CancelAssignmentAsync(id))),
            ("Reinitialiser (PENDING)", () => AssignmentActionAsync("Remettre en attente le deploiement", false, id => _repository.ResetAssignmentToPendingAsync(id))),
            ("Supprimer", () => AssignmentActionAsync("Supprimer le deploiement", false, id => _repository.DeleteAssignmentAsync(id))));

        return BuildPage("Deploiements OTA", filters, 44, _assignmentsGrid, actions);
    }

    private TabPage BuildHistoryTab()
    {
        var filters = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        filters.Controls.Add(new Label { Text = "Module", AutoSize = true, Margin = new Padding(0, 11, 6, 0) });
        _txtHistoryImei.Margin = new Padding(0, 7, 6, 0);
        filters.Controls.Add(_txtHistoryImei);
        AddAction(filters, "Afficher l'historique", LoadHistoryAsync);
        var hint = new Label { Text = "Double-clic sur une ligne pour le detail.", Dock = DockStyle.Fill, ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleLeft };
        return BuildPage("Historique", filters, 44, _historyGrid, hint);
    }

    private static TabPage BuildConfigurationTab()
    {
        var server = FirmwareHttpServerService.Current;
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Padding = new Padding(24) };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (var i = 0; i < 3; i++)
        {
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        }
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var rows = new (string Label, string Value)[]
        {
            ("URL publique OTA", string.IsNullOrWhiteSpace(server.OtaPublicBaseUrl) ? "(non configuree : cle OtaPublicBaseUrl de App.config)" : server.OtaPublicBaseUrl),
            ("Depot firmware", server.RepositoryPath),
            ("Serveur local", string.IsNullOrWhiteSpace(server.LastStartupError)
                ? (server.IsRunning ? $"actif (port {server.Port})" : "arrete")
                : "indisponible : " + server.LastStartupError)
        };
        for (var i = 0; i < rows.Length; i++)
        {
            panel.Controls.Add(new Label { Text = rows[i].Label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, i);
            panel.Controls.Add(new TextBox { Text = rows[i].Value, Dock = DockStyle.Fill, ReadOnly = true }, 1, i);
        }

        var page = new TabPage("Configuration");
        page.Controls.Add(panel);
        return page;
    }

    private static TabPage BuildPage(string title, Control top, int topHeight, Control grid, Control bottom)
    {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(12) };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, topHeight));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        layout.Controls.Add(top, 0, 0);
        layout.Controls.Add(grid, 0, 1);
        layout.Controls.Add(bottom, 0, 2);
        var page = new TabPage(title);
        page.Controls.Add(layout);
        return page;
    }

    private static DataGridView CreateGrid(object dataSource, params (string Property, string Header, float Weight)[] columns)
    {
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            RowHeadersVisible = false,
            AutoGenerateColumns = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        foreach (var (property, header, weight) in columns)
        {
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = property,
                HeaderText = header,
                FillWeight = weight,
                DefaultCellStyle = new DataGridViewCellStyle { Format = property.EndsWith("Utc", StringComparison.Ordinal) ? "yyyy-MM-dd HH:mm" : string.Empty }
            });
        }
        grid.CellFormatting += (_, e) =>
        {
            if (e.Value is bool value)
            {
                e.Value = value ? "Oui" : "Non";
                e.FormattingApplied = true;
            }
        };
        grid.DataSource = dataSource;
        return grid;
    }

    private static void AddField(TableLayoutPanel panel, string label, Control control, int column, int row)
    {
        panel.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, column, row);
        panel.Controls.Add(control, column + 1, row);
    }

    private static FlowLayoutPanel CreateActions(params (string Text, Func<Task> Action)[] actions)
    {
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        foreach (var (text, action) in actions)
        {
            AddAction(panel, text, action);
        }
        return panel;
    }

    private static void AddAction(FlowLayoutPanel panel, string text, Func<Task> action)
    {
        var button = new Button { Text = text, AutoSize = true, Margin = new Padding(0, 7, 8, 0) };
        button.Click += async (_, _) =>
        {
            button.Enabled = false;
            try
            {
                await action();
            }
            finally
            {
                button.Enabled = true;
            }
        };
        panel.Controls.Add(button);
    }

    private static void Fill<T>(BindingList<T> list, IEnumerable<T> rows)
    {
        list.RaiseListChangedEvents = false;
        list.Clear();
        foreach (var row in rows)
        {
            list.Add(row);
        }
        list.RaiseListChangedEvents = true;
        list.ResetBindings();
    }

    private async Task LoadVersionsAsync()
    {
        try
        {
            Fill(_versions, await _repository.GetActiveFirmwareVersionsAsync());
        }
        catch (Exception ex)
        {
            MessageBox.Show("Chargement des firmwares impossible : " + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async Task LoadAssignmentsAsync()
    {
        try
        {
            Fill(_assignments, await _repository.GetOtaAssignmentsAsync(_cmbStatusFilter.SelectedItem as string));
        }
        catch (Exception ex)
        {
            MessageBox.Show("Chargement des deploiements impossible : " + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async Task LoadHistoryAsync()
    {
        try
        {
            var imei = _txtHistoryImei.Text.Trim();
            var rows = await _repository.GetOtaAssignmentsAsync();
            Fill(_history, rows.Where(a => imei.Length == 0 || a.Imei.Contains(imei, StringComparison.OrdinalIgnoreCase)).OrderByDescending(a => a.RequestedAtUtc));
        }
        catch (Exception ex)
        {
            MessageBox.Show("Chargement de l'historique impossible : " + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void BrowseFirmwareFile()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Choisir le fichier firmware",
            Filter = "Firmware (*.bin)|*.bin|Tous les fichiers (*.*)|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _txtFile.Text = dialog.FileName;
        }
    }

    /// <summary>
    /// With a file and no URL, the file is copied into the firmware repository (served by the local
    /// HTTP server) and published under the public OTA URL; with a URL, that URL is stored as is.
    /// The copy happens after the insert so a refused duplicate never overwrites a published file.
    /// </summary>
    private async Task AddFirmwareAsync()
    {
        var code = _txtCode.Text.Trim();
        var version = _txtVersion.Text.Trim();
        var variant = _cmbVariant.SelectedItem as string ?? "NORMAL";
        var sourceFile = _txtFile.Text.Trim();
        var url = _txtUrl.Text.Trim();
        if (code.Length == 0 || version.Length == 0)
        {
            MessageBox.Show("Le code firmware et la version sont obligatoires.", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (sourceFile.Length == 0 && url.Length == 0)
        {
            MessageBox.Show("Choisissez un fichier .bin ou saisissez l'URL du firmware.", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var fileName = url.Length > 0 ? url : FirmwareHttpServerService.BuildFirmwareFileName(code, version, variant);
        int id;
        try
        {
            id = await _repository.AddFirmwareVersionAsync(code, version, fileName, variant, url, _chkMandatory.Checked, _txtNotes.Text);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Ajout du firmware impossible : " + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            if (url.Length == 0)
            {
                var repository = FirmwareHttpServerService.Current.RepositoryPath;
                Directory.CreateDirectory(repository);
                File.Copy(sourceFile, Path.Combine(repository, fileName), true);
            }

            MessageBox.Show($"Version firmware #{id} ajoutee.", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Version firmware #{id} enregistree, mais copie du fichier dans le depot impossible : " + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        _txtVersion.Clear();
        _txtFile.Clear();
        _txtUrl.Clear();
        _txtNotes.Clear();
        _chkMandatory.Checked = false;
        await LoadVersionsAsync();
    }

    private async Task DeleteVersionAsync()
    {
        if (_versionsGrid.CurrentRow?.DataBoundItem is not FirmwareVersionModel firmware)
        {
            MessageBox.Show("Selectionnez une version firmware.", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (MessageBox.Show($"Supprimer la version {firmware.FirmwareCode} {firmware.Version} {firmware.FirmwareVariant} ?", Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        try
        {
            await _repository.DeleteFirmwareVersionAsync(firmware.Id);
            await LoadVersionsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Suppression impossible : " + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async Task AssignAsync()
    {
        var imei = _txtAssignImei.Text.Trim();
        if (_versionsGrid.CurrentRow?.DataBoundItem is not FirmwareVersionModel firmware || imei.Length == 0)
        {
            MessageBox.Show("Selectionnez une version firmware et saisissez l'IMEI du module.", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            var assignmentId = await _repository.AssignFirmwareToModuleAsync(imei, firmware.Id);
            MessageBox.Show($"Demande OTA #{assignmentId} creee pour le module {imei}.", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            _txtAssignImei.Clear();
            await LoadAssignmentsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Assignation impossible : " + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Runs one action on the selected deployment after confirmation. Mark failed and cancel are
    /// refused on a finished deployment (success, failure or cancellation).
    /// </summary>
    private async Task AssignmentActionAsync(string question, bool onlyUnfinished, Func<int, Task> action)
    {
        if (_assignmentsGrid.CurrentRow?.DataBoundItem is not OtaAssignmentMonitorModel row)
        {
            MessageBox.Show("Selectionnez un deploiement OTA.", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var finished = new[] { OtaAssignmentStatus.Success, OtaAssignmentStatus.Failed, OtaAssignmentStatus.Cancelled }
            .Contains(row.Status, StringComparer.OrdinalIgnoreCase);
        if (onlyUnfinished && finished)
        {
            MessageBox.Show($"Le deploiement #{row.Id} est deja termine ({row.Status}).", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (MessageBox.Show($"{question} #{row.Id} ({row.Imei}, {row.FirmwareCode} {row.Version}) ?", Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        try
        {
            await action(row.Id);
            await LoadAssignmentsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Operation impossible : " + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ShowDetails(DataGridView grid, int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= grid.Rows.Count || grid.Rows[rowIndex].DataBoundItem is not OtaAssignmentMonitorModel row)
        {
            return;
        }

        using var form = new OtaDetailsForm(row);
        form.ShowDialog(this);
    }
}
