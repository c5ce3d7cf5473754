using System.Globalization;
using KayakAudioguide.Core;
using KayakAudioguide.Helpers;

namespace KayakAudioguide.Models;

/// <summary>
/// One module of the fleet, as read from dbo.Modules. Dates are UTC. The Display properties show
/// "-" for a missing value.
/// </summary>
public sealed class ModuleFleetModel
{
    /// <summary>
    /// Contact age below which a module counts as online, then as inactive; older is offline.
    /// </summary>
    private static readonly TimeSpan OnlineDelay = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan InactiveDelay = TimeSpan.FromMinutes(30);

    public int Id { get; set; }
    public string Imei { get; set; } = string.Empty;
    public string? NumeroSerie { get; set; }
    public string? Nom { get; set; }
    public string? Description { get; set; }
    public string? FirmwareVersion { get; set; }
    public string? FirmwareVariant { get; set; }
    public string? DernierProjetId { get; set; }
    public string? DernierProjetNom { get; set; }
    public DateTime? DernierContactUtc { get; set; }
    /// <summary>
    /// Percent. -1 marks a module on external power, shown as "Secteur".
    /// </summary>
    public int? Batterie { get; set; }
    /// <summary>
    /// GSM signal quality (CSQ).
    /// </summary>
    public int? Signal { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public double? PrecisionGps { get; set; }
    public bool Actif { get; set; }
    public string? EtatProduction { get; set; }
    public DateTime? DateFabricationUtc { get; set; }
    public DateTime? DateMiseEnServiceUtc { get; set; }
    public string? ClientNom { get; set; }
    public string? ClientReference { get; set; }
    public string? CommentaireProduction { get; set; }
    public DateTime DateCreationUtc { get; set; }
    public DateTime DateModificationUtc { get; set; }

    /// <summary>
    /// Name, else "Module IMEI" as a check-in would name it.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(Nom) ? Nom!.Trim() : "Module " + Imei;

    /// <summary>
    /// Connection state: "Desactive", then from the last contact age "En ligne" (under 5 min),
    /// "Inactif" (under 30 min) or "Hors ligne", which also covers a module never seen.
    /// </summary>
    public string EtatDisplay
    {
        get
        {
            if (!Actif)
                return "Desactive";
            if (DernierContactUtc is null)
                return "Hors ligne";

            var age = DateTime.UtcNow - DernierContactUtc.Value;
            return age < OnlineDelay ? "En ligne" : age < InactiveDelay ? "Inactif" : "Hors ligne";
        }
    }

    /// <summary>
    /// Position of the production state in ModuleStates.OrderedStates, ignoring case. An empty or
    /// unknown state sorts after every known one.
    /// </summary>
    public int EtatSortRank
    {
        get
        {
            var state = EtatProduction?.Trim();
            for (var i = 0; i < ModuleStates.OrderedStates.Count; i++)
            {
                if (string.Equals(ModuleStates.OrderedStates[i], state, StringComparison.OrdinalIgnoreCase))
                    return i;
            }

            return ModuleStates.OrderedStates.Count;
        }
    }

    public string NumeroSerieDisplay => Dash(NumeroSerie);
    public string ProductionStateDisplay => Dash(EtatProduction);
    public string ClientDisplay => Dash(ClientNom);
    /// <summary>
    /// Last project name, else its id.
    /// </summary>
    public string ProjectDisplay => Dash(!string.IsNullOrWhiteSpace(DernierProjetNom) ? DernierProjetNom : DernierProjetId);
    public string FirmwareDisplay => Dash(FirmwareVersion);
    public string VariantDisplay => Dash(FirmwareVariant);
    public string BatteryDisplay => Batterie switch
    {
        null => "-",
        -1 => "Secteur",
        _ => $"{Batterie} %"
    };
    public string SignalDisplay => Signal?.ToString(CultureInfo.InvariantCulture) ?? "-";
    public string LatitudeDisplay => Latitude?.ToString("0.000000", CultureInfo.InvariantCulture) ?? "-";
    public string LongitudeDisplay => Longitude?.ToString("0.000000", CultureInfo.InvariantCulture) ?? "-";
    public string LastContactDisplay => DernierContactUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "-";
    /// <summary>
    /// "jamais" without contact, else "à l'instant", "il y a 12 min"…
    /// </summary>
    public string LastContactRelativeDisplay => UtcRelativeTimeFormatter.FormatRelativeUtc(DernierContactUtc);
    public string ActiveDisplay => Actif ? "Oui" : "Non";

    private static string Dash(string? value) => string.IsNullOrWhiteSpace(value) ? "-" : value!.Trim();
}
