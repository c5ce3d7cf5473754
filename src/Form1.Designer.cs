namespace KayakAudioguide
{
    public partial class Form1 : Form
    {
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            grpProject = new GroupBox();
            btnCreateProject = new Button();
            btnChercher = new Button();
            btnSaveProject = new Button();
            lblProject = new Label();
            btnOpenProject = new Button();
            txtProjectFolder = new TextBox();
            grpMp3 = new GroupBox();
            tabControl1 = new TabControl();
            TPpersonnel = new TabPage();
            lstMp3 = new ListBox();
            panel3 = new Panel();
            btnBoostMp3 = new Button();
            btnDeleteMp3 = new Button();
            btnPlayMp3 = new Button();
            btnStopMp3 = new Button();
            button1 = new Button();
            button2 = new Button();
            panel2 = new Panel();
            btnImportMp3 = new Button();
            TPsystem = new TabPage();
            lstMp3System = new ListBox();
            panel7 = new Panel();
            btnRemplaceMp3System = new Button();
            btnBoostMp3System = new Button();
            btnPlayMp3System = new Button();
            btnStopMp3System = new Button();
            panel8 = new Panel();
            btnImportSystemMp3 = new Button();
            grpSd = new GroupBox();
            cbbDrive = new ComboBox();
            btnRefreshDrives = new Button();
            btnExportSd = new Button();
            lblSdInfo = new Label();
            progressBar1 = new ProgressBar();
            btnEnvoyerProjet = new Button();
            grpMap = new GroupBox();
            tableLayoutPanel1 = new TableLayoutPanel();
            panel1 = new Panel();
            lblRouteEta = new Label();
            label1 = new Label();
            numSimSpeedX = new NumericUpDown();
            CBBsimSpeedMps = new ComboBox();
            btnSimStart = new Button();
            lblSimStatus = new Label();
            btnSimStop = new Button();
            panel9 = new Panel();
            lblmodemap = new Label();
            btnModePoints = new Button();
            btnModeRoute = new Button();
            tableLayoutPanel6 = new TableLayoutPanel();
            webMap = new Microsoft.Web.WebView2.WinForms.WebView2();
            panel10 = new Panel();
            btnExportGpx = new Button();
            btnDeleteSelectedRoutePoint = new Button();
            btnImportGpx = new Button();
            lblRouteLength = new Label();
            btnRouteClear = new Button();
            btnRouteUndo = new Button();
            grpTts = new GroupBox();
            groupBox1 = new GroupBox();
            lblGain = new Label();
            nudTtsGain = new NumericUpDown();
            lblRate = new Label();
            nudVolume = new NumericUpDown();
            lblVolume = new Label();
            nudRate = new NumericUpDown();
            txtTtsText = new TextBox();
            cbbVoices = new ComboBox();
            btnPreviewTts = new Button();
            btnStopTts = new Button();
            btnGenerateTts = new Button();
            grpPoints = new GroupBox();
            tableLayoutPanel7 = new TableLayoutPanel();
            panel4 = new Panel();
            nudRadius = new NumericUpDown();
            lblPointName = new Label();
            lblRadius = new Label();
            txtPointName = new TextBox();
            nudLon = new NumericUpDown();
            lblLat = new Label();
            lblLon = new Label();
            nudLat = new NumericUpDown();
            tableLayoutPanel8 = new TableLayoutPanel();
            panel5 = new Panel();
            btnAddPoint = new Button();
            btnApplyEdit = new Button();
            clbMp3 = new CheckedListBox();
            lblMp3Assoc = new Label();
            tableLayoutPanel9 = new TableLayoutPanel();
            btnDeletePoint = new Button();
            lstRules = new ListBox();
            tableLayoutPanel2 = new TableLayoutPanel();
            tableLayoutPanel3 = new TableLayoutPanel();
            tabControl2 = new TabControl();
            tabPage3 = new TabPage();
            lblTenant = new Label();
            btnGestionSecoursAlertes = new Button();
            tabPage1 = new TabPage();
            groupBox2 = new GroupBox();
            progressBarTotal = new ProgressBar();
            lblAvancetransfert = new Label();
            lblProgress = new Label();
            txtLog = new TextBox();
            tabPage2 = new TabPage();
            tableLayoutPanel4 = new TableLayoutPanel();
            tableLayoutPanel5 = new TableLayoutPanel();
            grpProject.SuspendLayout();
            grpMp3.SuspendLayout();
            tabControl1.SuspendLayout();
            TPpersonnel.SuspendLayout();
            panel3.SuspendLayout();
            panel2.SuspendLayout();
            TPsystem.SuspendLayout();
            panel7.SuspendLayout();
            panel8.SuspendLayout();
            grpSd.SuspendLayout();
            grpMap.SuspendLayout();
            tableLayoutPanel1.SuspendLayout();
            panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)numSimSpeedX).BeginInit();
            panel9.SuspendLayout();
            tableLayoutPanel6.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)webMap).BeginInit();
            panel10.SuspendLayout();
            grpTts.SuspendLayout();
            groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)nudTtsGain).BeginInit();
            ((System.ComponentModel.ISupportInitialize)nudVolume).BeginInit();
            ((System.ComponentModel.ISupportInitialize)nudRate).BeginInit();
            grpPoints.SuspendLayout();
            tableLayoutPanel7.SuspendLayout();
            panel4.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)nudRadius).BeginInit();
            ((System.ComponentModel.ISupportInitialize)nudLon).BeginInit();
            ((System.ComponentModel.ISupportInitialize)nudLat).BeginInit();
            tableLayoutPanel8.SuspendLayout();
            panel5.SuspendLayout();
            tableLayoutPanel9.SuspendLayout();
            tableLayoutPanel2.SuspendLayout();
            tableLayoutPanel3.SuspendLayout();
            tabControl2.SuspendLayout();
            tabPage3.SuspendLayout();
            tabPage1.SuspendLayout();
            groupBox2.SuspendLayout();
            tabPage2.SuspendLayout();
            tableLayoutPanel4.SuspendLayout();
            tableLayoutPanel5.SuspendLayout();
            SuspendLayout();
            // 
            // grpProject
            // 
            grpProject.Controls.Add(btnCreateProject);
            grpProject.Controls.Add(btnChercher);
            grpProject.Controls.Add(btnSaveProject);
            grpProject.Controls.Add(lblProject);
            grpProject.Controls.Add(btnOpenProject);
            grpProject.Controls.Add(txtProjectFolder);
            grpProject.Dock = DockStyle.Fill;
            grpProject.Location = new Point(3, 3);
            grpProject.Name = "grpProject";
            grpProject.Size = new Size(1638, 84);
            grpProject.TabIndex = 0;
            grpProject.TabStop = false;
            grpProject.Text = "Projet";
            // 
            // btnCreateProject
            // 
            btnCreateProject.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            btnCreateProject.Location = new Point(271, 15);
            btnCreateProject.Name = "btnCreateProject";
            btnCreateProject.Size = new Size(146, 27);
            btnCreateProject.TabIndex = 4;
            btnCreateProject.Text = "Créer";
            btnCreateProject.UseVisualStyleBackColor = true;
            btnCreateProject.Click += btnCreateProject_Click;
            // 
            // btnChercher
            // 
            btnChercher.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            btnChercher.Location = new Point(547, 13);
            btnChercher.Name = "btnChercher";
            btnChercher.Size = new Size(139, 27);
            btnChercher.TabIndex = 3;
            btnChercher.Text = "Parcourir...";
            btnChercher.UseVisualStyleBackColor = true;
            btnChercher.Click += BtnChercher_Click;
            // 
            // btnSaveProject
            // 
            btnSaveProject.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            btnSaveProject.Location = new Point(271, 44);
            btnSaveProject.Name = "btnSaveProject";
            btnSaveProject.Size = new Size(270, 27);
            btnSaveProject.TabIndex = 2;
            btnSaveProject.Text = "Sauvegarder projet";
            btnSaveProject.UseVisualStyleBackColor = true;
            btnSaveProject.Click += btnSaveProject_Click;
            // 
            // lblProject
            // 
            lblProject.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            lblProject.Location = new Point(547, 50);
            lblProject.Name = "lblProject";
            lblProject.Size = new Size(820, 21);
            lblProject.TabIndex = 2;
            lblProject.Text = "Aucun projet chargé.";
            lblProject.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // btnOpenProject
            // 
            btnOpenProject.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            btnOpenProject.Location = new Point(423, 13);
            btnOpenProject.Name = "btnOpenProject";
            btnOpenProject.Size = new Size(118, 27);
            btnOpenProject.TabIndex = 1;
            btnOpenProject.Text = "Ouvrir";
            btnOpenProject.UseVisualStyleBackColor = true;
            btnOpenProject.Click += btnOpenProject_Click;
            // 
            // txtProjectFolder
            // 
            txtProjectFolder.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            txtProjectFolder.Location = new Point(692, 15);
            txtProjectFolder.Name = "txtProjectFolder";
            txtProjectFolder.PlaceholderText = "Ex: C:\\KayakAudioguide\\Projets\\Provins";
            txtProjectFolder.Size = new Size(675, 23);
            txtProjectFolder.TabIndex = 0;
            // 
            // grpMp3
            // 
            grpMp3.Controls.Add(tabControl1);
            grpMp3.Dock = DockStyle.Fill;
            grpMp3.Location = new Point(3, 3);
            grpMp3.Name = "grpMp3";
            grpMp3.Size = new Size(315, 433);
            grpMp3.TabIndex = 1;
            grpMp3.TabStop = false;
            grpMp3.Text = "MP3 du projet";
            // 
            // tabControl1
            // 
            tabControl1.Controls.Add(TPpersonnel);
            tabControl1.Controls.Add(TPsystem);
            tabControl1.Dock = DockStyle.Fill;
            tabControl1.Location = new Point(3, 19);
            tabControl1.Name = "tabControl1";
            tabControl1.SelectedIndex = 0;
            tabControl1.Size = new Size(309, 411);
            tabControl1.TabIndex = 3;
            // 
            // TPpersonnel
            // 
            TPpersonnel.Controls.Add(lstMp3);
            TPpersonnel.Controls.Add(panel3);
            TPpersonnel.Controls.Add(panel2);
            TPpersonnel.Location = new Point(4, 24);
            TPpersonnel.Name = "TPpersonnel";
            TPpersonnel.Padding = new Padding(3);
            TPpersonnel.Size = new Size(301, 383);
            TPpersonnel.TabIndex = 0;
            TPpersonnel.Text = "Personnel";
            TPpersonnel.UseVisualStyleBackColor = true;
            // 
            // lstMp3
            // 
            lstMp3.Dock = DockStyle.Fill;
            lstMp3.ItemHeight = 15;
            lstMp3.Location = new Point(3, 3);
            lstMp3.Name = "lstMp3";
            lstMp3.Size = new Size(295, 306);
            lstMp3.TabIndex = 0;
            lstMp3.SelectedIndexChanged += lstMp3_SelectedIndexChanged;
            lstMp3.DoubleClick += lstMp3_DoubleClick;
            // 
            // panel3
            // 
            panel3.Controls.Add(btnBoostMp3);
            panel3.Controls.Add(btnDeleteMp3);
            panel3.Controls.Add(btnPlayMp3);
            panel3.Controls.Add(btnStopMp3);
            panel3.Controls.Add(button1);
            panel3.Controls.Add(button2);
            panel3.Dock = DockStyle.Bottom;
            panel3.Location = new Point(3, 309);
            panel3.MinimumSize = new Size(303, 35);
            panel3.Name = "panel3";
            panel3.Size = new Size(303, 35);
            panel3.TabIndex = 2;
            // 
            // btnBoostMp3
            // 
            btnBoostMp3.Anchor = AnchorStyles.None;
            btnBoostMp3.Location = new Point(147, 4);
            btnBoostMp3.Name = "btnBoostMp3";
            btnBoostMp3.Size = new Size(75, 27);
            btnBoostMp3.TabIndex = 8;
            btnBoostMp3.Text = "Boost MP3";
            btnBoostMp3.UseVisualStyleBackColor = true;
            btnBoostMp3.Click += btnBoostMp3_Click;
            // 
            // btnDeleteMp3
            // 
            btnDeleteMp3.Anchor = AnchorStyles.None;
            btnDeleteMp3.Location = new Point(225, 4);
            btnDeleteMp3.Name = "btnDeleteMp3";
            btnDeleteMp3.Size = new Size(71, 27);
            btnDeleteMp3.TabIndex = 7;
            btnDeleteMp3.Text = "Supprimer";
            btnDeleteMp3.UseVisualStyleBackColor = true;
            btnDeleteMp3.Click += btnDeleteMp3_Click;
            // 
            // btnPlayMp3
            // 
            btnPlayMp3.Anchor = AnchorStyles.None;
            btnPlayMp3.Location = new Point(6, 4);
            btnPlayMp3.Name = "btnPlayMp3";
            btnPlayMp3.Size = new Size(71, 27);
            btnPlayMp3.TabIndex = 5;
            btnPlayMp3.Text = "▶ Lecture";
            btnPlayMp3.UseVisualStyleBackColor = true;
            btnPlayMp3.Click += btnPlayMp3_Click;
            // 
            // btnStopMp3
            // 
            btnStopMp3.Anchor = AnchorStyles.None;
            btnStopMp3.Location = new Point(80, 4);
            btnStopMp3.Name = "btnStopMp3";
            btnStopMp3.Size = new Size(64, 27);
            btnStopMp3.TabIndex = 6;
            btnStopMp3.Text = "■ Stop";
            btnStopMp3.UseVisualStyleBackColor = true;
            btnStopMp3.Click += btnStopMp3_Click;
            // 
            // button1
            // 
            button1.Anchor = AnchorStyles.None;
            button1.Location = new Point(51, -39);
            button1.Name = "button1";
            button1.Size = new Size(127, 27);
            button1.TabIndex = 1;
            button1.Text = "Importer MP3...";
            button1.UseVisualStyleBackColor = true;
            // 
            // button2
            // 
            button2.Anchor = AnchorStyles.None;
            button2.Location = new Point(226, -39);
            button2.Name = "button2";
            button2.Size = new Size(127, 27);
            button2.TabIndex = 2;
            button2.Text = "Sauvegarder projet";
            button2.UseVisualStyleBackColor = true;
            // 
            // panel2
            // 
            panel2.Controls.Add(btnImportMp3);
            panel2.Dock = DockStyle.Bottom;
            panel2.Location = new Point(3, 344);
            panel2.MinimumSize = new Size(303, 36);
            panel2.Name = "panel2";
            panel2.Size = new Size(303, 36);
            panel2.TabIndex = 1;
            // 
            // btnImportMp3
            // 
            btnImportMp3.Anchor = AnchorStyles.None;
            btnImportMp3.Location = new Point(82, 5);
            btnImportMp3.Name = "btnImportMp3";
            btnImportMp3.Size = new Size(139, 27);
            btnImportMp3.TabIndex = 1;
            btnImportMp3.Text = "Importer MP3...";
            btnImportMp3.UseVisualStyleBackColor = true;
            btnImportMp3.Click += btnImportMp3_Click;
            // 
            // TPsystem
            // 
            TPsystem.Controls.Add(lstMp3System);
            TPsystem.Controls.Add(panel7);
            TPsystem.Controls.Add(panel8);
            TPsystem.Location = new Point(4, 24);
            TPsystem.Name = "TPsystem";
            TPsystem.Padding = new Padding(3);
            TPsystem.Size = new Size(301, 383);
            TPsystem.TabIndex = 1;
            TPsystem.Text = "System";
            TPsystem.UseVisualStyleBackColor = true;
            // 
            // lstMp3System
            // 
            lstMp3System.Dock = DockStyle.Fill;
            lstMp3System.ItemHeight = 15;
            lstMp3System.Location = new Point(3, 3);
            lstMp3System.Name = "lstMp3System";
            lstMp3System.Size = new Size(295, 306);
            lstMp3System.TabIndex = 1;
            lstMp3System.DoubleClick += lstMp3System_DoubleClick;
            // 
            // panel7
            // 
            panel7.Controls.Add(btnRemplaceMp3System);
            panel7.Controls.Add(btnBoostMp3System);
            panel7.Controls.Add(btnPlayMp3System);
            panel7.Controls.Add(btnStopMp3System);
            panel7.Dock = DockStyle.Bottom;
            panel7.Location = new Point(3, 309);
            panel7.MinimumSize = new Size(303, 35);
            panel7.Name = "panel7";
            panel7.Size = new Size(303, 35);
            panel7.TabIndex = 4;
            // 
            // btnRemplaceMp3System
            // 
            btnRemplaceMp3System.Anchor = AnchorStyles.None;
            btnRemplaceMp3System.Location = new Point(227, 4);
            btnRemplaceMp3System.Name = "btnRemplaceMp3System";
            btnRemplaceMp3System.Size = new Size(71, 27);
            btnRemplaceMp3System.TabIndex = 12;
            btnRemplaceMp3System.Text = "Remplacer";
            btnRemplaceMp3System.UseVisualStyleBackColor = true;
            btnRemplaceMp3System.Click += btnRemplaceMp3System_Click;
            // 
            // btnBoostMp3System
            // 
            btnBoostMp3System.Anchor = AnchorStyles.None;
            btnBoostMp3System.Location = new Point(148, 4);
            btnBoostMp3System.Name = "btnBoostMp3System";
            btnBoostMp3System.Size = new Size(75, 27);
            btnBoostMp3System.TabIndex = 11;
            btnBoostMp3System.Text = "Boost MP3";
            btnBoostMp3System.UseVisualStyleBackColor = true;
            btnBoostMp3System.Click += btnBoostMp3System_Click;
            // 
            // btnPlayMp3System
            // 
            btnPlayMp3System.Anchor = AnchorStyles.None;
            btnPlayMp3System.Location = new Point(5, 4);
            btnPlayMp3System.Name = "btnPlayMp3System";
            btnPlayMp3System.Size = new Size(71, 27);
            btnPlayMp3System.TabIndex = 9;
            btnPlayMp3System.Text = "▶ Lecture";
            btnPlayMp3System.UseVisualStyleBackColor = true;
            btnPlayMp3System.Click += btnPlayMp3System_Click;
            // 
            // btnStopMp3System
            // 
            btnStopMp3System.Anchor = AnchorStyles.None;
            btnStopMp3System.Location = new Point(80, 4);
            btnStopMp3System.Name = "btnStopMp3System";
            btnStopMp3System.Size = new Size(64, 27);
            btnStopMp3System.TabIndex = 10;
            btnStopMp3System.Text = "■ Stop";
            btnStopMp3System.UseVisualStyleBackColor = true;
            btnStopMp3System.Click += btnStopMp3System_Click;
            // 
            // panel8
            // 
            panel8.Controls.Add(btnImportSystemMp3);
            panel8.Dock = DockStyle.Bottom;
            panel8.Location = new Point(3, 344);
            panel8.MinimumSize = new Size(303, 36);
            panel8.Name = "panel8";
            panel8.Size = new Size(303, 36);
            panel8.TabIndex = 3;
            // 
            // btnImportSystemMp3
            // 
            btnImportSystemMp3.Anchor = AnchorStyles.None;
            btnImportSystemMp3.Location = new Point(82, 5);
            btnImportSystemMp3.Name = "btnImportSystemMp3";
            btnImportSystemMp3.Size = new Size(139, 27);
            btnImportSystemMp3.TabIndex = 3;
            btnImportSystemMp3.Text = "Importer MP3 System...";
            btnImportSystemMp3.UseVisualStyleBackColor = true;
            btnImportSystemMp3.Click += btnImportSystemMp3_Click;
            // 
            // grpSd
            // 
            grpSd.Controls.Add(cbbDrive);
            grpSd.Controls.Add(btnRefreshDrives);
            grpSd.Controls.Add(btnExportSd);
            grpSd.Controls.Add(lblSdInfo);
            grpSd.Dock = DockStyle.Fill;
            grpSd.Location = new Point(3, 3);
            grpSd.Name = "grpSd";
            grpSd.Size = new Size(301, 240);
            grpSd.TabIndex = 2;
            grpSd.TabStop = false;
            grpSd.Text = "Export vers carte SD";
            // 
            // cbbDrive
            // 
            cbbDrive.Anchor = AnchorStyles.None;
            cbbDrive.DropDownStyle = ComboBoxStyle.DropDownList;
            cbbDrive.Location = new Point(15, 69);
            cbbDrive.Name = "cbbDrive";
            cbbDrive.Size = new Size(170, 23);
            cbbDrive.TabIndex = 0;
            // 
            // btnRefreshDrives
            // 
            btnRefreshDrives.Anchor = AnchorStyles.None;
            btnRefreshDrives.Location = new Point(195, 68);
            btnRefreshDrives.Name = "btnRefreshDrives";
            btnRefreshDrives.Size = new Size(90, 25);
            btnRefreshDrives.TabIndex = 1;
            btnRefreshDrives.Text = "Rafraîchir";
            btnRefreshDrives.UseVisualStyleBackColor = true;
            btnRefreshDrives.Click += btnRefreshDrives_Click;
            // 
            // btnExportSd
            // 
            btnExportSd.Anchor = AnchorStyles.None;
            btnExportSd.Location = new Point(15, 104);
            btnExportSd.Name = "btnExportSd";
            btnExportSd.Size = new Size(270, 35);
            btnExportSd.TabIndex = 2;
            btnExportSd.Text = "Exporter vers SD";
            btnExportSd.UseVisualStyleBackColor = true;
            btnExportSd.Click += btnExportSd_Click;
            // 
            // lblSdInfo
            // 
            lblSdInfo.Anchor = AnchorStyles.None;
            lblSdInfo.Location = new Point(15, 144);
            lblSdInfo.Name = "lblSdInfo";
            lblSdInfo.Size = new Size(270, 28);
            lblSdInfo.TabIndex = 3;
            lblSdInfo.Text = "Export crée avec succès.";
            lblSdInfo.TextAlign = ContentAlignment.MiddleLeft;
            lblSdInfo.Visible = false;
            // 
            // progressBar1
            // 
            progressBar1.Anchor = AnchorStyles.None;
            progressBar1.Location = new Point(3, 157);
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new Size(296, 23);
            progressBar1.TabIndex = 5;
            // 
            // btnEnvoyerProjet
            // 
            btnEnvoyerProjet.Anchor = AnchorStyles.None;
            btnEnvoyerProjet.Location = new Point(15, 22);
            btnEnvoyerProjet.Name = "btnEnvoyerProjet";
            btnEnvoyerProjet.Size = new Size(270, 35);
            btnEnvoyerProjet.TabIndex = 4;
            btnEnvoyerProjet.Text = "Exporter ver Module";
            btnEnvoyerProjet.UseVisualStyleBackColor = true;
            btnEnvoyerProjet.Click += btnEnvoyerProjet_Click;
            // 
            // grpMap
            // 
            grpMap.Controls.Add(tableLayoutPanel1);
            grpMap.Dock = DockStyle.Fill;
            grpMap.Location = new Point(3, 3);
            grpMap.Name = "grpMap";
            grpMap.Size = new Size(1019, 491);
            grpMap.TabIndex = 3;
            grpMap.TabStop = false;
            grpMap.Text = "Carte";
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.ColumnCount = 1;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.Controls.Add(panel1, 0, 2);
            tableLayoutPanel1.Controls.Add(panel9, 0, 0);
            tableLayoutPanel1.Controls.Add(tableLayoutPanel6, 0, 1);
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.Location = new Point(3, 19);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 3;
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 43F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 43F));
            tableLayoutPanel1.Size = new Size(1013, 469);
            tableLayoutPanel1.TabIndex = 1;
            // 
            // panel1
            // 
            panel1.Controls.Add(lblRouteEta);
            panel1.Controls.Add(label1);
            panel1.Controls.Add(numSimSpeedX);
            panel1.Controls.Add(CBBsimSpeedMps);
            panel1.Controls.Add(btnSimStart);
            panel1.Controls.Add(lblSimStatus);
            panel1.Controls.Add(btnSimStop);
            panel1.Dock = DockStyle.Fill;
            panel1.Location = new Point(3, 429);
            panel1.MinimumSize = new Size(531, 37);
            panel1.Name = "panel1";
            panel1.Size = new Size(1007, 37);
            panel1.TabIndex = 1;
            // 
            // lblRouteEta
            // 
            lblRouteEta.Anchor = AnchorStyles.None;
            lblRouteEta.Location = new Point(610, 11);
            lblRouteEta.Name = "lblRouteEta";
            lblRouteEta.Size = new Size(271, 15);
            lblRouteEta.TabIndex = 11;
            lblRouteEta.Text = "Parcours : 0.00 km | Temps estimé : 0 min 0 s";
            // 
            // label1
            // 
            label1.Anchor = AnchorStyles.None;
            label1.Location = new Point(497, 11);
            label1.Name = "label1";
            label1.Size = new Size(49, 15);
            label1.TabIndex = 10;
            label1.Text = "Vitesse";
            // 
            // numSimSpeedX
            // 
            numSimSpeedX.Anchor = AnchorStyles.None;
            numSimSpeedX.Location = new Point(556, 7);
            numSimSpeedX.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            numSimSpeedX.Name = "numSimSpeedX";
            numSimSpeedX.Size = new Size(44, 23);
            numSimSpeedX.TabIndex = 9;
            numSimSpeedX.Value = new decimal(new int[] { 1, 0, 0, 0 });
            // 
            // CBBsimSpeedMps
            // 
            CBBsimSpeedMps.Anchor = AnchorStyles.None;
            CBBsimSpeedMps.FormattingEnabled = true;
            CBBsimSpeedMps.Items.AddRange(new object[] { "Marche lente = 1.0 m/s", "Marche normale = 1.4 m/s", "Kayak lent = 2 m/s", "Course = 3 m/s", "Vélo lent = 5 m/s", "Vélo rapide = 8 m/s", "Kayak rapide = 8 m/s" });
            CBBsimSpeedMps.Location = new Point(299, 7);
            CBBsimSpeedMps.Name = "CBBsimSpeedMps";
            CBBsimSpeedMps.Size = new Size(188, 23);
            CBBsimSpeedMps.TabIndex = 8;
            CBBsimSpeedMps.SelectedIndexChanged += CBBsimSpeedMps_SelectedIndexChanged;
            // 
            // btnSimStart
            // 
            btnSimStart.Anchor = AnchorStyles.None;
            btnSimStart.Location = new Point(125, 5);
            btnSimStart.Name = "btnSimStart";
            btnSimStart.Size = new Size(90, 27);
            btnSimStart.TabIndex = 3;
            btnSimStart.Text = "▶ Simulation";
            btnSimStart.UseVisualStyleBackColor = true;
            btnSimStart.Click += btnSimStart_Click;
            // 
            // lblSimStatus
            // 
            lblSimStatus.Anchor = AnchorStyles.Right;
            lblSimStatus.Location = new Point(772, 11);
            lblSimStatus.Name = "lblSimStatus";
            lblSimStatus.Size = new Size(232, 15);
            lblSimStatus.TabIndex = 7;
            lblSimStatus.Text = "(affiche lat/lon + point déclenché)";
            // 
            // btnSimStop
            // 
            btnSimStop.Anchor = AnchorStyles.None;
            btnSimStop.Location = new Point(225, 5);
            btnSimStop.Name = "btnSimStop";
            btnSimStop.Size = new Size(64, 27);
            btnSimStop.TabIndex = 4;
            btnSimStop.Text = "■ Stop";
            btnSimStop.UseVisualStyleBackColor = true;
            btnSimStop.Click += btnSimStop_Click;
            // 
            // panel9
            // 
            panel9.BorderStyle = BorderStyle.FixedSingle;
            panel9.Controls.Add(lblmodemap);
            panel9.Controls.Add(btnModePoints);
            panel9.Controls.Add(btnModeRoute);
            panel9.Dock = DockStyle.Fill;
            panel9.Location = new Point(3, 3);
            panel9.Name = "panel9";
            panel9.Size = new Size(1007, 37);
            panel9.TabIndex = 2;
            // 
            // lblmodemap
            // 
            lblmodemap.Anchor = AnchorStyles.None;
            lblmodemap.Location = new Point(523, 10);
            lblmodemap.Name = "lblmodemap";
            lblmodemap.Size = new Size(232, 15);
            lblmodemap.TabIndex = 8;
            lblmodemap.Text = "Mode tracé parcours activé.";
            // 
            // btnModePoints
            // 
            btnModePoints.Anchor = AnchorStyles.None;
            btnModePoints.Location = new Point(386, 4);
            btnModePoints.Name = "btnModePoints";
            btnModePoints.Size = new Size(130, 27);
            btnModePoints.TabIndex = 5;
            btnModePoints.Text = "Mode Points";
            btnModePoints.UseVisualStyleBackColor = true;
            btnModePoints.Click += btnModePoints_Click;
            // 
            // btnModeRoute
            // 
            btnModeRoute.Anchor = AnchorStyles.None;
            btnModeRoute.Location = new Point(249, 4);
            btnModeRoute.Name = "btnModeRoute";
            btnModeRoute.Size = new Size(130, 27);
            btnModeRoute.TabIndex = 4;
            btnModeRoute.Text = "Mode Route";
            btnModeRoute.UseVisualStyleBackColor = true;
            btnModeRoute.Click += btnModeRoute_Click;
            // 
            // tableLayoutPanel6
            // 
            tableLayoutPanel6.ColumnCount = 2;
            tableLayoutPanel6.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140F));
            tableLayoutPanel6.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel6.Controls.Add(webMap, 1, 0);
            tableLayoutPanel6.Controls.Add(panel10, 0, 0);
            tableLayoutPanel6.Dock = DockStyle.Fill;
            tableLayoutPanel6.Location = new Point(3, 46);
            tableLayoutPanel6.Name = "tableLayoutPanel6";
            tableLayoutPanel6.RowCount = 1;
            tableLayoutPanel6.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel6.Size = new Size(1007, 377);
            tableLayoutPanel6.TabIndex = 3;
            // 
            // webMap
            // 
            webMap.AllowExternalDrop = true;
            webMap.CreationProperties = null;
            webMap.DefaultBackgroundColor = Color.White;
            webMap.Dock = DockStyle.Fill;
            webMap.Location = new Point(143, 3);
            webMap.Name = "webMap";
            webMap.Size = new Size(861, 371);
            webMap.TabIndex = 0;
            webMap.ZoomFactor = 1D;
            // 
            // panel10
            // 
            panel10.BorderStyle = BorderStyle.FixedSingle;
            panel10.Controls.Add(btnExportGpx);
            panel10.Controls.Add(btnDeleteSelectedRoutePoint);
            panel10.Controls.Add(btnImportGpx);
            panel10.Controls.Add(lblRouteLength);
            panel10.Controls.Add(btnRouteClear);
            panel10.Controls.Add(btnRouteUndo);
            panel10.Dock = DockStyle.Fill;
            panel10.Location = new Point(3, 3);
            panel10.Name = "panel10";
            panel10.Size = new Size(134, 371);
            panel10.TabIndex = 0;
            // 
            // btnExportGpx
            // 
            btnExportGpx.Anchor = AnchorStyles.None;
            btnExportGpx.Location = new Point(1, 84);
            btnExportGpx.Name = "btnExportGpx";
            btnExportGpx.Size = new Size(130, 39);
            btnExportGpx.TabIndex = 11;
            btnExportGpx.Text = "Exporter GPX";
            btnExportGpx.UseVisualStyleBackColor = true;
            btnExportGpx.Click += btnExportGpx_Click;
            // 
            // btnDeleteSelectedRoutePoint
            // 
            btnDeleteSelectedRoutePoint.Anchor = AnchorStyles.None;
            btnDeleteSelectedRoutePoint.Location = new Point(1, 150);
            btnDeleteSelectedRoutePoint.Name = "btnDeleteSelectedRoutePoint";
            btnDeleteSelectedRoutePoint.Size = new Size(130, 39);
            btnDeleteSelectedRoutePoint.TabIndex = 10;
            btnDeleteSelectedRoutePoint.Text = "Supprimer le point sélectionné";
            btnDeleteSelectedRoutePoint.UseVisualStyleBackColor = true;
            btnDeleteSelectedRoutePoint.Visible = false;
            btnDeleteSelectedRoutePoint.Click += btnDeleteSelectedRoutePoint_Click;
            // 
            // btnImportGpx
            // 
            btnImportGpx.Anchor = AnchorStyles.None;
            btnImportGpx.Location = new Point(1, 39);
            btnImportGpx.Name = "btnImportGpx";
            btnImportGpx.Size = new Size(130, 39);
            btnImportGpx.TabIndex = 9;
            btnImportGpx.Text = "Importer GPX";
            btnImportGpx.UseVisualStyleBackColor = true;
            btnImportGpx.Click += btnImportGpx_Click;
            // 
            // lblRouteLength
            // 
            lblRouteLength.Anchor = AnchorStyles.Bottom;
            lblRouteLength.Location = new Point(-3, 318);
            lblRouteLength.Name = "lblRouteLength";
            lblRouteLength.Size = new Size(134, 52);
            lblRouteLength.TabIndex = 8;
            lblRouteLength.Text = "Parcours : 0.00 Km";
            lblRouteLength.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // btnRouteClear
            // 
            btnRouteClear.Anchor = AnchorStyles.None;
            btnRouteClear.Location = new Point(1, 261);
            btnRouteClear.Name = "btnRouteClear";
            btnRouteClear.Size = new Size(130, 39);
            btnRouteClear.TabIndex = 6;
            btnRouteClear.Text = "Supprimer le parcours complet";
            btnRouteClear.UseVisualStyleBackColor = true;
            btnRouteClear.Click += btnRouteClear_Click;
            // 
            // btnRouteUndo
            // 
            btnRouteUndo.Anchor = AnchorStyles.None;
            btnRouteUndo.Location = new Point(1, 195);
            btnRouteUndo.Name = "btnRouteUndo";
            btnRouteUndo.Size = new Size(130, 39);
            btnRouteUndo.TabIndex = 5;
            btnRouteUndo.Text = "Supprimer le dernier point du parcours";
            btnRouteUndo.UseVisualStyleBackColor = true;
            btnRouteUndo.Visible = false;
            btnRouteUndo.Click += btnRouteUndo_Click;
            // 
            // grpTts
            // 
            grpTts.Controls.Add(groupBox1);
            grpTts.Controls.Add(txtTtsText);
            grpTts.Controls.Add(cbbVoices);
            grpTts.Controls.Add(btnPreviewTts);
            grpTts.Controls.Add(btnStopTts);
            grpTts.Controls.Add(btnGenerateTts);
            grpTts.Dock = DockStyle.Fill;
            grpTts.Location = new Point(3, 500);
            grpTts.MinimumSize = new Size(543, 214);
            grpTts.Name = "grpTts";
            grpTts.Size = new Size(1019, 216);
            grpTts.TabIndex = 4;
            grpTts.TabStop = false;
            grpTts.Text = "Texte ➜ MP3 (TTS)";
            // 
            // groupBox1
            // 
            groupBox1.Anchor = AnchorStyles.None;
            groupBox1.Controls.Add(lblGain);
            groupBox1.Controls.Add(nudTtsGain);
            groupBox1.Controls.Add(lblRate);
            groupBox1.Controls.Add(nudVolume);
            groupBox1.Controls.Add(lblVolume);
            groupBox1.Controls.Add(nudRate);
            groupBox1.Location = new Point(641, 29);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new Size(270, 79);
            groupBox1.TabIndex = 9;
            groupBox1.TabStop = false;
            groupBox1.Text = "Réglages";
            // 
            // lblGain
            // 
            lblGain.Anchor = AnchorStyles.None;
            lblGain.Location = new Point(17, 46);
            lblGain.Name = "lblGain";
            lblGain.Size = new Size(55, 15);
            lblGain.TabIndex = 6;
            lblGain.Text = "Gain %";
            // 
            // nudTtsGain
            // 
            nudTtsGain.Anchor = AnchorStyles.None;
            nudTtsGain.Increment = new decimal(new int[] { 5, 0, 0, 0 });
            nudTtsGain.Location = new Point(78, 42);
            nudTtsGain.Maximum = new decimal(new int[] { 250, 0, 0, 0 });
            nudTtsGain.Minimum = new decimal(new int[] { 100, 0, 0, 0 });
            nudTtsGain.Name = "nudTtsGain";
            nudTtsGain.Size = new Size(44, 23);
            nudTtsGain.TabIndex = 7;
            nudTtsGain.Value = new decimal(new int[] { 180, 0, 0, 0 });
            // 
            // lblRate
            // 
            lblRate.Anchor = AnchorStyles.None;
            lblRate.Location = new Point(17, 17);
            lblRate.Name = "lblRate";
            lblRate.Size = new Size(55, 15);
            lblRate.TabIndex = 2;
            lblRate.Text = "Vitesse";
            // 
            // nudVolume
            // 
            nudVolume.Anchor = AnchorStyles.None;
            nudVolume.Location = new Point(194, 13);
            nudVolume.Name = "nudVolume";
            nudVolume.Size = new Size(60, 23);
            nudVolume.TabIndex = 5;
            nudVolume.Value = new decimal(new int[] { 100, 0, 0, 0 });
            // 
            // lblVolume
            // 
            lblVolume.Anchor = AnchorStyles.None;
            lblVolume.Location = new Point(133, 17);
            lblVolume.Name = "lblVolume";
            lblVolume.Size = new Size(55, 15);
            lblVolume.TabIndex = 4;
            lblVolume.Text = "Volume";
            // 
            // nudRate
            // 
            nudRate.Anchor = AnchorStyles.None;
            nudRate.Location = new Point(78, 13);
            nudRate.Maximum = new decimal(new int[] { 10, 0, 0, 0 });
            nudRate.Minimum = new decimal(new int[] { 10, 0, 0, int.MinValue });
            nudRate.Name = "nudRate";
            nudRate.Size = new Size(44, 23);
            nudRate.TabIndex = 3;
            // 
            // txtTtsText
            // 
            txtTtsText.Anchor = AnchorStyles.None;
            txtTtsText.Location = new Point(107, 29);
            txtTtsText.Multiline = true;
            txtTtsText.Name = "txtTtsText";
            txtTtsText.Size = new Size(527, 159);
            txtTtsText.TabIndex = 0;
            // 
            // cbbVoices
            // 
            cbbVoices.Anchor = AnchorStyles.None;
            cbbVoices.DropDownStyle = ComboBoxStyle.DropDownList;
            cbbVoices.Location = new Point(641, 129);
            cbbVoices.Name = "cbbVoices";
            cbbVoices.Size = new Size(270, 23);
            cbbVoices.TabIndex = 1;
            // 
            // btnPreviewTts
            // 
            btnPreviewTts.Anchor = AnchorStyles.None;
            btnPreviewTts.Location = new Point(641, 158);
            btnPreviewTts.Name = "btnPreviewTts";
            btnPreviewTts.Size = new Size(90, 30);
            btnPreviewTts.TabIndex = 6;
            btnPreviewTts.Text = "▶ Écouter";
            btnPreviewTts.UseVisualStyleBackColor = true;
            btnPreviewTts.Click += btnPreviewTts_Click;
            // 
            // btnStopTts
            // 
            btnStopTts.Anchor = AnchorStyles.None;
            btnStopTts.Location = new Point(736, 158);
            btnStopTts.Name = "btnStopTts";
            btnStopTts.Size = new Size(70, 30);
            btnStopTts.TabIndex = 7;
            btnStopTts.Text = "■ Stop";
            btnStopTts.UseVisualStyleBackColor = true;
            btnStopTts.Click += btnStopTts_Click;
            // 
            // btnGenerateTts
            // 
            btnGenerateTts.Anchor = AnchorStyles.None;
            btnGenerateTts.Location = new Point(811, 158);
            btnGenerateTts.Name = "btnGenerateTts";
            btnGenerateTts.Size = new Size(100, 30);
            btnGenerateTts.TabIndex = 8;
            btnGenerateTts.Text = "Générer MP3";
            btnGenerateTts.UseVisualStyleBackColor = true;
            btnGenerateTts.Click += btnGenerateTts_Click;
            // 
            // grpPoints
            // 
            grpPoints.Controls.Add(tableLayoutPanel7);
            grpPoints.Dock = DockStyle.Fill;
            grpPoints.Location = new Point(1361, 3);
            grpPoints.Name = "grpPoints";
            grpPoints.Size = new Size(274, 719);
            grpPoints.TabIndex = 5;
            grpPoints.TabStop = false;
            grpPoints.Text = "Points GPS (Rules)";
            // 
            // tableLayoutPanel7
            // 
            tableLayoutPanel7.ColumnCount = 1;
            tableLayoutPanel7.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel7.Controls.Add(panel4, 0, 0);
            tableLayoutPanel7.Controls.Add(tableLayoutPanel8, 0, 1);
            tableLayoutPanel7.Controls.Add(tableLayoutPanel9, 0, 2);
            tableLayoutPanel7.Dock = DockStyle.Fill;
            tableLayoutPanel7.Location = new Point(3, 19);
            tableLayoutPanel7.Name = "tableLayoutPanel7";
            tableLayoutPanel7.RowCount = 3;
            tableLayoutPanel7.RowStyles.Add(new RowStyle(SizeType.Absolute, 134F));
            tableLayoutPanel7.RowStyles.Add(new RowStyle(SizeType.Percent, 55.555557F));
            tableLayoutPanel7.RowStyles.Add(new RowStyle(SizeType.Percent, 44.444443F));
            tableLayoutPanel7.Size = new Size(268, 697);
            tableLayoutPanel7.TabIndex = 14;
            // 
            // panel4
            // 
            panel4.Controls.Add(nudRadius);
            panel4.Controls.Add(lblPointName);
            panel4.Controls.Add(lblRadius);
            panel4.Controls.Add(txtPointName);
            panel4.Controls.Add(nudLon);
            panel4.Controls.Add(lblLat);
            panel4.Controls.Add(lblLon);
            panel4.Controls.Add(nudLat);
            panel4.Dock = DockStyle.Fill;
            panel4.Location = new Point(3, 3);
            panel4.Name = "panel4";
            panel4.Size = new Size(262, 128);
            panel4.TabIndex = 0;
            // 
            // nudRadius
            // 
            nudRadius.Anchor = AnchorStyles.None;
            nudRadius.Location = new Point(81, 97);
            nudRadius.Maximum = new decimal(new int[] { 300, 0, 0, 0 });
            nudRadius.Minimum = new decimal(new int[] { 5, 0, 0, 0 });
            nudRadius.Name = "nudRadius";
            nudRadius.Size = new Size(175, 23);
            nudRadius.TabIndex = 7;
            nudRadius.Value = new decimal(new int[] { 25, 0, 0, 0 });
            // 
            // lblPointName
            // 
            lblPointName.Anchor = AnchorStyles.None;
            lblPointName.Location = new Point(6, 10);
            lblPointName.Name = "lblPointName";
            lblPointName.Size = new Size(70, 15);
            lblPointName.TabIndex = 0;
            lblPointName.Text = "Nom";
            // 
            // lblRadius
            // 
            lblRadius.Anchor = AnchorStyles.None;
            lblRadius.Location = new Point(6, 100);
            lblRadius.Name = "lblRadius";
            lblRadius.Size = new Size(70, 15);
            lblRadius.TabIndex = 6;
            lblRadius.Text = "Rayon (m)";
            // 
            // txtPointName
            // 
            txtPointName.Anchor = AnchorStyles.None;
            txtPointName.Location = new Point(81, 7);
            txtPointName.Name = "txtPointName";
            txtPointName.Size = new Size(175, 23);
            txtPointName.TabIndex = 1;
            // 
            // nudLon
            // 
            nudLon.Anchor = AnchorStyles.None;
            nudLon.DecimalPlaces = 6;
            nudLon.Increment = new decimal(new int[] { 1, 0, 0, 393216 });
            nudLon.Location = new Point(81, 67);
            nudLon.Maximum = new decimal(new int[] { 180, 0, 0, 0 });
            nudLon.Minimum = new decimal(new int[] { 180, 0, 0, int.MinValue });
            nudLon.Name = "nudLon";
            nudLon.Size = new Size(175, 23);
            nudLon.TabIndex = 5;
            // 
            // lblLat
            // 
            lblLat.Anchor = AnchorStyles.None;
            lblLat.Location = new Point(6, 40);
            lblLat.Name = "lblLat";
            lblLat.Size = new Size(70, 15);
            lblLat.TabIndex = 2;
            lblLat.Text = "Latitude";
            // 
            // lblLon
            // 
            lblLon.Anchor = AnchorStyles.None;
            lblLon.Location = new Point(6, 70);
            lblLon.Name = "lblLon";
            lblLon.Size = new Size(70, 15);
            lblLon.TabIndex = 4;
            lblLon.Text = "Longitude";
            // 
            // nudLat
            // 
            nudLat.Anchor = AnchorStyles.None;
            nudLat.DecimalPlaces = 6;
            nudLat.Increment = new decimal(new int[] { 1, 0, 0, 393216 });
            nudLat.Location = new Point(81, 37);
            nudLat.Maximum = new decimal(new int[] { 90, 0, 0, 0 });
            nudLat.Minimum = new decimal(new int[] { 90, 0, 0, int.MinValue });
            nudLat.Name = "nudLat";
            nudLat.Size = new Size(175, 23);
            nudLat.TabIndex = 3;
            // 
            // tableLayoutPanel8
            // 
            tableLayoutPanel8.ColumnCount = 1;
            tableLayoutPanel8.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel8.Controls.Add(panel5, 0, 2);
            tableLayoutPanel8.Controls.Add(clbMp3, 0, 1);
            tableLayoutPanel8.Controls.Add(lblMp3Assoc, 0, 0);
            tableLayoutPanel8.Dock = DockStyle.Fill;
            tableLayoutPanel8.Location = new Point(3, 137);
            tableLayoutPanel8.Name = "tableLayoutPanel8";
            tableLayoutPanel8.RowCount = 3;
            tableLayoutPanel8.RowStyles.Add(new RowStyle(SizeType.Absolute, 25F));
            tableLayoutPanel8.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel8.RowStyles.Add(new RowStyle(SizeType.Absolute, 35F));
            tableLayoutPanel8.Size = new Size(262, 306);
            tableLayoutPanel8.TabIndex = 1;
            // 
            // panel5
            // 
            panel5.Controls.Add(btnAddPoint);
            panel5.Controls.Add(btnApplyEdit);
            panel5.Dock = DockStyle.Fill;
            panel5.Location = new Point(3, 274);
            panel5.Name = "panel5";
            panel5.Size = new Size(256, 29);
            panel5.TabIndex = 0;
            // 
            // btnAddPoint
            // 
            btnAddPoint.Anchor = AnchorStyles.None;
            btnAddPoint.Location = new Point(9, -1);
            btnAddPoint.Name = "btnAddPoint";
            btnAddPoint.Size = new Size(114, 30);
            btnAddPoint.TabIndex = 10;
            btnAddPoint.Text = "Ajouter point";
            btnAddPoint.UseVisualStyleBackColor = true;
            btnAddPoint.Click += btnAddPoint_Click;
            // 
            // btnApplyEdit
            // 
            btnApplyEdit.Anchor = AnchorStyles.None;
            btnApplyEdit.Location = new Point(133, -1);
            btnApplyEdit.Name = "btnApplyEdit";
            btnApplyEdit.Size = new Size(114, 30);
            btnApplyEdit.TabIndex = 11;
            btnApplyEdit.Text = "Appliquer modifs";
            btnApplyEdit.UseVisualStyleBackColor = true;
            btnApplyEdit.Click += btnApplyEdit_Click;
            // 
            // clbMp3
            // 
            clbMp3.Dock = DockStyle.Fill;
            clbMp3.Location = new Point(3, 28);
            clbMp3.Name = "clbMp3";
            clbMp3.Size = new Size(256, 240);
            clbMp3.TabIndex = 9;
            // 
            // lblMp3Assoc
            // 
            lblMp3Assoc.Anchor = AnchorStyles.None;
            lblMp3Assoc.Location = new Point(31, 5);
            lblMp3Assoc.Name = "lblMp3Assoc";
            lblMp3Assoc.Size = new Size(200, 15);
            lblMp3Assoc.TabIndex = 8;
            lblMp3Assoc.Text = "MP3 associés";
            // 
            // tableLayoutPanel9
            // 
            tableLayoutPanel9.ColumnCount = 1;
            tableLayoutPanel9.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel9.Controls.Add(btnDeletePoint, 0, 1);
            tableLayoutPanel9.Controls.Add(lstRules, 0, 0);
            tableLayoutPanel9.Dock = DockStyle.Fill;
            tableLayoutPanel9.Location = new Point(3, 449);
            tableLayoutPanel9.Name = "tableLayoutPanel9";
            tableLayoutPanel9.RowCount = 2;
            tableLayoutPanel9.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel9.RowStyles.Add(new RowStyle(SizeType.Absolute, 35F));
            tableLayoutPanel9.Size = new Size(262, 245);
            tableLayoutPanel9.TabIndex = 2;
            // 
            // btnDeletePoint
            // 
            btnDeletePoint.Anchor = AnchorStyles.None;
            btnDeletePoint.Location = new Point(6, 213);
            btnDeletePoint.Name = "btnDeletePoint";
            btnDeletePoint.Size = new Size(250, 29);
            btnDeletePoint.TabIndex = 13;
            btnDeletePoint.Text = "Supprimer point";
            btnDeletePoint.UseVisualStyleBackColor = true;
            btnDeletePoint.Click += btnDeletePoint_Click;
            // 
            // lstRules
            // 
            lstRules.Dock = DockStyle.Fill;
            lstRules.DrawMode = DrawMode.OwnerDrawFixed;
            lstRules.ItemHeight = 15;
            lstRules.Location = new Point(3, 3);
            lstRules.Name = "lstRules";
            lstRules.Size = new Size(256, 204);
            lstRules.TabIndex = 12;
            lstRules.DrawItem += lstRules_DrawItem;
            lstRules.SelectedIndexChanged += lstRules_SelectedIndexChanged;
            // 
            // tableLayoutPanel2
            // 
            tableLayoutPanel2.ColumnCount = 3;
            tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanel2.Controls.Add(tableLayoutPanel3, 0, 0);
            tableLayoutPanel2.Controls.Add(tableLayoutPanel4, 1, 0);
            tableLayoutPanel2.Controls.Add(grpPoints, 2, 0);
            tableLayoutPanel2.Dock = DockStyle.Fill;
            tableLayoutPanel2.Location = new Point(3, 93);
            tableLayoutPanel2.MinimumSize = new Size(1162, 710);
            tableLayoutPanel2.Name = "tableLayoutPanel2";
            tableLayoutPanel2.RowCount = 1;
            tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel2.Size = new Size(1638, 725);
            tableLayoutPanel2.TabIndex = 6;
            // 
            // tableLayoutPanel3
            // 
            tableLayoutPanel3.ColumnCount = 1;
            tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel3.Controls.Add(grpMp3, 0, 0);
            tableLayoutPanel3.Controls.Add(tabControl2, 0, 1);
            tableLayoutPanel3.Dock = DockStyle.Fill;
            tableLayoutPanel3.Location = new Point(3, 3);
            tableLayoutPanel3.MinimumSize = new Size(321, 704);
            tableLayoutPanel3.Name = "tableLayoutPanel3";
            tableLayoutPanel3.RowCount = 2;
            tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.Absolute, 280F));
            tableLayoutPanel3.Size = new Size(321, 719);
            tableLayoutPanel3.TabIndex = 7;
            // 
            // tabControl2
            // 
            tabControl2.Controls.Add(tabPage3);
            tabControl2.Controls.Add(tabPage1);
            tabControl2.Controls.Add(tabPage2);
            tabControl2.Dock = DockStyle.Fill;
            tabControl2.Location = new Point(3, 442);
            tabControl2.Name = "tabControl2";
            tabControl2.SelectedIndex = 0;
            tabControl2.Size = new Size(315, 274);
            tabControl2.TabIndex = 5;
            // 
            // tabPage3
            // 
            tabPage3.Controls.Add(lblTenant);
            tabPage3.Controls.Add(btnGestionSecoursAlertes);
            tabPage3.Location = new Point(4, 24);
            tabPage3.Name = "tabPage3";
            tabPage3.Size = new Size(307, 246);
            tabPage3.TabIndex = 2;
            tabPage3.Text = "Secours/Alertes";
            tabPage3.UseVisualStyleBackColor = true;
            // 
            // lblTenant
            // 
            lblTenant.Anchor = AnchorStyles.None;
            lblTenant.Location = new Point(18, 158);
            lblTenant.Name = "lblTenant";
            lblTenant.Size = new Size(270, 86);
            lblTenant.TabIndex = 4;
            lblTenant.Text = "Export crée avec succès.";
            lblTenant.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // btnGestionSecoursAlertes
            // 
            btnGestionSecoursAlertes.Anchor = AnchorStyles.None;
            btnGestionSecoursAlertes.Location = new Point(9, 96);
            btnGestionSecoursAlertes.Name = "btnGestionSecoursAlertes";
            btnGestionSecoursAlertes.Size = new Size(289, 55);
            btnGestionSecoursAlertes.TabIndex = 2;
            btnGestionSecoursAlertes.Text = "Gestion Secours/Alertes";
            btnGestionSecoursAlertes.UseVisualStyleBackColor = true;
            btnGestionSecoursAlertes.Click += btnGestionSecoursAlertes_Click;
            // 
            // tabPage1
            // 
            tabPage1.Controls.Add(groupBox2);
            tabPage1.Location = new Point(4, 24);
            tabPage1.Name = "tabPage1";
            tabPage1.Padding = new Padding(3);
            tabPage1.Size = new Size(307, 246);
            tabPage1.TabIndex = 0;
            tabPage1.Text = "Export vers Module";
            tabPage1.UseVisualStyleBackColor = true;
            // 
            // groupBox2
            // 
            groupBox2.Controls.Add(progressBarTotal);
            groupBox2.Controls.Add(lblAvancetransfert);
            groupBox2.Controls.Add(progressBar1);
            groupBox2.Controls.Add(lblProgress);
            groupBox2.Controls.Add(btnEnvoyerProjet);
            groupBox2.Controls.Add(txtLog);
            groupBox2.Dock = DockStyle.Fill;
            groupBox2.Location = new Point(3, 3);
            groupBox2.Name = "groupBox2";
            groupBox2.Size = new Size(301, 240);
            groupBox2.TabIndex = 8;
            groupBox2.TabStop = false;
            groupBox2.Text = "Export vers Module";
            // 
            // progressBarTotal
            // 
            progressBarTotal.Anchor = AnchorStyles.None;
            progressBarTotal.Location = new Point(3, 208);
            progressBarTotal.Name = "progressBarTotal";
            progressBarTotal.Size = new Size(296, 23);
            progressBarTotal.TabIndex = 8;
            // 
            // lblAvancetransfert
            // 
            lblAvancetransfert.Anchor = AnchorStyles.None;
            lblAvancetransfert.Location = new Point(6, 183);
            lblAvancetransfert.Name = "lblAvancetransfert";
            lblAvancetransfert.Size = new Size(293, 22);
            lblAvancetransfert.TabIndex = 9;
            lblAvancetransfert.Text = "Aucun transfert: 0/0 fichiers";
            lblAvancetransfert.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblProgress
            // 
            lblProgress.Anchor = AnchorStyles.None;
            lblProgress.Location = new Point(5, 132);
            lblProgress.Name = "lblProgress";
            lblProgress.Size = new Size(293, 22);
            lblProgress.TabIndex = 6;
            lblProgress.Text = "Aucun fichier: 0/0 octets";
            lblProgress.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // txtLog
            // 
            txtLog.Anchor = AnchorStyles.None;
            txtLog.BackColor = Color.BlanchedAlmond;
            txtLog.Location = new Point(-1, 60);
            txtLog.Multiline = true;
            txtLog.Name = "txtLog";
            txtLog.Size = new Size(303, 69);
            txtLog.TabIndex = 7;
            // 
            // tabPage2
            // 
            tabPage2.Controls.Add(grpSd);
            tabPage2.Location = new Point(4, 24);
            tabPage2.Name = "tabPage2";
            tabPage2.Padding = new Padding(3);
            tabPage2.Size = new Size(307, 246);
            tabPage2.TabIndex = 1;
            tabPage2.Text = "Export ver SD";
            tabPage2.UseVisualStyleBackColor = true;
            // 
            // tableLayoutPanel4
            // 
            tableLayoutPanel4.ColumnCount = 1;
            tableLayoutPanel4.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel4.Controls.Add(grpTts, 0, 1);
            tableLayoutPanel4.Controls.Add(grpMap, 0, 0);
            tableLayoutPanel4.Dock = DockStyle.Fill;
            tableLayoutPanel4.Location = new Point(330, 3);
            tableLayoutPanel4.Name = "tableLayoutPanel4";
            tableLayoutPanel4.RowCount = 2;
            tableLayoutPanel4.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel4.RowStyles.Add(new RowStyle());
            tableLayoutPanel4.Size = new Size(1025, 719);
            tableLayoutPanel4.TabIndex = 8;
            // 
            // tableLayoutPanel5
            // 
            tableLayoutPanel5.ColumnCount = 1;
            tableLayoutPanel5.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel5.Controls.Add(grpProject, 0, 0);
            tableLayoutPanel5.Controls.Add(tableLayoutPanel2, 0, 1);
            tableLayoutPanel5.Dock = DockStyle.Fill;
            tableLayoutPanel5.Location = new Point(0, 0);
            tableLayoutPanel5.Name = "tableLayoutPanel5";
            tableLayoutPanel5.RowCount = 2;
            tableLayoutPanel5.RowStyles.Add(new RowStyle(SizeType.Absolute, 90F));
            tableLayoutPanel5.RowStyles.Add(new RowStyle());
            tableLayoutPanel5.Size = new Size(1644, 821);
            tableLayoutPanel5.TabIndex = 7;
            // 
            // Form1
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1644, 821);
            Controls.Add(tableLayoutPanel5);
            Icon = (Icon)resources.GetObject("$this.Icon");
            MinimumSize = new Size(1200, 860);
            Name = "Form1";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "KayakAudioguide - Builder";
            WindowState = FormWindowState.Maximized;
            FormClosing += Form1_FormClosing;
            grpProject.ResumeLayout(false);
            grpProject.PerformLayout();
            grpMp3.ResumeLayout(false);
            tabControl1.ResumeLayout(false);
            TPpersonnel.ResumeLayout(false);
            panel3.ResumeLayout(false);
            panel2.ResumeLayout(false);
            TPsystem.ResumeLayout(false);
            panel7.ResumeLayout(false);
            panel8.ResumeLayout(false);
            grpSd.ResumeLayout(false);
            grpMap.ResumeLayout(false);
            tableLayoutPanel1.ResumeLayout(false);
            panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)numSimSpeedX).EndInit();
            panel9.ResumeLayout(false);
            tableLayoutPanel6.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)webMap).EndInit();
            panel10.ResumeLayout(false);
            grpTts.ResumeLayout(false);
            grpTts.PerformLayout();
            groupBox1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)nudTtsGain).EndInit();
            ((System.ComponentModel.ISupportInitialize)nudVolume).EndInit();
            ((System.ComponentModel.ISupportInitialize)nudRate).EndInit();
            grpPoints.ResumeLayout(false);
            tableLayoutPanel7.ResumeLayout(false);
            panel4.ResumeLayout(false);
            panel4.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)nudRadius).EndInit();
            ((System.ComponentModel.ISupportInitialize)nudLon).EndInit();
            ((System.ComponentModel.ISupportInitialize)nudLat).EndInit();
            tableLayoutPanel8.ResumeLayout(false);
            panel5.ResumeLayout(false);
            tableLayoutPanel9.ResumeLayout(false);
            tableLayoutPanel2.ResumeLayout(false);
            tableLayoutPanel3.ResumeLayout(false);
            tabControl2.ResumeLayout(false);
            tabPage3.ResumeLayout(false);
            tabPage1.ResumeLayout(false);
            groupBox2.ResumeLayout(false);
            groupBox2.PerformLayout();
            tabPage2.ResumeLayout(false);
            tableLayoutPanel4.ResumeLayout(false);
            tableLayoutPanel5.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
