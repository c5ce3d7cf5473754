/*
 * Lays out the per-user workspace folder tree under the Documents folder and writes a project's
 * on-disk data. CreateSkeleton creates a project's folder layout, saves the new project through
 * ProjectStore, then calls BuildProjectDataFiles. BuildProjectDataFiles normalizes the end route
 * in place, writes three pretty-printed JSON files into the project's data folder and can
 * optionally sync the runtime config. BuildArchivePath and SanitizeFileName turn a project into a
 * month-grouped .agn archive path with a file-system-safe name. The class holds no state, and
 * every root path is recomputed from the Documents folder each time it is read.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using KayakAudioguide.Helpers;
using KayakAudioguide.Models;

namespace KayakAudioguide.Services
{
    public static class AgnProjectFileService
    {
        /// <summary>
        /// Every other root below is built from this property, so changing it moves the whole
        /// workspace.
        /// </summary>
        public static string DefaultWorkspaceRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Audioguide Nomade");

        public static string ProjectsRoot => Path.Combine(DefaultWorkspaceRoot, "Mes projets");
        public static string ArchivesRoot => Path.Combine(DefaultWorkspaceRoot, "Archives");
        public static string LocalRepositoryRoot => Path.Combine(DefaultWorkspaceRoot, "Depot local");
        public static string ClientProjectsRoot => Path.Combine(DefaultWorkspaceRoot, "Projets");
        public static string ExportsRoot => Path.Combine(DefaultWorkspaceRoot, "Exports");
        public static string ImportRoot => Path.Combine(DefaultWorkspaceRoot, "Import");
        public static string FirmwareRepositoryRoot => Path.Combine(DefaultWorkspaceRoot, "FirmwareRepository");

        /// <summary>
        /// Directory.CreateDirectory does nothing for folders that already exist and creates
        /// missing parents, so repeated calls are harmless and the order of these calls does not
        /// matter.
        /// </summary>
        public static void EnsureUserWorkspace()
        {
            Directory.CreateDirectory(DefaultWorkspaceRoot);
            Directory.CreateDirectory(ClientProjectsRoot);
            Directory.CreateDirectory(ProjectsRoot);
            Directory.CreateDirectory(ArchivesRoot);
            Directory.CreateDirectory(ExportsRoot);
            Directory.CreateDirectory(ImportRoot);
            Directory.CreateDirectory(FirmwareRepositoryRoot);
            Directory.CreateDirectory(LocalRepositoryRoot);
        }

        /// <summary>
        /// Throws before touching the disk if the project is null or its ProjectFolder is blank.
        /// </summary>
        public static void BuildProjectDataFiles(ProjectModel project, bool syncRuntimeConfig = true, bool normalizeEndRouteWithoutRecipients = false)
        {
            if (project == null) throw new ArgumentNullException(nameof(project));
            if (string.IsNullOrWhiteSpace(project.ProjectFolder))
                throw new InvalidOperationException("Dossier projet manquant.");

            // Runs before any serialization so all three files reflect the normalized route; it
            // mutates the project object passed in.
            ProjectEndRouteNormalizer.NormalizeForProjectSaveAndLoad(project);

            var dataDir = Path.Combine(project.ProjectFolder, "data");
            Directory.CreateDirectory(dataDir);

            // Only the id, name, type, position, radius and mp3 of each rule go into points.json,
            // under a version marker of 1, with snake-case keys such as radius_m.
            var pointsPayload = new
            {
                version = 1,
                rules = project.Rules.Select(r => new
                {
                    id = r.Id,
                    name = r.Name,
                    type = r.Type,
                    lat = r.Lat,
                    lon = r.Lon,
                    radius_m = r.RadiusM,
                    mp3 = r.Mp3
                }).ToList()
            };

            // Each write replaces any existing file, and the three writes happen one after
            // another, so a failure on a later write leaves the earlier files already rewritten.
            File.WriteAllText(
                Path.Combine(dataDir, "points.json"),
                JsonSerializer.Serialize(pointsPayload, JsonOptions.Pretty)
            );

            File.WriteAllText(
                Path.Combine(dataDir, "config.json"),
                JsonSerializer.Serialize(project.Config, JsonOptions.Pretty)
            );

            File.WriteAllText(
                Path.Combine(dataDir, "project.json"),
                JsonSerializer.Serialize(ExportPayloadFactory.BuildProjectPayload(project), JsonOptions.Pretty)
            );

            // CreateSkeleton passes false here, so a brand-new project is not pushed to the
            // runtime config.
            if (syncRuntimeConfig)
                ProjectStore.SyncRuntimeConfig(project);
        }

        /// <summary>
        /// Same routine as NormalizeEndRouteBeforeModuleExport, returning the normalizer's result
        /// unchanged.
        /// </summary>
        public static bool NormalizeEndRouteForProjectSave(ProjectModel project)
        {
            return ProjectEndRouteNormalizer.NormalizeForProjectSaveAndLoad(project);
        }

        public static bool NormalizeEndRouteBeforeModuleExport(ProjectModel project)
        {
            return ProjectEndRouteNormalizer.NormalizeForProjectSaveAndLoad(project);
        }

        public static ProjectModel CreateSkeleton(string projectFolder, string projectName)
        {
            Directory.CreateDirectory(projectFolder);
            Directory.CreateDirectory(Path.Combine(projectFolder, "audio", "mp3"));
            Directory.CreateDirectory(Path.Combine(projectFolder, "audio", "system"));
            Directory.CreateDirectory(Path.Combine(projectFolder, "data"));

            // A blank name falls back to "Nouveau projet" for both the display name and the id
            // seed; the display name is trimmed but the id is generated from the untrimmed name.
            var project = new ProjectModel
            {
                Name = string.IsNullOrWhiteSpace(projectName) ? "Nouveau projet" : projectName.Trim(),
                ProjectFolder = projectFolder,
                ProjectId = ProjectStore.GenerateProjectId(string.IsNullOrWhiteSpace(projectName) ? "Nouveau projet" : projectName),
                TenantCode = "DEFAULT"
            };

            // The project is saved first so the data files are built for a project ProjectStore
            // already knows about.
            ProjectStore.Save(project, false);

            BuildProjectDataFiles(project, syncRuntimeConfig: false, normalizeEndRouteWithoutRecipients: true);
            return project;
        }

        /// <summary>
        /// Example: Name "Tour/Lac" and ProjectVersion " 1.2 " give "Tour_Lac_1.2.agn" inside a
        /// yyyy-MM folder under ArchivesRoot; a blank version uses the current local timestamp
        /// instead.
        /// </summary>
        public static string BuildArchivePath(ProjectModel project)
        {
            if (project == null) throw new ArgumentNullException(nameof(project));

            var folder = Path.Combine(ArchivesRoot, DateTime.Now.ToString("yyyy-MM"));
            Directory.CreateDirectory(folder);

            var version = string.IsNullOrWhiteSpace(project.ProjectVersion)
                ? DateTime.Now.ToString("yyyyMMdd-HHmmss")
                : SanitizeFileName(project.ProjectVersion.Trim());

            var name = SanitizeFileName(string.IsNullOrWhiteSpace(project.Name) ? "Projet" : project.Name.Trim());
            return Path.Combine(folder, $"{name}_{version}.agn");
        }

        /// <summary>
        /// Each character in Path.GetInvalidFileNameChars becomes '_' and the result is trimmed; if
        /// nothing is left, "Projet" is returned, so "   " yields "Projet".
        /// </summary>
        public static string SanitizeFileName(string value)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var cleaned = new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
            return string.IsNullOrWhiteSpace(cleaned) ? "Projet" : cleaned;
        }
    }
}
