using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace LanleTix
{
    /// <summary>
    /// The service's hidden process manager form: it runs on the service's message-pump thread and makes
    /// sure that every signed-in user has a helper running.
    /// </summary>
    public class HiddenForm : Form
    {
        private readonly object _oLock = new object();
        private readonly string _sHelperExePath;
        private readonly System.Threading.Timer _startTimer;
        private ProcessCache _processCache;

        public HiddenForm(string helperExePath)
        {
            _sHelperExePath = helperExePath;
            ShowInTaskbar = false;
            // The first start of the helpers waits SCHEDULER_DELAY seconds after the service starts.
            _startTimer = new System.Threading.Timer(state => StartForAllUsers(true), null, DranonoIntegrationService.SCHEDULER_DELAY * 1000, Timeout.Infinite);
        }

        /// <summary>
        /// The form is never shown.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(false);
        }

        /// <summary>
        /// Starts a helper on the service port for each signed-in user who has none; the user at the
        /// console gets the one that runs the scheduler.
        /// </summary>
        public void StartForAllUsers(bool bInitializing = false)
        {
            lock (_oLock)
            {
                try
                {
                    DranonoIntegrationService.ServiceLog.WriteDebugEntry(string.Format("Begin StartForAllUsers() for {0}", _sHelperExePath), EventLogEntryType.Information, 9100);
                    if (_processCache == null)
                    {
                        _processCache = new ProcessCache(DranonoIntegrationService.DebugLogging);
                    }
                    else
                    {
                        _processCache.RefreshCache();
                    }
                    // Users who have logged off leave the cache, so that their next logon gets a helper.
                    string sLoggedOffUser;
                    while ((sLoggedOffUser = DranonoIntegrationService.GetLoggedOffUser()) != string.Empty)
                    {
                        _processCache.Remove(sLoggedOffUser);
                    }
                    string sConsoleUser = UserName(ProcessAsUser.GetCurrentSession());
                    foreach (uint uSessionId in ProcessAsUser.ListSessions())
                    {
                        DranonoIntegrationService.SessionToken = ProcessAsUser.GetUserOfSession(uSessionId);
                        string sUser = UserName(DranonoIntegrationService.SessionToken);
                        if (!_processCache.ProcessExists(sUser))
                        {
                            DranonoIntegrationService.RestartWcfService(uSessionId, sUser, int.Parse(DranonoIntegrationService.ServicePort), sUser == sConsoleUser, bInitializing);
                            _processCache.Add(sUser);
                        }
                    }
                }
                catch (Exception ex)
                {
                    DranonoIntegrationService.ServiceLog.WriteEntry(ex.ToString(), EventLogEntryType.Error, 9101);
                }
                DranonoIntegrationService.ServiceLog.WriteDebugEntry("End StartForAllUsers()", EventLogEntryType.Information, 9199);
            }
        }

        /// <summary>
        /// The user of a session token; without a token, the service's own user.
        /// </summary>
        private static string UserName(IntPtr hToken)
        {
            return (hToken != IntPtr.Zero) ? new WindowsIdentity(hToken).Name : WindowsIdentity.GetCurrent().Name;
        }
    }
}
