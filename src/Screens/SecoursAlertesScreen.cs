/*
 * A wizard screen that shows the rescue-alert setup of the session's current project and lets the
 * user add, edit and delete alert recipients through AlertService. Each project change raised by
 * the session goes through RefreshProjectInfo into LoadAlertSummary, which resolves the tenant id,
 * reads the project's alert config and binds its recipients to the grid as AlertDestinationView
 * rows. Adding a recipient first goes through EnsureProjectAlertConfig, which creates a profile
 * and config when none exists. Edits and deletes act on the selected row's model, and each
 * successful write reloads the summary. The nested AlertDestinationDialog collects one recipient
 * and normalizes its phone to a +digits form using SupportedDialCodes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using KayakAudioguide.Core;
using KayakAudioguide.Models;
using KayakAudioguide.Services;

namespace KayakAudioguide.Screens
{
    public sealed partial class SecoursAlertesScreen : UserControl, IWizardScreen
    {
        /// <summary>
        /// Read once, when the type is first used. If the named entry is absent from the
        /// configuration, the indexer yields null and reading ConnectionString throws, so the
        /// screen cannot be constructed at all.
        /// </summary>
        private static readonly string AlertSqlConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["DORREZA"].ConnectionString;

        private readonly ProjectSession _session;
        private readonly AlertService _alertService;

        private Label _lblProject;
        private Label _lblTenant;
        private Label _lblStatus;
        private Button _btnOpenAlertConfig;
        private DataGridView _dgvDestinations;
        private Label _lblAlertState;
        private Button _btnAddDestination;
        private Button _btnEditDestination;
        private Button _btnDeleteDestination;

        /// <summary>
        /// Config last read by LoadAlertSummary or EnsureProjectAlertConfig. It is reset to null
        /// when the project has none or loading fails.
        /// </summary>
        private AlertProjectConfigModel? _currentAlertConfig;
        /// <summary>
        /// Overwritten on every ResolveTenantId call made from the load or ensure paths.
        /// AddDestination reads it right after EnsureProjectAlertConfig has refreshed it.
        /// </summary>
        private int _currentTenantId;

        public SecoursAlertesScreen(ProjectSession session)
        {
            // InitializeComponent must run before the Click wiring below, because it creates the
            // buttons and grid those lines touch.
            _session = session;
            _alertService = new AlertService(AlertSqlConnectionString);
            InitializeComponent();

            _btnOpenAlertConfig.Click += (_, __) => OpenAlertDialog();
            _btnAddDestination.Click += (_, __) => AddDestination();
            _btnEditDestination.Click += (_, __) => EditDestination();
            _btnDeleteDestination.Click += (_, __) => DeleteDestination();

            // Columns are declared before the first RefreshProjectInfo binds data, so the grid
            // never auto-generates columns from AlertDestinationView.
            ConfigureDestinationsGrid();

            _session.CurrentProjectChanged += Session_CurrentProjectChanged;
            RefreshProjectInfo();
            // The session's event holds a delegate to this screen. Unhooking it on dispose stops a
            // closed screen from still reacting to project changes.
            Disposed += (_, __) => _session.CurrentProjectChanged -= Session_CurrentProjectChanged;
        }

        public Control AsControl() => this;

        /// <summary>
        /// Read from the session on each access, so every method sees the project most recently
        /// set, including one replaced by ResolveTenantId or OpenAlertDialog.
        /// </summary>
        private ProjectModel? CurrentProject => _session.CurrentProject;

        private void Session_CurrentProjectChanged(object? sender, EventArgs e)
        {
            RefreshProjectInfo();
        }

        private void RefreshProjectInfo()
        {
            var project = CurrentProject;
            // With no project, every action is disabled and the grid is unbound, which also makes
            // SelectedDestination return null.
            if (project is null)
            {
                _lblProject.Text = "Projet courant : (aucun)";
                _lblTenant.Text = "Tenant : --";
                _lblAlertState.Text = "ProjectId : -- | Alertes actives : --";
                _lblStatus.Text = "Charge un projet pour afficher la configuration secours/alertes.";
                _btnOpenAlertConfig.Enabled = false;
                SetDestinationButtonsEnabled(false);
                _dgvDestinations.DataSource = null;
                return;
            }

            _lblProject.Text = $"Projet : {project.Name} | ID: {project.ProjectId} | Dossier: {project.ProjectFolder}";
            // Shows the same "DEFAULT" fallback that ResolveTenantId uses to look up the tenant
            // when no code is stored.
            _lblTenant.Text = "Tenant : " + (project.TenantCode ?? "DEFAULT");
            _btnOpenAlertConfig.Enabled = true;

            // The destination buttons' enabled state is left to LoadAlertSummary, which decides it
            // from the outcome of the load.
            LoadAlertSummary();
        }

        private void ConfigureDestinationsGrid()
        {
            // Only the three columns below are shown. Their DataPropertyName values match the
            // Name, Phone and Channel properties of AlertDestinationView.
            _dgvDestinations.AutoGenerateColumns = false;
            _dgvDestinations.Columns.Clear();
            // Fill weights 40, 35 and 20 share the width in that ratio: out of 95 units the name
            // column gets about 42 percent.
            _dgvDestinations.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = "Name",
                HeaderText = "Nom",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                FillWeight = 40
            });
            _dgvDestinations.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = "Phone",
                HeaderText = "Téléphone",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                FillWeight = 35
            });
            _dgvDestinations.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = "Channel",
                HeaderText = "Canal",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                FillWeight = 20
            });
        }

        private void LoadAlertSummary()
        {
            var project = CurrentProject;
            if (project is null)
                return;

            try
            {
                // May write the tenant back to the project and the session. If that raises
                // CurrentProjectChanged, the nested reload finds TenantId already set and returns
                // from ResolveTenantId at once.
                var tenantId = ResolveTenantId(project);
                _currentTenantId = tenantId;

                var config = _alertService.GetProjectAlertConfig(tenantId, project.ProjectId);
                // No config yet: the buttons stay enabled on purpose, so that Ajouter can create
                // the profile through EnsureProjectAlertConfig.
                if (config is null)
                {
                    _lblAlertState.Text = "ProjectId : " + project.ProjectId + " | Alertes actives : non configuré";
                    _lblStatus.Text = "Aucun profil secours configuré. Utilise Ajouter pour créer le profil et le premier destinataire.";
                    _currentAlertConfig = null;
                    _dgvDestinations.DataSource = null;
                    SetDestinationButtonsEnabled(true);
                    return;
                }

                _currentAlertConfig = config;
                _lblAlertState.Text = "ProjectId : " + config.ProjectId + " | Alertes actives : " + (config.Actif ? "Oui" : "Non");

                // A config without a profile id has no recipients to list, so an empty list is
                // bound and the status reports zero.
                var destinations = config.AlertProfileId.HasValue
                    ? _alertService.GetAlertDestinatairesByProfileId(tenantId, config.AlertProfileId.Value)
                    : new List<AlertDestinationModel>();

                // Each model is wrapped so the grid shows display-ready text, while
                // SelectedDestination can still reach the underlying model.
                var rows = destinations.Select(d => new AlertDestinationView(d)).ToList();
                _dgvDestinations.DataSource = rows;

                // For example, three rows give "3 destinataire(s) secours configuré(s)."
                _lblStatus.Text = rows.Count == 0
                    ? "Aucun destinataire secours configuré."
                    : $"{rows.Count} destinataire(s) secours configuré(s).";

                SetDestinationButtonsEnabled(true);
            }
            catch (Exception ex)
            {
                _lblAlertState.Text = "ProjectId : " + project.ProjectId + " | Alertes actives : erreur";
                _lblStatus.Text = "Erreur chargement secours/alertes: " + ex.Message;
                _currentAlertConfig = null;
                _dgvDestinations.DataSource = null;
                SetDestinationButtonsEnabled(false);
            }
        }

        private void SetDestinationButtonsEnabled(bool enabled)
        {
            _btnAddDestination.Enabled = enabled;
            _btnEditDestination.Enabled = enabled;
            _btnDeleteDestination.Enabled = enabled;
        }

        private AlertDestinationView? SelectedDestination
        {
            get
            {
                // Null when no row is current or the grid is unbound; the cast also yields null
                // for any other bound type.
                return _dgvDestinations.CurrentRow?.DataBoundItem as AlertDestinationView;
            }
        }

        /// <summary>
        /// Returns a config that has a profile id, creating one if needed. It throws when no
        /// project is loaded or the config still cannot be read after creation.
        /// </summary>
        private AlertProjectConfigModel EnsureProjectAlertConfig()
        {
            var project = CurrentProject ?? throw new InvalidOperationException("Charge un projet d'abord.");
            var tenantId = ResolveTenantId(project);
            _currentTenantId = tenantId;

            var existing = _alertService.GetProjectAlertConfig(tenantId, project.ProjectId);
            // A config that exists but has no profile id is treated like a missing one: a new
            // profile is created and the config is saved with it, marked active.
            if (existing is not null && existing.AlertProfileId.HasValue)
            {
                _currentAlertConfig = existing;
                return existing;
            }

            var profileId = _alertService.CreateProfileForProject(tenantId, project.ProjectId, project.Name);
            _alertService.SaveProjectAlertConfig(tenantId, project.ProjectId, project.Name, profileId, true);

            // The profile's code is copied onto the project and persisted. If the profile is not
            // found in the tenant's list, the project is left unchanged and the method still
            // continues.
            var profile = _alertService.GetAlertProfiles(tenantId).FirstOrDefault(p => p.Id == profileId);
            if (profile is not null)
            {
                project.AlertProfileCode = profile.Code;
                ProjectStore.Save(project);
                _session.SetCurrentProject(project);
            }

            // The config is re-read, not assembled locally, so the caller gets what the service
            // actually stored.
            existing = _alertService.GetProjectAlertConfig(tenantId, project.ProjectId)
                ?? throw new InvalidOperationException("Impossible de créer le profil secours du projet.");

            _currentAlertConfig = existing;
            return existing;
        }

        /// <summary>
        /// A stored positive TenantId is used directly. Otherwise the tenant is looked up by code,
        /// falling back to "DEFAULT" when the code is blank.
        /// </summary>
        private int ResolveTenantId(ProjectModel project)
        {
            if (project.TenantId.HasValue && project.TenantId.Value > 0)
                return project.TenantId.Value;

            var code = string.IsNullOrWhiteSpace(project.TenantCode) ? "DEFAULT" : project.TenantCode!;
            var tenant = _alertService.GetTenantByCode(code);
            // An unknown code is an error rather than a silent default, so callers catch it and
            // show the message.
            if (tenant is null)
                throw new InvalidOperationException("Tenant introuvable : " + code);

            // The resolved id and the service's own code are saved to the project, so the next
            // call takes the fast path above without a lookup.
            project.TenantId = tenant.Id;
            project.TenantCode = tenant.Code;
            ProjectStore.Save(project);
            _session.SetCurrentProject(project);
            return tenant.Id;
        }

        private void AddDestination()
        {
            try
            {
                var config = EnsureProjectAlertConfig();
                if (!config.AlertProfileId.HasValue)
                    throw new InvalidOperationException("Profil secours introuvable.");

                using var dialog = new AlertDestinationDialog();
                // A cancelled dialog returns before anything is written, but the profile may
                // already have been created by EnsureProjectAlertConfig.
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                var model = dialog.ToModel();
                // ToModel only carries the form fields, so the tenant and profile ownership are
                // filled in here from the ensured config.
                model.TenantId = _currentTenantId;
                model.AlertProfileId = config.AlertProfileId.Value;
                _alertService.SaveAlertDestinataire(model);
                LoadAlertSummary();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "Ajouter destinataire secours", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void EditDestination()
        {
            var selected = SelectedDestination;
            if (selected is null)
            {
                System.Windows.Forms.MessageBox.Show("Sélectionne un destinataire secours à modifier.", "Modifier destinataire", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // The dialog is prefilled from the selected recipient's stored model, not from the
                // formatted grid text.
                using var dialog = new AlertDestinationDialog(selected.Model);
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                var model = dialog.ToModel();
                // Id, tenant and profile are copied from the selected row because ToModel builds a
                // fresh model without them. Without this, the save would not be tied to the
                // existing record.
                model.Id = selected.Model.Id;
                model.TenantId = selected.Model.TenantId;
                model.AlertProfileId = selected.Model.AlertProfileId;
                _alertService.SaveAlertDestinataire(model);
                LoadAlertSummary();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "Modifier destinataire secours", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void DeleteDestination()
        {
            var selected = SelectedDestination;
            if (selected is null)
            {
                System.Windows.Forms.MessageBox.Show("Sélectionne un destinataire secours à supprimer.", "Supprimer destinataire", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Only an explicit Yes deletes; closing the confirmation box counts as No.
            if (System.Windows.Forms.MessageBox.Show("Supprimer ce destinataire secours ?", "Supprimer destinataire", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            try
            {
                // Deletion is by recipient id alone. The grid is then reloaded from the service,
                // not edited in place.
                _alertService.DeleteAlertDestinataire(selected.Model.Id);
                LoadAlertSummary();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "Supprimer destinataire secours", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OpenAlertDialog()
        {
            var project = CurrentProject;
            if (project is null)
            {
                System.Windows.Forms.MessageBox.Show("Charge un projet d'abord.", "Secours / Alertes", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // The project is reloaded from its folder so the advanced dialog starts from the
                // saved state rather than from the in-memory copy.
                var currentProject = ProjectStore.Load(project.ProjectFolder);
                _session.SetCurrentProject(currentProject);

                // The result of ShowDialog is ignored: the project is reloaded and the summary
                // refreshed however the dialog was closed.
                using var dialog = new GestionSecoursAlertesDialog(currentProject, _alertService);
                dialog.ShowDialog(this);

                // Reloaded again so that any changes the dialog saved to the project file reach
                // the session.
                var refreshedProject = ProjectStore.Load(currentProject.ProjectFolder);
                _session.SetCurrentProject(refreshedProject);

                _lblStatus.Text = "Configuration Secours / Alertes fermée.";
                LoadAlertSummary();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "Erreur Secours / Alertes", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        /// <summary>
        /// Read-only adapter bound to the grid. Its property names are the DataPropertyName keys
        /// set in ConfigureDestinationsGrid.
        /// </summary>
        private sealed class AlertDestinationView
        {
            public AlertDestinationView(AlertDestinationModel model)
            {
                Model = model;
            }

            public AlertDestinationModel Model { get; }

            /// <summary>
            /// A blank label shows as "(sans nom)"; a filled one is shown trimmed.
            /// </summary>
            public string Name => !string.IsNullOrWhiteSpace(Model.Libelle) ? Model.Libelle!.Trim() : "(sans nom)";
            public string Phone => Model.Destination;
            /// <summary>
            /// A blank notification type is shown as "SMS", the only channel the edit dialog offers
            /// by default.
            /// </summary>
            public string Channel => !string.IsNullOrWhiteSpace(Model.TypeNotification) ? Model.TypeNotification : "SMS";
        }

        private sealed class AlertDestinationDialog : Form
        {
            private readonly TextBox _txtName = new() { Dock = DockStyle.Fill };
            private readonly ComboBox _cmbCountry = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            private readonly TextBox _txtPhone = new() { Dock = DockStyle.Fill };
            private readonly ComboBox _cmbChannel = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            /// <summary>
            /// Ranges are enforced by the controls themselves, so stored values outside them are
            /// clamped when the dialog loads.
            /// </summary>
            private readonly NumericUpDown _numOrder = new() { Dock = DockStyle.Left, Minimum = 1, Maximum = 1000, Value = 1 };
            private readonly NumericUpDown _numDelay = new() { Dock = DockStyle.Left, Minimum = 0, Maximum = 86400, Value = 0 };
            private readonly CheckBox _chkActive = new() { Text = "Actif", Checked = true, AutoSize = true, Dock = DockStyle.Left };
            private readonly Button _btnOk = new() { Text = "OK", DialogResult = DialogResult.OK };
            private readonly Button _btnCancel = new() { Text = "Annuler", DialogResult = DialogResult.Cancel };
            /// <summary>
            /// Set by the OK handler once the phone passes validation, so ToModel reuses that
            /// result instead of normalizing again.
            /// </summary>
            private string? _normalizedPhone;

            public AlertDestinationDialog(AlertDestinationModel? model = null)
            {
                Text = "Destinataire secours";
                StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MinimizeBox = false;
                MaximizeBox = false;
                ClientSize = new Size(460, 285);
                AcceptButton = _btnOk;
                CancelButton = _btnCancel;

                // The combo holds CountryDialCode records and shows each one through its ToString,
                // which returns the label.
                _cmbCountry.Items.AddRange(SupportedDialCodes.Cast<object>().ToArray());
                _cmbCountry.SelectedItem = SupportedDialCodes[0];

                _cmbChannel.Items.AddRange(new object[] { "SMS" });
                _cmbChannel.SelectedIndex = 0;

                if (model is not null)
                {
                    _txtName.Text = model.Libelle ?? string.Empty;
                    _txtPhone.Text = model.Destination;
                    // Selects the stored number's country when one of the listed codes matches,
                    // else the first entry.
                    _cmbCountry.SelectedItem = DetectDialCode(model.Destination) ?? SupportedDialCodes[0];
                    // A stored type other than "SMS" is added to the list so that editing keeps it
                    // instead of silently changing it to SMS.
                    if (!string.IsNullOrWhiteSpace(model.TypeNotification) && !_cmbChannel.Items.Contains(model.TypeNotification))
                        _cmbChannel.Items.Add(model.TypeNotification);
                    _cmbChannel.SelectedItem = string.IsNullOrWhiteSpace(model.TypeNotification) ? "SMS" : model.TypeNotification;
                    // Clamping is needed because assigning a Value outside Minimum..Maximum
                    // throws; a stored order of 0 becomes 1.
                    _numOrder.Value = Math.Clamp(model.OrdreEscalade, (int)_numOrder.Minimum, (int)_numOrder.Maximum);
                    _numDelay.Value = Math.Clamp(model.DelaiApresSec, (int)_numDelay.Minimum, (int)_numDelay.Maximum);
                    _chkActive.Checked = model.Actif;
                }

                _btnOk.Click += (_, __) =>
                {
                    // Only the name is checked here, although the message mentions both fields;
                    // the phone is validated just below.
                    if (string.IsNullOrWhiteSpace(_txtName.Text))
                    {
                        System.Windows.Forms.MessageBox.Show("Nom et téléphone sont obligatoires.", "Destinataire secours", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // The OK button's own DialogResult would close the form; resetting it to
                        // None keeps the dialog open so the user can correct the input.
                        DialogResult = DialogResult.None;
                        return;
                    }

                    _normalizedPhone = NormalizePhoneNumber(_txtPhone.Text, CountryCode);
                    if (_normalizedPhone is null)
                    {
                        System.Windows.Forms.MessageBox.Show("Numéro de téléphone invalide.", "Destinataire secours", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        DialogResult = DialogResult.None;
                    }
                };

                var root = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 2,
                    RowCount = 8,
                    Padding = new Padding(10)
                };
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                // Seven 32-pixel rows hold the fields and the check box, and the eighth, 44 pixels
                // tall, holds the buttons.
                for (var i = 0; i < 7; i++)
                    root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));

                root.Controls.Add(new Label { Text = "Nom / Libellé", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 0);
                root.Controls.Add(_txtName, 1, 0);
                root.Controls.Add(new Label { Text = "Pays / Indicatif", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 1);
                root.Controls.Add(_cmbCountry, 1, 1);
                root.Controls.Add(new Label { Text = "Téléphone", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 2);
                root.Controls.Add(_txtPhone, 1, 2);
                root.Controls.Add(new Label { Text = "Canal", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 3);
                root.Controls.Add(_cmbChannel, 1, 3);
                root.Controls.Add(new Label { Text = "Ordre d'escalade", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 4);
                root.Controls.Add(_numOrder, 1, 4);
                root.Controls.Add(new Label { Text = "Délai après (s)", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 5);
                root.Controls.Add(_numDelay, 1, 5);
                root.Controls.Add(_chkActive, 1, 6);

                // With right-to-left flow, Annuler, added first, sits at the right edge and OK
                // sits to its left.
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                buttons.Controls.Add(_btnCancel);
                buttons.Controls.Add(_btnOk);
                root.SetColumnSpan(buttons, 2);
                root.Controls.Add(buttons, 0, 7);

                Controls.Add(root);
            }

            /// <summary>
            /// The "+33" fallback applies only when no item is selected; the constructor always
            /// selects one.
            /// </summary>
            private string CountryCode => (_cmbCountry.SelectedItem as CountryDialCode)?.Code ?? "+33";

            /// <summary>
            /// Throws if the phone cannot be normalized. That only happens when ToModel is called
            /// without a successful OK validation first.
            /// </summary>
            public AlertDestinationModel ToModel()
            {
                var phone = _normalizedPhone ?? NormalizePhoneNumber(_txtPhone.Text, CountryCode)
                    ?? throw new InvalidOperationException("Numéro de téléphone invalide.");

                return new AlertDestinationModel
                {
                    Libelle = _txtName.Text.Trim(),
                    Destination = phone,
                    TypeNotification = (_cmbChannel.SelectedItem?.ToString() ?? "SMS").Trim(),
                    OrdreEscalade = (int)_numOrder.Value,
                    DelaiApresSec = (int)_numDelay.Value,
                    Actif = _chkActive.Checked
                };
            }
        }

        /// <summary>
        /// Order matters: the first entry is the default country, and NormalizePhoneNumber uses
        /// every code here to spot a number typed with its code but no + or 00.
        /// </summary>
        private static readonly CountryDialCode[] SupportedDialCodes =
        {
            new("France (+33)", "+33"),
            new("Belgique (+32)", "+32"),
            new("Suisse (+41)", "+41"),
            new("Luxembourg (+352)", "+352"),
            new("Espagne (+34)", "+34"),
            new("Italie (+39)", "+39"),
            new("Allemagne (+49)", "+49"),
            new("Pays-Bas (+31)", "+31"),
            new("Portugal (+351)", "+351")
        };

        private sealed record CountryDialCode(string Label, string Code)
        {
            public override string ToString() => Label;
        }

        /// <summary>
        /// Returns "+" followed by 8 to 15 digits, or null. A number typed in national form takes
        /// the selected country's code; one already carrying a code keeps it.
        /// </summary>
        private static string? NormalizePhoneNumber(string input, string countryCode)
        {
            // Removes whitespace, dots, hyphens, underscores, slashes and parentheses; any other
            // character stays and later fails the final pattern.
            var phone = Regex.Replace(input ?? string.Empty, @"[\s\.\-_/()]", string.Empty);
            var normalizedCountryCode = Regex.Replace(countryCode ?? string.Empty, @"[^\d+]", string.Empty);
            // A code given without a plus gains one, so "33" becomes "+33". A blank code becomes
            // "+" alone and is rejected below.
            if (!normalizedCountryCode.StartsWith("+", StringComparison.Ordinal))
                normalizedCountryCode = "+" + normalizedCountryCode;

            if (phone.Length == 0)
                return null;

            if (!Regex.IsMatch(normalizedCountryCode, @"^\+\d+$"))
                return null;

            if (!phone.StartsWith("+", StringComparison.Ordinal))
            {
                // Traces: "0032 470 12 34 56" gives "+32470123456"; "06 12 34 56 78" with "+33"
                // gives "+33612345678".
                if (phone.StartsWith("00", StringComparison.Ordinal))
                    phone = "+" + phone[2..];
                else if (phone.StartsWith("0", StringComparison.Ordinal))
                    phone = normalizedCountryCode + phone[1..];
                else if (SupportedDialCodes.Any(c => phone.StartsWith(c.Code[1..], StringComparison.Ordinal)))
                    phone = "+" + phone;
                else
                    phone = normalizedCountryCode + phone;
            }

            // The digit count includes the country code, so "+33612345678" has 11 digits and
            // passes, while "+3312" is rejected.
            return Regex.IsMatch(phone, @"^\+\d{8,15}$") ? phone : null;
        }

        /// <summary>
        /// Guesses the country of a stored number for the edit dialog. It returns null when no
        /// listed code matches, for example on a national number starting with 0.
        /// </summary>
        private static CountryDialCode? DetectDialCode(string? phone)
        {
            var normalized = Regex.Replace(phone ?? string.Empty, @"[\s\.\-_/()]", string.Empty);
            if (normalized.StartsWith("00", StringComparison.Ordinal))
                normalized = "+" + normalized[2..];

            // Longer codes are tried first, so "+352" and "+351" are tested before the two-digit
            // codes. Digits without a plus also match, so "352621123456" maps to Luxembourg.
            return SupportedDialCodes
                .OrderByDescending(c => c.Code.Length)
                .FirstOrDefault(c => normalized.StartsWith(c.Code, StringComparison.Ordinal)
                    || normalized.StartsWith(c.Code[1..], StringComparison.Ordinal));
        }
    }
}
