namespace KayakAudioguide.Models;

public sealed class AudioItem
{
    public string File { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// Text the MP3 was synthesised from; null for an imported file.
    /// </summary>
    public string? SourceText { get; set; }
}

/// <summary>
/// Written as config.json. The audio warning is on by default.
/// </summary>
public sealed class ConfigModel
{
    public bool PlayAudioWarning { get; set; } = true;
}

/// <summary>
/// Off by default, with an 80 m radius that triggers once. Coordinates stay null until a point is
/// placed on the map.
/// </summary>
public sealed class EndRouteNotificationModel
{
    public bool Enabled { get; set; }
    public string Name { get; set; } = "Fin de parcours";
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public int RadiusMeters { get; set; } = 80;
    public bool TriggerOnce { get; set; } = true;
    public List<EndRouteRecipient> Recipients { get; set; } = new();
}

/// <summary>
/// Shared by the end-route and out-of-zone lists. A recipient is an active SMS contact unless set
/// otherwise.
/// </summary>
public sealed class EndRouteRecipient
{
    public string Name { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Channel { get; set; } = "SMS";
    public bool Active { get; set; } = true;
}

/// <summary>
/// manifest.json of an AGN package. The route statistics are null when unknown, so they are
/// written as null rather than 0.
/// </summary>
public sealed class ManifestModel
{
    public string Format { get; set; } = string.Empty;
    public int Version { get; set; }
    public int FormatVersion { get; set; }
    public string ProjectId { get; set; } = string.Empty;
    public string ProjectName { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Language { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public List<string> Tags { get; set; } = new();
    public DateTime CreatedUtc { get; set; }
    public DateTime ModifiedUtc { get; set; }
    public string SoftwareMinVersion { get; set; } = string.Empty;
    public string ProjectVersion { get; set; } = string.Empty;
    public int AudioCount { get; set; }
    public int GpsRuleCount { get; set; }
    public double? DistanceKm { get; set; }
    public double? ElevationGainM { get; set; }
    public double? ElevationLossM { get; set; }
    public double? MinAltitudeM { get; set; }
    public double? MaxAltitudeM { get; set; }
    public int? EstimatedDurationMin { get; set; }
    public string? Difficulty { get; set; }
    public bool HasEndRoute { get; set; }
    public bool HasOutOfZone { get; set; }
    public bool HasSos { get; set; }
}
