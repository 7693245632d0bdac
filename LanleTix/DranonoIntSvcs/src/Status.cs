/*
 * Fills a status window, when it is first shown, with facts read from the main service form:
 * version, status, ports, user, debug mode, a hosts file check and security zone checks for the
 * local and hosted URLs. Each check sets a label's ImageIndex into the designer's image list,
 * where 0 is success, 1 warning and 2 fail, and writes the matching text into the paired Text
 * label. Results for several hosted URLs are folded into single labels, keeping the worst icon or
 * the first failing setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;
using System.IO;

namespace LanleTix
{
    public partial class Status : Form
    {
        #region Local Variables

        /// <summary>
        /// Host name taken from the main form's LocalHttpUrl in Status_Shown; CheckHostFileStatus
        /// searches the hosts file for it, so it must be set before that call.
        /// </summary>
        private string sLocalDomain = String.Empty;
        #endregion

        #region Constructor / Initialization / Destructor

        public Status()
        {
            InitializeComponent();
        }

        private void Status_Shown(object sender, EventArgs e)
        {
            string sMessage = string.Empty;

            DranonoIntegrationService xMainForm = Application.OpenForms[0] as DranonoIntegrationService;
            // Remove the protocol from the string.
            sLocalDomain = xMainForm.LocalHttpUrl.Substring(xMainForm.LocalHttpUrl.IndexOf("//") + 2);
            // Keep only the host, dropping any port, path or trailing slash.
            sLocalDomain = sLocalDomain.Split(':', '/')[0];
            
            //Determine the service version
            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            sMessage = string.Format("Service Version: {0:D2}.{1:D2}.{2:D2}.{3:D2}",
                    v.Major, v.Minor, v.Build, v.Revision);
            lblVersion.Text = sMessage;
            lblStatus.Text = string.Format("Status: {0}", xMainForm.Status);
            lblPort.Text = string.Format("Ports: {0}", xMainForm.Port);
            lblUser.Text = string.Format("User Name: {0}", DranonoIntegrationService.User);
            lblDebug.Text = string.Format("Debug Mode: {0}", xMainForm.Debug ? "Enabled" : "Disabled");

            #region Check Network Status

            // Determine is a "hosts" file entry exist for %LocalDomain%
            int iStatus = CheckHostFileStatus();
            // Each of the three results from CheckHostFileStatus picks the image of the same
            // number, so the hosts icon shows success, warning or fail.
            switch (iStatus)
            {
                case 0:     // Entry found
                    lblHostFile.ImageIndex = 0;
                    lblHostFileText.Text = string.Format("Host file entry for {0} exists.", sLocalDomain);
                    break;
                case 1:     // Can not locate entry
                    lblHostFile.ImageIndex = 1;
                    lblHostFileText.Text = string.Format("Host file entry for {0} could not be located.", sLocalDomain);
                    break;
                case 2:     // Could not open “hosts” file
                    lblHostFile.ImageIndex = 2;
                    lblHostFileText.Text = string.Format("Unable to determine if Host file entry for {0} exists.", sLocalDomain);
                    break;
            }

            #region LocalHttp Url

            // Both local URLs are classified up front; Internet gets a warning and Untrusted a
            // failure, each with a Trusted Sites advice line, while Intranet, Trusted and
            // LocalMachine count as success.
            SecurityZoneUtils.UrlZone curLocalHttpZone = SecurityZoneUtils.GetCurrentZone(xMainForm.LocalHttpUrl);
            SecurityZoneUtils.UrlZone curLocalHttpsZone = SecurityZoneUtils.GetCurrentZone(xMainForm.LocalHttpsUrl);

            string sSecurityZone = string.Empty;
            switch (curLocalHttpZone)
            {
                case SecurityZoneUtils.UrlZone.Internet:
                    this.lblLocalHttpUrl.ImageIndex = 1;
                    sSecurityZone = ".\r\nThe recommended security zone is the Trusted Sites zone";
                    break;
                case SecurityZoneUtils.UrlZone.Intranet:
                    this.lblLocalHttpUrl.ImageIndex = 0;
                    break;
                case SecurityZoneUtils.UrlZone.Trusted:
                    this.lblLocalHttpUrl.ImageIndex = 0;
                    break;
                case SecurityZoneUtils.UrlZone.Untrusted:
                    sSecurityZone = ".\r\nThe recommended security zone is the Trusted Sites zone";
                    this.lblLocalHttpUrl.ImageIndex = 2;
                    break;
                case SecurityZoneUtils.UrlZone.LocalMachine:
                    this.lblLocalHttpUrl.ImageIndex = 0;
                    break;
            }
            // The advice text starts with a period and a line break, so for the Internet zone the
            // text reads "... Internet security zone." followed by the advice on a new line and a
            // closing period.
            this.lblLocalHttpUrlText.Text = string.Format("{0} is located in the {1} security zone{2}.",
                xMainForm.LocalHttpUrl, curLocalHttpZone.ToString(), sSecurityZone);


            // Local Https Url
            sSecurityZone = string.Empty;
            switch (curLocalHttpsZone)
            {
                case SecurityZoneUtils.UrlZone.Internet:
                    this.lblLocalHttpsUrl.ImageIndex = 1;
                    sSecurityZone = ".\r\nThe recommended security zone is the Trusted Sites zone";
                    break;
                case SecurityZoneUtils.UrlZone.Intranet:
                    this.lblLocalHttpsUrl.ImageIndex = 0;
                    break;
                case SecurityZoneUtils.UrlZone.Trusted:
                    this.lblLocalHttpsUrl.ImageIndex = 0;
                    break;
                case SecurityZoneUtils.UrlZone.Untrusted:
                    sSecurityZone = ".\r\nThe recommended security zone is the Trusted Sites zone";
                    this.lblLocalHttpsUrl.ImageIndex = 2;
                    break;
                case SecurityZoneUtils.UrlZone.LocalMachine:
                    this.lblLocalHttpsUrl.ImageIndex = 0;
                    break;
            }
            this.lblLocalHttpsUrlText.Text = string.Format("{0} is located in the {1} security zone{2}.",
                xMainForm.LocalHttpsUrl, curLocalHttpsZone.ToString(), sSecurityZone);
            #endregion

            sSecurityZone = string.Empty;

            // Each hosted URL gets its own line in lblRemoteUrlText, joined by newlines, while
            // lblRemoteUrl shows a single icon for all of them.
            List<string> sl = new List<string>();
            foreach (string sHostUrl in xMainForm.HostedUrls)
            {
                // Reset per URL so one URL's advice text is not appended to the next URL's line.
                sSecurityZone = string.Empty;
                SecurityZoneUtils.UrlZone curHostZone = SecurityZoneUtils.GetCurrentZone(sHostUrl);
                switch (curHostZone)
                {
                    case SecurityZoneUtils.UrlZone.Internet:
                        sSecurityZone = ".\r\nThe recommended security zone is the Trusted Sites zone";
                        SetLblRemoteIndex(1);
                        break;
                    case SecurityZoneUtils.UrlZone.Intranet:
                        SetLblRemoteIndex(0);
                        break;
                    case SecurityZoneUtils.UrlZone.Trusted:
                        SetLblRemoteIndex(0);
                        break;
                    case SecurityZoneUtils.UrlZone.Untrusted:
                        sSecurityZone = ".\r\nThe recommended security zone is the Trusted Sites zone";
                        SetLblRemoteIndex(2);
                        break;
                    case SecurityZoneUtils.UrlZone.LocalMachine:
                        SetLblRemoteIndex(0);
                        break;
                }
                sl.Add(string.Format("{0} is located in the {1} security zone{2}.", sHostUrl, curHostZone.ToString(), sSecurityZone));
            }
            lblRemoteUrlText.Text = string.Join(Environment.NewLine, sl);


            // This second pass hands each hosted URL to CheckInternetSettings and reads the main
            // form's Current and New zone properties right after, so every comparison refers to
            // that URL.
            List<string> slMismatch = new List<string>();
            // Each zone default is shown only in a branch the loop must have entered, so it is
            // always overwritten first; the permissions start at Enable so the first URL is always
            // checked.
            SecurityZoneUtils.UrlZone curHostZone2 = SecurityZoneUtils.UrlZone.LocalMachine;
            SecurityZoneUtils.UrlZone curAxZone = SecurityZoneUtils.UrlZone.LocalMachine;
            SecurityZoneUtils.UrlZone curMixZone = SecurityZoneUtils.UrlZone.LocalMachine;
            SecurityZoneUtils.UrlPolicyPermission curAxXml = SecurityZoneUtils.UrlPolicyPermission.Enable;
            SecurityZoneUtils.UrlPolicyPermission curDisplayMixed = SecurityZoneUtils.UrlPolicyPermission.Enable;
            bool bServerValidation = false;
            foreach (string sHostUrl in xMainForm.HostedUrls)
            {
                xMainForm.CheckInternetSettings(sHostUrl);

                // A URL is listed as mismatched when either its hosted zone or the local URL zone
                // differs from the New value.
                if ((xMainForm.CurrentHostedUrlZone != xMainForm.NewHostedUrlZone) ||
                    xMainForm.CurrentLocalUrlZone != xMainForm.NewLocalHttpUrlZone)
                {
                    slMismatch.Add(sHostUrl);
                }

                // Once any URL's zone flags differ the flag stays set, and curHostZone2 ends up
                // holding the New zone of the last such URL.
                if (xMainForm.CurrentZoneFlags != xMainForm.NewZoneFlags)
                {
                    bServerValidation = true;
                    curHostZone2 = xMainForm.NewHostedUrlZone;
                }

                // Probing stops once a URL returns anything other than Enable, so the first
                // non-Enable setting and its zone are reported; with results Enable, Disable the
                // second URL's Disable is kept and later URLs are not probed.
                if (curAxXml == SecurityZoneUtils.UrlPolicyPermission.Enable)
                {
                    curAxZone = xMainForm.NewHostedUrlZone;
                    curAxXml = SecurityZoneUtils.GetZoneAction(xMainForm.NewHostedUrlZone,
                        SecurityZoneUtils.UrlAction.AccessDataAcrossDomains);
                }


                if (curDisplayMixed == SecurityZoneUtils.UrlPolicyPermission.Enable)
                {
                    curMixZone = xMainForm.NewHostedUrlZone;
                    curDisplayMixed = SecurityZoneUtils.GetZoneAction(xMainForm.NewHostedUrlZone, 
                        SecurityZoneUtils.UrlAction.HtmlMixedContent);
                }
            }

            // The Disabled text names NewHostedUrlZone as left by the last CheckInternetSettings
            // call, not a zone tracked in the loop.
            if (bServerValidation == true)
            {
                lblServerVerification.ImageIndex = 2;
                lblServerVerificationText.Text = String.Format("\"Require server verification (https) for all sites in this zone\" for the {0} security zone\r\nis set to Enabled.",
                    curHostZone2.ToString());
            }
            else
            {
                lblServerVerification.ImageIndex = 0;
                lblServerVerificationText.Text = String.Format("\"Require server verification (https) for all sites in this zone\" for the {0} security zone\r\nis set to Disabled.",
                    xMainForm.NewHostedUrlZone.ToString());
            }

            // lblSecurityZone starts at the designer's icon 0, so only a non-empty mismatch list
            // turns it to fail and selects the incompatible-zones text.
            if (slMismatch.Count > 0)
            {
                lblSecurityZone.ImageIndex = 2;
            }

            if (lblSecurityZone.ImageIndex == 2)
            {
                // The second placeholder lists only the mismatched URLs, separated by spaces,
                // while the compatible text lists every hosted URL.
                this.lblSecurityZoneText.Text = string.Format("{0} {1}\r\nare not in compatible security zones.    {0} should be\r\nplaced in the {2} zone and {1} should be\r\nplaced in the {3} zone.",
                    xMainForm.LocalHttpUrl, string.Join(" ", slMismatch), xMainForm.NewLocalHttpUrlZone.ToString(), xMainForm.NewHostedUrlZone.ToString());
            }
            else
            {
                this.lblSecurityZoneText.Text = string.Format("{0} {1}\r\nare in compatible security zones.",
                    xMainForm.LocalHttpUrl, string.Join(" ", xMainForm.HostedUrls));
            }

            // Uses the zone recorded with the first non-Enable result; when all were Enable, the
            // text names NewHostedUrlZone from the last URL instead.
            if (curAxXml != SecurityZoneUtils.UrlPolicyPermission.Enable)
            {
                lblActiveX.ImageIndex = 2;
                lblActiveXText.Text = String.Format("\"Access data sources across domains\" is set to {0} for the {1} security zone.\r\nThe recommented setting is Enable.",
                    curAxXml.ToString(), curAxZone.ToString());
            }
            else
            {
                lblActiveX.ImageIndex = 0;
                lblActiveXText.Text = String.Format("\"Access data sources across domains\" is set to {0} for the {1} security zone.",
                    curAxXml.ToString(), xMainForm.NewHostedUrlZone.ToString());
            }

            if (curDisplayMixed != SecurityZoneUtils.UrlPolicyPermission.Enable)
            {
                lblMixedContent.ImageIndex = 2;
                lblMixedContentText.Text = String.Format("\"Display mixed content\" is set to {0} for the {1} security zone.\r\nThe recommended setting is Enable.",
                    curDisplayMixed.ToString(), curMixZone.ToString());
            }
            else
            {
                lblMixedContent.ImageIndex = 0;
                lblMixedContentText.Text = String.Format("\"Display mixed content\" is set to {0} for the {1} security zone.",
                    curDisplayMixed.ToString(), xMainForm.NewHostedUrlZone.ToString());
            }


            #endregion
            // The designer opens the window TopMost so it appears in front; this is cleared once
            // the labels are filled, and DoEvents lets pending paint messages for the new texts
            // run.
            this.TopMost = false;
            Application.DoEvents();
        }

        /// <summary>
        /// Only raises lblRemoteUrl's icon, never lowers it, so across several hosted URLs the
        /// worst result wins: results 0, 2, 1 leave it at 2.
        /// </summary>
        public void SetLblRemoteIndex(int iIndex)
        {
            if (lblRemoteUrl.ImageIndex < iIndex)
            {
                lblRemoteUrl.ImageIndex = iIndex;
            }
        }

        /// <summary>
        /// Reads the hosts file under the system directory and keeps lines that contain
        /// sLocalDomain, ignoring case; lines whose first non-blank character is # are dropped
        /// before the final search, so a commented-out entry alone yields 1 rather than 0.
        /// </summary>
        public int CheckHostFileStatus()
        {
            string sFile = System.Environment.SystemDirectory + @"\drivers\etc\hosts";

            //1  Not found
            //2 Error opening file

            try
            {
                List<string> lst = File.ReadAllLines(sFile).ToList();
                List<string> lstHosts = lst.Where(lines => lines.ToUpper().Contains(sLocalDomain.ToUpper())).ToList();

                foreach (string sHost in lstHosts)
                {
                    if (sHost.Trim().StartsWith("#"))
                    {
                        lst.Remove(sHost);
                    }
                }

                lstHosts = lst.Where(lines => lines.ToUpper().Contains(sLocalDomain.ToUpper())).ToList();

                if (lstHosts == null || !lstHosts.Any())
                {
                    return 1;
                }

                return 0;
            }
            catch
            {
                // Any exception from reading or searching the file, such as a missing file or
                // denied access, maps to 2.
                return 2;
            }
        }

        #endregion

    }
}
