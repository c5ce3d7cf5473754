/*
 * Precomputed, display-ready text for a project dashboard. Every text field starts as "-" or "Non
 * disponible", so the view can bind before any value is computed. The feature indicators default
 * to Disabled with their French labels. IsComplete and StatusItems give the overall verdict and
 * the list of its reasons.
 */
using System.Collections.Generic;

namespace KayakAudioguide.Models;

public sealed class ProjectDashboardSummary
{
    public string ProjectName { get; set; } = "";
    public string CreatedDisplay { get; set; } = "-";
    public string ModifiedDisplay { get; set; } = "-";
    public string AgnVersionDisplay { get; set; } = "-";
    public string AuthorDisplay { get; set; } = "-";
    public string DescriptionDisplay { get; set; } = "-";
    public string ProjectSizeDisplay { get; set; } = "-";
    public int AudioPointCount { get; set; }
    public int Mp3FileCount { get; set; }
    public string AudioDurationDisplay { get; set; } = "-";
    public string DistanceDisplay { get; set; } = "-";
    public string ElevationGainDisplay { get; set; } = "Non disponible";
    public string ElevationLossDisplay { get; set; } = "Non disponible";
    public string AltitudeRangeDisplay { get; set; } = "Non disponible";
    public string EstimatedDurationDisplay { get; set; } = "-";
    public string EstimatedDurationLabel { get; set; } = "Durée estimée";
    public string DifficultyDisplay { get; set; } = "-";
    public string StartPositionDisplay { get; set; } = "-";
    public string EndPositionDisplay { get; set; } = "-";
    public int TriggerCount { get; set; }
    public int GpsPointCount { get; set; }
    public string AverageRadiusDisplay { get; set; } = "-";
    /// <summary>
    /// Each indicator starts Disabled under its own label, so an unset feature shows as off rather
    /// than null.
    /// </summary>
    public DashboardIndicator EndRoute { get; set; } = DashboardIndicator.Disabled("Fin de parcours");
    public DashboardIndicator OutOfZone { get; set; } = DashboardIndicator.Disabled("Hors zone");
    public DashboardIndicator Sos { get; set; } = DashboardIndicator.Disabled("SOS");
    public DashboardIndicator Simulation { get; set; } = DashboardIndicator.Disabled("Simulation");
    public DashboardIndicator AlertProfile { get; set; } = DashboardIndicator.Disabled("Profil d'alerte");
    public DashboardIndicator ExportModuleReady { get; set; } = DashboardIndicator.Disabled("Export module prêt");
    public bool IsComplete { get; set; }
    public List<string> StatusItems { get; set; } = new();
}

/// <summary>
/// Immutable after creation because the properties are init-only; build instances with the three
/// factory methods, which differ only in the state they set.
/// </summary>
public sealed class DashboardIndicator
{
    public string Label { get; init; } = "";
    public DashboardIndicatorState State { get; init; }
    public string Detail { get; init; } = "";

    /// <summary>
    /// The detail text is optional and defaults to an empty string, so only the label is required.
    /// </summary>
    public static DashboardIndicator Enabled(string label, string detail = "")
        => new() { Label = label, State = DashboardIndicatorState.Enabled, Detail = detail };

    public static DashboardIndicator Disabled(string label, string detail = "")
        => new() { Label = label, State = DashboardIndicatorState.Disabled, Detail = detail };

    public static DashboardIndicator Incomplete(string label, string detail = "")
        => new() { Label = label, State = DashboardIndicatorState.Incomplete, Detail = detail };
}
