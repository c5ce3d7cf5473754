/*
 * Builds single-page A4 PDF documents for one fleet module with PDFsharp: an identification
 * certificate with a QR code, a blank workshop checklist, and an after-sales report tied to one
 * ticket, plus the default file name for each. Each public generator checks its arguments, creates
 * the target folder, installs the process-wide font resolver, draws a header band and then stacks
 * sections by moving a running y coordinate down by fixed amounts. Those amounts must match the
 * heights the static drawing helpers use. The helpers keep no state; the only shared state is the
 * global PDFsharp font resolver, which must be set before any font object is created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using KayakAudioguide.Models;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QRCoder;

namespace KayakAudioguide.Services;

/// <summary>
/// Stateless service: every method works only from its arguments, so one instance can serve any
/// number of documents.
/// </summary>
public sealed class ModuleCertificatePdfService
{
    /// <summary>
    /// Builds the certificate file name from serial number and IMEI. A blank value is replaced by a
    /// placeholder word before sanitizing, so a name part is never empty; for example, serial "AB
    /// 12" and a blank IMEI give "Certificat_Audioguide_AB_12_SansImei.pdf".
    /// </summary>
    public string BuildDefaultFileName(ModuleFleetModel module)
    {
        string numeroSerie = SanitizeFilePart(string.IsNullOrWhiteSpace(module.NumeroSerie) ? "SansSerie" : module.NumeroSerie);
        string imei = SanitizeFilePart(string.IsNullOrWhiteSpace(module.Imei) ? "SansImei" : module.Imei);
        return $"Certificat_Audioguide_{numeroSerie}_{imei}.pdf";
    }

    /// <summary>
    /// Same naming scheme as the certificate, with the checklist prefix, so the checklist for a
    /// module is named after the same two identifiers.
    /// </summary>
    public string BuildWorkshopChecklistFileName(ModuleFleetModel module)
    {
        string numeroSerie = SanitizeFilePart(string.IsNullOrWhiteSpace(module.NumeroSerie) ? "SansSerie" : module.NumeroSerie);
        string imei = SanitizeFilePart(string.IsNullOrWhiteSpace(module.Imei) ? "SansImei" : module.Imei);
        return $"Fiche_Controle_Atelier_{numeroSerie}_{imei}.pdf";
    }

    /// <summary>
    /// The ticket Id is appended after the identifiers, so several reports for one module get
    /// distinct names.
    /// </summary>
    public string BuildSavReportFileName(ModuleFleetModel module, ModuleSavTicketModel ticket)
    {
        string numeroSerie = SanitizeFilePart(string.IsNullOrWhiteSpace(module.NumeroSerie) ? "SansSerie" : module.NumeroSerie);
        string imei = SanitizeFilePart(string.IsNullOrWhiteSpace(module.Imei) ? "SansImei" : module.Imei);
        return $"Rapport_SAV_{numeroSerie}_{imei}_Ticket{ticket.Id}.pdf";
    }

    /// <summary>
    /// Writes the certificate to outputPath, replacing any existing file there; the file is only
    /// written by the final Save, after the whole page has been drawn.
    /// </summary>
    public void Generate(ModuleFleetModel module, string outputPath)
    {
        if (module == null)
        {
            throw new ArgumentNullException(nameof(module));
        }

        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException("Le chemin du PDF est obligatoire.", nameof(outputPath));
        }

        // A bare file name has an empty directory part and is saved relative to the current
        // directory; otherwise the folder chain is created first so Save does not fail on a
        // missing folder.
        string? directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using var doc = new PdfDocument();
        doc.Info.Title = "Certificat d'identification module";
        doc.Info.Author = "Audioguide Nomade";
        doc.Info.Subject = module.Imei;

        // Must run before CertificateFonts is constructed below, since its XFont objects are
        // resolved through the global font resolver.
        EnsurePdfFonts();

        PdfPage page = doc.AddPage();
        page.Size = PdfSharp.PageSize.A4;
        using XGraphics gfx = XGraphics.FromPdfPage(page);
        var fonts = new CertificateFonts();
        XColor accent = XColor.FromArgb(31, 78, 121);
        XColor muted = XColor.FromArgb(232, 242, 252);
        XColor border = XColor.FromArgb(190, 200, 210);
        XSolidBrush textBrush = XBrushes.Black;
        // Page width in points; every section is inset 42 pt on both sides, hence the repeated
        // width - 84.
        double width = page.Width.Point;
        double y = 38;

        // The header band spans the full width and is 88 pt tall here, with the two titles placed
        // inside it at 20 and 50 pt.
        gfx.DrawRectangle(new XSolidBrush(accent), 0, 0, width, 88);
        gfx.DrawString("AUDIOGUIDE NOMADE", fonts.Header, XBrushes.White, new XRect(42, 20, width - 84, 24), XStringFormats.TopLeft);
        gfx.DrawString("Certificat d'identification module", fonts.SubHeader, XBrushes.White, new XRect(42, 50, width - 84, 22), XStringFormats.TopLeft);

        y = 108;
        DrawSectionTitle(gfx, "Informations module", 42, y, width - 84, muted, accent, fonts);
        y += 34;
        // The module table is narrowed to 330 pt so the 128 pt QR code fits to its right with a 28
        // pt gap (42 + 330 + 28 = 400, ending at 528 pt).
        double tableWidth = 330;
        double qrSize = 128;
        DrawInfoTable(gfx, 42, y, tableWidth, fonts, border, new[]
        {
            ("Nom du module", module.DisplayName),
            ("Numero de serie", module.NumeroSerieDisplay),
            ("IMEI", EmptyDash(module.Imei)),
            ("Modele / variante", EmptyDash(module.VariantDisplay)),
            ("Version firmware", EmptyDash(module.FirmwareDisplay)),
            ("Etat production", EmptyDash(module.ProductionStateDisplay)),
            ("Date fabrication", FormatDate(module.DateFabricationUtc)),
            ("Date mise en service", FormatDate(module.DateMiseEnServiceUtc)),
            ("Client / Loueur", EmptyDash(module.ClientDisplay)),
            ("Reference client", EmptyDash(module.ClientReference)),
        });

        // The QR code top is aligned with the first table row, and its caption is centered in an
        // 18 pt box 8 pt below the code.
        DrawQrCode(gfx, module, 42 + tableWidth + 28, y, qrSize);
        gfx.DrawString("Identification QR", fonts.SmallBold, textBrush, new XRect(42 + tableWidth + 28, y + qrSize + 8, qrSize, 18), XStringFormats.Center);
        // Ten 22 pt rows take 220 pt, and 32 pt more leaves a gap before the next title; the QR
        // block (128 + 8 + 18 = 154 pt) stays within that height.
        y += 252;

        DrawSectionTitle(gfx, "Informations techniques", 42, y, width - 84, muted, accent, fonts);
        y += 34;
        DrawInfoTable(gfx, 42, y, width - 84, fonts, border, new[]
        {
            ("Derniere position GPS connue", FormatGps(module)),
            ("Dernier contact", module.LastContactDisplay),
            ("Batterie", module.BatteryDisplay),
            ("Signal GSM", module.SignalDisplay),
        });
        // Four 22 pt rows take 88 pt, plus 34 pt of gap before the next section title.
        y += 122;

        DrawSectionTitle(gfx, "Bloc controle", 42, y, width - 84, muted, accent, fonts);
        y += 34;
        // With multilineLastRow the comment row is 58 pt, so this table is 22 + 22 + 58 = 102 pt
        // tall; it ends near 686 pt, above the footer rule at page height minus 50.
        DrawInfoTable(gfx, 42, y, width - 84, fonts, border, new[]
        {
            ("Date generation certificat", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
            ("Signature / Validation atelier", string.Empty),
            ("Commentaire production", EmptyDash(module.CommentaireProduction)),
        }, multilineLastRow: true);

        // The footer rule and its centered text are placed from the bottom of the page, so their
        // position does not depend on how far the sections above reached.
        gfx.DrawLine(new XPen(border), 42, page.Height.Point - 50, width - 42, page.Height.Point - 50);
        gfx.DrawString(
            $"Audioguide Nomade - Certificat genere le {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
            fonts.Footer,
            XBrushes.DimGray,
            new XRect(42, page.Height.Point - 38, width - 84, 16),
            XStringFormats.Center);

        doc.Save(outputPath);
    }

    /// <summary>
    /// Produces a blank form: apart from the identification table, every section is empty boxes and
    /// lines to be filled in by hand.
    /// </summary>
    public void GenerateWorkshopChecklist(ModuleFleetModel module, string outputPath)
    {
        if (module == null)
        {
            throw new ArgumentNullException(nameof(module));
        }

        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException("Le chemin du PDF est obligatoire.", nameof(outputPath));
        }

        string? directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using var doc = new PdfDocument();
        doc.Info.Title = "Fiche de controle atelier";
        doc.Info.Author = "Audioguide Nomade";
        doc.Info.Subject = module.Imei;

        EnsurePdfFonts();

        PdfPage page = doc.AddPage();
        page.Size = PdfSharp.PageSize.A4;
        using XGraphics gfx = XGraphics.FromPdfPage(page);
        var fonts = new CertificateFonts();
        XColor accent = XColor.FromArgb(31, 78, 121);
        XColor muted = XColor.FromArgb(232, 242, 252);
        XColor border = XColor.FromArgb(190, 200, 210);
        double width = page.Width.Point;
        double y = 38;

        // This form and the after-sales report use a shorter 78 pt header band, so their first
        // section starts at 98 instead of 108.
        gfx.DrawRectangle(new XSolidBrush(accent), 0, 0, width, 78);
        gfx.DrawString("AUDIOGUIDE NOMADE", fonts.Header, XBrushes.White, new XRect(42, 18, width - 84, 24), XStringFormats.TopLeft);
        gfx.DrawString("Fiche de controle atelier", fonts.SubHeader, XBrushes.White, new XRect(42, 48, width - 84, 18), XStringFormats.TopLeft);

        y = 98;
        DrawSectionTitle(gfx, "IDENTIFICATION", 42, y, width - 84, muted, accent, fonts);
        y += 34;
        DrawInfoTable(gfx, 42, y, width - 84, fonts, border, new[]
        {
            ("Nom", module.DisplayName),
            ("Numero serie", module.NumeroSerieDisplay),
            ("IMEI", EmptyDash(module.Imei)),
            ("Firmware", module.FirmwareDisplay),
            ("Variante", module.VariantDisplay),
            ("Date fabrication", FormatDate(module.DateFabricationUtc)),
        });
        // Six 22 pt rows take 132 pt, plus a 24 pt gap.
        y += 156;

        DrawSectionTitle(gfx, "CONTROLE FONCTIONNEL", 42, y, width - 84, muted, accent, fonts);
        y += 34;
        // Items fill row by row across the two default columns, so GPS and Audio share the first
        // row.
        DrawCheckGrid(gfx, 42, y, width - 84, fonts, new[]
        {
            "GPS",
            "Audio",
            "Carte SD",
            "MQTT",
            "Reseau GSM",
            "SOS",
            "Hors zone",
            "Fin de parcours",
            "OTA",
            "Transfert projet",
            "Batterie",
            "USB",
        });
        // Twelve items in two columns take six 24 pt rows (144 pt); the title below starts right
        // after them.
        y += 144;

        DrawSectionTitle(gfx, "RESULTATS", 42, y, width - 84, muted, accent, fonts);
        y += 34;
        // One column puts each result on its own 24 pt row, 72 pt in all.
        DrawCheckGrid(gfx, 42, y, width - 84, fonts, new[]
        {
            "Conforme",
            "Conforme avec reserve",
            "Refuse",
        }, columns: 1);
        // 72 pt of rows plus a 14 pt gap.
        y += 86;

        DrawSectionTitle(gfx, "COMMENTAIRES", 42, y, width - 84, muted, accent, fonts);
        y += 34;
        DrawCommentLines(gfx, 42, y, width - 84, lines: 4, border);
        // The last line sits at y + 84, plus a 16 pt gap, so the validation block keeps its place.
        y += 100;

        DrawSectionTitle(gfx, "VALIDATION", 42, y, width - 84, muted, accent, fonts);
        y += 34;
        // Last block on the page; its signature lines end 42 pt below y.
        DrawValidationBlock(gfx, 42, y, width - 84, fonts, border);

        gfx.DrawLine(new XPen(border), 42, page.Height.Point - 50, width - 42, page.Height.Point - 50);
        gfx.DrawString(
            $"Audioguide Nomade - Fiche generee le {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
            fonts.Footer,
            XBrushes.DimGray,
            new XRect(42, page.Height.Point - 38, width - 84, 16),
            XStringFormats.Center);

        doc.Save(outputPath);
    }

    /// <summary>
    /// Unlike the other generators, this also requires a ticket and rejects a null one before any
    /// file work is done.
    /// </summary>
    public void GenerateSavReport(ModuleFleetModel module, ModuleSavTicketModel ticket, string outputPath)
    {
        if (module == null)
        {
            throw new ArgumentNullException(nameof(module));
        }

        if (ticket == null)
        {
            throw new ArgumentNullException(nameof(ticket));
        }

        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException("Le chemin du PDF est obligatoire.", nameof(outputPath));
        }

        string? directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using var doc = new PdfDocument();
        doc.Info.Title = "Rapport SAV module";
        doc.Info.Author = "Audioguide Nomade";
        doc.Info.Subject = module.Imei;

        EnsurePdfFonts();

        PdfPage page = doc.AddPage();
        page.Size = PdfSharp.PageSize.A4;
        using XGraphics gfx = XGraphics.FromPdfPage(page);
        var fonts = new CertificateFonts();
        XColor accent = XColor.FromArgb(31, 78, 121);
        XColor muted = XColor.FromArgb(232, 242, 252);
        XColor border = XColor.FromArgb(190, 200, 210);
        double width = page.Width.Point;
        double y = 38;

        gfx.DrawRectangle(new XSolidBrush(accent), 0, 0, width, 78);
        gfx.DrawString("AUDIOGUIDE NOMADE", fonts.Header, XBrushes.White, new XRect(42, 18, width - 84, 24), XStringFormats.TopLeft);
        // The ticket Id appears in the header subtitle as well as in the default file name.
        gfx.DrawString($"Rapport SAV module - Ticket #{ticket.Id}", fonts.SubHeader, XBrushes.White, new XRect(42, 48, width - 84, 18), XStringFormats.TopLeft);

        y = 98;
        DrawSectionTitle(gfx, "Module", 42, y, width - 84, muted, accent, fonts);
        y += 34;
        DrawInfoTable(gfx, 42, y, width - 84, fonts, border, new[]
        {
            ("Module", module.DisplayName),
            ("IMEI", EmptyDash(module.Imei)),
            ("Numero serie", module.NumeroSerieDisplay),
            ("Client", module.ClientDisplay),
            ("Reference client", EmptyDash(module.ClientReference)),
            ("Etat production", module.ProductionStateDisplay),
        });
        // Six rows (132 pt) plus a 24 pt gap, the same spacing as the checklist identification
        // table.
        y += 156;

        DrawSectionTitle(gfx, "Ticket SAV", 42, y, width - 84, muted, accent, fonts);
        y += 34;
        DrawInfoTable(gfx, 42, y, width - 84, fonts, border, new[]
        {
            ("Statut", ticket.Statut),
            ("Motif", EmptyDash(ticket.Motif)),
            ("Technicien", ticket.TechnicienDisplay),
            ("Date creation", ticket.DateCreationDisplay),
            ("Date cloture", ticket.DateClotureDisplay),
        });
        // Five 22 pt rows take 110 pt, plus a 22 pt gap.
        y += 132;

        DrawSectionTitle(gfx, "Diagnostic et action", 42, y, width - 84, muted, accent, fonts);
        y += 34;
        DrawInfoTable(gfx, 42, y, width - 84, fonts, border, new[]
        {
            ("Description", EmptyDash(ticket.Description)),
            ("Diagnostic", EmptyDash(ticket.Diagnostic)),
            ("Action realisee", EmptyDash(ticket.ActionRealisee)),
            ("Resultat", ticket.Statut),
        });
        // Four rows (88 pt) plus a 24 pt gap.
        y += 112;

        DrawSectionTitle(gfx, "Validation", 42, y, width - 84, muted, accent, fonts);
        y += 34;
        DrawInfoTable(gfx, 42, y, width - 84, fonts, border, new[]
        {
            ("Date generation rapport", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
            ("Signature / Validation atelier", string.Empty),
            ("Commentaire production", EmptyDash(module.CommentaireProduction)),
        }, multilineLastRow: true);

        gfx.DrawLine(new XPen(border), 42, page.Height.Point - 50, width - 42, page.Height.Point - 50);
        gfx.DrawString(
            $"Audioguide Nomade - Rapport SAV genere le {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
            fonts.Footer,
            XBrushes.DimGray,
            new XRect(42, page.Height.Point - 38, width - 84, 16),
            XStringFormats.Center);

        doc.Save(outputPath);
    }

    /// <summary>
    /// Called by every generator, so the resolver assignment is attempted on each document; an
    /// InvalidOperationException from the assignment is swallowed and generation continues with
    /// whatever resolver is already in place.
    /// </summary>
    internal static void EnsurePdfFonts()
    {
        try
        {
            GlobalFontSettings.FontResolver = new WindowsCertificateFontResolver();
        }
        catch (InvalidOperationException)
        {
            // Resolver deja defini.
        }
    }

    /// <summary>
    /// Draws a 24 pt band: fill first, then a 1.2 pt outline over it, then the title inset 10 pt
    /// from the left. Callers add 34 pt after it, leaving a 10 pt gap above the content.
    /// </summary>
    private static void DrawSectionTitle(XGraphics gfx, string title, double x, double y, double width, XColor background, XColor accent, CertificateFonts fonts)
    {
        gfx.DrawRectangle(new XSolidBrush(background), x, y, width, 24);
        gfx.DrawRectangle(new XPen(accent, 1.2), x, y, width, 24);
        gfx.DrawString(title, fonts.Section, new XSolidBrush(accent), new XRect(x + 10, y + 4, width - 20, 18), XStringFormats.TopLeft);
    }

    /// <summary>
    /// Draws label/value rows top to bottom starting at y and returns nothing, so callers must
    /// advance their own y by the table height. Each row is 22 pt except, when multilineLastRow is
    /// set, the last row, which is 58 pt; an empty row list draws nothing.
    /// </summary>
    private static void DrawInfoTable(XGraphics gfx, double x, double y, double width, CertificateFonts fonts, XColor border, IReadOnlyList<(string Label, string Value)> rows, bool multilineLastRow = false)
    {
        // The label column is 34% of the width, capped at 170 pt: a 330 pt table gets 112.2 pt,
        // while a full-width table of about 511 pt is capped at 170.
        double col1 = Math.Min(170, width * 0.34);
        double rowHeight = 22;
        double currentY = y;
        for (int i = 0; i < rows.Count; i++)
        {
            // Only the height changes for the tall row; its text is still drawn once from the
            // top-left of the cell.
            double rowH = multilineLastRow && i == rows.Count - 1 ? 58 : rowHeight;
            gfx.DrawRectangle(new XPen(border), x, currentY, width, rowH);
            gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(245, 247, 250)), x, currentY, col1, rowH);
            gfx.DrawLine(new XPen(border), x + col1, currentY, x + col1, currentY + rowH);

            // Both texts are inset 8 pt horizontally and 5 pt from the row top, inside a box 8 pt
            // shorter than the row.
            gfx.DrawString(rows[i].Label, fonts.Label, XBrushes.Black, new XRect(x + 8, currentY + 5, col1 - 16, rowH - 8), XStringFormats.TopLeft);
            gfx.DrawString(rows[i].Value, fonts.Value, XBrushes.Black, new XRect(x + col1 + 8, currentY + 5, width - col1 - 16, rowH - 8), XStringFormats.TopLeft);

            currentY += rowH;
        }
    }

    /// <summary>
    /// Places items on a grid of equal-width columns and 24 pt rows. The height used is ceil(count
    /// / columns) × 24, which callers must add to y themselves.
    /// </summary>
    private static void DrawCheckGrid(XGraphics gfx, double x, double y, double width, CertificateFonts fonts, IReadOnlyList<string> items, int columns = 2)
    {
        double colWidth = width / columns;
        double rowHeight = 24;

        for (int i = 0; i < items.Count; i++)
        {
            // Integer division and remainder give the cell: with two columns, item 5 (SOS) lands
            // in row 2, column 1.
            int row = i / columns;
            int column = i % columns;
            double itemX = x + column * colWidth;
            double itemY = y + row * rowHeight;
            DrawCheckItem(gfx, itemX, itemY, colWidth, fonts, items[i]);
        }
    }

    private static void DrawCheckItem(XGraphics gfx, double x, double y, double width, CertificateFonts fonts, string label)
    {
        // The 12 pt square checkbox is offset 2 pt right and 3 pt down inside the cell, and the
        // label starts 22 pt from the cell's left edge.
        gfx.DrawRectangle(XPens.Black, x + 2, y + 3, 12, 12);
        gfx.DrawString(label, fonts.Value, XBrushes.Black, new XRect(x + 22, y + 1, width - 24, 18), XStringFormats.TopLeft);
    }

    private static void DrawCommentLines(XGraphics gfx, double x, double y, double width, int lines, XColor border)
    {
        var pen = new XPen(border);
        for (int i = 0; i < lines; i++)
        {
            double lineY = y + i * 22 + 18;
            gfx.DrawLine(pen, x, lineY, x + width, lineY);
        }
    }

    private static void DrawValidationBlock(XGraphics gfx, double x, double y, double width, CertificateFonts fonts, XColor border)
    {
        double cellWidth = width / 3;
        string[] labels = { "Technicien", "Date", "Signature" };

        for (int i = 0; i < labels.Length; i++)
        {
            double cellX = x + i * cellWidth;
            gfx.DrawString(labels[i], fonts.Label, XBrushes.Black, new XRect(cellX, y, cellWidth - 12, 18), XStringFormats.TopLeft);
            // Each line stops 16 pt short of its cell's right edge, leaving a visible gap between
            // the three lines.
            gfx.DrawLine(new XPen(border), cellX, y + 42, cellX + cellWidth - 16, y + 42);
        }
    }

    /// <summary>
    /// Renders the QR code as vector squares rather than an image: the payload is encoded with
    /// QRCoder and each dark module is drawn as its own rectangle inside a white square of the
    /// given size.
    /// </summary>
    private static void DrawQrCode(XGraphics gfx, ModuleFleetModel module, double x, double y, double size)
    {
        // The payload is three KEY=value lines joined with a newline; a null IMEI gives an empty
        // value after "IMEI=".
        string payload = string.Join('\n',
            $"IMEI={module.Imei}",
            $"NUMERO_SERIE={module.NumeroSerieDisplay}",
            $"NOM_MODULE={module.DisplayName}");

        using var generator = new QRCodeGenerator();
        using QRCodeData data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
        var matrix = data.ModuleMatrix;
        int modules = matrix.Count;
        // Four extra cells of margin are reserved on each side of the module matrix when computing
        // cell size.
        int quietZone = 4;
        int totalModules = modules + quietZone * 2;
        // The cell size fits the matrix plus both margins into the square: a 33-row matrix gives
        // 33 + 8 = 41 cells, so each cell is 128 / 41 ≈ 3.12 pt and the drawing starts 4 cells (≈
        // 12.5 pt) in.
        double cell = size / totalModules;
        double offset = quietZone * cell;

        gfx.DrawRectangle(XBrushes.White, x, y, size, size);
        gfx.DrawRectangle(XPens.LightGray, x, y, size, size);

        for (int row = 0; row < modules; row++)
        {
            for (int col = 0; col < matrix[row].Count; col++)
            {
                if (!matrix[row][col])
                {
                    continue;
                }

                // Each square is 0.1 pt larger than the cell so neighbouring dark cells overlap
                // slightly instead of leaving thin seams between them.
                gfx.DrawRectangle(
                    XBrushes.Black,
                    x + offset + col * cell,
                    y + offset + row * cell,
                    cell + 0.1,
                    cell + 0.1);
            }
        }
    }

    /// <summary>
    /// Fonts for one document, all from a single family in regular or bold; constructing it
    /// requires the font resolver to be installed already.
    /// </summary>
    private sealed class CertificateFonts
    {
        public XFont Header { get; } = new("Segoe UI", 18, XFontStyleEx.Bold);
        public XFont SubHeader { get; } = new("Segoe UI", 12, XFontStyleEx.Regular);
        public XFont Section { get; } = new("Segoe UI", 10, XFontStyleEx.Bold);
        public XFont Label { get; } = new("Segoe UI", 8.5, XFontStyleEx.Bold);
        public XFont Value { get; } = new("Segoe UI", 8.5, XFontStyleEx.Regular);
        public XFont SmallBold { get; } = new("Segoe UI", 8, XFontStyleEx.Bold);
        public XFont Footer { get; } = new("Segoe UI", 8, XFontStyleEx.Regular);
    }

    /// <summary>
    /// Maps every font request to one of two face names and loads the bytes for each from the
    /// system fonts folder.
    /// </summary>
    private sealed class WindowsCertificateFontResolver : IFontResolver, IFontResolverMarker
    {
        private const string RegularFace = "segoe-ui-regular";
        private const string BoldFace = "segoe-ui-bold";

        /// <summary>
        /// The family name is ignored: any family maps to the bold face when bold is asked for and
        /// to the regular face otherwise, and italic is only simulated.
        /// </summary>
        public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            if (!isBold)
            {
                return new FontResolverInfo(RegularFace, mustSimulateBold: false, mustSimulateItalic: isItalic);
            }

            return new FontResolverInfo(BoldFace, mustSimulateBold: false, mustSimulateItalic: isItalic);
        }

        /// <summary>
        /// Reads the whole font file from disk on each call; a missing file surfaces as the
        /// exception from ResolveFontPath.
        /// </summary>
        public byte[] GetFont(string faceName)
        {
            string fontPath = ResolveFontPath(faceName);
            return File.ReadAllBytes(fontPath);
        }

        /// <summary>
        /// Looks for the primary file for the requested face in the system fonts folder, then for a
        /// fallback file of the same weight.
        /// </summary>
        private static string ResolveFontPath(string faceName)
        {
            string fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            string segoePath = faceName == BoldFace
                ? Path.Combine(fonts, "segoeuib.ttf")
                : Path.Combine(fonts, "segoeui.ttf");

            if (File.Exists(segoePath))
            {
                return segoePath;
            }

            string fallbackPath = faceName == BoldFace
                ? Path.Combine(fonts, "arialbd.ttf")
                : Path.Combine(fonts, "arial.ttf");

            if (File.Exists(fallbackPath))
            {
                return fallbackPath;
            }

            // Reached only when neither the primary nor the fallback file exists, which makes PDF
            // generation fail for that face.
            throw new FileNotFoundException("Aucune police Windows compatible trouvee pour generer le certificat PDF.");
        }
    }

    /// <summary>
    /// Returns "-" unless both latitude and longitude are set. Coordinates get six decimals with
    /// invariant formatting, and the precision suffix is added only when present; for example,
    /// 45.1234567, 5.5 and precision 4.56 give "45.123457, 5.500000 (precision 4.6 m)".
    /// </summary>
    private static string FormatGps(ModuleFleetModel module)
    {
        if (!module.Latitude.HasValue || !module.Longitude.HasValue)
        {
            return "-";
        }

        string precision = module.PrecisionGps.HasValue
            ? $" (precision {module.PrecisionGps.Value.ToString("0.#", CultureInfo.InvariantCulture)} m)"
            : string.Empty;

        return $"{module.Latitude.Value.ToString("0.000000", CultureInfo.InvariantCulture)}, {module.Longitude.Value.ToString("0.000000", CultureInfo.InvariantCulture)}{precision}";
    }

    private static string FormatDate(DateTime? value)
    {
        // Values are converted to local time before formatting, so a UTC timestamp late in the
        // evening can show the next calendar day; null gives "-".
        return value.HasValue ? value.Value.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "-";
    }

    /// <summary>
    /// Null, empty and whitespace-only values all become "-", and any other value is trimmed, so
    /// table cells are never blank.
    /// </summary>
    private static string EmptyDash(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
    }

    /// <summary>
    /// EmptyDash runs first, so even a blank input yields "-" rather than an empty name part. The
    /// platform's invalid file-name characters, and then spaces, become underscores: " AB/12 x "
    /// becomes "AB_12_x".
    /// </summary>
    private static string SanitizeFilePart(string value)
    {
        string sanitized = EmptyDash(value);
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            sanitized = sanitized.Replace(c, '_');
        }

        return sanitized.Replace(' ', '_');
    }
}
