/*
 * Exercises live kayak tracking against a SQL Server database. Each test inserts Modules,
 * DeviceLastStatus, DeviceEvents and DeviceStatusHistory rows keyed by a per-instance device
 * prefix, then checks what the repository queries or the live screen return. The private Sql
 * helper does every write, and Module, Status and Event wrap it with fixed values. Dispose deletes
 * every row whose device id starts with the prefix. The UI test drives a LiveProjetScreen through
 * a ProjectSession and waits on its grids by pumping messages. The two repository tests check
 * which modules a project sees, the last SOS and acknowledgement times, and how an acknowledgement
 * picks its project.
 */
using System.Diagnostics;
using KayakAudioguide.Controls;
using KayakAudioguide.Core;
using KayakAudioguide.Screens;
using KayakAudioguide.Services;
using Microsoft.Data.SqlClient;

namespace KayakAudioguide.Tests;

/// <summary>Runs against the shared SQL stand-in with this run's own 35LIVE… IMEIs, removed afterwards.</summary>
public class LiveTrackingTests : TestFolder
{
    private const string Cs = "Server=test;Database=DORREZA;User Id=sa;Password=x;";
    /// <summary>
    /// Eight hex characters of a fresh GUID make the prefix distinct for each test instance. xUnit
    /// builds a new instance per test, so every test gets its own prefix, and helpers append a
    /// suffix such as "A" to form device ids.
    /// </summary>
    private readonly string _imei = "35LIVE" + Guid.NewGuid().ToString("N").Substring(0, 8);
    private readonly DeviceTrackingRepository _repository = new(Cs);

    private static void Sql(string sql, params object?[] values)
    {
        using var cn = new SqlConnection(Cs);
        cn.Open();
        using var cmd = new SqlCommand(sql, cn);
        for (int i = 0; i < values.Length; i++)
            cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A null projectId inserts a module with no project, which the scope test uses for module B.
    /// </summary>
    private void Module(string suffix, string? projectId) =>
        Sql("INSERT INTO dbo.Modules (IMEI, Nom, ProjectId) VALUES (@p0, @p1, @p2);", _imei + suffix, "Kayak " + suffix, projectId);

    /// <summary>
    /// Signal 21, the coordinates 45.76/4.83 and the project name 'Lac' are fixed, and the tests
    /// read those values back. The reception time is two minutes old.
    /// </summary>
    private void Status(string suffix, string projectId, int battery) =>
        Sql(@"INSERT INTO dbo.DeviceLastStatus (DeviceId, ProjectId, ProjectName, Latitude, Longitude, SignalCsq, BatteryPercent, DateReceptionUtc)
VALUES (@p0, @p1, 'Lac', 45.76, 4.83, 21, @p2, @p3);", _imei + suffix, projectId, battery, DateTime.UtcNow.AddMinutes(-2));

    private void Event(string suffix, string code, DateTime utc) =>
        Sql("INSERT INTO dbo.DeviceEvents (DeviceId, EventCode, EventLabel, Severity, DateReceptionUtc) VALUES (@p0, @p1, @p1, 'CRITICAL', @p2);", _imei + suffix, code, utc);

    /// <summary>
    /// Child tables are emptied before Modules. LIKE with the prefix plus % catches every suffix a
    /// test used.
    /// </summary>
    public override void Dispose()
    {
        foreach (var table in new[] { "DeviceEvents", "DeviceStatusHistory", "DeviceLastStatus" })
            Sql($"DELETE FROM dbo.{table} WHERE DeviceId LIKE @p0;", _imei + "%");
        Sql("DELETE FROM dbo.Modules WHERE IMEI LIKE @p0;", _imei + "%");
        base.Dispose();
    }

    /// <summary>
    /// Pre-order walk of every descendant with the root excluded, so the index order of the grids
    /// found below follows the control tree.
    /// </summary>
    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// Polls for up to 20 seconds, pumping the message queue every 20 ms so work posted back to the
    /// UI thread can run. The final Assert turns a timeout into a failure instead of a hang.
    /// </summary>
    private static void WaitUntil(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed < TimeSpan.FromSeconds(20))
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Assert.True(done());
    }

    [Fact]
    public void Live_step_is_disabled_without_a_project_and_lists_the_project_modules_with_their_track_and_events()
    {
        Ui.Sta(() =>
        {
            var project = AgnProjectFileService.CreateSkeleton(Path.Combine(Root, "Live"), "Live " + _imei);
            // Module A belongs to the project with 87 % battery. B belongs to another project and
            // must not appear in the list.
            Module("A", project.ProjectId);
            Status("A", project.ProjectId, 87);
            Module("B", "AUTRE-" + _imei);
            Status("B", "AUTRE-" + _imei, 50);
            Event("A", "SOS", DateTime.UtcNow.AddMinutes(-5));
            // Two history points half an hour old fall inside the 24-hour trace window checked
            // below.
            Sql("INSERT INTO dbo.DeviceStatusHistory (DeviceId, Latitude, Longitude, DateReceptionUtc) VALUES (@p0, 45.7, 4.8, @p1), (@p0, 45.71, 4.81, @p1);",
                _imei + "A", DateTime.UtcNow.AddMinutes(-30));

            var session = new ProjectSession();
            using var form = new Form { Width = 1200, Height = 800 };
            form.Controls.Add(new LiveProjetScreen(session) { Dock = DockStyle.Fill });
            form.Show();
            var live = All(form).OfType<SuiviTempsReelControl>().Single();
            var grids = All(live).OfType<DataGridView>().ToList();
            // Before any project is chosen, the tracking control is disabled.
            Assert.False(live.Enabled);

            session.SetCurrentProject(project);
            Assert.True(live.Enabled);
            WaitUntil(() => grids[0].Rows.Count > 0);
            var row = Assert.Single(grids[0].Rows.Cast<DataGridViewRow>());
            // Cells 1, 2 and 4 of the only row hold the device id, the last event code and the
            // battery shown as "87 %".
            Assert.Equal(new object[] { _imei + "A", "SOS", "87 %" }, new[] { 1, 2, 4 }.Select(i => row.Cells[i].Value));

            // Selecting the row loads that device's events into the second grid.
            grids[0].CurrentCell = row.Cells[0];
            WaitUntil(() => grids[1].Rows.Count > 0);
            Assert.Equal("SOS", grids[1].Rows[0].Cells[2].Value);
            Assert.Contains(All(live).OfType<Label>(), l => l.Text == "Trace 24 h : 2 point(s)");

            // Clearing the project disables the control again and empties the module list.
            session.ClearCurrentProject();
            Assert.False(live.Enabled);
            Assert.Equal(0, grids[0].Rows.Count);
        });
    }

    [Fact]
    public async Task Live_query_keeps_the_project_scope_and_an_acknowledgement_does_not_count_as_an_sos()
    {
        // All three modules get the same SOS, ten minutes old.
        var project = "LIVE-" + _imei;
        Module("A", project);              // the project through the module
        Module("B", null);                 // the project through the last status only
        Status("B", project, 42);
        Module("C", "AUTRE-" + _imei);     // another project
        var sosUtc = DateTime.UtcNow.AddMinutes(-10);
        foreach (var suffix in new[] { "A", "B", "C" })
            Event(suffix, "SOS", sosUtc);

        var modules = await _repository.GetLiveModuleStatusesAsync(project);
        // C is excluded even though it has an SOS, so project scope, not event presence, decides
        // the list.
        Assert.Equal([_imei + "A", _imei + "B"], modules.Select(m => m.DeviceId).OrderBy(d => d));
        var b = modules.Single(m => m.DeviceId == _imei + "B");
        // For B, the project, battery, signal and latitude come from DeviceLastStatus, and the
        // name comes from Modules.
        Assert.Equal<(string?, int?, int?, double?, string?)>((project, 42, 21, 45.76, "Kayak B"), (b.ProjectId, b.BatteryPercent, b.SignalCsq, b.Latitude, b.NomModule));
        Assert.All(modules, m => Assert.Null(m.LastAckUtc));

        // This writes an acknowledgement for A. The next query must still report the SOS time as
        // LastSosUtc, not the acknowledgement time.
        await _repository.InsertSosAckOperatorEventAsync(_imei + "A", project);

        var a = (await _repository.GetLiveModuleStatusesAsync(project)).Single(m => m.DeviceId == _imei + "A");
        // The time read back is compared to the inserted one within 1 ms rather than exactly.
        Assert.Equal(sosUtc, a.LastSosUtc!.Value, TimeSpan.FromMilliseconds(1));
        Assert.True(a.LastAckUtc > a.LastSosUtc);
    }

    [Fact]
    public async Task Acknowledgement_takes_the_project_from_the_argument_then_the_last_status_then_the_module()
    {
        // A has a module project and a different last-status project. B has only a module project.
        // C has no row at all, so its project can only come from the argument.
        Module("A", "MODULE-" + _imei);
        Status("A", "STATUS-" + _imei, 87);
        Module("B", "MODULE-" + _imei);

        await _repository.InsertSosAckOperatorEventAsync(_imei + "A", null);
        await _repository.InsertSosAckOperatorEventAsync(_imei + "B", null);
        await _repository.InsertSosAckOperatorEventAsync(_imei + "C", "ARG-" + _imei);

        // For A, the last status wins over the module and also supplies the project name, latitude
        // and battery copied into the event.
        var a = Assert.Single(await _repository.GetDeviceEventsAsync(_imei + "A"));
        Assert.Equal<(string?, string?, double?, int?, string?)>(("STATUS-" + _imei, "Lac", 45.76, 87, "SOS_ACK_OPERATOR"), (a.ProjectId, a.ProjectName, a.Latitude, a.BatteryPercent, a.EventCode));
        var b = Assert.Single(await _repository.GetDeviceEventsAsync(_imei + "B"));
        Assert.Equal("MODULE-" + _imei, b.ProjectId);
        // With no status row, B's event carries no position.
        Assert.Null(b.Latitude);
        var c = Assert.Single(await _repository.GetDeviceEventsAsync(_imei + "C"));
        Assert.Equal("ARG-" + _imei, c.ProjectId);
        // Acknowledgement message ids start with ACK-, the device id and a dash.
        Assert.StartsWith("ACK-" + _imei + "C-", c.MessageId);
    }
}
