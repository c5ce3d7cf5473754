using System;
using System.IO;
using System.Linq;
using KayakAudioguide.Models;

namespace KayakAudioguide.Services;

/// <summary>
/// Gestionnaire des fichiers audio MP3 d'un projet.
/// Ce service ne gere pas les fichiers WAV.
///
/// - audio/mp3/ : fichiers MP3 du projet.
/// - audio/system/ : fichiers MP3 systeme.
/// </summary>
public static class Mp3Manager
{
    public static string GetMp3Folder(ProjectModel project)
    {
        return GetProjectMp3Folder(project);
    }

    /// <summary>
    /// The folder is created on every call, so callers can write into it without checking.
    /// </summary>
    public static string GetProjectMp3Folder(ProjectModel project)
    {
        string folder = Path.Combine(project.ProjectFolder, "audio", "mp3");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string GetSystemMp3Folder(ProjectModel project)
    {
        string folder = Path.Combine(project.ProjectFolder, "audio", "system");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string ResolveProjectMp3Path(ProjectModel project, string fileName)
    {
        return Path.Combine(GetProjectMp3Folder(project), fileName);
    }

    public static string ResolveSystemMp3Path(ProjectModel project, string fileName)
    {
        return Path.Combine(GetSystemMp3Folder(project), fileName);
    }

    /// <summary>
    /// The next name is the highest four-digit prefix plus one, zero-padded. With 0001.mp3 and
    /// 0007.mp3 this gives 0008.mp3. An empty list gives 0001.mp3, and names without a numeric
    /// prefix are ignored. A name whose file is still in audio/mp3 (removed from the project only)
    /// is skipped, so the next free number is taken.
    /// </summary>
    public static string GetNextMp3Name(ProjectModel project)
    {
        int max = 0;
        foreach (var audio in project.Audios)
        {
            // A length of at least 8 ("0000.mp3") keeps Substring(0, 4) in range.
            if (audio.File.Length >= 8 &&
                audio.File.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(audio.File.Substring(0, 4), out int n))
            {
                max = Math.Max(max, n);
            }
        }
        int next = max + 1;
        while (File.Exists(ResolveProjectMp3Path(project, $"{next:D4}.mp3")))
            next++;
        return $"{next:D4}.mp3";
    }

    public static AudioItem ImportMp3(ProjectModel project, string sourceFilePath, string? title = null)
    {
        if (!File.Exists(sourceFilePath))
            throw new FileNotFoundException("MP3 introuvable.", sourceFilePath);

        string folder = GetProjectMp3Folder(project);
        string newName = GetNextMp3Name(project);
        string dest = Path.Combine(folder, newName);

        File.Copy(sourceFilePath, dest, overwrite: false);

        var item = new AudioItem
        {
            File = newName,
            Title = string.IsNullOrWhiteSpace(title)
                ? Path.GetFileNameWithoutExtension(sourceFilePath)
                : title.Trim()
        };

        // The item is added only after the copy succeeded, so the list never refers to an uncopied
        // file.
        project.Audios.Add(item);
        return item;
    }
}
