using KayakAudioguide.Models;

namespace KayakAudioguide.Helpers;

/// <summary>
/// One row of an audio-point list (legacy form and map-points step), with its MP3 status.
/// </summary>
public sealed class RuleDisplayItem
{
    public RuleModel Rule { get; set; } = null!;
    public bool HasMissingMp3 { get; set; }
    public List<string> MissingFiles { get; set; } = new();
    public bool HasZeroMp3 { get; set; }
    public bool IsValid { get; set; }

    /// <summary>
    /// Example row: "R003 — Pont (45.123456,5.654321) r=50m | 2 mp3". The missing-file and
    /// no-MP3 suffixes exclude each other, because missing files need at least one MP3.
    /// </summary>
    public override string ToString()
    {
        var mp3Count = Rule.Mp3?.Count ?? 0;
        var baseText = $"{Rule.Id} — {Rule.Name} ({Rule.Lat:0.000000},{Rule.Lon:0.000000}) r={Rule.RadiusM:0}m | {mp3Count} mp3";
        if (HasMissingMp3)
        {
            return baseText + " | mp3 manquant: " + string.Join(", ", MissingFiles);
        }
        if (HasZeroMp3)
        {
            return baseText + " | aucun mp3";
        }
        return baseText;
    }
}
