/*
 * Shows one OTA assignment row in a read-only dialog. The constructor keeps the row, sizes the
 * window and builds a two-column table of label and text box pairs, plus a multiline error box and
 * buttons to close or copy the binary URL. The fields are read once, when the form is built, and
 * nothing typed here goes back to the row.
 */
using KayakAudioguide.Models;

namespace KayakAudioguide.Forms;

internal sealed class OtaDetailsForm : Form
{
    /// <summary>
    /// Read only by BuildUi; the form never writes to it.
    /// </summary>
    private readonly OtaAssignmentMonitorModel _row;

    public OtaDetailsForm(OtaAssignmentMonitorModel row)
    {
        _row = row;
        Text = "Details OTA";
        StartPosition = FormStartPosition.CenterParent;
        Width = 620;
        Height = 420;
        MinimumSize = new System.Drawing.Size(520, 360);
        BuildUi();
    }

    private void BuildUi()
    {
        // Has twelve rows: rows 0 to 9 are fixed 28-pixel field rows, row 10 stretches so the
        // error box takes the leftover height, and row 11 holds the 42-pixel button bar.
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 12,
            Padding = new Padding(16)
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        for (var i = 0; i < 10; i++)
        {
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
        }
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));

        AddRow(root, 0, "IMEI", _row.Imei);
        // Always shows a dash here; nothing from the row is used for the project.
        AddRow(root, 1, "Projet", "-");
        AddRow(root, 2, "Firmware", _row.FirmwareCode);
        AddRow(root, 3, "Version", _row.Version);
        // A null variant is shown as an empty box rather than passing null to the text box.
        AddRow(root, 4, "Variante", _row.FirmwareVariant ?? string.Empty);
        AddRow(root, 5, "BinUrl", _row.BinUrl);
        AddRow(root, 6, "Progression", _row.ProgressText);
        AddRow(root, 7, "Date demande", FormatDate(_row.RequestedAtUtc));
        AddRow(root, 8, "Date debut", FormatDate(_row.StartedAtUtc));
        AddRow(root, 9, "Date fin", FormatDate(_row.CompletedAtUtc));

        root.Controls.Add(new Label { Text = "Erreur", Dock = DockStyle.Top, TextAlign = System.Drawing.ContentAlignment.TopLeft }, 0, 10);
        root.Controls.Add(new TextBox
        {
            Text = _row.ErrorMessage ?? string.Empty,
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical
        }, 1, 10);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft
        };
        var close = new Button { Text = "Fermer", AutoSize = true };
        close.Click += (_, _) => Close();
        var copy = new Button { Text = "Copier URL", AutoSize = true };
        // Copying is skipped when the URL is empty or whitespace, so the clipboard is left
        // untouched in that case.
        copy.Click += (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(_row.BinUrl))
            {
                Clipboard.SetText(_row.BinUrl);
            }
        };
        // With right-to-left flow, the first control added sits at the right edge, so Fermer ends
        // up rightmost and Copier URL sits to its left.
        buttons.Controls.Add(close);
        buttons.Controls.Add(copy);
        root.Controls.Add(buttons, 0, 11);
        root.SetColumnSpan(buttons, 2);

        Controls.Add(root);
    }

    private static void AddRow(TableLayoutPanel root, int row, string label, string value)
    {
        root.Controls.Add(new Label
        {
            Text = label,
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft
        }, 0, row);
        root.Controls.Add(new TextBox
        {
            Text = value,
            Dock = DockStyle.Fill,
            ReadOnly = true
        }, 1, row);
    }

    /// <summary>
    /// Returns an empty string for a missing date. Otherwise it converts the value to the machine's
    /// local time and prints it as a 24-hour timestamp, so 14:05:09 UTC in a zone one hour ahead
    /// shows as 15:05:09.
    /// </summary>
    private static string FormatDate(DateTime? value)
    {
        if (value is null)
        {
            return string.Empty;
        }

        return value.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
    }
}
