/*
 * Command message telling one device to install a firmware version from BinUrl, tied to an
 * assignment id, with an optional SHA-256 and a mandatory flag.
 */
using System;

namespace KayakAudioguide.Models;

public sealed class OtaUpdateCommandPayload
{
    public string MessageType { get; set; } = "CMD";
    public string Command { get; set; } = "OTA_UPDATE";
    public string DeviceId { get; set; } = string.Empty;
    public string FirmwareCode { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string BinUrl { get; set; } = string.Empty;
    public string? Sha256 { get; set; }
    public bool Mandatory { get; set; }
    public int AssignmentId { get; set; }
    public DateTime RequestedAtUtc { get; set; }
}
