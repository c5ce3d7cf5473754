/*
 * Drives the main shell form on the shared UI thread through Ui.Run, which runs the test once the
 * form is shown and then closes it. The wizard steps stay closed until Session holds a project.
 * The end-route screen acts as a step guard: it asks before letting the user leave. Modal dialogs
 * are answered by timers that tick inside the modal loop, because the click that opens a dialog
 * blocks until it closes. The admin credential check is tested on its own, outside any form.
 */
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
            // No project has been set yet, so ShowStep refuses every step.
            Assert.All(shell.Steps, step => Assert.False(shell.ShowStep(step)));

            shell.Session.SetCurrentProject(project);

            // The shell exposes exactly these five steps, in this order.
            Assert.Equal(["2. MP3 / TTS", "4. Carte mode Points", "Fin de parcours", "6. Secours", "Live modules"], shell.Steps.Select(s => s.Title));
            foreach (var step in shell.Steps)
            {
                // The title is passed as the assertion message so a failure names the step that
                // would not open.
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
            // The end-route screen is a guard, so leaving it goes through its question first.
            Assert.IsAssignableFrom<IWizardStepGuard>(shell.CurrentScreen);
            project.EndRouteNotification.Enabled = true;

            // Answering No to the guard's question keeps the user on the end-route screen, so the
            // switch is refused.
            Ui.AnswerMessageBoxes(DialogResult.No);
            Assert.False(shell.ShowStep(shell.Steps[0]));

            Ui.AnswerMessageBoxes(DialogResult.Yes);
            Assert.True(shell.ShowStep(shell.Steps[0]));
            // Answering Yes lets the user leave and switches the notification off on the project.
            Assert.False(project.EndRouteNotification.Enabled);
        });
    }

    /// <summary>
    /// Walks the control tree depth first and yields each child before its own descendants.
    /// </summary>
    private static IEnumerable<Control> AllControls(Control root)
        => root.Controls.Cast<Control>().SelectMany(c => AllControls(c).Prepend(c));

    [Fact]
    public void Opening_a_folder_whose_project_json_is_damaged_shows_the_error_and_keeps_the_current_project()
    {
        var project = AgnProjectFileService.CreateSkeleton(Path.Combine(Root, "Actuel"), "Actuel");
        // The folder browser opens on the projects folder and only walks folders under the home folder.
        var damaged = Path.Combine(AgnProjectFileService.ProjectsRoot, "abime-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(damaged);
        File.WriteAllText(Path.Combine(damaged, "project.json"), "{ pas du json");
        try
        {
            Ui.Run(() => new MainShellForm(), shell =>
            {
                shell.Session.SetCurrentProject(project);
                var errors = 0;
                // Plays the user: the folder dialog and the error box are modal, and only a UI
                // timer keeps running while they are open.
                using var user = new System.Windows.Forms.Timer { Interval = 100 };
                user.Tick += (_, _) =>
                {
                    foreach (var open in Application.OpenForms.Cast<Form>().Where(f => f != shell).ToList())
                    {
                        var tree = AllControls(open).OfType<TreeView>().SingleOrDefault();
                        if (tree is not null)
                        {
                            // The tree's runtime type carries SelectedPath, so the property is set
                            // through reflection.
                            tree.GetType().GetProperty("SelectedPath")!.SetValue(tree, damaged);
                            AllControls(open).OfType<Button>().Single(b => b.Text == "OK").PerformClick();
                        }
                        else if (open.GetType().Name.Contains("MessageBox"))
                        {
                            errors++;
                            // Setting DialogResult closes the error box after it has been counted.
                            open.DialogResult = DialogResult.OK;
                        }
                    }
                };
                user.Start();

                // The first menu strip item is taken as the one holding the open-folder entry.
                var menu = (ToolStripMenuItem)shell.MainMenuStrip!.Items[0];
                menu.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Ouvrir un dossier projet...").PerformClick();

                // The damaged project.json yields exactly one error box.
                Assert.Equal(1, errors);
                Assert.Same(project, shell.Session.CurrentProject);
            });
        }
        finally
        {
            Directory.Delete(damaged, true);
        }
    }

    [Fact]
    public void Admin_mode_needs_the_admin_credentials()
    {
        Assert.False(ApplicationRoleService.ValidateTemporaryAdminCredentials("admin.user", "mauvais"));
        // The user name check is case sensitive: "Admin.User" is refused.
        Assert.False(ApplicationRoleService.ValidateTemporaryAdminCredentials("Admin.User", "CHANGE_ME_ADMIN_PASSWORD"));
        // Surrounding spaces are trimmed from the user name before the check.
        Assert.True(ApplicationRoleService.ValidateTemporaryAdminCredentials(" admin.user ", "CHANGE_ME_ADMIN_PASSWORD"));
        // Checking credentials does not switch the application into admin mode.
        Assert.False(ApplicationRoleService.IsAdmin);
    }
}
