/*
 * Runs an acceptance checklist for administrators. A binding list is filled with fixed section and
 * test rows, and a grid lets the user pick PASS or FAIL and type a comment. Every committed value
 * change recomputes the three summary labels through RecetteV1ExportService.ComputeSummary. The
 * same list is copied and handed to the export service for PDF and Excel files, drawn page by page
 * for print preview, or cleared by the reset button. A non-admin user gets an empty form that
 * calls EnsureAdmin once it is shown and then closes itself.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using KayakAudioguide.Models;
using KayakAudioguide.Services;

namespace KayakAudioguide.Forms;

public sealed class RecetteV1Form : Form
{
    /// <summary>
    /// Is the one source of rows: the grid binds to it, and the summary, both exports and printing
    /// each work on a ToList copy of it.
    /// </summary>
    private readonly BindingList<RecetteV1TestItem> _items = new();
    private readonly RecetteV1ExportService _exportService = new();
    private readonly DataGridView _grid = new();
    private readonly Label _lblTests = new();
    private readonly Label _lblRate = new();
    private readonly Label _lblValidated = new();
    private readonly Button _btnPdf = new();
    private readonly Button _btnExcel = new();
    private readonly Button _btnPrint = new();
    private readonly Button _btnReset = new();
    // Bold font of PASS/FAIL cells, made once rather than on every repaint.
    private Font? _boldGridFont;

    public RecetteV1Form()
    {
        // For a non-admin, the constructor returns before BuildUi, so the form has no controls.
        // The admin check and Close run from the Shown handler rather than the constructor.
        if (!ApplicationRoleService.IsAdmin)
        {
            Text = "Recette V1 Audioguide Nomade";
            Shown += (_, _) =>
            {
                ApplicationRoleService.EnsureAdmin(this);
                Close();
            };
            return;
        }

        Text = "Recette V1 Audioguide Nomade";
        StartPosition = FormStartPosition.CenterParent;
        Width = 1120;
        Height = 760;
        MinimumSize = new Size(900, 620);

        // BuildUi binds the grid to the still-empty list before LoadDefaultItems fills it.
        // UpdateSummary runs last so the labels reflect the freshly loaded rows, none of which has
        // a result yet.
        BuildUi();
        LoadDefaultItems();
        UpdateSummary();
    }

    private void BuildUi()
    {
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(14)
        };
        // Rows are stacked as the title (52), the export and reset buttons (48), the grid taking
        // all remaining height, and the summary strip (58).
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));

        var title = new Label
        {
            Text = "Recette V1 Audioguide Nomade",
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 18F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };
        root.Controls.Add(title, 0, 0);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        _btnPdf.Text = "Export PDF";
        _btnExcel.Text = "Export Excel";
        _btnPrint.Text = "Imprimer";
        _btnReset.Text = "Reinitialiser";
        foreach (var button in new[] { _btnPdf, _btnExcel, _btnPrint, _btnReset })
        {
            button.AutoSize = true;
            button.Margin = new Padding(0, 8, 8, 0);
            actions.Controls.Add(button);
        }
        root.Controls.Add(actions, 0, 1);

        _grid.Dock = DockStyle.Fill;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.RowHeadersVisible = false;
        // Turned off so the grid shows only the four columns added below, each tied to an item
        // property by DataPropertyName.
        _grid.AutoGenerateColumns = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.DataSource = _items;
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(RecetteV1TestItem.Section),
            HeaderText = "Section",
            FillWeight = 28f,
            ReadOnly = true
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(RecetteV1TestItem.Test),
            HeaderText = "Test",
            FillWeight = 34f,
            ReadOnly = true
        });
        // A result cell can only hold an empty string, PASS or FAIL; the empty choice lets a
        // result be cleared back to blank.
        _grid.Columns.Add(new DataGridViewComboBoxColumn
        {
            DataPropertyName = nameof(RecetteV1TestItem.Resultat),
            HeaderText = "Resultat",
            FillWeight = 12f,
            DataSource = new[] { string.Empty, "PASS", "FAIL" },
            FlatStyle = FlatStyle.Flat
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(RecetteV1TestItem.Commentaire),
            HeaderText = "Commentaire",
            FillWeight = 46f
        });
        _grid.CellValueChanged += (_, _) => UpdateSummary();
        // A combo box choice is not committed until the cell is left, so CellValueChanged would
        // wait until then. Committing on every dirty change makes it fire as soon as a choice is
        // picked, which refreshes the summary at once.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty)
            {
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        };
        _grid.CellFormatting += Grid_CellFormatting;
        root.Controls.Add(_grid, 0, 2);

        var summary = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Padding = new Padding(0, 10, 0, 0)
        };
        // Splits the strip into three equal columns, one per summary label.
        summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));
        ConfigureSummaryLabel(_lblTests);
        ConfigureSummaryLabel(_lblRate);
        ConfigureSummaryLabel(_lblValidated);
        summary.Controls.Add(_lblTests, 0, 0);
        summary.Controls.Add(_lblRate, 1, 0);
        summary.Controls.Add(_lblValidated, 2, 0);
        root.Controls.Add(summary, 0, 3);

        _btnPdf.Click += (_, _) => ExportPdf();
        _btnExcel.Click += (_, _) => ExportExcel();
        _btnPrint.Click += (_, _) => PrintReport();
        _btnReset.Click += (_, _) => ResetResults();

        Controls.Add(root);
    }

    private void LoadDefaultItems()
    {
        // List change events are switched off while 63 rows are added, then ResetBindings raises a
        // single reset so the grid redraws once instead of once per row.
        _items.RaiseListChangedEvents = false;
        _items.Clear();

        AddSection("1. CREATION PROJET", new[]
        {
            "Nouveau projet",
            "Enregistrement",
            "Enregistrer sous",
            "Reouverture projet",
            "Import MP3",
            "Suppression MP3",
            "TTS",
            "AGN Export",
            "AGN Import"
        });
        AddSection("2. PARCOURS GPS", new[]
        {
            "Creation parcours",
            "Affichage carte",
            "Ajout point audio",
            "Modification point audio",
            "Suppression point audio",
            "Declenchement simulation"
        });
        // Tests such as "SOS" and "Hors zone" recur in several sections; rows are told apart only
        // by their Section value. Printing depends on rows of one section being consecutive, which
        // this call order ensures.
        AddSection("3. ALERTES", new[]
        {
            "SOS",
            "Hors zone",
            "Fin de parcours",
            "Profils d'alerte",
            "Destinataires"
        });
        AddSection("4. EXPORT MODULE", new[]
        {
            "Export projet",
            "Detection module",
            "HELLO",
            "Transfert MP3",
            "Transfert JSON",
            "Redemarrage module"
        });
        AddSection("5. FIRMWARE", new[]
        {
            "Demarrage",
            "Lecture GPS",
            "Lecture audio",
            "Hors zone",
            "SOS",
            "Fin de parcours"
        });
        AddSection("6. OTA", new[]
        {
            "Creation version",
            "Depot firmware",
            "Affectation OTA",
            "Telechargement",
            "Installation",
            "SUCCESS",
            "Historique"
        });
        AddSection("7. FLOTTE", new[]
        {
            "Module decouvert",
            "Etat connecte",
            "Batterie",
            "Projet",
            "Firmware",
            "Carte modules"
        });
        AddSection("8. ATELIER", new[]
        {
            "Production",
            "Controle atelier",
            "Certificat",
            "Historique production"
        });
        AddSection("9. SAV", new[]
        {
            "Creation ticket",
            "Diagnostic",
            "Rapport PDF",
            "Cloture"
        });
        AddSection("10. AGN V2", new[]
        {
            "Export",
            "Import",
            "Couverture",
            "Metadonnees",
            "Compatibilite V1"
        });
        AddSection("11. JOURNAL EVENEMENTS", new[]
        {
            "OTA",
            "SAV",
            "Production",
            "Certificat",
            "Export projet"
        });

        _items.RaiseListChangedEvents = true;
        _items.ResetBindings();
    }

    /// <summary>
    /// Adds one row per test name, in the given order, setting only Section and Test so result and
    /// comment start from the item's own defaults.
    /// </summary>
    private void AddSection(string section, IReadOnlyList<string> tests)
    {
        foreach (var test in tests)
        {
            _items.Add(new RecetteV1TestItem
            {
                Section = section,
                Test = test
            });
        }
    }

    private void UpdateSummary()
    {
        // ComputeSummary gets a copy of the rows and returns the passed count, the total, the rate
        // and the validation flag. The 0 format rounds the rate to a whole number, so 98.4 shows
        // as "98 %".
        var (reussis, total, taux, valider) = RecetteV1ExportService.ComputeSummary(_items.ToList());
        _lblTests.Text = $"Tests reussis : {reussis} / {total}";
        _lblRate.Text = $"Taux reussite : {taux:0} %";
        _lblValidated.Text = $"Version validee : {(valider ? "OUI" : "NON")}";
        // Colors the verdict with the same green and red that the grid and the printout use for
        // PASS and FAIL.
        _lblValidated.ForeColor = valider ? Color.FromArgb(22, 101, 52) : Color.FromArgb(185, 28, 28);
    }

    private void ExportPdf()
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Exporter la recette V1 en PDF",
            Filter = "Document PDF (*.pdf)|*.pdf",
            FileName = _exportService.BuildDefaultPdfFileName(),
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            OverwritePrompt = true,
            AddExtension = true,
            DefaultExt = "pdf"
        };
        // Cancelling the dialog leaves without exporting or showing any message.
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Any exception from the export service is caught and shown in a message box, so a failed
        // write leaves the form open with its results unchanged.
        try
        {
            _exportService.ExportPdf(_items.ToList(), dialog.FileName);
            MessageBox.Show("Export PDF termine.", "Recette V1", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Export PDF impossible : " + ex.Message, "Recette V1", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ExportExcel()
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Exporter la recette V1 en Excel",
            Filter = "Classeur Excel (*.xlsx)|*.xlsx",
            FileName = _exportService.BuildDefaultExcelFileName(),
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            OverwritePrompt = true,
            AddExtension = true,
            DefaultExt = "xlsx"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // Follows the same steps as ExportPdf: a copy of the rows goes to the service, and any
            // failure is reported rather than rethrown.
            _exportService.ExportExcel(_items.ToList(), dialog.FileName);
            MessageBox.Show("Export Excel termine.", "Recette V1", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Export Excel impossible : " + ex.Message, "Recette V1", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void PrintReport()
    {
        using var document = new PrintDocument();
        // The copy is taken once so every page draws the same rows. index lives outside the
        // PrintPage handler and persists between pages, which is how each page resumes where the
        // previous one stopped.
        var printItems = _items.ToList();
        var index = 0;
        document.DocumentName = "Recette V1 Audioguide Nomade";
        // Resets the position whenever printing starts, since the preview can render the document
        // again, for example when printing from the preview after it was drawn on screen.
        document.BeginPrint += (_, _) => index = 0;
        document.PrintPage += (_, e) =>
        {
            if (e.Graphics is null)
            {
                return;
            }

            var bounds = e.MarginBounds;
            var y = bounds.Top;
            // Fonts and brushes are created at the start of each page and disposed when the page
            // handler returns.
            using var titleFont = new Font("Segoe UI", 16F, FontStyle.Bold);
            using var sectionFont = new Font("Segoe UI", 9F, FontStyle.Bold);
            using var bodyFont = new Font("Segoe UI", 8F, FontStyle.Regular);
            using var passBrush = new SolidBrush(Color.FromArgb(22, 101, 52));
            using var failBrush = new SolidBrush(Color.FromArgb(185, 28, 28));
            e.Graphics.DrawString("Recette V1 Audioguide Nomade", titleFont, Brushes.Black, bounds.Left, y);
            y += 34;
            // Repeats the title and the current summary label texts at the top of every page, not
            // only the first.
            e.Graphics.DrawString($"{_lblTests.Text}    {_lblRate.Text}    {_lblValidated.Text}", sectionFont, Brushes.Black, bounds.Left, y);
            y += 28;

            // Starts as null on each page, so the first row of a continuation page gets its
            // section heading drawn again.
            string? currentSection = null;
            while (index < printItems.Count)
            {
                var item = printItems[index];
                if (!string.Equals(currentSection, item.Section, StringComparison.Ordinal))
                {
                    currentSection = item.Section;
                    // A heading needs 24 units free and a row needs 18, in the margin bounds'
                    // hundredths of an inch. Breaking leaves index on the current row, so the next
                    // page starts with it.
                    if (y + 24 > bounds.Bottom)
                    {
                        break;
                    }

                    e.Graphics.DrawString(currentSection, sectionFont, Brushes.Black, bounds.Left, y);
                    y += 20;
                }

                if (y + 18 > bounds.Bottom)
                {
                    break;
                }

                // PASS draws green, FAIL draws red, and anything else, including blank, draws dim
                // gray.
                var resultBrush = item.Resultat switch
                {
                    "PASS" => passBrush,
                    "FAIL" => failBrush,
                    _ => Brushes.DimGray
                };
                // Test name, result and comment are drawn at fixed offsets of 16, 300 and 365 from
                // the left margin.
                e.Graphics.DrawString(item.Test, bodyFont, Brushes.Black, bounds.Left + 16, y);
                // A blank or whitespace result prints as "-".
                e.Graphics.DrawString(string.IsNullOrWhiteSpace(item.Resultat) ? "-" : item.Resultat, bodyFont, resultBrush, bounds.Left + 300, y);
                e.Graphics.DrawString(item.Commentaire, bodyFont, Brushes.Black, bounds.Left + 365, y);
                y += 18;
                index++;
            }

            // Setting this to true makes PrintPage run again for another page, which starts at the
            // first row this page did not draw.
            e.HasMorePages = index < printItems.Count;
        };

        using var preview = new PrintPreviewDialog
        {
            Document = document,
            Width = 1000,
            Height = 720,
            StartPosition = FormStartPosition.CenterParent
        };
        // Nothing goes to a printer directly; the pages are rendered inside the preview dialog,
        // and any printing is started from there.
        preview.ShowDialog(this);
    }

    private void ResetResults()
    {
        var answer = MessageBox.Show(
            "Reinitialiser tous les resultats de recette ?",
            "Recette V1",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (answer != DialogResult.Yes)
        {
            return;
        }

        // Clears both the result and the comment of every row, leaving section and test untouched.
        foreach (var item in _items)
        {
            item.Resultat = string.Empty;
            item.Commentaire = string.Empty;
        }

        // Tells the grid to reread every row after the direct property changes.
        _items.ResetBindings();
        // Called explicitly because CellValueChanged fires for grid edits and not for changes made
        // to the items in code.
        UpdateSummary();
    }

    private static void ConfigureSummaryLabel(Label label)
    {
        label.Dock = DockStyle.Fill;
        label.TextAlign = ContentAlignment.MiddleCenter;
        // Each label gets its own bold 11-point font.
        label.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        label.BorderStyle = BorderStyle.FixedSingle;
    }

    private void Grid_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Ignores header rows (negative index) and any index past the current row count.
        if (e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count)
        {
            return;
        }

        // Skips rows whose bound object is not a test item, so formatting never reads from the
        // wrong type.
        if (_grid.Rows[e.RowIndex].DataBoundItem is not RecetteV1TestItem item)
        {
            return;
        }

        // Only the result column is restyled; every other column keeps its default look.
        if (_grid.Columns[e.ColumnIndex].DataPropertyName == nameof(RecetteV1TestItem.Resultat))
        {
            // Falls back to a new style when none is supplied and assigns it back, so the color
            // and font below take effect.
            var style = e.CellStyle ?? new DataGridViewCellStyle();
            if (e.CellStyle is null)
            {
                e.CellStyle = style;
            }

            // Only passed and failed items get a color and the bold font; a blank result keeps the
            // column's normal style.
            if (item.IsPassed)
            {
                style.ForeColor = Color.FromArgb(22, 101, 52);
                style.Font = _boldGridFont ??= new Font(_grid.Font, FontStyle.Bold);
            }
            else if (item.IsFailed)
            {
                style.ForeColor = Color.FromArgb(185, 28, 28);
                style.Font = _boldGridFont ??= new Font(_grid.Font, FontStyle.Bold);
            }
        }
    }
}
