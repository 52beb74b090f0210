namespace SeltaVan
{
    partial class DeviceAuthorizationForm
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

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DeviceAuthorizationForm));
            this.flowLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.labelDataPrivacyWarning = new System.Windows.Forms.Label();
            this.balloonTipPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.labelIcon = new System.Windows.Forms.Label();
            this.labelBalloonTip = new System.Windows.Forms.Label();
            this.buttonPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.acceptButton = new System.Windows.Forms.Button();
            this.declineButton = new System.Windows.Forms.Button();
            this.flowLayoutPanel.SuspendLayout();
            this.balloonTipPanel.SuspendLayout();
            this.buttonPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // flowLayoutPanel
            // 
            resources.ApplyResources(this.flowLayoutPanel, "flowLayoutPanel");
            this.flowLayoutPanel.Controls.Add(this.labelDataPrivacyWarning);
            this.flowLayoutPanel.Controls.Add(this.balloonTipPanel);
            this.flowLayoutPanel.Controls.Add(this.buttonPanel);
            this.flowLayoutPanel.Name = "flowLayoutPanel";
            // 
            // labelDataPrivacyWarning
            // 
            resources.ApplyResources(this.labelDataPrivacyWarning, "labelDataPrivacyWarning");
            this.labelDataPrivacyWarning.Name = "labelDataPrivacyWarning";
            // 
            // balloonTipPanel
            // 
            resources.ApplyResources(this.balloonTipPanel, "balloonTipPanel");
            this.balloonTipPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.balloonTipPanel.Controls.Add(this.labelIcon);
            this.balloonTipPanel.Controls.Add(this.labelBalloonTip);
            this.balloonTipPanel.Name = "balloonTipPanel";
            // 
            // labelIcon
            // 
            resources.ApplyResources(this.labelIcon, "labelIcon");
            this.labelIcon.Name = "labelIcon";
            // 
            // labelBalloonTip
            // 
            resources.ApplyResources(this.labelBalloonTip, "labelBalloonTip");
            this.labelBalloonTip.Name = "labelBalloonTip";
            // 
            // buttonPanel
            // 
            resources.ApplyResources(this.buttonPanel, "buttonPanel");
            this.buttonPanel.Controls.Add(this.acceptButton);
            this.buttonPanel.Controls.Add(this.declineButton);
            this.buttonPanel.Name = "buttonPanel";
            // 
            // acceptButton
            // 
            this.acceptButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            resources.ApplyResources(this.acceptButton, "acceptButton");
            this.acceptButton.Name = "acceptButton";
            this.acceptButton.UseVisualStyleBackColor = true;
            // 
            // declineButton
            // 
            this.declineButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this.declineButton, "declineButton");
            this.declineButton.Name = "declineButton";
            this.declineButton.UseVisualStyleBackColor = true;
            // 
            // DeviceAuthorizationForm
            // 
            this.AcceptButton = this.acceptButton;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.CancelButton = this.declineButton;
            this.Controls.Add(this.flowLayoutPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DeviceAuthorizationForm";
            this.Load += new System.EventHandler(this.DeviceAuthorizationForm_Load);
            this.flowLayoutPanel.ResumeLayout(false);
            this.flowLayoutPanel.PerformLayout();
            this.balloonTipPanel.ResumeLayout(false);
            this.balloonTipPanel.PerformLayout();
            this.buttonPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel;
        private System.Windows.Forms.Label labelDataPrivacyWarning;
        private System.Windows.Forms.FlowLayoutPanel balloonTipPanel;
        private System.Windows.Forms.Label labelIcon;
        private System.Windows.Forms.Label labelBalloonTip;
        private System.Windows.Forms.FlowLayoutPanel buttonPanel;
        private System.Windows.Forms.Button acceptButton;
        private System.Windows.Forms.Button declineButton;
    }
}
