/*
 * Covers the project model and its packages without any UI: skeleton creation, save and load with
 * a backup, .agn export and import, SD export, the end-of-route payload and recipient rules, and
 * route statistics. CreateProjectWithContent builds a project with one imported MP3, one rule and
 * a two-point route. It saves the project and generates its data files, which the package and
 * export tests need to be present. Round-trip tests compare what comes back from disk or from an
 * .agn against the project that went in.
 */
using System.IO.Compression;
using System.Text.Json;
using KayakAudioguide.Models;
using KayakAudioguide.Services;

namespace KayakAudioguide.Tests;

public class ProjectPackageTests : TestFolder
{
    private ProjectModel CreateProjectWithContent()
    {
        var project = AgnProjectFileService.CreateSkeleton(Path.Combine(Root, "Lac"), "Lac du Nord");
        Mp3Manager.ImportMp3(project, SampleMp3, "Intro");
        project.Rules.Add(new RuleModel { Id = "R001", Name = "Pont", Lat = 45.1, Lon = 5.2, RadiusM = 40, Mp3 = ["0001.mp3"] });
        project.RoutePoints.AddRange([
            new RoutePointModel { Order = 1, Lat = 45.1, Lon = 5.2 },
            new RoutePointModel { Order = 2, Lat = 45.11, Lon = 5.21 }]);
        ProjectStore.Save(project);
        AgnProjectFileService.BuildProjectDataFiles(project);
        return project;
    }

    [Fact]
    public void CreateSkeleton_writes_the_project_layout_and_its_data_files()
    {
        // The padded name checks that CreateSkeleton trims it, and the tenant defaults to DEFAULT.
        var project = AgnProjectFileService.CreateSkeleton(Path.Combine(Root, "Neuf"), " Neuf ");

        Assert.Equal("Neuf", project.Name);
        Assert.Equal("DEFAULT", project.TenantCode);
        foreach (var path in new[] { "audio/mp3", "audio/system" })
            Assert.True(Directory.Exists(Path.Combine(project.ProjectFolder, path)));
        foreach (var file in new[] { "project.json", "data/points.json", "data/config.json", "data/project.json" })
            Assert.True(File.Exists(Path.Combine(project.ProjectFolder, file)), file);
    }

    [Fact]
    public void Save_then_Load_keeps_rules_route_and_audios_and_backs_up_the_previous_file()
    {
        var project = CreateProjectWithContent();
        project.Description = "modifié";
        // With createBackup, the .bak keeps the previous save, so it lacks the new description.
        ProjectStore.Save(project, createBackup: true);

        var loaded = ProjectStore.Load(project.ProjectFolder);

        Assert.Equal(project.ProjectId, loaded.ProjectId);
        Assert.Equal("Pont", Assert.Single(loaded.Rules).Name);
        Assert.Equal(2, loaded.RoutePoints.Count);
        Assert.Equal("0001.mp3", Assert.Single(loaded.Audios).File);
        Assert.DoesNotContain("modifié", File.ReadAllText(ProjectStore.GetProjectJsonPath(project.ProjectFolder) + ".bak"));
    }

    [Fact]
    public async Task Agn_export_then_import_gives_back_the_same_points_route_and_mp3()
    {
        var project = CreateProjectWithContent();
        var agn = Path.Combine(Root, "lac.agn");
        var service = new AgnPackageService();

        await service.CreateAgnAsync(project.ProjectFolder, agn);
        var imported = await service.LoadProjectFromAgnAsync(agn);

        Assert.Equal(project.ProjectId, imported.ProjectId);
        Assert.Equal(["0001.mp3"], Assert.Single(imported.Rules).Mp3);
        // Latitudes are compared in sequence, so the route comes back in the same order.
        Assert.Equal(project.RoutePoints.Select(p => p.Lat), imported.RoutePoints.Select(p => p.Lat));
        // The MP3 is extracted where ResolveProjectMp3Path looks, and the import report lists it
        // as valid.
        Assert.True(File.Exists(Mp3Manager.ResolveProjectMp3Path(imported, "0001.mp3")));
        Assert.Contains("0001.mp3", service.LastImportReport!.Mp3.Valid);
    }

    [Fact]
    public async Task Agn_export_to_a_bare_file_name_writes_it_in_the_current_folder()
    {
        var project = CreateProjectWithContent();
        var current = Environment.CurrentDirectory;
        // The current directory is process-wide, so it is restored in finally even if the export
        // throws.
        Environment.CurrentDirectory = Root;
        try
        {
            // A bare name with no folder and no extension is written as lac.agn in the current
            // directory.
            await new AgnPackageService().CreateAgnAsync(project.ProjectFolder, "lac");
        }
        finally
        {
            Environment.CurrentDirectory = current;
        }

        Assert.True(File.Exists(Path.Combine(Root, "lac.agn")));
    }

    [Fact]
    public async Task Agn_import_refuses_a_manifest_of_a_newer_version()
    {
        var project = CreateProjectWithContent();
        var agn = Path.Combine(Root, "futur.agn");
        var service = new AgnPackageService();
        await service.CreateAgnAsync(project.ProjectFolder, agn);
        using (var zip = ZipFile.Open(agn, ZipArchiveMode.Update))
        {
            // The old manifest entry is deleted first so the archive holds a single manifest.json.
            zip.GetEntry("manifest.json")!.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open());
            // Version 3 is newer than the version 2 this service writes, so import must refuse it.
            writer.Write("{\"format\":\"AGN\",\"version\":3,\"formatVersion\":3}");
        }

        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => service.LoadProjectFromAgnAsync(agn));
        Assert.Contains("Version AGN non supportee: 3", ex.Message);
    }

    [Fact]
    public async Task Agn_export_is_blocked_by_a_rule_whose_mp3_is_missing_and_the_report_says_which()
    {
        var project = CreateProjectWithContent();
        // The rule now names a file that does not exist in the audio folder.
        project.Rules[0].Mp3.Add("absent.mp3");
        ProjectStore.Save(project);
        AgnProjectFileService.BuildProjectDataFiles(project);
        var service = new AgnPackageService();

        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => service.CreateAgnAsync(project.ProjectFolder, Path.Combine(Root, "x.agn")));

        // LastExportReport stays set after the exception and names the missing file.
        Assert.Contains("absent.mp3", service.LastExportReport!.Mp3.Missing);
        Assert.Contains("Export AGN bloque", ex.Message);
        Assert.Contains("absent.mp3", ex.Message);
    }

    [Fact]
    public void Sd_export_into_a_folder_writes_the_data_files_and_the_mp3s()
    {
        var project = CreateProjectWithContent();
        var drive = Path.Combine(Root, "sd");
        Directory.CreateDirectory(drive);

        // Files go under an audioguide folder at the drive root: data/ for JSON and mp3/ for
        // audio.
        SdExporter.ExportToSd(project, drive);

        foreach (var file in new[] { "data/points.json", "data/config.json", "data/project.json", "mp3/0001.mp3" })
            Assert.True(File.Exists(Path.Combine(drive, "audioguide", file)), file);
    }

    [Fact]
    public void Project_payload_carries_the_end_route_only_while_it_is_enabled_with_a_recipient()
    {
        var project = new ProjectModel { ProjectId = "P1", Name = "Lac", TenantCode = "T1" };
        project.EndRouteNotification = new EndRouteNotificationModel { Enabled = true, Latitude = 45, Longitude = 5, RadiusMeters = 120 };

        // Enabled with no recipients, the payload still says enabled true because normalizing has
        // not run yet.
        var withoutRecipient = JsonSerializer.Serialize(ExportPayloadFactory.BuildProjectPayload(project));
        // Normalizing returns true when it changes the project, here by switching the notification
        // off.
        Assert.True(ProjectEndRouteNormalizer.NormalizeForProjectSaveAndLoad(project));
        Assert.False(project.EndRouteNotification.Enabled);

        project.EndRouteNotification.Enabled = true;
        project.EndRouteNotification.Recipients.Add(new EndRouteRecipient { Name = "Base", Phone = " +33612345678 " });
        // With a valid recipient nothing changes, so it returns false.
        Assert.False(ProjectEndRouteNormalizer.NormalizeForProjectSaveAndLoad(project));
        using var json = JsonDocument.Parse(JsonSerializer.Serialize(ExportPayloadFactory.BuildProjectPayload(project)));

        Assert.Contains("\"endRouteNotification\":{\"enabled\":true", withoutRecipient);
        Assert.Equal("P1", json.RootElement.GetProperty("projectId").GetString());
        Assert.Equal("T1", json.RootElement.GetProperty("tenantCode").GetString());
        var endRoute = json.RootElement.GetProperty("endRouteNotification");
        Assert.Equal(120, endRoute.GetProperty("radiusMeters").GetInt32());
        // The padded phone number comes out trimmed in the payload.
        Assert.Equal("+33612345678", endRoute.GetProperty("recipients")[0].GetProperty("phone").GetString());
    }

    [Fact]
    public void Recipient_is_valid_only_when_active_with_a_phone()
    {
        // A recipient with only a phone counts as active by default. A blank phone or Active false
        // makes it invalid.
        Assert.True(ProjectEndRouteNormalizer.IsValidRecipient(new EndRouteRecipient { Phone = "+33600000000" }));
        Assert.False(ProjectEndRouteNormalizer.IsValidRecipient(new EndRouteRecipient { Phone = "   " }));
        Assert.False(ProjectEndRouteNormalizer.IsValidRecipient(new EndRouteRecipient { Phone = "+33600000000", Active = false }));
    }

    [Fact]
    public void Route_stats_give_the_length_and_a_duration()
    {
        var project = new ProjectModel();
        // The points are listed in reverse Order. 0.009° of latitude at about 111.2 km per degree
        // gives 1.0 km to two decimals.
        project.RoutePoints.AddRange([
            new RoutePointModel { Order = 2, Lat = 45.009, Lon = 5 },
            new RoutePointModel { Order = 1, Lat = 45, Lon = 5 }]);

        var stats = new ProjectRouteStatsService().Calculate(project);

        Assert.Equal(1.0, stats.DistanceKm, 2);
        Assert.Equal(2, stats.GpsPointCount);
        Assert.True(stats.EstimatedDurationMin > 0);
        // Neither point has an altitude set.
        Assert.False(stats.HasAltitude);
    }
}
