using System.Text;

namespace KayakAudioguide.Models;

/// <summary>
/// Result of an AGN export or import check. Any error blocks the operation; warnings and infos
/// are only reported.
/// </summary>
public sealed class AgnPackageReport
{
    public List<string> Errors { get; } = new();
    public List<string> Warnings { get; } = new();
    public List<string> Infos { get; } = new();
    public AgnMp3Report Mp3 { get; } = new();

    public bool HasBlockingErrors => Errors.Count > 0;

    public void AddError(string message) => Errors.Add(message);
    public void AddWarning(string message) => Warnings.Add(message);
    public void AddInfo(string message) => Infos.Add(message);

    /// <summary>
    /// Title, then errors, warnings, infos and the three MP3 lists, each headed by its count. An
    /// empty section reads "aucun".
    /// </summary>
    public string ToDisplayText(string title)
    {
        var sb = new StringBuilder();
        sb.AppendLine(title);
        sb.AppendLine(new string('=', Math.Max(3, title.Length)));
        AppendSection(sb, "Erreurs", Errors);
        AppendSection(sb, "Avertissements", Warnings);
        AppendSection(sb, "Informations", Infos);
        AppendSection(sb, "MP3 valides", Mp3.Valid);
        AppendSection(sb, "MP3 manquants", Mp3.Missing);
        AppendSection(sb, "MP3 orphelins (non référencés)", Mp3.Orphans);
        return sb.ToString().TrimEnd();
    }

    private static void AppendSection(StringBuilder sb, string label, List<string> items)
    {
        sb.AppendLine();
        sb.AppendLine(items.Count == 0 ? $"{label} (0) : aucun" : $"{label} ({items.Count}) :");
        foreach (var item in items)
            sb.AppendLine("  - " + item);
    }
}

/// <summary>
/// MP3 files referenced by the rules and found (Valid) or not found (Missing), and files present
/// but referenced by no rule (Orphans).
/// </summary>
public sealed class AgnMp3Report
{
    public List<string> Valid { get; } = new();
    public List<string> Missing { get; } = new();
    public List<string> Orphans { get; } = new();
}
