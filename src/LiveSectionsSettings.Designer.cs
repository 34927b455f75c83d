namespace ViewSync
{
    partial class LiveSectionsSettings
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.groupBox9 = new System.Windows.Forms.GroupBox();
            this.chkLiveSections = new System.Windows.Forms.CheckBox();
            this.label12 = new System.Windows.Forms.Label();
            this.label15 = new System.Windows.Forms.Label();
            this.cmbNSSectionName = new System.Windows.Forms.ComboBox();
            this.cmbEWSectionName = new System.Windows.Forms.ComboBox();
            this.groupBoxVerticalOffset = new System.Windows.Forms.GroupBox();
            this.label13 = new System.Windows.Forms.Label();
            this.label14 = new System.Windows.Forms.Label();
            this.txtTopPercent = new System.Windows.Forms.TextBox();
            this.txtBottomPercent = new System.Windows.Forms.TextBox();
            this.groupBox8 = new System.Windows.Forms.GroupBox();
            this.chkLive3D = new System.Windows.Forms.CheckBox();
            this.label3 = new System.Windows.Forms.Label();
            this.cmbThreeDSectionName = new System.Windows.Forms.ComboBox();
            this.cmbThreeDLiveZoomLevel = new System.Windows.Forms.ComboBox();
            this.chkLiveThreeDLiveZoomFit = new System.Windows.Forms.CheckBox();
            this.chkLive3DManuallySetCrop = new System.Windows.Forms.CheckBox();
            this.groupBox7 = new System.Windows.Forms.GroupBox();
            this.label16 = new System.Windows.Forms.Label();
            this.label17 = new System.Windows.Forms.Label();
            this.trackBar2 = new System.Windows.Forms.TrackBar();
            this.groupBox9.SuspendLayout();
            this.groupBoxVerticalOffset.SuspendLayout();
            this.groupBox8.SuspendLayout();
            this.groupBox7.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar2)).BeginInit();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(230, 380);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(315, 380);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // groupBox9
            // 
            this.groupBox9.Controls.Add(this.chkLiveSections);
            this.groupBox9.Controls.Add(this.label12);
            this.groupBox9.Controls.Add(this.cmbNSSectionName);
            this.groupBox9.Controls.Add(this.label15);
            this.groupBox9.Controls.Add(this.cmbEWSectionName);
            this.groupBox9.Controls.Add(this.groupBoxVerticalOffset);
            this.groupBox9.Location = new System.Drawing.Point(10, 10);
            this.groupBox9.Name = "groupBox9";
            this.groupBox9.Size = new System.Drawing.Size(400, 162);
            this.groupBox9.TabStop = false;
            this.groupBox9.Text = "2D Sections";
            // 
            // chkLiveSections
            // 
            this.chkLiveSections.AutoSize = false;
            this.chkLiveSections.Location = new System.Drawing.Point(15, 19);
            this.chkLiveSections.Name = "chkLiveSections";
            this.chkLiveSections.Size = new System.Drawing.Size(160, 17);
            this.chkLiveSections.TabIndex = 0;
            this.chkLiveSections.Text = "Enable Live Sections";
            this.chkLiveSections.UseVisualStyleBackColor = true;
            this.chkLiveSections.CheckedChanged += new System.EventHandler(this.chkLiveSections_CheckedChanged);
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(26, 52);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(24, 13);
            this.label12.Text = "NS";
            // 
            // cmbNSSectionName
            // 
            this.cmbNSSectionName.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbNSSectionName.FormattingEnabled = true;
            this.cmbNSSectionName.Location = new System.Drawing.Point(56, 49);
            this.cmbNSSectionName.Name = "cmbNSSectionName";
            this.cmbNSSectionName.Size = new System.Drawing.Size(195, 21);
            this.cmbNSSectionName.TabIndex = 1;
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(26, 79);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(27, 13);
            this.label15.Text = "EW";
            // 
            // cmbEWSectionName
            // 
            this.cmbEWSectionName.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbEWSectionName.FormattingEnabled = true;
            this.cmbEWSectionName.Location = new System.Drawing.Point(56, 76);
            this.cmbEWSectionName.Name = "cmbEWSectionName";
            this.cmbEWSectionName.Size = new System.Drawing.Size(195, 21);
            this.cmbEWSectionName.TabIndex = 3;
            // 
            // groupBoxVerticalOffset
            // 
            this.groupBoxVerticalOffset.Controls.Add(this.label13);
            this.groupBoxVerticalOffset.Controls.Add(this.txtTopPercent);
            this.groupBoxVerticalOffset.Controls.Add(this.label14);
            this.groupBoxVerticalOffset.Controls.Add(this.txtBottomPercent);
            this.groupBoxVerticalOffset.Location = new System.Drawing.Point(8, 104);
            this.groupBoxVerticalOffset.Name = "groupBoxVerticalOffset";
            this.groupBoxVerticalOffset.Size = new System.Drawing.Size(380, 50);
            this.groupBoxVerticalOffset.TabStop = false;
            this.groupBoxVerticalOffset.Text = "Vertical Offset";
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(8, 22);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(45, 13);
            this.label13.Text = "Top %:";
            // 
            // txtTopPercent
            // 
            this.txtTopPercent.Location = new System.Drawing.Point(58, 19);
            this.txtTopPercent.Name = "txtTopPercent";
            this.txtTopPercent.Size = new System.Drawing.Size(49, 20);
            this.txtTopPercent.TabIndex = 2;
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(148, 22);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(57, 13);
            this.label14.Text = "Bottom %:";
            // 
            // txtBottomPercent
            // 
            this.txtBottomPercent.Location = new System.Drawing.Point(214, 19);
            this.txtBottomPercent.Name = "txtBottomPercent";
            this.txtBottomPercent.Size = new System.Drawing.Size(49, 20);
            this.txtBottomPercent.TabIndex = 4;
            // 
            // groupBox8
            // 
            this.groupBox8.Controls.Add(this.chkLive3D);
            this.groupBox8.Controls.Add(this.label3);
            this.groupBox8.Controls.Add(this.cmbThreeDSectionName);
            this.groupBox8.Controls.Add(this.cmbThreeDLiveZoomLevel);
            this.groupBox8.Controls.Add(this.chkLiveThreeDLiveZoomFit);
            this.groupBox8.Controls.Add(this.chkLive3DManuallySetCrop);
            this.groupBox8.Location = new System.Drawing.Point(10, 179);
            this.groupBox8.Name = "groupBox8";
            this.groupBox8.Size = new System.Drawing.Size(400, 92);
            this.groupBox8.TabStop = false;
            this.groupBox8.Text = "3D Section";
            // 
            // chkLive3D
            // 
            this.chkLive3D.AutoSize = false;
            this.chkLive3D.Location = new System.Drawing.Point(13, 19);
            this.chkLive3D.Name = "chkLive3D";
            this.chkLive3D.Size = new System.Drawing.Size(160, 17);
            this.chkLive3D.TabIndex = 0;
            this.chkLive3D.Text = "Enable Live 3D Section";
            this.chkLive3D.UseVisualStyleBackColor = true;
            this.chkLive3D.CheckedChanged += new System.EventHandler(this.chkLive3D_CheckedChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(283, 19);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(63, 13);
            this.label3.Text = "Zoom Level";
            // 
            // cmbThreeDSectionName
            // 
            this.cmbThreeDSectionName.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbThreeDSectionName.DropDownWidth = 150;
            this.cmbThreeDSectionName.FormattingEnabled = true;
            this.cmbThreeDSectionName.Location = new System.Drawing.Point(54, 39);
            this.cmbThreeDSectionName.Name = "cmbThreeDSectionName";
            this.cmbThreeDSectionName.Size = new System.Drawing.Size(195, 21);
            this.cmbThreeDSectionName.TabIndex = 1;
            // 
            // cmbThreeDLiveZoomLevel
            // 
            this.cmbThreeDLiveZoomLevel.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbThreeDLiveZoomLevel.FormattingEnabled = true;
            this.cmbThreeDLiveZoomLevel.Location = new System.Drawing.Point(282, 40);
            this.cmbThreeDLiveZoomLevel.Name = "cmbThreeDLiveZoomLevel";
            this.cmbThreeDLiveZoomLevel.Size = new System.Drawing.Size(95, 21);
            this.cmbThreeDLiveZoomLevel.TabIndex = 2;
            // 
            // chkLive3DManuallySetCrop
            // 
            this.chkLive3DManuallySetCrop.AutoSize = false;
            this.chkLive3DManuallySetCrop.Location = new System.Drawing.Point(13, 66);
            this.chkLive3DManuallySetCrop.Name = "chkLive3DManuallySetCrop";
            this.chkLive3DManuallySetCrop.Size = new System.Drawing.Size(160, 17);
            this.chkLive3DManuallySetCrop.TabIndex = 3;
            this.chkLive3DManuallySetCrop.Text = "Manually Set Crop Region";
            this.chkLive3DManuallySetCrop.UseVisualStyleBackColor = true;
            // 
            // chkLiveThreeDLiveZoomFit
            // 
            this.chkLiveThreeDLiveZoomFit.AutoSize = false;
            this.chkLiveThreeDLiveZoomFit.Location = new System.Drawing.Point(287, 68);
            this.chkLiveThreeDLiveZoomFit.Name = "chkLiveThreeDLiveZoomFit";
            this.chkLiveThreeDLiveZoomFit.Size = new System.Drawing.Size(86, 17);
            this.chkLiveThreeDLiveZoomFit.TabIndex = 4;
            this.chkLiveThreeDLiveZoomFit.Text = "Use ZoomFit";
            this.chkLiveThreeDLiveZoomFit.UseVisualStyleBackColor = true;
            // 
            // groupBox7
            // 
            this.groupBox7.Controls.Add(this.label16);
            this.groupBox7.Controls.Add(this.label17);
            this.groupBox7.Controls.Add(this.trackBar2);
            this.groupBox7.Location = new System.Drawing.Point(10, 278);
            this.groupBox7.Name = "groupBox7";
            this.groupBox7.Size = new System.Drawing.Size(400, 95);
            this.groupBox7.TabStop = false;
            this.groupBox7.Text = "Live Section Performance Settings";
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(11, 26);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(102, 13);
            this.label16.Text = "Faster Section Sync";
            // 
            // label17
            // 
            this.label17.AutoSize = true;
            this.label17.Location = new System.Drawing.Point(240, 26);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(130, 13);
            this.label17.Text = "Better Model Performance";
            // 
            // trackBar2
            // 
            this.trackBar2.Location = new System.Drawing.Point(54, 43);
            this.trackBar2.Maximum = 8;
            this.trackBar2.Name = "trackBar2";
            this.trackBar2.Size = new System.Drawing.Size(284, 45);
            this.trackBar2.TabIndex = 0;
            // 
            // LiveSectionsSettings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(430, 415);
            this.Controls.Add(this.groupBox9);
            this.Controls.Add(this.groupBox8);
            this.Controls.Add(this.groupBox7);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LiveSectionsSettings";
            this.ShowInTaskbar = false;
            this.Text = "Live Sections Settings";
            this.Shown += new System.EventHandler(this.Settings_Shown);
            this.groupBox9.ResumeLayout(false);
            this.groupBox9.PerformLayout();
            this.groupBoxVerticalOffset.ResumeLayout(false);
            this.groupBoxVerticalOffset.PerformLayout();
            this.groupBox8.ResumeLayout(false);
            this.groupBox8.PerformLayout();
            this.groupBox7.ResumeLayout(false);
            this.groupBox7.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar2)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.ComboBox cmbThreeDLiveZoomLevel;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.CheckBox chkLiveThreeDLiveZoomFit;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.CheckBox chkLive3DManuallySetCrop;
        private System.Windows.Forms.GroupBox groupBox7;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.TrackBar trackBar2;
        private System.Windows.Forms.GroupBox groupBox9;
        private System.Windows.Forms.CheckBox chkLiveSections;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.ComboBox cmbNSSectionName;
        private System.Windows.Forms.ComboBox cmbEWSectionName;
        private System.Windows.Forms.GroupBox groupBoxVerticalOffset;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.TextBox txtTopPercent;
        private System.Windows.Forms.TextBox txtBottomPercent;
        private System.Windows.Forms.GroupBox groupBox8;
        private System.Windows.Forms.CheckBox chkLive3D;
        private System.Windows.Forms.ComboBox cmbThreeDSectionName;
    }
}
