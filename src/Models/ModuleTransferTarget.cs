/*
 * Tracks one serial-port module during a transfer: whether it is selected, its current step and
 * status text, its progress, its last error and the device details it reports.
 */
namespace KayakAudioguide.Models;

public sealed class ModuleTransferTarget
{
    public bool Selected { get; set; }
    public string PortName { get; set; } = string.Empty;
    public string? DeviceId { get; set; }
    /// <summary>
    /// A new target starts at step "SCAN" with status "En attente" and 0 percent progress.
    /// </summary>
    public string Step { get; set; } = "SCAN";
    public string Status { get; set; } = "En attente";
    public int ProgressPercent { get; set; }
    public string? LastError { get; set; }
    public string? Firmware { get; set; }
    public string? Modele { get; set; }
    public int BatterieMv { get; set; }
    public int BatteriePct { get; set; }
}
