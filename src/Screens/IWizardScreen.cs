using KayakAudioguide.Models;

namespace KayakAudioguide.Screens;

/// <summary>
/// A wizard step's screen, hosted by the shell.
/// </summary>
public interface IWizardScreen
{
    Control AsControl();
}

/// <summary>
/// A screen that does not follow the session itself: the shell hands it each project change and
/// asks it to write its edits back before saving.
/// </summary>
public interface IProjectAwareScreen
{
    void LoadProject(ProjectModel project);
    void ClearProject();
    void CommitToProject();
}

/// <summary>
/// A screen that may refuse to be left.
/// </summary>
public interface IWizardStepGuard
{
    bool CanLeaveStep();
}
