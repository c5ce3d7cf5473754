using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace KayakAudioguide.Screens
{
    public sealed partial class Mp3TtsScreen
    {
        private IContainer? components = null;

        private Label _lblTitle = null!;

        // Projet MP3
        private GroupBox grpProjectMp3 = null!;
        private ListBox _lstMp3 = null!;
        private Button _btnImportMp3 = null!;
        private Button _btnPlayMp3 = null!;
        private Button _btnStopMp3 = null!;
        private Button _btnDeleteMp3 = null!;
        private Button _btnBoostMp3 = null!;

        // System MP3
        private GroupBox grpSystemMp3 = null!;
        private ListBox _lstMp3System = null!;
        private Button _btnImportSystemMp3 = null!;
        private Button _btnPlaySystemMp3 = null!;
        private Button _btnStopSystemMp3 = null!;
        private Button _btnBoostSystemMp3 = null!;
        private Button _btnReplaceSystemMp3 = null!;

        // TTS
        private GroupBox grpTts = null!;
        private Button _btnStopTts = null!;
        private NumericUpDown _nudTtsRate = null!;
        private NumericUpDown _nudTtsVolume = null!;
        private NumericUpDown _nudTtsGain = null!;
        private ComboBox _cbbVoices = null!;
        private TextBox _txtTts = null!;
        private Button _btnPreviewTts = null!;
        private Button _btnGenerateTts = null!;

        // Layout
        private TableLayoutPanel projectMp3Layout = null!;
        private TableLayoutPanel systemMp3Layout = null!;
        private FlowLayoutPanel mp3Buttons = null!;
        private FlowLayoutPanel systemButtons = null!;
        private Label lblVoice = null!;
        private Label lblRate = null!;
        private Label lblVol = null!;
        private Label lblGain = null!;
        private Label lblText = null!;
        private TableLayoutPanel tableLayoutPanel1;
        private Label _lblProject;
        private TableLayoutPanel tableLayoutPanel2;
        private TableLayoutPanel tableLayoutPanel3;
        private TableLayoutPanel tableLayoutPanel4;
        private TableLayoutPanel tableLayoutPanel7;
        private TableLayoutPanel tableLayoutPanel5;
        private TableLayoutPanel tableLayoutPanel6;
        private Panel panel1;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _lblTitle = new Label();
            grpProjectMp3 = new GroupBox();
            projectMp3Layout = new TableLayoutPanel();
            _lstMp3 = new ListBox();
            mp3Buttons = new FlowLayoutPanel();
            _btnImportMp3 = new Button();
            _btnPlayMp3 = new Button();
            _btnStopMp3 = new Button();
            _btnBoostMp3 = new Button();
            _btnDeleteMp3 = new Button();
            grpSystemMp3 = new GroupBox();
            systemMp3Layout = new TableLayoutPanel();
            _lstMp3System = new ListBox();
            systemButtons = new FlowLayoutPanel();
            _btnImportSystemMp3 = new Button();
            _btnPlaySystemMp3 = new Button();
            _btnStopSystemMp3 = new Button();
            _btnBoostSystemMp3 = new Button();
            _btnReplaceSystemMp3 = new Button();
            grpTts = new GroupBox();
            tableLayoutPanel3 = new TableLayoutPanel();
            tableLayoutPanel4 = new TableLayoutPanel();
            _cbbVoices = new ComboBox();
            lblVoice = new Label();
            tableLayoutPanel5 = new TableLayoutPanel();
            _nudTtsRate = new NumericUpDown();
            lblRate = new Label();
            tableLayoutPanel6 = new TableLayoutPanel();
            lblText = new Label();
            _txtTts = new TextBox();
            panel1 = new Panel();
            _btnPreviewTts = new Button();
            _btnStopTts = new Button();
            _btnGenerateTts = new Button();
            tableLayoutPanel7 = new TableLayoutPanel();
            _nudTtsGain = new NumericUpDown();
            lblGain = new Label();
            lblVol = new Label();
            _nudTtsVolume = new NumericUpDown();
            tableLayoutPanel1 = new TableLayoutPanel();
            tableLayoutPanel2 = new TableLayoutPanel();
            _lblProject = new Label();
            grpProjectMp3.SuspendLayout();
            projectMp3Layout.SuspendLayout();
            mp3Buttons.SuspendLayout();
            grpSystemMp3.SuspendLayout();
            systemMp3Layout.SuspendLayout();
            systemButtons.SuspendLayout();
            grpTts.SuspendLayout();
            tableLayoutPanel3.SuspendLayout();
            tableLayoutPanel4.SuspendLayout();
            tableLayoutPanel5.SuspendLayout();
            ((ISupportInitialize)_nudTtsRate).BeginInit();
            tableLayoutPanel6.SuspendLayout();
            panel1.SuspendLayout();
            tableLayoutPanel7.SuspendLayout();
            ((ISupportInitialize)_nudTtsGain).BeginInit();
            ((ISupportInitialize)_nudTtsVolume).BeginInit();
            tableLayoutPanel1.SuspendLayout();
            tableLayoutPanel2.SuspendLayout();
            SuspendLayout();
            // 
            // _lblTitle
            // 
            _lblTitle.AutoSize = true;
            _lblTitle.Dock = DockStyle.Fill;
            _lblTitle.Font = new Font("Segoe UI", 18F, FontStyle.Bold);
            _lblTitle.Location = new Point(3, 0);
            _lblTitle.Name = "_lblTitle";
            _lblTitle.Size = new Size(1521, 38);
            _lblTitle.TabIndex = 0;
            _lblTitle.Text = "2. MP3 / TTS";
            // 
            // grpProjectMp3
            // 
            grpProjectMp3.Controls.Add(projectMp3Layout);
            grpProjectMp3.Dock = DockStyle.Fill;
            grpProjectMp3.Location = new Point(510, 3);
            grpProjectMp3.Name = "grpProjectMp3";
            grpProjectMp3.Size = new Size(501, 573);
            grpProjectMp3.TabIndex = 0;
            grpProjectMp3.TabStop = false;
            grpProjectMp3.Text = "MP3 projet";
            // 
            // projectMp3Layout
            // 
            projectMp3Layout.ColumnCount = 1;
            projectMp3Layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            projectMp3Layout.Controls.Add(_lstMp3, 0, 0);
            projectMp3Layout.Controls.Add(mp3Buttons, 0, 1);
            projectMp3Layout.Dock = DockStyle.Fill;
            projectMp3Layout.Location = new Point(3, 19);
            projectMp3Layout.Name = "projectMp3Layout";
            projectMp3Layout.RowCount = 2;
            projectMp3Layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            projectMp3Layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            projectMp3Layout.Size = new Size(495, 551);
            projectMp3Layout.TabIndex = 0;
            // 
            // _lstMp3
            // 
            _lstMp3.Dock = DockStyle.Fill;
            _lstMp3.ItemHeight = 15;
            _lstMp3.Location = new Point(3, 3);
            _lstMp3.Name = "_lstMp3";
            _lstMp3.Size = new Size(489, 508);
            _lstMp3.TabIndex = 0;
            // 
            // mp3Buttons
            // 
            mp3Buttons.AutoSize = true;
            mp3Buttons.Controls.Add(_btnImportMp3);
            mp3Buttons.Controls.Add(_btnPlayMp3);
            mp3Buttons.Controls.Add(_btnStopMp3);
            mp3Buttons.Controls.Add(_btnBoostMp3);
            mp3Buttons.Controls.Add(_btnDeleteMp3);
            mp3Buttons.Dock = DockStyle.Fill;
            mp3Buttons.Location = new Point(3, 517);
            mp3Buttons.Name = "mp3Buttons";
            mp3Buttons.Size = new Size(489, 31);
            mp3Buttons.TabIndex = 1;
            // 
            // _btnImportMp3
            // 
            _btnImportMp3.AutoSize = true;
            _btnImportMp3.Location = new Point(3, 3);
            _btnImportMp3.Name = "_btnImportMp3";
            _btnImportMp3.Size = new Size(75, 25);
            _btnImportMp3.TabIndex = 0;
            _btnImportMp3.Text = "Importer...";
            // 
            // _btnPlayMp3
            // 
            _btnPlayMp3.AutoSize = true;
            _btnPlayMp3.Location = new Point(84, 3);
            _btnPlayMp3.Name = "_btnPlayMp3";
            _btnPlayMp3.Size = new Size(75, 25);
            _btnPlayMp3.TabIndex = 1;
            _btnPlayMp3.Text = "▶ Lecture";
            // 
            // _btnStopMp3
            // 
            _btnStopMp3.AutoSize = true;
            _btnStopMp3.Location = new Point(165, 3);
            _btnStopMp3.Name = "_btnStopMp3";
            _btnStopMp3.Size = new Size(75, 25);
            _btnStopMp3.TabIndex = 2;
            _btnStopMp3.Text = "■ Stop";
            // 
            // _btnBoostMp3
            // 
            _btnBoostMp3.AutoSize = true;
            _btnBoostMp3.Location = new Point(246, 3);
            _btnBoostMp3.Name = "_btnBoostMp3";
            _btnBoostMp3.Size = new Size(75, 25);
            _btnBoostMp3.TabIndex = 3;
            _btnBoostMp3.Text = "Boost MP3";
            // 
            // _btnDeleteMp3
            // 
            _btnDeleteMp3.AutoSize = true;
            _btnDeleteMp3.Location = new Point(327, 3);
            _btnDeleteMp3.Name = "_btnDeleteMp3";
            _btnDeleteMp3.Size = new Size(75, 25);
            _btnDeleteMp3.TabIndex = 4;
            _btnDeleteMp3.Text = "Supprimer";
            // 
            // grpSystemMp3
            // 
            grpSystemMp3.Controls.Add(systemMp3Layout);
            grpSystemMp3.Dock = DockStyle.Fill;
            grpSystemMp3.Location = new Point(1017, 3);
            grpSystemMp3.Name = "grpSystemMp3";
            grpSystemMp3.Size = new Size(501, 573);
            grpSystemMp3.TabIndex = 1;
            grpSystemMp3.TabStop = false;
            grpSystemMp3.Text = "MP3 system";
            // 
            // systemMp3Layout
            // 
            systemMp3Layout.ColumnCount = 1;
            systemMp3Layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            systemMp3Layout.Controls.Add(_lstMp3System, 0, 0);
            systemMp3Layout.Controls.Add(systemButtons, 0, 1);
            systemMp3Layout.Dock = DockStyle.Fill;
            systemMp3Layout.Location = new Point(3, 19);
            systemMp3Layout.Name = "systemMp3Layout";
            systemMp3Layout.RowCount = 2;
            systemMp3Layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            systemMp3Layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            systemMp3Layout.Size = new Size(495, 551);
            systemMp3Layout.TabIndex = 0;
            // 
            // _lstMp3System
            // 
            _lstMp3System.Dock = DockStyle.Fill;
            _lstMp3System.ItemHeight = 15;
            _lstMp3System.Location = new Point(3, 3);
            _lstMp3System.Name = "_lstMp3System";
            _lstMp3System.Size = new Size(489, 508);
            _lstMp3System.TabIndex = 0;
            // 
            // systemButtons
            // 
            systemButtons.AutoSize = true;
            systemButtons.Controls.Add(_btnImportSystemMp3);
            systemButtons.Controls.Add(_btnPlaySystemMp3);
            systemButtons.Controls.Add(_btnStopSystemMp3);
            systemButtons.Controls.Add(_btnBoostSystemMp3);
            systemButtons.Controls.Add(_btnReplaceSystemMp3);
            systemButtons.Dock = DockStyle.Fill;
            systemButtons.Location = new Point(3, 517);
            systemButtons.Name = "systemButtons";
            systemButtons.Size = new Size(489, 31);
            systemButtons.TabIndex = 1;
            // 
            // _btnImportSystemMp3
            // 
            _btnImportSystemMp3.AutoSize = true;
            _btnImportSystemMp3.Location = new Point(3, 3);
            _btnImportSystemMp3.Name = "_btnImportSystemMp3";
            _btnImportSystemMp3.Size = new Size(75, 25);
            _btnImportSystemMp3.TabIndex = 0;
            _btnImportSystemMp3.Text = "Importer...";
            // 
            // _btnPlaySystemMp3
            // 
            _btnPlaySystemMp3.AutoSize = true;
            _btnPlaySystemMp3.Location = new Point(84, 3);
            _btnPlaySystemMp3.Name = "_btnPlaySystemMp3";
            _btnPlaySystemMp3.Size = new Size(75, 25);
            _btnPlaySystemMp3.TabIndex = 1;
            _btnPlaySystemMp3.Text = "▶ Lecture";
            // 
            // _btnStopSystemMp3
            // 
            _btnStopSystemMp3.AutoSize = true;
            _btnStopSystemMp3.Location = new Point(165, 3);
            _btnStopSystemMp3.Name = "_btnStopSystemMp3";
            _btnStopSystemMp3.Size = new Size(75, 25);
            _btnStopSystemMp3.TabIndex = 2;
            _btnStopSystemMp3.Text = "■ Stop";
            // 
            // _btnBoostSystemMp3
            // 
            _btnBoostSystemMp3.AutoSize = true;
            _btnBoostSystemMp3.Location = new Point(246, 3);
            _btnBoostSystemMp3.Name = "_btnBoostSystemMp3";
            _btnBoostSystemMp3.Size = new Size(75, 25);
            _btnBoostSystemMp3.TabIndex = 3;
            _btnBoostSystemMp3.Text = "Boost MP3";
            // 
            // _btnReplaceSystemMp3
            // 
            _btnReplaceSystemMp3.AutoSize = true;
            _btnReplaceSystemMp3.Location = new Point(327, 3);
            _btnReplaceSystemMp3.Name = "_btnReplaceSystemMp3";
            _btnReplaceSystemMp3.Size = new Size(75, 25);
            _btnReplaceSystemMp3.TabIndex = 4;
            _btnReplaceSystemMp3.Text = "Remplacer";
            // 
            // grpTts
            // 
            grpTts.Controls.Add(tableLayoutPanel3);
            grpTts.Controls.Add(tableLayoutPanel7);
            grpTts.Dock = DockStyle.Fill;
            grpTts.Location = new Point(3, 3);
            grpTts.Name = "grpTts";
            grpTts.Size = new Size(501, 573);
            grpTts.TabIndex = 2;
            grpTts.TabStop = false;
            grpTts.Text = "Texte ➜ MP3 (TTS)";
            // 
            // tableLayoutPanel3
            // 
            tableLayoutPanel3.ColumnCount = 1;
            tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel3.Controls.Add(tableLayoutPanel4, 0, 0);
            tableLayoutPanel3.Controls.Add(tableLayoutPanel5, 0, 1);
            tableLayoutPanel3.Controls.Add(tableLayoutPanel6, 0, 2);
            tableLayoutPanel3.Controls.Add(_txtTts, 0, 3);
            tableLayoutPanel3.Controls.Add(panel1, 0, 4);
            tableLayoutPanel3.Dock = DockStyle.Fill;
            tableLayoutPanel3.Location = new Point(3, 19);
            tableLayoutPanel3.Name = "tableLayoutPanel3";
            tableLayoutPanel3.RowCount = 5;
            tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            tableLayoutPanel3.Size = new Size(495, 551);
            tableLayoutPanel3.TabIndex = 1;
            // 
            // tableLayoutPanel4
            // 
            tableLayoutPanel4.ColumnCount = 2;
            tableLayoutPanel4.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112F));
            tableLayoutPanel4.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanel4.Controls.Add(_cbbVoices, 1, 0);
            tableLayoutPanel4.Controls.Add(lblVoice, 0, 0);
            tableLayoutPanel4.Dock = DockStyle.Fill;
            tableLayoutPanel4.Location = new Point(3, 3);
            tableLayoutPanel4.Name = "tableLayoutPanel4";
            tableLayoutPanel4.RowCount = 1;
            tableLayoutPanel4.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel4.Size = new Size(489, 26);
            tableLayoutPanel4.TabIndex = 0;
            // 
            // _cbbVoices
            // 
            _cbbVoices.Dock = DockStyle.Fill;
            _cbbVoices.DropDownStyle = ComboBoxStyle.DropDownList;
            _cbbVoices.Location = new Point(115, 3);
            _cbbVoices.Name = "_cbbVoices";
            _cbbVoices.Size = new Size(371, 23);
            _cbbVoices.TabIndex = 1;
            // 
            // lblVoice
            // 
            lblVoice.AutoSize = true;
            lblVoice.Dock = DockStyle.Fill;
            lblVoice.Location = new Point(3, 0);
            lblVoice.Name = "lblVoice";
            lblVoice.Size = new Size(106, 26);
            lblVoice.TabIndex = 0;
            lblVoice.Text = "Voix :";
            lblVoice.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // tableLayoutPanel5
            // 
            tableLayoutPanel5.ColumnCount = 2;
            tableLayoutPanel5.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112F));
            tableLayoutPanel5.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanel5.Controls.Add(_nudTtsRate, 1, 0);
            tableLayoutPanel5.Controls.Add(lblRate, 0, 0);
            tableLayoutPanel5.Dock = DockStyle.Fill;
            tableLayoutPanel5.Location = new Point(3, 35);
            tableLayoutPanel5.Name = "tableLayoutPanel5";
            tableLayoutPanel5.RowCount = 1;
            tableLayoutPanel5.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel5.Size = new Size(489, 26);
            tableLayoutPanel5.TabIndex = 1;
            // 
            // _nudTtsRate
            // 
            _nudTtsRate.Location = new Point(115, 3);
            _nudTtsRate.Maximum = new decimal(new int[] { 10, 0, 0, 0 });
            _nudTtsRate.Minimum = new decimal(new int[] { 10, 0, 0, int.MinValue });
            _nudTtsRate.Name = "_nudTtsRate";
            _nudTtsRate.Size = new Size(120, 23);
            _nudTtsRate.TabIndex = 3;
            // 
            // lblRate
            // 
            lblRate.AutoSize = true;
            lblRate.Dock = DockStyle.Fill;
            lblRate.Location = new Point(3, 0);
            lblRate.Name = "lblRate";
            lblRate.Size = new Size(106, 26);
            lblRate.TabIndex = 2;
            lblRate.Text = "Vitesse (-10..10) :";
            lblRate.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // tableLayoutPanel6
            // 
            tableLayoutPanel6.ColumnCount = 2;
            tableLayoutPanel6.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112F));
            tableLayoutPanel6.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanel6.Controls.Add(lblText, 0, 0);
            tableLayoutPanel6.Dock = DockStyle.Fill;
            tableLayoutPanel6.Location = new Point(3, 67);
            tableLayoutPanel6.Name = "tableLayoutPanel6";
            tableLayoutPanel6.RowCount = 1;
            tableLayoutPanel6.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel6.Size = new Size(489, 26);
            tableLayoutPanel6.TabIndex = 2;
            // 
            // lblText
            // 
            lblText.AutoSize = true;
            lblText.Dock = DockStyle.Fill;
            lblText.Location = new Point(3, 0);
            lblText.Name = "lblText";
            lblText.Size = new Size(106, 26);
            lblText.TabIndex = 8;
            lblText.Text = "Texte :";
            lblText.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // _txtTts
            // 
            _txtTts.Dock = DockStyle.Fill;
            _txtTts.Location = new Point(3, 99);
            _txtTts.Multiline = true;
            _txtTts.Name = "_txtTts";
            _txtTts.ScrollBars = ScrollBars.Vertical;
            _txtTts.Size = new Size(489, 417);
            _txtTts.TabIndex = 9;
            // 
            // panel1
            // 
            panel1.Controls.Add(_btnPreviewTts);
            panel1.Controls.Add(_btnStopTts);
            panel1.Controls.Add(_btnGenerateTts);
            panel1.Dock = DockStyle.Fill;
            panel1.Location = new Point(3, 522);
            panel1.Name = "panel1";
            panel1.Size = new Size(489, 26);
            panel1.TabIndex = 11;
            // 
            // _btnPreviewTts
            // 
            _btnPreviewTts.Anchor = AnchorStyles.None;
            _btnPreviewTts.AutoSize = true;
            _btnPreviewTts.Location = new Point(115, 1);
            _btnPreviewTts.Name = "_btnPreviewTts";
            _btnPreviewTts.Size = new Size(87, 25);
            _btnPreviewTts.TabIndex = 0;
            _btnPreviewTts.Text = "▶ Préécouter";
            // 
            // _btnStopTts
            // 
            _btnStopTts.Anchor = AnchorStyles.None;
            _btnStopTts.AutoSize = true;
            _btnStopTts.Location = new Point(208, 1);
            _btnStopTts.Name = "_btnStopTts";
            _btnStopTts.Size = new Size(75, 25);
            _btnStopTts.TabIndex = 1;
            _btnStopTts.Text = "■ Stop";
            // 
            // _btnGenerateTts
            // 
            _btnGenerateTts.Anchor = AnchorStyles.None;
            _btnGenerateTts.AutoSize = true;
            _btnGenerateTts.Location = new Point(289, 1);
            _btnGenerateTts.Name = "_btnGenerateTts";
            _btnGenerateTts.Size = new Size(85, 25);
            _btnGenerateTts.TabIndex = 2;
            _btnGenerateTts.Text = "Générer MP3";
            // 
            // tableLayoutPanel7
            // 
            tableLayoutPanel7.ColumnCount = 2;
            tableLayoutPanel7.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tableLayoutPanel7.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tableLayoutPanel7.Controls.Add(_nudTtsGain, 1, 1);
            tableLayoutPanel7.Controls.Add(lblGain, 0, 1);
            tableLayoutPanel7.Controls.Add(lblVol, 0, 0);
            tableLayoutPanel7.Controls.Add(_nudTtsVolume, 1, 0);
            tableLayoutPanel7.Dock = DockStyle.Top;
            tableLayoutPanel7.Location = new Point(3, 240);
            tableLayoutPanel7.Name = "tableLayoutPanel7";
            tableLayoutPanel7.RowCount = 2;
            tableLayoutPanel7.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            tableLayoutPanel7.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            tableLayoutPanel7.Size = new Size(409, 54);
            tableLayoutPanel7.TabIndex = 2;
            // 
            // _nudTtsGain
            // 
            _nudTtsGain.Location = new Point(207, 30);
            _nudTtsGain.Maximum = new decimal(new int[] { 400, 0, 0, 0 });
            _nudTtsGain.Minimum = new decimal(new int[] { 10, 0, 0, 0 });
            _nudTtsGain.Name = "_nudTtsGain";
            _nudTtsGain.Size = new Size(120, 23);
            _nudTtsGain.TabIndex = 7;
            _nudTtsGain.Value = new decimal(new int[] { 100, 0, 0, 0 });
            // 
            // lblGain
            // 
            lblGain.AutoSize = true;
            lblGain.Location = new Point(3, 27);
            lblGain.Name = "lblGain";
            lblGain.Size = new Size(79, 15);
            lblGain.TabIndex = 6;
            lblGain.Text = "Gain MP3 (%)";
            // 
            // lblVol
            // 
            lblVol.AutoSize = true;
            lblVol.Location = new Point(3, 0);
            lblVol.Name = "lblVol";
            lblVol.Size = new Size(88, 15);
            lblVol.TabIndex = 4;
            lblVol.Text = "Volume (0..100)";
            // 
            // _nudTtsVolume
            // 
            _nudTtsVolume.Location = new Point(207, 3);
            _nudTtsVolume.Name = "_nudTtsVolume";
            _nudTtsVolume.Size = new Size(120, 23);
            _nudTtsVolume.TabIndex = 5;
            _nudTtsVolume.Value = new decimal(new int[] { 100, 0, 0, 0 });
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.ColumnCount = 1;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.Controls.Add(tableLayoutPanel2, 0, 2);
            tableLayoutPanel1.Controls.Add(_lblTitle, 0, 0);
            tableLayoutPanel1.Controls.Add(_lblProject, 0, 1);
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.Location = new Point(0, 0);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 3;
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.Size = new Size(1527, 661);
            tableLayoutPanel1.TabIndex = 1;
            // 
            // tableLayoutPanel2
            // 
            tableLayoutPanel2.ColumnCount = 3;
            tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33333F));
            tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33333F));
            tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33333F));
            tableLayoutPanel2.Controls.Add(grpSystemMp3, 2, 0);
            tableLayoutPanel2.Controls.Add(grpProjectMp3, 1, 0);
            tableLayoutPanel2.Controls.Add(grpTts, 0, 0);
            tableLayoutPanel2.Dock = DockStyle.Fill;
            tableLayoutPanel2.Location = new Point(3, 79);
            tableLayoutPanel2.Name = "tableLayoutPanel2";
            tableLayoutPanel2.RowCount = 1;
            tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel2.Size = new Size(1521, 579);
            tableLayoutPanel2.TabIndex = 2;
            // 
            // _lblProject
            // 
            _lblProject.AutoSize = true;
            _lblProject.Dock = DockStyle.Fill;
            _lblProject.Location = new Point(3, 38);
            _lblProject.Name = "_lblProject";
            _lblProject.Size = new Size(1521, 38);
            _lblProject.TabIndex = 3;
            _lblProject.Text = "label Projet";
            // 
            // Mp3TtsScreen
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(tableLayoutPanel1);
            Name = "Mp3TtsScreen";
            Size = new Size(1527, 661);
            grpProjectMp3.ResumeLayout(false);
            projectMp3Layout.ResumeLayout(false);
            projectMp3Layout.PerformLayout();
            mp3Buttons.ResumeLayout(false);
            mp3Buttons.PerformLayout();
            grpSystemMp3.ResumeLayout(false);
            systemMp3Layout.ResumeLayout(false);
            systemMp3Layout.PerformLayout();
            systemButtons.ResumeLayout(false);
            systemButtons.PerformLayout();
            grpTts.ResumeLayout(false);
            tableLayoutPanel3.ResumeLayout(false);
            tableLayoutPanel3.PerformLayout();
            tableLayoutPanel4.ResumeLayout(false);
            tableLayoutPanel4.PerformLayout();
            tableLayoutPanel5.ResumeLayout(false);
            tableLayoutPanel5.PerformLayout();
            ((ISupportInitialize)_nudTtsRate).EndInit();
            tableLayoutPanel6.ResumeLayout(false);
            tableLayoutPanel6.PerformLayout();
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            tableLayoutPanel7.ResumeLayout(false);
            tableLayoutPanel7.PerformLayout();
            ((ISupportInitialize)_nudTtsGain).EndInit();
            ((ISupportInitialize)_nudTtsVolume).EndInit();
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel1.PerformLayout();
            tableLayoutPanel2.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
