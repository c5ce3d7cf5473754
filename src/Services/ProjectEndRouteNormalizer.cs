using KayakAudioguide.Models;

namespace KayakAudioguide.Services;

/// <summary>
/// End-of-route notification rules applied on every load and save, so that what is stored,
/// packaged and sent to a module never holds an enabled notification with nobody to notify.
/// </summary>
public static class ProjectEndRouteNormalizer
{
    /// <summary>
    /// Fills the missing settings and recipient list, then switches off an enabled notification
    /// that has no valid recipient. Returns true when it switched the notification off.
    /// </summary>
    public static bool NormalizeForProjectSaveAndLoad(ProjectModel project)
    {
        var endRoute = project.EndRouteNotification ??= new EndRouteNotificationModel();
        endRoute.Recipients ??= new List<EndRouteRecipient>();

        if (!endRoute.Enabled || endRoute.Recipients.Any(IsValidRecipient))
            return false;

        endRoute.Enabled = false;
        Logger.Info("[ENDROUTE] Notification fin de parcours désactivée : aucun destinataire actif.");
        return true;
    }

    public static bool IsValidRecipient(EndRouteRecipient recipient) => ZoneSecurityNormalizer.IsValidRecipient(recipient);

    /// <summary>
    /// The phone number as stored, trimmed; empty when there is none.
    /// </summary>
    public static string ResolvePhone(EndRouteRecipient recipient) => recipient?.Phone?.Trim() ?? string.Empty;
}
