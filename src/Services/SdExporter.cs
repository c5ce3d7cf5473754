/*
 * Copies a project's MP3s and JSON descriptions onto a drive, replacing any earlier audioguide/mp3
 * and audioguide/data folders there. Every check runs first: the project and drive must exist and
 * be ready, each file named in project.Audios must be in the project's audio/mp3 folder, and the
 * drive needs their total size plus 10 MB free. Only then are the old folders deleted, the MP3s
 * copied, points.json, config.json and project.json written to the data folder, and
 * ProjectStore.SyncRuntimeConfig called last.
 */
using System.Text.Json;
using KayakAudioguide.Helpers;
using KayakAudioguide.Models;

namespace KayakAudioguide.Services;

/// <summary>
/// Writes a project onto an SD card (or any folder): audioguide/data and audioguide/mp3 under the
/// drive root.
/// </summary>
public static class SdExporter
{
    #region ExportToSd
    public static void ExportToSd(ProjectModel project, string driveRoot)
    {
        if (project == null)
            throw new ArgumentNullException(nameof(project));

        if (string.IsNullOrWhiteSpace(driveRoot))
            throw new ArgumentException("Lecteur SD vide.");

        // A bare drive such as "E:" becomes "E:\"; without the separator, Path.Combine would give
        // "E:audioguide", a path relative to the current folder of drive E.
        if (!driveRoot.EndsWith(Path.DirectorySeparatorChar))
            driveRoot += Path.DirectorySeparatorChar;

        if (!Directory.Exists(driveRoot))
            throw new DirectoryNotFoundException("Lecteur introuvable: " + driveRoot);

        var drive = new System.IO.DriveInfo(driveRoot);
        if (!drive.IsReady)
            throw new IOException("Lecteur non prêt: " + driveRoot);

        // --- Paths SD ---
        string audioRoot = Path.Combine(driveRoot, "audioguide");
        string sdMp3Folder = Path.Combine(audioRoot, "mp3");
        string sdDataFolder = Path.Combine(audioRoot, "data");

        // --- Source projet ---
        string srcMp3Folder = Path.Combine(project.ProjectFolder, "audio", "mp3");
        if (!Directory.Exists(srcMp3Folder))
            throw new DirectoryNotFoundException("Dossier MP3 du projet introuvable: " + srcMp3Folder);

        // --- Calcul taille totale MP3 ---
        long totalMp3Bytes = 0;
        foreach (var a in project.Audios)
        {
            string src = Path.Combine(srcMp3Folder, a.File);
            if (!File.Exists(src))
                throw new FileNotFoundException("MP3 manquant dans le projet: " + a.File, src);

            totalMp3Bytes += new FileInfo(src).Length;
        }

        // Marge de sécurité (+10 Mo)
        long required = totalMp3Bytes + (10L * 1024L * 1024L);
        if (drive.AvailableFreeSpace < required)
        {
            // Integer division rounds down, so 1.9 MB free shows as 1 MB.
            long reqMb = required / (1024L * 1024L);
            long freeMb = drive.AvailableFreeSpace / (1024L * 1024L);
            throw new IOException($"Espace insuffisant sur la SD.\r\nRequis ~{reqMb} MB\r\nLibre {freeMb} MB");
        }

        // --- Nettoyage propre ---
        if (Directory.Exists(sdMp3Folder))
            Directory.Delete(sdMp3Folder, true);

        if (Directory.Exists(sdDataFolder))
            Directory.Delete(sdDataFolder, true);

        Directory.CreateDirectory(sdMp3Folder);
        Directory.CreateDirectory(sdDataFolder);

        // --- Copie des MP3 du projet ---
        foreach (var a in project.Audios)
        {
            string src = Path.Combine(srcMp3Folder, a.File);
            string dst = Path.Combine(sdMp3Folder, a.File);
            // Overwriting lets an audio listed twice be copied again without error, though its
            // size was also counted twice above.
            File.Copy(src, dst, true);
        }

        // --- Rules object ---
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
                radiusM = r.RadiusM,
                mp3 = r.Mp3
            }).ToList()
        };

        // --- JSON files ---
        string pointsJsonPath = Path.Combine(sdDataFolder, "points.json");
        File.WriteAllText(pointsJsonPath, JsonSerializer.Serialize(pointsPayload, JsonOptions.Pretty));

        string configJsonPath = Path.Combine(sdDataFolder, "config.json");
        File.WriteAllText(configJsonPath, JsonSerializer.Serialize(project.Config, JsonOptions.Pretty));

        // --- project.json ---
        string projectJsonPath = Path.Combine(sdDataFolder, "project.json");
        File.WriteAllText(projectJsonPath, JsonSerializer.Serialize(ExportPayloadFactory.BuildProjectPayload(project), JsonOptions.Pretty));

        ProjectStore.SyncRuntimeConfig(project);
    }
    #endregion
}
