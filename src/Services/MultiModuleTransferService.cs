/*
 * Finds audioguide modules on the available serial ports and uploads a project folder to them one
 * after another. Scanning builds a ModuleTransferTarget for each port whose HELLO succeeds.
 * Transfer takes those targets and updates their Status, ProgressPercent and LastError in place,
 * reporting each change through callbacks. Each call creates its own AudioguideUploader per port
 * and disposes it before returning, so no connection is held between scan and transfer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using KayakAudioguide.Helpers;
using KayakAudioguide.Models;

namespace KayakAudioguide.Services;

public sealed class MultiModuleTransferService
{
    /// <summary>
    /// These display strings are the only values this class writes to a target's Status.
    /// </summary>
    private const string StatusPending = "En attente";
    private const string StatusDetected = "Détection OK";
    private const string StatusInProgress = "Transfert en cours";
    private const string StatusCompleted = "Terminé";
    private const string StatusError = "Erreur";
    private const string StatusIgnored = "Ignoré";

    public async Task<List<ModuleTransferTarget>> ScanModulesAsync(
        Action<string>? log = null,
        IProgress<ModuleTransferTarget>? detectedProgress = null,
        CancellationToken cancellationToken = default)
    {
        // The blocking serial work runs on a thread-pool thread.
        return await Task.Run(() =>
        {
            var detected = new List<ModuleTransferTarget>();
            var ports = AudioguideUploader.GetAvailablePorts();

            foreach (var portName in ports)
            {
                // Cancellation is checked once per port, outside the try, so it escapes the
                // returned Task instead of being logged as an ignored port.
                cancellationToken.ThrowIfCancellationRequested();
                // New targets start selected, so a later transfer includes every detected module
                // unless the caller deselects it.
                var target = new ModuleTransferTarget
                {
                    PortName = portName,
                    Status = StatusPending,
                    ProgressPercent = 0,
                    Selected = true
                };

                AudioguideUploader? uploader = null;

                try
                {
                    log?.Invoke($"[{portName}] test HELLO...");
                    uploader = new AudioguideUploader(portName, 115200, 1500, 1500);
                    uploader.Log += m => log?.Invoke($"[{portName}] {m}");
                    uploader.Open();

                    // Only ports whose HELLO succeeds are returned. A false reply or any
                    // exception, such as a failed Open, is logged and the scan moves on.
                    if (uploader.Hello())
                    {
                        target.Status = StatusDetected;
                        log?.Invoke($"[{portName}] module Audioguide détecté.");
                        detected.Add(target);
                        // Each module is reported as soon as it is found, before the scan of the
                        // remaining ports finishes.
                        detectedProgress?.Report(target);
                    }
                    else
                    {
                        log?.Invoke($"[{portName}] réponse HELLO invalide.");
                    }
                }
                catch (Exception ex)
                {
                    log?.Invoke($"[{portName}] ignoré: {ex.Message}");
                }
                finally
                {
                    // Disposing in finally releases the port even when Open or Hello throws.
                    uploader?.Dispose();
                }
            }

            return detected;
        }, cancellationToken);
    }

    public async Task TransferToModulesSequentialAsync(
        IReadOnlyList<ModuleTransferTarget> targets,
        string projectFolder,
        Action<string>? log = null,
        Action<ModuleTransferTarget>? targetUpdated = null,
        Action<int, int>? globalProgress = null,
        CancellationToken cancellationToken = default)
    {
        // Progress counts every target, including unselected ones, so three targets with one
        // deselected still report 1/3, 2/3, 3/3.
        int total = targets.Count;
        int done = 0;

        foreach (var target in targets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Targets are awaited one at a time. Errors are caught inside TransferToModuleAsync
            // and recorded on the target, so only cancellation stops the loop early.
            await TransferToModuleAsync(target, projectFolder, log, targetUpdated, cancellationToken);
            done++;
            globalProgress?.Invoke(done, total);
        }
    }

    public async Task TransferToModuleAsync(
        ModuleTransferTarget target,
        string projectFolder,
        Action<string>? log = null,
        Action<ModuleTransferTarget>? targetUpdated = null,
        CancellationToken cancellationToken = default)
    {
        await Task.Run(() =>
        {
            // Unselected targets are marked ignored at 0% and no port is opened.
            if (!target.Selected)
            {
                target.Status = StatusIgnored;
                target.ProgressPercent = 0;
                targetUpdated?.Invoke(target);
                return;
            }

            target.Status = StatusInProgress;
            target.LastError = null;
            target.ProgressPercent = 0;
            targetUpdated?.Invoke(target);

            AudioguideUploader? uploader = null;

            try
            {
                // A cancellation raised here is caught below and recorded as an error on this
                // target rather than rethrown.
                cancellationToken.ThrowIfCancellationRequested();
                uploader = new AudioguideUploader(target.PortName, 115200, 10000, 10000);
                uploader.Log += m => log?.Invoke($"[{target.PortName}] {m}");
                uploader.TotalProgress += (index, totalFiles, _) =>
                {
                    // The third event argument is ignored. Index 3 of 8 files gives
                    // Math.Round(37.5) = 38, the result is clamped to 0..100, and a zero or
                    // negative total gives 0.
                    target.ProgressPercent = totalFiles <= 0
                        ? 0
                        : (int)Math.Clamp(Math.Round((index * 100d) / totalFiles), 0, 100);
                    targetUpdated?.Invoke(target);
                };

                uploader.Open();
                // A failed HELLO throws, so it takes the same error path as any other failure.
                if (!uploader.Hello())
                    throw new InvalidOperationException("HELLO non validé.");

                uploader.UploadProject(projectFolder);
                // 100% and Completed are set only after both the upload and the reboot return
                // without throwing.
                uploader.Reboot();
                target.ProgressPercent = 100;
                target.Status = StatusCompleted;
                targetUpdated?.Invoke(target);
                log?.Invoke($"[{target.PortName}] transfert terminé.");
            }
            catch (Exception ex)
            {
                // ProgressPercent keeps its last value, showing how far the transfer got.
                target.Status = StatusError;
                target.LastError = ex.Message;
                targetUpdated?.Invoke(target);
                log?.Invoke($"[{target.PortName}] ERREUR: {ex.Message}");
            }
            finally
            {
                uploader?.Dispose();
            }
        }, cancellationToken);
    }
}
