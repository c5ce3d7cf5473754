/*
 * A row for monitoring one OTA firmware assignment to a module, with its firmware, download URL,
 * status, progress and timestamps. OtaAssignmentStatus lists the status strings it can hold, and
 * All allows a case-insensitive check that a status is known.
 */
using System;
using System.Collections.Generic;

namespace KayakAudioguide.Models;

public sealed class OtaAssignmentMonitorModel
{
    public int Id { get; set; }
    public string Imei { get; set; } = string.Empty;
    public string Project { get; set; } = "-";
    public string FirmwareCode { get; set; } = string.Empty;
    public string FirmwareVariant { get; set; }
    public string Version { get; set; } = string.Empty;
    public string BinUrl { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public int? Progress { get; set; }
    /// <summary>
    /// Success overrides the stored progress so a finished update always reads "100 %", even when
    /// the last report was lower. Other values are clamped to 0–100: Progress 140 while DOWNLOADING
    /// gives "100 %", -5 gives "0 %", and null gives an empty string.
    /// </summary>
    public string ProgressText
    {
        get
        {
            int? displayProgress = string.Equals(Status, OtaAssignmentStatus.Success, StringComparison.OrdinalIgnoreCase)
                ? 100
                : Progress;

            if (!displayProgress.HasValue)
            {
                return string.Empty;
            }

            return $"{Math.Clamp(displayProgress.Value, 0, 100)} %";
        }
    }
    public DateTime RequestedAtUtc { get; set; }
    public DateTime? StartedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public string? ErrorMessage { get; set; }
}

public static class OtaAssignmentStatus
{
    public const string Pending = "PENDING";
    public const string Sent = "SENT";
    public const string Received = "RECEIVED";
    public const string Started = "STARTED";
    public const string Downloading = "DOWNLOADING";
    public const string Installing = "INSTALLING";
    public const string Success = "SUCCESS";
    public const string Failed = "FAILED";
    public const string Cancelled = "CANCELLED";

    /// <summary>
    /// Uses OrdinalIgnoreCase, so "success" or "Failed" from an external source is found in the
    /// set.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        Pending,
        Sent,
        Received,
        Started,
        Downloading,
        Installing,
        Success,
        Failed,
        Cancelled
    };
}
