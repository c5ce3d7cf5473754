/*
 * Holds one after-sales ticket for a module, identified by its IMEI, from creation to closure. A
 * new ticket starts with status "OUVERT". The Display properties turn blank optional text into "-"
 * and format the UTC dates in local time.
 */
using System;

namespace KayakAudioguide.Models;

public sealed class ModuleSavTicketModel
{
    public int Id { get; set; }
    public string ModuleImei { get; set; } = string.Empty;
    public string? NumeroSerie { get; set; }
    public DateTime DateCreationUtc { get; set; }
    public DateTime? DateClotureUtc { get; set; }
    public string? Motif { get; set; }
    public string? Description { get; set; }
    public string? Diagnostic { get; set; }
    public string? ActionRealisee { get; set; }
    public string Statut { get; set; } = "OUVERT";
    public string? Technicien { get; set; }

    public string NumeroSerieDisplay => !string.IsNullOrWhiteSpace(NumeroSerie) ? NumeroSerie! : "-";
    public string MotifDisplay => !string.IsNullOrWhiteSpace(Motif) ? Motif! : "-";
    public string TechnicienDisplay => !string.IsNullOrWhiteSpace(Technicien) ? Technicien! : "-";
    public string DateCreationDisplay => DateCreationUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
    /// <summary>
    /// An open ticket has no closure date, so this shows "-" until DateClotureUtc is set.
    /// </summary>
    public string DateClotureDisplay => DateClotureUtc.HasValue
        ? DateClotureUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")
        : "-";
}
