namespace CyriNex
{
    partial class frmMain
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.mmoLog = new System.Windows.Forms.TextBox();
            this.opnMasterIni = new System.Windows.Forms.OpenFileDialog();
            this.btnGetBuildNumbers = new System.Windows.Forms.Button();
            this.btnSilentBravarioServerExit = new System.Windows.Forms.Button();
            this.chkKeepSilentBravarioServerRunning = new System.Windows.Forms.CheckBox();
            this.btnDontAskNicely = new System.Windows.Forms.Button();
            this.chkWatchForBounceRequests = new System.Windows.Forms.CheckBox();
            this.chkMonitorSilentBravarioServer = new System.Windows.Forms.CheckBox();
            this.btnSleep15Seconds = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // mmoLog
            // 
            this.mmoLog.HideSelection = false;
            this.mmoLog.Location = new System.Drawing.Point(1, 334);
            this.mmoLog.Multiline = true;
            this.mmoLog.Name = "mmoLog";
            this.mmoLog.ReadOnly = true;
            this.mmoLog.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.mmoLog.Size = new System.Drawing.Size(746, 273);
            this.mmoLog.TabIndex = 7;
            this.mmoLog.WordWrap = false;
            // 
            // btnGetBuildNumbers
            // 
            this.btnGetBuildNumbers.Location = new System.Drawing.Point(12, 79);
            this.btnGetBuildNumbers.Name = "btnGetBuildNumbers";
            this.btnGetBuildNumbers.Size = new System.Drawing.Size(723, 23);
            this.btnGetBuildNumbers.TabIndex = 3;
            this.btnGetBuildNumbers.Text = "Get Silent Bravario Build Numbers";
            this.btnGetBuildNumbers.UseVisualStyleBackColor = true;
            this.btnGetBuildNumbers.Click += new System.EventHandler(this.btnGetBuildNumbers_Click);
            // 
            // btnSilentBravarioServerExit
            // 
            this.btnSilentBravarioServerExit.Location = new System.Drawing.Point(12, 108);
            this.btnSilentBravarioServerExit.Name = "btnSilentBravarioServerExit";
            this.btnSilentBravarioServerExit.Size = new System.Drawing.Size(723, 23);
            this.btnSilentBravarioServerExit.TabIndex = 4;
            this.btnSilentBravarioServerExit.Text = "Tell Silent Bravario Server To Exit";
            this.btnSilentBravarioServerExit.UseVisualStyleBackColor = true;
            this.btnSilentBravarioServerExit.Click += new System.EventHandler(this.btnSilentBravarioServerExit_Click);
            // 
            // chkKeepSilentBravarioServerRunning
            // 
            this.chkKeepSilentBravarioServerRunning.AutoSize = true;
            this.chkKeepSilentBravarioServerRunning.Location = new System.Drawing.Point(12, 9);
            this.chkKeepSilentBravarioServerRunning.Name = "chkKeepSilentBravarioServerRunning";
            this.chkKeepSilentBravarioServerRunning.Size = new System.Drawing.Size(197, 17);
            this.chkKeepSilentBravarioServerRunning.TabIndex = 0;
            this.chkKeepSilentBravarioServerRunning.Text = "Keep Silent Bravario Server Running";
            this.chkKeepSilentBravarioServerRunning.UseVisualStyleBackColor = true;
            this.chkKeepSilentBravarioServerRunning.CheckedChanged += new System.EventHandler(this.chkKeepSilentBravarioServerRunning_CheckedChanged);
            // 
            // btnDontAskNicely
            // 
            this.btnDontAskNicely.Location = new System.Drawing.Point(12, 137);
            this.btnDontAskNicely.Name = "btnDontAskNicely";
            this.btnDontAskNicely.Size = new System.Drawing.Size(723, 23);
            this.btnDontAskNicely.TabIndex = 5;
            this.btnDontAskNicely.Text = "Kill Silent Bravario Server Without Asking Nicely";
            this.btnDontAskNicely.UseVisualStyleBackColor = true;
            this.btnDontAskNicely.Click += new System.EventHandler(this.btnDontAskNicely_Click);
            // 
            // chkWatchForBounceRequests
            // 
            this.chkWatchForBounceRequests.AutoSize = true;
            this.chkWatchForBounceRequests.Enabled = false;
            this.chkWatchForBounceRequests.Location = new System.Drawing.Point(12, 32);
            this.chkWatchForBounceRequests.Name = "chkWatchForBounceRequests";
            this.chkWatchForBounceRequests.Size = new System.Drawing.Size(164, 17);
            this.chkWatchForBounceRequests.TabIndex = 1;
            this.chkWatchForBounceRequests.Text = "Watch For Bounce Requests";
            this.chkWatchForBounceRequests.UseVisualStyleBackColor = true;
            this.chkWatchForBounceRequests.CheckedChanged += new System.EventHandler(this.chkWatchForBounceRequests_CheckedChanged);
            // 
            // chkMonitorSilentBravarioServer
            // 
            this.chkMonitorSilentBravarioServer.AutoSize = true;
            this.chkMonitorSilentBravarioServer.Enabled = false;
            this.chkMonitorSilentBravarioServer.Location = new System.Drawing.Point(12, 55);
            this.chkMonitorSilentBravarioServer.Name = "chkMonitorSilentBravarioServer";
            this.chkMonitorSilentBravarioServer.Size = new System.Drawing.Size(400, 17);
            this.chkMonitorSilentBravarioServer.TabIndex = 2;
            this.chkMonitorSilentBravarioServer.Text = "Periodically Check That Silent Bravario Server Is Responding And Restart If Not";
            this.chkMonitorSilentBravarioServer.UseVisualStyleBackColor = true;
            this.chkMonitorSilentBravarioServer.CheckedChanged += new System.EventHandler(this.chkMonitorSilentBravarioServer_CheckedChanged);
            // 
            // btnSleep15Seconds
            // 
            this.btnSleep15Seconds.Location = new System.Drawing.Point(12, 166);
            this.btnSleep15Seconds.Name = "btnSleep15Seconds";
            this.btnSleep15Seconds.Size = new System.Drawing.Size(723, 23);
            this.btnSleep15Seconds.TabIndex = 6;
            this.btnSleep15Seconds.Text = "Tell Silent Bravario Server To Sleep For 15 Seconds";
            this.btnSleep15Seconds.UseVisualStyleBackColor = true;
            this.btnSleep15Seconds.Click += new System.EventHandler(this.btnSleep15Seconds_Click);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(747, 609);
            this.Controls.Add(this.btnSleep15Seconds);
            this.Controls.Add(this.chkMonitorSilentBravarioServer);
            this.Controls.Add(this.chkWatchForBounceRequests);
            this.Controls.Add(this.btnDontAskNicely);
            this.Controls.Add(this.chkKeepSilentBravarioServerRunning);
            this.Controls.Add(this.btnSilentBravarioServerExit);
            this.Controls.Add(this.btnGetBuildNumbers);
            this.Controls.Add(this.mmoLog);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmMain";
            this.Text = "Silent CyriNex";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form1_FormClosed);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.Shown += new System.EventHandler(this.Form1_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TextBox mmoLog;
        private System.Windows.Forms.OpenFileDialog opnMasterIni;
        private System.Windows.Forms.Button btnGetBuildNumbers;
        private System.Windows.Forms.Button btnSilentBravarioServerExit;
        private System.Windows.Forms.CheckBox chkKeepSilentBravarioServerRunning;
        private System.Windows.Forms.Button btnDontAskNicely;
        private System.Windows.Forms.CheckBox chkWatchForBounceRequests;
        private System.Windows.Forms.CheckBox chkMonitorSilentBravarioServer;
        private System.Windows.Forms.Button btnSleep15Seconds;
    }
}
