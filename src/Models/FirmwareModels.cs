namespace KayakAudioguide.Models;

/// <summary>
/// One published firmware build. FirmwareVariant is NORMAL, SOS or FULL once saved.
/// </summary>
public sealed class FirmwareVersionModel
{
    public int Id { get; set; }
    public string FirmwareCode { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string? ModuleType { get; set; }
    public string? FirmwareVariant { get; set; }
    public string BinUrl { get; set; } = string.Empty;
    public string? Sha256 { get; set; }
    public bool IsActive { get; set; }
    public bool IsMandatory { get; set; }
    public string? ReleaseNotes { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}

/// <summary>
/// OTA request of one firmware version for one module. Status takes the OtaAssignmentStatus
/// values.
/// </summary>
public sealed class ModuleFirmwareAssignmentModel
{
    public int Id { get; set; }
    public string Imei { get; set; } = string.Empty;
    public int FirmwareVersionId { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTime RequestedAtUtc { get; set; }
    public DateTime? StartedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public string? ErrorMessage { get; set; }
}
