/*
 * Finds modules attached to serial ports by asking each port for an info block. ScanAsync walks
 * the port names in order and runs ProbePort for one port at a time on the thread pool. ProbePort
 * opens the port, sends INFO and polls the incoming text until TryParseBlock finds a complete
 * block with an IMEI or five seconds pass. Port failures are logged through the optional callback
 * and the port is skipped, so the result holds only ports that answered with a valid block.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using KayakAudioguide.Models;

namespace KayakAudioguide.Services
{
    public sealed class ModuleSerialDetector
    {
        public async Task<IReadOnlyList<ModuleInfo>> ScanAsync(
            Action<string>? log = null,
            CancellationToken cancellationToken = default)
        {
            var results = new List<ModuleInfo>();

            // Ordinal text order, so COM10 is probed before COM3; probes run one after another,
            // and each silent port adds about five seconds.
            foreach (var portName in SerialPort.GetPortNames().OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                // Cancellation is checked between ports; a probe that has started keeps running
                // until its own deadline.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    var module = await Task.Run(() => ProbePort(portName, log), cancellationToken);
                    if (module is not null)
                    {
                        results.Add(module);
                    }
                }
                catch (Exception ex)
                {
                    // ProbePort already catches its own errors, so this mostly logs failures from
                    // starting or awaiting the task.
                    log?.Invoke($"[{portName}] Erreur de détection: {ex.Message}");
                }
            }

            return results;
        }

        private static ModuleInfo? ProbePort(string portName, Action<string>? log)
        {
            SerialPort? port = null;

            try
            {
                // 115200 baud with '\n' as the line ending used by both the command and the reply.
                port = new SerialPort(portName, 115200)
                {
                    ReadTimeout = 300,
                    WriteTimeout = 1000,
                    NewLine = "\n"
                };

                port.Open();
                // Stale bytes are dropped so an earlier partial block cannot be taken for the
                // reply to this INFO request.
                port.DiscardInBuffer();
                port.DiscardOutBuffer();
                port.Write("INFO\n");

                var deadline = DateTime.UtcNow.AddSeconds(5);
                var buffer = new StringBuilder();

                // ReadExisting returns whatever has arrived without waiting; the whole buffer is
                // parsed again after each chunk because a block can arrive split across chunks,
                // and the 50 ms sleep keeps the loop from spinning.
                while (DateTime.UtcNow < deadline)
                {
                    var chunk = port.ReadExisting();
                    if (!string.IsNullOrEmpty(chunk))
                    {
                        buffer.Append(chunk);

                        if (TryParseBlock(buffer.ToString(), portName, out var module))
                        {
                            log?.Invoke($"[{portName}] Module détecté IMEI={module.Imei}");
                            return module;
                        }
                    }

                    Thread.Sleep(50);
                }

                log?.Invoke($"[{portName}] Aucun bloc INFO valide reçu.");
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                log?.Invoke($"[{portName}] Port déjà utilisé.");
                return null;
            }
            catch (System.IO.IOException ex)
            {
                log?.Invoke($"[{portName}] Port ignoré : {ex.Message}");
                return null;
            }
            catch (Exception ex)
            {
                log?.Invoke($"[{portName}] Erreur ignorée : {ex.Message}");
                return null;
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the value already being
                // returned.
                try
                {
                    if (port?.IsOpen == true) port.Close();
                    port?.Dispose();
                }
                catch {}
            }
        }

        private static bool TryParseBlock(string content, string portName, out ModuleInfo module)
        {
            module = new ModuleInfo();

            var begin = content.IndexOf("BEGIN_MODULE_INFO", StringComparison.Ordinal);
            if (begin < 0) return false;

            // The end marker is searched from the begin position, so an END that appears before
            // BEGIN is ignored; the body excludes END_MODULE_INFO itself.
            var end = content.IndexOf("END_MODULE_INFO", begin, StringComparison.Ordinal);
            if (end < 0) return false;

            var body = content.Substring(begin, end - begin);
            var lines = body.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var line in lines)
            {
                var idx = line.IndexOf('=');
                // Lines with no '=' or starting with '=' are skipped; 'BAT = 3900' stores BAT as
                // '3900', and a repeated key keeps its last value.
                if (idx <= 0) continue;

                dict[line[..idx].Trim()] = line[(idx + 1)..].Trim();
            }

            // A block without a non-blank IMEI is treated as incomplete, so polling continues.
            if (!dict.TryGetValue("IMEI", out var imei) || string.IsNullOrWhiteSpace(imei))
            {
                return false;
            }

            dict.TryGetValue("FW", out var fw);
            dict.TryGetValue("MODEL", out var model);

            // A missing or non-numeric BAT or BATPCT leaves 0, so 0 can also mean the value was
            // absent.
            int.TryParse(dict.GetValueOrDefault("BAT"), out var batMv);
            int.TryParse(dict.GetValueOrDefault("BATPCT"), out var batPct);

            module = new ModuleInfo
            {
                PortName = portName,
                Imei = imei,
                Firmware = fw ?? "",
                Modele = model ?? "",
                BatterieMv = batMv,
                BatteriePct = batPct,
                DetectionDateUtc = DateTime.UtcNow
            };

            return true;
        }
    }
}
