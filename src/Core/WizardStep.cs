/*
 * Describes one wizard step: its key and title, whether it needs a loaded project, and a factory
 * that builds its screen from the shared ProjectSession.
 */
using System;
using KayakAudioguide.Screens;

namespace KayakAudioguide.Core
{
    public sealed class WizardStep
    {
        public WizardStep(string key, string title, Func<ProjectSession, IWizardScreen> createScreen,
            bool requiresProject = true)
        {
            Key = key;
            Title = title;
            CreateScreen = createScreen;
            // Defaults to true when the caller omits it.
            RequiresProject = requiresProject;
        }

        public string Key { get; }

        public string Title { get; }

        public bool RequiresProject { get; }

        public Func<ProjectSession, IWizardScreen> CreateScreen { get; }
    }
}
