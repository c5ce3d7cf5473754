namespace KayakAudioguide.Screens
{
    partial class SecoursAlertesScreen
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.TableLayoutPanel rootLayout;
        private System.Windows.Forms.Label lblTitle;
        private System.Windows.Forms.Label lblDestinationsTitle;
        private System.Windows.Forms.FlowLayoutPanel actionPanel;
        private System.Windows.Forms.FlowLayoutPanel destinationButtonPanel;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.rootLayout = new System.Windows.Forms.TableLayoutPanel();
            this.lblTitle = new System.Windows.Forms.Label();
            this.lblDestinationsTitle = new System.Windows.Forms.Label();
            this._lblProject = new System.Windows.Forms.Label();
            this._lblTenant = new System.Windows.Forms.Label();
            this.actionPanel = new System.Windows.Forms.FlowLayoutPanel();
            this._btnOpenAlertConfig = new System.Windows.Forms.Button();
            this._lblAlertState = new System.Windows.Forms.Label();
            this._lblStatus = new System.Windows.Forms.Label();
            this._dgvDestinations = new System.Windows.Forms.DataGridView();
            this.destinationButtonPanel = new System.Windows.Forms.FlowLayoutPanel();
            this._btnAddDestination = new System.Windows.Forms.Button();
            this._btnEditDestination = new System.Windows.Forms.Button();
            this._btnDeleteDestination = new System.Windows.Forms.Button();
            this.rootLayout.SuspendLayout();
            this.actionPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this._dgvDestinations).BeginInit();
            this.destinationButtonPanel.SuspendLayout();
            this.SuspendLayout();
            this.rootLayout.ColumnCount = 1;
            this.rootLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.rootLayout.Controls.Add(this.lblTitle, 0, 0);
            this.rootLayout.Controls.Add(this._lblProject, 0, 1);
            this.rootLayout.Controls.Add(this._lblTenant, 0, 2);
            this.rootLayout.Controls.Add(this.actionPanel, 0, 3);
            this.rootLayout.Controls.Add(this._lblAlertState, 0, 4);
            this.rootLayout.Controls.Add(this._lblStatus, 0, 5);
            this.rootLayout.Controls.Add(this.lblDestinationsTitle, 0, 6);
            this.rootLayout.Controls.Add(this._dgvDestinations, 0, 7);
            this.rootLayout.Controls.Add(this.destinationButtonPanel, 0, 8);
            this.rootLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rootLayout.Location = new System.Drawing.Point(0, 0);
            this.rootLayout.Name = "rootLayout";
            this.rootLayout.Padding = new System.Windows.Forms.Padding(16);
            this.rootLayout.RowCount = 9;
            this.rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.rootLayout.Size = new System.Drawing.Size(1527, 661);
            this.rootLayout.TabIndex = 0;
            this.lblTitle.AutoSize = true;
            this.lblTitle.Font = new System.Drawing.Font("Segoe UI", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.lblTitle.Location = new System.Drawing.Point(19, 16);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(237, 32);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "6. Secours";
            this._lblProject.AutoSize = true;
            this._lblProject.Location = new System.Drawing.Point(19, 56);
            this._lblProject.Margin = new System.Windows.Forms.Padding(3, 8, 3, 2);
            this._lblProject.Name = "_lblProject";
            this._lblProject.Size = new System.Drawing.Size(0, 15);
            this._lblProject.TabIndex = 1;
            this._lblTenant.AutoSize = true;
            this._lblTenant.Location = new System.Drawing.Point(19, 73);
            this._lblTenant.Margin = new System.Windows.Forms.Padding(3, 0, 3, 12);
            this._lblTenant.Name = "_lblTenant";
            this._lblTenant.Size = new System.Drawing.Size(0, 15);
            this._lblTenant.TabIndex = 2;
            this.actionPanel.AutoSize = true;
            this.actionPanel.Controls.Add(this._btnOpenAlertConfig);
            this.actionPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.actionPanel.Location = new System.Drawing.Point(19, 103);
            this.actionPanel.Name = "actionPanel";
            this.actionPanel.Size = new System.Drawing.Size(1489, 31);
            this.actionPanel.TabIndex = 3;
            this._btnOpenAlertConfig.AutoSize = true;
            this._btnOpenAlertConfig.Location = new System.Drawing.Point(3, 3);
            this._btnOpenAlertConfig.Name = "_btnOpenAlertConfig";
            this._btnOpenAlertConfig.Size = new System.Drawing.Size(184, 25);
            this._btnOpenAlertConfig.TabIndex = 0;
            this._btnOpenAlertConfig.Text = "Gérer Secours / Alertes (avancé)";
            this._btnOpenAlertConfig.UseVisualStyleBackColor = true;
            this._lblAlertState.AutoSize = true;
            this._lblAlertState.Location = new System.Drawing.Point(19, 137);
            this._lblAlertState.Margin = new System.Windows.Forms.Padding(3, 0, 3, 10);
            this._lblAlertState.Name = "_lblAlertState";
            this._lblAlertState.Size = new System.Drawing.Size(0, 15);
            this._lblAlertState.TabIndex = 4;
            this._lblStatus.AutoSize = true;
            this._lblStatus.Dock = System.Windows.Forms.DockStyle.Top;
            this._lblStatus.Location = new System.Drawing.Point(19, 162);
            this._lblStatus.Name = "_lblStatus";
            this._lblStatus.Padding = new System.Windows.Forms.Padding(0, 8, 0, 8);
            this._lblStatus.Size = new System.Drawing.Size(1489, 31);
            this._lblStatus.TabIndex = 5;
            this._lblStatus.Text = "Chargement de la configuration secours/alertes...";
            this.lblDestinationsTitle.AutoSize = true;
            this.lblDestinationsTitle.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.lblDestinationsTitle.Location = new System.Drawing.Point(19, 193);
            this.lblDestinationsTitle.Margin = new System.Windows.Forms.Padding(3, 8, 3, 6);
            this.lblDestinationsTitle.Name = "lblDestinationsTitle";
            this.lblDestinationsTitle.Size = new System.Drawing.Size(151, 19);
            this.lblDestinationsTitle.TabIndex = 6;
            this.lblDestinationsTitle.Text = "Destinataires secours";
            this._dgvDestinations.AllowUserToAddRows = false;
            this._dgvDestinations.AllowUserToDeleteRows = false;
            this._dgvDestinations.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this._dgvDestinations.Dock = System.Windows.Forms.DockStyle.Fill;
            this._dgvDestinations.Location = new System.Drawing.Point(19, 221);
            this._dgvDestinations.Name = "_dgvDestinations";
            this._dgvDestinations.ReadOnly = true;
            this._dgvDestinations.RowHeadersVisible = false;
            this._dgvDestinations.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this._dgvDestinations.Size = new System.Drawing.Size(1489, 401);
            this._dgvDestinations.TabIndex = 7;
            this.destinationButtonPanel.AutoSize = true;
            this.destinationButtonPanel.Controls.Add(this._btnAddDestination);
            this.destinationButtonPanel.Controls.Add(this._btnEditDestination);
            this.destinationButtonPanel.Controls.Add(this._btnDeleteDestination);
            this.destinationButtonPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.destinationButtonPanel.Location = new System.Drawing.Point(19, 603);
            this.destinationButtonPanel.Name = "destinationButtonPanel";
            this.destinationButtonPanel.Size = new System.Drawing.Size(1489, 31);
            this.destinationButtonPanel.TabIndex = 8;
            this._btnAddDestination.AutoSize = true;
            this._btnAddDestination.Location = new System.Drawing.Point(3, 3);
            this._btnAddDestination.Name = "_btnAddDestination";
            this._btnAddDestination.Size = new System.Drawing.Size(58, 25);
            this._btnAddDestination.TabIndex = 0;
            this._btnAddDestination.Text = "Ajouter";
            this._btnAddDestination.UseVisualStyleBackColor = true;
            this._btnEditDestination.AutoSize = true;
            this._btnEditDestination.Location = new System.Drawing.Point(67, 3);
            this._btnEditDestination.Name = "_btnEditDestination";
            this._btnEditDestination.Size = new System.Drawing.Size(64, 25);
            this._btnEditDestination.TabIndex = 1;
            this._btnEditDestination.Text = "Modifier";
            this._btnEditDestination.UseVisualStyleBackColor = true;
            this._btnDeleteDestination.AutoSize = true;
            this._btnDeleteDestination.Location = new System.Drawing.Point(137, 3);
            this._btnDeleteDestination.Name = "_btnDeleteDestination";
            this._btnDeleteDestination.Size = new System.Drawing.Size(75, 25);
            this._btnDeleteDestination.TabIndex = 2;
            this._btnDeleteDestination.Text = "Supprimer";
            this._btnDeleteDestination.UseVisualStyleBackColor = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.rootLayout);
            this.Name = "SecoursAlertesScreen";
            this.Size = new System.Drawing.Size(1527, 661);
            this.rootLayout.ResumeLayout(false);
            this.rootLayout.PerformLayout();
            this.actionPanel.ResumeLayout(false);
            this.actionPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)this._dgvDestinations).EndInit();
            this.destinationButtonPanel.ResumeLayout(false);
            this.destinationButtonPanel.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
