/*
 * Tests the acceptance checklist form and the export service that summarises and writes the same
 * checklist. The form test runs on the shared UI thread through Ui.Sta, and it switches to the
 * admin role before building the form. The finally block puts the client role back, so later tests
 * start in client mode. The other tests call the service directly: ComputeSummary, then Excel and
 * PDF files that are read back with MiniExcel and PdfSharp.
 */
using KayakAudioguide.Forms;
using KayakAudioguide.Models;
using KayakAudioguide.Services;
using MiniExcelLibs;
using PdfSharp.Pdf.IO;

namespace KayakAudioguide.Tests;

public class RecetteTests : TestFolder
{
    /// <summary>
    /// Builds one checklist row; the comment defaults to empty because most cases only need a
    /// section, a test and a result.
    /// </summary>
    private static RecetteV1TestItem Item(string section, string test, string resultat, string commentaire = "") =>
        new() { Section = section, Test = test, Resultat = resultat, Commentaire = commentaire };

    [Fact]
    public void Form_summary_follows_the_results_marked_in_the_grid_and_reset_clears_them()
    {
        Ui.Sta(() =>
        {
            ApplicationRoleService.SwitchToAdmin();
            try
            {
                using var form = new RecetteV1Form();
                form.Show();
                // The grid sits two levels down in the form's controls; Single fails as soon as
                // the layout holds a second grid.
                var grid = form.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<DataGridView>().Single();
                // The label order comes from the control tree, and the next assertions rely on it
                // being passed, rate, validated.
                var labels = form.Controls[0].Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<Label>().ToList();
                Assert.Equal(63, grid.Rows.Count);

                grid.Rows[0].Cells[2].Value = "PASS";
                grid.Rows[1].Cells[2].Value = "FAIL";
                // One PASS out of 63 gives 1.59 %, which is shown as 2 %, so the label rounds. The
                // FAIL row adds nothing to the passed count.
                Assert.Equal(["Tests reussis : 1 / 63", "Taux reussite : 2 %", "Version validee : NON"], labels.Select(l => l.Text));

                // The timer is armed before the click because the confirmation box is modal and
                // PerformClick only returns once it closes.
                Ui.AnswerMessageBoxes(DialogResult.Yes);
                form.Controls[0].Controls[1].Controls.OfType<Button>().Single(b => b.Text == "Reinitialiser").PerformClick();
                // Reset leaves an empty string in each result cell, not null, so the comparison
                // uses "".
                Assert.All(grid.Rows.Cast<DataGridViewRow>(), r => Assert.Equal("", r.Cells[2].Value));
                Assert.Equal("Tests reussis : 0 / 63", labels[0].Text);
            }
            finally { ApplicationRoleService.SwitchToClient(); }
        });
    }

    [Fact]
    public void Summary_validates_only_a_non_empty_list_where_every_test_passed()
    {
        // An empty list gives a zero rate and no validation, with no division by zero.
        Assert.Equal((0, 0, 0.0, false), RecetteV1ExportService.ComputeSummary([]));
        // "pass" counts as a PASS, so the result comparison ignores case.
        Assert.Equal((2, 2, 100.0, true), RecetteV1ExportService.ComputeSummary([Item("A", "1", "PASS"), Item("A", "2", "pass")]));
        // Two out of three gives 200/3, about 66.67. The service keeps the unrounded value, and
        // only the display rounds it.
        Assert.Equal((2, 3, 200.0 / 3, false), RecetteV1ExportService.ComputeSummary([Item("A", "1", "PASS"), Item("A", "2", "PASS"), Item("A", "3", "")]));
        Assert.False(RecetteV1ExportService.ComputeSummary([Item("A", "1", "PASS"), Item("A", "2", "FAIL")]).Valider);
    }

    [Fact]
    public void Excel_export_reads_back_with_the_items_and_the_summary()
    {
        var path = Path.Combine(Root, "sortie", "recette.xlsx");
        new RecetteV1ExportService().ExportExcel(
            [Item("1. PROJET", "Nouveau", "pass"), Item("1. PROJET", "Import", "FAIL", "MP3 refusé"), Item("2. GPS", "Carte", "")], path);

        var rows = MiniExcel.Query(path, useHeaderRow: true, sheetName: "Recette V1").Cast<IDictionary<string, object>>().ToList();
        // The lowercase "pass" reads back as "PASS", so the export normalises results. Empty
        // comments read back as blank.
        Assert.Equal(["1. PROJET|Nouveau|PASS|", "1. PROJET|Import|FAIL|MP3 refusé", "2. GPS|Carte||"],
            rows.Select(r => $"{r["Section"]}|{r["Test"]}|{r["Resultat"]}|{r["Commentaire"]}"));
        var summary = MiniExcel.Query(path, useHeaderRow: true, sheetName: "Synthese").Cast<IDictionary<string, object>>()
            .ToDictionary(r => (string)r["Indicateur"], r => r["Valeur"]);
        // One PASS out of three rows is 33.3 %, written as "33 %".
        Assert.Equal(new object[] { "1 / 3", "33 %", "NON" }, new[] { "Tests reussis", "Taux reussite", "Version validee" }.Select(k => summary[k]));
    }

    [Fact]
    public void Pdf_export_is_a_pdf_that_breaks_a_long_checklist_onto_more_pages()
    {
        var service = new RecetteV1ExportService();
        var shortPath = Path.Combine(Root, "court.pdf");
        var longPath = Path.Combine(Root, "long.pdf");
        service.ExportPdf([Item("1. PROJET", "Nouveau", "PASS")], shortPath);
        // Comments of up to 240 characters (i % 7 * 40) on 63 rows make the checklist long enough
        // to need extra pages.
        service.ExportPdf(Enumerable.Range(1, 63).Select(i => Item($"Section {i / 10}", "Test " + i, "PASS", new string('x', i % 7 * 40))).ToList(), longPath);

        using var single = PdfReader.Open(shortPath, PdfDocumentOpenMode.Import);
        using var several = PdfReader.Open(longPath, PdfDocumentOpenMode.Import);
        Assert.Equal("Recette V1 Audioguide Nomade", single.Info.Title);
        Assert.Equal(1, single.PageCount);
        Assert.True(several.PageCount > 1);
    }
}
