/*
 * Resolves the HTML files that map screens load from the Assets folder next to the executable, and
 * logs their path, existence, size and date. LogStartupAssetDiagnostics logs three known files.
 * TryGetRequiredAssetPath checks one file on demand. When a file is missing it logs an error and
 * shows an error box, but only once per process, shared by all callers.
 */
namespace KayakAudioguide.Services;

using System.Diagnostics;
using System.IO;

public static class WebView2MapAssetService
{
    private const string MissingMapFilesTitle = "Fichiers carte manquants";
    private const string MissingMapFilesText =
        "Fichiers carte manquants dans l'installation.\r\n\r\n" +
        "Les fichiers nécessaires à l'affichage des cartes ne sont pas présents dans le dossier installé.";

    /// <summary>
    /// Static and never reset, so after the first missing file later ones are only logged.
    /// </summary>
    private static bool _missingAssetMessageShown;

    public static string GetAssetPath(string relativeAssetPath)
    {
        // Both slash styles are split, and empty entries are dropped so a leading slash cannot
        // make a segment rooted. For example, "WebView2/loading.html" resolves to
        // BaseDirectory\Assets\WebView2\loading.html.
        var parts = relativeAssetPath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        var segments = new string[parts.Length + 2];
        segments[0] = AppContext.BaseDirectory;
        segments[1] = "Assets";
        Array.Copy(parts, 0, segments, 2, parts.Length);
        return Path.GetFullPath(Path.Combine(segments));
    }

    public static void LogStartupAssetDiagnostics()
    {
        LogAssetDiagnostics("map.html");
        LogAssetDiagnostics("suivi_temps_reel_map.html");
        LogAssetDiagnostics(Path.Combine("WebView2", "loading.html"));
    }

    public static bool TryGetRequiredAssetPath(string relativeAssetPath, IWin32Window? owner, out string assetPath, string? context = null)
    {
        // The path is filled in even when the method returns false, so callers and the message can
        // show where the file was expected.
        assetPath = GetAssetPath(relativeAssetPath);
        var exists = File.Exists(assetPath);
        LogAssetDiagnostics(relativeAssetPath, assetPath, exists);
        if (exists)
            return true;

        var detail =
            MissingMapFilesText + "\r\n\r\n" +
            "Fichier attendu :\r\n" + assetPath;

        // The optional screen name is added so the log and message say which screen asked for the
        // file.
        if (!string.IsNullOrWhiteSpace(context))
            detail += "\r\n\r\nEcran : " + context.Trim();

        Logger.Error("[WEBVIEW2] Missing map asset" + Environment.NewLine + detail);
        Trace.WriteLine("[WEBVIEW2] Missing map asset: " + assetPath);

        if (!_missingAssetMessageShown)
        {
            _missingAssetMessageShown = true;
            MessageBox.Show(
                owner,
                detail,
                MissingMapFilesTitle,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

        return false;
    }

    private static void LogAssetDiagnostics(string relativeAssetPath)
    {
        var path = GetAssetPath(relativeAssetPath);
        LogAssetDiagnostics(relativeAssetPath, path, File.Exists(path));
    }

    private static void LogAssetDiagnostics(string relativeAssetPath, string path, bool exists)
    {
        // Log lines use only the file name, so nested assets are labelled by their last segment.
        var fileName = Path.GetFileName(relativeAssetPath);
        Logger.Info("[WEBVIEW2] " + fileName + " path=" + path);
        Logger.Info($"[WEBVIEW2] {fileName} exists={exists}");

        // Size, date and content are read only for a file that exists.
        if (!exists)
            return;

        try
        {
            var fileInfo = new FileInfo(path);
            Logger.Info($"[WEBVIEW2] {fileName} length={fileInfo.Length}");
            Logger.Info($"[WEBVIEW2] {fileName} modifiedUtc={fileInfo.LastWriteTimeUtc:O}");

            // Only map.html is read in full, to record whether it contains a fixed marker string.
            if (string.Equals(fileName, "map.html", StringComparison.OrdinalIgnoreCase))
            {
                var content = File.ReadAllText(path);
                var hasZoneDebug = content.Contains("ZONE_CORRIDOR_DEBUG_VERSION_202606", StringComparison.Ordinal);
                Logger.Info($"[WEBVIEW2] map.html contains zone debug version={hasZoneDebug}");
            }
        }
        catch (Exception ex)
        {
            // Read errors are logged and swallowed, so diagnostics never throw to startup code or
            // to TryGetRequiredAssetPath.
            Logger.Error($"[WEBVIEW2] {fileName} diagnostics failed{Environment.NewLine}{ex}");
        }
    }
}
