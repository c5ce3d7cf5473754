/*
 * Keeps a per-user list of up to ten recently opened project files in a JSON file under local
 * application data. Reading prunes the list and writes it back, and adding puts the opened file
 * first with the current UTC time.
 */
using System.Text.Json;
using KayakAudioguide.Models;

namespace KayakAudioguide.Services;

public sealed class RecentProjectsService
{
    private const int MaxItems = 10;

    private readonly string _storePath;
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true
    };

    public RecentProjectsService()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AudioguideNomade");
        Directory.CreateDirectory(root);
        _storePath = Path.Combine(root, "recent-projects.json");
    }

    public IReadOnlyList<RecentProjectEntry> GetExistingProjects()
    {
        Logger.Info($"[RECENTS] GetExistingProjects store={_storePath}");
        // Entries are deduplicated by path ignoring case, keeping the latest open. Files no longer
        // on disk are dropped before the newest ten are taken.
        var items = Load()
            .Where(p => !string.IsNullOrWhiteSpace(p.AgnPath))
            .GroupBy(p => p.AgnPath, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(p => p.LastOpenedUtc).First())
            .Where(p => File.Exists(p.AgnPath))
            .OrderByDescending(p => p.LastOpenedUtc)
            .Take(MaxItems)
            .ToList();

        // The pruned list is written back, so a read also cleans the store.
        Save(items);
        Logger.Info($"[RECENTS] Existing projects count={items.Count}");
        return items;
    }

    public void AddOrUpdate(string agnPath, string projectName)
    {
        Logger.Info($"[RECENTS] AddOrUpdate path={agnPath} projectName={projectName ?? "-"}");
        if (string.IsNullOrWhiteSpace(agnPath))
        {
            return;
        }

        // Relative paths are resolved against the current directory before comparison.
        var normalizedPath = Path.GetFullPath(agnPath.Trim());
        var items = Load()
            .Where(p => !string.Equals(p.AgnPath, normalizedPath, StringComparison.OrdinalIgnoreCase))
            .Where(p => File.Exists(p.AgnPath))
            .ToList();

        items.Insert(0, new RecentProjectEntry
        {
            Name = string.IsNullOrWhiteSpace(projectName)
                ? Path.GetFileNameWithoutExtension(normalizedPath)
                : projectName.Trim(),
            AgnPath = normalizedPath,
            LastOpenedUtc = DateTime.UtcNow
        });

        // The new entry has the latest timestamp, so it stays first after sorting and the oldest
        // entries beyond ten are dropped.
        Save(items.OrderByDescending(p => p.LastOpenedUtc).Take(MaxItems).ToList());
    }

    private List<RecentProjectEntry> Load()
    {
        try
        {
            if (!File.Exists(_storePath))
            {
                return [];
            }

            var json = File.ReadAllText(_storePath);
            var items = JsonSerializer.Deserialize<List<RecentProjectEntry>>(json, _jsonOptions) ?? [];
            Logger.Info($"[RECENTS] Load count={items.Count}");
            return items;
        }
        catch (Exception ex)
        {
            Logger.Error($"[RECENTS] Load failed store={_storePath}{Environment.NewLine}{ex}");
            return [];
        }
    }

    private void Save(IReadOnlyList<RecentProjectEntry> entries)
    {
        Logger.Info($"[RECENTS] Save count={entries.Count} store={_storePath}");
        var json = JsonSerializer.Serialize(entries, _jsonOptions);
        File.WriteAllText(_storePath, json);
    }
}
