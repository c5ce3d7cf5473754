/*
 * A WinForms dialog that shows the production record of one module, looked up by its IMEI,
 * together with its action history, and lets the user move the module to another production state.
 * The constructor builds the controls, and loading starts once the form is shown. Loading fetches
 * the module and its history from the repository, copies the record into read-only text boxes
 * keyed by label, and binds the history to the grid. Applying a state writes it through the
 * repository and then reloads, so the displayed state is re-read from the store instead of being
 * taken from the combo box. If the module is not found or loading throws, a message is shown and
 * the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using KayakAudioguide.Core;
using KayakAudioguide.Models;
using KayakAudioguide.Services;

namespace KayakAudioguide.Forms;

public sealed class ModuleDetailsDialog : Form
{
    private readonly string _imei;
    private readonly ModuleProductionRepository _repository;
    /// <summary>
    /// Text boxes keyed by the exact label strings built in BuildUi. LoadDataAsync and
    /// ApplyStateAsync index this dictionary with the same literals, so renaming a label without
    /// updating those lookups throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, TextBox> _fields = new();
    private readonly DataGridView _historyGrid = new();
    private readonly ComboBox _cmbChangeState = new();
    private readonly Button _btnApplyState = new();

    public ModuleDetailsDialog(string imei, ModuleProductionRepository repository)
    {
        _imei = imei;
        _repository = repository;
        Text = $"Fiche module - {imei}";
        StartPosition = FormStartPosition.CenterParent;
        Width = 1000;
        Height = 700;

        BuildUi();
        // Loading waits for Shown, which fires the first time the form is displayed, so the
        // message box and Close() in LoadDataAsync act on a visible form.
        Shown += async (_, _) => await LoadDataAsync();
    }

    private void BuildUi()
    {
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 300 };
        Controls.Add(split);

        var detailsPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        detailsPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        detailsPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var fieldsPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
        fieldsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240));
        fieldsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        string[] labels =
        {
            "IMEI", "Numéro série", "Type firmware", "Version firmware", "Modèle", "Batterie mV", "EtatProduction", "ProjectId", "DateDetection", "DateDerniereConnexionUtc", "Commentaire"
        };

        foreach (var label in labels)
        {
            // The post-increment returns the old count as the new row's index. For example, the
            // first label gets row 0 and RowCount becomes 1.
            var rowIndex = fieldsPanel.RowCount++;
            fieldsPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            fieldsPanel.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(6, 10, 6, 0) }, 0, rowIndex);
            var tb = new TextBox { ReadOnly = true, Dock = DockStyle.Top };
            fieldsPanel.Controls.Add(tb, 1, rowIndex);
            _fields[label] = tb;
        }

        var actionsPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
        actionsPanel.Controls.Add(new Label { Text = "Changer état", AutoSize = true, Padding = new Padding(0, 8, 0, 0) });
        _cmbChangeState.Width = 220;
        _cmbChangeState.DropDownStyle = ComboBoxStyle.DropDownList;
        // The choices are the ModuleStates.OrderedStates entries in their given order.
        // DropDownList forbids typed text, so SelectedItem is either one of these entries or null.
        _cmbChangeState.Items.AddRange(ModuleStates.OrderedStates.ToArray());
        actionsPanel.Controls.Add(_cmbChangeState);

        _btnApplyState.Text = "Appliquer état";
        _btnApplyState.Click += async (_, _) => await ApplyStateAsync();
        actionsPanel.Controls.Add(_btnApplyState);

        detailsPanel.Controls.Add(fieldsPanel, 0, 0);
        detailsPanel.Controls.Add(actionsPanel, 0, 1);

        split.Panel1.Controls.Add(detailsPanel);

        _historyGrid.Dock = DockStyle.Fill;
        _historyGrid.ReadOnly = true;
        _historyGrid.AllowUserToAddRows = false;
        _historyGrid.AllowUserToDeleteRows = false;
        _historyGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _historyGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _historyGrid.RowHeadersVisible = false;
        // With column generation off, only the five declared columns show. Each DataPropertyName
        // must match a property of the history items, or that column stays blank.
        _historyGrid.AutoGenerateColumns = false;
        _historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "DateAction", HeaderText = "DateAction" });
        _historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Action", HeaderText = "Action" });
        _historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Resultat", HeaderText = "Resultat" });
        _historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "VersionFirmware", HeaderText = "VersionFirmware" });
        _historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Detail", HeaderText = "Detail" });

        split.Panel2.Controls.Add(_historyGrid);
    }

    private async Task LoadDataAsync()
    {
        try
        {
            var module = await _repository.GetModuleByImeiAsync(_imei);
            // Both queries run one after the other, even when the module turns out to be missing.
            var history = await _repository.GetModuleHistoryAsync(_imei);

            if (module is null)
            {
                MessageBox.Show($"Module introuvable pour IMEI {_imei}", "Fiche module", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
                return;
            }

            _fields["IMEI"].Text = module.Imei;
            _fields["Numéro série"].Text = module.NumeroSerie ?? string.Empty;
            _fields["Type firmware"].Text = module.TypeFirmware ?? string.Empty;
            _fields["Version firmware"].Text = module.VersionFirmware ?? string.Empty;
            _fields["Modèle"].Text = module.Modele ?? string.Empty;
            _fields["Batterie mV"].Text = module.BatterieMv?.ToString() ?? string.Empty;
            _fields["EtatProduction"].Text = module.EtatProduction ?? string.Empty;
            // Only a state listed in OrderedStates is preselected. An empty or unlisted state
            // falls back to the first entry, which differs from the displayed state, so pressing
            // Apply would write that entry.
            if (!string.IsNullOrWhiteSpace(module.EtatProduction) && ModuleStates.OrderedStates.Contains(module.EtatProduction))
            {
                _cmbChangeState.SelectedItem = module.EtatProduction;
            }
            else if (_cmbChangeState.Items.Count > 0)
            {
                _cmbChangeState.SelectedIndex = 0;
            }
            _fields["ProjectId"].Text = module.ProjectId ?? string.Empty;
            _fields["DateDetection"].Text = module.DateDetection?.ToString("yyyy-MM-dd HH:mm:ss") ?? string.Empty;
            _fields["DateDerniereConnexionUtc"].Text = module.DateDerniereConnexionUtc?.ToString("yyyy-MM-dd HH:mm:ss") ?? string.Empty;
            _fields["Commentaire"].Text = module.Commentaire ?? string.Empty;

            // ToList gives the grid a materialized list to bind to.
            _historyGrid.DataSource = history.ToList();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Erreur chargement fiche module", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    private async Task ApplyStateAsync()
    {
        // SelectedItem is null when nothing is selected; the cast then yields null and the method
        // returns early.
        var newState = _cmbChangeState.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(newState))
        {
            return;
        }

        // The choice is compared with the state shown in the text box, ignoring case, so
        // re-selecting the current state makes no write.
        if (string.Equals(_fields["EtatProduction"].Text, newState, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            // The button stays disabled during the write and the reload, so a second click cannot
            // start an overlapping update. The finally block re-enables it even after a failure.
            _btnApplyState.Enabled = false;
            await _repository.SetModuleStateAsync(_imei, newState, null);
            // LoadDataAsync catches its own exceptions, so the catch below only reports failures
            // from SetModuleStateAsync.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Erreur changement état", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _btnApplyState.Enabled = true;
        }
    }
}
