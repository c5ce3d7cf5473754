/*
 * Loads every production module through the repository, keeps the full list in memory and shows a
 * filtered copy in a read-only grid. A load runs on construction, on the refresh button and on
 * each timer tick while auto-refresh is checked. Each load rebuilds the state and project
 * drop-downs from the fresh data and then reapplies the IMEI, state and project filters. Filtering
 * never queries the database again; it works only on the cached list. A double-click or the open
 * button shows a modal details dialog for the selected row's IMEI, and rows are coloured by
 * production state as their cells are formatted.
 */
using KayakAudioguide.Core;
using KayakAudioguide.Forms;
using KayakAudioguide.Models;
using KayakAudioguide.Services;

namespace KayakAudioguide.Screens;

public sealed class ParcModulesScreen : UserControl
{
    /// <summary>
    /// The "DORREZA" entry must exist in the application configuration, because its
    /// ConnectionString is read while the control is being constructed.
    /// </summary>
    private readonly ModuleProductionRepository _repository = new(System.Configuration.ConfigurationManager.ConnectionStrings["DORREZA"].ConnectionString);
    private readonly BindingSource _bindingSource = new();
    private readonly TextBox _txtSearchImei = new();
    private readonly ComboBox _cmbEtatProduction = new();
    private readonly ComboBox _cmbProjet = new();
    private readonly Button _btnRefresh = new();
    private readonly Button _btnOpenModule = new();
    private readonly CheckBox _chkAutoRefresh = new();
    private readonly DataGridView _grid = new();
    /// <summary>
    /// Ticks every 30000 ms (30 s), but only after the auto-refresh box is checked starts it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _autoRefreshTimer = new() { Interval = 30000 };
    /// <summary>
    /// Unfiltered result of the last successful load. It is replaced as a whole, so a failed load
    /// leaves the previous list in place.
    /// </summary>
    private List<ModuleDetails> _allModules = [];
    /// <summary>
    /// Compared by value in PopulateFilterLists and ApplyFilters to mean "no state filter"; the
    /// project drop-down uses its own literal for the same purpose.
    /// </summary>
    private const string AllStatesLabel = "(Tous états)";

    public ParcModulesScreen()
    {
        BuildUi();
        WireEvents();
        // Disposing the timer stops it, so a closed screen no longer queries the database.
        Disposed += (_, _) => _autoRefreshTimer.Dispose();
        // Not awaited. LoadModulesAsync reports its own errors in a message box, so the first load
        // can show an error before the screen appears.
        _ = LoadModulesAsync();
    }

    private void BuildUi()
    {
        Dock = DockStyle.Fill;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
        };
        // The first row sizes itself to the filter bar, and the grid row takes all remaining
        // height.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var filtersPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = true,
            Padding = new Padding(8),
        };

        _txtSearchImei.Width = 220;
        _txtSearchImei.PlaceholderText = "Recherche IMEI";

        _cmbEtatProduction.Width = 180;
        // DropDownList blocks typed text, so SelectedItem is always one of the strings added to
        // Items.
        _cmbEtatProduction.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbEtatProduction.Items.Add(AllStatesLabel);
        _cmbEtatProduction.SelectedIndex = 0;

        _cmbProjet.Width = 220;
        _cmbProjet.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbProjet.Items.Add("(Tous projets)");
        _cmbProjet.SelectedIndex = 0;

        _btnRefresh.Text = "Actualiser";
        _btnOpenModule.Text = "Ouvrir fiche module";

        _chkAutoRefresh.Text = "Rafraîchissement auto";
        _chkAutoRefresh.AutoSize = true;
        _chkAutoRefresh.Padding = new Padding(8, 8, 0, 0);

        filtersPanel.Controls.AddRange(
        [
            new Label { Text = "IMEI", AutoSize = true, Padding = new Padding(0, 8, 0, 0) },
            _txtSearchImei,
            new Label { Text = "Etat", AutoSize = true, Padding = new Padding(12, 8, 0, 0) },
            _cmbEtatProduction,
            new Label { Text = "Projet", AutoSize = true, Padding = new Padding(12, 8, 0, 0) },
            _cmbProjet,
            _btnRefresh,
            _btnOpenModule,
            _chkAutoRefresh,
        ]);

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        // Only the columns added below are shown, each bound to the property named in its
        // DataPropertyName.
        _grid.AutoGenerateColumns = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.RowHeadersVisible = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

        AddColumn("Imei", "IMEI");
        AddColumn("NumeroSerie", "NumeroSerie");
        AddColumn("TypeFirmware", "TypeFirmware");
        AddColumn("VersionFirmware", "VersionFirmware");
        AddColumn("Modele", "Modele");
        AddColumn("EtatProduction", "EtatProduction");
        AddColumn("ProjectId", "ProjectId");
        AddColumn("BatterieMv", "BatterieMv");
        AddColumn("DateDerniereConnexionUtc", "DateDerniereConnexionUtc");
        // The text of this column comes from Grid_CellFormatting, which detects it by this
        // property name.
        AddColumn("DernierContact", "Dernier contact");
        AddColumn("DateDetection", "DateDetection");
        AddColumn("Commentaire", "Commentaire");
        _grid.DataSource = _bindingSource;

        layout.Controls.Add(filtersPanel, 0, 0);
        layout.Controls.Add(_grid, 0, 1);
        Controls.Add(layout);
    }

    private void AddColumn(string property, string title)
    {
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = property,
            HeaderText = title,
            ReadOnly = true,
        });
    }

    private void WireEvents()
    {
        _btnRefresh.Click += async (_, _) => await LoadModulesAsync();
        _btnOpenModule.Click += (_, _) => OpenSelectedModuleDetails();
        _grid.CellDoubleClick += (_, _) => OpenSelectedModuleDetails();
        _grid.CellFormatting += Grid_CellFormatting;
        _txtSearchImei.TextChanged += (_, _) => ApplyFilters();
        _cmbEtatProduction.SelectedIndexChanged += (_, _) => ApplyFilters();
        _cmbProjet.SelectedIndexChanged += (_, _) => ApplyFilters();

        _chkAutoRefresh.CheckedChanged += (_, _) =>
        {
            if (_chkAutoRefresh.Checked) _autoRefreshTimer.Start();
            else _autoRefreshTimer.Stop();
        };

        _autoRefreshTimer.Tick += async (_, _) =>
        {
            // Skips the load if the box was unchecked after the tick was already raised.
            if (!_chkAutoRefresh.Checked) return;
            await LoadModulesAsync();
        };
    }

    private async Task LoadModulesAsync()
    {
        try
        {
            // Locks the filters and buttons while awaiting; the finally block re-enables them even
            // when the query throws.
            SetUiEnabled(false);
            var modules = await _repository.GetAllModulesAsync();
            _allModules = modules.ToList();
            // The list is already replaced, so selection changes raised while the combos are
            // rebuilt filter the new data. The explicit ApplyFilters call still runs for the case
            // where the selection did not change.
            PopulateFilterLists();
            ApplyFilters();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Impossible de charger le parc modules depuis la base SQL de production.\nVérifie la connectivité réseau et la configuration SQL utilisée par l'export automatique.\n\n{ex.Message}",
                "Parc modules - Erreur SQL",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            SetUiEnabled(true);
        }
    }

    private void PopulateFilterLists()
    {
        // The selections are captured before Items.Clear and restored only if the value still
        // exists. For example, if "HS" was selected and no module is in that state any more, the
        // combo falls back to the all-states label. A null previous value also falls back.
        var previousState = _cmbEtatProduction.SelectedItem as string;
        var previousProject = _cmbProjet.SelectedItem as string;

        _cmbEtatProduction.Items.Clear();
        _cmbEtatProduction.Items.Add(AllStatesLabel);
        // States are deduplicated case-insensitively. Known states come first in
        // ModuleStates.OrderedStates order with their canonical spelling, followed by unknown
        // states sorted alphabetically in their first-seen spelling.
        var states = _allModules.Select(x => x.EtatProduction).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var state in KayakAudioguide.Core.ModuleStates.OrderedStates.Where(s => states.Contains(s, StringComparer.OrdinalIgnoreCase)))
            _cmbEtatProduction.Items.Add(state);
        foreach (var state in states.Where(s => !KayakAudioguide.Core.ModuleStates.OrderedStates.Contains(s, StringComparer.OrdinalIgnoreCase)).OrderBy(s => s))
            _cmbEtatProduction.Items.Add(state);

        _cmbProjet.Items.Clear();
        _cmbProjet.Items.Add("(Tous projets)");
        // Project ids are deduplicated with the default case-sensitive comparison, while
        // ApplyFilters matches them case-insensitively.
        foreach (var project in _allModules.Select(x => x.ProjectId).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x))
            _cmbProjet.Items.Add(project);

        _cmbEtatProduction.SelectedItem = _cmbEtatProduction.Items.Contains(previousState) ? previousState : AllStatesLabel;
        _cmbProjet.SelectedItem = _cmbProjet.Items.Contains(previousProject) ? previousProject : "(Tous projets)";
    }

    private void ApplyFilters()
    {
        IEnumerable<ModuleDetails> filtered = _allModules;

        // Trimmed, case-insensitive substring match: "  3521 " keeps every IMEI that contains
        // "3521".
        var imei = _txtSearchImei.Text.Trim();
        if (!string.IsNullOrWhiteSpace(imei))
            filtered = filtered.Where(x => x.Imei.Contains(imei, StringComparison.OrdinalIgnoreCase));

        if (_cmbEtatProduction.SelectedItem is string etat && etat != AllStatesLabel)
            filtered = filtered.Where(x => string.Equals(x.EtatProduction, etat, StringComparison.OrdinalIgnoreCase));

        if (_cmbProjet.SelectedItem is string projet && projet != "(Tous projets)")
            filtered = filtered.Where(x => string.Equals(x.ProjectId, projet, StringComparison.OrdinalIgnoreCase));

        // ToList hands the binding source a fixed snapshot instead of a deferred query that would
        // be re-run against _allModules.
        _bindingSource.DataSource = filtered.ToList();
    }

    private void OpenSelectedModuleDetails()
    {
        // Does nothing when no row is current or the row has a blank IMEI.
        if (_grid.CurrentRow?.DataBoundItem is not ModuleDetails selected || string.IsNullOrWhiteSpace(selected.Imei))
            return;

        // The dialog reuses this screen's repository and is disposed once the modal ShowDialog
        // call returns.
        using var dialog = new ModuleDetailsDialog(selected.Imei, _repository);
        dialog.ShowDialog(this);
    }

    private static void Grid_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Negative row indexes are header cells and have no bound item.
        if (sender is not DataGridView grid || e.RowIndex < 0) return;
        if (grid.Rows[e.RowIndex].DataBoundItem is not ModuleDetails item) return;

        if (grid.Columns[e.ColumnIndex].DataPropertyName == "DernierContact")
        {
            // Only the displayed value changes; the relative text is computed from the UTC
            // last-connection date at each repaint.
            e.Value = KayakAudioguide.Helpers.UtcRelativeTimeFormatter.FormatRelativeUtc(item.DateDerniereConnexionUtc);
        }

        // Constant patterns compare exactly and case-sensitively, unlike the filters, so a state
        // spelled differently or unknown gets a white row.
        var color = item.EtatProduction switch
        {
            ModuleStates.DetecteUsb => Color.Moccasin,
            ModuleStates.EnProduction => Color.LightYellow,
            ModuleStates.ProductionOk => Color.PaleGreen,
            ModuleStates.PretEnStock => Color.LightGreen,
            ModuleStates.AffecteProjet => Color.LightBlue,
            ModuleStates.EnService => Color.PaleTurquoise,
            ModuleStates.HorsLigne => Color.Gainsboro,
            ModuleStates.RetourSav => Color.Plum,
            ModuleStates.ErreurProduction => Color.LightCoral,
            ModuleStates.Hs => Color.DarkRed,
            ModuleStates.Recycle => Color.DimGray,
            _ => Color.White,
        };

        // Applied at every cell format, so a row's colour follows its item's current state
        // whenever it is repainted.
        grid.Rows[e.RowIndex].DefaultCellStyle.BackColor = color;
        // White text keeps the two dark backgrounds readable.
        grid.Rows[e.RowIndex].DefaultCellStyle.ForeColor = item.EtatProduction is ModuleStates.Hs or ModuleStates.Recycle
            ? Color.White
            : Color.Black;
    }

    private void SetUiEnabled(bool enabled)
    {
        _txtSearchImei.Enabled = enabled;
        _cmbEtatProduction.Enabled = enabled;
        _cmbProjet.Enabled = enabled;
        _btnRefresh.Enabled = enabled;
        _btnOpenModule.Enabled = enabled;
        _chkAutoRefresh.Enabled = enabled;
        // The grid is disabled too, so a double-click cannot open a dialog while a load is in
        // progress.
        _grid.Enabled = enabled;
    }
}
