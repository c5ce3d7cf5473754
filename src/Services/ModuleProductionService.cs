/*
 * Runs a production pass over modules found on serial ports, and keeps at most one task per port
 * name. Up to three modules are processed at once. For each module it reads the project identity,
 * upserts the module by IMEI, uploads files over the serial link, reboots the module, then records
 * upload history, the ready state and the project assignment. Progress is reported by changing the
 * shared ModuleProductionTask and calling onTaskUpdated after each change, so callbacks can arrive
 * from several modules at the same time. A failure in one module is caught, recorded against its
 * IMEI and marked ERROR, and the other modules keep running.
 */
using KayakAudioguide.Helpers;
using KayakAudioguide.Models;
using System.Text.Json;

namespace KayakAudioguide.Services
{
    public sealed class ModuleProductionService
    {
        private readonly ModuleSerialDetector _detector;
        private readonly ModuleProductionRepository _repository;
        /// <summary>
        /// Time limit for one PutFile attempt; when it runs out the attempt counts as failed and
        /// the retry logic takes over.
        /// </summary>
        private readonly TimeSpan _putTimeout = TimeSpan.FromSeconds(10);

        public ModuleProductionService(ModuleSerialDetector detector, ModuleProductionRepository repository)
        {
            _detector = detector;
            _repository = repository;
        }

        /// <summary>
        /// Returns every task, including those that ended in ERROR, because ProcessModuleAsync
        /// catches its own failures.
        /// </summary>
        public async Task<IReadOnlyList<ModuleProductionTask>> RunProductionAsync(
            string projectFolder,
            string? fallbackProjectName = null,
            Action<ModuleProductionTask>? onTaskUpdated = null,
            Action<string>? log = null,
            CancellationToken cancellationToken = default)
        {
            var modules = await _detector.ScanAsync(log, cancellationToken);

            // Keeps only the first module for each port, compared without case, so "COM3" and
            // "com3" produce one task. Each task starts at progress 10.
            var tasks = modules
                .GroupBy(m => m.PortName, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .Select(module => new ModuleProductionTask
                {
                    Module = module,
                    PortName = module.PortName,
                    Step = "SCAN",
                    Status = "SCAN",
                    Message = "Module détecté",
                    Progress = 10,
                    StartTime = DateTime.UtcNow
                })
                .ToList();

            // Allows at most three modules to be processed at once, each over its own port.
            var semaphore = new SemaphoreSlim(3);

            await Task.WhenAll(tasks.Select(async task =>
            {
                // The wait is outside the try, so Release only runs after a slot was acquired. A
                // cancellation while waiting escapes through Task.WhenAll, and the method then
                // throws instead of returning the tasks.
                await semaphore.WaitAsync(cancellationToken);
                try
                {
                    await ProcessModuleAsync(task, projectFolder, fallbackProjectName, onTaskUpdated, log, cancellationToken);
                }
                finally
                {
                    semaphore.Release();
                }
            }));

            return tasks;
        }

        /// <summary>
        /// Public, so one task can also be processed on its own. Any exception from the steps in
        /// the try block, cancellation included, ends in the ERROR state instead of being rethrown.
        /// </summary>
        public async Task ProcessModuleAsync(
            ModuleProductionTask task,
            string projectFolder,
            string? fallbackProjectName = null,
            Action<ModuleProductionTask>? onTaskUpdated = null,
            Action<string>? log = null,
            CancellationToken cancellationToken = default)
        {
            onTaskUpdated?.Invoke(task);

            try
            {
                // Read before any database write, so a malformed project.json fails the module
                // before its record is upserted.
                var project = await LoadProjectInfoAsync(projectFolder, fallbackProjectName, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                await _repository.UpsertModuleByImeiAsync(task.Module, cancellationToken);

                task.Step = "SQL";
                task.Status = "SQL_OK";
                task.Message = "Enregistrement SQL OK";
                task.Progress = 30;
                onTaskUpdated?.Invoke(task);

                // Progress stays at 30 while the status changes from SQL_OK to UPLOADING.
                task.Step = "UPLOAD_START";
                task.Status = "UPLOADING";
                task.Message = "Upload projet en cours";
                task.Progress = 30;
                onTaskUpdated?.Invoke(task);

                await UploadWithRetryAsync(task, projectFolder, onTaskUpdated, log, cancellationToken);

                // These three writes run only after the upload and reboot succeed, in this order.
                // If one of them fails, the catch below still marks the module as a production
                // error.
                await _repository.LogProjectUploadAsync(
                    imei: task.Module.Imei,
                    projectId: project.ProjectId,
                    projectName: project.ProjectName,
                    firmwareVersion: task.Module.Firmware,
                    portName: task.PortName,
                    resultat: "OK",
                    detailErreur: null,
                    cancellationToken: cancellationToken);
                log?.Invoke($"IMEI={task.Module.Imei} → SQL historique upload OK");
                await _repository.SetModuleProductionReadyAsync(
                    task.Module.Imei,
                    task.Module.Firmware,
                    task.PortName,
                    cancellationToken);
                log?.Invoke($"IMEI={task.Module.Imei} → Module marqué PRET_EN_STOCK");

                await _repository.AssignModuleToProjectAsync(
                    task.Module.Imei,
                    project.ProjectId,
                    project.ProjectName,
                    task.Module.Firmware,
                    task.PortName,
                    cancellationToken);
                log?.Invoke($"IMEI={task.Module.Imei} → {BuildAssignProjectUserLog(project.ProjectId, project.ProjectName)}");

                task.Step = "DONE";
                task.Status = "DONE";
                task.Progress = 100;
                task.EndTime = DateTime.UtcNow;
                task.Message = "Production terminée";
                onTaskUpdated?.Invoke(task);
                log?.Invoke($"{task.PortName} → OK");
            }
            catch (Exception ex)
            {
                // The error is recorded only when an IMEI is known. Each write has its own try, so
                // a failed history insert does not skip the state update. The project fields are
                // left empty because the project may never have loaded.
                if (!string.IsNullOrWhiteSpace(task.Module.Imei))
                {
                    try
                    {
                        await _repository.LogProjectUploadAsync(
                            imei: task.Module.Imei,
                            projectId: string.Empty,
                            projectName: string.Empty,
                            firmwareVersion: task.Module.Firmware,
                            portName: task.PortName,
                            resultat: "ERREUR",
                            detailErreur: ex.Message,
                            cancellationToken: cancellationToken);
                    }
                    catch (Exception logEx)
                    {
                        log?.Invoke($"IMEI={task.Module.Imei} → SQL historique upload ERREUR KO: {logEx.Message}");
                    }

                    try
                    {
                        await _repository.SetModuleProductionErrorAsync(
                            task.Module.Imei,
                            task.Module.Firmware,
                            ex.Message,
                            cancellationToken);
                        log?.Invoke($"IMEI={task.Module.Imei} → Module marqué ERREUR_PRODUCTION");
                    }
                    catch (Exception errEx)
                    {
                        log?.Invoke($"IMEI={task.Module.Imei} → Mise à jour état erreur KO: {errEx.Message}");
                    }
                }

                // Progress keeps its last value, which shows how far the module got before it
                // failed.
                task.Status = "ERROR";
                task.Step = "ERROR";
                task.Message = ex.Message;
                task.EndTime = DateTime.UtcNow;
                onTaskUpdated?.Invoke(task);
                log?.Invoke($"{task.PortName} → Erreur: {ex.Message}");
            }
        }

        /// <summary>
        /// Accepts "projectId" and falls back to "project_id", with the camelCase key winning when
        /// both exist. Example: {"project_id":" 42 ","name":" "} with fallback "Lac" gives ("42",
        /// "Lac"). When the file is absent, the id is empty and the fallback name is used.
        /// </summary>
        private static async Task<(string ProjectId, string ProjectName)> LoadProjectInfoAsync(
            string projectFolder,
            string? fallbackProjectName,
            CancellationToken cancellationToken)
        {
            string projectJsonPath = Path.Combine(projectFolder, "data", "project.json");

            if (!File.Exists(projectJsonPath))
            {
                return (string.Empty, NormalizeText(fallbackProjectName));
            }

            using FileStream stream = File.OpenRead(projectJsonPath);
            using JsonDocument document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);

            JsonElement root = document.RootElement;

            // GetString returns null for a JSON null, which becomes an empty string. Any other
            // non-string value makes GetString throw.
            string projectId = root.TryGetProperty("projectId", out var idElement)
                ? idElement.GetString() ?? string.Empty
                : root.TryGetProperty("project_id", out var snakeIdElement)
                    ? snakeIdElement.GetString() ?? string.Empty
                    : string.Empty;

            string projectName = root.TryGetProperty("name", out var nameElement)
                ? nameElement.GetString() ?? string.Empty
                : string.Empty;

            projectId = NormalizeText(projectId);
            projectName = NormalizeText(projectName);

            if (string.IsNullOrWhiteSpace(projectName))
                projectName = NormalizeText(fallbackProjectName);

            return (projectId, projectName);
        }

        /// <summary>
        /// Turns null or whitespace into an empty string and trims everything else, so callers can
        /// test with IsNullOrWhiteSpace alone.
        /// </summary>
        private static string NormalizeText(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        /// <summary>
        /// Prefers the project name and uses the id only when the name is blank.
        /// </summary>
        private static string BuildAssignProjectUserLog(string projectId, string projectName)
        {
            if (!string.IsNullOrWhiteSpace(projectName))
                return $"Module affecté au projet {projectName}";

            if (!string.IsNullOrWhiteSpace(projectId))
                return $"Module affecté au projet ProjectId={projectId}";

            return "Module affecté au projet";
        }

        /// <summary>
        /// Opens the module's port at 115200 baud, checks the handshake, creates the remote
        /// folders, sends the non-MP3 files before the MP3 files, then reboots. The using disposes
        /// the uploader on both success and failure.
        /// </summary>
        private async Task UploadWithRetryAsync(
            ModuleProductionTask task,
            string projectFolder,
            Action<ModuleProductionTask>? onTaskUpdated,
            Action<string>? log,
            CancellationToken cancellationToken)
        {
            using AudioguideUploader uploader = new(task.PortName, 115200, 10000, 10000);
            uploader.Log += m => log?.Invoke($"[{task.PortName}] {m}");

            uploader.Open();

            // Stops before anything is written when the module does not answer HELLO.
            if (!uploader.Hello())
                throw new InvalidOperationException("HELLO non validé.");

            // The parent folder is created before its subfolders.
            uploader.Mkdir("/audioguide");
            uploader.Mkdir("/audioguide/data");
            uploader.Mkdir("/audioguide/mp3");
            uploader.Mkdir("/audioguide/system");

            var items = uploader.GetUploadItems(projectFolder);

            var jsonItems = items
                .Where(item => !IsMp3Item(item))
                .ToList();

            var mp3Items = items
                .Where(IsMp3Item)
                .ToList();

            // At first FileCount covers all files. The MP3 loop later overwrites it with the MP3
            // count, and FileIndex starts again at 1.
            task.FileCount = jsonItems.Count + mp3Items.Count;
            task.FileIndex = 0;
            onTaskUpdated?.Invoke(task);

            for (int i = 0; i < jsonItems.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var item = jsonItems[i];
                task.FileIndex = i + 1;
                // Progress is set from the file name (config 10, points 20, other 30), so it can
                // go back from 30 to 10 when config.json is sent.
                UpdateStepAndProgressForJson(task, item.Remote);
                onTaskUpdated?.Invoke(task);

                await PutWithRetryAsync(uploader, task, item.Local, item.Remote, log, cancellationToken);
                LogJsonUploadSuccess(task, item.Remote, log);
            }

            if (mp3Items.Count == 0)
                log?.Invoke($"IMEI={task.Module.Imei} → Aucun MP3 à envoyer");

            // Cancellation is checked before each file, so an MP3 transfer that has already
            // started is allowed to finish.
            for (int i = 0; i < mp3Items.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var item = mp3Items[i];
                string fileName = Path.GetFileName(item.Local);

                task.Step = "UPLOAD_MP3";
                task.Status = "UPLOADING";
                task.FileIndex = i + 1;
                task.FileCount = mp3Items.Count;
                task.Message = $"MP3 {i + 1}/{mp3Items.Count} : {fileName}";
                onTaskUpdated?.Invoke(task);

                try
                {
                    await PutWithRetryAsync(
                        uploader,
                        task,
                        item.Local,
                        item.Remote,
                        log,
                        cancellationToken);

                    // Maps MP3 progress onto 30–95 and leaves 98 for the reboot and 100 for done.
                    // Example with 4 files, after the 2nd: 30 + Math.Round(0.5 × 65) = 30 + 32 =
                    // 62, because Math.Round rounds half to even. After the 4th it is 95. Math.Max
                    // guards against dividing by zero.
                    task.Progress = Math.Clamp(30 + (int)Math.Round(((i + 1) / (double)Math.Max(1, mp3Items.Count)) * 65), 30, 95);
                    onTaskUpdated?.Invoke(task);
                    log?.Invoke($"IMEI={task.Module.Imei} → MP3 {i + 1}/{mp3Items.Count} OK : {fileName}");
                }
                catch (Exception ex)
                {
                    // Names the failing file in the message and rethrows. ProcessModuleAsync then
                    // records the error and replaces Message with the bare exception text.
                    task.Step = "ERROR";
                    task.Status = "ERROR";
                    task.Message = $"Erreur MP3 {i + 1}/{mp3Items.Count} : {fileName} - {ex.Message}";
                    onTaskUpdated?.Invoke(task);
                    throw;
                }
            }

            // Written even when no MP3 was sent, with Count=0 in the detail.
            await _repository.LogModuleHistoryAsync(task.Module.Imei, "UPLOAD_MP3", "OK", task.Module.Firmware, $"MP3 transférés | Count={mp3Items.Count}", cancellationToken);

            task.Step = "REBOOT";
            task.Status = "UPLOADING";
            task.Progress = 98;
            task.Message = "Redémarrage module";
            onTaskUpdated?.Invoke(task);
            // The reboot is the last step on the module, after every file has been sent.
            uploader.Reboot();
            log?.Invoke($"IMEI={task.Module.Imei} → REBOOT OK");
        }

        /// <summary>
        /// Makes at most two attempts, one right after the other with no delay. Each attempt runs
        /// the blocking PutFile on the thread pool and waits for it only up to _putTimeout. After
        /// the second failure, the exception from the last attempt is thrown.
        /// </summary>
        private async Task PutWithRetryAsync(
            AudioguideUploader uploader,
            ModuleProductionTask task,
            string localFile,
            string remoteFile,
            Action<string>? log,
            CancellationToken cancellationToken)
        {
            Exception? lastException = null;
            Task? put = null;

            for (int attempt = 1; attempt <= 2; attempt++)
            {
                try
                {
                    // The token only stops the work from starting; it does not interrupt a PutFile
                    // that is already running.
                    put = Task.Run(() => uploader.PutFile(localFile, remoteFile), cancellationToken);
                    // Throws TimeoutException when the time runs out, or
                    // OperationCanceledException when cancelled, while the PutFile itself keeps
                    // running.
                    await put.WaitAsync(_putTimeout, cancellationToken);

                    return;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    log?.Invoke($"IMEI={task.Module.Imei} → PUT échec {Path.GetFileName(remoteFile)} tentative {attempt}/2 : {ex.Message}");
                    // A PutFile still running after the wait ends before the uploader is used again
                    // or disposed, so two transfers never share the serial port.
                    await put!.ContinueWith(_ => { }, TaskScheduler.Default);
                }
            }

            throw lastException ?? new InvalidOperationException("Échec PUT");
        }

        /// <summary>
        /// Sets only Step and Progress. The Status and Message from the previous update stay as
        /// they were.
        /// </summary>
        private static void UpdateStepAndProgressForJson(ModuleProductionTask task, string remoteFile)
        {
            string fileName = Path.GetFileName(remoteFile);

            if (string.Equals(fileName, "config.json", StringComparison.OrdinalIgnoreCase))
            {
                task.Step = "UPLOAD_CONFIG";
                task.Progress = 10;
            }
            else if (string.Equals(fileName, "points.json", StringComparison.OrdinalIgnoreCase))
            {
                task.Step = "UPLOAD_POINTS";
                task.Progress = 20;
            }
            else
            {
                task.Step = "UPLOAD_PROJECT";
                task.Progress = 30;
            }
        }

        /// <summary>
        /// Logs only for config, points and project files. Other non-MP3 files upload without a
        /// success line.
        /// </summary>
        private static void LogJsonUploadSuccess(ModuleProductionTask task, string remoteFile, Action<string>? log)
        {
            string imei = task.Module.Imei;
            string fileName = Path.GetFileName(remoteFile);

            if (string.Equals(fileName, "config.json", StringComparison.OrdinalIgnoreCase))
            {
                log?.Invoke($"IMEI={imei} → CONFIG OK");
                return;
            }

            if (string.Equals(fileName, "points.json", StringComparison.OrdinalIgnoreCase))
            {
                log?.Invoke($"IMEI={imei} → POINTS OK");
                return;
            }

            if (string.Equals(fileName, "project.json", StringComparison.OrdinalIgnoreCase))
                log?.Invoke($"IMEI={imei} → PROJECT OK");
        }

        /// <summary>
        /// A file counts as MP3 if its remote path contains "/mp3/" or its local extension is .mp3,
        /// compared without case. So a non-MP3 file under /mp3/ is sent in the MP3 phase.
        /// </summary>
        private static bool IsMp3Item(AudioguideUploader.UploadItem item)
        {
            return item.Remote.Contains("/mp3/", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(Path.GetExtension(item.Local), ".mp3", StringComparison.OrdinalIgnoreCase);
        }
    }
}
