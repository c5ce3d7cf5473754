namespace KayakAudioguide.Models;

public sealed class AlertProfileModel
{
    public int Id { get; set; }
    public int TenantId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool Actif { get; set; }
}

/// <summary>
/// Alert settings of one project for a tenant. AlertProfileId and AlertProfileCode are null while
/// no profile is attached.
/// </summary>
public sealed class AlertProjectConfigModel
{
    public int Id { get; set; }
    public int TenantId { get; set; }
    public string ProjectId { get; set; } = string.Empty;
    public string ProjectName { get; set; } = string.Empty;
    public int? AlertProfileId { get; set; }
    public string? AlertProfileCode { get; set; }
    public bool Actif { get; set; }
}

/// <summary>
/// One recipient of an alert profile. Id 0 marks a row not yet saved. Recipients are called in
/// OrdreEscalade order, DelaiApresSec seconds after the alert.
/// </summary>
public sealed class AlertDestinationModel
{
    public int Id { get; set; }
    public int TenantId { get; set; }
    public int AlertProfileId { get; set; }
    public string AlertProfileCode { get; set; } = string.Empty;
    public string TypeNotification { get; set; } = "SMS";
    public string Destination { get; set; } = string.Empty;
    public int OrdreEscalade { get; set; }
    public int DelaiApresSec { get; set; }
    public string? Libelle { get; set; }
    public bool Actif { get; set; }
}
