/*
 * Serves files from the firmware repository folder over HTTP through one shared instance whose
 * port and public base URL are read once from App.config. Start creates the folder, tries a
 * listener on every interface and then on localhost, and hands the first one that starts to an
 * accept loop. Each request runs on its own task, which rejects methods other than GET and HEAD
 * and any path outside the folder. The static helpers build the .bin file name and the public
 * download URL, and flag URLs a module cannot reach.
 */
using System.Configuration;
using System.Net;

namespace KayakAudioguide.Services;

/// <summary>
/// Local HTTP server that publishes the firmware repository folder (GET/HEAD only). The modules
/// reach it through the public base URL (OtaPublicBaseUrl setting), never through a local address.
/// </summary>
public sealed class FirmwareHttpServerService
{
    public static FirmwareHttpServerService Current { get; } = new();

    private HttpListener? _listener;

    private FirmwareHttpServerService()
    {
        OtaPublicBaseUrl = (ReadSetting("OtaPublicBaseUrl") ?? string.Empty).Trim();
        // A missing or unparsable FirmwareHttpPort, or one out of range such as "0" or "70000",
        // falls back to 8085.
        Port = int.TryParse(ReadSetting("FirmwareHttpPort"), out var port) && port is > 0 and < 65536 ? port : 8085;
    }

    /// <summary>Empty when not configured in App.config.</summary>
    public string OtaPublicBaseUrl { get; }
    public int Port { get; }
    public string RepositoryPath => AgnProjectFileService.FirmwareRepositoryRoot;
    public bool IsRunning => _listener?.IsListening == true;
    public string? LastStartupError { get; private set; }

    /// <summary>
    /// Called once at start-up. Never throws: a failure is kept in LastStartupError. Listens on
    /// every interface when allowed, otherwise on localhost only.
    /// </summary>
    public void Start()
    {
        // A second call while listening keeps the running listener and starts no second accept
        // loop.
        if (IsRunning)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(RepositoryPath);
        }
        catch (Exception ex)
        {
            LastStartupError = "Depot firmware inaccessible : " + ex.Message;
            return;
        }

        // When the wildcard prefix cannot start, its listener is closed and the localhost prefix
        // is tried; LastStartupError keeps the message of the last failed attempt.
        foreach (var prefix in new[] { $"http://+:{Port}/", $"http://localhost:{Port}/" })
        {
            var listener = new HttpListener();
            try
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                _listener = listener;
                LastStartupError = null;
                Logger.Info("[OTA] Serveur firmware local demarre sur " + prefix);
                // The loop is not awaited: it runs until the listener stops, and Start returns at
                // once.
                _ = AcceptLoopAsync(listener);
                return;
            }
            catch (Exception ex)
            {
                listener.Close();
                LastStartupError = $"port {Port} : {ex.Message}";
            }
        }

        // Reached only when both prefixes failed to start.
        Logger.Error("[OTA] Serveur firmware local indisponible : " + LastStartupError);
    }

    public string BuildPublicFirmwareUrl(string fileName)
    {
        if (string.IsNullOrWhiteSpace(OtaPublicBaseUrl))
        {
            throw new InvalidOperationException("Aucune URL publique OTA configurée.");
        }

        return OtaPublicBaseUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(Path.GetFileName(fileName.Trim()));
    }

    /// <summary>Example: ("AGN", "1.2", "SOS") gives "AGN_1.2_SOS.bin".</summary>
    public static string BuildFirmwareFileName(string firmwareCode, string version, string? variant = null)
    {
        static string Clean(string? value)
        {
            var invalid = Path.GetInvalidFileNameChars();
            // Trims, then turns each invalid file-name character or whitespace into '_': " v 1.2 "
            // gives "v_1.2"; null gives "".
            return new string((value ?? string.Empty).Trim().Select(c => invalid.Contains(c) || char.IsWhiteSpace(c) ? '_' : c).ToArray());
        }

        var name = Clean(firmwareCode) + "_" + Clean(version);
        // The variant is upper-cased, so ("AGN", "1.2", "sos") also gives "AGN_1.2_SOS.bin".
        return (string.IsNullOrWhiteSpace(variant) ? name : name + "_" + Clean(variant).ToUpperInvariant()) + ".bin";
    }

    /// <summary>
    /// True when the URL host is localhost, a .local name, a loopback address or a private IPv4
    /// range (10/8, 172.16/12, 192.168/16): 4G modules cannot reach such an address.
    /// </summary>
    public static bool IsLocalOrPrivateFirmwareUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        // Uri.Host wraps IPv6 literals in brackets, which IPAddress.TryParse would reject.
        var host = uri.Host.Trim('[', ']').ToLowerInvariant();
        if (host == "localhost" || host.EndsWith(".local", StringComparison.Ordinal))
        {
            return true;
        }

        // Any other DNS name counts as reachable, without being resolved.
        if (!IPAddress.TryParse(host, out var address))
        {
            return false;
        }

        if (IPAddress.IsLoopback(address))
        {
            return true;
        }

        var b = address.GetAddressBytes();
        return b.Length == 4 && (b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168));
    }

    private async Task AcceptLoopAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch
            {
                // Once the listener is stopped or closed, the pending wait fails and the loop
                // ends.
                return;
            }

            // Each request runs on the thread pool, so a long download does not block accepting
            // the next one.
            _ = Task.Run(() => ServeAsync(context));
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var method = context.Request.HttpMethod;
            if (method != "GET" && method != "HEAD")
            {
                response.StatusCode = 405;
                return;
            }

            // The requested path must stay inside the repository folder.
            var root = Path.GetFullPath(RepositoryPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Unescaping comes before combining, so "%2e%2e/" becomes "../"; GetFullPath resolves
            // it, and the check below rejects any result outside root.
            var relative = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            var path = Path.GetFullPath(Path.Combine(root, relative));
            // Root ends with a separator, so a sibling folder such as "firmware2" that shares its
            // prefix does not pass.
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            {
                response.StatusCode = 404;
                return;
            }

            using var file = File.OpenRead(path);
            response.ContentType = "application/octet-stream";
            // HEAD gets type and length but no body.
            response.ContentLength64 = file.Length;
            if (method == "GET")
            {
                await file.CopyToAsync(response.OutputStream).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            Logger.Error("[OTA] Erreur serveur firmware : " + ex.Message);
            // Setting the status can fail once the body has started, so that failure is ignored.
            try { response.StatusCode = 500; } catch { }
        }
        finally
        {
            // Also sends the 404 and 405 replies, which only set a status before returning.
            try { response.Close(); } catch { }
        }
    }

    private static string? ReadSetting(string key)
    {
        try
        {
            return ConfigurationManager.AppSettings[key];
        }
        catch (ConfigurationErrorsException)
        {
            // An unreadable config counts as missing, so the defaults apply.
            return null;
        }
    }
}
