namespace KayakAudioguide.Models;

/// <summary>
/// Latest known state of a module, from Modules joined to DeviceLastStatus. Status values are null
/// when the device has never reported. All times are UTC.
/// </summary>
public sealed class ModuleLiveStatusModel
{
    public string DeviceId { get; set; } = string.Empty;
    public string Imei { get; set; } = string.Empty;
    public string? NomModule { get; set; }
    public string? ProjectId { get; set; }
    public string? ProjectName { get; set; }
    public string? EtatProduction { get; set; }
    public string? VersionFirmware { get; set; }
    public string? ModeleModule { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public double? PrecisionM { get; set; }
    public int? SignalCsq { get; set; }
    public int? BatteryPercent { get; set; }
    public bool? PreciseValid { get; set; }
    public bool? TrackValid { get; set; }
    public DateTime? DateReceptionUtc { get; set; }
    public DateTime? DateDerniereConnexionUtc { get; set; }
    public DateTime? LastSosUtc { get; set; }
    public DateTime? LastAckUtc { get; set; }
}

/// <summary>
/// One received position. Only rows with coordinates are read, so Latitude and Longitude are set.
/// </summary>
public sealed class DeviceStatusHistoryModel
{
    public long Id { get; set; }
    public string DeviceId { get; set; } = string.Empty;
    public string? ProjectId { get; set; }
    public string? ProjectName { get; set; }
    public string? MessageId { get; set; }
    public int? GpsSource { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double? PrecisionM { get; set; }
    public int? Satellites { get; set; }
    public int? SignalCsq { get; set; }
    public int? BatteryPercent { get; set; }
    public bool? PreciseValid { get; set; }
    public bool? TrackValid { get; set; }
    public DateTime DateReceptionUtc { get; set; }
    public string? RawJson { get; set; }
}

/// <summary>
/// One device event (SOS, end of route, operator acknowledgement…).
/// </summary>
public sealed class DeviceEventModel
{
    public long Id { get; set; }
    public string? MessageId { get; set; }
    public string DeviceId { get; set; } = string.Empty;
    public string? ProjectId { get; set; }
    public string? ProjectName { get; set; }
    public string? EventCode { get; set; }
    public string? EventLabel { get; set; }
    public string? Severity { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public int? BatteryPercent { get; set; }
    public int? SignalCsq { get; set; }
    public DateTime DateReceptionUtc { get; set; }
    public string? RawJson { get; set; }
}
