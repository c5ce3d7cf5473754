/*
 * Status message about one OTA assignment, sent as type "OTA_STATUS", carrying the device, the
 * assignment id, a status that defaults to PENDING, optional progress and error text, and the
 * server time.
 */
using System;

namespace KayakAudioguide.Models;

public sealed class OtaStatusPayload
{
    public string MessageType { get; set; } = "OTA_STATUS";
    public string DeviceId { get; set; } = string.Empty;
    public int AssignmentId { get; set; }
    public string Version { get; set; }
    public string Status { get; set; } = OtaAssignmentStatus.Pending;
    public int? Progress { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime ServerUtc { get; set; }
}
