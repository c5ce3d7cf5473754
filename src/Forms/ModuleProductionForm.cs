using KayakAudioguide.Core;
using KayakAudioguide.Models;
using KayakAudioguide.Services;

namespace KayakAudioguide.Forms;

/// <summary>
/// Production bench: scans the modules on the serial ports, uploads the current project to each
/// and records them in the database as ready in stock.
/// </summary>
public sealed class ModuleProductionForm : Form
{
    private const string ProductionSqlConnectionString =
        "Server=localhost;Database=DORREZA;Integrated Security=True;TrustServerCertificate=True;Encrypt=False;";

    private readonly ProjectSession _session;
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly TextBox _log = new() { Dock = DockStyle.Bottom, Height = 200, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly Button _btnRun = new() { Text = "Lancer la production", AutoSize = true };

    public ModuleProductionForm(ProjectSession session)
    {
        _session = session;
        Text = "Production modules";
        Size = new Size(1000, 600);
        foreach (var column in new[] { "Port", "IMEI", "Firmware", "Étape", "Statut", "Progression", "Message" })
            _grid.Columns.Add(column, column);
        _btnRun.Click += async (_, _) => await RunAsync();
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        top.Controls.Add(_btnRun);
        Controls.Add(_grid);
        Controls.Add(_log);
        Controls.Add(top);
    }

    private async Task RunAsync()
    {
        var project = _session.CurrentProject;
        if (project is null)
        {
            MessageBox.Show(this, "Ouvre un projet avant de lancer la production.", Text);
            return;
        }

        _btnRun.Enabled = false;
        _grid.Rows.Clear();
        try
        {
            AgnProjectFileService.BuildProjectDataFiles(project);
            var service = new ModuleProductionService(new ModuleSerialDetector(), new ModuleProductionRepository(ProductionSqlConnectionString));
            var tasks = await service.RunProductionAsync(project.ProjectFolder, project.Name,
                task => BeginInvoke(new Action(() => ShowTask(task))),
                message => BeginInvoke(new Action(() => _log.AppendText(message + Environment.NewLine))));
            _log.AppendText($"Production terminée : {tasks.Count(t => t.Status == "DONE")}/{tasks.Count} module(s) prêt(s).{Environment.NewLine}");
        }
        catch (Exception ex)
        {
            _log.AppendText("ERREUR : " + ex.Message + Environment.NewLine);
        }
        finally
        {
            _btnRun.Enabled = true;
        }
    }

    private void ShowTask(ModuleProductionTask task)
    {
        var row = _grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => Equals(r.Cells[0].Value, task.PortName))
                  ?? _grid.Rows[_grid.Rows.Add()];
        row.SetValues(task.PortName, task.Module.Imei, task.Module.Firmware, task.Step, task.Status, task.Progress + " %", task.Message);
    }
}
