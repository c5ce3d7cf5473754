/*
 * Fills in missing or out-of-range zone-security settings and decides whether the out-of-zone
 * alert survives export. Both normalize methods first call EnsureDefaults, so ZoneSecurity and its
 * recipient list are non-null afterwards. The save/load path only logs counts, while the export
 * path switches the alert off when no recipient passes IsValidRecipient.
 */
using System;
using System.Linq;
using KayakAudioguide.Models;

namespace KayakAudioguide.Services
{
    public static class ZoneSecurityNormalizer
    {
        public static void EnsureDefaults(ProjectModel project)
        {
            project.ZoneSecurity ??= new ZoneSecurityConfig();
            project.ZoneSecurity.Recipients ??= new System.Collections.Generic.List<EndRouteRecipient>();

            if (project.ZoneSecurity.MaxDistanceFromTrackM <= 0)
                project.ZoneSecurity.MaxDistanceFromTrackM = 100;

            // Unlike the neighbouring checks, a delay of zero is kept; only negative values become
            // 60.
            if (project.ZoneSecurity.ConfirmDelaySec < 0)
                project.ZoneSecurity.ConfirmDelaySec = 60;

            if (project.ZoneSecurity.MinGpsAccuracyM <= 0)
                project.ZoneSecurity.MinGpsAccuracyM = 50;

            if (string.IsNullOrWhiteSpace(project.ZoneSecurity.AlertProfileCode))
                project.ZoneSecurity.AlertProfileCode = "DEFAULT";
        }

        public static void NormalizeForProjectSaveAndLoad(ProjectModel project)
        {
            EnsureDefaults(project);

            var z = project.ZoneSecurity;

            Logger.Info($"[ZONE NORMALIZER] enabled={z.Enabled}");
            Logger.Info($"[ZONE NORMALIZER] recipients={z.Recipients.Count}");
            Logger.Info($"[ZONE NORMALIZER] validRecipients={z.Recipients.Count(IsValidRecipient)}");
        }

        public static void NormalizeBeforeExport(ProjectModel project)
        {
            EnsureDefaults(project);

            var z = project.ZoneSecurity;

            // A disabled alert is returned unchanged, without looking at recipients.
            if (!z.Enabled)
                return;

            bool hasValidRecipient = z.Recipients.Any(IsValidRecipient);

            // Règle stricte :
            // si pas de destinataire valide, on désactive l’alerte avant export
            if (!hasValidRecipient)
            {
                // Example: with one recipient that is active but whose resolved phone is blank, no
                // recipient is valid, so Enabled is set to false.
                z.Enabled = false;
                Logger.Info("[ZONE] Alerte hors zone désactivée avant export : aucun destinataire actif.");
            }
        }

        public static bool IsValidRecipient(EndRouteRecipient recipient)
        {
            if (recipient == null)
                return false;

            if (!recipient.Active)
                return false;

            // Only a non-blank phone from the resolver makes an active recipient valid.
            string phone = ProjectEndRouteNormalizer.ResolvePhone(recipient);
            return !string.IsNullOrWhiteSpace(phone);
        }
    }
}
