/*
 * Drives the legacy editing form and the shell's map-points step the way a user would, by setting
 * named controls and clicking buttons. It then checks labels on screen and the project saved to
 * disk. It also checks the .agn package's cover image and manifest. CreateProjectWithRoute gives
 * every test the same one-point, two-vertex project. OnUiThread runs each UI test with message
 * boxes answered, and WaitFor pumps messages while timers or async work finish.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using KayakAudioguide.Forms;
using KayakAudioguide.Legacy;
using KayakAudioguide.Models;
using KayakAudioguide.Services;

namespace KayakAudioguide.Tests;

/// <summary>
/// The legacy form and the map-points step as a user drives them, and the .agn cover and manifest.
/// The GPX reader and writer sit inside Form1's file dialogs and are not reachable from here.
/// </summary>
public class ProjectEditingTests : TestFolder
{
    /// <summary>Runs on the UI thread; every message box the screens show ("Projet chargé", "Supprimer ... ?"...) is answered Yes.</summary>
    private static void OnUiThread<TForm>(Func<TForm> create, Action<TForm> test) where TForm : Form
        => Ui.Run(create, form =>
        {
            using var answers = Ui.AnswerMessageBoxes(DialogResult.Yes, onlyNext: false);
            test(form);
        });

    /// <summary>
    /// Searches all descendants by control name and requires exactly one match, so a renamed or
    /// duplicated control fails here.
    /// </summary>
    private static T Find<T>(Control root, string name) where T : Control
        => (T)root.Controls.Find(name, true).Single();

    /// <summary>
    /// Waits up to 60 seconds, pumping messages every 10 ms so timers and UI-thread continuations
    /// keep running. A timeout fails the assert.
    /// </summary>
    private static void WaitFor(Func<bool> done)
    {
        var end = DateTime.Now.AddSeconds(60);
        while (!done() && DateTime.Now < end)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Assert.True(done());
    }

    /// <summary>A route of about 556 m northward with a point 222 m along it.</summary>
    private ProjectModel CreateProjectWithRoute(string name)
    {
        var project = AgnProjectFileService.CreateSkeleton(Path.Combine(Root, name), "PROJ13 " + name);
        Mp3Manager.ImportMp3(project, SampleMp3, "Pont");
        // The rule's 50 m radius and its single MP3 0001.mp3 are what the simulation and edit
        // tests rely on.
        project.Rules.Add(new RuleModel { Id = "R001", Name = "Pont", Lat = 45.002, Lon = 5.0, RadiusM = 50, Mp3 = ["0001.mp3"] });
        project.RoutePoints.AddRange([
            new RoutePointModel { Order = 1, Lat = 45.0, Lon = 5.0 },
            new RoutePointModel { Order = 2, Lat = 45.005, Lon = 5.0 }]);
        ProjectStore.Save(project);
        return project;
    }

    private static void OpenInLegacyForm(LegacyMainForm form, ProjectModel project)
    {
        Find<TextBox>(form, "txtProjectFolder").Text = project.ProjectFolder;
        var open = Find<Button>(form, "btnOpenProject");
        // The Open button's bounds must lie inside the Project group box; this layout check runs
        // before the click.
        Assert.True(Find<GroupBox>(form, "grpProject").ClientRectangle.Contains(open.Bounds), "Ouvrir hors du cadre Projet : " + open.Bounds);
        open.PerformClick();
    }

    [Fact]
    public void Legacy_form_shows_the_route_length_and_time_of_the_project_it_opens()
    {
        var project = CreateProjectWithRoute("Longueur");
        OnUiThread(() => new LegacyMainForm(), form =>
        {
            OpenInLegacyForm(form, project);

            // 0.005° of latitude at about 111.2 km per degree is 556 m, and 556 / 1.4 ≈ 397 s,
            // shown as 6 min 37 s.
            Assert.Equal("Parcours : 556 m", Find<Label>(form, "lblRouteLength").Text);
            // 556 m at the default 1.4 m/s.
            Assert.Equal("Temps estimé : 6 min 37 s", Find<Label>(form, "lblRouteEta").Text);
        });
    }

    [Fact]
    public void Legacy_form_adds_edits_and_deletes_audio_points()
    {
        var project = CreateProjectWithRoute("Points");
        OnUiThread(() => new LegacyMainForm(), form =>
        {
            OpenInLegacyForm(form, project);
            // These fields describe a new point, Moulin, with the first listed MP3 (0001.mp3)
            // ticked.
            Find<TextBox>(form, "txtPointName").Text = "Moulin";
            Find<NumericUpDown>(form, "nudLat").Value = 45.004m;
            Find<NumericUpDown>(form, "nudLon").Value = 5.001m;
            Find<CheckedListBox>(form, "clbMp3").SetItemChecked(0, true);
            Find<Button>(form, "btnAddPoint").PerformClick();
            // The new point is now the one being edited.
            Find<NumericUpDown>(form, "nudRadius").Value = 40;
            // Applying the edit sets the new point's radius to 40.
            Find<Button>(form, "btnApplyEdit").PerformClick();

            var rules = Find<ListBox>(form, "lstRules");
            // Index 0 is R001, so deleting it leaves only Moulin.
            rules.SelectedIndex = 0;
            Find<Button>(form, "btnDeletePoint").PerformClick();

            Assert.Single(rules.Items.Cast<object>());
        });

        // The edits reached the project file. The kept rule is R002 because R001 already existed
        // when it was added.
        var saved = Assert.Single(ProjectStore.Load(project.ProjectFolder).Rules);
        Assert.Equal(("R002", "Moulin", 45.004, 40.0), (saved.Id, saved.Name, saved.Lat, saved.RadiusM));
        Assert.Equal(["0001.mp3"], saved.Mp3);
    }

    [Fact]
    public void Legacy_simulation_walks_the_route_plays_the_point_mp3_from_audio_mp3_and_stops_at_the_end()
    {
        var project = CreateProjectWithRoute("Simulation");
        OnUiThread(() => new LegacyMainForm(), form =>
        {
            OpenInLegacyForm(form, project);
            // Without the chime the point's own MP3 starts at once.
            File.Delete(Path.Combine(project.ProjectFolder, "system", "announcement_chime.mp3"));
            var status = Find<Label>(form, "lblSimStatus");
            // Walking pace keeps its decimal: 1.4 m/s, not 1.
            Find<ComboBox>(form, "CBBsimSpeedMps").SelectedIndex = 1;
            Find<Button>(form, "btnSimStart").PerformClick();
            // {1.4:0.0} is formatted with the current culture's decimal separator.
            Assert.Equal($"Simulation: ON ({1.4:0.0} m/s)", status.Text);

            // These two settings give the 800 m/s stated further down.
            Find<ComboBox>(form, "CBBsimSpeedMps").SelectedIndex = 5;
            Find<NumericUpDown>(form, "numSimSpeedX").Value = 100;
            var positions = new List<string>();
            bool? playingAtPoint = null;
            // Every status change is recorded. The first one naming R001 captures whether Stop MP3
            // is enabled, which shows the point's MP3 is playing. At 200 m the walker is 22 m from
            // the point at 222 m, inside its 50 m radius. At 400 m it is 178 m away.
            status.TextChanged += (_, _) =>
            {
                positions.Add(status.Text);
                if (status.Text.Contains("R001") && playingAtPoint is null)
                    playingAtPoint = Find<Button>(form, "btnStopMp3").Enabled;
            };

            Find<Button>(form, "btnSimStart").PerformClick();
            WaitFor(() => status.Text == "Simulation: terminée");

            Assert.Equal("Simulation: terminée", status.Text);
            Assert.True(playingAtPoint, "le MP3 du point ne joue pas");
            // 800 m/s and 250 ms ticks: 200 m, then 400 m, then the end of the route.
            Assert.Equal(2, positions.Count(p => p.StartsWith("Simulation: 45")));
        });
    }

    [Fact]
    public void Map_points_step_lists_the_points_of_the_open_project_and_saves_one_added_from_its_fields()
    {
        var project = CreateProjectWithRoute("Carte");
        var other = CreateProjectWithRoute("Autre");
        other.Rules.Add(new RuleModel { Id = "R002", Name = "Ecluse", Lat = 45.003, Lon = 5.0, RadiusM = 30, Mp3 = ["0001.mp3"] });
        ProjectStore.Save(other);
        OnUiThread(() => new MainShellForm(), shell =>
        {
            shell.Session.SetCurrentProject(project);
            // ShowStep must report that the step opened; its screen is then reached through
            // CurrentScreen.
            Assert.True(shell.ShowStep(shell.Steps.Single(s => s.Title == "4. Carte mode Points")));
            var screen = shell.CurrentScreen!.AsControl();

            // Only the open project's single rule is listed, not the other project's two.
            Assert.Single(Find<ListBox>(screen, "_lstRules").Items.Cast<object>());

            Find<TextBox>(screen, "_txtPointName").Text = "Moulin";
            Find<NumericUpDown>(screen, "_nudLat").Value = 45.004m;
            Find<NumericUpDown>(screen, "_nudLon").Value = 5.001m;
            Find<CheckedListBox>(screen, "_clbMp3").SetItemChecked(0, true);
            // The add is written to the open project, so the list grows to two and the rule is on
            // disk afterwards.
            Find<Button>(screen, "_btnAddPoint").PerformClick();

            Assert.Equal(2, Find<ListBox>(screen, "_lstRules").Items.Count);

            // A point selected in this project is not applied to the same id in the next one.
            Find<ListBox>(screen, "_lstRules").SelectedIndex = 1;
            shell.Session.SetCurrentProject(other);
            Find<CheckedListBox>(screen, "_clbMp3").SetItemChecked(0, true);
            // The later asserts check both sides: Moulin stays in the first project, and Ecluse
            // keeps its name in the other.
            Find<Button>(screen, "_btnApplyEdit").PerformClick();
        });

        var saved = ProjectStore.Load(project.ProjectFolder).Rules.Last();
        Assert.Equal(("R002", "Moulin", 45.004, 5.001), (saved.Id, saved.Name, saved.Lat, saved.Lon));
        Assert.Equal(["0001.mp3"], saved.Mp3);
        Assert.Equal("Ecluse", ProjectStore.Load(other.ProjectFolder).Rules.Last().Name);
    }

    [Fact]
    public async Task Points_added_to_a_project_opened_from_an_agn_go_into_the_agn_the_shell_saves()
    {
        var project = CreateProjectWithRoute("Reouvert");
        AgnProjectFileService.BuildProjectDataFiles(project);
        var agn = Path.Combine(Root, "reouvert.agn");
        var service = new AgnPackageService();
        await service.CreateAgnAsync(project.ProjectFolder, agn);

        OnUiThread(() => new MainShellForm(), shell =>
        {
            // The task is polled rather than blocked on, because blocking the UI thread before
            // completion would stop continuations that need that thread. GetResult then rethrows
            // any failure.
            var open = shell.OpenAgnAsync(agn);
            WaitFor(() => open.IsCompleted);
            open.GetAwaiter().GetResult();
            // The rule is added only to the in-memory project; the shell's save is what writes it
            // into the .agn.
            shell.Session.CurrentProject.Rules.Add(new RuleModel { Id = "R002", Name = "Moulin", Lat = 45.004, Lon = 5.0, RadiusM = 40, Mp3 = ["0001.mp3"] });
            var save = shell.SaveProjectAsync();
            WaitFor(() => save.IsCompleted);
            save.GetAwaiter().GetResult();
        });

        // Reading the archive back shows both rules and the unchanged two-point route.
        var reopened = await service.LoadProjectFromAgnAsync(agn);
        Assert.Equal(["R001", "R002"], reopened.Rules.Select(r => r.Id));
        Assert.Equal(2, reopened.RoutePoints.Count);
    }

    [Fact]
    public async Task Agn_package_carries_the_chosen_cover_and_a_manifest_that_reads_back()
    {
        var project = CreateProjectWithRoute("Couverture");
        // The legacy form stores the absolute path of the chosen image; a .jpeg goes in as cover.jpg.
        project.CoverImagePath = Path.Combine(Root, "photo.jpeg");
        // A 40×30 JPEG, so the size read back identifies this image rather than a generated cover.
        using (var photo = new Bitmap(40, 30))
            photo.Save(project.CoverImagePath, ImageFormat.Jpeg);
        project.Author = "Equipe P13";
        ProjectStore.Save(project);
        AgnProjectFileService.BuildProjectDataFiles(project);
        var agn = Path.Combine(Root, "couverture.agn");
        var service = new AgnPackageService();

        await service.CreateAgnAsync(project.ProjectFolder, agn);
        using var cover = await service.ReadCoverImageAsync(agn);
        var manifest = await service.ReadManifestAsync(agn);

        using (var zip = ZipFile.OpenRead(agn))
        {
            Assert.NotNull(zip.GetEntry("cover.jpg"));
            // project.json names the cover the archive holds.
            using var json = System.Text.Json.JsonDocument.Parse(zip.GetEntry("project.json")!.Open());
            Assert.Equal("cover.jpg", json.RootElement.GetProperty("coverImage").GetString());
        }
        Assert.Equal(new Size(40, 30), cover!.Size);
        // Format AGN, version 2, with the id, name and author taken from the project.
        Assert.Equal(("AGN", 2, project.ProjectId, "PROJ13 Couverture", "Equipe P13"),
            (manifest!.Format, manifest.FormatVersion, manifest.ProjectId, manifest.ProjectName, manifest.Author));
        // One imported audio and one GPS rule, and 0.556 km matches the route length to three
        // decimals.
        Assert.Equal((1, 1), (manifest.AudioCount, manifest.GpsRuleCount));
        Assert.Equal(0.556, manifest.DistanceKm!.Value, 3);
    }

    [Fact]
    public async Task Agn_cover_is_generated_without_an_image_and_a_bare_zip_has_no_cover_nor_manifest()
    {
        var project = CreateProjectWithRoute("SansCouverture");
        AgnProjectFileService.BuildProjectDataFiles(project);
        var agn = Path.Combine(Root, "generee.agn");
        var bare = Path.Combine(Root, "nu.agn");
        // This archive holds only an empty points.json, so neither a cover nor a manifest can be
        // read from it.
        using (var zip = ZipFile.Open(bare, ZipArchiveMode.Create))
            zip.CreateEntry("points.json");
        var service = new AgnPackageService();

        await service.CreateAgnAsync(project.ProjectFolder, agn);
        using var generated = await service.ReadCoverImageAsync(agn);

        // Without a chosen image, a 1200×800 cover is generated.
        Assert.Equal(new Size(1200, 800), generated!.Size);
        Assert.Null(await service.ReadCoverImageAsync(bare));
        Assert.Null(await service.ReadManifestAsync(bare));
        // A missing archive throws instead of returning null.
        await Assert.ThrowsAsync<FileNotFoundException>(() => service.ReadManifestAsync(Path.Combine(Root, "absent.agn")));
    }
}
