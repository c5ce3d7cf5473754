/*
 * Packs a project folder into a .agn zip archive and reads such an archive back into a
 * ProjectModel. Export goes through BuildExportContextAsync, which reads the project, config and
 * points files, and then ValidateExportContext; CreateAgnAsync writes entries in a fixed order
 * only when that report has no blocking errors. Import extracts the zip, checks the extracted tree
 * with ValidateExtractedContentAsync, and LoadProjectFromAgnAsync then rebuilds the model. The
 * JsonElement readers at the bottom accept camelCase, snake_case and French property aliases.
 * Export and import store their reports in LastExportReport or LastImportReport before deciding
 * whether to throw, so callers can read the messages after a failure.
 */
using System.IO.Compression;
using KayakAudioguide.Helpers;
using KayakAudioguide.Models;

namespace KayakAudioguide.Services;

public class AgnPackageService
{
    /// <summary>
    /// Written as both Version and FormatVersion in every exported manifest. On import, a manifest
    /// whose resolved version is above this value is rejected, while lower versions pass.
    /// </summary>
    private const int SupportedManifestVersion = 2;
    /// <summary>
    /// Set by CreateAgnAsync before it checks for blocking errors, so it still holds the failing
    /// report when that method throws. All calls on this instance share it, and each later export
    /// replaces it.
    /// </summary>
    public AgnPackageReport? LastExportReport { get; private set; }
    /// <summary>
    /// First set by ExtractAgnAsync from the extracted-tree checks. LoadProjectFromAgnAsync then
    /// extends that same report object with the rebuild messages. It is assigned before any throw.
    /// </summary>
    public AgnPackageReport? LastImportReport { get; private set; }

    /// <summary>
    /// Builds and validates the package contents first, so a folder with blocking problems never
    /// touches the output file. Only after that is an existing .agn backed up (when requested) and
    /// deleted. Missing required source files surface as FileNotFoundException from
    /// BuildExportContextAsync, and malformed JSON surfaces as the serializer's exceptions.
    /// </summary>
    public async Task CreateAgnAsync(string sourceProjectFolder, string outputAgnFile, bool normalizeEndRouteWithoutRecipients = false, bool createBackup = false)
    {
        // Génération d'un package .agn exploitable :
        // project.json + config.json + points.json + data/ + manifest.json + cover.(png|jpg) + audio/mp3/*.mp3.
        if (string.IsNullOrWhiteSpace(sourceProjectFolder)) throw new ArgumentException("Le dossier source du projet est requis.", nameof(sourceProjectFolder));
        if (string.IsNullOrWhiteSpace(outputAgnFile)) throw new ArgumentException("Le chemin de sortie AGN est requis.", nameof(outputAgnFile));
        if (!Directory.Exists(sourceProjectFolder)) throw new DirectoryNotFoundException("Dossier projet introuvable: " + sourceProjectFolder);

        // The parsed project and the resolved paths in this context are reused by validation, by
        // the manifest and by every entry written below.
        var context = await BuildExportContextAsync(sourceProjectFolder).ConfigureAwait(false);
        // Normalization runs before validation, so the end-route checks in ValidateExportContext
        // judge the project in the same state that is exported.
        ProjectEndRouteNormalizer.NormalizeForProjectSaveAndLoad(context.Project);
        var report = ValidateExportContext(context);
        LastExportReport = report;
        if (report.HasBlockingErrors)
            throw new InvalidDataException(report.ToDisplayText("Export AGN bloque"));

        // When the output path has no directory part (GetDirectoryName gives null or an empty
        // string), the source folder is created instead and the file goes to the current folder.
        var outputFolder = Path.GetDirectoryName(outputAgnFile);
        Directory.CreateDirectory(string.IsNullOrEmpty(outputFolder) ? sourceProjectFolder : outputFolder);
        if (!outputAgnFile.EndsWith(".agn", StringComparison.OrdinalIgnoreCase))
            outputAgnFile += ".agn";
        // The backup has to happen before the delete below, because it copies the old package. An
        // existing file at the archive path is overwritten.
        if (createBackup && File.Exists(outputAgnFile))
            File.Copy(outputAgnFile, AgnProjectFileService.BuildArchivePath(context.Project), true);
        // Deleting first lets FileMode.CreateNew succeed, since CreateNew throws IOException when
        // the file already exists.
        if (File.Exists(outputAgnFile))
            File.Delete(outputAgnFile);

        // No sharing keeps other processes out while the archive is written. The using
        // declarations dispose in reverse order: the zip goes first and writes its central
        // directory into the still-open stream, and then the stream closes. leaveOpen stops the
        // zip from closing the stream itself.
        using var output = new FileStream(outputAgnFile, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);

        // Entries are written strictly one after another because Create mode allows only one open
        // entry stream at a time, and each helper closes its entry before returning.
        await WriteJsonEntryAsync(zip, "manifest.json", BuildManifest(context)).ConfigureAwait(false);
        // The root project.json holds the portable payload. Its coverImage is the entry name
        // AddCoverAsync will use, so the two stay consistent only while ResolveCoverPath gives the
        // same answer on both calls.
        await WriteJsonEntryAsync(zip, "project.json", BuildPortableProjectPayload(context.Project, CoverEntryName(ResolveCoverPath(context)))).ConfigureAwait(false);
        // config.json and points.json are copied byte for byte from the resolved source files and
        // are not re-serialized from the model. The same bytes go to the root and to data/.
        await CopyFileEntryAsync(zip, context.ConfigJsonPath, "config.json").ConfigureAwait(false);
        await CopyFileEntryAsync(zip, context.PointsJsonPath, "points.json").ConfigureAwait(false);

        // data/ repeats the project-folder layout. Its project.json comes from
        // ExportPayloadFactory rather than from the portable payload above.
        EnsureDirectoryEntry(zip, "data/");
        await WriteJsonEntryAsync(zip, "data/project.json", ExportPayloadFactory.BuildProjectPayload(context.Project)).ConfigureAwait(false);
        await CopyFileEntryAsync(zip, context.ConfigJsonPath, "data/config.json").ConfigureAwait(false);
        await CopyFileEntryAsync(zip, context.PointsJsonPath, "data/points.json").ConfigureAwait(false);

        // The audio/ and audio/mp3/ directory entries are written even when there is no source mp3
        // folder, so an extracted package always contains an audio/mp3 directory, possibly empty.
        EnsureDirectoryEntry(zip, "audio/");
        EnsureDirectoryEntry(zip, "audio/mp3/");
        if (context.Mp3Folder is not null)
            await AddMp3DirectoryAsync(zip, context.Mp3Folder, "audio/mp3").ConfigureAwait(false);

        // audio/system is added only when the source has a system folder, with audio/system
        // preferred over system.
        if (context.SystemFolder is not null)
        {
            EnsureDirectoryEntry(zip, "audio/system/");
            await AddMp3DirectoryAsync(zip, context.SystemFolder, "audio/system").ConfigureAwait(false);
        }

        await AddCoverAsync(zip, context).ConfigureAwait(false);
    }

    /// <summary>
    /// destinationFolder is deleted recursively before extraction, so anything already in it is
    /// lost. Extraction happens before validation, so a rejected package still leaves its files in
    /// the folder. The mp3 and system mirrors are made only for accepted packages.
    /// </summary>
    public async Task ExtractAgnAsync(string agnFilePath, string destinationFolder)
    {
        if (string.IsNullOrWhiteSpace(agnFilePath)) throw new ArgumentException("Le chemin du fichier AGN est requis.", nameof(agnFilePath));
        if (string.IsNullOrWhiteSpace(destinationFolder)) throw new ArgumentException("Le dossier de destination est requis.", nameof(destinationFolder));

        ValidateAgnFileExists(agnFilePath);

        if (Directory.Exists(destinationFolder))
            Directory.Delete(destinationFolder, recursive: true);

        Directory.CreateDirectory(destinationFolder);
        try
        {
            // ZipFile.ExtractToDirectory is synchronous, so it runs on the thread pool. A corrupt
            // zip raises InvalidDataException, which is rethrown with a French message. Other
            // extraction failures propagate unchanged.
            await Task.Run(() => ZipFile.ExtractToDirectory(agnFilePath, destinationFolder, overwriteFiles: true)).ConfigureAwait(false);
        }
        catch (InvalidDataException ex)
        {
            throw new InvalidDataException("Le fichier .agn est invalide ou corrompu.", ex);
        }

        var report = await ValidateExtractedContentAsync(destinationFolder).ConfigureAwait(false);
        LastImportReport = report;
        if (report.HasBlockingErrors)
            throw new InvalidDataException(report.ToDisplayText("Import AGN bloque"));
        // Reached only after validation passes. It copies audio/mp3 and audio/system to mp3 and
        // system, so both folder layouts exist in the extracted tree.
        NormalizeExtractedAudioFolders(destinationFolder);
    }

    /// <summary>
    /// The GUID-named temp folder becomes the returned project's ProjectFolder, so it is left in
    /// place after success. InvalidDataException passes through unchanged. Any other exception is
    /// logged and wrapped in InvalidOperationException, including ArgumentException or
    /// FileNotFoundException from ExtractAgnAsync and JsonException from reading project.json.
    /// </summary>
    public async Task<ProjectModel> LoadProjectFromAgnAsync(string agnFilePath)
    {
        var tempFolder = Path.Combine(Path.GetTempPath(), $"agn_{Guid.NewGuid():N}");
        Logger.Info("[AGN LOAD] Start path=" + agnFilePath + " temp=" + tempFolder);
        try
        {
            Logger.Info("[AGN LOAD] ExtractAgnAsync begin");
            await ExtractAgnAsync(agnFilePath, tempFolder).ConfigureAwait(false);
            Logger.Info("[AGN LOAD] ExtractAgnAsync end");
            // ExtractAgnAsync has just set LastImportReport, so rebuild messages are appended to
            // that same object. The fresh report is used only if the property is null.
            var report = LastImportReport ?? new AgnPackageReport();
            Logger.Info("[AGN LOAD] RebuildProjectFromExtractedAgnAsync begin");
            var project = await RebuildProjectFromExtractedAgnAsync(tempFolder, report).ConfigureAwait(false);
            // RebuildProjectFromExtractedAgnAsync already ends with the same normalizer, so this
            // is a second pass on the rebuilt model.
            ProjectEndRouteNormalizer.NormalizeForProjectSaveAndLoad(project);
            Logger.Info("[AGN LOAD] RebuildProjectFromExtractedAgnAsync end" + Environment.NewLine + Logger.DescribeProject(project, agnFilePath));
            LastImportReport = report;
            // Blocking errors from extraction have already thrown inside ExtractAgnAsync. This
            // check therefore acts on what the rebuild added, such as referenced MP3 files that
            // are missing.
            if (report.HasBlockingErrors)
                throw new InvalidDataException(report.ToDisplayText("Import AGN bloque"));

            Logger.Info("[AGN LOAD] Success projectId=" + project.ProjectId);
            return project;
        }
        catch (InvalidDataException ex)
        {
            Logger.Error($"[AGN LOAD] InvalidDataException path={agnFilePath} temp={tempFolder}{Environment.NewLine}{ex}");
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error($"[AGN LOAD] Failed path={agnFilePath} temp={tempFolder}{Environment.NewLine}{ex}");
            throw new InvalidOperationException("Impossible de charger le projet depuis le fichier AGN.", ex);
        }
    }

    /// <summary>
    /// Runs the same reading and checks as CreateAgnAsync but writes nothing and skips
    /// ProjectEndRouteNormalizer, so the end-route checks judge the project as stored. Neither
    /// report property is set. Missing required files throw instead of being reported.
    /// </summary>
    public async Task<AgnPackageReport> ValidateExportAsync(string sourceProjectFolder)
    {
        var context = await BuildExportContextAsync(sourceProjectFolder).ConfigureAwait(false);
        return ValidateExportContext(context);
    }

    /// <summary>
    /// Reads manifest.json straight from the zip without extracting, and returns null when that
    /// entry is absent. FileShare.ReadWrite allows opening a file that another handle holds open
    /// for writing.
    /// </summary>
    public async Task<ManifestModel?> ReadManifestAsync(string agnFilePath)
    {
        ValidateAgnFileExists(agnFilePath);
        using var stream = new FileStream(agnFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        var entry = archive.GetEntry("manifest.json");
        if (entry is null) return null;
        using var entryStream = entry.Open();
        return await System.Text.Json.JsonSerializer.DeserializeAsync<ManifestModel>(entryStream, JsonOptions.Pretty).ConfigureAwait(false);
    }

    /// <summary>
    /// Looks for cover.png, then cover.jpg, then cover.jpeg. The entry is buffered in memory
    /// because GDI+ needs a seekable stream that stays open for an Image created by FromStream. The
    /// new Bitmap copy detaches the result from that stream, which is disposed on return. The
    /// caller owns the returned image and disposes it.
    /// </summary>
    public async Task<Image?> ReadCoverImageAsync(string agnFilePath)
    {
        ValidateAgnFileExists(agnFilePath);
        using var stream = new FileStream(agnFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        var entry = archive.GetEntry("cover.png") ?? archive.GetEntry("cover.jpg") ?? archive.GetEntry("cover.jpeg");
        if (entry is null) return null;
        using var entryStream = entry.Open();
        using var memory = new MemoryStream();
        await entryStream.CopyToAsync(memory).ConfigureAwait(false);
        memory.Position = 0;
        using var image = Image.FromStream(memory);
        return new Bitmap(image);
    }

    /// <summary>
    /// Required files throw FileNotFoundException. project.json is preferred at the root (the saved
    /// project) over data/; config.json and points.json are preferred in data/, where they are
    /// rebuilt before each export, over the root copies an extracted .agn keeps. audio/mp3 is
    /// preferred over mp3.
    /// </summary>
    private static async Task<ExportContext> BuildExportContextAsync(string sourceProjectFolder)
    {
        // Candidate order is priority: the first existing path wins. Each call throws
        // FileNotFoundException listing its candidates when none exists.
        var sourceProjectJson = ResolveRequiredFile(sourceProjectFolder, "project.json", Path.Combine("data", "project.json"));
        var sourceConfigJson = ResolveRequiredFile(sourceProjectFolder, Path.Combine("data", "config.json"), "config.json");
        var sourcePointsJson = ResolveRequiredFile(sourceProjectFolder, Path.Combine("data", "points.json"), "points.json");
        var sourceMp3Folder = ResolveOptionalDirectory(sourceProjectFolder, Path.Combine("audio", "mp3"), "mp3");
        // Optional folders resolve to null when neither location exists. Later steps then skip MP3
        // discovery, MP3 copying and system audio.
        var sourceSystemFolder = ResolveOptionalDirectory(sourceProjectFolder, Path.Combine("audio", "system"), "system");

        // ApplyConfigJsonAsync then overwrites Config and ApplyPointsJsonAsync replaces Rules, so
        // config.json and points.json win over whatever project.json held.
        var project = await ReadProjectJsonAsync(sourceProjectJson).ConfigureAwait(false);
        // ProjectFolder always becomes the source folder, whatever value project.json stored.
        project.ProjectFolder = sourceProjectFolder;
        await ApplyConfigJsonAsync(project, sourceConfigJson).ConfigureAwait(false);
        await ApplyPointsJsonAsync(project, sourcePointsJson).ConfigureAwait(false);
        // MP3 files on disk that are not already listed in Audios are appended, so the portable
        // payload lists them too.
        AddDiscoveredAudios(project, sourceMp3Folder);

        return new ExportContext(
            SourceFolder: sourceProjectFolder,
            ProjectJsonPath: sourceProjectJson,
            ConfigJsonPath: sourceConfigJson,
            PointsJsonPath: sourcePointsJson,
            Mp3Folder: sourceMp3Folder,
            SystemFolder: sourceSystemFolder,
            Project: project);
    }

    /// <summary>
    /// The three info lines need no checks of their own: reaching this point means
    /// BuildExportContextAsync read all three files without throwing.
    /// </summary>
    private static AgnPackageReport ValidateExportContext(ExportContext context)
    {
        var report = new AgnPackageReport();
        report.AddInfo("project.json valide");
        report.AddInfo("config.json valide");
        report.AddInfo("points.json valide");
        ValidateCoordinates(context.Project, report);
        // MP3 references are matched against the mp3 folder only. Files in the system folder do
        // not satisfy rule references.
        BuildMp3Report(context.Project, context.Mp3Folder, report);
        // Both folders are opened file by file, because CopyFileEntryAsync would otherwise fail on
        // an unreadable file partway through the export.
        ValidateReadableFiles(context.Mp3Folder, report);
        ValidateReadableFiles(context.SystemFolder, report);

        // The end-route point is checked only when it is enabled. A disabled end route with
        // missing coordinates passes.
        if (context.Project.EndRouteNotification?.Enabled == true)
        {
            var endRoute = context.Project.EndRouteNotification;
            if (endRoute.Latitude is null || endRoute.Longitude is null)
                report.AddError("Fin de parcours active sans coordonnees GPS.");
            else if (!IsValidLatitude(endRoute.Latitude.Value) || !IsValidLongitude(endRoute.Longitude.Value))
                report.AddError("Coordonnees GPS invalides pour la fin de parcours.");
        }

        return report;
    }

    /// <summary>
    /// Fills the manifest from the project and from the live folder. AudioCount is the number of
    /// top-level .mp3 files in the mp3 folder, and system audio is not counted.
    /// </summary>
    private static ManifestModel BuildManifest(ExportContext context)
    {
        var project = context.Project;
        // One timestamp serves both CreatedUtc and ModifiedUtc, so a fresh export shows them
        // equal.
        var createdUtc = DateTime.UtcNow;
        var audioFiles = context.Mp3Folder is not null
            ? Directory.GetFiles(context.Mp3Folder, "*.mp3", SearchOption.TopDirectoryOnly)
            : Array.Empty<string>();
        // Route statistics are recalculated on every export rather than read from the project.
        var stats = new ProjectRouteStatsService().Calculate(project);
        // A blank ProjectId is replaced by a generated id in the manifest only; the project object
        // is left as is. Tags are trimmed, blanks are dropped, and case-insensitive duplicates are
        // removed keeping the first: [' Lac', 'lac', ''] gives ['Lac']. Zero distance or duration
        // becomes null. Distance is rounded to 3 decimals, and elevations and altitudes to whole
        // metres.
        return new ManifestModel
        {
            Format = "AGN",
            Version = SupportedManifestVersion,
            FormatVersion = SupportedManifestVersion,
            ProjectId = string.IsNullOrWhiteSpace(project.ProjectId) ? ProjectStore.GenerateProjectId(project.Name) : project.ProjectId,
            ProjectName = project.Name ?? "",
            Author = project.Author ?? "",
            Description = project.Description ?? "",
            Language = string.IsNullOrWhiteSpace(project.Language) ? "fr" : project.Language.Trim(),
            Category = project.Category ?? "",
            Tags = project.Tags?.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? new List<string>(),
            CreatedUtc = createdUtc,
            ModifiedUtc = createdUtc,
            SoftwareMinVersion = "",
            ProjectVersion = project.ProjectVersion ?? "",
            AudioCount = audioFiles.Length,
            GpsRuleCount = project.Rules.Count,
            DistanceKm = stats.DistanceKm > 0 ? Math.Round(stats.DistanceKm, 3) : null,
            ElevationGainM = stats.ElevationGainM is null ? null : Math.Round(stats.ElevationGainM.Value, 0),
            ElevationLossM = stats.ElevationLossM is null ? null : Math.Round(stats.ElevationLossM.Value, 0),
            MinAltitudeM = stats.MinAltitudeM is null ? null : Math.Round(stats.MinAltitudeM.Value, 0),
            MaxAltitudeM = stats.MaxAltitudeM is null ? null : Math.Round(stats.MaxAltitudeM.Value, 0),
            EstimatedDurationMin = stats.EstimatedDurationMin > 0 ? stats.EstimatedDurationMin : null,
            Difficulty = stats.Difficulty,
            HasEndRoute = project.EndRouteNotification?.Enabled == true,
            HasOutOfZone = project.ZoneSecurity?.Enabled == true,
            HasSos = !string.IsNullOrWhiteSpace(project.AlertProfileCode)
        };
    }

    /// <summary>
    /// Builds the root project.json: config is embedded whole, and end-route and zone-security data
    /// go through the Build* helpers. A blank language becomes 'fr' and a blank tenant becomes
    /// 'DEFAULT'. Route points keep both their stored order field and their list order.
    /// </summary>
    private static object BuildPortableProjectPayload(ProjectModel project, string coverEntry)
        => new
        {
            version = project.Version,
            projectId = project.ProjectId ?? "",
            name = project.Name ?? "",
            author = project.Author ?? "",
            description = project.Description ?? "",
            language = string.IsNullOrWhiteSpace(project.Language) ? "fr" : project.Language.Trim(),
            category = project.Category ?? "",
            tags = project.Tags ?? new List<string>(),
            projectVersion = project.ProjectVersion ?? "",
            tenantCode = project.TenantCode ?? "DEFAULT",
            alertProfileCode = ResolveAlertProfileCode(project),
            // The cover entry that AddCoverAsync writes.
            coverImage = coverEntry,
            audios = project.Audios.Select(a => new { file = a.File, title = a.Title, sourceText = a.SourceText }).ToList(),
            routePoints = project.RoutePoints.Select(p => new { order = p.Order, lat = p.Lat, lon = p.Lon, alt = p.Alt }).ToList(),
            rules = project.Rules.Select(r => new { id = r.Id, name = r.Name, type = r.Type, lat = r.Lat, lon = r.Lon, radiusM = r.RadiusM, mp3 = r.Mp3 }).ToList(),
            config = project.Config,
            endRouteNotification = BuildPrivateSafeEndRoute(project),
            zoneSecurity = BuildPrivateZoneSecurity(project)
        };

    /// <summary>
    /// Calls ZoneSecurityNormalizer.NormalizeBeforeExport on the project itself, so any changes it
    /// makes stay on the model passed in. Recipients are filtered with IsValidRecipient on the
    /// source objects before projection. A blank channel becomes 'SMS', a blank alert profile
    /// becomes 'DEFAULT', and reminderMode is always 'segment'.
    /// </summary>
    internal static object BuildPrivateZoneSecurity(ProjectModel project)
    {
        ZoneSecurityNormalizer.NormalizeBeforeExport(project);
        var zoneSecurity = project.ZoneSecurity ?? new ZoneSecurityConfig();
        return new
        {
            enabled = zoneSecurity.Enabled,
            maxDistanceFromTrackM = zoneSecurity.MaxDistanceFromTrackM,
            confirmDelaySec = zoneSecurity.ConfirmDelaySec,
            minGpsAccuracyM = zoneSecurity.MinGpsAccuracyM,
            alertProfileCode = string.IsNullOrWhiteSpace(zoneSecurity.AlertProfileCode) ? "DEFAULT" : zoneSecurity.AlertProfileCode.Trim(),
            sendSms = zoneSecurity.SendSms,
            sendAckToDevice = zoneSecurity.SendAckToDevice,
            reminderMode = "segment",
            recipients = (zoneSecurity.Recipients ?? new List<EndRouteRecipient>())
                .Where(ZoneSecurityNormalizer.IsValidRecipient)
                .Select(r => new
                {
                    name = r.Name ?? string.Empty,
                    phone = ProjectEndRouteNormalizer.ResolvePhone(r),
                    channel = string.IsNullOrWhiteSpace(r.Channel) ? "SMS" : r.Channel,
                    active = r.Active
                })
                .ToList()
        };
    }

    /// <summary>
    /// A disabled or absent end route is reduced to enabled=false alone, leaving out its name,
    /// coordinates and recipients. For an enabled one, recipients are projected first and then
    /// filtered on the phone returned by ProjectEndRouteNormalizer.ResolvePhone, not on the stored
    /// Phone field.
    /// </summary>
    internal static object BuildPrivateSafeEndRoute(ProjectModel project)
    {
        var endRoute = project.EndRouteNotification ?? new EndRouteNotificationModel();
        if (!endRoute.Enabled)
            return new { enabled = false };

        return new
        {
            enabled = true,
            name = string.IsNullOrWhiteSpace(endRoute.Name) ? "Fin de parcours" : endRoute.Name,
            latitude = endRoute.Latitude,
            longitude = endRoute.Longitude,
            radiusMeters = endRoute.RadiusMeters,
            triggerOnce = endRoute.TriggerOnce,
            alertProfileCode = ResolveAlertProfileCode(project),
            recipients = (endRoute.Recipients ?? new List<EndRouteRecipient>())
                .Select(r => new
                {
                    name = r.Name ?? string.Empty,
                    phone = ProjectEndRouteNormalizer.ResolvePhone(r),
                    channel = string.IsNullOrWhiteSpace(r.Channel) ? "SMS" : r.Channel,
                    active = r.Active
                })
                .Where(r => !string.IsNullOrWhiteSpace(r.phone))
                .ToList()
        };
    }

    /// <summary>
    /// Writes exactly one cover entry. When no file is found, CoverEntryName(null) gives
    /// 'cover.png', which matches the generated entry below, so the coverImage field in
    /// project.json names the entry that exists.
    /// </summary>
    private static async Task AddCoverAsync(ZipArchive archive, ExportContext context)
    {
        var cover = ResolveCoverPath(context);
        if (cover is not null)
        {
            // Bytes are copied as-is, not re-encoded.
            await CopyFileEntryAsync(archive, cover, CoverEntryName(cover)).ConfigureAwait(false);
            return;
        }

        // A cover is generated only when no image file was found. The PNG encoder needs a seekable
        // stream, which a zip entry is not, so the image is encoded in memory first.
        using var entry = archive.CreateEntry("cover.png", CompressionLevel.Optimal).Open();
        // CreateDefaultCover returns a new Bitmap that this method owns and disposes.
        using var bitmap = CreateDefaultCover(context.Project);
        using var png = new MemoryStream();
        bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        // Save leaves the position at the end of the stream, so without this rewind CopyToAsync
        // would copy nothing.
        png.Position = 0;
        await png.CopyToAsync(entry).ConfigureAwait(false);
    }

    /// <summary>
    /// A .jpg or .jpeg source is stored as cover.jpg. Any other extension, and a generated cover
    /// (no source), is named cover.png.
    /// </summary>
    private static string CoverEntryName(string? cover)
        => cover is not null &&
           (Path.GetExtension(cover).Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
            Path.GetExtension(cover).Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
            ? "cover.jpg"
            : "cover.png";

    /// <summary>
    /// Project.CoverImagePath wins when it names an existing .jpg, .jpeg or .png file, with a
    /// relative value taken from the source folder. Otherwise cover.jpg, cover.jpeg and cover.png
    /// in the folder root are tried in that order. Example: CoverImagePath 'img/front.gif' fails
    /// the extension check, so a root cover.png is used if present. Null means a cover will be
    /// generated.
    /// </summary>
    private static string? ResolveCoverPath(ExportContext context)
    {
        var relative = context.Project.CoverImagePath;
        if (!string.IsNullOrWhiteSpace(relative))
        {
            var rooted = Path.IsPathRooted(relative) ? relative : Path.Combine(context.SourceFolder, relative);
            if (IsSupportedCover(rooted))
                return rooted;
        }

        foreach (var candidate in new[] { "cover.jpg", "cover.jpeg", "cover.png" })
        {
            var path = Path.Combine(context.SourceFolder, candidate);
            if (IsSupportedCover(path))
                return path;
        }

        return null;
    }

    /// <summary>
    /// The extension check is case-insensitive, so 'COVER.PNG' passes. The file's contents are not
    /// inspected.
    /// </summary>
    private static bool IsSupportedCover(string path)
        => File.Exists(path) &&
           (path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith(".png", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Draws a 1200×800 gradient with the trimmed project name, or 'Audioguide Nomade' when the
    /// name is blank, plus a fixed subtitle. The title is drawn twice: first in translucent black 4
    /// px down and right, then in white, which produces a drop shadow. The caller disposes the
    /// bitmap.
    /// </summary>
    private static Bitmap CreateDefaultCover(ProjectModel project)
    {
        var bmp = new Bitmap(1200, 800);
        using var g = Graphics.FromImage(bmp);
        using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
            new Rectangle(0, 0, 1200, 800),
            Color.FromArgb(22, 84, 118),
            Color.FromArgb(234, 196, 76),
            35f);

        g.FillRectangle(brush, 0, 0, 1200, 800);
        using var fontTitle = new Font("Segoe UI", 56, FontStyle.Bold);
        using var fontSub = new Font("Segoe UI", 26, FontStyle.Regular);
        using var shadow = new SolidBrush(Color.FromArgb(80, 0, 0, 0));
        using var white = new SolidBrush(Color.White);

        var title = string.IsNullOrWhiteSpace(project.Name) ? "Audioguide Nomade" : project.Name.Trim();
        g.DrawString(title, fontTitle, shadow, 84, 264);
        g.DrawString(title, fontTitle, white, 80, 260);
        g.DrawString("Projet AGN V2", fontSub, white, 84, 350);
        return bmp;
    }

    /// <summary>
    /// Rebuilds in layers, each filling what the previous one left. First project.json (root, then
    /// data/), then blanks filled from the manifest, then config.json and points.json, which
    /// replace Config and Rules outright, then MP3 discovery, then fixed defaults. Problems go into
    /// the given report, except file and JSON failures from ReadProjectJsonAsync and the Apply*
    /// calls, which propagate.
    /// </summary>
    private static async Task<ProjectModel> RebuildProjectFromExtractedAgnAsync(string folder, AgnPackageReport report)
    {
        var manifestPath = ResolveOptionalFile(folder, "manifest.json");
        ManifestModel? manifest = null;
        if (manifestPath is not null)
        {
            // A read error is added to the report and manifest stays null, so the merge below is
            // skipped.
            manifest = await ReadJsonFileAsync<ManifestModel>(manifestPath, report, "manifest.json").ConfigureAwait(false);
        }

        var projectJsonPath = ResolveOptionalFile(folder, "project.json", Path.Combine("data", "project.json"));
        var project = projectJsonPath is not null
            ? await ReadProjectJsonAsync(projectJsonPath).ConfigureAwait(false)
            : new ProjectModel();

        if (projectJsonPath is null)
            report.AddWarning("project.json absent: reconstruction depuis config.json, points.json et MP3.");
        else
            report.AddInfo("project.json exploite");

        // The manifest only fills gaps. ReadProjectJsonAsync always returns a non-blank Name, so
        // the manifest name is used only when no project.json was found.
        if (manifest is not null)
        {
            if (string.IsNullOrWhiteSpace(project.ProjectId)) project.ProjectId = manifest.ProjectId;
            if (string.IsNullOrWhiteSpace(project.Name)) project.Name = manifest.ProjectName;
            project.Author = FirstNonEmpty(project.Author, manifest.Author);
            project.Description = FirstNonEmpty(project.Description, manifest.Description);
            project.Language = FirstNonEmpty(project.Language, manifest.Language, "fr");
            project.Category = FirstNonEmpty(project.Category, manifest.Category);
            project.ProjectVersion = FirstNonEmpty(project.ProjectVersion, manifest.ProjectVersion);
            // Tags are taken from the manifest only when the project has none.
            if ((project.Tags == null || project.Tags.Count == 0) && manifest.Tags.Count > 0)
                project.Tags = manifest.Tags;
        }

        // On import the root copies are preferred over data/, the reverse of the export order. In
        // a package written by CreateAgnAsync both copies hold the same bytes.
        var configPath = ResolveOptionalFile(folder, "config.json", Path.Combine("data", "config.json"));
        if (configPath is not null)
            await ApplyConfigJsonAsync(project, configPath).ConfigureAwait(false);

        var pointsPath = ResolveOptionalFile(folder, "points.json", Path.Combine("data", "points.json"));
        if (pointsPath is not null)
            await ApplyPointsJsonAsync(project, pointsPath).ConfigureAwait(false);

        // Missing MP3s are reported against the extracted folder, so every rule reference must
        // exist as a file in audio/mp3, or in mp3 when audio/mp3 is absent.
        var mp3Folder = ResolveOptionalDirectory(folder, Path.Combine("audio", "mp3"), "mp3");
        AddDiscoveredAudios(project, mp3Folder);
        BuildMp3Report(project, mp3Folder, report);

        // ProjectFolder points at the extracted folder, so a later export from this project
        // resolves its files there.
        project.ProjectFolder = folder;
        // The final defaults run in order: the name becomes 'Projet AGN' if blank, then an id is
        // generated from the settled name, then the tenant becomes 'DEFAULT'.
        if (string.IsNullOrWhiteSpace(project.Name)) project.Name = "Projet AGN";
        if (string.IsNullOrWhiteSpace(project.ProjectId)) project.ProjectId = ProjectStore.GenerateProjectId(project.Name);
        if (string.IsNullOrWhiteSpace(project.TenantCode)) project.TenantCode = "DEFAULT";
        ProjectEndRouteNormalizer.NormalizeForProjectSaveAndLoad(project);
        return project;
    }

    /// <summary>
    /// Only proves that the file exists and deserializes as T; the parsed value is discarded. The
    /// 'trouve' info is added unless some error in the report mentions the label, which covers the
    /// 'invalide' error that ReadJsonFileAsync adds on failure. With T as object any valid JSON
    /// passes; the rules array of points.json is required later by ApplyPointsJsonAsync.
    /// </summary>
    private static async Task ValidateJsonFileAsync<T>(string root, string label, AgnPackageReport report, params string[] candidates)
    {
        var path = ResolveOptionalFile(root, candidates);
        if (path is null)
        {
            report.AddError(label + " introuvable.");
            return;
        }

        await ReadJsonFileAsync<T>(path, report, label).ConfigureAwait(false);
        if (!report.Errors.Any(e => e.Contains(label, StringComparison.OrdinalIgnoreCase)))
            report.AddInfo(label + " trouve");
    }

    /// <summary>
    /// Judges the extracted files without building a project. Only the manifest, config.json and
    /// points.json can produce errors here. A missing project.json or mp3 folder is only a warning.
    /// </summary>
    private static async Task<AgnPackageReport> ValidateExtractedContentAsync(string extractedFolder)
    {
        var report = new AgnPackageReport();
        var manifestPath = ResolveOptionalFile(extractedFolder, "manifest.json");
        if (manifestPath is null)
            report.AddError("manifest.json manquant.");
        else
        {
            var manifest = await ReadJsonFileAsync<ManifestModel>(manifestPath, report, "manifest.json").ConfigureAwait(false);
            if (manifest is not null)
            {
                report.AddInfo("manifest trouve");
                // Examples: FormatVersion 0 with Version 3 resolves to 3 and is rejected;
                // FormatVersion 2 with Version 5 resolves to 2 and passes.
                var manifestVersion = ResolveManifestVersion(manifest);
                // Format is compared case-insensitively, so 'agn' is accepted.
                if (!string.Equals(manifest.Format, "AGN", StringComparison.OrdinalIgnoreCase))
                    report.AddError("Format AGN non reconnu dans manifest.json.");
                // A missing or zero version resolves to 0 and is accepted.
                if (manifestVersion > SupportedManifestVersion)
                    report.AddError($"Version AGN non supportee: {manifestVersion}.");
            }
        }

        await ValidateJsonFileAsync<ConfigModel>(extractedFolder, "config.json", report, "config.json", Path.Combine("data", "config.json")).ConfigureAwait(false);
        await ValidateJsonFileAsync<object>(extractedFolder, "points.json", report, "points.json", Path.Combine("data", "points.json")).ConfigureAwait(false);
        if (ResolveOptionalFile(extractedFolder, "project.json", Path.Combine("data", "project.json")) is null)
            report.AddWarning("project.json absent ou ignore: reconstruction automatique prevue.");
        else
            report.AddInfo("project trouve");

        var mp3Folder = ResolveOptionalDirectory(extractedFolder, Path.Combine("audio", "mp3"), "mp3");
        if (mp3Folder is null)
            report.AddWarning("Dossier MP3 absent: le projet sera ouvert sans audio.");
        else
            report.AddInfo($"{Directory.GetFiles(mp3Folder, "*.mp3", SearchOption.TopDirectoryOnly).Length} MP3 trouve(s)");

        return report;
    }

    /// <summary>
    /// Called before any zip is opened. The exception carries the path as its FileName.
    /// </summary>
    private static void ValidateAgnFileExists(string agnFilePath)
    {
        if (!File.Exists(agnFilePath))
            throw new FileNotFoundException("Fichier AGN introuvable: " + agnFilePath, agnFilePath);
    }

    /// <summary>
    /// In ZipArchiveMode.Create only one entry stream may be open at a time. The using closes
    /// this entry before the caller creates the next one.
    /// </summary>
    private static async Task WriteJsonEntryAsync<T>(ZipArchive archive, string entryName, T payload)
    {
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        using var stream = entry.Open();
        await System.Text.Json.JsonSerializer.SerializeAsync(stream, payload, JsonOptions.Pretty).ConfigureAwait(false);
    }

    /// <summary>
    /// The entry is opened before the source file, and both close on return, which frees the
    /// archive for the next entry. A missing or locked source file throws, ends the export, and
    /// leaves a partial archive on disk.
    /// </summary>
    private static async Task CopyFileEntryAsync(ZipArchive archive, string sourceFile, string entryName)
    {
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        using var archiveStream = entry.Open();
        using var fileStream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read);
        await fileStream.CopyToAsync(archiveStream).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies only top-level .mp3 files; subfolders and other extensions are not packaged. Entry
    /// names use '/' as zip paths require, so a file a.mp3 in the mp3 folder becomes
    /// 'audio/mp3/a.mp3'.
    /// </summary>
    private static async Task AddMp3DirectoryAsync(ZipArchive archive, string sourceDirectory, string targetDirectory)
    {
        var files = Directory.GetFiles(sourceDirectory, "*.mp3", SearchOption.TopDirectoryOnly);
        foreach (var file in files)
        {
            var name = Path.GetFileName(file);
            var entryName = targetDirectory + "/" + name;
            await CopyFileEntryAsync(archive, file, entryName).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A trailing '/' marks a directory entry. It is written empty and uncompressed, so extraction
    /// creates the folder even when no files follow it.
    /// </summary>
    private static void EnsureDirectoryEntry(ZipArchive archive, string entryName)
    {
        if (!entryName.EndsWith("/", StringComparison.Ordinal))
            entryName += "/";
        archive.CreateEntry(entryName, CompressionLevel.NoCompression);
    }

    /// <summary>
    /// The exception message lists the relative candidates that were tried, in priority order.
    /// </summary>
    private static string ResolveRequiredFile(string baseFolder, params string[] relativeCandidates)
    {
        var file = ResolveOptionalFile(baseFolder, relativeCandidates);
        if (file is not null)
            return file;

        throw new FileNotFoundException("Fichier obligatoire manquant. Candidats: " + string.Join(", ", relativeCandidates));
    }

    /// <summary>
    /// Candidates are tried in the given order and the first existing file wins. A directory
    /// carrying a candidate's name does not count.
    /// </summary>
    private static string? ResolveOptionalFile(string baseFolder, params string[] relativeCandidates)
    {
        foreach (var rel in relativeCandidates)
        {
            var full = Path.Combine(baseFolder, rel);
            if (File.Exists(full))
                return full;
        }

        return null;
    }

    /// <summary>
    /// Same priority rule as ResolveOptionalFile. A file carrying a candidate's name does not
    /// count.
    /// </summary>
    private static string? ResolveOptionalDirectory(string baseFolder, params string[] relativeCandidates)
    {
        foreach (var rel in relativeCandidates)
        {
            var full = Path.Combine(baseFolder, rel);
            if (Directory.Exists(full))
                return full;
        }

        return null;
    }

    /// <summary>
    /// Turns read and JSON failures into a report error '&lt;label&gt; invalide: …' and returns
    /// default, which is null for reference types. Other exception types still propagate. A file
    /// whose content is just the JSON literal null also returns null, with no error.
    /// </summary>
    private static async Task<T?> ReadJsonFileAsync<T>(string path, AgnPackageReport report, string label)
    {
        try
        {
            var json = await File.ReadAllTextAsync(path).ConfigureAwait(false);
            return System.Text.Json.JsonSerializer.Deserialize<T>(json, JsonOptions.Pretty);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            report.AddError(label + " invalide: " + ex.Message);
            return default;
        }
    }

    /// <summary>
    /// Tries the typed ProjectModel first and keeps it only if IsCompleteProjectModel accepts it.
    /// Malformed JSON or an incomplete model falls through to a tolerant reader that accepts names
    /// like project_id or projectName. That reader never sets Config, which ApplyConfigJsonAsync
    /// fills later. JSON that cannot be parsed at all throws JsonException from JsonDocument.Parse.
    /// </summary>
    private static async Task<ProjectModel> ReadProjectJsonAsync(string projectJsonPath)
    {
        var json = await File.ReadAllTextAsync(projectJsonPath).ConfigureAwait(false);
        try
        {
            var model = System.Text.Json.JsonSerializer.Deserialize<ProjectModel>(json, JsonOptions.Pretty);
            if (model is not null && IsCompleteProjectModel(model))
                return model;
        }
        catch (System.Text.Json.JsonException)
        {
        }

        // The root must be a JSON object: TryGetProperty, used by every reader below, throws
        // InvalidOperationException for any other root kind.
        using var document = System.Text.Json.JsonDocument.Parse(json);
        var root = document.RootElement;
        // A blank name or language gets the usual default ('Projet AGN', 'fr'). The coverImage
        // field written by the portable payload is read into CoverImagePath, so re-exporting an
        // extracted folder finds its cover.
        var project = new ProjectModel
        {
            ProjectId = ReadString(root, "projectId", "project_id"),
            Name = FirstNonEmpty(ReadString(root, "name", "projectName", "project_name"), "Projet AGN"),
            TenantCode = FirstNonEmpty(ReadString(root, "tenantCode", "tenant_code"), "DEFAULT"),
            AlertProfileCode = ReadString(root, "alertProfileCode", "alert_profile_code"),
            Author = ReadString(root, "author"),
            Description = ReadString(root, "description"),
            Language = FirstNonEmpty(ReadString(root, "language"), "fr"),
            Category = ReadString(root, "category"),
            ProjectVersion = ReadString(root, "projectVersion", "project_version"),
            CoverImagePath = ReadString(root, "coverImage", "coverImagePath")
        };

        if (root.TryGetProperty("tags", out var tags) && tags.ValueKind == System.Text.Json.JsonValueKind.Array)
            project.Tags = tags.EnumerateArray().Select(e => e.GetString() ?? "").Where(t => !string.IsNullOrWhiteSpace(t)).ToList();

        // Audios without a file name and rules without an id are dropped. All route points are
        // kept, with missing numbers read as 0.
        if (root.TryGetProperty("audios", out var audios) && audios.ValueKind == System.Text.Json.JsonValueKind.Array)
            project.Audios = audios.EnumerateArray().Select(ReadAudio).Where(a => !string.IsNullOrWhiteSpace(a.File)).ToList();

        if (root.TryGetProperty("routePoints", out var routePoints) && routePoints.ValueKind == System.Text.Json.JsonValueKind.Array)
            project.RoutePoints = routePoints.EnumerateArray().Select(ReadRoutePoint).ToList();

        if (root.TryGetProperty("rules", out var rules) && rules.ValueKind == System.Text.Json.JsonValueKind.Array)
            project.Rules = rules.EnumerateArray().Select(ReadRule).Where(r => !string.IsNullOrWhiteSpace(r.Id)).ToList();

        if (root.TryGetProperty("endRouteNotification", out var endRoute) && endRoute.ValueKind == System.Text.Json.JsonValueKind.Object)
            project.EndRouteNotification = ReadEndRoute(endRoute);

        if (root.TryGetProperty("zoneSecurity", out var zoneSecurity) && zoneSecurity.ValueKind == System.Text.Json.JsonValueKind.Object)
            project.ZoneSecurity = ReadZoneSecurity(zoneSecurity);

        return project;
    }

    /// <summary>
    /// A model is complete with a non-blank name plus at least one rule, at least one audio, or a
    /// config. Example: name 'Lac' with no rules, no audios and a null Config fails, so it goes to
    /// the tolerant reader.
    /// </summary>
    private static bool IsCompleteProjectModel(ProjectModel model)
        => !string.IsNullOrWhiteSpace(model.Name) && (model.Rules.Count > 0 || model.Audios.Count > 0 || model.Config is not null);

    /// <summary>
    /// Replaces Config entirely. Content that is the JSON literal null yields an empty ConfigModel,
    /// and malformed JSON throws JsonException.
    /// </summary>
    private static async Task ApplyConfigJsonAsync(ProjectModel project, string configPath)
    {
        var json = await File.ReadAllTextAsync(configPath).ConfigureAwait(false);
        project.Config = System.Text.Json.JsonSerializer.Deserialize<ConfigModel>(json, JsonOptions.Pretty) ?? new ConfigModel();
    }

    /// <summary>
    /// Replaces project.Rules with the 'rules' array and drops entries without an id. A missing or
    /// non-array 'rules' throws InvalidDataException. A root that is not an object makes
    /// TryGetProperty throw InvalidOperationException instead.
    /// </summary>
    private static async Task ApplyPointsJsonAsync(ProjectModel project, string pointsPath)
    {
        var json = await File.ReadAllTextAsync(pointsPath).ConfigureAwait(false);
        using var document = System.Text.Json.JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("rules", out var rulesElement) || rulesElement.ValueKind != System.Text.Json.JsonValueKind.Array)
            throw new InvalidDataException("points.json ne contient pas de tableau rules.");

        project.Rules = rulesElement.EnumerateArray().Select(ReadRule).Where(r => !string.IsNullOrWhiteSpace(r.Id)).ToList();
    }

    /// <summary>
    /// Defaults are type 'point', radius 25 m, and lat and lon 0; radiusM is tried before radius_m.
    /// Example: {'id':'r1','radius_m':40} gives a point rule at 0,0 with radius 40.
    /// </summary>
    private static RuleModel ReadRule(System.Text.Json.JsonElement element)
    {
        var rule = new RuleModel
        {
            Id = ReadString(element, "id"),
            Name = ReadString(element, "name"),
            Type = FirstNonEmpty(ReadString(element, "type"), "point"),
            Lat = ReadDouble(element, "lat"),
            Lon = ReadDouble(element, "lon"),
            RadiusM = ReadDouble(element, "radiusM", "radius_m", defaultValue: 25)
        };

        // mp3 is read only when it is an array. Null elements become empty strings and are
        // dropped.
        if (element.TryGetProperty("mp3", out var mp3) && mp3.ValueKind == System.Text.Json.JsonValueKind.Array)
            rule.Mp3 = mp3.EnumerateArray().Select(e => e.GetString() ?? "").Where(v => !string.IsNullOrWhiteSpace(v)).ToList();

        return rule;
    }

    /// <summary>
    /// Absent or non-string fields become empty strings. The caller then drops audios with an empty
    /// file.
    /// </summary>
    private static AudioItem ReadAudio(System.Text.Json.JsonElement element)
        => new()
        {
            File = ReadString(element, "file"),
            Title = ReadString(element, "title"),
            SourceText = ReadString(element, "sourceText")
        };

    /// <summary>
    /// Alt stays null when absent or not a number, unlike lat and lon, which default to 0. Order
    /// also defaults to 0.
    /// </summary>
    private static RoutePointModel ReadRoutePoint(System.Text.Json.JsonElement element)
        => new()
        {
            Order = ReadInt(element, "order"),
            Lat = ReadDouble(element, "lat"),
            Lon = ReadDouble(element, "lon"),
            Alt = TryReadDouble(element, out var alt, "alt") ? alt : null
        };

    /// <summary>
    /// Enabled defaults to false. triggerOnce defaults to true only when the property is absent; if
    /// it is present but not a boolean, ReadBool returns false, so 'triggerOnce': null gives false.
    /// The radius comes from radiusMeters, then radius_m, then 80. Recipients without a phone are
    /// dropped.
    /// </summary>
    private static EndRouteNotificationModel ReadEndRoute(System.Text.Json.JsonElement element)
    {
        var endRoute = new EndRouteNotificationModel
        {
            Enabled = ReadBool(element, "enabled"),
            Name = FirstNonEmpty(ReadString(element, "name"), "Fin de parcours"),
            Latitude = TryReadDouble(element, out var latitude, "latitude", "lat") ? latitude : null,
            Longitude = TryReadDouble(element, out var longitude, "longitude", "lon") ? longitude : null,
            RadiusMeters = ReadInt(element, "radiusMeters", "radius_m", 80),
            TriggerOnce = !element.TryGetProperty("triggerOnce", out _) || ReadBool(element, "triggerOnce")
        };

        if (element.TryGetProperty("recipients", out var recipients) && recipients.ValueKind == System.Text.Json.JsonValueKind.Array)
            endRoute.Recipients = recipients.EnumerateArray().Select(ReadEndRouteRecipient).Where(r => !string.IsNullOrWhiteSpace(r.Phone)).ToList();

        return endRoute;
    }

    /// <summary>
    /// Each field accepts several aliases. Active is true unless its value is JSON false, so
    /// 'active': null or 'active': 0 stays active. A blank channel becomes 'SMS'.
    /// </summary>
    private static EndRouteRecipient ReadEndRouteRecipient(System.Text.Json.JsonElement element)
        => new()
        {
            Name = ReadString(element, "name", "nom", "label", "libelle"),
            Phone = FirstNonEmpty(ReadString(element, "phone", "telephone", "destination", "value"), string.Empty),
            Channel = FirstNonEmpty(ReadString(element, "channel", "canal"), "SMS"),
            Active = !element.TryGetProperty("active", out var active) || active.ValueKind != System.Text.Json.JsonValueKind.False
        };

    /// <summary>
    /// Defaults when a property is absent: max distance 100 m, confirm delay 60 s, GPS accuracy 50
    /// m, alert profile 'DEFAULT', and sendSms and sendAckToDevice true. Enabled defaults to false.
    /// </summary>
    private static ZoneSecurityConfig ReadZoneSecurity(System.Text.Json.JsonElement element)
    {
        var zoneSecurity = new ZoneSecurityConfig
        {
            Enabled = ReadBool(element, "enabled"),
            MaxDistanceFromTrackM = ReadDouble(element, "maxDistanceFromTrackM", 100),
            ConfirmDelaySec = ReadInt(element, "confirmDelaySec", 60),
            MinGpsAccuracyM = ReadDouble(element, "minGpsAccuracyM", 50),
            AlertProfileCode = FirstNonEmpty(ReadString(element, "alertProfileCode"), "DEFAULT"),
            SendSms = !element.TryGetProperty("sendSms", out _) || ReadBool(element, "sendSms"),
            SendAckToDevice = !element.TryGetProperty("sendAckToDevice", out _) || ReadBool(element, "sendAckToDevice")
        };

        if (element.TryGetProperty("recipients", out var recipients) && recipients.ValueKind == System.Text.Json.JsonValueKind.Array)
            zoneSecurity.Recipients = recipients.EnumerateArray().Select(ReadEndRouteRecipient).Where(ZoneSecurityNormalizer.IsValidRecipient).ToList();

        return zoneSecurity;
    }

    /// <summary>
    /// Adds only MP3 files not already in Audios, matching file names case-insensitively. Example:
    /// Audios holds 'Intro.mp3' and the folder holds intro.mp3 and lac.mp3, so only lac.mp3 is
    /// added, titled 'lac'. Existing entries are never changed or removed.
    /// </summary>
    private static void AddDiscoveredAudios(ProjectModel project, string? mp3Folder)
    {
        if (mp3Folder is null) return;
        var known = new HashSet<string>(project.Audios.Select(a => a.File), StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.GetFiles(mp3Folder, "*.mp3", SearchOption.TopDirectoryOnly))
        {
            var name = Path.GetFileName(file);
            if (!known.Add(name)) continue;
            project.Audios.Add(new AudioItem { File = name, Title = Path.GetFileNameWithoutExtension(name) });
        }
    }

    /// <summary>
    /// Rule references are cut down to file names before matching, so 'audio/mp3/a.mp3' and 'A.mp3'
    /// both match a.mp3 on disk. Each missing reference is listed and also added as an error. Files
    /// on disk that no rule uses are listed as orphans without an error. Both lists are sorted so
    /// the output is stable.
    /// </summary>
    private static void BuildMp3Report(ProjectModel project, string? mp3Folder, AgnPackageReport report)
    {
        var references = project.Rules.SelectMany(r => r.Mp3 ?? new List<string>())
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Select(Path.GetFileName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var existing = mp3Folder is null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : Directory.GetFiles(mp3Folder, "*.mp3", SearchOption.TopDirectoryOnly)
                .Select(Path.GetFileName)
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var file in references.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            if (existing.Contains(file))
                report.Mp3.Valid.Add(file);
            else
            {
                report.Mp3.Missing.Add(file);
                report.AddError("MP3 reference manquant: " + file);
            }
        }

        foreach (var file in existing.Except(references, StringComparer.OrdinalIgnoreCase).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            report.Mp3.Orphans.Add(file);

        if (existing.Count > 0)
            report.AddInfo($"{existing.Count} MP3 copiables detectes");
    }

    /// <summary>
    /// Opening each top-level .mp3 for reading is the test itself; a locked or forbidden file
    /// becomes a report error before export starts copying.
    /// </summary>
    private static void ValidateReadableFiles(string? folder, AgnPackageReport report)
    {
        if (folder is null) return;
        var files = Directory.GetFiles(folder, "*.mp3", SearchOption.TopDirectoryOnly);
        foreach (var file in files)
        {
            try
            {
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                _ = stream.Length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                report.AddError($"MP3 non copiable: {Path.GetFileName(file)} ({ex.Message})");
            }
        }
    }

    /// <summary>
    /// Ranges are inclusive, so 90 and -180 pass. A rule is named by its id, else its name, else
    /// '?'. Rule radii must be above 0, while route points are checked for coordinates only.
    /// </summary>
    private static void ValidateCoordinates(ProjectModel project, AgnPackageReport report)
    {
        foreach (var rule in project.Rules)
        {
            if (!IsValidLatitude(rule.Lat) || !IsValidLongitude(rule.Lon))
                report.AddError("Coordonnees GPS invalides pour la regle " + FirstNonEmpty(rule.Id, rule.Name, "?") + ".");
            if (rule.RadiusM <= 0)
                report.AddError("Rayon GPS invalide pour la regle " + FirstNonEmpty(rule.Id, rule.Name, "?") + ".");
        }

        foreach (var point in project.RoutePoints)
        {
            if (!IsValidLatitude(point.Lat) || !IsValidLongitude(point.Lon))
                report.AddError($"Coordonnees GPS invalides pour le point de route {point.Order}.");
        }
    }

    private static bool IsValidLatitude(double value) => value >= -90 && value <= 90;
    private static bool IsValidLongitude(double value) => value >= -180 && value <= 180;

    /// <summary>
    /// Gives the extracted folder both layouts side by side: audio/mp3 and mp3, audio/system and
    /// system.
    /// </summary>
    private static void NormalizeExtractedAudioFolders(string folder)
    {
        MirrorDirectory(Path.Combine(folder, "audio", "mp3"), Path.Combine(folder, "mp3"));
        MirrorDirectory(Path.Combine(folder, "audio", "system"), Path.Combine(folder, "system"));
    }

    /// <summary>
    /// Copies top-level .mp3 files only and skips any whose target already exists, so nothing in
    /// the target is overwritten. A missing source folder does nothing.
    /// </summary>
    private static void MirrorDirectory(string source, string target)
    {
        if (!Directory.Exists(source)) return;
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source, "*.mp3", SearchOption.TopDirectoryOnly))
        {
            var dest = Path.Combine(target, Path.GetFileName(file));
            if (!File.Exists(dest))
                File.Copy(file, dest);
        }
    }

    /// <summary>
    /// FormatVersion wins whenever it is positive. Version is the fallback.
    /// </summary>
    private static int ResolveManifestVersion(ManifestModel manifest)
    {
        if (manifest.FormatVersion > 0)
            return manifest.FormatVersion;
        return manifest.Version;
    }

    /// <summary>
    /// Uses the project-level code first, then the zone-security code, each trimmed, and otherwise
    /// 'DEFAULT'.
    /// </summary>
    internal static string ResolveAlertProfileCode(ProjectModel project)
    {
        if (!string.IsNullOrWhiteSpace(project.AlertProfileCode))
            return project.AlertProfileCode.Trim();

        if (!string.IsNullOrWhiteSpace(project.ZoneSecurity?.AlertProfileCode))
            return project.ZoneSecurity.AlertProfileCode.Trim();

        return "DEFAULT";
    }

    /// <summary>
    /// Returns the first alias whose value is a JSON string; aliases of other kinds are skipped.
    /// Example: 'projectId': 42 with no project_id gives an empty string.
    /// </summary>
    private static string ReadString(System.Text.Json.JsonElement element, params string[] propertyNames)
    {
        foreach (var name in propertyNames)
            if (element.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String)
                return value.GetString() ?? "";

        return "";
    }

    /// <summary>
    /// Every overload funnels into the array version. This one defaults to 0.
    /// </summary>
    private static int ReadInt(System.Text.Json.JsonElement element, params string[] propertyNames)
        => ReadInt(element, propertyNames, 0);

    private static int ReadInt(System.Text.Json.JsonElement element, string propertyName, int defaultValue)
        => ReadInt(element, new[] { propertyName }, defaultValue);

    private static int ReadInt(System.Text.Json.JsonElement element, string propertyName1, string propertyName2, int defaultValue)
        => ReadInt(element, new[] { propertyName1, propertyName2 }, defaultValue);

    /// <summary>
    /// Only JSON numbers that fit Int32 are accepted, so 80.5 fails TryGetInt32 and the next alias
    /// or the default is used. A present value that is not a number, such as the string '80', makes
    /// TryGetInt32 throw InvalidOperationException.
    /// </summary>
    private static int ReadInt(System.Text.Json.JsonElement element, string[] propertyNames, int defaultValue)
    {
        foreach (var name in propertyNames)
            if (element.TryGetProperty(name, out var value) && value.TryGetInt32(out var parsed))
                return parsed;
        return defaultValue;
    }

    private static double ReadDouble(System.Text.Json.JsonElement element, params string[] propertyNames)
        => ReadDouble(element, propertyNames, 0);

    private static double ReadDouble(System.Text.Json.JsonElement element, string propertyName, double defaultValue)
        => ReadDouble(element, new[] { propertyName }, defaultValue);

    private static double ReadDouble(System.Text.Json.JsonElement element, string propertyName1, string propertyName2, double defaultValue)
        => ReadDouble(element, new[] { propertyName1, propertyName2 }, defaultValue);

    private static double ReadDouble(System.Text.Json.JsonElement element, string[] propertyNames, double defaultValue)
    {
        if (TryReadDouble(element, out var value, propertyNames))
            return value;
        return defaultValue;
    }

    /// <summary>
    /// The first alias holding a number convertible to double wins. As in ReadInt, a present alias
    /// of another kind, such as a string, makes TryGetDouble throw. value is 0 when nothing
    /// matches.
    /// </summary>
    private static bool TryReadDouble(System.Text.Json.JsonElement element, out double value, params string[] propertyNames)
    {
        foreach (var name in propertyNames)
            if (element.TryGetProperty(name, out var raw) && raw.TryGetDouble(out value))
                return true;

        value = 0;
        return false;
    }

    /// <summary>
    /// Only JSON true and false count. Any other kind moves on to the next alias, and the result is
    /// false when nothing matches.
    /// </summary>
    private static bool ReadBool(System.Text.Json.JsonElement element, params string[] propertyNames)
    {
        foreach (var name in propertyNames)
            if (element.TryGetProperty(name, out var value))
            {
                if (value.ValueKind == System.Text.Json.JsonValueKind.True) return true;
                if (value.ValueKind == System.Text.Json.JsonValueKind.False) return false;
            }

        return false;
    }

    /// <summary>
    /// Returns the first value with non-whitespace content, trimmed, or '' when there is none.
    /// Example: ('  ', ' Lac ', 'x') gives 'Lac'. Listing a default as the last argument applies it
    /// when all earlier values are blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();

        return "";
    }

    /// <summary>
    /// Carries the resolved source paths and the project read from them through validation, the
    /// manifest and the archive writers. Mp3Folder and SystemFolder are null when their folders are
    /// absent.
    /// </summary>
    private sealed record ExportContext(
        string SourceFolder,
        string ProjectJsonPath,
        string ConfigJsonPath,
        string PointsJsonPath,
        string? Mp3Folder,
        string? SystemFolder,
        ProjectModel Project);
}
