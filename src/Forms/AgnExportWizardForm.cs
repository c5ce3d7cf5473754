/*
 * Runs a four-tab modal wizard that edits a ProjectModel's metadata and cover, checks the project
 * and exports it as an .agn package. The constructor builds the tabs and the button bar, copies
 * the project's values into the fields and sets the initial summary, preview and button states.
 * Moving forward off the metadata tab writes the fields back into the shared project object.
 * Opening the validation tab saves the project, rebuilds its data files and shows a report. Export
 * repeats that preparation, asks for a target path, creates the package, then closes with OK and
 * the path in ExportedAgnPath.
 */
using KayakAudioguide.Models;
using KayakAudioguide.Services;

namespace KayakAudioguide.Forms
{
    public sealed class AgnExportWizardForm : Form
    {
        /// <summary>
        /// The caller's object is changed in place by SaveMetadata and ChooseCover, so edits stay
        /// on it even if the wizard is cancelled.
        /// </summary>
        private readonly ProjectModel _project;
        private readonly AgnPackageService _agnService = new();
        private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
        private readonly Button _btnBack = new() { Text = "< Retour", Width = 110 };
        private readonly Button _btnNext = new() { Text = "Suivant >", Width = 110 };
        private readonly Button _btnExport = new() { Text = "Exporter AGN", Width = 130 };
        private readonly Label _lblSummary = new() { Dock = DockStyle.Fill, AutoSize = false };
        private readonly TextBox _txtAuthor = new() { Dock = DockStyle.Fill };
        private readonly TextBox _txtDescription = new() { Dock = DockStyle.Fill, Multiline = true, Height = 90, ScrollBars = ScrollBars.Vertical };
        private readonly TextBox _txtCategory = new() { Dock = DockStyle.Fill };
        private readonly TextBox _txtTags = new() { Dock = DockStyle.Fill };
        private readonly TextBox _txtVersion = new() { Dock = DockStyle.Fill };
        private readonly PictureBox _coverPreview = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, SizeMode = PictureBoxSizeMode.Zoom };
        private readonly TextBox _txtValidation = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

        /// <summary>
        /// Stays null unless CreateAgnAsync completes, because it is set only after that await.
        /// </summary>
        public string? ExportedAgnPath { get; private set; }

        public AgnExportWizardForm(ProjectModel project)
        {
            _project = project ?? throw new ArgumentNullException(nameof(project));
            Text = "Assistant export AGN";
            Width = 820;
            Height = 620;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;

            // The tabs are added before the bottom-docked button panel, so WinForms docks the
            // panel first and the filled tab control takes only the space left above it.
            BuildTabs();
            BuildButtons();
            LoadProjectValues();
            RefreshSummary();
            RefreshCoverPreview();
            RefreshButtons();
            // The PictureBox does not dispose its image, which keeps the cover file locked.
            Disposed += (_, _) => _coverPreview.Image?.Dispose();
        }

        private void BuildTabs()
        {
            _tabs.TabPages.Add(BuildSummaryPage());
            _tabs.TabPages.Add(BuildMetadataPage());
            _tabs.TabPages.Add(BuildCoverPage());
            _tabs.TabPages.Add(BuildValidationPage());
            // Only forward moves run the step hook, so going back never commits the metadata
            // fields.
            _tabs.Selecting += (_, e) =>
            {
                if (e.TabPageIndex > _tabs.SelectedIndex && !BeforeLeavingCurrentStep())
                    e.Cancel = true;
            };
            _tabs.SelectedIndexChanged += (_, _) =>
            {
                // Index 3 is the validation page. The refresh is not awaited. Any exception,
                // including one thrown before its first await, faults the task, and this
                // continuation shows the message on the UI thread.
                if (_tabs.SelectedIndex == 3)
                    _ = RefreshValidationAsync().ContinueWith(
                        t => _txtValidation.Text = "Validation impossible : " + t.Exception!.GetBaseException().Message,
                        CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
                // Runs at once on every tab change, before any validation finishes.
                RefreshButtons();
            };
            Controls.Add(_tabs);
        }

        private TabPage BuildSummaryPage()
        {
            var page = new TabPage("1. Resume projet");
            _lblSummary.Font = new Font("Segoe UI", 10f);
            _lblSummary.Padding = new Padding(16);
            page.Controls.Add(_lblSummary);
            return page;
        }

        private TabPage BuildMetadataPage()
        {
            var page = new TabPage("2. Metadonnees");
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(16),
                ColumnCount = 2,
                RowCount = 6
            };
            // A fixed 130-pixel label column sits beside a stretching field column. Row 1 is
            // taller for the multiline description, and the sixth, percent-sized row takes the
            // space left below the five fields.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            AddField(grid, 0, "Auteur", _txtAuthor);
            AddField(grid, 1, "Description", _txtDescription);
            AddField(grid, 2, "Categorie", _txtCategory);
            AddField(grid, 3, "Tags", _txtTags);
            AddField(grid, 4, "Version projet", _txtVersion);
            page.Controls.Add(grid);
            return page;
        }

        private TabPage BuildCoverPage()
        {
            var page = new TabPage("3. Couverture");
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(16),
                RowCount = 2
            };
            // A 42-pixel row holds the choose button, and the preview fills the rest of the page.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var choose = new Button { Text = "Choisir image", AutoSize = true };
            choose.Click += (_, _) => ChooseCover();
            layout.Controls.Add(choose, 0, 0);
            layout.Controls.Add(_coverPreview, 0, 1);
            page.Controls.Add(layout);
            return page;
        }

        private TabPage BuildValidationPage()
        {
            var page = new TabPage("4. Validation");
            page.Controls.Add(_txtValidation);
            return page;
        }

        private void BuildButtons()
        {
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                Height = 52,
                Padding = new Padding(8)
            };
            _btnBack.Click += (_, _) =>
            {
                if (_tabs.SelectedIndex > 0)
                    _tabs.SelectedIndex--;
            };
            _btnNext.Click += (_, _) =>
            {
                // Runs the step hook first, and the upper-bound check keeps Next from moving past
                // the last page.
                if (BeforeLeavingCurrentStep() && _tabs.SelectedIndex < _tabs.TabPages.Count - 1)
                    _tabs.SelectedIndex++;
            };
            _btnExport.Click += async (_, _) => await ExportAsync();
            // With right-to-left flow the first control added sits rightmost, so the buttons read
            // Back, Next, Export from left to right.
            panel.Controls.Add(_btnExport);
            panel.Controls.Add(_btnNext);
            panel.Controls.Add(_btnBack);
            Controls.Add(panel);
        }

        private void LoadProjectValues()
        {
            // Null project values show as empty fields. Tags are joined with ", ", a form
            // SaveMetadata splits back apart.
            _txtAuthor.Text = _project.Author ?? "";
            _txtDescription.Text = _project.Description ?? "";
            _txtCategory.Text = _project.Category ?? "";
            _txtTags.Text = _project.Tags == null ? "" : string.Join(", ", _project.Tags);
            _txtVersion.Text = _project.ProjectVersion ?? "";
        }

        private bool BeforeLeavingCurrentStep()
        {
            // Only the metadata tab has anything to commit. Both the Next button and the Selecting
            // handler check the result before moving forward.
            if (_tabs.SelectedIndex == 1)
                SaveMetadata();
            return true;
        }

        private void SaveMetadata()
        {
            // Blank fields are stored as empty strings, not null.
            _project.Author = _txtAuthor.Text.Trim();
            _project.Description = _txtDescription.Text.Trim();
            _project.Category = _txtCategory.Text.Trim();
            _project.ProjectVersion = _txtVersion.Text.Trim();
            // Both commas and semicolons separate tags. For example "Kayak; river, kayak ,," gives
            // "Kayak", "river" and "kayak" after trimming, and the case-insensitive Distinct keeps
            // the first, so the result is ["Kayak", "river"].
            _project.Tags = _txtTags.Text
                .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim())
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private void RefreshSummary()
        {
            // Built only once, from the constructor, so later edits don't change it. A missing
            // end-route or zone object counts as "Non", and SOS shows "Oui" when AlertProfileCode
            // is not blank.
            _lblSummary.Text = $"Nom: {_project.Name}{Environment.NewLine}" +
                               $"Nombre MP3: {_project.Audios.Count}{Environment.NewLine}" +
                               $"Nombre points GPS: {_project.Rules.Count}{Environment.NewLine}" +
                               $"Fin de parcours: {YesNo(_project.EndRouteNotification?.Enabled == true)}{Environment.NewLine}" +
                               $"Hors zone: {YesNo(_project.ZoneSecurity?.Enabled == true)}{Environment.NewLine}" +
                               $"SOS: {YesNo(!string.IsNullOrWhiteSpace(_project.AlertProfileCode))}";
        }

        private async Task RefreshValidationAsync()
        {
            // The fields are committed, the end route normalized and the project saved, and the
            // data files are rebuilt before validation, because ValidateExportAsync reads the
            // project folder rather than the object.
            SaveMetadata();
            AgnProjectFileService.NormalizeEndRouteForProjectSave(_project);
            ProjectStore.Save(_project, true);
            AgnProjectFileService.BuildProjectDataFiles(_project);
            var report = await _agnService.ValidateExportAsync(_project.ProjectFolder);
            // The GPS line comes from the error messages: any error containing "GPS", in any case,
            // gives "Non". The configuration line follows HasBlockingErrors, and the full report
            // comes after.
            _txtValidation.Text =
                $"MP3 valides: {report.Mp3.Valid.Count}{Environment.NewLine}" +
                $"Points GPS valides: {(report.Errors.Any(e => e.Contains("GPS", StringComparison.OrdinalIgnoreCase)) ? "Non" : "Oui")}{Environment.NewLine}" +
                $"Configuration valide: {(report.HasBlockingErrors ? "Non" : "Oui")}{Environment.NewLine}{Environment.NewLine}" +
                report.ToDisplayText("Rapport validation");
            RefreshButtons();
        }

        private void ChooseCover()
        {
            using var dlg = new OpenFileDialog
            {
                Title = "Choisir une image de couverture",
                Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
            };
            // Cancelling the dialog leaves the current cover path and preview as they are.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            _project.CoverImagePath = dlg.FileName;
            RefreshCoverPreview();
        }

        private void RefreshCoverPreview()
        {
            // Image.FromFile keeps the file open while the image lives, so the old image is
            // disposed before it is replaced. A blank or missing path leaves the preview empty,
            // and a file that isn't a readable image makes FromFile throw.
            _coverPreview.Image?.Dispose();
            _coverPreview.Image = null;
            if (!string.IsNullOrWhiteSpace(_project.CoverImagePath) && File.Exists(_project.CoverImagePath))
                _coverPreview.Image = Image.FromFile(_project.CoverImagePath);
        }

        private async Task ExportAsync()
        {
            SaveMetadata();
            // The suggested name is the sanitized project name, "_", then the sanitized version,
            // or a local timestamp in yyyyMMdd-HHmmss form when the version is blank. Name "Lac"
            // and version "1.2" give "Lac_1.2.agn" if SanitizeFileName leaves them unchanged.
            using var sfd = new SaveFileDialog
            {
                Title = "Exporter projet AGN",
                Filter = "Fichier Audioguide (*.agn)|*.agn",
                DefaultExt = "agn",
                AddExtension = true,
                FileName = AgnProjectFileService.SanitizeFileName(_project.Name) + "_" +
                           AgnProjectFileService.SanitizeFileName(string.IsNullOrWhiteSpace(_project.ProjectVersion) ? DateTime.Now.ToString("yyyyMMdd-HHmmss") : _project.ProjectVersion) + ".agn"
            };
            // Cancelling keeps the wizard open, but the metadata was already committed to the
            // project above.
            if (sfd.ShowDialog(this) != DialogResult.OK) return;

            // This is the same preparation as validation, so the package is built from the project
            // as it was just saved to disk.
            AgnProjectFileService.NormalizeEndRouteForProjectSave(_project);
            ProjectStore.Save(_project, true);
            AgnProjectFileService.BuildProjectDataFiles(_project);
            await _agnService.CreateAgnAsync(_project.ProjectFolder, sfd.FileName);
            // If CreateAgnAsync throws, the path is not set and the form stays open.
            ExportedAgnPath = sfd.FileName;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void RefreshButtons()
        {
            // Back is disabled on the first tab and Next on the last, and Export is enabled only
            // on the last (validation) tab.
            _btnBack.Enabled = _tabs.SelectedIndex > 0;
            _btnNext.Enabled = _tabs.SelectedIndex < _tabs.TabPages.Count - 1;
            _btnExport.Enabled = _tabs.SelectedIndex == _tabs.TabPages.Count - 1;
        }

        /// <summary>
        /// Puts a middle-left aligned caption in column 0 and the given control in column 1 of the
        /// same row.
        /// </summary>
        private static void AddField(TableLayoutPanel layout, int row, string label, Control control)
        {
            layout.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
            layout.Controls.Add(control, 1, row);
        }

        private static string YesNo(bool value) => value ? "Oui" : "Non";
    }
}
