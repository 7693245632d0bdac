using System;
using System.Configuration;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LanleTix
{
    /// <summary>
    /// The helper's main form. The Windows service starts the helper as
    /// "/USER:{user}" /PORT:{port} /SCHEDULER:{bool} /SESSION:{id} /INIT:{bool}; the other settings
    /// come from DranonoIntSvcs.exe.config beside the exe. The form stays minimized and out of the
    /// taskbar; the menu of its notify-area icon (also its own context menu) opens the Status window.
    /// </summary>
    public class DranonoIntegrationService : Form
    {
        private readonly NotifyIcon _notifyIcon = new NotifyIcon();

        /// <summary>
        /// The user the helper runs for (/USER, else the current user).
        /// </summary>
        public static string User { get; private set; }

        /// <summary>The port of the helper's services (/PORT, else the Port setting).</summary>
        public int Port { get; private set; }
        public bool Scheduler { get; private set; }
        public uint Session { get; private set; }
        public bool Initializing { get; private set; }
        public bool Debug { get; private set; }
        public string Status { get; set; }
        public string LocalHttpUrl { get; private set; }
        public string LocalHttpsUrl { get; private set; }
        public string[] HostedUrls { get; private set; }

        public SecurityZoneUtils.UrlZone CurrentHostedUrlZone { get; private set; }
        public SecurityZoneUtils.UrlZone NewHostedUrlZone { get; private set; }
        public SecurityZoneUtils.UrlZone CurrentLocalUrlZone { get; private set; }
        public SecurityZoneUtils.UrlZone NewLocalHttpUrlZone { get; private set; }
        public int CurrentZoneFlags { get; private set; }
        public int NewZoneFlags { get; private set; }

        public DranonoIntegrationService() : this(Environment.GetCommandLineArgs())
        {
        }

        public DranonoIntegrationService(string[] args)
        {
            ILookup<string, string> switches = args.Where(a => a.StartsWith("/") && a.Contains(":"))
                .ToLookup(a => a.Substring(1, a.IndexOf(':') - 1).ToUpper(), a => a.Substring(a.IndexOf(':') + 1));
            KeyValueConfigurationCollection settings =
                ConfigurationManager.OpenExeConfiguration(typeof(DranonoIntegrationService).Assembly.Location).AppSettings.Settings;
            Func<string, string> setting = key => (settings[key] == null) ? null : settings[key].Value;

            User = switches["USER"].DefaultIfEmpty(Environment.UserName).First();
            Port = int.Parse(switches["PORT"].DefaultIfEmpty(setting("Port")).First());
            Scheduler = bool.Parse(switches["SCHEDULER"].DefaultIfEmpty(bool.FalseString).First());
            Session = uint.Parse(switches["SESSION"].DefaultIfEmpty("0").First());
            Initializing = bool.Parse(switches["INIT"].DefaultIfEmpty(bool.FalseString).First());

            // As the Windows service reads them: Debug "true" in any case, else the environment variable.
            bool bDebug = string.Equals(setting("Debug"), bool.TrueString, StringComparison.OrdinalIgnoreCase);
            if (!bDebug)
            {
                bool.TryParse(Environment.GetEnvironmentVariable("DranonoIntSvcsDebug"), out bDebug);
            }
            DranonoIntSvcLog.Debug = Debug = bDebug;
            LocalHttpUrl = setting("LocalUrl") ?? "http://tmointsvcs.example";
            LocalHttpsUrl = setting("LocalHttpsUrl") ?? "https" + LocalHttpUrl.Substring(LocalHttpUrl.IndexOf(':'));
            HostedUrls = (setting("HostedUrls") ?? string.Empty).Split(new[] { ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Status = "Running";

            Text = "Transaction Manager Integration Service";
            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;
            _notifyIcon.Icon = (Icon)new System.ComponentModel.ComponentResourceManager(typeof(LanleTix.Status)).GetObject("$this.Icon");
            _notifyIcon.Text = Text;
            _notifyIcon.ContextMenuStrip = new ContextMenuStrip();
            _notifyIcon.ContextMenuStrip.Items.Add("Status", null, (s, e) => ShowStatus());
            _notifyIcon.ContextMenuStrip.Items.Add("Exit", null, (s, e) => Close());
            _notifyIcon.DoubleClick += (s, e) => ShowStatus();
            ContextMenuStrip = _notifyIcon.ContextMenuStrip;
            _notifyIcon.Visible = true;
            Disposed += (s, e) => _notifyIcon.Dispose();
            Load += (s, e) => Status = ServiceHosts.Open(LocalHttpUrl, Port);
            FormClosed += (s, e) => ServiceHosts.Close();
        }

        /// <summary>
        /// Opens the Status window, or brings the open one to the front.
        /// </summary>
        public void ShowStatus()
        {
            LanleTix.Status status = Application.OpenForms.OfType<LanleTix.Status>().FirstOrDefault() ?? new LanleTix.Status();
            status.Show();
            status.Activate();
        }

        /// <summary>
        /// Fills the current and recommended zones of the local HTTP URL and a hosted URL, and the
        /// current and recommended flags of the hosted URL's zone, for the Status window. A hosted
        /// URL in the Internet or Untrusted zone belongs in the Trusted zone, else it stays where it
        /// is; the local URL belongs in the same zone, and since it is plain http that zone must not
        /// require server verification (https).
        /// </summary>
        public void CheckInternetSettings(string url)
        {
            CurrentHostedUrlZone = SecurityZoneUtils.GetCurrentZone(url);
            NewHostedUrlZone = (CurrentHostedUrlZone == SecurityZoneUtils.UrlZone.Internet || CurrentHostedUrlZone == SecurityZoneUtils.UrlZone.Untrusted)
                ? SecurityZoneUtils.UrlZone.Trusted : CurrentHostedUrlZone;
            CurrentLocalUrlZone = SecurityZoneUtils.GetCurrentZone(LocalHttpUrl);
            NewLocalHttpUrlZone = NewHostedUrlZone;
            CurrentZoneFlags = SecurityZoneUtils.GetZoneFlags(NewHostedUrlZone);
            NewZoneFlags = CurrentZoneFlags & ~SecurityZoneUtils.ZAFLAGS_REQUIRE_VERIFICATION;
        }
    }
}
