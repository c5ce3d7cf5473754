/*
 * Loads and saves a project as project.json inside its folder, filling in defaults on both paths
 * so a stored project has a name, tenant code, project id and non-null config blocks. Each Save
 * writes the file first and then pushes the project to SQL: the end-route recipient sync when
 * requested, and the runtime config sync on every call. The two static events pass the log
 * messages from those SQL syncs to listeners.
 */
using System.Text.Json;
using KayakAudioguide.Helpers;
using KayakAudioguide.Models;

namespace KayakAudioguide.Services;

public static class ProjectStore
{
    public static event Action<string>? EndRouteSqlLog;
    public static event Action<string>? RuntimeConfigSqlLog;

    public static string GetProjectJsonPath(string projectFolder)
    {
        return Path.Combine(projectFolder, "project.json");
    }

    public static ProjectModel Load(string projectFolder)
    {
        if (string.IsNullOrWhiteSpace(projectFolder))
        {
            throw new ArgumentException("ProjectFolder vide.", nameof(projectFolder));
        }

        // The folder is created up front, so loading a new path starts a fresh project instead of
        // failing.
        Directory.CreateDirectory(projectFolder);

        var path = GetProjectJsonPath(projectFolder);
        if (!File.Exists(path))
        {
            var fallbackName = GetFolderName(projectFolder);
            var created = new ProjectModel
            {
                Name = fallbackName,
                ProjectFolder = projectFolder,
                TenantCode = "DEFAULT",
                ProjectId = GenerateProjectId(fallbackName)
            };
            // A brand-new project skips the end-route sync but still goes through the runtime
            // config sync inside Save.
            Save(created, syncEndRouteSql: false);
            return created;
        }

        var json = File.ReadAllText(path);
        var projectModel = JsonSerializer.Deserialize<ProjectModel>(json, JsonOptions.Pretty)
            ?? throw new InvalidOperationException("project.json invalide.");

        // Any folder stored in the file is replaced by the folder it was actually loaded from.
        projectModel.ProjectFolder = projectFolder;

        if (string.IsNullOrWhiteSpace(projectModel.Name))
        {
            projectModel.Name = GetFolderName(projectFolder);
        }

        if (string.IsNullOrWhiteSpace(projectModel.TenantCode))
        {
            projectModel.TenantCode = "DEFAULT";
        }

        EnsureDefaults(projectModel);

        // A missing id is generated and saved at once, so later loads see the same id instead of a
        // new timestamp each time.
        if (string.IsNullOrWhiteSpace(projectModel.ProjectId))
        {
            projectModel.ProjectId = GenerateProjectId(projectModel.Name);
            Save(projectModel, syncEndRouteSql: false);
        }

        return projectModel;
    }

    public static void Save(ProjectModel project, bool syncEndRouteSql = true, bool createBackup = false)
    {
        if (project is null) throw new ArgumentNullException(nameof(project));
        if (string.IsNullOrWhiteSpace(project.ProjectFolder)) throw new InvalidOperationException("ProjectFolder manquant.");
        if (string.IsNullOrWhiteSpace(project.Name)) throw new InvalidOperationException("Name manquant.");
        if (string.IsNullOrWhiteSpace(project.TenantCode))
        {
            project.TenantCode = "DEFAULT";
        }

        if (string.IsNullOrWhiteSpace(project.ProjectId))
        {
            project.ProjectId = GenerateProjectId(project.Name);
        }

        EnsureDefaults(project);

        Directory.CreateDirectory(project.ProjectFolder);

        var prettyPath = GetProjectJsonPath(project.ProjectFolder);
        var pretty = JsonSerializer.Serialize(project, JsonOptions.Pretty);
        if (createBackup && File.Exists(prettyPath))
            File.Copy(prettyPath, prettyPath + ".bak", true);
        File.WriteAllText(prettyPath, pretty);

        // The SQL syncs run after the file is written. An exception from the end-route sync
        // reaches the caller with the JSON already updated, while runtime sync errors are only
        // logged.
        if (syncEndRouteSql)
        {
            SyncEndRouteRecipients(project);
        }
        SyncRuntimeConfig(project);
    }

    public static string GenerateProjectId(string projectName)
    {
        if (string.IsNullOrWhiteSpace(projectName))
        {
            throw new ArgumentException("Nom de projet vide.", nameof(projectName));
        }

        // The id is the local time to the second plus the slug cut to 30 characters, so "Tour du
        // lac" becomes "<stamp>_TOUR_DU_LAC".
        var stamp = DateTime.Now.ToString("yyyyMMddHHmmss");
        var slug = NormalizeSlug(projectName);
        if (slug.Length > 30)
        {
            slug = slug[..30];
        }

        return $"{stamp}_{slug}";
    }

    private static string GetFolderName(string path)
    {
        return Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
    }

    private static string NormalizeSlug(string value)
    {
        var slug = value.Trim().ToUpperInvariant();
        // Each run of characters outside A–Z and 0–9 becomes one underscore, so accented letters
        // are lost: "Été" upper-cases to "ÉTÉ", becomes "_T_" and trims to "T". A name with no
        // letters or digits at all yields "PROJET".
        slug = System.Text.RegularExpressions.Regex.Replace(slug, "[^A-Z0-9]+", "_");
        slug = System.Text.RegularExpressions.Regex.Replace(slug, "_+", "_").Trim('_');
        return string.IsNullOrWhiteSpace(slug) ? "PROJET" : slug;
    }

    private static void SyncEndRouteRecipients(ProjectModel project)
    {
        if (string.IsNullOrWhiteSpace(project.ProjectId))
        {
            return;
        }

        var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["DORREZA"].ConnectionString;
        var repository = new EndRouteNotificationRecipientsRepository(connectionString);
        repository.SyncEndRouteNotificationRecipientsAsync(project, LogEndRouteSql).GetAwaiter().GetResult();
    }

    private static void LogEndRouteSql(string message)
    {
        EndRouteSqlLog?.Invoke(message);
    }

    public static void SyncRuntimeConfig(ProjectModel project)
    {
        if (string.IsNullOrWhiteSpace(project.ProjectId))
        {
            return;
        }

        ProjectRuntimeConfigSqlService.TryUpsert(project, LogRuntimeConfigSql);
    }

    private static void LogRuntimeConfigSql(string message)
    {
        RuntimeConfigSqlLog?.Invoke(message);
    }

    private static void EnsureDefaults(ProjectModel project)
    {
        Logger.Info("[PROJECT STORE] EnsureDefaults before" + Environment.NewLine + Logger.DescribeProject(project, null));

        project.Config ??= new ConfigModel();
        project.EndRouteNotification ??= new EndRouteNotificationModel();
        project.ZoneSecurity ??= new ZoneSecurityConfig();
        if (string.IsNullOrWhiteSpace(project.ZoneSecurity.AlertProfileCode))
        {
            project.ZoneSecurity.AlertProfileCode = "DEFAULT";
        }

        // The two normalizers run only after the sub-objects are non-null, and this happens on
        // both load and save.
        ProjectEndRouteNormalizer.NormalizeForProjectSaveAndLoad(project);
        ZoneSecurityNormalizer.NormalizeForProjectSaveAndLoad(project);

        Logger.Info("[PROJECT STORE] EnsureDefaults after" + Environment.NewLine + Logger.DescribeProject(project, null));
    }
}
