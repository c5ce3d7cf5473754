/*
 * Computes route statistics for a project: distance along the GPS points, altitude range,
 * elevation gain and loss, estimated duration and a difficulty label. Calculate runs its steps in
 * a fixed order because each reads what the previous one stored on the shared ProjectRouteStats:
 * first distance, then elevation, then duration from distance and gain, then difficulty from both.
 * FromManifestOrProject prefers figures already in a manifest and computes from the project's
 * points only when the manifest carries none.
 */
using KayakAudioguide.Models;

namespace KayakAudioguide.Services;

public sealed class ProjectRouteStatsService
{
    private const double ElevationNoiseThresholdM = 2.0;

    public ProjectRouteStats Calculate(ProjectModel project)
    {
        var points = project.RoutePoints.OrderBy(p => p.Order).ToList();
        return Calculate(points, project.Category);
    }

    /// <summary>
    /// The list must already be in route order, because distances and elevation deltas are taken
    /// between neighbours exactly as given.
    /// </summary>
    public ProjectRouteStats Calculate(IReadOnlyList<RoutePointModel> orderedPoints, string? category)
    {
        var stats = new ProjectRouteStats
        {
            GpsPointCount = orderedPoints.Count,
            DistanceKm = CalculateDistanceKm(orderedPoints)
        };

        ApplyElevation(orderedPoints, stats);
        ApplyDuration(stats, category);
        stats.Difficulty = CalculateDifficulty(stats.DistanceKm, stats.ElevationGainM);
        return stats;
    }

    public ProjectRouteStats FromManifestOrProject(ManifestModel? manifest, ProjectModel project)
    {
        // A manifest is used only if at least one route figure is set; otherwise everything is
        // recomputed from the project even when a manifest exists.
        if (manifest is not null && HasManifestRouteStats(manifest))
        {
            // Negative manifest distance or duration is clamped to zero and a blank difficulty
            // becomes "Facile"; the point count always comes from the project.
            var stats = new ProjectRouteStats
            {
                DistanceKm = Math.Max(0, manifest.DistanceKm ?? 0),
                GpsPointCount = project.RoutePoints.Count,
                MinAltitudeM = manifest.MinAltitudeM,
                MaxAltitudeM = manifest.MaxAltitudeM,
                ElevationGainM = manifest.ElevationGainM,
                ElevationLossM = manifest.ElevationLossM,
                EstimatedDurationMin = Math.Max(0, manifest.EstimatedDurationMin ?? 0),
                Difficulty = string.IsNullOrWhiteSpace(manifest.Difficulty) ? "Facile" : manifest.Difficulty.Trim()
            };
            stats.HasAltitude = stats.MinAltitudeM.HasValue || stats.MaxAltitudeM.HasValue || stats.ElevationGainM.HasValue || stats.ElevationLossM.HasValue;
            // A missing or non-positive manifest duration is re-estimated from the manifest
            // distance and gain with the project's category; a zero distance still gives zero.
            if (stats.EstimatedDurationMin <= 0)
            {
                ApplyDuration(stats, project.Category);
            }
            return stats;
        }

        return Calculate(project);
    }

    private static bool HasManifestRouteStats(ManifestModel manifest)
        => manifest.DistanceKm.HasValue
           || manifest.ElevationGainM.HasValue
           || manifest.ElevationLossM.HasValue
           || manifest.MinAltitudeM.HasValue
           || manifest.MaxAltitudeM.HasValue
           || manifest.EstimatedDurationMin.HasValue
           || !string.IsNullOrWhiteSpace(manifest.Difficulty);

    private static double CalculateDistanceKm(IReadOnlyList<RoutePointModel> points)
    {
        if (points.Count < 2)
        {
            return 0.0;
        }

        var meters = 0.0;
        for (var i = 1; i < points.Count; i++)
        {
            meters += DistanceMeters(points[i - 1].Lat, points[i - 1].Lon, points[i].Lat, points[i].Lon);
        }

        return meters / 1000.0;
    }

    private static void ApplyElevation(IReadOnlyList<RoutePointModel> points, ProjectRouteStats stats)
    {
        // Only finite altitudes take part; points without one are skipped here but still count
        // toward distance.
        var altitudes = points
            .Select(p => p.Alt)
            .Where(a => a.HasValue && !double.IsNaN(a.Value) && !double.IsInfinity(a.Value))
            .Select(a => a!.Value)
            .ToList();

        if (altitudes.Count == 0)
        {
            // With no usable altitude, min, max, gain and loss are left untouched, and later steps
            // treat a null gain as zero.
            stats.HasAltitude = false;
            return;
        }

        stats.HasAltitude = true;
        stats.MinAltitudeM = altitudes.Min();
        stats.MaxAltitudeM = altitudes.Max();

        var gain = 0.0;
        var loss = 0.0;
        double? previous = null;

        foreach (var point in points)
        {
            if (!point.Alt.HasValue || double.IsNaN(point.Alt.Value) || double.IsInfinity(point.Alt.Value))
            {
                continue;
            }

            if (previous.HasValue)
            {
                var delta = point.Alt.Value - previous.Value;
                if (Math.Abs(delta) >= ElevationNoiseThresholdM)
                {
                    if (delta > 0)
                    {
                        gain += delta;
                    }
                    else
                    {
                        loss += Math.Abs(delta);
                    }
                }
            }

            // previous advances on every valid reading, even one whose delta was ignored, so 100,
            // 101, 102, 103 m gives a gain of 0, while 100, 101, 103 gives 2.
            previous = point.Alt.Value;
        }

        stats.ElevationGainM = gain;
        stats.ElevationLossM = loss;
    }

    private static void ApplyDuration(ProjectRouteStats stats, string? category)
    {
        var mode = ResolveDurationMode(category);
        stats.DurationMode = mode;

        var gain = stats.ElevationGainM ?? 0.0;
        // Example: "marche" with 8 km and 300 m gain is 8/4 = 2 h plus 3 × 10/60 = 0.5 h, so 150
        // min; "vtt" with 24 km and 200 m is about 130 min; "kayak" ignores gain, so 10 km is 120
        // min.
        var hours = mode switch
        {
            "vtt" => (stats.DistanceKm / 12.0) + ((gain / 100.0) * (5.0 / 60.0)),
            "kayak" => stats.DistanceKm / 5.0,
            _ => (stats.DistanceKm / 4.0) + ((gain / 100.0) * (10.0 / 60.0))
        };

        // Any positive distance gives at least one minute: 0.01 km by kayak is 0.12 min, which
        // would otherwise round to 0.
        stats.EstimatedDurationMin = stats.DistanceKm <= 0
            ? 0
            : Math.Max(1, (int)Math.Round(hours * 60.0));
    }

    private static string ResolveDurationMode(string? category)
    {
        // Matching is by substring on the trimmed lower-case category, and kayak terms are checked
        // before bike terms. Anything unmatched, including null, falls back to "marche".
        var normalized = (category ?? string.Empty).Trim().ToLowerInvariant();
        if (normalized.Contains("kayak") || normalized.Contains("canoe") || normalized.Contains("canoe"))
        {
            return "kayak";
        }
        if (normalized.Contains("vtt") || normalized.Contains("velo") || normalized.Contains("bike"))
        {
            return "vtt";
        }
        return "marche";
    }

    private static string CalculateDifficulty(double distanceKm, double? elevationGainM)
    {
        var gain = elevationGainM ?? 0.0;
        // Both limits must hold for a tier: 4 km with 100 m is "Facile", 4 km with 200 m is
        // "Modéré", and 15 km is "Difficile" whatever the gain.
        if (distanceKm < 5 && gain < 150) return "Facile";
        if (distanceKm < 12 && gain < 500) return "Modéré";
        return "Difficile";
    }

    private static double DistanceMeters(double lat1, double lon1, double lat2, double lon2)
    {
        // Haversine great-circle distance on a sphere of radius 6,371,000 m, with degree inputs
        // converted to radians.
        var dLat = ToRad(lat2 - lat1);
        var dLon = ToRad(lon2 - lon1);
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
              + Math.Cos(ToRad(lat1)) * Math.Cos(ToRad(lat2))
              * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 2 * 6371000 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    private static double ToRad(double value) => value * Math.PI / 180.0;
}
