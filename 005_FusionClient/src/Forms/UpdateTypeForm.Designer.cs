namespace FusionClient.Forms
{
    partial class UpdateTypeForm
    {
        private System.ComponentModel.IContainer components = null;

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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdateTypeForm));
            this.buttonEasy = new System.Windows.Forms.Button();
            this.labelRecommended = new System.Windows.Forms.Label();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabelModel = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripProgrammedLevel = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabelBootloader = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabelFirmware = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabelCalibration = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.button1 = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.timer2 = new System.Windows.Forms.Timer(this.components);
            this.labelUnlockUpgrades = new System.Windows.Forms.Label();
            this.buttonUnlockUpgrades = new System.Windows.Forms.Button();
            this.labelStatus = new System.Windows.Forms.Label();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonEasy
            // 
            this.buttonEasy.BackColor = System.Drawing.SystemColors.Control;
            this.buttonEasy.Enabled = false;
            this.buttonEasy.FlatAppearance.BorderColor = System.Drawing.Color.White;
            this.buttonEasy.Location = new System.Drawing.Point(273, 175);
            this.buttonEasy.Name = "buttonEasy";
            this.buttonEasy.Size = new System.Drawing.Size(90, 23);
            this.buttonEasy.TabIndex = 1;
            this.buttonEasy.Text = "Easy";
            this.buttonEasy.UseVisualStyleBackColor = true;
            this.buttonEasy.Visible = false;
            this.buttonEasy.Click += new System.EventHandler(this.buttonEasy_Click);
            // 
            // labelRecommended
            // 
            this.labelRecommended.BackColor = System.Drawing.Color.Transparent;
            this.labelRecommended.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelRecommended.ForeColor = System.Drawing.Color.Black;
            this.labelRecommended.Location = new System.Drawing.Point(78, 201);
            this.labelRecommended.Name = "labelRecommended";
            this.labelRecommended.Size = new System.Drawing.Size(486, 20);
            this.labelRecommended.TabIndex = 5;
            this.labelRecommended.Text = "Easily Update Your Device.";
            this.labelRecommended.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.labelRecommended.Visible = false;
            // 
            // statusStrip1
            // 
            this.statusStrip1.BackColor = System.Drawing.Color.Transparent;
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabelModel,
            this.toolStripProgrammedLevel,
            this.toolStripStatusLabelBootloader,
            this.toolStripStatusLabelFirmware,
            this.toolStripStatusLabelCalibration,
            this.toolStripStatusLabel1});
            this.statusStrip1.Location = new System.Drawing.Point(0, 434);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(634, 22);
            this.statusStrip1.SizingGrip = false;
            this.statusStrip1.TabIndex = 7;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabelModel
            // 
            this.toolStripStatusLabelModel.ForeColor = System.Drawing.Color.Black;
            this.toolStripStatusLabelModel.Name = "toolStripStatusLabelModel";
            this.toolStripStatusLabelModel.Size = new System.Drawing.Size(41, 17);
            this.toolStripStatusLabelModel.Text = "Model";
            // 
            // toolStripProgrammedLevel
            // 
            this.toolStripProgrammedLevel.Name = "toolStripProgrammedLevel";
            this.toolStripProgrammedLevel.Size = new System.Drawing.Size(34, 17);
            this.toolStripProgrammedLevel.Text = "Level";
            // 
            // toolStripStatusLabelBootloader
            // 
            this.toolStripStatusLabelBootloader.ForeColor = System.Drawing.Color.Black;
            this.toolStripStatusLabelBootloader.Name = "toolStripStatusLabelBootloader";
            this.toolStripStatusLabelBootloader.Size = new System.Drawing.Size(65, 17);
            this.toolStripStatusLabelBootloader.Text = "Bootloader";
            // 
            // toolStripStatusLabelFirmware
            // 
            this.toolStripStatusLabelFirmware.ForeColor = System.Drawing.Color.Black;
            this.toolStripStatusLabelFirmware.Name = "toolStripStatusLabelFirmware";
            this.toolStripStatusLabelFirmware.Size = new System.Drawing.Size(56, 17);
            this.toolStripStatusLabelFirmware.Text = "Firmware";
            // 
            // toolStripStatusLabelCalibration
            // 
            this.toolStripStatusLabelCalibration.ForeColor = System.Drawing.Color.Black;
            this.toolStripStatusLabelCalibration.Name = "toolStripStatusLabelCalibration";
            this.toolStripStatusLabelCalibration.Size = new System.Drawing.Size(65, 17);
            this.toolStripStatusLabelCalibration.Text = "Calibration";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.ForeColor = System.Drawing.Color.Black;
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(79, 17);
            this.toolStripStatusLabel1.Text = "SerialNumber";
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // button1
            // 
            this.button1.Enabled = false;
            this.button1.Location = new System.Drawing.Point(273, 303);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(90, 23);
            this.button1.TabIndex = 8;
            this.button1.Text = "Exit";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Visible = false;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // label2
            // 
            this.label2.BackColor = System.Drawing.Color.Transparent;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.ForeColor = System.Drawing.Color.Black;
            this.label2.Location = new System.Drawing.Point(82, 356);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(482, 20);
            this.label2.TabIndex = 9;
            this.label2.Text = "Exit Fusion, then disconnect your device.";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.label2.Visible = false;
            // 
            // timer2
            // 
            this.timer2.Tick += new System.EventHandler(this.timer2_Tick);
            // 
            // labelUnlockUpgrades
            // 
            this.labelUnlockUpgrades.BackColor = System.Drawing.Color.Transparent;
            this.labelUnlockUpgrades.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelUnlockUpgrades.ForeColor = System.Drawing.Color.Black;
            this.labelUnlockUpgrades.Location = new System.Drawing.Point(82, 250);
            this.labelUnlockUpgrades.Name = "labelUnlockUpgrades";
            this.labelUnlockUpgrades.Size = new System.Drawing.Size(482, 20);
            this.labelUnlockUpgrades.TabIndex = 11;
            this.labelUnlockUpgrades.Text = "Unlock Features On Your Device.";
            this.labelUnlockUpgrades.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.labelUnlockUpgrades.Visible = false;
            // 
            // buttonUnlockUpgrades
            // 
            this.buttonUnlockUpgrades.Enabled = false;
            this.buttonUnlockUpgrades.Location = new System.Drawing.Point(273, 224);
            this.buttonUnlockUpgrades.Name = "buttonUnlockUpgrades";
            this.buttonUnlockUpgrades.Size = new System.Drawing.Size(90, 23);
            this.buttonUnlockUpgrades.TabIndex = 10;
            this.buttonUnlockUpgrades.Text = "Unlock Upgrades";
            this.buttonUnlockUpgrades.UseVisualStyleBackColor = true;
            this.buttonUnlockUpgrades.Visible = false;
            this.buttonUnlockUpgrades.Click += new System.EventHandler(this.buttonUnlockUpgrades_Click);
            // 
            // labelStatus
            // 
            this.labelStatus.BackColor = System.Drawing.Color.Transparent;
            this.labelStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelStatus.ForeColor = System.Drawing.Color.Black;
            this.labelStatus.Location = new System.Drawing.Point(82, 276);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(482, 20);
            this.labelStatus.TabIndex = 12;
            this.labelStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // UpdateTypeForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.ClientSize = new System.Drawing.Size(634, 456);
            this.ControlBox = false;
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.labelUnlockUpgrades);
            this.Controls.Add(this.buttonUnlockUpgrades);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.labelRecommended);
            this.Controls.Add(this.buttonEasy);
            this.ForeColor = System.Drawing.Color.Black;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "UpdateTypeForm";
            this.ShowIcon = true;
            this.Load += new System.EventHandler(this.UpdateForm_Load);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Button buttonEasy;
        private System.Windows.Forms.Label labelRecommended;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabelModel;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabelBootloader;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabelFirmware;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabelCalibration;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Timer timer2;
        private System.Windows.Forms.ToolStripStatusLabel toolStripProgrammedLevel;
        private System.Windows.Forms.Label labelUnlockUpgrades;
        private System.Windows.Forms.Button buttonUnlockUpgrades;
        private System.Windows.Forms.Label labelStatus;
    }
}
