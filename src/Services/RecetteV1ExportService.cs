using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using KayakAudioguide.Models;
using MiniExcelLibs;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace KayakAudioguide.Services;

/// <summary>
/// PDF and Excel exports of the V1 acceptance checklist. Both files show the summary computed by
/// <see cref="ComputeSummary"/>, the same one RecetteV1Form shows on screen.
/// </summary>
public sealed class RecetteV1ExportService
{
    private const string Title = "Recette V1 Audioguide Nomade";

    /// <summary>
    /// Reussis counts PASS rows, Total counts every row (untested rows included) and Taux is
    /// Reussis / Total in percent (0 for an empty list). Valider ("Version validee") is true only
    /// when the list is not empty and every test is PASS: a FAIL or a row not yet tested keeps the
    /// version unvalidated.
    /// </summary>
    public static (int Reussis, int Total, double Taux, bool Valider) ComputeSummary(IReadOnlyCollection<RecetteV1TestItem> items)
    {
        int total = items?.Count ?? 0;
        int reussis = items?.Count(i => i.IsPassed) ?? 0;
        double taux = total == 0 ? 0 : reussis * 100.0 / total;
        return (reussis, total, taux, total > 0 && reussis == total);
    }

    public string BuildDefaultPdfFileName() => $"Recette_V1_{DateTime.Now:yyyyMMdd_HHmm}.pdf";

    public string BuildDefaultExcelFileName() => $"Recette_V1_{DateTime.Now:yyyyMMdd_HHmm}.xlsx";

    /// <summary>
    /// The three summary texts, worded and rounded as the form's labels.
    /// </summary>
    private static (string Tests, string Taux, string Valide) SummaryTexts(IReadOnlyCollection<RecetteV1TestItem> items)
    {
        var (reussis, total, taux, valider) = ComputeSummary(items);
        return ($"{reussis} / {total}", taux.ToString("0", CultureInfo.InvariantCulture) + " %", valider ? "OUI" : "NON");
    }

    /// <summary>
    /// Sheet "Recette V1" has one row per test (Section, Test, Resultat, Commentaire); sheet
    /// "Synthese" has the summary and the export date.
    /// </summary>
    public void ExportExcel(IReadOnlyCollection<RecetteV1TestItem> items, string path)
    {
        PrepareOutput(items, path);
        var (tests, taux, valide) = SummaryTexts(items);
        var rows = items.Select(i => new Dictionary<string, object>
        {
            ["Section"] = i.Section ?? "",
            ["Test"] = i.Test ?? "",
            ["Resultat"] = (i.Resultat ?? "").Trim().ToUpperInvariant(),
            ["Commentaire"] = i.Commentaire ?? ""
        }).ToList();
        var synthese = new[]
        {
            ("Tests reussis", tests),
            ("Taux reussite", taux),
            ("Version validee", valide),
            ("Date export", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
        }.Select(s => new Dictionary<string, object> { ["Indicateur"] = s.Item1, ["Valeur"] = s.Item2 }).ToList();

        var sheets = new Dictionary<string, object> { ["Recette V1"] = rows, ["Synthese"] = synthese };
        MiniExcel.SaveAs(path, sheets, overwriteFile: true);
    }

    /// <summary>
    /// A4 portrait: header band, summary boxes, then the tests grouped under their section, with
    /// long comments wrapped and page breaks as needed, and "Page n / N" in every footer.
    /// </summary>
    public void ExportPdf(IReadOnlyCollection<RecetteV1TestItem> items, string path)
    {
        PrepareOutput(items, path);
        var (tests, taux, valide) = SummaryTexts(items);
        bool validee = ComputeSummary(items).Valider;

        EnsurePdfFonts();
        var fTitle = new XFont("Segoe UI", 16, XFontStyleEx.Bold);
        var fBold = new XFont("Segoe UI", 9, XFontStyleEx.Bold);
        var fBody = new XFont("Segoe UI", 8.5, XFontStyleEx.Regular);
        var fBodyBold = new XFont("Segoe UI", 8.5, XFontStyleEx.Bold);
        var fSmall = new XFont("Segoe UI", 8, XFontStyleEx.Regular);
        var accent = XColor.FromArgb(31, 78, 121);
        var border = new XPen(XColor.FromArgb(190, 200, 210), 0.6);
        var pass = new XSolidBrush(XColor.FromArgb(22, 101, 52));
        var fail = new XSolidBrush(XColor.FromArgb(185, 28, 28));
        const double left = 42, colTest = 200, colRes = 60, lineH = 12;

        using var doc = new PdfDocument();
        doc.Info.Title = Title;
        doc.Info.Author = "Audioguide Nomade";
        var pages = new List<PdfPage>();
        XGraphics gfx = null!;
        double width = 0, bottom = 0, y = 0;

        void NewPage()
        {
            gfx?.Dispose();
            var page = doc.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            pages.Add(page);
            gfx = XGraphics.FromPdfPage(page);
            width = page.Width.Point - 2 * left;
            bottom = page.Height.Point - 60;
            y = 40;
            if (pages.Count == 1)
            {
                gfx.DrawRectangle(new XSolidBrush(accent), 0, 0, page.Width.Point, 70);
                gfx.DrawString(Title, fTitle, XBrushes.White, new XRect(left, 22, width, 26), XStringFormats.TopLeft);
                y = 86;
                var boxes = new[] { ("Tests reussis", tests), ("Taux reussite", taux), ("Version validee", valide) };
                double bw = width / 3;
                for (int b = 0; b < 3; b++)
                {
                    double bx = left + b * bw;
                    gfx.DrawRectangle(border, bx, y, bw - 6, 34);
                    gfx.DrawString(boxes[b].Item1, fSmall, XBrushes.DimGray, new XRect(bx + 8, y + 4, bw - 20, 12), XStringFormats.TopLeft);
                    XBrush brush = b == 2 ? (validee ? pass : fail) : XBrushes.Black;
                    gfx.DrawString(boxes[b].Item2, fBold, brush, new XRect(bx + 8, y + 17, bw - 20, 14), XStringFormats.TopLeft);
                }
                y += 48;
            }
            gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(232, 242, 252)), left, y, width, 18);
            gfx.DrawString("Test", fBold, XBrushes.Black, new XRect(left + 6, y + 3, colTest, 14), XStringFormats.TopLeft);
            gfx.DrawString("Resultat", fBold, XBrushes.Black, new XRect(left + colTest, y + 3, colRes, 14), XStringFormats.TopLeft);
            gfx.DrawString("Commentaire", fBold, XBrushes.Black, new XRect(left + colTest + colRes, y + 3, width - colTest - colRes, 14), XStringFormats.TopLeft);
            y += 22;
        }

        NewPage();
        string? section = null;
        foreach (var item in items)
        {
            var testLines = Wrap(gfx, item.Test ?? "", fBody, colTest - 20);
            var commentLines = Wrap(gfx, item.Commentaire ?? "", fBody, width - colTest - colRes - 6);
            double rowH = Math.Max(testLines.Count, commentLines.Count) * lineH + 4;
            bool newSection = !string.Equals(section, item.Section, StringComparison.Ordinal);
            // A section heading is never left alone at the bottom of a page.
            if (y + rowH + (newSection ? 18 : 0) > bottom)
            {
                NewPage();
                newSection = true;
            }

            if (newSection)
            {
                section = item.Section;
                gfx.DrawString(section ?? "", fBold, new XSolidBrush(accent), new XRect(left, y + 2, width, 14), XStringFormats.TopLeft);
                y += 18;
            }

            string res = (item.Resultat ?? "").Trim();
            XBrush resBrush = item.IsPassed ? pass : item.IsFailed ? fail : XBrushes.DimGray;
            for (int l = 0; l < testLines.Count; l++)
                gfx.DrawString(testLines[l], fBody, XBrushes.Black, new XRect(left + 12, y + 1 + l * lineH, colTest - 12, lineH), XStringFormats.TopLeft);
            gfx.DrawString(res.Length == 0 ? "-" : res.ToUpperInvariant(), item.IsPassed || item.IsFailed ? fBodyBold : fBody, resBrush, new XRect(left + colTest, y + 1, colRes, lineH), XStringFormats.TopLeft);
            for (int l = 0; l < commentLines.Count; l++)
                gfx.DrawString(commentLines[l], fBody, XBrushes.Black, new XRect(left + colTest + colRes, y + 1 + l * lineH, width - colTest - colRes, lineH), XStringFormats.TopLeft);
            y += rowH;
            gfx.DrawLine(border, left, y, left + width, y);
        }
        gfx.Dispose();

        string stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        for (int p = 0; p < pages.Count; p++)
        {
            using var g = XGraphics.FromPdfPage(pages[p], XGraphicsPdfPageOptions.Append);
            double h = pages[p].Height.Point;
            g.DrawLine(border, left, h - 50, left + width, h - 50);
            g.DrawString($"Audioguide Nomade - {Title} - genere le {stamp} - Page {p + 1} / {pages.Count}", fSmall, XBrushes.DimGray,
                new XRect(left, h - 40, width, 14), XStringFormats.Center);
        }

        doc.Save(path);
    }

    /// <summary>
    /// Word wrap to maxWidth; a word longer than a line is cut by characters. Empty text gives one
    /// empty line.
    /// </summary>
    private static List<string> Wrap(XGraphics gfx, string text, XFont font, double maxWidth)
    {
        var lines = new List<string>();
        foreach (var paragraph in text.Replace("\r", "").Split('\n'))
        {
            string line = "";
            foreach (var word in paragraph.Split(' '))
            {
                string candidate = line.Length == 0 ? word : line + " " + word;
                if (gfx.MeasureString(candidate, font).Width <= maxWidth)
                {
                    line = candidate;
                    continue;
                }

                if (line.Length > 0)
                    lines.Add(line);
                line = word;
                while (line.Length > 1 && gfx.MeasureString(line, font).Width > maxWidth)
                {
                    int cut = line.Length - 1;
                    while (cut > 1 && gfx.MeasureString(line.Substring(0, cut), font).Width > maxWidth)
                        cut--;
                    lines.Add(line.Substring(0, cut));
                    line = line.Substring(cut);
                }
            }
            lines.Add(line);
        }
        return lines;
    }

    private static void PrepareOutput(IReadOnlyCollection<RecetteV1TestItem> items, string path)
    {
        if (items == null)
            throw new ArgumentNullException(nameof(items));
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Le chemin du fichier est obligatoire.", nameof(path));

        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);
    }

    /// <summary>
    /// Reuses ModuleCertificatePdfService's font setup (its EnsurePdfFonts installs the
    /// Segoe UI / Arial resolver once per process), so both PDFs share one resolver. Both faces are
    /// then loaded once: PDFsharp reports a missing font file only as a NullReferenceException,
    /// while the resolver's own FileNotFoundException names the problem.
    /// </summary>
    private static void EnsurePdfFonts()
    {
        ModuleCertificatePdfService.EnsurePdfFonts();

        var resolver = GlobalFontSettings.FontResolver;
        foreach (bool bold in new[] { false, true })
        {
            var face = resolver?.ResolveTypeface("Segoe UI", bold, false);
            if (face != null)
                resolver!.GetFont(face.FaceName);
        }
    }
}
