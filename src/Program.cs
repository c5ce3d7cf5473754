/*
 * Sets up WinForms rendering, makes sure the user workspace exists, logs map asset diagnostics and
 * starts the firmware server before the main shell window runs.
 */
using KayakAudioguide.Forms;
using KayakAudioguide.Services;

namespace KayakAudioguide;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        AgnProjectFileService.EnsureUserWorkspace();
        WebView2MapAssetService.LogStartupAssetDiagnostics();
        FirmwareHttpServerService.Current.Start();
        Application.Run(new MainShellForm());
    }
}
