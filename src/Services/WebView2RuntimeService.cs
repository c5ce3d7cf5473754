/*
 * Detects the WebView2 runtime once and caches the result. Every WebView2 control passed in shares
 * a single CoreWebView2Environment, whose user data is kept under a per-user LocalAppData folder.
 * GetStatus feeds IsAvailable, the message helpers and the placeholder. The first result is kept
 * for the whole process, so a runtime installed while the app runs is not seen until restart. When
 * the runtime is missing, one method shows a warning box and another hides a map control behind a
 * panel explaining why. Administrators also get the technical error text.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace KayakAudioguide.Services;

/// <summary>
/// When IsAvailable is true, Version is set and ErrorMessage is null; otherwise ErrorMessage holds
/// the reason.
/// </summary>
public sealed record WebView2RuntimeStatus(
    bool IsAvailable,
    string? Version,
    string? ErrorMessage);

public static class WebView2RuntimeService
{
    private const string MissingTitle = "Composant WebView2 manquant";
    private const string MissingText =
        "Audioguide Nomade utilise Microsoft Edge WebView2 pour afficher les cartes.\r\n" +
        "Ce composant n'est pas installe sur cet ordinateur.\r\n\r\n" +
        "Veuillez installer Microsoft Edge WebView2 Runtime Evergreen, puis relancer le logiciel.";

    public static string UserDataFolder { get; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AudioguideNomade",
            "WebView2");

    /// <summary>
    /// This holds both a successful and a failed detection, so GetStatus probes the runtime only
    /// once.
    /// </summary>
    private static WebView2RuntimeStatus? _cachedStatus;
    private static bool _startupMessageShown;
    /// <summary>
    /// Created on first use and then returned on every call, including after it has faulted.
    /// </summary>
    private static Task<CoreWebView2Environment>? _environmentTask;

    public static WebView2RuntimeStatus GetStatus()
    {
        if (_cachedStatus is not null)
            return _cachedStatus;

        try
        {
            // An exception means no runtime was found, and an empty version string is also treated
            // as missing.
            var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            _cachedStatus = string.IsNullOrWhiteSpace(version)
                ? new WebView2RuntimeStatus(false, null, "Aucune version WebView2 Runtime detectee.")
                : new WebView2RuntimeStatus(true, version, null);
        }
        catch (Exception ex)
        {
            _cachedStatus = new WebView2RuntimeStatus(false, null, ex.Message);
        }

        return _cachedStatus;
    }

    public static bool IsAvailable => GetStatus().IsAvailable;

    public static async Task EnsureCoreWebView2Async(WebView2 webView)
    {
        if (webView is null)
            throw new ArgumentNullException(nameof(webView));

        // Controls are attached to the shared environment, so all of them use UserDataFolder.
        var environment = await GetEnvironmentAsync();
        await webView.EnsureCoreWebView2Async(environment);
        Logger.Info("[WEBVIEW2] CoreWebView2 initialized");
    }

    public static void ShowMissingRuntimeMessageIfNeeded(IWin32Window? owner = null, bool onlyOnce = true)
    {
        var status = GetStatus();
        if (status.IsAvailable)
        {
            Trace.WriteLine("[WebView2] Runtime detected: " + status.Version);
            return;
        }

        Trace.WriteLine("[WebView2] Runtime missing: " + status.ErrorMessage);
        // Passing onlyOnce as false shows the box even if it was shown before; the flag is still
        // set either way.
        if (onlyOnce && _startupMessageShown)
            return;

        _startupMessageShown = true;
        MessageBox.Show(
            owner,
            BuildMissingRuntimeText(ApplicationRoleService.IsAdmin),
            MissingTitle,
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
    }

    public static bool ShowUnavailablePlaceholder(Control webViewControl, string? context = null)
    {
        var status = GetStatus();
        if (status.IsAvailable)
            return false;

        Trace.WriteLine("[WebView2] Map disabled: " + status.ErrorMessage);

        // Without a parent there is nowhere to put the panel. The method still returns true, so
        // the caller treats the map as disabled, but the control stays visible.
        var parent = webViewControl.Parent;
        if (parent is null)
            return true;

        // The name is derived from the control, so later calls find and reuse the same panel
        // instead of adding a new one.
        var placeholderName = webViewControl.Name + "_webview2_missing";
        var existing = parent.Controls
            .Find(placeholderName, false)
            .FirstOrDefault();

        if (existing is not null)
        {
            existing.Visible = true;
            webViewControl.Visible = false;
            return true;
        }

        // Copies the control's layout settings so the panel takes its place.
        var panel = new Panel
        {
            Name = placeholderName,
            Dock = webViewControl.Dock,
            Anchor = webViewControl.Anchor,
            Bounds = webViewControl.Bounds,
            Margin = webViewControl.Margin,
            Padding = new Padding(24),
            BackColor = Color.FromArgb(248, 250, 252),
            BorderStyle = BorderStyle.FixedSingle
        };

        var label = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 10.5F, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = Color.FromArgb(51, 65, 85),
            Text = BuildPlaceholderText(context)
        };

        panel.Controls.Add(label);
        parent.Controls.Add(panel);
        // Gives the panel the control's child index, which keeps the docking order unchanged.
        parent.Controls.SetChildIndex(panel, parent.Controls.GetChildIndex(webViewControl));
        webViewControl.Visible = false;
        return true;
    }

    public static string BuildMissingRuntimeText(bool includeTechnicalDetails)
    {
        if (!includeTechnicalDetails)
            return MissingText;

        var status = GetStatus();
        // Technical details say either which version was found or which error was detected.
        var detail = status.IsAvailable
            ? "Version detectee : " + status.Version
            : "Erreur detectee : " + (status.ErrorMessage ?? "Runtime non disponible.");

        return MissingText + "\r\n\r\n" + detail;
    }

    private static string BuildPlaceholderText(string? context)
    {
        var message = string.IsNullOrWhiteSpace(context)
            ? MissingText
            : context.Trim() + "\r\n\r\n" + MissingText;

        // Only administrators see the raw detection error.
        if (ApplicationRoleService.IsAdmin)
        {
            var status = GetStatus();
            message += "\r\n\r\nDetail technique : " + (status.ErrorMessage ?? "Runtime non disponible.");
        }

        return message;
    }

    private static Task<CoreWebView2Environment> GetEnvironmentAsync()
    {
        // The environment is created on first request; later calls get the same task.
        return _environmentTask ??= CreateEnvironmentAsync();
    }

    private static async Task<CoreWebView2Environment> CreateEnvironmentAsync()
    {
        // The data folder is created before the environment that uses it.
        Directory.CreateDirectory(UserDataFolder);
        Logger.Info("[WEBVIEW2] userDataFolder=" + UserDataFolder);
        Trace.WriteLine("[WEBVIEW2] userDataFolder=" + UserDataFolder);
        return await CoreWebView2Environment.CreateAsync(
            browserExecutableFolder: null,
            userDataFolder: UserDataFolder,
            options: null);
    }
}
