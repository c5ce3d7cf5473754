using System.ComponentModel;
using System.Diagnostics;
using KayakAudioguide.Core;
using KayakAudioguide.Models;
using KayakAudioguide.Services;

namespace KayakAudioguide.Forms;

/// <summary>
/// After-sales (SAV) tickets of one module: list, create, update, close and PDF report. A new
/// ticket puts the module in RETOUR_SAV. Changes are logged as SAV_CREATED, SAV_UPDATED and
/// SAV_CLOSED; HasChanges tells the caller to reload.
/// </summary>
internal sealed class ModuleSavForm : Form
{
    private const string Title = "SAV module";

    private readonly ModuleFleetModel _module;
    private readonly ModuleSavRepository _savRepository;
    private readonly ModulesRepository _modulesRepository;
    private readonly SystemEventsRepository _systemEventsRepository;
    private readonly BindingList<ModuleSavTicketModel> _tickets = new();
    private int? _editingId;

    private readonly DataGridView _grid = new();
    private readonly Label _lblEditor = new() { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
    private readonly ComboBox _cmbStatut = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _txtMotif = new() { Dock = DockStyle.Fill, MaxLength = 200 };
    private readonly TextBox _txtTechnicien = new() { Dock = DockStyle.Fill, MaxLength = 100 };
    private readonly TextBox _txtDescription = CreateMultiline();
    private readonly TextBox _txtDiagnostic = CreateMultiline();
    private readonly TextBox _txtAction = CreateMultiline();
    private readonly Button _btnNew = new() { Text = "Nouveau ticket", AutoSize = true };
    private readonly Button _btnSave = new() { Text = "Enregistrer", AutoSize = true };
    private readonly Button _btnClose = new() { Text = "Cloturer le ticket", AutoSize = true };
    private readonly Button _btnReport = new() { Text = "Rapport SAV PDF", AutoSize = true };

    public ModuleSavForm(ModuleFleetModel module, ModuleSavRepository savRepository, ModulesRepository modulesRepository, SystemEventsRepository systemEventsRepository)
    {
        _module = module;
        _savRepository = savRepository;
        _modulesRepository = modulesRepository;
        _systemEventsRepository = systemEventsRepository;

        Text = "SAV - " + module.DisplayName;
        StartPosition = FormStartPosition.CenterParent;
        Width = 1000;
        Height = 760;
        MinimumSize = new Size(820, 620);

        BuildUi();
        StartNewTicket();
        _grid.SelectionChanged += (_, _) => ShowSelectedTicket();
        _btnNew.Click += (_, _) => StartNewTicket();
        _btnSave.Click += async (_, _) => await SaveTicketAsync();
        _btnClose.Click += async (_, _) => await CloseTicketAsync();
        _btnReport.Click += (_, _) => GenerateReport();
        Shown += async (_, _) => await LoadTicketsAsync(null);
    }

    public bool HasChanges { get; private set; }

    private static TextBox CreateMultiline() => new() { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };

    private void BuildUi()
    {
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(14) };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));

        root.Controls.Add(new Label
        {
            Text = $"{_module.DisplayName} - {_module.Imei} - serie : {_module.NumeroSerieDisplay}",
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 14, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.RowHeadersVisible = false;
        _grid.AutoGenerateColumns = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.DataSource = _tickets;
        foreach (var (property, header, weight) in new[]
        {
            (nameof(ModuleSavTicketModel.Id), "N°", 6f),
            (nameof(ModuleSavTicketModel.DateCreationDisplay), "Ouvert le", 16f),
            (nameof(ModuleSavTicketModel.Statut), "Statut", 12f),
            (nameof(ModuleSavTicketModel.MotifDisplay), "Motif", 34f),
            (nameof(ModuleSavTicketModel.TechnicienDisplay), "Technicien", 14f),
            (nameof(ModuleSavTicketModel.DateClotureDisplay), "Cloture le", 16f)
        })
        {
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = header, FillWeight = weight });
        }
        root.Controls.Add(_grid, 0, 1);
        root.Controls.Add(_lblEditor, 0, 2);

        var editor = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 4 };
        editor.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        editor.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        editor.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        editor.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        editor.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        editor.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        _cmbStatut.Items.AddRange(ModuleSavRepository.Statuts);
        AddField(editor, "Statut", _cmbStatut, 0, 0);
        AddField(editor, "Technicien", _txtTechnicien, 2, 0);
        AddField(editor, "Motif", _txtMotif, 0, 1);
        editor.SetColumnSpan(_txtMotif, 3);
        AddField(editor, "Description", _txtDescription, 0, 2);
        AddField(editor, "Diagnostic", _txtDiagnostic, 2, 2);
        AddField(editor, "Action realisee", _txtAction, 0, 3);
        editor.SetColumnSpan(_txtAction, 3);
        root.Controls.Add(editor, 0, 3);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var close = new Button { Text = "Fermer", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(close);
        buttons.Controls.Add(_btnReport);
        buttons.Controls.Add(_btnClose);
        buttons.Controls.Add(_btnSave);
        buttons.Controls.Add(_btnNew);
        root.Controls.Add(buttons, 0, 4);
        CancelButton = close;

        Controls.Add(root);
    }

    private static void AddField(TableLayoutPanel panel, string label, Control control, int column, int row)
    {
        panel.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = row >= 2 ? ContentAlignment.TopLeft : ContentAlignment.MiddleLeft }, column, row);
        panel.Controls.Add(control, column + 1, row);
    }

    private ModuleSavTicketModel? SelectedTicket => _editingId is null ? null : _tickets.FirstOrDefault(t => t.Id == _editingId);

    private void StartNewTicket()
    {
        _editingId = null;
        _grid.ClearSelection();
        _lblEditor.Text = "Nouveau ticket";
        _cmbStatut.SelectedItem = "OUVERT";
        _cmbStatut.Enabled = false;
        _txtMotif.Clear();
        _txtDescription.Clear();
        _txtDiagnostic.Clear();
        _txtAction.Clear();
        _txtTechnicien.Text = Environment.UserName;
        UpdateButtons();
    }

    private void ShowSelectedTicket()
    {
        if (_grid.CurrentRow?.DataBoundItem is not ModuleSavTicketModel ticket || !_grid.CurrentRow.Selected)
        {
            return;
        }

        _editingId = ticket.Id;
        _lblEditor.Text = $"Ticket #{ticket.Id} - {ticket.Statut}";
        _cmbStatut.Enabled = true;
        _cmbStatut.SelectedItem = ModuleSavRepository.Statuts.FirstOrDefault(s => string.Equals(s, ticket.Statut, StringComparison.OrdinalIgnoreCase)) ?? "OUVERT";
        _txtMotif.Text = ticket.Motif ?? string.Empty;
        _txtDescription.Text = ticket.Description ?? string.Empty;
        _txtDiagnostic.Text = ticket.Diagnostic ?? string.Empty;
        _txtAction.Text = ticket.ActionRealisee ?? string.Empty;
        _txtTechnicien.Text = ticket.Technicien ?? string.Empty;
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        var ticket = SelectedTicket;
        _btnClose.Enabled = ticket != null && !IsClosed(ticket);
        _btnReport.Enabled = ticket != null;
        _txtDiagnostic.Enabled = _txtAction.Enabled = ticket != null;
    }

    private static bool IsClosed(ModuleSavTicketModel ticket) => string.Equals(ticket.Statut, "CLOTURE", StringComparison.OrdinalIgnoreCase);

    private async Task LoadTicketsAsync(int? selectId)
    {
        try
        {
            var tickets = await _savRepository.GetTicketsForModuleAsync(_module.Imei);
            _tickets.RaiseListChangedEvents = false;
            _tickets.Clear();
            foreach (var ticket in tickets)
            {
                _tickets.Add(ticket);
            }
            _tickets.RaiseListChangedEvents = true;
            _tickets.ResetBindings();

            var index = selectId is null ? -1 : tickets.ToList().FindIndex(t => t.Id == selectId);
            if (index >= 0)
            {
                _grid.CurrentCell = _grid.Rows[index].Cells[0];
                _grid.Rows[index].Selected = true;
                ShowSelectedTicket();
            }
            else
            {
                StartNewTicket();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Chargement des tickets impossible : " + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async Task SaveTicketAsync()
    {
        try
        {
            _btnSave.Enabled = false;
            ModuleSavTicketModel ticket;
            if (_editingId is null)
            {
                if (string.IsNullOrWhiteSpace(_txtMotif.Text))
                {
                    MessageBox.Show("Le motif est obligatoire.", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                ticket = await _savRepository.CreateTicketAsync(_module.Imei, _module.NumeroSerie, _txtMotif.Text, _txtDescription.Text, _txtTechnicien.Text);
                HasChanges = true;
                await AddEventSafeAsync("SAV_CREATED", SystemEventsRepository.SeverityWarning, "Ticket SAV ouvert", ticket);
                await SetReturnStateAsync(ticket);
            }
            else
            {
                var wasClosed = SelectedTicket is { } previous && IsClosed(previous);
                ticket = await _savRepository.UpdateTicketAsync(
                    _editingId.Value,
                    _cmbStatut.SelectedItem as string ?? "OUVERT",
                    _txtMotif.Text,
                    _txtDescription.Text,
                    _txtDiagnostic.Text,
                    _txtAction.Text,
                    _txtTechnicien.Text);
                HasChanges = true;
                if (IsClosed(ticket) && !wasClosed)
                {
                    await AddEventSafeAsync("SAV_CLOSED", SystemEventsRepository.SeverityInfo, "Ticket SAV cloture", ticket);
                }
                else
                {
                    await AddEventSafeAsync("SAV_UPDATED", SystemEventsRepository.SeverityInfo, "Ticket SAV mis a jour", ticket);
                }
            }

            await LoadTicketsAsync(ticket.Id);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Enregistrement du ticket impossible : " + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _btnSave.Enabled = true;
        }
    }

    private async Task CloseTicketAsync()
    {
        if (_editingId is null ||
            MessageBox.Show($"Cloturer le ticket #{_editingId} ?", Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        try
        {
            _btnClose.Enabled = false;
            var ticket = await _savRepository.CloseTicketAsync(_editingId.Value, _txtDiagnostic.Text, _txtAction.Text, _txtTechnicien.Text);
            HasChanges = true;
            await AddEventSafeAsync("SAV_CLOSED", SystemEventsRepository.SeverityInfo, "Ticket SAV cloture", ticket);
            await LoadTicketsAsync(ticket.Id);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Cloture du ticket impossible : " + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            UpdateButtons();
        }
    }

    /// <summary>
    /// A newly opened ticket moves the module to RETOUR_SAV (with its production history entry).
    /// </summary>
    private async Task SetReturnStateAsync(ModuleSavTicketModel ticket)
    {
        if (string.Equals(_module.EtatProduction?.Trim(), ModuleStates.RetourSav, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var oldState = string.IsNullOrWhiteSpace(_module.EtatProduction) ? "-" : _module.EtatProduction;
        try
        {
            await _modulesRepository.ChangeProductionStateAsync(_module.Imei, ModuleStates.RetourSav, $"Ticket SAV #{ticket.Id}", Environment.UserName);
            _module.EtatProduction = ModuleStates.RetourSav;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Ticket cree, mais passage du module en RETOUR_SAV impossible : " + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            await _systemEventsRepository.AddEventAsync("PRODUCTION_STATE_CHANGED", SystemEventsRepository.SeverityInfo, "Etat production modifie", $"{oldState} -> {ModuleStates.RetourSav}; Commentaire : Ticket SAV #{ticket.Id}", _module.Imei, null, Environment.UserName);
        }
        catch
        {
        }
    }

    private void GenerateReport()
    {
        var ticket = SelectedTicket;
        if (ticket is null)
        {
            MessageBox.Show("Selectionnez un ticket.", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            var service = new ModuleCertificatePdfService();
            using var dialog = new SaveFileDialog
            {
                Title = "Generer le rapport SAV",
                Filter = "Document PDF (*.pdf)|*.pdf",
                FileName = service.BuildSavReportFileName(_module, ticket),
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                OverwritePrompt = true,
                AddExtension = true,
                DefaultExt = "pdf"
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            service.GenerateSavReport(_module, ticket, dialog.FileName);
            if (MessageBox.Show("Rapport SAV genere. Ouvrir le PDF ?", Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Generation du rapport impossible : " + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task AddEventSafeAsync(string eventType, string severity, string title, ModuleSavTicketModel ticket)
    {
        try
        {
            await _systemEventsRepository.AddEventAsync(
                eventType,
                severity,
                title,
                $"Ticket #{ticket.Id}; Statut={ticket.Statut}; Motif={ticket.MotifDisplay}; Technicien={ticket.TechnicienDisplay}",
                _module.Imei,
                null,
                Environment.UserName);
        }
        catch
        {
            // Le journal ne doit pas bloquer le SAV.
        }
    }
}
