/*
 * Drives a line-based text protocol over a serial port, sending commands such as HELLO, MKDIR,
 * LIST, GET, PUT and DELETE and waiting for OK, READY, SIZE| or ERR| replies. Each command writes
 * one line with SendLine, then reads trimmed lines with ReadLine until a known reply arrives or
 * its own wall-clock deadline passes. Read timeouts inside those loops are swallowed, so only the
 * deadline ends a wait. Open must come before any command, and Hello is the handshake
 * DetectAudioguidePort uses to pick a port. UploadProject turns a project folder into an ordered
 * item list, creates the remote directories, then PUTs each file while raising the Log, Progress
 * and total-progress events.
 */
using System.IO.Ports;
using System.Text;
using System.Text.Json;

namespace KayakAudioguide.Helpers;

public sealed class AudioguideUploader : IDisposable
{
    /// <summary>
    /// One planned transfer: a local file path and the remote path it is PUT to.
    /// </summary>
    public sealed class UploadItem
    {
        public string Local { get; set; } = "";
        public string Remote { get; set; } = "";
    }

    /// <summary>
    /// Every command reads its replies from this one port in order, so two commands running at once
    /// would interleave their replies.
    /// </summary>
    private readonly SerialPort _port;

    public event Action<string>? Log;
    /// <summary>
    /// Raised with (bytes sent, total bytes, file name) after each 256-byte chunk of a PUT, and
    /// once more after the device confirms.
    /// </summary>
    public event Action<long, long, string>? Progress;
    /// <summary>
    /// UploadProject raises TotalInit with the item count before creating directories. It raises
    /// TotalProgress with (done, total, status) before and after each file, and TotalFinished with
    /// the count after the last file.
    /// </summary>
    public event Action<int>? TotalInit;
    public event Action<int, int, string>? TotalProgress;
    public event Action<int>? TotalFinished;

    public string PortName
    {
        get { return _port.PortName; }
    }

    public bool IsOpen
    {
        get { return _port.IsOpen; }
    }

    /// <summary>
    /// The ASCII encoding and the "\n" NewLine must match SendLine, which appends "\n" itself.
    /// Timeouts are in milliseconds, so the defaults are 10 s, and DTR and RTS are held low.
    /// </summary>
    public AudioguideUploader(string portName, int baudRate = 115200, int readTimeout = 10000, int writeTimeout = 10000)
    {
        _port = new SerialPort(portName, baudRate);
        _port.Encoding = Encoding.ASCII;
        _port.NewLine = "\n";
        _port.ReadTimeout = readTimeout;
        _port.WriteTimeout = writeTimeout;
        _port.DtrEnable = false;
        _port.RtsEnable = false;
    }

    /// <summary>
    /// Calling Open on an open port does nothing. The buffers are discarded so stale bytes are not
    /// read as replies. The call then blocks 2 s, so each port probed by DetectAudioguidePort costs
    /// at least that much.
    /// </summary>
    public void Open()
    {
        if (_port.IsOpen) return;

        _port.Open();
        _port.DiscardInBuffer();
        _port.DiscardOutBuffer();

        if (Log != null) Log("Port ouvert : " + _port.PortName);

        System.Threading.Thread.Sleep(2000);
    }

    public void Close()
    {
        if (!_port.IsOpen) return;
        _port.Close();
        if (Log != null) Log("Port fermé : " + _port.PortName);
    }

    /// <summary>
    /// Errors from Close are swallowed so that the port is still disposed.
    /// </summary>
    public void Dispose()
    {
        try
        {
            Close();
        }
        catch
        {
        }
        _port.Dispose();
    }

    /// <summary>
    /// Callers pass the line without a terminator. Characters outside ASCII become '?' through the
    /// port's ASCII encoding.
    /// </summary>
    private void SendLine(string line)
    {
        if (Log != null) Log("> " + line);
        _port.Write(line + "\n");
    }

    /// <summary>
    /// Blocks up to ReadTimeout for a "\n"-terminated line and throws TimeoutException if none
    /// arrives. Trim also removes a trailing "\r".
    /// </summary>
    private string ReadLine()
    {
        string line = _port.ReadLine().Trim();
        if (Log != null) Log("< " + line);
        return line;
    }

    /// <summary>
    /// Examples: null or "  " gives "/", and "audioguide\\mp3//a.mp3" gives
    /// "/audioguide/mp3/a.mp3". The loop repeats because one Replace turns "///" into "//", not
    /// "/".
    /// </summary>
    public static string NormalizeRemotePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "/";

        path = path.Replace('\\', '/').Trim();

        if (!path.StartsWith("/"))
            path = "/" + path;

        while (path.Contains("//"))
            path = path.Replace("//", "/");

        return path;
    }

    /// <summary>
    /// Skips blank and unrelated lines until "OK" arrives. An "ERR|..." line throws
    /// InvalidOperationException carrying the whole line. A ReadLine started just before the
    /// deadline can block for the full ReadTimeout (10 s by default), so the real wait can exceed
    /// timeoutSeconds by that much.
    /// </summary>
    private void ExpectOk(int timeoutSeconds = 8)
    {
        DateTime end = DateTime.Now.AddSeconds(timeoutSeconds);

        while (DateTime.Now < end)
        {
            try
            {
                string r = ReadLine();
                if (string.IsNullOrWhiteSpace(r)) continue;

                if (r.Equals("OK", StringComparison.OrdinalIgnoreCase))
                    return;

                if (r.StartsWith("ERR|", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(r);
            }
            catch (TimeoutException)
            {
            }
        }

        throw new TimeoutException("OK non reçu.");
    }

    /// <summary>
    /// Returns false instead of throwing when no acknowledgement comes within 10 s, but an ERR|
    /// line still throws. On success, DrainAfterHello swallows whatever follows the
    /// acknowledgement, so those bytes are not read as the next command's reply.
    /// </summary>
    public bool Hello()
    {
        var end = DateTime.Now.AddSeconds(10);
        SendLine("HELLO");

        while (DateTime.Now < end)
        {
            try
            {
                string r = ReadLine();

                if (string.IsNullOrWhiteSpace(r))
                    continue;

                if (IsHelloAck(r))
                {
                    DrainAfterHello();
                    return true;
                }

                if (r.StartsWith("ERR|", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(r);
            }
            catch (TimeoutException)
            {
            }
        }

        if (Log != null) Log("HELLO non validé.");
        return false;
    }

    /// <summary>
    /// Le firmware Audioguide Kayak répond actuellement "OK AUDIOSD" lors du HELLO.
    /// On accepte "OK AUDIOSD" ou une ligne contenant "OK AUDIOSD".
    /// </summary>
    private static bool IsHelloAck(string? response)
    {
        if (string.IsNullOrWhiteSpace(response)) return false;

        response = response.Trim();

        return response.Equals("OK AUDIOSD", StringComparison.OrdinalIgnoreCase)
               || response.Contains("OK AUDIOSD", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Collects whatever arrives during 400 ms with ReadExisting and logs it with "&lt; " before
    /// each line. Any exception ends the drain quietly.
    /// </summary>
    public void DrainAfterHello()
    {
        DateTime end = DateTime.Now.AddMilliseconds(400);
        while (DateTime.Now < end)
        {
            try
            {
                if (_port.BytesToRead <= 0)
                {
                    System.Threading.Thread.Sleep(20);
                    continue;
                }

                string tail = _port.ReadExisting();
                if (!string.IsNullOrWhiteSpace(tail) && Log != null)
                    Log("< " + tail.Replace("\r", "").Replace("\n", "\n< "));
            }
            catch
            {
                break;
            }
        }
    }

    /// <summary>
    /// Runs the same wait as ExpectOk, except that an ERR|MKDIR_FAIL reply is logged and treated as
    /// success, so a failed MKDIR does not abort UploadProject.
    /// </summary>
    public void Mkdir(string path)
    {
        path = NormalizeRemotePath(path);
        SendLine("MKDIR|" + path);

        DateTime end = DateTime.Now.AddSeconds(8);

        while (DateTime.Now < end)
        {
            try
            {
                string r = ReadLine();
                if (string.IsNullOrWhiteSpace(r)) continue;

                if (r.Equals("OK", StringComparison.OrdinalIgnoreCase))
                    return;

                if (r.Contains("ERR|MKDIR_FAIL", StringComparison.OrdinalIgnoreCase))
                {
                    if (Log != null) Log("MKDIR ignoré/échoué : " + path);
                    return;
                }

                if (r.StartsWith("ERR|", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(r);
            }
            catch (TimeoutException)
            {
            }
        }

        throw new TimeoutException("MKDIR timeout : " + path);
    }

    public void Delete(string path)
    {
        path = NormalizeRemotePath(path);
        SendLine("DELETE|" + path);
        ExpectOk();
    }

    /// <summary>
    /// The expected replies are BEGIN_LIST, one line per entry, END_LIST, then OK. Before
    /// BEGIN_LIST, non-ERR lines are ignored. After it, every non-blank line is kept as-is, even
    /// one starting with ERR|. The 8 s deadline covers the whole listing, and ExpectOk then allows
    /// its own 8 s.
    /// </summary>
    public List<string> List(string path)
    {
        path = NormalizeRemotePath(path);
        SendLine("LIST|" + path);

        var lines = new List<string>();
        DateTime end = DateTime.Now.AddSeconds(8);
        bool listStarted = false;

        while (DateTime.Now < end)
        {
            string r;
            try
            {
                r = ReadLine();
            }
            catch (TimeoutException)
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(r)) continue;

            if (!listStarted)
            {
                if (r.Equals("BEGIN_LIST", StringComparison.OrdinalIgnoreCase))
                    listStarted = true;
                else if (r.StartsWith("ERR|", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(r);

                continue;
            }

            if (r.Equals("END_LIST", StringComparison.OrdinalIgnoreCase))
            {
                ExpectOk();
                return lines;
            }

            lines.Add(r);
        }

        throw new TimeoutException("LIST timeout : " + path);
    }

    /// <summary>
    /// After the "SIZE|n" line, the next n bytes are raw payload read without line framing.
    /// </summary>
    public byte[] GetFile(string path)
    {
        path = NormalizeRemotePath(path);
        SendLine("GET|" + path);

        DateTime end = DateTime.Now.AddSeconds(10);
        int size = -1;

        while (DateTime.Now < end)
        {
            string r;
            try
            {
                r = ReadLine();
            }
            catch (TimeoutException)
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(r)) continue;

            if (r.StartsWith("SIZE|", StringComparison.OrdinalIgnoreCase))
            {
                // Example: "SIZE|1024" gives 1024, while "SIZE|-1" or "SIZE|abc" throws. A size of
                // 0 returns an empty array without reading.
                if (!int.TryParse(r.Substring(5), out size) || size < 0)
                    throw new InvalidOperationException("Taille GET invalide : " + r);

                break;
            }

            if (r.StartsWith("ERR|", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(r);
        }

        // The break leaves size at or above 0. Reaching the deadline without a SIZE line leaves it
        // at -1.
        if (size < 0)
            throw new TimeoutException("SIZE non reçu pour GET " + path);

        var data = new byte[size];
        int offset = 0;

        while (offset < size)
        {
            // Read can return fewer bytes than asked for, hence the loop until offset reaches
            // size.
            // SerialPort.Read takes first the bytes ReadLine already pulled into the port's own
            // buffer with the SIZE line, which BaseStream.Read would skip.
            int n = _port.Read(data, offset, size - offset);
            // When no byte arrives within ReadTimeout, SerialPort.Read throws TimeoutException, so
            // a stalled transfer ends with that exception rather than with this check.
            if (n <= 0)
                throw new System.IO.IOException("Lecture interrompue pendant GET.");

            offset += n;
        }

        return data;
    }

    /// <summary>
    /// The steps are "PUT|path|length", READY within 12 s, the raw bytes, then OK. The whole file
    /// is loaded into memory first, and the length sent is its byte count.
    /// </summary>
    public void PutFile(string localFile, string remotePath)
    {
        if (!System.IO.File.Exists(localFile))
            throw new System.IO.FileNotFoundException("Fichier local introuvable.", localFile);

        byte[] bytes = System.IO.File.ReadAllBytes(localFile);
        remotePath = NormalizeRemotePath(remotePath);

        SendLine("PUT|" + remotePath + "|" + bytes.Length);

        DateTime end = DateTime.Now.AddSeconds(12);
        bool ready = false;

        while (DateTime.Now < end)
        {
            string r;
            try
            {
                r = ReadLine();
            }
            catch (TimeoutException)
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(r)) continue;

            if (r.Equals("READY", StringComparison.OrdinalIgnoreCase))
            {
                ready = true;
                break;
            }

            if (r.StartsWith("ERR|", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(r);
        }

        if (!ready)
            throw new TimeoutException("READY non reçu pour " + remotePath);

        long sent = 0;
        DateTime t0 = DateTime.Now;
        var ms = new System.IO.MemoryStream(bytes);

        try
        {
            byte[] buf = new byte[256];
            int n;

            // Each 256-byte chunk is written, flushed and followed by a 2 ms pause.
            while ((n = ms.Read(buf, 0, buf.Length)) > 0)
            {
                _port.BaseStream.Write(buf, 0, n);
                _port.BaseStream.Flush();

                sent += n;
                if (Progress != null)
                    Progress(sent, bytes.Length, System.IO.Path.GetFileName(localFile));

                // Speed is logged only when sent is a multiple of 4096, that is every 16 full
                // chunks. Example: a 10000-byte file logs at 4096 and 8192; its last 16-byte chunk
                // falls off that grid.
                if (sent % 4096 == 0 && Log != null)
                {
                    double secs = (DateTime.Now - t0).TotalSeconds;
                    if (secs < 0.001) secs = 0.001;
                    double speed = sent / secs;
                    Log("Vitesse : " + (speed / 1024.0).ToString("F1") + " KB/s");
                }

                System.Threading.Thread.Sleep(2);
            }

            // Allows one second per KB with a floor of 30 s. Example: 102400 bytes gives Max(30,
            // 100) = 100 s, and anything under 30720 bytes gets 30 s.
            int timeout = Math.Max(30, bytes.Length / 1024);
            ExpectOk(timeout);

            // Raised only after OK, so listeners see the full size twice: when the last chunk is
            // written and when the device confirms.
            if (Progress != null)
                Progress(bytes.Length, bytes.Length, System.IO.Path.GetFileName(localFile));
        }
        finally
        {
            ms.Dispose();
        }
    }

    /// <summary>
    /// Reload, Reboot and Exit each send one keyword and require OK within 8 s.
    /// </summary>
    public void Reload()
    {
        SendLine("RELOAD");
        ExpectOk();
    }

    public void Reboot()
    {
        SendLine("REBOOT");
        ExpectOk();
    }

    public void Exit()
    {
        SendLine("EXIT");
        ExpectOk();
    }

    /// <summary>
    /// COM1 is excluded by name. The ordinal sort places "COM10" before "COM2".
    /// </summary>
    public static List<string> GetAvailablePorts()
    {
        return SerialPort
            .GetPortNames()
            .Where(p => !string.Equals(p, "COM1", StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Tries ports in GetAvailablePorts order and returns the first whose Hello succeeds, or null.
    /// A port that throws, for example because it is busy or replies with ERR|, is logged and
    /// skipped. Each try costs the 2 s Open pause plus up to 10 s of Hello. Protocol traffic
    /// reaches log because the handler is attached to the tester.
    /// </summary>
    public static string? DetectAudioguidePort(int baudRate = 115200, Action<string>? log = null)
    {
        foreach (string port in GetAvailablePorts())
        {
            try
            {
                using (var tester = new AudioguideUploader(port, baudRate, readTimeout: 10000, writeTimeout: 10000))
                {
                    if (log != null)
                        tester.Log += log;

                    tester.Open();

                    if (tester.Hello())
                        return port;
                }
            }
            catch (Exception ex)
            {
                if (log != null)
                    log("[" + port + "] non retenu : " + ex.Message);
            }
        }

        return null;
    }

    /// <summary>
    /// Upload order is the three data JSON files first, all required, so one missing file throws
    /// before anything is sent. Next come MP3s from mp3/, audio/, audio/mp3/ and points.json
    /// references, then everything under audio/system/.
    /// </summary>
    private List<UploadItem> BuildUploadItems(string projectFolder)
    {
        if (!System.IO.Directory.Exists(projectFolder))
            throw new System.IO.DirectoryNotFoundException(projectFolder);

        if (Log != null)
            Log("Scan upload dossier projet : " + projectFolder);

        string dataFolder = System.IO.Path.Combine(projectFolder, "data");
        string mp3FolderLegacy = System.IO.Path.Combine(projectFolder, "mp3");
        string audioFolder = System.IO.Path.Combine(projectFolder, "audio");
        string mp3Folder = System.IO.Path.Combine(projectFolder, "audio", "mp3");
        string systemFolder = System.IO.Path.Combine(projectFolder, "audio", "system");

        string config = System.IO.Path.Combine(dataFolder, "config.json");
        string points = System.IO.Path.Combine(dataFolder, "points.json");
        string project = System.IO.Path.Combine(dataFolder, "project.json");

        if (!System.IO.File.Exists(config)) throw new System.IO.FileNotFoundException("config.json introuvable", config);
        if (!System.IO.File.Exists(points)) throw new System.IO.FileNotFoundException("points.json introuvable", points);
        if (!System.IO.File.Exists(project)) throw new System.IO.FileNotFoundException("project.json introuvable", project);

        var items = new List<UploadItem>
        {
            new UploadItem { Local = config, Remote = "/audioguide/data/config.json" },
            new UploadItem { Local = points, Remote = "/audioguide/data/points.json" },
            new UploadItem { Local = project, Remote = "/audioguide/data/project.json" }
        };

        // Top-level MP3s from mp3/ and audio/ are added unsorted; duplicates and order are handled
        // later.
        var mp3Files = new List<string>();
        if (System.IO.Directory.Exists(mp3FolderLegacy))
            mp3Files.AddRange(System.IO.Directory.GetFiles(mp3FolderLegacy, "*.mp3", System.IO.SearchOption.TopDirectoryOnly));
        if (System.IO.Directory.Exists(audioFolder))
            mp3Files.AddRange(System.IO.Directory.GetFiles(audioFolder, "*.mp3", System.IO.SearchOption.TopDirectoryOnly));

        if (Log != null)
            Log("Scan dossier audio/mp3 : " + mp3Folder);

        // The remote path logged here is only a preview. GetRemoteMp3Path later decides the real
        // one, sending names listed in SystemMp3FileNames to /audioguide/system/.
        if (System.IO.Directory.Exists(mp3Folder))
        {
            string[] files = System.IO.Directory.GetFiles(mp3Folder, "*.mp3", System.IO.SearchOption.TopDirectoryOnly);
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
            {
                string remote = "/audioguide/mp3/" + System.IO.Path.GetFileName(file);
                if (Log != null)
                    Log("MP3 trouvé : " + file + " → " + remote);
                mp3Files.Add(file);
            }
        }
        else
        {
            if (Log != null)
                Log("Dossier audio/mp3 introuvable");
        }

        // A referenced file missing on disk throws here, before anything is sent.
        foreach (var referenced in GetReferencedMp3Files(points, projectFolder))
        {
            if (!System.IO.File.Exists(referenced))
            {
                if (Log != null)
                    Log("MP3 introuvable : " + referenced);
                throw new System.IO.FileNotFoundException("MP3 référencé introuvable dans points.json", referenced);
            }

            mp3Files.Add(referenced);
        }

        // Distinct and OrderBy compare full local paths case-insensitively, so one file found
        // twice is sent once. Files with the same name in different folders map to one remote path
        // and are sent one after the other in path order.
        foreach (var local in mp3Files.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            string remote = GetRemoteMp3Path(local);
            var item = new UploadItem
            {
                Local = local,
                Remote = remote
            };
            items.Add(item);

                var fileName = System.IO.Path.GetFileName(local);
                if (IsSystemMp3(fileName))
                {
                    if (Log != null)
                        Log("MP3 système trouvé : " + fileName + " -> " + remote);
                }
                else
                {
                    if (Log != null)
                        Log("MP3 projet trouvé : " + fileName + " -> " + remote);
            }
        }

        if (System.IO.Directory.Exists(systemFolder))
        {
            // The search is recursive and keeps subfolders. For example, audio/system/fr/x.mp3 goes to
            // /audioguide/system/fr/x.mp3.
            foreach (var local in System.IO.Directory.GetFiles(systemFolder, "*.mp3", System.IO.SearchOption.AllDirectories)
                         .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                var relative = System.IO.Path.GetRelativePath(systemFolder, local).Replace("\\", "/");
                var item = new UploadItem
                {
                    Local = local,
                    Remote = "/audioguide/system/" + relative
                };
                items.Add(item);
                if (Log != null)
                    Log("MP3 système trouvé : " + item.Local + " -> " + item.Remote);
            }
        }

        // Counts by remote prefix, so the three data JSON files are left out.
        var mp3Count = items.Count(i => 
            i.Remote.StartsWith("/audioguide/mp3/", StringComparison.OrdinalIgnoreCase) || 
            i.Remote.StartsWith("/audioguide/system/", StringComparison.OrdinalIgnoreCase));
        if (Log != null)
            Log("Total MP3 trouvés : " + mp3Count);

        return items;
    }

    /// <summary>
    /// File names GetRemoteMp3Path routes to /audioguide/system/. Matching ignores case.
    /// </summary>
    private static readonly HashSet<string> SystemMp3FileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "battery_5.mp3",
        "battery_10.mp3",
        "battery_20.mp3",
        "battery_30.mp3",
        "battery_40.mp3",
        "battery_50.mp3",
        "battery_60.mp3",
        "battery_70.mp3",
        "battery_80.mp3",
        "battery_90.mp3",
        "battery_100.mp3",
        "battery_low.mp3",
        "gps_ok.mp3",
        "gps_signal.mp3",
        "sos_available.mp3",
        "sos_connect.mp3",
        "sos_ok.mp3",
        "sos_unavailable.mp3"
    };

    private static bool IsSystemMp3(string fileName)
    {
        return SystemMp3FileNames.Contains(fileName);
    }

    /// <summary>
    /// Only the file name is kept. Example: a reference "tracks/b.mp3" goes to
    /// /audioguide/mp3/b.mp3.
    /// </summary>
    private static string GetRemoteMp3Path(string filePath)
    {
        var fileName = System.IO.Path.GetFileName(filePath);
        if (IsSystemMp3(fileName))
            return "/audioguide/system/" + fileName;
        return "/audioguide/mp3/" + fileName;
    }

    /// <summary>
    /// This is a lazy iterator, and points.json stays open until enumeration ends. Existence is
    /// only logged here, and BuildUploadItems decides what a missing file means.
    /// </summary>
    private IEnumerable<string> GetReferencedMp3Files(string pointsPath, string projectFolder)
    {
        using var stream = System.IO.File.OpenRead(pointsPath);
        using var doc = JsonDocument.Parse(stream);

        foreach (var mp3Element in EnumerateMp3Values(doc.RootElement))
        {
            string local = ResolveLocalMp3Path(projectFolder, mp3Element);
            bool exists = System.IO.File.Exists(local);
            string fileName = System.IO.Path.GetFileName(local);
            // Used only in the log line. The path actually used comes from GetRemoteMp3Path in
            // BuildUploadItems.
            string remote = "/audioguide/mp3/" + fileName;

            if (Log != null)
                Log("MP3 référencé points.json : " + mp3Element + " | local résolu : " + local + " | existe : " + (exists ? "oui" : "non") + " | distant : " + remote);

            yield return local;
        }
    }

    /// <summary>
    /// Walks objects and arrays depth-first and yields, in document order and at any depth, every
    /// non-blank string under a property named exactly "mp3", trimmed. NameEquals is
    /// case-sensitive. Values of other kinds are not yielded but are still walked.
    /// </summary>
    private static IEnumerable<string> EnumerateMp3Values(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in element.EnumerateObject())
            {
                if (prop.Value.ValueKind == JsonValueKind.String && prop.NameEquals("mp3"))
                {
                    var value = prop.Value.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                        yield return value.Trim();
                }

                foreach (var child in EnumerateMp3Values(prop.Value))
                    yield return child;
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray())
            {
                foreach (var childValue in EnumerateMp3Values(child))
                    yield return childValue;
            }
        }
    }

    /// <summary>
    /// Rooted values are used as given. Otherwise the first candidate that exists wins. Example:
    /// "tracks/a.mp3" is tried as tracks/a.mp3, mp3/a.mp3, audio/mp3/a.mp3, audio/a.mp3, then
    /// audio/tracks/a.mp3. If none exists, the first candidate is returned so the caller reports
    /// that path.
    /// </summary>
    private static string ResolveLocalMp3Path(string projectFolder, string mp3Value)
    {
        if (System.IO.Path.IsPathRooted(mp3Value))
            return System.IO.Path.GetFullPath(mp3Value);

        string normalized = mp3Value
            .Replace('/', System.IO.Path.DirectorySeparatorChar)
            .Replace('\\', System.IO.Path.DirectorySeparatorChar);

        string[] candidates =
        {
            System.IO.Path.Combine(projectFolder, normalized),
            System.IO.Path.Combine(projectFolder, "mp3", System.IO.Path.GetFileName(normalized)),
            System.IO.Path.Combine(projectFolder, "audio", "mp3", System.IO.Path.GetFileName(normalized)),
            System.IO.Path.Combine(projectFolder, "audio", System.IO.Path.GetFileName(normalized)),
            System.IO.Path.Combine(projectFolder, "audio", normalized),
        };

        foreach (var candidate in candidates)
        {
            if (System.IO.File.Exists(candidate))
                return System.IO.Path.GetFullPath(candidate);
        }

        return System.IO.Path.GetFullPath(candidates[0]);
    }

    /// <summary>
    /// The list is built before any port traffic, so a missing file throws before directories are
    /// created. Directories are made parent first. An exception from PutFile stops the run, leaving
    /// earlier files on the device and skipping TotalFinished.
    /// </summary>
    public void UploadProject(string projectFolder)
    {
        var items = BuildUploadItems(projectFolder);
        if (TotalInit != null)
            TotalInit(items.Count);

        Mkdir("/audioguide");
        Mkdir("/audioguide/data");
        Mkdir("/audioguide/mp3");
        Mkdir("/audioguide/system");

        int done = 0;
        foreach (var item in items)
        {
            if (TotalProgress != null)
                TotalProgress(done, items.Count, "En cours : " + item.Remote);

            PutFile(item.Local, item.Remote);
            done++;

            if (TotalProgress != null)
                TotalProgress(done, items.Count, "OK : " + item.Remote);
        }

        if (TotalFinished != null)
            TotalFinished(items.Count);
    }

    /// <summary>
    /// Builds the same list UploadProject would send, without using the port.
    /// </summary>
    public List<UploadItem> GetUploadItems(string projectFolder)
    {
        return BuildUploadItems(projectFolder);
    }
}
