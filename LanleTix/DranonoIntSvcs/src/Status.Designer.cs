namespace LanleTix
{
    partial class Status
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Status));
            this.lblHostFile = new System.Windows.Forms.Label();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.lblStatus = new System.Windows.Forms.Label();
            this.lblPort = new System.Windows.Forms.Label();
            this.lblUser = new System.Windows.Forms.Label();
            this.lblVersion = new System.Windows.Forms.Label();
            this.lblLocalHttpUrl = new System.Windows.Forms.Label();
            this.lblRemoteUrl = new System.Windows.Forms.Label();
            this.lblSecurityZone = new System.Windows.Forms.Label();
            this.lblDebug = new System.Windows.Forms.Label();
            this.lblMixedContent = new System.Windows.Forms.Label();
            this.lblActiveX = new System.Windows.Forms.Label();
            this.lblServerVerification = new System.Windows.Forms.Label();
            this.lblHostFileText = new System.Windows.Forms.Label();
            this.lblLocalHttpUrlText = new System.Windows.Forms.Label();
            this.lblRemoteUrlText = new System.Windows.Forms.Label();
            this.lblSecurityZoneText = new System.Windows.Forms.Label();
            this.lblServerVerificationText = new System.Windows.Forms.Label();
            this.lblActiveXText = new System.Windows.Forms.Label();
            this.lblMixedContentText = new System.Windows.Forms.Label();
            this.lblLocalHttpsUrlText = new System.Windows.Forms.Label();
            this.lblLocalHttpsUrl = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblHostFile
            // 
            this.lblHostFile.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblHostFile.ImageIndex = 0;
            this.lblHostFile.ImageList = this.imageList1;
            this.lblHostFile.Location = new System.Drawing.Point(23, 134);
            this.lblHostFile.MinimumSize = new System.Drawing.Size(0, 24);
            this.lblHostFile.Name = "lblHostFile";
            this.lblHostFile.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.lblHostFile.Size = new System.Drawing.Size(22, 24);
            this.lblHostFile.TabIndex = 0;
            this.lblHostFile.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.White;
            this.imageList1.Images.SetKeyName(0, "success.png");
            this.imageList1.Images.SetKeyName(1, "warning.png");
            this.imageList1.Images.SetKeyName(2, "fail.png");
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new System.Drawing.Point(23, 43);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(40, 13);
            this.lblStatus.TabIndex = 1;
            this.lblStatus.Text = "Status:";
            // 
            // lblPort
            // 
            this.lblPort.AutoSize = true;
            this.lblPort.Location = new System.Drawing.Point(23, 66);
            this.lblPort.Name = "lblPort";
            this.lblPort.Size = new System.Drawing.Size(29, 13);
            this.lblPort.TabIndex = 2;
            this.lblPort.Text = "Port:";
            // 
            // lblUser
            // 
            this.lblUser.AutoSize = true;
            this.lblUser.Location = new System.Drawing.Point(23, 89);
            this.lblUser.Name = "lblUser";
            this.lblUser.Size = new System.Drawing.Size(63, 13);
            this.lblUser.TabIndex = 3;
            this.lblUser.Text = "User Name:";
            // 
            // lblVersion
            // 
            this.lblVersion.AutoSize = true;
            this.lblVersion.Location = new System.Drawing.Point(23, 20);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new System.Drawing.Size(84, 13);
            this.lblVersion.TabIndex = 4;
            this.lblVersion.Text = "Service Version:";
            // 
            // lblLocalHttpUrl
            // 
            this.lblLocalHttpUrl.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblLocalHttpUrl.ImageIndex = 0;
            this.lblLocalHttpUrl.ImageList = this.imageList1;
            this.lblLocalHttpUrl.Location = new System.Drawing.Point(23, 162);
            this.lblLocalHttpUrl.MinimumSize = new System.Drawing.Size(0, 24);
            this.lblLocalHttpUrl.Name = "lblLocalHttpUrl";
            this.lblLocalHttpUrl.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.lblLocalHttpUrl.Size = new System.Drawing.Size(22, 24);
            this.lblLocalHttpUrl.TabIndex = 5;
            this.lblLocalHttpUrl.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblRemoteUrl
            // 
            this.lblRemoteUrl.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblRemoteUrl.ImageIndex = 0;
            this.lblRemoteUrl.ImageList = this.imageList1;
            this.lblRemoteUrl.Location = new System.Drawing.Point(23, 230);
            this.lblRemoteUrl.MinimumSize = new System.Drawing.Size(0, 24);
            this.lblRemoteUrl.Name = "lblRemoteUrl";
            this.lblRemoteUrl.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.lblRemoteUrl.Size = new System.Drawing.Size(22, 24);
            this.lblRemoteUrl.TabIndex = 6;
            this.lblRemoteUrl.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblSecurityZone
            // 
            this.lblSecurityZone.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblSecurityZone.ImageIndex = 0;
            this.lblSecurityZone.ImageList = this.imageList1;
            this.lblSecurityZone.Location = new System.Drawing.Point(23, 275);
            this.lblSecurityZone.MinimumSize = new System.Drawing.Size(0, 30);
            this.lblSecurityZone.Name = "lblSecurityZone";
            this.lblSecurityZone.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.lblSecurityZone.Size = new System.Drawing.Size(22, 54);
            this.lblSecurityZone.TabIndex = 7;
            this.lblSecurityZone.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblDebug
            // 
            this.lblDebug.AutoSize = true;
            this.lblDebug.Location = new System.Drawing.Point(23, 112);
            this.lblDebug.Name = "lblDebug";
            this.lblDebug.Size = new System.Drawing.Size(72, 13);
            this.lblDebug.TabIndex = 8;
            this.lblDebug.Text = "Debug Mode:";
            // 
            // lblMixedContent
            // 
            this.lblMixedContent.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblMixedContent.ImageIndex = 0;
            this.lblMixedContent.ImageList = this.imageList1;
            this.lblMixedContent.Location = new System.Drawing.Point(23, 421);
            this.lblMixedContent.MinimumSize = new System.Drawing.Size(0, 24);
            this.lblMixedContent.Name = "lblMixedContent";
            this.lblMixedContent.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.lblMixedContent.Size = new System.Drawing.Size(22, 24);
            this.lblMixedContent.TabIndex = 12;
            this.lblMixedContent.Text = "        Security Zone Status";
            this.lblMixedContent.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblActiveX
            // 
            this.lblActiveX.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblActiveX.ImageIndex = 0;
            this.lblActiveX.ImageList = this.imageList1;
            this.lblActiveX.Location = new System.Drawing.Point(23, 393);
            this.lblActiveX.MinimumSize = new System.Drawing.Size(0, 24);
            this.lblActiveX.Name = "lblActiveX";
            this.lblActiveX.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.lblActiveX.Size = new System.Drawing.Size(22, 24);
            this.lblActiveX.TabIndex = 10;
            this.lblActiveX.Text = "         Local URL Status";
            this.lblActiveX.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblServerVerification
            // 
            this.lblServerVerification.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblServerVerification.ImageIndex = 0;
            this.lblServerVerification.ImageList = this.imageList1;
            this.lblServerVerification.Location = new System.Drawing.Point(23, 365);
            this.lblServerVerification.MinimumSize = new System.Drawing.Size(0, 24);
            this.lblServerVerification.Name = "lblServerVerification";
            this.lblServerVerification.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.lblServerVerification.Size = new System.Drawing.Size(22, 24);
            this.lblServerVerification.TabIndex = 9;
            this.lblServerVerification.Text = "         Require Server Verification";
            this.lblServerVerification.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblHostFileText
            // 
            this.lblHostFileText.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblHostFileText.ImageIndex = 0;
            this.lblHostFileText.Location = new System.Drawing.Point(51, 134);
            this.lblHostFileText.MinimumSize = new System.Drawing.Size(0, 24);
            this.lblHostFileText.Name = "lblHostFileText";
            this.lblHostFileText.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.lblHostFileText.Size = new System.Drawing.Size(479, 24);
            this.lblHostFileText.TabIndex = 13;
            this.lblHostFileText.Text = "         Host File Status";
            this.lblHostFileText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblLocalHttpUrlText
            // 
            this.lblLocalHttpUrlText.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblLocalHttpUrlText.ImageIndex = 0;
            this.lblLocalHttpUrlText.Location = new System.Drawing.Point(51, 162);
            this.lblLocalHttpUrlText.MinimumSize = new System.Drawing.Size(0, 24);
            this.lblLocalHttpUrlText.Name = "lblLocalHttpUrlText";
            this.lblLocalHttpUrlText.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.lblLocalHttpUrlText.Size = new System.Drawing.Size(479, 24);
            this.lblLocalHttpUrlText.TabIndex = 14;
            this.lblLocalHttpUrlText.Text = "         Local URL Status";
            this.lblLocalHttpUrlText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblRemoteUrlText
            // 
            this.lblRemoteUrlText.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblRemoteUrlText.ImageIndex = 0;
            this.lblRemoteUrlText.Location = new System.Drawing.Point(51, 218);
            this.lblRemoteUrlText.MinimumSize = new System.Drawing.Size(0, 24);
            this.lblRemoteUrlText.Name = "lblRemoteUrlText";
            this.lblRemoteUrlText.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.lblRemoteUrlText.Size = new System.Drawing.Size(479, 49);
            this.lblRemoteUrlText.TabIndex = 15;
            this.lblRemoteUrlText.Text = "        Remote URL Status";
            this.lblRemoteUrlText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblSecurityZoneText
            // 
            this.lblSecurityZoneText.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblSecurityZoneText.ImageIndex = 0;
            this.lblSecurityZoneText.Location = new System.Drawing.Point(51, 275);
            this.lblSecurityZoneText.MinimumSize = new System.Drawing.Size(0, 30);
            this.lblSecurityZoneText.Name = "lblSecurityZoneText";
            this.lblSecurityZoneText.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.lblSecurityZoneText.Size = new System.Drawing.Size(479, 54);
            this.lblSecurityZoneText.TabIndex = 16;
            this.lblSecurityZoneText.Text = "        Security Zone Status";
            this.lblSecurityZoneText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblServerVerificationText
            // 
            this.lblServerVerificationText.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblServerVerificationText.ImageIndex = 0;
            this.lblServerVerificationText.Location = new System.Drawing.Point(51, 365);
            this.lblServerVerificationText.MinimumSize = new System.Drawing.Size(0, 24);
            this.lblServerVerificationText.Name = "lblServerVerificationText";
            this.lblServerVerificationText.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.lblServerVerificationText.Size = new System.Drawing.Size(479, 24);
            this.lblServerVerificationText.TabIndex = 17;
            this.lblServerVerificationText.Text = "         Require Server Verification";
            this.lblServerVerificationText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblActiveXText
            // 
            this.lblActiveXText.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblActiveXText.ImageIndex = 0;
            this.lblActiveXText.Location = new System.Drawing.Point(51, 393);
            this.lblActiveXText.MinimumSize = new System.Drawing.Size(0, 24);
            this.lblActiveXText.Name = "lblActiveXText";
            this.lblActiveXText.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.lblActiveXText.Size = new System.Drawing.Size(479, 24);
            this.lblActiveXText.TabIndex = 18;
            this.lblActiveXText.Text = "         Local URL Status";
            this.lblActiveXText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblMixedContentText
            // 
            this.lblMixedContentText.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblMixedContentText.ImageIndex = 0;
            this.lblMixedContentText.Location = new System.Drawing.Point(51, 421);
            this.lblMixedContentText.MinimumSize = new System.Drawing.Size(0, 24);
            this.lblMixedContentText.Name = "lblMixedContentText";
            this.lblMixedContentText.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.lblMixedContentText.Size = new System.Drawing.Size(479, 24);
            this.lblMixedContentText.TabIndex = 20;
            this.lblMixedContentText.Text = "        Security Zone Status";
            this.lblMixedContentText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblLocalHttpsUrlText
            // 
            this.lblLocalHttpsUrlText.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblLocalHttpsUrlText.ImageIndex = 0;
            this.lblLocalHttpsUrlText.Location = new System.Drawing.Point(51, 190);
            this.lblLocalHttpsUrlText.MinimumSize = new System.Drawing.Size(0, 24);
            this.lblLocalHttpsUrlText.Name = "lblLocalHttpsUrlText";
            this.lblLocalHttpsUrlText.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.lblLocalHttpsUrlText.Size = new System.Drawing.Size(479, 24);
            this.lblLocalHttpsUrlText.TabIndex = 22;
            this.lblLocalHttpsUrlText.Text = "         Local URL Status";
            this.lblLocalHttpsUrlText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblLocalHttpsUrl
            // 
            this.lblLocalHttpsUrl.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblLocalHttpsUrl.ImageIndex = 0;
            this.lblLocalHttpsUrl.ImageList = this.imageList1;
            this.lblLocalHttpsUrl.Location = new System.Drawing.Point(23, 190);
            this.lblLocalHttpsUrl.MinimumSize = new System.Drawing.Size(0, 24);
            this.lblLocalHttpsUrl.Name = "lblLocalHttpsUrl";
            this.lblLocalHttpsUrl.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.lblLocalHttpsUrl.Size = new System.Drawing.Size(22, 24);
            this.lblLocalHttpsUrl.TabIndex = 21;
            this.lblLocalHttpsUrl.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // Status
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(542, 454);
            this.Controls.Add(this.lblLocalHttpsUrlText);
            this.Controls.Add(this.lblLocalHttpsUrl);
            this.Controls.Add(this.lblMixedContentText);
            this.Controls.Add(this.lblActiveXText);
            this.Controls.Add(this.lblServerVerificationText);
            this.Controls.Add(this.lblSecurityZoneText);
            this.Controls.Add(this.lblRemoteUrlText);
            this.Controls.Add(this.lblLocalHttpUrlText);
            this.Controls.Add(this.lblHostFileText);
            this.Controls.Add(this.lblMixedContent);
            this.Controls.Add(this.lblActiveX);
            this.Controls.Add(this.lblServerVerification);
            this.Controls.Add(this.lblDebug);
            this.Controls.Add(this.lblSecurityZone);
            this.Controls.Add(this.lblRemoteUrl);
            this.Controls.Add(this.lblLocalHttpUrl);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.lblUser);
            this.Controls.Add(this.lblPort);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.lblHostFile);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Status";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Transaction Manager Integration Service";
            this.TopMost = true;
            this.Shown += new System.EventHandler(this.Status_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lblHostFile;
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Label lblPort;
        private System.Windows.Forms.Label lblUser;
        private System.Windows.Forms.Label lblVersion;
        private System.Windows.Forms.Label lblLocalHttpUrl;
        private System.Windows.Forms.Label lblRemoteUrl;
        private System.Windows.Forms.Label lblSecurityZone;
        private System.Windows.Forms.Label lblDebug;
        private System.Windows.Forms.Label lblMixedContent;
        private System.Windows.Forms.Label lblActiveX;
        private System.Windows.Forms.Label lblServerVerification;
        private System.Windows.Forms.Label lblHostFileText;
        private System.Windows.Forms.Label lblLocalHttpUrlText;
        private System.Windows.Forms.Label lblRemoteUrlText;
        private System.Windows.Forms.Label lblSecurityZoneText;
        private System.Windows.Forms.Label lblServerVerificationText;
        private System.Windows.Forms.Label lblActiveXText;
        private System.Windows.Forms.Label lblMixedContentText;
        private System.Windows.Forms.Label lblLocalHttpsUrlText;
        private System.Windows.Forms.Label lblLocalHttpsUrl;
    }
}
