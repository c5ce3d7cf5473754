using KayakAudioguide.Models;

namespace KayakAudioguide.Services;

/// <summary>
/// data/project.json, as the module and the runtime configuration read it: the project's identity
/// and its alert settings. Rules, config and audio travel in points.json, config.json and the MP3
/// folders, so they are not repeated here.
/// </summary>
public static class ExportPayloadFactory
{
    public static object BuildProjectPayload(ProjectModel project)
    {
        if (project == null) throw new ArgumentNullException(nameof(project));

        return new
        {
            version = project.Version,
            projectId = project.ProjectId ?? "",
            name = project.Name ?? "",
            language = string.IsNullOrWhiteSpace(project.Language) ? "fr" : project.Language.Trim(),
            projectVersion = project.ProjectVersion ?? "",
            tenantCode = project.TenantCode ?? "DEFAULT",
            alertProfileCode = AgnPackageService.ResolveAlertProfileCode(project),
            endRouteNotification = AgnPackageService.BuildPrivateSafeEndRoute(project),
            zoneSecurity = AgnPackageService.BuildPrivateZoneSecurity(project)
        };
    }
}
