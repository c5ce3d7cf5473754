/*
 * Plain data classes for an audio-guide project and its surrounding tooling. ProjectModel is the
 * root: it owns the ordered route points, the audio items, the GPS trigger rules, the
 * configuration, the end-of-route notification and the out-of-zone security settings, and each
 * starts out as an empty, non-null instance. The other classes hold a logged system event, a
 * recently opened project file, an acceptance-test row and computed route statistics. Several of
 * them add read-only display properties that turn blank text into "-" and UTC timestamps into
 * local time for list views.
 */
using System;
using System.Collections.Generic;

namespace KayakAudioguide.Models
{
    public class ProjectModel
    {
        public int Version { get; set; } = 1;
        public string ProjectId { get; set; } = "";
        public string Name { get; set; } = "Nouveau projet";
        public string ProjectFolder { get; set; } = "";
        public string Author { get; set; } = "";
        public string Description { get; set; } = "";
        public string Language { get; set; } = "fr";
        public string Category { get; set; } = "";
        public List<string> Tags { get; set; } = new List<string>();
        public string ProjectVersion { get; set; } = "";
        public string CoverImagePath { get; set; } = "";

        /// <summary>
        /// The tenant fields have no defaults, so they stay null until assigned, unlike the other
        /// text properties, which start as empty or fixed strings.
        /// </summary>
        public int? TenantId { get; set; }
        public string TenantCode { get; set; }
        public string AlertProfileCode { get; set; }

        /// <summary>
        /// Lists are created on construction so callers can add to them directly; a deserializer or
        /// caller can still replace them with null.
        /// </summary>
        public List<RoutePointModel> RoutePoints { get; set; } = new List<RoutePointModel>();
        public List<AudioItem> Audios { get; set; } = new List<AudioItem>();
        public List<RuleModel> Rules { get; set; } = new List<RuleModel>();
        public ConfigModel Config { get; set; } = new ConfigModel();
        public EndRouteNotificationModel EndRouteNotification { get; set; } = new EndRouteNotificationModel();

        public ZoneSecurityConfig ZoneSecurity { get; set; } = new ZoneSecurityConfig();
    }

    /// <summary>
    /// One logged event; the Display properties below are meant for grids and never return null or
    /// blank text.
    /// </summary>
    public sealed class SystemEventModel
    {
        public long Id { get; set; }
        public DateTime EventUtc { get; set; }
        public string EventType { get; set; } = string.Empty;
        public string Severity { get; set; } = "INFO";
        public string Title { get; set; } = string.Empty;
        public string? ModuleImei { get; set; }
        public string? ProjectId { get; set; }
        public string? UserName { get; set; }
        public string? Details { get; set; }

        /// <summary>
        /// Formats the stored UTC instant in the machine's local time zone, to the second.
        /// </summary>
        public string EventLocalDisplay => EventUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        public string ModuleImeiDisplay => !string.IsNullOrWhiteSpace(ModuleImei) ? ModuleImei! : "-";
        public string ProjectIdDisplay => !string.IsNullOrWhiteSpace(ProjectId) ? ProjectId! : "-";
        public string UserNameDisplay => !string.IsNullOrWhiteSpace(UserName) ? UserName! : "-";
        public string DetailsDisplay => !string.IsNullOrWhiteSpace(Details) ? Details! : "-";
    }

    public sealed class RecentProjectEntry
    {
        public string Name { get; set; } = string.Empty;
        public string AgnPath { get; set; } = string.Empty;
        public DateTime LastOpenedUtc { get; set; }

        /// <summary>
        /// Shows at most the last two folder names above the project file. For
        /// "C:\Projets\Lac\Tour\tour.agn", dir is "C:\Projets\Lac\Tour", current is "Tour" and
        /// parent is "Lac", giving "Lac\Tour". A bare file name such as "tour.agn" has an empty
        /// directory and yields "-".
        /// </summary>
        public string FolderDisplay
        {
            get
            {
                if (string.IsNullOrWhiteSpace(AgnPath))
                    return "-";

                string dir = System.IO.Path.GetDirectoryName(AgnPath);
                if (string.IsNullOrWhiteSpace(dir))
                    return "-";

                // Trailing separators are trimmed first so that GetFileName and GetDirectoryName
                // work on the last folder name rather than on an empty segment.
                string parent = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(dir.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)) ?? string.Empty);
                string current = System.IO.Path.GetFileName(dir.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));

                if (!string.IsNullOrWhiteSpace(parent))
                    return System.IO.Path.Combine(parent, current);

                return current;
            }
        }

        public string LastOpenedDisplay => LastOpenedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    }

    public sealed class RecetteV1TestItem
    {
        public string Section { get; set; } = string.Empty;
        public string Test { get; set; } = string.Empty;
        public string Resultat { get; set; } = string.Empty;
        public string Commentaire { get; set; } = string.Empty;

        /// <summary>
        /// The result text is matched case-insensitively, so "pass" and "Pass" both count; any
        /// other value, including empty, leaves IsPassed and IsFailed both false.
        /// </summary>
        public bool IsPassed => string.Equals(Resultat, "PASS", StringComparison.OrdinalIgnoreCase);
        public bool IsFailed => string.Equals(Resultat, "FAIL", StringComparison.OrdinalIgnoreCase);
    }

    public class RoutePointModel
    {
        public int Order { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
        /// <summary>
        /// Altitude is optional per point, so a route can mix points with and without elevation.
        /// </summary>
        public double? Alt { get; set; }
    }

    public class RuleModel
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// A new rule defaults to type "point" with a 25 m radius around Lat and Lon, and lists the
        /// MP3 names tied to it.
        /// </summary>
        public string Type { get; set; } = "point";
        public double Lat { get; set; }
        public double Lon { get; set; }
        public double RadiusM { get; set; } = 25;
        public List<string> Mp3 { get; set; } = new List<string>();
    }

    /// <summary>
    /// Out-of-zone monitoring starts disabled; when enabled, the thresholds default to 100 m from
    /// the track, a 60 s confirmation delay and a 50 m GPS accuracy limit, and SMS and device
    /// acknowledgement both default to on.
    /// </summary>
    public class ZoneSecurityConfig
    {
        public bool Enabled { get; set; } = false;
        public double MaxDistanceFromTrackM { get; set; } = 100;
        public int ConfirmDelaySec { get; set; } = 60;
        public double MinGpsAccuracyM { get; set; } = 50;

        public string AlertProfileCode { get; set; } = "DEFAULT";
        public bool SendSms { get; set; } = true;
        public bool SendAckToDevice { get; set; } = true;

        public List<EndRouteRecipient> Recipients { get; set; } = new List<EndRouteRecipient>();
    }

    /// <summary>
    /// The altitude figures are nullable and stay null when the route has no elevation data, which
    /// HasAltitude reports.
    /// </summary>
    public sealed class ProjectRouteStats
    {
        public double DistanceKm { get; set; }
        public int GpsPointCount { get; set; }
        public bool HasAltitude { get; set; }
        public double? MinAltitudeM { get; set; }
        public double? MaxAltitudeM { get; set; }
        public double? ElevationGainM { get; set; }
        public double? ElevationLossM { get; set; }
        public int EstimatedDurationMin { get; set; }
        public string DurationMode { get; set; } = "marche";
        public string Difficulty { get; set; } = "Facile";
    }
}
