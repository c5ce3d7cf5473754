/*
 * Holds the editor's single current project, its optional .agn file path and the current map
 * style, and notifies subscribers when the project or the style changes. Setters go through
 * private properties that compare with the old value and raise an event only on a real change.
 * Each raise walks a snapshot of subscribers, drops any whose target is a disposed WinForms
 * Control, and catches and logs exceptions per handler. When a path is given with a project, the
 * path is stored first so notifications already see it.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using KayakAudioguide.Services;

namespace KayakAudioguide.Core
{
    public sealed class ProjectSession
    {
        private const string DefaultMapStyle = "light";
        private KayakAudioguide.Models.ProjectModel _currentProject;
        private string _currentAgnFilePath;

        public KayakAudioguide.Models.ProjectModel CurrentProject
        {
            get => _currentProject;
            private set
            {
                // Reassigning the same instance is a no-op: nothing is logged and no
                // CurrentProjectChanged fires, even if that object was mutated.
                if (ReferenceEquals(_currentProject, value))
                    return;

                _currentProject = value;
                Logger.Info("[PROJECT SESSION] CurrentProject assigned" + Environment.NewLine +
                            Logger.DescribeProject(_currentProject, _currentAgnFilePath));
                RaiseCurrentProjectChanged();
            }
        }
        public bool HasProject => CurrentProject != null;
        /// <summary>
        /// True only with both a project and a non-blank path; the one-argument SetCurrentProject
        /// keeps whatever path was stored before.
        /// </summary>
        public bool HasAgnProject => CurrentProject != null && !string.IsNullOrWhiteSpace(_currentAgnFilePath);
        public string CurrentAgnFilePath => _currentAgnFilePath;
        public event EventHandler CurrentProjectChanged;
        public event EventHandler MapStyleChanged;

        private void RaiseMapStyleChanged()
        {
            // The invocation list is copied to an array first, so unsubscribing disposed handlers
            // inside the loop does not disturb the iteration.
            foreach (EventHandler handler in (MapStyleChanged?.GetInvocationList() ??
                                              Array.Empty<Delegate>()).OfType<EventHandler>().ToArray())
            {
                string targetType = handler.Target?.GetType().FullName ?? "(static)";
                string methodFullName = handler.Method.DeclaringType?.FullName + "." + handler.Method.Name;
                // A handler whose target is a disposed Control is unsubscribed for good and
                // skipped, so a closed screen is never called back.
                if (handler.Target is Control targetControl && targetControl.IsDisposed)
                {
                    MapStyleChanged -= handler;
                    Logger.Info($"[PROJECT SESSION] Removed disposed MapStyleChanged subscriber target={targetType} method={methodFullName} hash={targetControl.GetHashCode()}");
                    continue;
                }

                Logger.Info("[PROJECT SESSION] Invoking MapStyleChanged subscriber target=" +
                            targetType + " method=" + methodFullName);
                // Each handler runs in its own try, so a failing subscriber is logged and the
                // remaining ones are still called.
                try
                {
                    handler(this, EventArgs.Empty);
                    Logger.Info("[PROJECT SESSION] MapStyle subscriber OK method=" + methodFullName);
                }
                catch (Exception ex)
                {
                    Logger.Error($"[PROJECT SESSION] MapStyle subscriber FAILED target={targetType} method={methodFullName}{Environment.NewLine}{ex}");
                }
            }
        }

        private void RaiseCurrentProjectChanged()
        {
            // Same snapshot, disposed-control pruning and per-handler error isolation as
            // RaiseMapStyleChanged; failures also log the current project and path.
            foreach (var handler in
                     (CurrentProjectChanged?.GetInvocationList() ?? Array.Empty<Delegate>()).OfType<EventHandler>()
                     .ToArray())
            {
                string targetType = handler.Target?.GetType().FullName ?? "(static)";
                string methodFullName = handler.Method.DeclaringType?.FullName + "." + handler.Method.Name;
                if (handler.Target is Control targetControl && targetControl.IsDisposed)
                {
                    CurrentProjectChanged -= handler;
                    Logger.Info($"[PROJECT SESSION] Removed disposed CurrentProjectChanged subscriber target={targetType} method={methodFullName} hash={targetControl.GetHashCode()}");
                    continue;
                }

                Logger.Info("[PROJECT SESSION] Invoking CurrentProjectChanged subscriber target=" +
                            targetType + " method=" + methodFullName);
                try
                {
                    handler(this, EventArgs.Empty);
                    Logger.Info("[PROJECT SESSION] Subscriber OK method=" + methodFullName);
                }
                catch (Exception ex)
                {
                    Logger.Error(
                        $"[PROJECT SESSION] Subscriber FAILED target={targetType} method={methodFullName}{Environment.NewLine}" +
                        Logger.DescribeProject(_currentProject, _currentAgnFilePath) + ex);
                }
            }
        }

        public void SetCurrentProject(KayakAudioguide.Models.ProjectModel project)
        {
            // Both normalizers run on the incoming project before it becomes current, so
            // subscribers are handed the normalized model.
            ProjectEndRouteNormalizer.NormalizeForProjectSaveAndLoad(project);
            ZoneSecurityNormalizer.NormalizeForProjectSaveAndLoad(project);
            CurrentProject = project ?? throw new ArgumentNullException(nameof(project));
        }

        public void SetCurrentProject(KayakAudioguide.Models.ProjectModel project, string agnFilePath)
        {
            // The path is stored before the project so the log and CurrentProjectChanged handlers
            // see the new path; an invalid path throws here, before the project changes.
            SetCurrentAgnFilePath(agnFilePath);
            CurrentProject = project ?? throw new ArgumentNullException(nameof(project));
        }

        public void SetCurrentAgnFilePath(string agnFilePath)
        {
            // Null or blank clears the stored path instead of throwing.
            if (string.IsNullOrWhiteSpace(agnFilePath))
            {
                _currentAgnFilePath = null;
                return;
            }

            // Example: " tour.AGN " is trimmed to "tour.AGN" and accepted because the extension
            // check ignores case; "tour.txt" throws ArgumentException.
            string normalizedPath = agnFilePath.Trim();
            if (!normalizedPath.EndsWith(".agn", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Le chemin doit cibler un fichier .agn.", nameof(agnFilePath));

            _currentAgnFilePath = normalizedPath;
        }

        public void ClearCurrentProject()
        {
            // The project is cleared first, so CurrentProjectChanged handlers still read the old
            // CurrentAgnFilePath, although HasAgnProject is already false.
            CurrentProject = null;
            _currentAgnFilePath = null;
        }

        public string CurrentMapStyle
        {
            get => _currentMapStyle;
            private set
            {
                // Compared after normalization, so setting "osm" while the style is already "hot"
                // raises nothing.
                if (string.Equals(_currentMapStyle, value, StringComparison.OrdinalIgnoreCase))
                    return;

                _currentMapStyle = value;
                RaiseMapStyleChanged();
            }
        }

        public void SetCurrentMapStyle(string style)
        {
            CurrentMapStyle = NormalizeMapStyle(style);
        }

        private static string NormalizeMapStyle(string style)
        {
            if (string.IsNullOrWhiteSpace(style))
                return DefaultMapStyle;

            // Aliases map to canonical names: " SAT " becomes "satellite" and "osm" becomes "hot";
            // any unrecognized value falls back to "light".
            return style.Trim().ToLowerInvariant() switch
            {
                DefaultMapStyle => DefaultMapStyle,
                "hot" => "hot",
                "topo" => "topo",
                "satellite" => "satellite",
                "sat" => "satellite",
                "osm" => "hot",
                _ => DefaultMapStyle
            };
        }

        /// <summary>
        /// Starts at the default, so CurrentMapStyle is never null and a first
        /// SetCurrentMapStyle(null) raises no event.
        /// </summary>
        private string _currentMapStyle = DefaultMapStyle;
    }
}
