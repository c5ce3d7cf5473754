/*
 * Hosts a live-tracking control inside a header, content and footer layout and keeps it limited to
 * the session's current project. The constructor builds the layout, creates the tracking control
 * once, then applies the current project. After that, each CurrentProjectChanged event applies it
 * again. With no project open, the control is disabled and its scope is cleared. Otherwise it is
 * enabled and scoped to the project's ID, and the header shows the project's name, ID and folder.
 */
using KayakAudioguide.Controls;
using KayakAudioguide.Core;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace KayakAudioguide.Screens
{
    public sealed class LiveProjetScreen : UserControl, IWizardScreen
    {
        /// <summary>
        /// Read once, when the type is first used; if the named entry is missing, that first use
        /// throws.
        /// </summary>
        private static readonly string LiveSqlConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["DORREZA"].ConnectionString;
        private readonly ProjectSession _session;
        private SuiviTempsReelControl? _liveControl;

        private System.ComponentModel.IContainer? components = null;
        private TableLayoutPanel tlpMain = null!;
        private TableLayoutPanel tlpHeader = null!;
        private TableLayoutPanel tlpContent = null!;
        private TableLayoutPanel tlpFooter = null!;
        private Label lblTitle = null!;
        private Label lblCurrentProject = null!;
        private Label lblStatus = null!;
        private Panel pnlLiveHost = null!;
        private Button btnOtaFirmwareMonitor = null!;

        public LiveProjetScreen(ProjectSession session)
        {
            _session = session;
            InitializeComponent();
            _session.CurrentProjectChanged += Session_CurrentProjectChanged;
            btnOtaFirmwareMonitor.Visible = false;

            // The live control must exist before RefreshProjectInfo runs; otherwise the first
            // refresh skips setting its Enabled state and scope.
            EnsureLiveControl();
            RefreshProjectInfo();

            // Unsubscribes on disposal so the session stops calling RefreshProjectInfo on a
            // disposed screen.
            Disposed += (_, _) => _session.CurrentProjectChanged -= Session_CurrentProjectChanged;
        }

        public Control AsControl() => this;

        private void Session_CurrentProjectChanged(object? sender, EventArgs e)
        {
            RefreshProjectInfo();
        }

        private void EnsureLiveControl()
        {
            if (_liveControl != null)
                return;

            _liveControl = new SuiviTempsReelControl(_session, LiveSqlConnectionString, _session.CurrentProject?.ProjectId, false)
            {
                Dock = DockStyle.Fill
            };
            // Empties the host panel so the live control is its only child.
            pnlLiveHost.Controls.Clear();
            pnlLiveHost.Controls.Add(_liveControl);
        }

        private void RefreshProjectInfo()
        {
            var project = _session.CurrentProject;
            // With no project, the control stays visible but disabled, and a null scope clears any
            // earlier project.
            if (project == null)
            {
                lblCurrentProject.Text = "Projet courant : (aucun)";
                lblStatus.Text = "Aucun projet ouvert. Le Live affiche uniquement les modules du projet en cours.";
                if (_liveControl != null)
                {
                    _liveControl.Enabled = false;
                    _liveControl.SetProjectScope(null);
                }
                return;
            }

            lblCurrentProject.Text = $"Projet courant : {project.Name} | ID: {project.ProjectId} | Dossier: {project.ProjectFolder}";
            lblStatus.Text = "Le live affiche uniquement les modules lies au projet ouvert.";
            if (_liveControl != null)
            {
                _liveControl.Enabled = true;
                _liveControl.SetProjectScope(project.ProjectId);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout: a 76-pixel header, a content row that fills the remaining height, and a 36-pixel
        /// footer.
        /// </summary>
        private void InitializeComponent()
        {
            tlpMain = new TableLayoutPanel();
            tlpHeader = new TableLayoutPanel();
            lblTitle = new Label();
            lblCurrentProject = new Label();
            btnOtaFirmwareMonitor = new Button();
            tlpContent = new TableLayoutPanel();
            pnlLiveHost = new Panel();
            tlpFooter = new TableLayoutPanel();
            lblStatus = new Label();
            tlpMain.SuspendLayout();
            tlpHeader.SuspendLayout();
            tlpContent.SuspendLayout();
            tlpFooter.SuspendLayout();
            SuspendLayout();

            tlpMain.ColumnCount = 1;
            tlpMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpMain.Controls.Add(tlpHeader, 0, 0);
            tlpMain.Controls.Add(tlpContent, 0, 1);
            tlpMain.Controls.Add(tlpFooter, 0, 2);
            tlpMain.Dock = DockStyle.Fill;
            tlpMain.Location = new Point(0, 0);
            tlpMain.Name = "tlpMain";
            tlpMain.Padding = new Padding(12);
            tlpMain.RowCount = 3;
            tlpMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 76F));
            tlpMain.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlpMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            tlpMain.Size = new Size(1455, 820);
            tlpMain.TabIndex = 0;

            tlpHeader.ColumnCount = 2;
            tlpHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
            tlpHeader.Controls.Add(lblTitle, 0, 0);
            tlpHeader.Controls.Add(lblCurrentProject, 0, 1);
            tlpHeader.Controls.Add(btnOtaFirmwareMonitor, 1, 0);
            tlpHeader.Dock = DockStyle.Fill;
            tlpHeader.Location = new Point(12, 12);
            tlpHeader.Margin = new Padding(0);
            tlpHeader.Name = "tlpHeader";
            tlpHeader.RowCount = 2;
            tlpHeader.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            tlpHeader.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlpHeader.Size = new Size(1431, 76);
            tlpHeader.TabIndex = 0;

            lblTitle.Dock = DockStyle.Fill;
            lblTitle.Font = new Font("Segoe UI", 18F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblTitle.Location = new Point(3, 0);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new Size(1245, 42);
            lblTitle.TabIndex = 0;
            lblTitle.Text = "Live modules";
            lblTitle.TextAlign = ContentAlignment.MiddleLeft;

            lblCurrentProject.Dock = DockStyle.Fill;
            lblCurrentProject.Location = new Point(3, 42);
            lblCurrentProject.Name = "lblCurrentProject";
            tlpHeader.SetColumnSpan(lblCurrentProject, 2);
            lblCurrentProject.Size = new Size(1425, 34);
            lblCurrentProject.TabIndex = 1;
            lblCurrentProject.Text = "Projet courant : (aucun)";
            lblCurrentProject.TextAlign = ContentAlignment.MiddleLeft;

            btnOtaFirmwareMonitor.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnOtaFirmwareMonitor.AutoSize = true;
            btnOtaFirmwareMonitor.Location = new Point(1267, 8);
            btnOtaFirmwareMonitor.Margin = new Padding(3, 8, 3, 3);
            btnOtaFirmwareMonitor.Name = "btnOtaFirmwareMonitor";
            btnOtaFirmwareMonitor.Size = new Size(158, 25);
            btnOtaFirmwareMonitor.TabIndex = 2;
            btnOtaFirmwareMonitor.Text = "Suivi OTA firmware";
            btnOtaFirmwareMonitor.UseVisualStyleBackColor = true;

            tlpContent.ColumnCount = 1;
            tlpContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpContent.Controls.Add(pnlLiveHost, 0, 0);
            tlpContent.Dock = DockStyle.Fill;
            tlpContent.Location = new Point(12, 88);
            tlpContent.Margin = new Padding(0);
            tlpContent.Name = "tlpContent";
            tlpContent.RowCount = 1;
            tlpContent.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlpContent.Size = new Size(1431, 684);
            tlpContent.TabIndex = 1;

            pnlLiveHost.BorderStyle = BorderStyle.FixedSingle;
            pnlLiveHost.Dock = DockStyle.Fill;
            pnlLiveHost.Location = new Point(3, 3);
            pnlLiveHost.Name = "pnlLiveHost";
            pnlLiveHost.Size = new Size(1425, 678);
            pnlLiveHost.TabIndex = 0;

            tlpFooter.ColumnCount = 1;
            tlpFooter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpFooter.Controls.Add(lblStatus, 0, 0);
            tlpFooter.Dock = DockStyle.Fill;
            tlpFooter.Location = new Point(12, 772);
            tlpFooter.Margin = new Padding(0);
            tlpFooter.Name = "tlpFooter";
            tlpFooter.RowCount = 1;
            tlpFooter.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlpFooter.Size = new Size(1431, 36);
            tlpFooter.TabIndex = 2;

            lblStatus.Dock = DockStyle.Fill;
            lblStatus.ForeColor = Color.DimGray;
            lblStatus.Location = new Point(3, 0);
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new Size(1425, 36);
            lblStatus.TabIndex = 0;
            lblStatus.Text = "Charge un projet pour contextualiser le live.";
            lblStatus.TextAlign = ContentAlignment.MiddleLeft;

            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(tlpMain);
            Name = "LiveProjetScreen";
            Size = new Size(1455, 820);
            tlpMain.ResumeLayout(false);
            tlpHeader.ResumeLayout(false);
            tlpContent.ResumeLayout(false);
            tlpFooter.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
