/*
 * Runs the admin dashboard's repositories and services against the shared SQL Server database,
 * plus the PDF, firmware HTTP server and OTA payload helpers that need none. xUnit builds one
 * instance per test, so each test gets a fresh random IMEI and a firmware code derived from it.
 * That keeps its rows apart from other tests and lets Dispose delete exactly those rows. Generated
 * PDFs go under the Root folder inherited from TestFolder.
 */
using System.Net;
using System.Text.Json;
using KayakAudioguide.Core;
using KayakAudioguide.Models;
using KayakAudioguide.Services;
using Microsoft.Data.SqlClient;
using PdfSharp.Pdf.IO;

namespace KayakAudioguide.Tests;

/// <summary>
/// The admin dashboard jobs through the repositories and services its forms call, on the shared
/// DORREZA stand-in: each test works on its own IMEI and firmware code and removes their rows.
/// </summary>
public class AdminTests : TestFolder
{
    /// <summary>
    /// The one connection string shared by every repository here and by the cleanup in Dispose.
    /// </summary>
    private const string Db = "Server=127.0.0.1;Database=DORREZA;TrustServerCertificate=True;";
    /// <summary>
    /// "35ADMT" plus 12 upper-case hex digits, 18 characters, e.g. "35ADMT1A2B3C4D5E6F"; random per
    /// instance so parallel tests never share a module.
    /// </summary>
    private readonly string _imei = "35ADMT" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
    /// <summary>
    /// Swaps the 6-character "35ADMT" prefix for "ADMT": "35ADMT1A2B3C4D5E6F" gives
    /// "ADMT1A2B3C4D5E6F", 16 characters tied to this test's IMEI.
    /// </summary>
    private string Code => "ADMT" + _imei.Substring(6);
    private readonly ModulesRepository _modules = new(Db);
    private readonly FirmwareVersionsRepository _firmware = new(Db);

    public override void Dispose()
    {
        using (var cn = new SqlConnection(Db))
        {
            cn.Open();
            // Rows that name the module or the firmware code are deleted before the
            // FirmwareVersions and Modules rows themselves, all in one batch.
            var cmd = new SqlCommand(@"DELETE FROM dbo.ModuleFirmwareAssignments WHERE Imei = @Imei;
DELETE FROM dbo.FirmwareVersions WHERE FirmwareCode = @Code;
DELETE FROM dbo.ModuleSavTickets WHERE ModuleImei = @Imei;
DELETE FROM dbo.ModuleProductionHistory WHERE ModuleImei = @Imei;
DELETE FROM dbo.SystemEvents WHERE ModuleImei = @Imei;
DELETE FROM dbo.Modules WHERE IMEI = @Imei;", cn);
            // The 30- and 50-character sizes hold the 18-character IMEI and the 16-character code.
            cmd.Parameters.Add("@Imei", System.Data.SqlDbType.NVarChar, 30).Value = _imei;
            cmd.Parameters.Add("@Code", System.Data.SqlDbType.NVarChar, 50).Value = Code;
            cmd.ExecuteNonQuery();
        }
        base.Dispose();
    }

    /// <summary>
    /// The project is passed twice, and defaults to "lac"; passing null checks that a check-in
    /// without a project keeps the last known one.
    /// </summary>
    private Task CheckInAsync(string? project = "lac") =>
        _modules.UpsertModuleStatusAsync(_imei, project, project, DateTime.UtcNow, -1, 20, 45.9, 6.1, 5, "2.1.0", "SOS");

    /// <summary>
    /// Import mode is enough to read page count and metadata; the Subject check ties each generated
    /// document to this test's module.
    /// </summary>
    private void AssertPdf(string path)
    {
        using var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        Assert.Equal(1, pdf.PageCount);
        Assert.Equal(_imei, pdf.Info.Subject);
    }

    [Fact]
    public async Task Module_checked_in_is_listed_renamed_and_deactivated_and_keeps_its_name_on_check_in()
    {
        await CheckInAsync();
        // Other tests' modules share the table, so the test only requires that this IMEI appears
        // exactly once.
        var listed = Assert.Single(await _modules.GetModulesAsync(), m => m.Imei == _imei);
        // Before any rename, the display name falls back to "Module " plus the IMEI.
        Assert.Equal(("Module " + _imei, "En ligne", "Secteur"), (listed.DisplayName, listed.EtatDisplay, listed.BatteryDisplay));

        // Both values are trimmed, and the whitespace-only description ends up null, as asserted
        // below.
        await _modules.UpdateModuleIdentityAsync(_imei, " Kayak 7 ", " ");
        await _modules.SetModuleActiveAsync(_imei, false);
        // A check-in after deactivation must not restore the default name, drop the last project
        // or reactivate the module.
        await CheckInAsync(project: null);

        // The padded IMEI still finds the module, so lookups trim their key.
        var module = await _modules.GetModuleByImeiAsync(" " + _imei + " ");
        Assert.Equal(("Kayak 7", null, "lac"), (module!.Nom, module.Description, module.DernierProjetNom));
        Assert.Equal("Desactive", module.EtatDisplay);
    }

    [Fact]
    public async Task Production_state_change_records_the_state_it_replaced_and_stamps_the_service_date()
    {
        await CheckInAsync();
        // " SN-7 " is stored trimmed and the blank client reference becomes null.
        await _modules.UpdateProductionInfoAsync(_imei, " SN-7 ", null, null, "Base nautique", " ", null);
        await _modules.ChangeProductionStateAsync(_imei, ModuleStates.EnProduction, null, "atelier");
        // History is returned newest first: null to EN_PRODUCTION, then EN_PRODUCTION to
        // EN_SERVICE; only the EN_SERVICE step is checked to stamp the service date.
        await _modules.ChangeProductionStateAsync(_imei, ModuleStates.EnService, "Livre", "atelier");

        var module = await _modules.GetModuleByImeiAsync(_imei);
        Assert.Equal(("SN-7", null, "EN_SERVICE"), (module!.NumeroSerie, module.ClientReference, module.EtatProduction));
        Assert.NotNull(module.DateMiseEnServiceUtc);
        var history = await _modules.GetProductionHistoryAsync(_imei);
        Assert.Equal([("EN_PRODUCTION", "EN_SERVICE"), (null, "EN_PRODUCTION")], history.Select(h => (h.AncienEtat, h.NouvelEtat)));
    }

    [Fact]
    public async Task Events_journal_filters_on_part_of_the_imei_the_type_and_the_severity()
    {
        var events = new SystemEventsRepository(Db);
        var now = DateTime.UtcNow;
        // Severities are normalised: " warning " becomes "WARNING" and "debug" becomes "INFO";
        // timestamps two and one seconds back fall inside the window and fix the newest-first
        // order.
        await events.AddEventAsync("SAV_CREATED", " warning ", "Ticket", "d", _imei, null, "tech", now.AddSeconds(-2));
        await events.AddEventAsync("MODULE_DISABLED", "debug", "Off", null, _imei, eventUtc: now.AddSeconds(-1));
        var from = now.AddMinutes(-1);

        // Substring(4) starts at "MT…", so a match proves the IMEI filter matches part of the
        // value, not only its prefix.
        var all = await events.GetEventsAsync(from, now.AddMinutes(1), _imei.Substring(4), null, null);
        Assert.Equal([("MODULE_DISABLED", "INFO"), ("SAV_CREATED", "WARNING")], all.Select(e => (e.EventType, e.Severity)));
        // A null upper bound leaves the window open, and the severity filter keeps only the
        // warning.
        Assert.Equal("SAV_CREATED", Assert.Single(await events.GetEventsAsync(from, null, _imei, null, "WARNING")).EventType);
        Assert.Empty(await events.GetEventsAsync(from, null, _imei, "OTA_FAILED", null));
    }

    [Fact]
    public async Task Sav_ticket_is_created_updated_closed_reopened_and_reported()
    {
        var sav = new ModuleSavRepository(Db);
        var ticket = await sav.CreateTicketAsync(_imei, "SN-9", "Ecran noir", "Chute", "tech");
        Assert.Equal("OUVERT", ticket.Statut);
        // The status " diagnostic " is trimmed and upper-cased to "DIAGNOSTIC".
        ticket = await sav.UpdateTicketAsync(ticket.Id, " diagnostic ", ticket.Motif, ticket.Description, "Nappe", null, "tech");
        Assert.Equal("DIAGNOSTIC", ticket.Statut);

        // Closing keeps the original reason and description, sets the closure date and leaves the
        // module with no open ticket.
        ticket = await sav.CloseTicketAsync(ticket.Id, "Nappe", "Rebranchee", "tech");
        Assert.Equal(("CLOTURE", "Ecran noir", "Chute"), (ticket.Statut, ticket.Motif, ticket.Description));
        Assert.NotNull(ticket.DateClotureUtc);
        Assert.False(await sav.HasOpenTicketAsync(_imei));

        var path = Path.Combine(Root, "sav", "rapport.pdf");
        // The fleet model carries only the IMEI, which is what AssertPdf checks in the report.
        new ModuleCertificatePdfService().GenerateSavReport(new ModuleFleetModel { Imei = _imei }, ticket, path);
        AssertPdf(path);

        // An unknown status reopens the ticket and clears its closure date.
        var reopened = await sav.UpdateTicketAsync(ticket.Id, "inconnu", ticket.Motif, null, null, null, null);
        Assert.Equal(("OUVERT", null), (reopened.Statut, reopened.DateClotureUtc));
        Assert.True(await sav.HasOpenTicketAsync(_imei));
    }

    [Fact]
    public async Task Certificate_and_workshop_checklist_are_one_page_pdfs_of_the_module()
    {
        await CheckInAsync();
        var module = await _modules.GetModuleByImeiAsync(_imei);
        // Set only in memory, to test the file name: the space and slash in "AG 01/B" both become
        // underscores.
        module!.NumeroSerie = "AG 01/B";
        var service = new ModuleCertificatePdfService();
        Assert.Equal($"Certificat_Audioguide_AG_01_B_{_imei}.pdf", service.BuildDefaultFileName(module));

        var certificate = Path.Combine(Root, service.BuildDefaultFileName(module));
        var checklist = Path.Combine(Root, service.BuildWorkshopChecklistFileName(module));
        service.Generate(module, certificate);
        service.GenerateWorkshopChecklist(module, checklist);
        AssertPdf(certificate);
        AssertPdf(checklist);
    }

    [Fact]
    public async Task Firmware_is_added_assigned_then_its_deployment_fails_and_is_reset_to_pending()
    {
        // The variant "sos" is stored upper-cased and the URL trimmed.
        var id = await _firmware.AddFirmwareVersionAsync(Code, "1.0", "fw.bin", "sos", " https://ota.example.com/fw.bin ", true, null);
        var version = Assert.Single(await _firmware.GetActiveFirmwareVersionsAsync(), f => f.Id == id);
        Assert.Equal(("SOS", "https://ota.example.com/fw.bin"), (version.FirmwareVariant, version.BinUrl));
        // The newest version leads its group: 1.10 before 1.9, though the column is text.
        foreach (var number in new[] { "1.9", "1.10" })
            await _firmware.AddFirmwareVersionAsync(Code, number, "fw.bin", "sos", "https://ota.example.com/" + number + ".bin", false, null);
        // Versions of one code are listed newest first, compared as numbers, not text.
        Assert.Equal(["1.10", "1.9", "1.0"], (await _firmware.GetActiveFirmwareVersionsAsync()).Where(f => f.FirmwareCode == Code).Select(f => f.Version));

        // The padded IMEI is trimmed, so the pending lookup by the bare IMEI finds the assignment.
        var assignment = await _firmware.AssignFirmwareToModuleAsync(" " + _imei + " ", id);
        Assert.Equal(assignment, Assert.Single(await _firmware.GetPendingAssignmentsByImeiAsync(_imei)).Id);
        // A failed assignment leaves the "En attente" list and shows in "Echouees" with its
        // message.
        await _firmware.MarkAssignmentFailedAsync(assignment, "timeout");
        var failed = Assert.Single(await _firmware.GetOtaAssignmentsAsync("Echouees"), a => a.Id == assignment);
        Assert.Equal(("FAILED", "timeout"), (failed.Status, failed.ErrorMessage));
        Assert.DoesNotContain(await _firmware.GetOtaAssignmentsAsync("En attente"), a => a.Id == assignment);

        // Reset returns the assignment to PENDING with no error or completion time, while the
        // module's journal still holds the OTA_FAILED error.
        await _firmware.ResetAssignmentToPendingAsync(assignment);
        var reset = Assert.Single(await _firmware.GetOtaAssignmentsAsync("En attente"), a => a.Id == assignment);
        Assert.Equal((_imei, "PENDING", null, null), (reset.Imei, reset.Status, reset.ErrorMessage, reset.CompletedAtUtc));
        Assert.Contains(await new SystemEventsRepository(Db).GetModuleEventsAsync(_imei), e => e.EventType == "OTA_FAILED" && e.Severity == "ERROR");
    }

    [Fact]
    public async Task Firmware_refuses_a_local_url_a_missing_public_url_and_a_duplicate()
    {
        // An address on a private network is refused, with a message containing "locale".
        var local = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _firmware.AddFirmwareVersionAsync(Code, "1.0", "fw.bin", "NORMAL", "http://192.168.1.20:8085/fw.bin", false, null));
        Assert.Contains("locale", local.Message);
        // No OtaPublicBaseUrl here, as in the program's App.config: a bare file cannot be published.
        var noPublicUrl = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _firmware.AddFirmwareVersionAsync(Code, "1.0", "fw.bin", "NORMAL", "", false, null));
        Assert.Contains("Aucune URL publique", noPublicUrl.Message);

        await _firmware.AddFirmwareVersionAsync(Code, "1.0", "fw.bin", "FULL", "https://ota.example.com/a.bin", false, null);
        // Same code and version with " full " against "FULL": the variant is compared after
        // trimming and case folding, so the different URL does not make it new.
        var duplicate = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _firmware.AddFirmwareVersionAsync(Code, "1.0", "fw.bin", " full ", "https://ota.example.com/b.bin", false, null));
        Assert.Contains("existe déjà", duplicate.Message);

        // A blank IMEI, an unknown status "DONE" and a blank title are each refused with
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => _firmware.AssignFirmwareToModuleAsync(" ", 1));
        await Assert.ThrowsAsync<ArgumentException>(() => _firmware.UpdateAssignmentStatusAsync(1, "DONE"));
        await Assert.ThrowsAsync<ArgumentException>(() => new SystemEventsRepository(Db).AddEventAsync("SAV_CREATED", "INFO", " "));
    }

    [Fact]
    public void Firmware_server_publishes_the_repository_files_over_http()
    {
        // Current is one shared server; LastStartupError is shown if it failed to start.
        var server = FirmwareHttpServerService.Current;
        server.Start();
        Assert.True(server.IsRunning, server.LastStartupError);
        // Code, version with spaces turned to underscores, upper-cased variant, then ".bin".
        var name = FirmwareHttpServerService.BuildFirmwareFileName(Code, "1.0 beta", "sos");
        Assert.Equal(Code + "_1.0_beta_SOS.bin", name);

        var file = Path.Combine(server.RepositoryPath, name);
        // The file is put straight into the served folder and removed in finally, whatever the
        // assertions do.
        File.WriteAllBytes(file, [1, 2, 3]);
        try
        {
            using var web = new WebClient();
            Assert.Equal([1, 2, 3], web.DownloadData($"http://localhost:{server.Port}/{name}"));
            // A file that is not in the folder answers 404, which WebClient raises as a
            // WebException.
            var missing = Assert.Throws<WebException>(() => web.DownloadData($"http://localhost:{server.Port}/{Code}.bin"));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)missing.Response).StatusCode);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void Ota_command_and_mqtt_topics_name_the_module()
    {
        var json = OtaPayloadFactory.CreateOtaUpdateCommand(
            new FirmwareVersionModel { FirmwareCode = "AGN", Version = "2.0", BinUrl = "https://ota.example.com/a.bin", IsMandatory = true },
            new ModuleFirmwareAssignmentModel { Id = 7, Imei = "3512", RequestedAtUtc = new DateTime(2026, 5, 1, 8, 30, 0) });
        var command = JsonDocument.Parse(json).RootElement;
        Assert.Equal(("CMD", "OTA_UPDATE", "3512", "https://ota.example.com/a.bin"),
            (command.GetProperty("messageType").GetString(), command.GetProperty("command").GetString(),
             command.GetProperty("deviceId").GetString(), command.GetProperty("binUrl").GetString()));
        Assert.Equal((7, true), (command.GetProperty("assignmentId").GetInt32(), command.GetProperty("mandatory").GetBoolean()));
        // The requested time is written to the second with a trailing Z.
        Assert.Equal("2026-05-01T08:30:00Z", command.GetProperty("requestedAtUtc").GetString());
        Assert.Throws<ArgumentNullException>(() => OtaPayloadFactory.CreateOtaUpdateCommand(null!, new ModuleFirmwareAssignmentModel()));

        // The device id is trimmed before it goes into the topic, and a blank one is refused
        // below.
        Assert.Equal("audioguide/device/3512/cmd", OtaMqttTopics.CommandTopic(" 3512 "));
        Assert.Equal("audioguide/device/3512/ota/status", OtaMqttTopics.OtaStatusTopic("3512"));
        Assert.Throws<ArgumentException>(() => OtaMqttTopics.OtaStatusTopic(" "));
    }
}
