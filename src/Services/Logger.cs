/*
 * Appends timestamped, level-tagged lines to a diagnostic log under the user's local application
 * data folder, and builds a multi-line text snapshot of a project. Info and Error both go through
 * Write, which creates the folder on demand and serializes appends with a shared lock.
 * DescribeProject only returns text and writes nothing itself.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using KayakAudioguide.Models;

namespace KayakAudioguide.Services
{
    public static class Logger
    {
        /// <summary>
        /// Shared lock so that threads in this process append one whole line at a time instead of
        /// interleaving.
        /// </summary>
        private static readonly object SyncRoot = new();

        public static string LogPath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AudioguideNomade", "diagnostic.log");

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        /// <summary>
        /// Each collection line reports count=-1 when the collection is null, so a missing list
        /// stays distinguishable from an empty one with count=0.
        /// </summary>
        public static string DescribeProject(ProjectModel project, string agnPath = null)
        {
            if (project == null) return "CurrentProject=null";

            var sb = new StringBuilder();
            sb.AppendLine($"ProjectId={NullMark(project.ProjectId)}");
            sb.AppendLine($"Name={NullMark(project.Name)}");
            sb.AppendLine($"ProjectFolder={NullMark(project.ProjectFolder)}");
            sb.AppendLine($"AgnPath={NullMark(agnPath)}");
            sb.AppendLine($"Metadata.Author={NullMark(project.Author)}");
            sb.AppendLine($"Metadata.Category={NullMark(project.Category)}");
            sb.AppendLine($"CoverImagePath={NullMark(project.CoverImagePath)}");
            sb.AppendLine($"RoutePoints null={project.RoutePoints == null}, count={project.RoutePoints?.Count ?? -1}");
            sb.AppendLine($"Rules null={project.Rules == null}, count={project.Rules?.Count ?? -1}");
            sb.AppendLine($"AudioFiles null={project.Audios == null}, count={project.Audios?.Count ?? -1}");

            sb.AppendLine($"Config null={project.Config == null}");

            var endRoute = project.EndRouteNotification;
            sb.AppendLine($"EndRoute null={endRoute == null}");
            if (endRoute != null)
            {
                sb.AppendLine($"EndRoute.Enabled={endRoute.Enabled}");
                // Invariant culture keeps the decimal separator a dot on every system locale, so
                // 45.5 is never written as 45,5.
                sb.AppendLine($"EndRoute.Lat={endRoute.Latitude?.ToString(CultureInfo.InvariantCulture) ?? "null"}");
                sb.AppendLine($"EndRoute.Lon={endRoute.Longitude?.ToString(CultureInfo.InvariantCulture) ?? "null"}");
                sb.AppendLine($"EndRoute.Recipients null={endRoute.Recipients == null}, count={endRoute.Recipients?.Count ?? -1}");
            }

            sb.AppendLine($"ZoneSecurity null={project.ZoneSecurity == null}");

            return sb.ToString();
        }

        private static void Write(string level, string message)
        {
            // The "O" round-trip format on UTC time gives a sortable ISO 8601 stamp ending in Z.
            string line = $"[{DateTime.UtcNow:O}] {level} {message}{Environment.NewLine}";
            try
            {
                string dir = Path.GetDirectoryName(LogPath);
                // CreateDirectory returns normally when the folder already exists, so calling it
                // on every write is harmless.
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                lock (SyncRoot)
                {
                    File.AppendAllText(LogPath, line, Encoding.UTF8);
                }
            }
            catch
            {
                // Il logging non deve mai causare errori applicativi.
            }
        }

        /// <summary>
        /// Whitespace-only text also maps to the marker, so both "" and "  " print as (null/empty).
        /// </summary>
        private static string NullMark(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "(null/empty)" : value;
        }
    }
}
