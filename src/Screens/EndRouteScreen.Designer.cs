using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace KayakAudioguide.Screens;

partial class EndRouteScreen
{
    private System.ComponentModel.IContainer? components = null;
    private TableLayoutPanel tlpMain;
    private TableLayoutPanel tlpLeft;
    private TableLayoutPanel tlpRecipients;
    private TableLayoutPanel tlpSettings;
    private CheckBox chkEnableEndRoute;
    private DataGridView dgvRecipients;
    private Button btnAddRecipient;
    private Button btnEditRecipient;
    private Button btnDeleteRecipient;
    private NumericUpDown nudRadiusMeters;
    private CheckBox chkTriggerOnce;
    private WebView2 webViewMap;
    private Label lblValidationMessage;
    private Label lblRecipientsTitle;
    private Label lblSettingsTitle;
    private Label lblRadiusMeters;
    private FlowLayoutPanel pnlRecipientButtons;

    private void InitializeComponent()
    {
        tlpMain = new TableLayoutPanel();
        tlpLeft = new TableLayoutPanel();
        chkEnableEndRoute = new CheckBox();
        tlpRecipients = new TableLayoutPanel();
        lblRecipientsTitle = new Label();
        dgvRecipients = new DataGridView();
        pnlRecipientButtons = new FlowLayoutPanel();
        btnAddRecipient = new Button();
        btnEditRecipient = new Button();
        btnDeleteRecipient = new Button();
        tlpSettings = new TableLayoutPanel();
        lblSettingsTitle = new Label();
        lblRadiusMeters = new Label();
        nudRadiusMeters = new NumericUpDown();
        chkTriggerOnce = new CheckBox();
        lblValidationMessage = new Label();
        webViewMap = new WebView2();
        tlpMain.SuspendLayout();
        tlpLeft.SuspendLayout();
        tlpRecipients.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)dgvRecipients).BeginInit();
        pnlRecipientButtons.SuspendLayout();
        tlpSettings.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)nudRadiusMeters).BeginInit();
        ((System.ComponentModel.ISupportInitialize)webViewMap).BeginInit();
        SuspendLayout();
        // 
        // tlpMain
        // 
        tlpMain.ColumnCount = 2;
        tlpMain.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 430F));
        tlpMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpMain.Controls.Add(tlpLeft, 0, 0);
        tlpMain.Controls.Add(webViewMap, 1, 0);
        tlpMain.Dock = DockStyle.Fill;
        tlpMain.Location = new Point(0, 0);
        tlpMain.Name = "tlpMain";
        tlpMain.RowCount = 1;
        tlpMain.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tlpMain.Size = new Size(1000, 620);
        tlpMain.TabIndex = 0;
        // 
        // tlpLeft
        // 
        tlpLeft.ColumnCount = 1;
        tlpLeft.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpLeft.Controls.Add(chkEnableEndRoute, 0, 0);
        tlpLeft.Controls.Add(tlpRecipients, 0, 1);
        tlpLeft.Controls.Add(tlpSettings, 0, 2);
        tlpLeft.Controls.Add(lblValidationMessage, 0, 3);
        tlpLeft.Dock = DockStyle.Fill;
        tlpLeft.Location = new Point(8, 8);
        tlpLeft.Margin = new Padding(8);
        tlpLeft.Name = "tlpLeft";
        tlpLeft.RowCount = 4;
        tlpLeft.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        tlpLeft.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tlpLeft.RowStyles.Add(new RowStyle(SizeType.Absolute, 116F));
        tlpLeft.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));
        tlpLeft.Size = new Size(414, 604);
        tlpLeft.TabIndex = 0;
        // 
        // chkEnableEndRoute
        // 
        chkEnableEndRoute.AutoSize = true;
        chkEnableEndRoute.Dock = DockStyle.Fill;
        chkEnableEndRoute.Location = new Point(3, 3);
        chkEnableEndRoute.Name = "chkEnableEndRoute";
        chkEnableEndRoute.Size = new Size(408, 36);
        chkEnableEndRoute.TabIndex = 0;
        chkEnableEndRoute.Text = "Activer la notification de fin de parcours";
        chkEnableEndRoute.UseVisualStyleBackColor = true;
        // 
        // tlpRecipients
        // 
        tlpRecipients.ColumnCount = 1;
        tlpRecipients.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpRecipients.Controls.Add(lblRecipientsTitle, 0, 0);
        tlpRecipients.Controls.Add(dgvRecipients, 0, 1);
        tlpRecipients.Controls.Add(pnlRecipientButtons, 0, 2);
        tlpRecipients.Dock = DockStyle.Fill;
        tlpRecipients.Location = new Point(0, 42);
        tlpRecipients.Margin = new Padding(0);
        tlpRecipients.Name = "tlpRecipients";
        tlpRecipients.RowCount = 3;
        tlpRecipients.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
        tlpRecipients.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tlpRecipients.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
        tlpRecipients.Size = new Size(414, 390);
        tlpRecipients.TabIndex = 1;
        // 
        // lblRecipientsTitle
        // 
        lblRecipientsTitle.Dock = DockStyle.Fill;
        lblRecipientsTitle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblRecipientsTitle.Location = new Point(3, 0);
        lblRecipientsTitle.Name = "lblRecipientsTitle";
        lblRecipientsTitle.Size = new Size(408, 28);
        lblRecipientsTitle.TabIndex = 0;
        lblRecipientsTitle.Text = "Destinataires";
        lblRecipientsTitle.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // dgvRecipients
        // 
        dgvRecipients.AllowUserToAddRows = false;
        dgvRecipients.AllowUserToDeleteRows = false;
        dgvRecipients.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        dgvRecipients.Dock = DockStyle.Fill;
        dgvRecipients.Location = new Point(3, 31);
        dgvRecipients.MultiSelect = false;
        dgvRecipients.Name = "dgvRecipients";
        dgvRecipients.ReadOnly = true;
        dgvRecipients.RowHeadersVisible = false;
        dgvRecipients.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dgvRecipients.Size = new Size(408, 316);
        dgvRecipients.TabIndex = 1;
        // 
        // pnlRecipientButtons
        // 
        pnlRecipientButtons.Controls.Add(btnAddRecipient);
        pnlRecipientButtons.Controls.Add(btnEditRecipient);
        pnlRecipientButtons.Controls.Add(btnDeleteRecipient);
        pnlRecipientButtons.Dock = DockStyle.Fill;
        pnlRecipientButtons.Location = new Point(0, 350);
        pnlRecipientButtons.Margin = new Padding(0);
        pnlRecipientButtons.Name = "pnlRecipientButtons";
        pnlRecipientButtons.Size = new Size(414, 40);
        pnlRecipientButtons.TabIndex = 2;
        // 
        // btnAddRecipient
        // 
        btnAddRecipient.Location = new Point(3, 5);
        btnAddRecipient.Margin = new Padding(3, 5, 3, 3);
        btnAddRecipient.Name = "btnAddRecipient";
        btnAddRecipient.Size = new Size(90, 28);
        btnAddRecipient.TabIndex = 0;
        btnAddRecipient.Text = "Ajouter";
        btnAddRecipient.UseVisualStyleBackColor = true;
        // 
        // btnEditRecipient
        // 
        btnEditRecipient.Location = new Point(99, 5);
        btnEditRecipient.Margin = new Padding(3, 5, 3, 3);
        btnEditRecipient.Name = "btnEditRecipient";
        btnEditRecipient.Size = new Size(90, 28);
        btnEditRecipient.TabIndex = 1;
        btnEditRecipient.Text = "Modifier";
        btnEditRecipient.UseVisualStyleBackColor = true;
        // 
        // btnDeleteRecipient
        // 
        btnDeleteRecipient.Location = new Point(195, 5);
        btnDeleteRecipient.Margin = new Padding(3, 5, 3, 3);
        btnDeleteRecipient.Name = "btnDeleteRecipient";
        btnDeleteRecipient.Size = new Size(90, 28);
        btnDeleteRecipient.TabIndex = 2;
        btnDeleteRecipient.Text = "Supprimer";
        btnDeleteRecipient.UseVisualStyleBackColor = true;
        // 
        // tlpSettings
        // 
        tlpSettings.ColumnCount = 2;
        tlpSettings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
        tlpSettings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
        tlpSettings.Controls.Add(lblSettingsTitle, 0, 0);
        tlpSettings.Controls.Add(lblRadiusMeters, 0, 1);
        tlpSettings.Controls.Add(nudRadiusMeters, 1, 1);
        tlpSettings.Controls.Add(chkTriggerOnce, 0, 2);
        tlpSettings.Dock = DockStyle.Fill;
        tlpSettings.Location = new Point(0, 432);
        tlpSettings.Margin = new Padding(0);
        tlpSettings.Name = "tlpSettings";
        tlpSettings.RowCount = 3;
        tlpSettings.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        tlpSettings.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        tlpSettings.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
        tlpSettings.Size = new Size(414, 116);
        tlpSettings.TabIndex = 2;
        // 
        // lblSettingsTitle
        // 
        tlpSettings.SetColumnSpan(lblSettingsTitle, 2);
        lblSettingsTitle.Dock = DockStyle.Fill;
        lblSettingsTitle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblSettingsTitle.Location = new Point(3, 0);
        lblSettingsTitle.Name = "lblSettingsTitle";
        lblSettingsTitle.Size = new Size(408, 30);
        lblSettingsTitle.TabIndex = 0;
        lblSettingsTitle.Text = "Paramètres";
        lblSettingsTitle.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // lblRadiusMeters
        // 
        lblRadiusMeters.Dock = DockStyle.Fill;
        lblRadiusMeters.Location = new Point(3, 30);
        lblRadiusMeters.Name = "lblRadiusMeters";
        lblRadiusMeters.Size = new Size(221, 38);
        lblRadiusMeters.TabIndex = 1;
        lblRadiusMeters.Text = "Rayon (m)";
        lblRadiusMeters.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // nudRadiusMeters
        // 
        nudRadiusMeters.Dock = DockStyle.Fill;
        nudRadiusMeters.Location = new Point(230, 37);
        nudRadiusMeters.Margin = new Padding(3, 7, 3, 3);
        nudRadiusMeters.Maximum = new decimal(new int[] { 5000, 0, 0, 0 });
        nudRadiusMeters.Minimum = new decimal(new int[] { 10, 0, 0, 0 });
        nudRadiusMeters.Name = "nudRadiusMeters";
        nudRadiusMeters.Size = new Size(181, 23);
        nudRadiusMeters.TabIndex = 2;
        nudRadiusMeters.Value = new decimal(new int[] { 80, 0, 0, 0 });
        // 
        // chkTriggerOnce
        // 
        chkTriggerOnce.AutoSize = true;
        chkTriggerOnce.Checked = true;
        chkTriggerOnce.CheckState = CheckState.Checked;
        tlpSettings.SetColumnSpan(chkTriggerOnce, 2);
        chkTriggerOnce.Dock = DockStyle.Fill;
        chkTriggerOnce.Location = new Point(3, 71);
        chkTriggerOnce.Name = "chkTriggerOnce";
        chkTriggerOnce.Size = new Size(408, 42);
        chkTriggerOnce.TabIndex = 3;
        chkTriggerOnce.Text = "Déclencher une seule fois par location";
        chkTriggerOnce.UseVisualStyleBackColor = true;
        // 
        // lblValidationMessage
        // 
        lblValidationMessage.Dock = DockStyle.Fill;
        lblValidationMessage.ForeColor = Color.Firebrick;
        lblValidationMessage.Location = new Point(3, 548);
        lblValidationMessage.Name = "lblValidationMessage";
        lblValidationMessage.Size = new Size(408, 56);
        lblValidationMessage.TabIndex = 3;
        lblValidationMessage.Text = "Le point de fin de parcours est trop éloigné du tracé.";
        lblValidationMessage.TextAlign = ContentAlignment.MiddleLeft;
        lblValidationMessage.Visible = false;
        // 
        // webViewMap
        // 
        webViewMap.AllowExternalDrop = true;
        webViewMap.CreationProperties = null;
        webViewMap.DefaultBackgroundColor = Color.White;
        webViewMap.Dock = DockStyle.Fill;
        webViewMap.Location = new Point(433, 3);
        webViewMap.Name = "webViewMap";
        webViewMap.Size = new Size(564, 614);
        webViewMap.TabIndex = 1;
        webViewMap.ZoomFactor = 1D;
        // 
        // EndRouteScreen
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(tlpMain);
        Name = "EndRouteScreen";
        Size = new Size(1000, 620);
        tlpMain.ResumeLayout(false);
        tlpLeft.ResumeLayout(false);
        tlpLeft.PerformLayout();
        tlpRecipients.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)dgvRecipients).EndInit();
        pnlRecipientButtons.ResumeLayout(false);
        tlpSettings.ResumeLayout(false);
        tlpSettings.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)nudRadiusMeters).EndInit();
        ((System.ComponentModel.ISupportInitialize)webViewMap).EndInit();
        ResumeLayout(false);
    }
}
