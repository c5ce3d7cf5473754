using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using KayakAudioguide.Models;
using KayakAudioguide.Services;

namespace KayakAudioguide
{
    /// <summary>
    /// Advanced alert configuration of one project: tenant, alert profile (active or not) and the
    /// profile's recipients with their escalation order and delay. Recipient edits go to the
    /// database at once. OK saves the project/profile link in the database and the project's
    /// TenantId, TenantCode and AlertProfileCode with ProjectStore.Save before closing; Fermer
    /// leaves the project as it was. Both callers reload the project from disk after the dialog.
    /// </summary>
    public sealed class GestionSecoursAlertesDialog : Form
    {
        private readonly ProjectModel _project;
        private readonly AlertService _alertService;
        private readonly ComboBox _cmbTenant = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox _cmbProfile = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = true };
        private readonly CheckBox _chkActif = new() { Text = "Alertes actives pour ce projet", Checked = true, AutoSize = true, Dock = DockStyle.Fill };
        private readonly DataGridView _grid = new()
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        private readonly Label _lblStatus = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        private bool _loading;

        public GestionSecoursAlertesDialog(ProjectModel project, AlertService alertService)
        {
            _project = project ?? throw new ArgumentNullException(nameof(project));
            _alertService = alertService ?? throw new ArgumentNullException(nameof(alertService));

            Text = "Gestion Secours / Alertes";
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ClientSize = new Size(820, 520);
            MinimumSize = new Size(700, 450);

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 7, Padding = new Padding(10) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            foreach (var h in new[] { 28f, 32f, 32f, 30f, -1f, 40f, 44f })
                root.RowStyles.Add(h < 0 ? new RowStyle(SizeType.Percent, 100f) : new RowStyle(SizeType.Absolute, h));

            var lblProject = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font(Font, FontStyle.Bold),
                Text = $"Projet : {project.Name} | ID : {project.ProjectId}" };
            root.Controls.Add(lblProject, 0, 0);
            root.SetColumnSpan(lblProject, 3);

            root.Controls.Add(FieldLabel("Tenant"), 0, 1);
            root.Controls.Add(_cmbTenant, 1, 1);
            root.Controls.Add(FieldLabel("Profil d'alerte"), 0, 2);
            root.Controls.Add(_cmbProfile, 1, 2);
            var btnCreateProfile = new Button { Text = "Créer le profil du projet", AutoSize = true };
            root.Controls.Add(btnCreateProfile, 2, 2);
            root.Controls.Add(_chkActif, 1, 3);
            root.SetColumnSpan(_chkActif, 2);

            root.Controls.Add(_grid, 0, 4);
            root.SetColumnSpan(_grid, 3);

            var destButtons = new FlowLayoutPanel { Dock = DockStyle.Fill };
            var btnAdd = new Button { Text = "Ajouter", AutoSize = true };
            var btnEdit = new Button { Text = "Modifier", AutoSize = true };
            var btnDelete = new Button { Text = "Supprimer", AutoSize = true };
            destButtons.Controls.AddRange(new Control[] { btnAdd, btnEdit, btnDelete });
            root.Controls.Add(destButtons, 0, 5);
            root.SetColumnSpan(destButtons, 3);

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            var btnClose = new Button { Text = "Fermer", DialogResult = DialogResult.Cancel, AutoSize = true };
            var btnOk = new Button { Text = "OK", AutoSize = true };
            bottom.Controls.Add(btnClose);
            bottom.Controls.Add(btnOk);
            bottom.Controls.Add(_lblStatus);
            _lblStatus.AutoSize = true;
            root.Controls.Add(bottom, 0, 6);
            root.SetColumnSpan(bottom, 3);
            Controls.Add(root);
            AcceptButton = btnOk;
            CancelButton = btnClose;

            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(AlertDestinationModel.OrdreEscalade), HeaderText = "Ordre", FillWeight = 10 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(AlertDestinationModel.DelaiApresSec), HeaderText = "Délai (s)", FillWeight = 12 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(AlertDestinationModel.Libelle), HeaderText = "Nom", FillWeight = 30 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(AlertDestinationModel.Destination), HeaderText = "Destination", FillWeight = 28 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(AlertDestinationModel.TypeNotification), HeaderText = "Canal", FillWeight = 10 });
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = nameof(AlertDestinationModel.Actif), HeaderText = "Actif", FillWeight = 10 });
            _grid.AutoGenerateColumns = false;

            _cmbProfile.Format += (_, e) => e.Value = e.ListItem is AlertProfileModel p
                ? $"{p.Code} - {p.Name}{(p.Actif ? "" : " (inactif)")}"
                : "(aucun profil)";
            _cmbTenant.SelectedIndexChanged += (_, _) => { if (!_loading) Run(LoadProfiles); };
            _cmbProfile.SelectedIndexChanged += (_, _) => { if (!_loading) Run(LoadDestinations); };
            btnCreateProfile.Click += (_, _) => Run(CreateProfile);
            btnAdd.Click += (_, _) => Run(() => EditDestination(null));
            btnEdit.Click += (_, _) => Run(() => EditDestination(SelectedDestination ?? throw new InvalidOperationException("Sélectionne un destinataire à modifier.")));
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Run(() => EditDestination(SelectedDestination)); };
            btnDelete.Click += (_, _) => Run(DeleteDestination);
            btnOk.Click += (_, _) => Run(SaveAndClose);
            Load += (_, _) => Run(LoadTenants);
        }

        private TenantModel? SelectedTenant => _cmbTenant.SelectedItem as TenantModel;
        private AlertProfileModel? SelectedProfile => _cmbProfile.SelectedItem as AlertProfileModel;
        private AlertDestinationModel? SelectedDestination => _grid.CurrentRow?.DataBoundItem as AlertDestinationModel;

        private static Label FieldLabel(string text) => new() { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };

        private void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Gestion Secours / Alertes", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Selects the project's tenant by TenantId, else by TenantCode, else "DEFAULT".
        /// </summary>
        private void LoadTenants()
        {
            var tenants = _alertService.GetTenants();
            var code = string.IsNullOrWhiteSpace(_project.TenantCode) ? "DEFAULT" : _project.TenantCode;
            var current = tenants.FirstOrDefault(t => _project.TenantId.HasValue && t.Id == _project.TenantId.Value)
                ?? tenants.FirstOrDefault(t => string.Equals(t.Code, code, StringComparison.OrdinalIgnoreCase));
            if (current is null && !string.IsNullOrWhiteSpace(_project.TenantCode))
            {
                // An inactive tenant is not listed by GetTenants but stays selectable for its project.
                current = _alertService.GetTenantByCode(_project.TenantCode);
                if (current is not null)
                    tenants.Add(current);
            }

            _loading = true;
            _cmbTenant.Items.Clear();
            _cmbTenant.Items.AddRange(tenants.Cast<object>().ToArray());
            _cmbTenant.SelectedItem = current;
            _loading = false;
            LoadProfiles();
        }

        /// <summary>
        /// Preselects the profile of the project's saved config for this tenant, else the profile
        /// whose code is the project's AlertProfileCode.
        /// </summary>
        private void LoadProfiles()
        {
            _loading = true;
            _cmbProfile.Items.Clear();
            _cmbProfile.Items.Add("(aucun profil)");
            var tenant = SelectedTenant;
            if (tenant is not null)
            {
                var profiles = _alertService.GetAlertProfiles(tenant.Id);
                _cmbProfile.Items.AddRange(profiles.Cast<object>().ToArray());
                var config = _alertService.GetProjectAlertConfig(tenant.Id, _project.ProjectId);
                _chkActif.Checked = config?.Actif ?? true;
                _cmbProfile.SelectedItem = profiles.FirstOrDefault(p => config?.AlertProfileId == p.Id)
                    ?? profiles.FirstOrDefault(p => string.Equals(p.Code, _project.AlertProfileCode, StringComparison.OrdinalIgnoreCase));
            }

            if (_cmbProfile.SelectedIndex < 0)
                _cmbProfile.SelectedIndex = 0;
            _loading = false;
            LoadDestinations();
        }

        private void LoadDestinations()
        {
            var tenant = SelectedTenant;
            var profile = SelectedProfile;
            var rows = tenant is null || profile is null
                ? new List<AlertDestinationModel>()
                : _alertService.GetAlertDestinatairesByProfileId(tenant.Id, profile.Id);
            _grid.DataSource = rows;
            _lblStatus.Text = tenant is null ? "Aucun tenant sélectionné."
                : profile is null ? "Aucun profil d'alerte sélectionné."
                : $"{rows.Count} destinataire(s) dans le profil {profile.Code}.";
        }

        private void CreateProfile()
        {
            var tenant = SelectedTenant ?? throw new InvalidOperationException("Sélectionne un tenant.");
            var profileId = _alertService.CreateProfileForProject(tenant.Id, _project.ProjectId, _project.Name);
            LoadProfiles();
            _cmbProfile.SelectedItem = _cmbProfile.Items.OfType<AlertProfileModel>().FirstOrDefault(p => p.Id == profileId);
        }

        private void EditDestination(AlertDestinationModel? existing)
        {
            var tenant = SelectedTenant ?? throw new InvalidOperationException("Sélectionne un tenant.");
            var profile = SelectedProfile ?? throw new InvalidOperationException("Sélectionne ou crée d'abord un profil d'alerte.");
            var rows = (_grid.DataSource as List<AlertDestinationModel>) ?? new List<AlertDestinationModel>();
            var model = existing ?? new AlertDestinationModel
            {
                OrdreEscalade = rows.Count == 0 ? 1 : rows.Max(r => r.OrdreEscalade) + 1,
                Actif = true
            };
            if (!DestinationEditor.Edit(this, model))
                return;

            model.TenantId = tenant.Id;
            model.AlertProfileId = profile.Id;
            model.AlertProfileCode = profile.Code;
            _alertService.SaveAlertDestinataire(model);
            LoadDestinations();
        }

        private void DeleteDestination()
        {
            var selected = SelectedDestination ?? throw new InvalidOperationException("Sélectionne un destinataire à supprimer.");
            if (MessageBox.Show(this, $"Supprimer le destinataire {selected.Libelle ?? selected.Destination} ?", "Supprimer destinataire",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            _alertService.DeleteAlertDestinataire(selected.Id);
            LoadDestinations();
        }

        private void SaveAndClose()
        {
            var tenant = SelectedTenant ?? throw new InvalidOperationException("Sélectionne un tenant.");
            var profile = SelectedProfile;
            _alertService.SaveProjectAlertConfig(tenant.Id, _project.ProjectId, _project.Name, profile?.Id, _chkActif.Checked);

            _project.TenantId = tenant.Id;
            _project.TenantCode = tenant.Code;
            _project.AlertProfileCode = profile?.Code;
            ProjectStore.Save(_project);

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Small modal editor for one recipient. An SMS destination is normalised to +digits
        /// (spaces, dots and dashes removed, a leading 00 becomes +, a leading 0 becomes +33).
        /// </summary>
        private static class DestinationEditor
        {
            public static bool Edit(IWin32Window owner, AlertDestinationModel model)
            {
                using var form = new Form
                {
                    Text = "Destinataire secours", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                    MinimizeBox = false, MaximizeBox = false, ClientSize = new Size(420, 260)
                };
                var txtName = new TextBox { Dock = DockStyle.Fill, Text = model.Libelle ?? "" };
                var txtDest = new TextBox { Dock = DockStyle.Fill, Text = model.Destination ?? "" };
                var cmbChannel = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
                cmbChannel.Items.Add("SMS");
                if (!string.IsNullOrWhiteSpace(model.TypeNotification) && !cmbChannel.Items.Contains(model.TypeNotification))
                    cmbChannel.Items.Add(model.TypeNotification);
                cmbChannel.SelectedItem = string.IsNullOrWhiteSpace(model.TypeNotification) ? "SMS" : model.TypeNotification;
                var numOrder = new NumericUpDown { Minimum = 1, Maximum = 1000, Value = Math.Clamp(model.OrdreEscalade, 1, 1000) };
                var numDelay = new NumericUpDown { Minimum = 0, Maximum = 86400, Value = Math.Clamp(model.DelaiApresSec, 0, 86400) };
                var chkActif = new CheckBox { Text = "Actif", Checked = model.Actif, AutoSize = true };
                var btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK };
                var btnCancel = new Button { Text = "Annuler", DialogResult = DialogResult.Cancel };

                var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 7, Padding = new Padding(10) };
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140f));
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                var fields = new (string, Control)[]
                {
                    ("Nom / Libellé", txtName), ("Téléphone / destination", txtDest), ("Canal", cmbChannel),
                    ("Ordre d'escalade", numOrder), ("Délai après (s)", numDelay), ("", chkActif)
                };
                for (int i = 0; i < fields.Length; i++)
                {
                    root.Controls.Add(FieldLabel(fields[i].Item1), 0, i);
                    root.Controls.Add(fields[i].Item2, 1, i);
                }
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                buttons.Controls.Add(btnCancel);
                buttons.Controls.Add(btnOk);
                root.Controls.Add(buttons, 0, 6);
                root.SetColumnSpan(buttons, 2);
                form.Controls.Add(root);
                form.AcceptButton = btnOk;
                form.CancelButton = btnCancel;

                string channel = "SMS", destination = "";
                btnOk.Click += (_, _) =>
                {
                    channel = cmbChannel.SelectedItem?.ToString() ?? "SMS";
                    destination = txtDest.Text.Trim();
                    if (channel == "SMS")
                    {
                        destination = Regex.Replace(destination, @"[\s\.\-_/()]", "");
                        if (destination.StartsWith("00", StringComparison.Ordinal))
                            destination = "+" + destination.Substring(2);
                        else if (destination.StartsWith("0", StringComparison.Ordinal))
                            destination = "+33" + destination.Substring(1);
                    }

                    string? error = string.IsNullOrWhiteSpace(txtName.Text) || destination.Length == 0 ? "Nom et destination sont obligatoires."
                        : channel == "SMS" && !Regex.IsMatch(destination, @"^\+\d{8,15}$") ? "Numéro de téléphone invalide (format +33612345678)."
                        : null;
                    if (error is not null)
                    {
                        MessageBox.Show(form, error, "Destinataire secours", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        form.DialogResult = DialogResult.None;
                    }
                };

                if (form.ShowDialog(owner) != DialogResult.OK)
                    return false;

                model.Libelle = txtName.Text.Trim();
                model.Destination = destination;
                model.TypeNotification = channel;
                model.OrdreEscalade = (int)numOrder.Value;
                model.DelaiApresSec = (int)numDelay.Value;
                model.Actif = chkActif.Checked;
                return true;
            }
        }
    }
}
