using KayakAudioguide.Core;
using KayakAudioguide.Models;
using KayakAudioguide.Services;

namespace KayakAudioguide.Forms;

/// <summary>
/// Sends the current project to the ticked modules, one after the other.
/// </summary>
public sealed class MultiModuleTransferForm : Form
{
    private readonly ProjectSession _session;
    private readonly MultiModuleTransferService _service = new();
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly TextBox _log = new() { Dock = DockStyle.Bottom, Height = 180, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly ProgressBar _progress = new() { Width = 300 };
    private readonly Button _btnScan = new() { Text = "Rechercher les modules", AutoSize = true };
    private readonly Button _btnSend = new() { Text = "Envoyer aux modules cochés", AutoSize = true, Enabled = false };
    private List<ModuleTransferTarget> _targets = new();

    public MultiModuleTransferForm(ProjectSession session)
    {
        _session = session;
        Text = "Transfert multi-modules";
        Size = new Size(900, 560);
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Envoyer", HeaderText = "Envoyer" });
        foreach (var column in new[] { "Port", "Statut", "Progression", "Erreur" })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = column, HeaderText = column, ReadOnly = true });
        _btnScan.Click += async (_, _) => await ScanAsync();
        _btnSend.Click += async (_, _) => await SendAsync();
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        top.Controls.AddRange([_btnScan, _btnSend, _progress]);
        Controls.Add(_grid);
        Controls.Add(_log);
        Controls.Add(top);
    }

    private void Log(string message) => BeginInvoke(new Action(() => _log.AppendText(message + Environment.NewLine)));

    private async Task ScanAsync()
    {
        _btnScan.Enabled = _btnSend.Enabled = false;
        try
        {
            _targets = await _service.ScanModulesAsync(Log);
            _grid.Rows.Clear();
            foreach (var target in _targets)
                _grid.Rows.Add(target.Selected, target.PortName, target.Status, target.ProgressPercent + " %", target.LastError);
            _btnSend.Enabled = _targets.Count > 0;
        }
        finally
        {
            _btnScan.Enabled = true;
        }
    }

    private async Task SendAsync()
    {
        var project = _session.CurrentProject;
        if (project is null)
        {
            MessageBox.Show(this, "Ouvre un projet avant le transfert.", Text);
            return;
        }

        _grid.EndEdit();
        for (var i = 0; i < _targets.Count; i++)
            _targets[i].Selected = _grid.Rows[i].Cells[0].Value is true;

        _btnScan.Enabled = _btnSend.Enabled = false;
        try
        {
            AgnProjectFileService.BuildProjectDataFiles(project);
            await _service.TransferToModulesSequentialAsync(_targets, project.ProjectFolder, Log,
                target => BeginInvoke(new Action(() =>
                {
                    var row = _grid.Rows[_targets.IndexOf(target)];
                    row.SetValues(target.Selected, target.PortName, target.Status, target.ProgressPercent + " %", target.LastError);
                })),
                (done, total) => BeginInvoke(new Action(() => _progress.Value = total == 0 ? 0 : done * 100 / total)));
        }
        catch (Exception ex)
        {
            Log("ERREUR : " + ex.Message);
        }
        finally
        {
            _btnScan.Enabled = _btnSend.Enabled = true;
        }
    }
}
