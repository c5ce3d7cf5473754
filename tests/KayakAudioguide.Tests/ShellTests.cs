using KayakAudioguide.Forms;
using KayakAudioguide.Screens;
using KayakAudioguide.Services;

namespace KayakAudioguide.Tests;

public class ShellTests : TestFolder
{
    [Fact]
    public void Steps_stay_closed_without_a_project_and_each_one_opens_on_a_project()
    {
        var project = AgnProjectFileService.CreateSkeleton(Path.Combine(Root, "Lac"), "Lac");
        Ui.Run(() => new MainShellForm(), shell =>
        {
            Assert.All(shell.Steps, step => Assert.False(shell.ShowStep(step)));

            shell.Session.SetCurrentProject(project);

            Assert.Equal(["2. MP3 / TTS", "4. Carte mode Points", "Fin de parcours", "6. Secours", "Live modules"], shell.Steps.Select(s => s.Title));
            foreach (var step in shell.Steps)
            {
                Assert.True(shell.ShowStep(step), step.Title);
                Assert.True(shell.CurrentScreen!.AsControl().Visible);
            }
        });
    }

    [Fact]
    public void End_route_step_keeps_the_user_while_its_notification_has_no_recipient()
    {
        var project = AgnProjectFileService.CreateSkeleton(Path.Combine(Root, "Fin"), "Fin");
        Ui.Run(() => new MainShellForm(), shell =>
        {
            shell.Session.SetCurrentProject(project);
            var endRoute = shell.Steps.Single(s => s.Title == "Fin de parcours");
            Assert.True(shell.ShowStep(endRoute));
            Assert.IsAssignableFrom<IWizardStepGuard>(shell.CurrentScreen);
            project.EndRouteNotification.Enabled = true;

            Ui.AnswerMessageBoxes(DialogResult.No);
            Assert.False(shell.ShowStep(shell.Steps[0]));

            Ui.AnswerMessageBoxes(DialogResult.Yes);
            Assert.True(shell.ShowStep(shell.Steps[0]));
            Assert.False(project.EndRouteNotification.Enabled);
        });
    }

    [Fact]
    public void Admin_mode_needs_the_admin_credentials()
    {
        Assert.False(ApplicationRoleService.ValidateTemporaryAdminCredentials("admin.user", "mauvais"));
        Assert.False(ApplicationRoleService.ValidateTemporaryAdminCredentials("Admin.User", "CHANGE_ME_ADMIN_PASSWORD"));
        Assert.True(ApplicationRoleService.ValidateTemporaryAdminCredentials(" admin.user ", "CHANGE_ME_ADMIN_PASSWORD"));
        Assert.False(ApplicationRoleService.IsAdmin);
    }
}
