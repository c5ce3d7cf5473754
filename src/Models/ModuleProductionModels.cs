namespace KayakAudioguide.Models;

/// <summary>
/// Module answer to the INFO command on a serial port. Missing firmware or model give "", and a
/// missing or unreadable battery value gives 0.
/// </summary>
public sealed class ModuleInfo
{
    public string PortName { get; set; } = string.Empty;
    public string Imei { get; set; } = string.Empty;
    public string Firmware { get; set; } = string.Empty;
    public string Modele { get; set; } = string.Empty;
    public int BatterieMv { get; set; }
    public int BatteriePct { get; set; }
    public DateTime DetectionDateUtc { get; set; }
}

/// <summary>
/// Production run of one module on its port. Step and Status go from SCAN to DONE or ERROR,
/// Progress is 0-100, and FileIndex/FileCount follow the file being sent.
/// </summary>
public sealed class ModuleProductionTask
{
    public ModuleInfo Module { get; set; } = new();
    public string PortName { get; set; } = string.Empty;
    public string Step { get; set; } = "SCAN";
    public string Status { get; set; } = "SCAN";
    public string Message { get; set; } = string.Empty;
    public int Progress { get; set; }
    public int FileIndex { get; set; }
    public int FileCount { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
}

/// <summary>
/// Module row as seen by the production workshop. Dates are stored as read, without a UTC kind.
/// </summary>
public sealed class ModuleDetails
{
    public string Imei { get; set; } = string.Empty;
    public string? NumeroSerie { get; set; }
    public string? TypeFirmware { get; set; }
    public string? VersionFirmware { get; set; }
    public string? Modele { get; set; }
    public int? BatterieMv { get; set; }
    public string? EtatProduction { get; set; }
    public string? ProjectId { get; set; }
    public DateTime? DateDetection { get; set; }
    public DateTime? DateDerniereConnexionUtc { get; set; }
    public string? Commentaire { get; set; }
}

/// <summary>
/// One Modules_History row: upload, production or state change.
/// </summary>
public sealed class ModuleHistoryEntry
{
    public DateTime DateAction { get; set; }
    public string? Action { get; set; }
    public string? Resultat { get; set; }
    public string? VersionFirmware { get; set; }
    public string? Detail { get; set; }
}

/// <summary>
/// One production state change. AncienEtat is null for the first state a module receives.
/// </summary>
public sealed class ModuleProductionHistoryEntry
{
    public int Id { get; set; }
    public string ModuleImei { get; set; } = string.Empty;
    public string? AncienEtat { get; set; }
    public string NouvelEtat { get; set; } = string.Empty;
    public string? Commentaire { get; set; }
    public string? UserName { get; set; }
    public DateTime DateUtc { get; set; }
}
