/*
 * Displays one fleet module as a dialog. It has a title label, a 4-by-2 grid of info cards built
 * from the module snapshot, and a read-only grid of that module's OTA assignments. The constructor
 * builds the layout and binds the grid to a BindingList, then loads the OTA history once the form
 * is first shown; the history button reloads it. Renaming saves through the modules repository,
 * re-reads the module, redraws the title and cards, and sets the dialog result to OK. Each async
 * button handler runs through RunAsync, so an exception ends in a message box.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using KayakAudioguide.Models;
using KayakAudioguide.Services;

namespace KayakAudioguide.Forms
{
    internal sealed class ModuleDetailsForm : Form
    {
        private readonly ModulesRepository _modulesRepository;
        private readonly FirmwareVersionsRepository _firmwareRepository;
        /// <summary>
        /// Not readonly because a successful rename swaps in the re-read copy; the title, cards and
        /// map lookup all read from whichever snapshot is held here.
        /// </summary>
        private ModuleFleetModel _module;

        private readonly Label _lblName = new Label();
        private readonly TableLayoutPanel _cardsPanel = new TableLayoutPanel();
        private readonly DataGridView _otaGrid = new DataGridView();
        /// <summary>
        /// Data source of the OTA grid; LoadOtaHistoryAsync refills this same list instead of
        /// rebinding, so the columns set in ConfigureOtaGrid stay attached.
        /// </summary>
        private readonly BindingList<OtaAssignmentMonitorModel> _otaRows = new BindingList<OtaAssignmentMonitorModel>();

        public ModuleDetailsForm(ModuleFleetModel module, ModulesRepository modulesRepository, FirmwareVersionsRepository firmwareRepository)
        {
            _module = module;
            _modulesRepository = modulesRepository;
            _firmwareRepository = firmwareRepository;

            Text = "Details module";
            StartPosition = FormStartPosition.CenterParent;
            Width = 900;
            Height = 650;
            MinimumSize = new System.Drawing.Size(760, 520);

            // _module must already be assigned here, because BuildUi calls RefreshCards and builds
            // the title from it.
            BuildUi();
            ConfigureOtaGrid();

            // Loading on Shown lets the form appear before the repository call completes, and any
            // error box from RunAsync then has a visible owner.
            Shown += async (_, _) =>
            {
                await RunAsync(LoadOtaHistoryAsync);
            };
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
            // Fixed heights for the title, cards and button bar; the percent row gives the OTA
            // grid all remaining height.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 210));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));

            _lblName.Text = $"{_module.DisplayName} - {_module.Imei}";
            _lblName.Dock = DockStyle.Fill;
            _lblName.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Bold);
            _lblName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            root.Controls.Add(_lblName, 0, 0);

            _cardsPanel.Dock = DockStyle.Fill;
            _cardsPanel.ColumnCount = 4;
            _cardsPanel.RowCount = 2;
            _cardsPanel.Padding = new Padding(0, 4, 0, 4);
            // Four 25% columns and two 50% rows give exactly the eight cells that RefreshCards
            // fills by column and row index.
            for (var i = 0; i < 4; i++)
            {
                _cardsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            }
            _cardsPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            _cardsPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            root.Controls.Add(_cardsPanel, 0, 1);
            // Runs only after the column and row styles exist, since each card is placed at an
            // explicit cell.
            RefreshCards();

            root.Controls.Add(_otaGrid, 0, 2);

            // With right-to-left flow the first button added sits at the right edge, so Fermer is
            // rightmost and Renommer module ends up leftmost.
            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft
            };
            var close = new Button { Text = "Fermer", AutoSize = true };
            close.Click += (_, _) => Close();
            var locate = new Button { Text = "Localiser sur carte", AutoSize = true };
            locate.Click += (_, _) => LocateOnMap();
            var history = new Button { Text = "Historique OTA", AutoSize = true };
            history.Click += async (_, _) => await RunAsync(LoadOtaHistoryAsync);
            var rename = new Button { Text = "Renommer module", AutoSize = true };
            rename.Click += async (_, _) => await RunAsync(RenameModuleAsync);
            actions.Controls.Add(close);
            actions.Controls.Add(locate);
            actions.Controls.Add(history);
            actions.Controls.Add(rename);
            root.Controls.Add(actions, 0, 3);

            Controls.Add(root);
        }

        private void ConfigureOtaGrid()
        {
            _otaGrid.Dock = DockStyle.Fill;
            _otaGrid.ReadOnly = true;
            _otaGrid.AllowUserToAddRows = false;
            _otaGrid.AllowUserToDeleteRows = false;
            _otaGrid.RowHeadersVisible = false;
            // Only the seven columns below are shown. Each is bound through nameof, so renaming a
            // model property breaks the build instead of silently emptying a column.
            _otaGrid.AutoGenerateColumns = false;
            // In Fill mode widths follow FillWeight in proportion. The weights add up to 94, so
            // Firmware gets about 18/94, roughly 19% of the width.
            _otaGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _otaGrid.DataSource = _otaRows;
            _otaGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = nameof(OtaAssignmentMonitorModel.FirmwareCode),
                HeaderText = "Firmware",
                FillWeight = 18
            });
            _otaGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = nameof(OtaAssignmentMonitorModel.Version),
                HeaderText = "Version",
                FillWeight = 12
            });
            _otaGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = nameof(OtaAssignmentMonitorModel.FirmwareVariant),
                HeaderText = "Variante",
                FillWeight = 10
            });
            _otaGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = nameof(OtaAssignmentMonitorModel.Status),
                HeaderText = "Statut",
                FillWeight = 12
            });
            _otaGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = nameof(OtaAssignmentMonitorModel.ProgressText),
                HeaderText = "Progression",
                FillWeight = 10
            });
            // The format string only applies when the bound value is a date; the stored value is
            // shown as is, with no conversion to local time here.
            _otaGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = nameof(OtaAssignmentMonitorModel.RequestedAtUtc),
                HeaderText = "Demande le",
                FillWeight = 16,
                DefaultCellStyle = new DataGridViewCellStyle { Format = "yyyy-MM-dd HH:mm" }
            });
            _otaGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = nameof(OtaAssignmentMonitorModel.CompletedAtUtc),
                HeaderText = "Termine le",
                FillWeight = 16,
                DefaultCellStyle = new DataGridViewCellStyle { Format = "yyyy-MM-dd HH:mm" }
            });
        }

        private void RefreshCards()
        {
            // Old cards are removed first so a second call, after a rename, replaces the eight
            // cells rather than adding more.
            _cardsPanel.Controls.Clear();
            _cardsPanel.Controls.Add(CreateInfoCard("MODULE", _module.DisplayName), 0, 0);
            _cardsPanel.Controls.Add(CreateInfoCard("IMEI", _module.Imei), 1, 0);
            // Trim drops the stray space when either part is empty, e.g. a firmware "1.2" with an
            // empty variant shows "1.2" instead of "1.2 ".
            _cardsPanel.Controls.Add(CreateInfoCard("FIRMWARE", $"{_module.FirmwareDisplay} {_module.VariantDisplay}".Trim()), 2, 0);
            _cardsPanel.Controls.Add(CreateInfoCard("PROJET", _module.ProjectDisplay), 3, 0);
            // Only this card takes a custom colour: light blue when Batterie is -1, white
            // otherwise; the text still comes from BatteryDisplay.
            _cardsPanel.Controls.Add(CreateInfoCard("BATTERIE", _module.BatteryDisplay, _module.Batterie == -1 ? System.Drawing.Color.FromArgb(219, 234, 254) : System.Drawing.Color.White), 0, 1);
            _cardsPanel.Controls.Add(CreateInfoCard("SIGNAL", _module.SignalDisplay), 1, 1);
            _cardsPanel.Controls.Add(CreateInfoCard("DERNIER CONTACT", _module.LastContactRelativeDisplay), 2, 1);
            _cardsPanel.Controls.Add(CreateInfoCard("POSITION", $"{_module.LatitudeDisplay} / {_module.LongitudeDisplay}"), 3, 1);
        }

        /// <summary>
        /// Builds one card with a fixed 28-pixel title row and a value row that fills the rest; a
        /// null backColor gives white.
        /// </summary>
        private static Control CreateInfoCard(string title, string value, System.Drawing.Color? backColor = null)
        {
            var card = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(4),
                Padding = new Padding(10),
                BackColor = backColor ?? System.Drawing.Color.White,
                CellBorderStyle = TableLayoutPanelCellBorderStyle.Single
            };
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            card.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            card.Controls.Add(new Label
            {
                Text = title,
                Dock = DockStyle.Fill,
                ForeColor = System.Drawing.Color.DimGray,
                Font = new System.Drawing.Font("Segoe UI", 8F, System.Drawing.FontStyle.Bold),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            }, 0, 0);
            card.Controls.Add(new Label
            {
                Text = value,
                Dock = DockStyle.Fill,
                Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            }, 0, 1);
            return card;
        }

        /// <summary>
        /// Runs the work of an async event handler; a database failure is shown in a message box
        /// instead of escaping the handler and ending the program.
        /// </summary>
        private async System.Threading.Tasks.Task RunAsync(System.Func<System.Threading.Tasks.Task> action)
        {
            try
            {
                await action();
            }
            catch (System.Exception ex)
            {
                // The box is owned by this form and the exception is not rethrown, so the awaiting
                // event handler returns normally.
                MessageBox.Show(this, ex.Message, "Details module", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private async System.Threading.Tasks.Task LoadOtaHistoryAsync()
        {
            // Loads every assignment and filters here by IMEI, ignoring case, then sorts the
            // newest request first.
            var assignments = await _firmwareRepository.GetOtaAssignmentsAsync();
            var rows = assignments
                .Where(o => string.Equals(o.Imei, _module.Imei, System.StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(o => o.RequestedAtUtc)
                .ToList();
            // With events off, Clear and each Add do not redraw the grid one by one; ResetBindings
            // then sends a single reset so the grid reloads all rows at once.
            _otaRows.RaiseListChangedEvents = false;
            _otaRows.Clear();
            foreach (var row in rows)
            {
                _otaRows.Add(row);
            }
            _otaRows.RaiseListChangedEvents = true;
            _otaRows.ResetBindings();
        }

        private async System.Threading.Tasks.Task RenameModuleAsync()
        {
            using var form = new ModuleRenameForm(_module.Nom, _module.Description);
            // Cancelling leaves the module, the display and this form's DialogResult untouched.
            if (form.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            await _modulesRepository.UpdateModuleIdentityAsync(_module.Imei, form.ModuleName, form.ModuleDescription);
            // Re-reading shows the values as stored. If no module comes back, the old snapshot is
            // kept and the title and cards show the previous name.
            var refreshed = await _modulesRepository.GetModuleByImeiAsync(_module.Imei);
            if (refreshed != null)
            {
                _module = refreshed;
            }
            _lblName.Text = $"{_module.DisplayName} - {_module.Imei}";
            RefreshCards();
            // For a form opened with ShowDialog, setting DialogResult to OK also closes it and
            // reports OK to the caller.
            DialogResult = DialogResult.OK;
        }

        private void LocateOnMap()
        {
            // Both coordinates are required; with either missing, only an information box is shown
            // and no map form is created.
            if (!_module.Latitude.HasValue || !_module.Longitude.HasValue)
            {
                MessageBox.Show("Aucune position GPS disponible pour ce module.", "Localiser", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The using declaration disposes the map form once its modal dialog returns.
            using var form = new ModuleMapForm(_module);
            form.ShowDialog(this);
        }
    }
}
