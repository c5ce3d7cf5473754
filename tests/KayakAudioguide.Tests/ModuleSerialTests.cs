/*
 * Checks module production over USB serial: the upload file list, a multi-module transfer, parsing
 * of the module info block, and a production run that scans ports, uploads a project and records
 * it in a SQL Server database. Module processes are started and stopped with a bash script, one
 * per numbered port. Each writes its files under a folder and a log under ModuleLogs, which the
 * tests read afterwards. CreateProject builds the project every upload test sends, and
 * ExpectedRemote is the file list those uploads must produce. Dispose stops both script instances
 * before the base class removes Root.
 */
using System.Diagnostics;
using System.Reflection;
using KayakAudioguide.Core;
using KayakAudioguide.Helpers;
using KayakAudioguide.Models;
using KayakAudioguide.Services;

namespace KayakAudioguide.Tests;

/// <summary>
/// Modules on USB serial, against the audioguide-module stand-in started on /dev/ttyUSB7 and
/// /dev/ttyUSB8 (the tests run under run-with-shim.sh).
/// </summary>
public class ModuleSerialTests : TestFolder
{
    private const string Sql = "Server=localhost;Database=DORREZA;Integrated Security=True;TrustServerCertificate=True;Encrypt=False;";

    /// <summary>
    /// The path goes five levels up from the test output folder, then into stubs/audioguide-module.
    /// </summary>
    private static readonly string StartModule = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "..", "..", "..", "..", "..", "stubs", "audioguide-module", "start-module.sh"));

    /// <summary>
    /// AGM_RUN overrides where module logs are read from; the default is /tmp/audioguide-module.
    /// </summary>
    private static readonly string ModuleLogs = Environment.GetEnvironmentVariable("AGM_RUN") ?? "/tmp/audioguide-module";

    /// <summary>
    /// Gives 15 characters: 869 followed by the last twelve digits of the UTC tick count,
    /// zero-padded. For example, ticks ending in 000123456789 give 869000123456789.
    /// </summary>
    private static string NewImei() => "869" + (DateTime.UtcNow.Ticks % 1_000_000_000_000).ToString("D12");

    private static void RunScript(string args, bool silent = false)
    {
        // The script path is quoted so a folder containing spaces stays one argument. args is
        // passed exactly as given.
        var psi = new ProcessStartInfo("bash", $"\"{StartModule}\" {args}")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        // SILENT=1 starts a module that never answers, used to test a port that must be skipped.
        psi.EnvironmentVariables["SILENT"] = silent ? "1" : "0";
        using var p = Process.Start(psi)!;
        // Standard error is read asynchronously while standard output is drained, so neither pipe
        // can fill and stall the script. On a non-zero exit, the error text becomes the assert
        // message.
        var err = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err.Result);
    }

    private string StartStandIn(int n, string imei, bool silent = false)
    {
        var folder = Path.Combine(Root, "module" + n);
        // After the folder come the IMEI, firmware 2.4.1, model AGN-V1 and the values 3910 and 77.
        // The production test reads 2.4.1, AGN-V1 and 3910 back from the database.
        RunScript($"{n} \"{folder}\" {imei} 2.4.1 AGN-V1 3910 77", silent);
        return folder;
    }

    public override void Dispose()
    {
        RunScript("stop 7");
        RunScript("stop 8");
        base.Dispose();
    }

    /// <summary>A project as the shell makes it: 2 MP3s, a point, 2 system sounds, data files.</summary>
    private ProjectModel CreateProject()
    {
        var project = AgnProjectFileService.CreateSkeleton(Path.Combine(Root, "Lac"), "Lac serie");
        // Imports are numbered in order, so Intro becomes 0001.mp3 and Pont becomes 0002.mp3, the
        // file the rule names.
        Mp3Manager.ImportMp3(project, SampleMp3, "Intro");
        Mp3Manager.ImportMp3(project, SampleMp3, "Pont");
        project.Rules.Add(new RuleModel { Id = "R001", Name = "Pont", Lat = 45.1, Lon = 5.2, RadiusM = 40, Mp3 = ["0002.mp3"] });
        // Only these two system sounds are created, which is why ExpectedRemote lists
        // battery_10.mp3 and init.mp3 alone.
        foreach (var sound in new[] { SystemSounds.Init, SystemSounds.Battery10 })
            File.Copy(SampleMp3, Mp3Manager.ResolveSystemMp3Path(project, sound));
        ProjectStore.Save(project);
        AgnProjectFileService.BuildProjectDataFiles(project);
        return project;
    }

    /// <summary>
    /// The order is the data JSON files, then the project MP3s, then the system sounds by name; the
    /// uploader must give exactly this sequence.
    /// </summary>
    private static readonly string[] ExpectedRemote =
    [
        "/audioguide/data/config.json", "/audioguide/data/points.json", "/audioguide/data/project.json",
        "/audioguide/mp3/0001.mp3", "/audioguide/mp3/0002.mp3",
        "/audioguide/system/battery_10.mp3", "/audioguide/system/init.mp3"
    ];

    [Fact]
    public void Upload_list_is_the_data_json_the_project_mp3s_and_the_system_sounds_and_needs_every_json()
    {
        var project = CreateProject();
        using var uploader = new AudioguideUploader("/dev/ttyUSB7");

        var items = uploader.GetUploadItems(project.ProjectFolder);

        Assert.Equal(ExpectedRemote, items.Select(i => i.Remote));
        // The last item maps init.mp3 back to the file ResolveSystemMp3Path gives, so local and
        // remote paths stay paired.
        Assert.Equal(Mp3Manager.ResolveSystemMp3Path(project, SystemSounds.Init), items.Last().Local);

        // Removing config.json makes listing throw FileNotFoundException rather than return a
        // shorter list.
        File.Delete(Path.Combine(project.ProjectFolder, "data", "config.json"));
        Assert.Throws<FileNotFoundException>(() => uploader.GetUploadItems(project.ProjectFolder));
    }

    [Fact]
    public async Task Transfer_sends_the_project_to_the_ticked_module_only_and_reboots_it()
    {
        var project = CreateProject();
        var ticked = StartStandIn(7, NewImei());
        var unticked = StartStandIn(8, NewImei());
        var targets = new List<ModuleTransferTarget>
        {
            new() { PortName = "/dev/ttyUSB7", Selected = true },
            new() { PortName = "/dev/ttyUSB8", Selected = false }
        };

        await new MultiModuleTransferService().TransferToModulesSequentialAsync(targets, project.ProjectFolder);

        // Statuses are written onto the target objects: Terminé for the ticked port and Ignoré for
        // the unticked one, in target order.
        Assert.Equal(["Terminé", "Ignoré"], targets.Select(t => t.Status));
        // Remote paths start with /, so appending one to the module folder gives the file the
        // module wrote. Every byte must match the local source.
        foreach (var item in new AudioguideUploader("/dev/ttyUSB7").GetUploadItems(project.ProjectFolder))
            Assert.Equal(File.ReadAllBytes(item.Local), File.ReadAllBytes(ticked + item.Remote));
        // Lines starting with "< " in a module log are what that module received. Port 7 got
        // REBOOT, and port 8 got nothing at all.
        Assert.Contains("< REBOOT", File.ReadAllText(Path.Combine(ModuleLogs, "module7.log")));
        Assert.False(Directory.Exists(Path.Combine(unticked, "audioguide")));
        Assert.DoesNotContain("< ", File.ReadAllText(Path.Combine(ModuleLogs, "module8.log")));
    }

    [Fact]
    public void Detection_rejects_an_info_block_without_imei()
    {
        // TryParseBlock is private and static, so it is reached by reflection with arguments
        // (block text, port name, out ModuleInfo).
        var parse = typeof(ModuleSerialDetector).GetMethod("TryParseBlock", BindingFlags.NonPublic | BindingFlags.Static)!;
        bool Parse(string block, out ModuleInfo module)
        {
            // After Invoke, the out parameter is read back from the argument array.
            var args = new object?[] { block, "/dev/ttyUSB7", null };
            var ok = (bool)parse.Invoke(null, args)!;
            module = (ModuleInfo)args[2]!;
            return ok;
        }

        // A block with no IMEI line is rejected.
        Assert.False(Parse("BEGIN_MODULE_INFO\r\nFW=2.4.1\r\nMODEL=AGN-V1\r\nEND_MODULE_INFO\r\n", out _));
        // A block with no END_MODULE_INFO marker is rejected, even with an IMEI.
        Assert.False(Parse("BEGIN_MODULE_INFO\r\nIMEI=861\r\nFW=2.4.1\r\n", out _));
        // Text before BEGIN is ignored and a lowercase key with spaces around = still matches.
        // BAT=3.9V leaves BatterieMv at 0, while BATPCT gives 77.
        Assert.True(Parse("noise\r\nBEGIN_MODULE_INFO\r\nimei = 861\r\nBAT=3.9V\r\nBATPCT=77\r\nEND_MODULE_INFO", out var module));
        Assert.Equal(("861", 0, 77, "/dev/ttyUSB7"), (module.Imei, module.BatterieMv, module.BatteriePct, module.PortName));
    }

    [Fact]
    public async Task Production_scans_uploads_and_records_the_module_and_skips_a_silent_port()
    {
        var project = CreateProject();
        var imei = NewImei();
        var folder = StartStandIn(7, imei);
        // Port 8 answers nothing, so it yields no task but must still appear in the log.
        StartStandIn(8, NewImei(), silent: true);
        var repository = new ModuleProductionRepository(Sql);
        var log = new List<string>();

        // The log list is locked because the callback may be called from work on more than one
        // port.
        var tasks = await new ModuleProductionService(new ModuleSerialDetector(), repository)
            .RunProductionAsync(project.ProjectFolder, null, null, m => { lock (log) log.Add(m); });

        var task = Assert.Single(tasks, t => t.PortName == "/dev/ttyUSB7");
        Assert.Equal("DONE", task.Status);
        Assert.DoesNotContain(tasks, t => t.PortName == "/dev/ttyUSB8");
        Assert.Contains(log, m => m.StartsWith("[/dev/ttyUSB8]"));
        // Every expected remote file must exist under the module-7 folder.
        Assert.Equal(ExpectedRemote.Length, ExpectedRemote.Count(r => File.Exists(folder + r)));

        var row = await repository.GetModuleByImeiAsync(imei);
        Assert.Equal(("2.4.1", "AGN-V1", (int?)3910, project.ProjectId), (row.VersionFirmware, row.Modele, row.BatterieMv, row.ProjectId));
        // Marked ready in stock at the end of the upload, then assigned to the project it holds.
        Assert.Equal(ModuleStates.AffecteProjet, row.EtatProduction);
        var history = await repository.GetModuleHistoryAsync(imei);
        // Distinct keeps first-seen order, so this checks the order in which the repository
        // returns action kinds, with repeated actions collapsed.
        Assert.Equal(["ASSIGN_PROJECT", "PRODUCTION_DONE", "UPLOAD_PROJECT", "UPLOAD_MP3"],
            history.Select(h => h.Action).Distinct());
        Assert.All(history, h => Assert.Equal("OK", h.Resultat));
        // The ready-in-stock entry records the port in its detail text.
        Assert.Contains(history, h => h.Detail == "Module prêt en stock | Port=/dev/ttyUSB7");
    }

    [Fact]
    public async Task Production_error_marks_the_module_and_an_unknown_imei_changes_nothing()
    {
        var project = CreateProject();
        var imei = NewImei();
        var repository = new ModuleProductionRepository(Sql);
        // No module runs on /dev/ttyUSB9 in these tests, so processing this task fails.
        var task = new ModuleProductionTask { PortName = "/dev/ttyUSB9", Module = new ModuleInfo { Imei = imei, PortName = "/dev/ttyUSB9", Firmware = "2.4.1" } };

        await new ModuleProductionService(new ModuleSerialDetector(), repository).ProcessModuleAsync(task, project.ProjectFolder);

        Assert.Equal("ERROR", task.Status);
        Assert.Equal(ModuleStates.ErreurProduction, (await repository.GetModuleByImeiAsync(imei)).EtatProduction);
        var history = await repository.GetModuleHistoryAsync(imei);
        // Both an upload entry and a production error entry are written, each using the task
        // message as its detail.
        Assert.Equal(["PRODUCTION_ERROR", "UPLOAD_PROJECT"], history.Select(h => h.Action).OrderBy(a => a));
        Assert.All(history, h => Assert.Equal(("ERREUR", task.Message), (h.Resultat, h.Detail)));

        // An IMEI with a trailing X matches no Modules row. Both writes must neither create a row
        // nor log any history.
        var unknown = NewImei() + "X";
        await repository.SetModuleProductionReadyAsync(unknown, "2.4.1", "/dev/ttyUSB9");
        await repository.LogProjectUploadAsync(unknown, project.ProjectId, project.Name, "2.4.1", "/dev/ttyUSB9");
        Assert.Null(await repository.GetModuleByImeiAsync(unknown));
        Assert.Empty(await repository.GetModuleHistoryAsync(unknown));
    }
}
