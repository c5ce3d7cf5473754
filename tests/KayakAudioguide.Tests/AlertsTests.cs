/*
 * Tests the rescue-alert service, the end-of-route recipients repository, the runtime-config
 * upsert and the zone-security normalizer against SQL Server, and drives two WinForms screens that
 * feed them. Results are read back through AlertService or with raw parameterized queries built on
 * Rows. The UI tests click buttons by their visible caption. Any modal editor a click will open
 * must first be armed with FillNextForm, because the click does not return until that modal
 * closes.
 */
using System.Text.Json;
using KayakAudioguide.Forms;
using KayakAudioguide.Models;
using KayakAudioguide.Services;
using Microsoft.Data.SqlClient;

namespace KayakAudioguide.Tests;

/// <summary>
/// Rescue alerts and end-of-route notification against the SQL stand-in (database shared with
/// other runs: every project id here is a fresh RESCUE_ one).
/// </summary>
public class AlertsTests : TestFolder
{
    private const string Db = "Server=stand-in;Database=DORREZA;";
    /// <summary>
    /// One service instance serves every test; isolation comes from the fresh ids, not from
    /// separate instances.
    /// </summary>
    private static readonly AlertService Alerts = new(Db);

    /// <summary>
    /// Builds "RESCUE_" + area + "_" + 32 hex digits, then keeps only the first 24 characters,
    /// uppercased. For example, "DLG" keeps 13 hex digits and "TENANT" keeps 10. A longer area
    /// leaves fewer random digits, so areas must stay short.
    /// </summary>
    private static string NewId(string area) => $"RESCUE_{area}_{Guid.NewGuid():N}".Substring(0, 24).ToUpperInvariant();

    private ProjectModel NewProject(string area, int routePoints = 0)
    {
        // TenantCode "DEFAULT" ties the project to the tenant that the dialog test looks up by
        // that code.
        var project = new ProjectModel { ProjectId = NewId(area), Name = "Secours " + area, ProjectFolder = Path.Combine(Root, area), TenantCode = "DEFAULT" };
        // Point i sits 0.002° north and 0.0015° east per step, with Order running 1..n. With three
        // points the last latitude is 45.866, the value the end-route JSON must carry.
        for (var i = 1; i <= routePoints; i++)
            project.RoutePoints.Add(new RoutePointModel { Order = i, Lat = 45.86 + i * 0.002, Lon = 6.17 + i * 0.0015 });
        // Written to the project folder so that later ProjectStore.Load calls have a file to read;
        // the SQL sync flag is off for this fixture save.
        ProjectStore.Save(project, syncEndRouteSql: false);
        return project;
    }

    /// <summary>The given columns of each row, joined with '|'.</summary>
    private static List<string> Rows(string sql, string id, params string[] columns)
    {
        using var cn = new SqlConnection(Db);
        cn.Open();
        using var cmd = new SqlCommand(sql, cn);
        // Every caller's SQL must use @Id as its only parameter, since no other value is bound.
        cmd.Parameters.AddWithValue("@Id", id);
        using var reader = cmd.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(string.Join("|", columns.Select(c => Convert.ToString(reader[c]))));
        return rows;
    }

    /// <summary>
    /// Only active rows, in Ordre order, so a test can compare whole
    /// "Libelle|Destination|TypeNotification|Ordre" lines with a single list.
    /// </summary>
    private static List<string> ActiveRecipients(string projectId) => Rows(
        "SELECT Libelle, Destination, TypeNotification, Ordre FROM dbo.EndRouteNotificationRecipients WHERE ProjectId = @Id AND Actif = 1 ORDER BY Ordre",
        projectId, "Libelle", "Destination", "TypeNotification", "Ordre");

    /// <summary>
    /// Depth-first and lazy: each control is followed by all of its descendants before its next
    /// sibling.
    /// </summary>
    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// First throws when no button anywhere in the tree has exactly this caption. A button that
    /// opens a modal keeps PerformClick blocked until that modal closes.
    /// </summary>
    private static void Click(Control root, string buttonText) => All(root).OfType<Button>().First(b => b.Text == buttonText).PerformClick();

    /// <summary>Fills the text boxes of the next modal form with this title in order, then lets it answer.</summary>
    private static void FillNextForm(string title, string[] texts, Action<Form> answer)
    {
        // A WinForms timer ticks through the message loop, which keeps running while a modal
        // dialog is shown, so the handler can reach a form opened by a blocked click.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // Polls every 100 ms and returns quietly until a visible form with exactly this title
            // exists.
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible);
            if (form is null) return;
            // Disposed on the first match, so a later form with the same title is left for the
            // next FillNextForm call.
            timer.Dispose();
            // Only text boxes placed directly in a TableLayoutPanel are filled, in tree order. Zip
            // stops at the shorter side, so surplus boxes stay untouched and surplus texts are
            // dropped.
            foreach (var (box, text) in All(form).OfType<TextBox>().Where(b => b.Parent is TableLayoutPanel).Zip(texts, (b, t) => (b, t)))
                box.Text = text;
            // The answer must close the form, either with a click on OK or by setting
            // DialogResult; otherwise the click that opened it never returns.
            answer(form);
        };
        timer.Start();
    }

    [Fact]
    public void Alert_dialog_creates_the_project_profile_adds_a_destination_and_saves_the_link()
    {
        var project = NewProject("DLG");
        // The DEFAULT tenant must already exist in the database; the null-forgiving operator
        // assumes it does.
        var tenant = Alerts.GetTenantByCode("DEFAULT")!;

        Ui.Run(() => new GestionSecoursAlertesDialog(project, Alerts), dialog =>
        {
            Click(dialog, "Créer le profil du projet");
            // Armed before the "Ajouter" click, which is the click that opens this editor.
            FillNextForm("Destinataire secours", ["Gendarmerie", "04 50 11 22 33"], editor => Click(editor, "OK"));
            Click(dialog, "Ajouter");
            // Closing with OK must persist the profile code and tenant id to the project file,
            // which the following Load checks.
            Click(dialog, "OK");
        });

        var saved = ProjectStore.Load(project.ProjectFolder);
        Assert.Equal("PRJ_" + project.ProjectId, saved.AlertProfileCode);
        Assert.Equal(tenant.Id, saved.TenantId);
        var config = Alerts.GetProjectAlertConfig(tenant.Id, project.ProjectId)!;
        Assert.True(config.Actif);
        Assert.Equal(saved.AlertProfileCode, config.AlertProfileCode);
        var destination = Assert.Single(Alerts.GetAlertDestinatairesByProfileId(tenant.Id, config.AlertProfileId!.Value));
        // "04 50 11 22 33" is stored as "+33450112233": the leading 0 is dropped and 33 is
        // prefixed. The channel is SMS, escalation order 1, and the entry is active.
        Assert.Equal(("Gendarmerie", "+33450112233", "SMS", 1, true), (destination.Libelle, destination.Destination, destination.TypeNotification, destination.OrdreEscalade, destination.Actif));
    }

    [Fact]
    public void End_route_recipients_and_runtime_config_reach_sql_when_the_shell_saves()
    {
        // Three route points, so route point [2] supplies the expected end-route latitude.
        var project = NewProject("FIN", routePoints: 3);

        Ui.Run(() => new MainShellForm(), shell =>
        {
            shell.Session.SetCurrentProject(project);
            Assert.True(shell.ShowStep(shell.Steps.Single(s => s.Title == "Fin de parcours")));
            var screen = shell.CurrentScreen!.AsControl();
            All(screen).OfType<CheckBox>().Single(c => c.Name == "chkEnableEndRoute").Checked = true;
            // The two numbers should be stored as "+33611223344" and "+33755667788": a national 0
            // becomes +33, and an international 00 prefix becomes +.
            foreach (var (name, phone) in new[] { ("Base nautique", "06 11 22 33 44"), ("Club", "0033 7 55 66 77 88") })
            {
                // This editor is closed by setting DialogResult rather than by a click.
                FillNextForm("Destinataire", [name, phone], dialog => dialog.DialogResult = DialogResult.OK);
                Click(screen, "Ajouter");
            }
            // An Italian mobile typed without its code starts with 34, the Spanish code: Italy stays chosen.
            FillNextForm("Destinataire", ["Guide", "347 123 4567"], dialog =>
            {
                // Picks the country entry whose text contains "+39", overriding the one the typed
                // digits would suggest; the expected result is "+393471234567".
                All(dialog).OfType<ComboBox>().Single().SelectedItem = All(dialog).OfType<ComboBox>().Single().Items.Cast<object>().Single(c => c.ToString()!.Contains("+39"));
                dialog.DialogResult = DialogResult.OK;
            });
            Click(screen, "Ajouter");

            // Runs the save to completion before the delete below, so SQL holds all three
            // recipients.
            shell.SaveProjectAsync().GetAwaiter().GetResult();

            // Edit and delete act on the recipients the save rebuilt, not on stale copies.
            Click(screen, "Supprimer");
            // The first entry is removed from the model only; with no further save, SQL still
            // lists three rows.
            Assert.Equal(["Club", "Guide"], project.EndRouteNotification.Recipients.Select(r => r.Name));
        });

        // Ordre follows the on-screen order 1..3, and every entry goes out as SMS.
        Assert.Equal(["Base nautique|+33611223344|SMS|1", "Club|+33755667788|SMS|2", "Guide|+393471234567|SMS|3"], ActiveRecipients(project.ProjectId));
        var config = Rows("SELECT ProjectJson, TrackJson FROM dbo.ProjectRuntimeConfig WHERE ProjectId = @Id", project.ProjectId, "ProjectJson", "TrackJson").Single().Split('|');
        var endRoute = JsonDocument.Parse(config[0]).RootElement.GetProperty("endRouteNotification");
        Assert.True(endRoute.GetProperty("enabled").GetBoolean());
        Assert.Equal(3, endRoute.GetProperty("recipients").GetArrayLength());
        // Compared to six decimal places.
        Assert.Equal(project.RoutePoints[2].Lat, endRoute.GetProperty("latitude").GetDouble(), 6);
        // The track JSON lists the three route points with orders 1, 2 and 3.
        Assert.Equal([1, 2, 3], JsonDocument.Parse(config[1]).RootElement.EnumerateArray().Select(p => p.GetProperty("order").GetInt32()));
    }

    [Fact]
    public void AlertService_round_trips_profile_config_and_destinations()
    {
        var projectId = NewId("SVC");
        var tenant = Alerts.GetTenants().Single(t => t.Code == "DEFAULT");

        // Padded with spaces and lowercased. The second call passes the canonical id and gets the
        // same profile back, so the id is trimmed and uppercased before lookup.
        var profileId = Alerts.CreateProfileForProject(tenant.Id, " " + projectId.ToLowerInvariant() + " ", "Lac");
        Assert.Equal(profileId, Alerts.CreateProfileForProject(tenant.Id, projectId, "Lac"));
        var profile = Alerts.GetAlertProfiles(tenant.Id).Single(p => p.Id == profileId);
        // The code is "PRJ_" + project id, and the name is "Secours " followed by the given
        // project name.
        Assert.Equal(("PRJ_" + projectId, "Secours Lac", true), (profile.Code, profile.Name, profile.Actif));

        // No config row exists until the first save.
        Assert.Null(Alerts.GetProjectAlertConfig(tenant.Id, projectId));
        Alerts.SaveProjectAlertConfig(tenant.Id, projectId, "Lac", profileId, true);
        Assert.Equal(profile.Code, Alerts.GetProjectAlertConfig(tenant.Id, projectId)!.AlertProfileCode);
        // Saving with a null profile id and false detaches the project: the profile id and code
        // read back as null, Actif is false, and the new name is kept.
        Alerts.SaveProjectAlertConfig(tenant.Id, projectId, "Lac renommé", null, false);
        var detached = Alerts.GetProjectAlertConfig(tenant.Id, projectId)!;
        Assert.Equal(("Lac renommé", null, null, false), (detached.ProjectName, detached.AlertProfileId, detached.AlertProfileCode, detached.Actif));

        AlertDestinationModel Destination(string name, int order) => new()
        { TenantId = tenant.Id, AlertProfileId = profileId, Libelle = name, Destination = "+3360000000" + order, OrdreEscalade = order, DelaiApresSec = 60 * order, Actif = true };
        // Saved in reverse order; reads come back sorted by OrdreEscalade.
        Alerts.SaveAlertDestinataire(Destination("Second", 2));
        Alerts.SaveAlertDestinataire(Destination("Premier", 1));
        var rows = Alerts.GetAlertDestinatairesByProfileId(tenant.Id, profileId);
        Assert.Equal(["Premier", "Second"], rows.Select(r => r.Libelle));

        // rows[1] is "Second", after the sort.
        rows[1].Actif = false;
        rows[1].Libelle = null;
        Alerts.SaveAlertDestinataire(rows[1]);
        // Saving an id that does not exist must neither throw nor add a row, as the Single below
        // shows.
        Alerts.SaveAlertDestinataire(new AlertDestinationModel { Id = int.MaxValue, Libelle = "Absent" });
        // Deleting id 0 is likewise a no-op.
        Alerts.DeleteAlertDestinataire(0);
        Alerts.DeleteAlertDestinataire(rows[0].Id);
        var left = Assert.Single(Alerts.GetAlertDestinatairesByProfileId(tenant.Id, profileId));
        // Inactive destinations are still returned by the profile lookup. The null label stays
        // null, and the row carries its profile's code.
        Assert.Equal((rows[1].Id, null, false, profile.Code), (left.Id, left.Libelle, left.Actif, left.AlertProfileCode));
    }

    [Fact]
    public void AlertService_refuses_blank_ids_and_lists_only_active_tenants()
    {
        // Blank or whitespace ids and codes throw ArgumentException before any lookup.
        Assert.Throws<ArgumentException>(() => Alerts.GetProjectAlertConfig(1, " "));
        Assert.Throws<ArgumentException>(() => Alerts.SaveProjectAlertConfig(1, "RESCUE_X", " ", null, true));
        Assert.Throws<ArgumentException>(() => Alerts.CreateProfileForProject(1, "", "Lac"));
        Assert.Throws<ArgumentException>(() => Alerts.GetTenantByCode(""));
        // An unknown tenant code returns null instead of throwing.
        Assert.Null(Alerts.GetTenantByCode(NewId("ABSENT")));

        var code = NewId("TENANT");
        using (var cn = new SqlConnection(Db))
        {
            cn.Open();
            // The inactive tenant is inserted directly because the service has no call that
            // creates tenants.
            using var cmd = new SqlCommand("INSERT INTO dbo.Tenants (Code, Nom, Actif) VALUES (@Code, N'Tenant fermé', 0)", cn);
            cmd.Parameters.AddWithValue("@Code", code);
            cmd.ExecuteNonQuery();
        }

        // Lookup by code still finds an inactive tenant, while GetTenants lists active ones only.
        Assert.False(Alerts.GetTenantByCode(code)!.Actif);
        Assert.DoesNotContain(Alerts.GetTenants(), t => t.Code == code);
    }

    [Fact]
    public async Task Recipients_sync_keeps_history_inactive_and_refuses_an_invalid_phone_before_any_change()
    {
        var repository = new EndRouteNotificationRecipientsRepository(Db);
        var project = new ProjectModel { ProjectId = NewId("SYNC") };
        project.EndRouteNotification = new EndRouteNotificationModel
        {
            Enabled = true,
            Recipients = [new() { Name = " Base ", Phone = "+33611223344" }, new() { Name = " ", Phone = "+41791234567", Channel = " " }]
        };
        // " Base " is stored trimmed, the blank name reads back empty, and a blank channel becomes
        // SMS. Ordre follows list position.
        await repository.SyncEndRouteNotificationRecipientsAsync(project);
        Assert.Equal(["Base|+33611223344|SMS|1", "|+41791234567|SMS|2"], ActiveRecipients(project.ProjectId));

        project.EndRouteNotification.Recipients.RemoveAt(0);
        await repository.SyncEndRouteNotificationRecipientsAsync(project);
        // The remaining recipient is renumbered to Ordre 1.
        Assert.Equal(["|+41791234567|SMS|1"], ActiveRecipients(project.ProjectId));
        // Three rows in total: the two from the first sync remain as inactive history, and the
        // second sync wrote the one active row anew.
        Assert.Equal(3, Rows("SELECT Id FROM dbo.EndRouteNotificationRecipients WHERE ProjectId = @Id", project.ProjectId, "Id").Count);

        // This number is in national form with no "+", which the repository rejects.
        project.EndRouteNotification.Recipients.Add(new() { Name = "Club", Phone = "06 11 22 33 44" });
        // The sync validates the numbers before writing, so the active rows below are unchanged
        // after the throw.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => repository.SyncEndRouteNotificationRecipientsAsync(project));
        Assert.StartsWith("Club a un numéro de téléphone invalide", error.Message);
        Assert.Equal(["|+41791234567|SMS|1"], ActiveRecipients(project.ProjectId));

        // With the feature disabled, a sync leaves no active rows.
        project.EndRouteNotification.Enabled = false;
        await repository.SyncEndRouteNotificationRecipientsAsync(project);
        Assert.Empty(ActiveRecipients(project.ProjectId));
    }

    [Fact]
    public async Task Runtime_config_upsert_keeps_one_row_per_project_and_numbers_unordered_points()
    {
        var service = new ProjectRuntimeConfigSqlService(Db);
        // A null ZoneSecurity is replaced with defaults during upsert, giving AlertProfileCode
        // "DEFAULT".
        var project = new ProjectModel { ProjectId = NewId("RUN"), Name = "Lac", ZoneSecurity = null! };
        // Orders 5 and 0: the track is written sorted, with order 0 renumbered to 1.
        project.RoutePoints.AddRange([new() { Order = 5, Lat = 45.2, Lon = 6.2 }, new() { Order = 0, Lat = 45.1, Lon = 6.1 }]);
        await service.UpsertAsync(project);
        Assert.Equal("DEFAULT", project.ZoneSecurity.AlertProfileCode);

        project.Name = "Lac renommé";
        // The second upsert updates the same row. Single proves there is one row, and Updated = 1
        // shows the modification time is later than the creation time.
        await service.UpsertAsync(project);

        var row = Rows("SELECT ProjectJson, TrackJson, CASE WHEN DateModificationUtc > DateCreationUtc THEN 1 ELSE 0 END AS Updated FROM dbo.ProjectRuntimeConfig WHERE ProjectId = @Id",
            project.ProjectId, "ProjectJson", "TrackJson", "Updated").Single().Split('|');
        Assert.Equal("Lac renommé", JsonDocument.Parse(row[0]).RootElement.GetProperty("name").GetString());
        var track = JsonDocument.Parse(row[1]).RootElement.EnumerateArray().Select(p => (p.GetProperty("order").GetInt32(), p.GetProperty("lat").GetDouble())).ToList();
        Assert.Equal([(1, 45.1), (5, 45.2)], track);
        Assert.Equal("1", row[2]);
    }

    [Fact]
    public void Zone_security_defaults_fill_gaps_and_export_switches_off_an_alert_without_valid_recipient()
    {
        // Expected results: distance 0 becomes 100, a confirm delay of 0 is kept, accuracy -1
        // becomes 50, a blank code becomes DEFAULT, and null recipients become an empty list.
        var project = new ProjectModel { ZoneSecurity = new ZoneSecurityConfig { MaxDistanceFromTrackM = 0, ConfirmDelaySec = 0, MinGpsAccuracyM = -1, AlertProfileCode = " ", Recipients = null! } };
        ZoneSecurityNormalizer.EnsureDefaults(project);
        var zone = project.ZoneSecurity;
        Assert.Equal((100d, 0, 50d, "DEFAULT", 0), (zone.MaxDistanceFromTrackM, zone.ConfirmDelaySec, zone.MinGpsAccuracyM, zone.AlertProfileCode, zone.Recipients.Count));
        // Only a negative delay is reset to 60.
        zone.ConfirmDelaySec = -5;
        ZoneSecurityNormalizer.EnsureDefaults(project);
        Assert.Equal(60, zone.ConfirmDelaySec);

        zone.Enabled = true;
        // An inactive recipient and a blank phone both fail to count as valid, so export switches
        // the alert off.
        zone.Recipients = [new() { Phone = "+33611223344", Active = false }, new() { Phone = " " }];
        ZoneSecurityNormalizer.NormalizeBeforeExport(project);
        Assert.False(zone.Enabled);

        zone.Enabled = true;
        // One active recipient with a phone is enough to keep the alert on.
        zone.Recipients.Add(new() { Phone = "+33611223344" });
        ZoneSecurityNormalizer.NormalizeBeforeExport(project);
        Assert.True(zone.Enabled);

        // A null zone is rebuilt during export and comes out disabled.
        project.ZoneSecurity = null!;
        ZoneSecurityNormalizer.NormalizeBeforeExport(project);
        Assert.False(project.ZoneSecurity.Enabled);
    }
}
