using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Xml;
using System.Security.Principal;
using System.Windows.Forms;
using System.Collections.Concurrent;
using LanleTix.TcIntegrationWcfService;
using System.Net;
using System.Timers;
using Timer = System.Timers.Timer;

namespace LanleTix
{
    #region DranonoIntegrationService

    /// <summary>
    /// Most state is static and public, so it is process-wide rather than tied to this service
    /// instance.
    /// </summary>
    public class DranonoIntegrationService : ServiceBase
    {
        #region Declarations

        /// <summary>
        /// Filled by reference on every ProcessAsUser.Launch call in CreateProcess, so it holds
        /// only the most recent launch; KillAllProcesses resets it to an empty structure.
        /// </summary>
        public static ProcessAsUser.PROCESS_INFORMATION ProcessInfo = new ProcessAsUser.PROCESS_INFORMATION();
        public static IntPtr SessionToken = IntPtr.Zero;
        /// <summary>
        /// Maps a session id to the user name a helper was launched for. Only CreateProcess writes
        /// it, through UpdateDictionary, and only after a launch with the session user's token
        /// succeeds. GetLoggedOffUser removes entries whose session has ended.
        /// </summary>
        public static ConcurrentDictionary<uint, string> _windowsUserNames = new ConcurrentDictionary<uint, string>();
        /// <summary>
        /// Port value read from the helper's config in OnStart; stays empty when the Port setting
        /// is missing or the config could not be loaded.
        /// </summary>
        public static string ServicePort = "";

        public static DranonoIntegrationServiceEventLog ServiceLog = new DranonoIntegrationServiceEventLog(false);

        /// <summary>
        /// Guards DebugLogging only; OnStart and GetLoggedOffUser read and write _bLogging directly
        /// without taking it.
        /// </summary>
        private static readonly object _loggingLock = new object();
        private static bool _bLogging;
        private const string MSG_EVENTLOG_START = "Windows Service started successfully.";
        private const string MSG_EVENTLOG_STOP = "Windows Service stopped successfully.";
        private const string MSG_EVENTLOG_STARTING = "Windows Service is starting.";
        private const string MSG_EVENTLOG_STOPPING = "Stopping Windows Service.";
        /// <summary>
        /// Format arguments: {0} is the hosts file path and {1} the exception text.
        /// </summary>
        private const string ERR_NOT_FOUND = "Unable to locate the Hosts file.\r\n\r\nFile={0}\r\n\r\nException Details:\r\n\r\n{1}";
        private const string ERR_SECURITY = "Insufficient privledges to access the Hosts file.\r\n\r\nFile={0}\r\n\r\nException Details:\r\n\r\n{1}";
        private const string ERR_HIDDENFORM = "Error instantiating HiddenForm. Error: {0} callstack: {1}";

        /// <summary>
        /// {0} is the setting name and {1} its raw value, which comes out empty when the setting is
        /// absent.
        /// </summary>
        private const string MSG_PREFER_64BIT_ENV = "{0} is set to \"{1}\"";
        private const string MSG_PREFER_64BIT_EVAL = "Integration Service {0} will be used for all requests";

        private const string MSG_CREATE_PROCESS = "Launching {0}";

        /// <summary>
        /// Set in OnStart; chooses which helper config OnStart loads and which executable
        /// RestartWcfService launches. Any value other than true, in any letter case, leaves it
        /// false.
        /// </summary>
        private static bool _bPrefer64Bit = false;

        /// <summary>
        /// Counts CreateProcess calls that used up all launch attempts. Once it exceeds 10,
        /// CreateProcess refuses to launch; RestartWcfService sets it back to 0 only when it finds
        /// the port in use.
        /// </summary>
        public static int ServiceRetry = 0;
        public static int SCHEDULER_DELAY = 60;

        /// <summary>
        /// Locked view of the debug flag; setting it here does not change ServiceLog.Debugging,
        /// which OnStart sets separately.
        /// </summary>
        public static bool DebugLogging
        {
            get
            {
                lock (_loggingLock)
                {
                    return _bLogging;
                }
            }

            set
            {
                lock (_loggingLock)
                {
                    _bLogging = value;
                }
            }
        }

        /// <summary>
        /// A lock that allows only one wcf service to initialize at a time
        /// </summary>
        public static readonly object ServiceLock = new object();

        /// <summary>
        /// Lock to prevent corruption of the session users dictionary object
        /// </summary>
        private static readonly object _loggedOffUserLockObject = new object();

        #endregion

        #region Members

        /// <summary>
        /// Assigned on the message-pump thread when Application.Run starts the form, and read by
        /// the health-check timer on thread-pool threads.
        /// </summary>
        HiddenForm _procMgrForm;
        Timer _serviceHealthCheckTimer;
        /// <summary>
        /// Full path of the helper executable chosen in OnStart and passed to HiddenForm.
        /// </summary>
        string _sDranonoIntSvcsExePath;

        #endregion

        public DranonoIntegrationService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Any of the caught file, security or XML errors ends the configuration and hosts steps
        /// early but is only logged, so the message pump and timer still start. Exceptions of other
        /// types escape OnStart.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Example: with a system directory of C:\Windows\System32 this is
            // C:\Windows\System32\drivers\etc\hosts.
            string sHostsFile = System.Environment.SystemDirectory + @"\drivers\etc\hosts";

            try
            {
                ServiceLog.WriteEntry(MSG_EVENTLOG_STARTING, EventLogEntryType.Information, 100);

                // this will ensure we use TLS 1.2 for this service
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // Should we be running the 64 bit version of DranonoIntSvcs?
                string sPref64Bit = ConfigurationManager.AppSettings["Prefer64Bit"];
                ServiceLog.WriteEntry(
                    string.Format(MSG_PREFER_64BIT_ENV, "Prefer64Bit", sPref64Bit),
                    EventLogEntryType.Information,
                    101);
                // Case-insensitive match on "true"; null, empty or any other text selects the
                // 32-bit helper.
                _bPrefer64Bit = !string.IsNullOrEmpty(sPref64Bit) && (sPref64Bit.ToUpper() == bool.TrueString.ToUpper());

                // formulate config path
                XmlDocument config = new XmlDocument();
                string sConfigPath = null;
                if (!_bPrefer64Bit)
                {
                    sConfigPath = Application.StartupPath + @"\DranonoIntSvcs.exe.config";
                }
                else
                {
                    sConfigPath = Application.StartupPath + @"\DranonoIntSvcs-x64.exe.config";
                }
                // The executable path is the config path without its ".config" suffix, e.g.
                // "C:\Svc\DranonoIntSvcs-x64.exe.config" gives "C:\Svc\DranonoIntSvcs-x64.exe".
                _sDranonoIntSvcsExePath = string.Format("{0}\\{1}", Path.GetDirectoryName(sConfigPath), Path.GetFileNameWithoutExtension(sConfigPath));
                // A missing or malformed helper config throws here and lands in a
                // FileNotFoundException, DirectoryNotFoundException or XmlException handler. That
                // skips the hosts step and leaves ServicePort empty and debug logging off.
                config.Load(sConfigPath); // loads the App.config of DranonoIntSvcs.exe
                // The XPath picks the value attribute of the add element with key Port under
                // appSettings; a missing node gives null and falls back to an empty string.
                ServicePort = (config.SelectSingleNode("//appSettings/add[@key='Port']/@value") as XmlAttribute)?.InnerText ?? "";
                XmlAttribute xaDebug = config.SelectSingleNode("//appSettings/add[@key='Debug']/@value") as XmlAttribute;
                // Debug logging is on when the helper's Debug setting is "true" in any case;
                // otherwise the DranonoIntSvcsDebug environment variable may still turn it on.
                _bLogging = (xaDebug != null) && (xaDebug.InnerText.ToUpper() == bool.TrueString.ToUpper());
                if (_bLogging == false)
                {
                    // TryParse accepts true or false in any letter case and writes false for a
                    // missing or unparsable value, so _bLogging stays false then.
                    bool.TryParse(Environment.GetEnvironmentVariable("DranonoIntSvcsDebug"), out _bLogging);
                }

                ServiceLog.WriteEntry(string.Format(
                    MSG_PREFER_64BIT_EVAL,
                    _bPrefer64Bit ? "DranonoIntSvcs-x64" : "DranonoIntSvcs",
                    sPref64Bit),
                    EventLogEntryType.Information,
                    102);

                WindowsIdentity windowsUser = WindowsIdentity.GetCurrent();

                // Passes the resolved flag to the logger; this is the only place the service sets
                // it.
                ServiceLog.Debugging = _bLogging;

                XmlAttribute xaLocUrl = config.SelectSingleNode("//appSettings/add[@key='LocalUrl']/@value") as XmlAttribute;
                // Without a LocalUrl setting a fixed default URL is used, so a hosts entry is
                // still added.
                string sLocalUrl = (xaLocUrl == null) ? "http://tmointsvcs.example" : xaLocUrl.InnerText;
                #region Place HOST entry in the Windows HOSTS File

                string sLocalDomain = sLocalUrl.Substring(sLocalUrl.IndexOf(@"//") + 2);
                // Keep only the host, dropping any port, path or trailing slash.
                sLocalDomain = sLocalDomain.Split(':', '/')[0];
                // The match below is a case-insensitive substring test, so a line naming a longer
                // host that contains this name also counts as an entry.
                List<string> lstLines = File.ReadAllLines(sHostsFile).ToList();
                List<string> lstFound = lstLines.Where(lines => lines.ToUpper().Contains(sLocalDomain.ToUpper())).ToList();

                // Commented-out lines mentioning the host are dropped from the in-memory list so
                // they don't count as an existing entry. The file only changes if the write below
                // happens, so they stay on disk when an active entry already exists.
                foreach (var sline in lstFound)
                {
                    if (sline.Trim().StartsWith(@"#"))
                    {
                        lstLines.Remove(sline);
                    }
                }

                lstFound = lstLines.Where(lines => lines.ToUpper().Contains(sLocalDomain.ToUpper())).ToList();

                // Writes only when no active line mentions the host, which keeps the entry from
                // being appended again on every start.
                if (lstFound == null || lstFound.Any() == false)
                {
                    lstLines.Add(@"");
                    lstLines.Add(@"# the following entry was added for the Transaction Manager Integration Service");
                    lstLines.Add(@"127.0.0.1   " + sLocalDomain);
                    // A read-only hosts file would make WriteAllLines fail, so the attribute is
                    // cleared for the write and set again afterwards.
                    FileInfo fiHosts = new FileInfo(sHostsFile);
                    bool bIsReadOnly = false;
                    if (fiHosts.IsReadOnly == true)
                    {
                        bIsReadOnly = true;
                        fiHosts.IsReadOnly = false;
                    }
                    File.WriteAllLines(sHostsFile, lstLines);
                    fiHosts = new FileInfo(sHostsFile);
                    if (bIsReadOnly == true)
                    {
                        fiHosts.IsReadOnly = true;
                    }

                    ServiceLog.WriteEntry(
                        @"The service has added the following entry to the hosts file." + "\r\n" +
                        @"" + "\r\n" +
                        @"127.0.0.1   " + sLocalDomain, System.Diagnostics.EventLogEntryType.Information, 103);
                }

                #endregion

            }
            catch (System.IO.FileNotFoundException exFnf)
            {
                ServiceLog.WriteEntry(string.Format(ERR_NOT_FOUND, sHostsFile, exFnf.ToString()), System.Diagnostics.EventLogEntryType.Error, 104);
            }
            catch (System.IO.DirectoryNotFoundException exDnf)
            {
                ServiceLog.WriteEntry(string.Format(ERR_NOT_FOUND, sHostsFile, exDnf.ToString()), System.Diagnostics.EventLogEntryType.Error, 104);
            }
            catch (System.UnauthorizedAccessException exUauth)
            {
                ServiceLog.WriteEntry(string.Format(ERR_SECURITY, sHostsFile, exUauth.ToString()), System.Diagnostics.EventLogEntryType.Error, 104);
            }
            catch (System.Security.SecurityException exSecEx)
            {
                ServiceLog.WriteEntry(string.Format(ERR_SECURITY, sHostsFile, exSecEx.ToString()), System.Diagnostics.EventLogEntryType.Error, 104);
            }
            catch (System.IO.IOException exIo)
            {
                // This handler must follow the FileNotFoundException and
                // DirectoryNotFoundException handlers, which derive from IOException; it catches
                // remaining I/O errors such as a locked hosts file.
                ServiceLog.WriteEntry(exIo.ToString(), System.Diagnostics.EventLogEntryType.Error, 104);
            }
            catch (XmlException exXml)
            {
                ServiceLog.WriteEntry(exXml.ToString(), System.Diagnostics.EventLogEntryType.Error, 104);
            }

            // start a new thread that runs the hidden process manager form
            ServiceLog.WriteDebugEntry("Creating new thread for RunMessagePump", System.Diagnostics.EventLogEntryType.Information, 105);
            // Application.Run blocks for as long as the form's message loop runs, so it needs a
            // thread of its own. As a background thread it does not keep the process alive when
            // the service exits.
            Thread oThread = new Thread(new ThreadStart(this.RunMessagePump));
            oThread.IsBackground = true;
            oThread.Start();

            // initialize a timer that regularly makes sure the integration services run for all users
            _serviceHealthCheckTimer = new Timer();
            _serviceHealthCheckTimer.AutoReset = true;
            // System.Timers.Timer raises Elapsed on thread-pool threads, so a StartForAllUsers
            // call that runs longer than the interval can overlap the next one. The first tick
            // comes one interval after Start, while _procMgrForm is assigned on the pump thread.
            _serviceHealthCheckTimer.Elapsed +=
                new ElapsedEventHandler(
                    (object sender, ElapsedEventArgs e) =>
                    {
                        _procMgrForm.StartForAllUsers();
                    });
            _serviceHealthCheckTimer.Interval = 60000;
            _serviceHealthCheckTimer.Start();

            ServiceLog.WriteEntry(MSG_EVENTLOG_START);
        }

        /// <summary>
        /// Stop the process manager
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                ServiceLog.WriteEntry(MSG_EVENTLOG_STOPPING, System.Diagnostics.EventLogEntryType.Information, 301);
                // The timer is stopped before the helpers are killed so a tick cannot relaunch
                // them during shutdown.
                _serviceHealthCheckTimer.Stop();
                KillAllProcesses();
                ServiceLog.WriteEntry(MSG_EVENTLOG_STOP, System.Diagnostics.EventLogEntryType.Information, 302);
            }
            catch (Exception ex)
            {
                ServiceLog.WriteEntry(ex.ToString(), System.Diagnostics.EventLogEntryType.Error, 303);
                throw ex;
            }
        }

        /// <summary>
        /// Run the applcation message pump in a seperate thread.
        /// </summary>
        void RunMessagePump()
        {
            try
            {
                // Create and run a dummy form object to use as an application context
                DranonoIntegrationService.ServiceLog.WriteDebugEntry("calling Application.Run(new HiddenForm())", System.Diagnostics.EventLogEntryType.Information, 401);
                // The field is assigned before Application.Run starts the loop. Run returns only
                // when the form closes, and any exception from constructing or running the form is
                // logged rather than ending the service.
                Application.Run(_procMgrForm = new HiddenForm(_sDranonoIntSvcsExePath));
            }
            catch (System.Exception ex)
            {
                DranonoIntegrationService.ServiceLog.WriteEntry(
                    string.Format(ERR_HIDDENFORM, ex.Message, ex.StackTrace),
                    EventLogEntryType.Error, 402);
            }
        }

        /// <summary>
        /// Always reads the 32-bit helper's config, whichever helper Prefer64Bit selects, and falls
        /// back to the same default URL as OnStart. File and XML errors propagate to the caller.
        /// </summary>
        private static string GetLocalUrl()
        {
            XmlDocument config = new XmlDocument();
            config.Load(Application.StartupPath + @"\DranonoIntSvcs.Exe.Config");
            XmlAttribute xaLocUrl = config.SelectSingleNode("//appSettings/add[@key='LocalUrl']/@value") as XmlAttribute;
            return (xaLocUrl == null) ? "http://tmointsvcs.example" : xaLocUrl.InnerText;
        }

        /// <summary>
        /// Add-or-replace: TryAdd fails only when the session already has an entry, and the indexer
        /// then overwrites it, so a session keeps the user of its latest launch.
        /// </summary>
        public static void UpdateDictionary(uint sessionId, string sCurrentUser)
        {
            if (_windowsUserNames.TryAdd(sessionId, sCurrentUser) == false)
            {
                _windowsUserNames[sessionId] = sCurrentUser;
            }
        }

        /// <summary>
        /// This method launches the process for the given user and logs an error if it cannot be started.
        /// </summary>
        /// <param name="ProcessName">The process name to start/initiate.  DranonoIntSvcs.exe</param>
        /// <param name="uSessionId">The session ID of the timer. </param>
        /// <param name="sCurrentUser">The current user name.</param>
        /// <param name="iPort">The port process should use.</param>
        /// <param name="bActivateScheduler">Tells the process whether or not to activate the timer.</param>
        public static void CreateProcess(string ProcessName, uint uSessionId, string sCurrentUser, int iPort, bool bActivateScheduler, bool bInitializing)
        {
            // Makes up to 60 attempts, 250 ms apart, preferring a launch with the session user's
            // token and otherwise starting the helper under the service's own account. Success
            // returns at once. After all attempts fail, the error is logged and ServiceRetry grows
            // by one. Exceptions are logged under 9007 and do not count as a retry.
            try
            {
                DranonoIntegrationService.ServiceLog.WriteEntry(
                    string.Format(
                        "CreateProcess\r\n    ProcessName={0}\r\n    uSessionId={1}\r\n    sCurrentUser={2}\r\n    ServiceRetry={3}",
                        ProcessName,
                        uSessionId,
                        sCurrentUser,
                        DranonoIntegrationService.ServiceRetry),
                    EventLogEntryType.Information,
                    9000);
                // Example: starting from 0, eleven fully failed calls raise ServiceRetry to 11,
                // after which every call stops here until RestartWcfService resets it.
                if (DranonoIntegrationService.ServiceRetry > 10)
                {
                    DranonoIntegrationService.ServiceLog.WriteEntry("Unable to launch integration service.  Too many retries.", System.Diagnostics.EventLogEntryType.Error, 9001);
                    return;
                }

                // A bare name such as "DranonoIntSvcs" becomes "<startup folder>\DranonoIntSvcs.exe"; a
                // name that contains a path is used as given.
                if (System.IO.Path.GetFileName(ProcessName) == ProcessName)
                {//Path is relative, as in just the executable name, no file path included.
                    ProcessName = System.Windows.Forms.Application.StartupPath + @"\" + ProcessName + @".exe";
                }
                for (int i = 0; i < 60; i++)
                {//Retry for a while, because at system startup there may not yet be a process to take the user's token from.
                    // A non-zero handle means a user token for the session was found. The check is
                    // repeated on each attempt, so the branch taken can change between attempts.
                    if (ProcessAsUser.GetUserOfSession(uSessionId) != IntPtr.Zero)
                    {
                        DranonoIntegrationService.ServiceLog.WriteDebugEntry(
                            string.Format(
                                "Attempting to start DranonoIntSvcs as {0}.", sCurrentUser),
                            EventLogEntryType.Information,
                            9002);
                        if (ProcessAsUser.Launch(uSessionId, ProcessName,
                            string.Format(
                                "\"/USER:{0}\" /PORT:{1} /SCHEDULER:{2} /SESSION:{3} /INIT:{4}",
                                sCurrentUser, iPort, bActivateScheduler, uSessionId, bInitializing),
                            ref ProcessInfo) == true)
                        {
                            DranonoIntegrationService.ServiceLog.WriteDebugEntry(
                                string.Format(
                                    "Successfully started DranonoIntSvcs as {0}", sCurrentUser),
                                EventLogEntryType.Information,
                                9003);
                            // Only user-token launches are recorded in the session map; the
                            // fallback branch below does not record them.
                            UpdateDictionary(uSessionId, sCurrentUser);
                            return;
                        }
                    }
                    else
                    {
                        //Fall back to launching the DranonoIntSvcs process as the service's own user.
                        DranonoIntegrationService.ServiceLog.WriteDebugEntry(
                            string.Format("Attempting to start DranonoIntSvcs as SYSTEM user for {0}.", sCurrentUser),
                            EventLogEntryType.Information,
                            9004);
                        // This launch always passes /INIT:False whatever bInitializing is, and
                        // does not fill ProcessInfo.
                        Process process = new Process();
                        process.StartInfo =
                            new ProcessStartInfo(
                                ProcessName,
                                string.Format(
                                    "\"/USER:{0}\" /PORT:{1} /SCHEDULER:{2} /SESSION:{3} /INIT:{4}",
                                    sCurrentUser, iPort, bActivateScheduler, uSessionId, false));
                        // Process.Start throws on most failures rather than returning false; such
                        // an exception ends all attempts through the outer handler.
                        if (process.Start())
                        {
                            DranonoIntegrationService.ServiceLog.WriteDebugEntry(
                                string.Format("Successfully started DranonoIntSvcs as SYSTEM user for {0}.", sCurrentUser),
                                EventLogEntryType.Information,
                                9005);
                            return;
                        }
                    }
                    Thread.Sleep(250);
                }
                //The service was unable to start the process either under the username, or under a windows system user.
                string logName = "unknown";
                // The log names the session user when a token is available after the last attempt,
                // otherwise the account the service runs under.
                if (ProcessAsUser.GetUserOfSession(uSessionId) != IntPtr.Zero)
                {
                    logName = new WindowsIdentity(ProcessAsUser.GetUserOfSession(uSessionId)).Name;
                }
                else
                {
                    logName = WindowsIdentity.GetCurrent().Name;
                }
                DranonoIntegrationService.ServiceLog.WriteEntry(string.Format("Unable to launch process {0} as user {1}", ProcessName, logName), EventLogEntryType.Error, 9006);
                DranonoIntegrationService.ServiceRetry++;
            }
            catch (Exception ex)
            {
                DranonoIntegrationService.ServiceLog.WriteEntry(ex.ToString(), EventLogEntryType.Error, 9007);
            }
            DranonoIntegrationService.ServiceLog.WriteDebugEntry("End CreateProcess().", System.Diagnostics.EventLogEntryType.Information, 9099);
        }

        /// <summary>
        /// Returns true when no active TCP listener uses the port, so "open" here means free. Ports
        /// held only by established connections or by UDP are not checked.
        /// </summary>
        public static bool IsPortOpen(int iPort)
        {
            var isAvailable = true;
            System.Net.NetworkInformation.IPGlobalProperties ipGlobalProperties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] ipEndPoints = ipGlobalProperties.GetActiveTcpListeners();
            foreach (IPEndPoint endPoint in ipEndPoints)
            {
                if (endPoint.Port == iPort)
                {
                    isAvailable = false;
                    break;
                }
            }
            return isAvailable;
        }

        /// <summary>
        /// Attempts to find a differenet session ID from the current concurrent dictionary object
        /// to detect if a user has logged off
        /// </summary>        
        /// <returns>User name of the logged off user, if a new session ID cannot be matched to a previous one returns an empty string</returns>
        public static string GetLoggedOffUser()
        {
            DranonoIntegrationService.ServiceLog.WriteDebugEntry("Start GetLoggedOffUser()", System.Diagnostics.EventLogEntryType.Information, 9200);
            var user = string.Empty;
            // The lock keeps concurrent callers from picking the same ended session. Each call
            // removes at most one entry, the first stale one the dictionary enumerates, so several
            // logoffs need several calls. ConcurrentDictionary gives no fixed enumeration order.
            lock (_loggedOffUserLockObject)
            {
                List<uint> sessionIDs = ProcessAsUser.ListSessions();
                if (_bLogging)
                {
                    // Example: sessions 1 and 3 give " 1 3", since each id is prefixed with a
                    // space.
                    string sActiveIds = sessionIDs.Aggregate(string.Empty, (current, session) => string.Format("{0} {1}", current, session));
                    string sOldSessions = _windowsUserNames.Aggregate(string.Empty, (current, oldSess) => string.Format("{0} {1}", current, oldSess.Key));

                    DranonoIntegrationService.ServiceLog.WriteEntry(string.Format("Active Session IDs:{0}", sActiveIds));
                    DranonoIntegrationService.ServiceLog.WriteEntry(string.Format("Previous Session IDs:{0}", sOldSessions));
                }
                // Example: map {1: A, 2: B} with live sessions [1, 3] yields the entry for session
                // 2, so B is removed and returned. With no stale entry, FirstOrDefault gives the
                // default pair (key 0, null value), which the check below treats as nothing found.
                var loggedOffUserSession = _windowsUserNames.Where(entry => !sessionIDs.Contains(entry.Key)).FirstOrDefault();
                if (loggedOffUserSession.Equals(default(KeyValuePair<uint, string>)) == false)
                {
                    _windowsUserNames.TryRemove(loggedOffUserSession.Key, out user);
                    DranonoIntegrationService.ServiceLog.WriteDebugEntry(string.Format("Logged Off User: {0} Session: {1}.", user, loggedOffUserSession.Key), System.Diagnostics.EventLogEntryType.Information, 9203);
                }
            }
            DranonoIntegrationService.ServiceLog.WriteDebugEntry("End GetLoggedOffUser()", System.Diagnostics.EventLogEntryType.Information, 9204);
            return user;
        }

        /// <summary>
        /// Kill every running instance of the integration service
        /// </summary>
        public static void KillAllProcesses()
        {
            DranonoIntegrationService.ServiceLog.WriteDebugEntry("Start KillAllProcesses()", System.Diagnostics.EventLogEntryType.Information, 9300);
            DranonoIntegrationService.ServiceLog.WriteEntry("terminating all integration service instances", System.Diagnostics.EventLogEntryType.Information, 9301);
            // Names are matched case-insensitively against both helper executables, without the
            // .exe extension that ProcessName omits. This includes helpers running under any
            // account or session.
            IEnumerable<Process> intSvcProcesses = Process.GetProcesses().Where(intSvc =>
                string.Equals(intSvc.ProcessName, "DranonoIntSvcs", StringComparison.CurrentCultureIgnoreCase) ||
                string.Equals(intSvc.ProcessName, "DranonoIntSvcs-x64", StringComparison.CurrentCultureIgnoreCase));
            DranonoIntegrationService.ServiceLog.WriteDebugEntry(string.Format("KillAllProcesses() found {0} processes to kill.", intSvcProcesses.Count()), System.Diagnostics.EventLogEntryType.Information, 9302);
            foreach (Process intSvc in intSvcProcesses)
            {
                string sName = intSvc.ProcessName;
                int iId = intSvc.Id;
                DranonoIntegrationService.ServiceLog.WriteDebugEntry(string.Format("KillAllProcesses() killing process, name={0}, id={1}", sName, iId), System.Diagnostics.EventLogEntryType.Information, 9303);
                // WaitForExit has no timeout, so a process that does not end blocks this method.
                // An exception from Kill or WaitForExit stops the loop and reaches the caller.
                intSvc.Kill();
                DranonoIntegrationService.ServiceLog.WriteDebugEntry(string.Format("KillAllProcesses() waiting for process to end, name={0}, id={1}", sName, iId), System.Diagnostics.EventLogEntryType.Information, 9304);
                intSvc.WaitForExit();
                DranonoIntegrationService.ServiceLog.WriteDebugEntry(string.Format("KillAllProcesses() process has ended, name={0}, id={1}", sName, iId), System.Diagnostics.EventLogEntryType.Information, 9305);
            }
            // Once the loop has ended every helper, the stored launch information is cleared.
            ProcessInfo = new ProcessAsUser.PROCESS_INFORMATION();
            DranonoIntegrationService.ServiceLog.WriteDebugEntry("End KillAllProcesses()", System.Diagnostics.EventLogEntryType.Information, 9399);
        }

        /// <summary>
        /// Kill the process on a particular port
        /// </summary>
        public static void KillProcessOnPort(int iPort)
        {
            // The random id ties the begin and success debug entries of one call together in the
            // log.
            Guid actionId = Guid.NewGuid();
            DranonoIntegrationService.ServiceLog.WriteDebugEntry(string.Format("Begin KillProcessOnPortUser({0})\r\nActionId={1}", iPort, actionId), System.Diagnostics.EventLogEntryType.Information, 9500);
            try
            {
                string sLocalUrl = GetLocalUrl();
                string sEndpoint = string.Format("{0}:{1}/TcIntegrationWcfService", sLocalUrl, iPort);
                LanleTix.TcIntegrationWcfService.TcIntegrationWcfServiceClient wcfSvc = new LanleTix.TcIntegrationWcfService.TcIntegrationWcfServiceClient("BasicHttpBinding_ITcIntegrationWcfService", new EndpointAddress(sEndpoint));
                // The running helper reports its own process id over WCF. If it cannot answer, or
                // the id no longer exists, the exception is logged and nothing is killed.
                System.Diagnostics.Process hungProcess = System.Diagnostics.Process.GetProcessById(wcfSvc.GetServiceProcess());
                hungProcess.Kill();
                hungProcess.WaitForExit();
                DranonoIntegrationService.ServiceLog.WriteDebugEntry(string.Format("Successfull killed process on port {0}.\r\nActionId={1}", iPort, actionId), System.Diagnostics.EventLogEntryType.Information, 9502);
            }
            catch (Exception ex)
            {
                ServiceLog.WriteEntry(ex.ToString(), EventLogEntryType.Error, 9503);
            }
        }

        /// <summary>
        /// Kill any process holding the port and start a new integration service process
        /// </summary>
        /// <param name="iPort"></param>
        /// <param name="sCurrentUser"></param>
        /// <param name="bSchedulerUser"></param>
        public static void RestartWcfService(uint uSessionId, string sCurrentUser, int iPort, bool bSchedulerUser, bool bInitializing = false)
        {
            DranonoIntegrationService.ServiceLog.WriteDebugEntry("Begin RestartWcfService()", System.Diagnostics.EventLogEntryType.Information, 9400);
            // ServiceLock serializes the whole kill-then-launch sequence, so only one helper
            // starts at a time. A caller may wait while another caller's CreateProcess makes its
            // 60 attempts.
            lock (ServiceLock)
            {
                // A listener already on the port is treated as an existing helper: ServiceRetry is
                // reset and KillProcessOnPort is asked to end it before the new launch.
                if (DranonoIntegrationService.IsPortOpen(iPort) == false)
                {
                    DranonoIntegrationService.ServiceLog.WriteDebugEntry(string.Format("Port {0} was in use. Attempting to kill.", iPort), EventLogEntryType.Information, 9401);
                    ServiceRetry = 0;
                    DranonoIntegrationService.KillProcessOnPort(iPort);
                }
                DranonoIntegrationService.ServiceLog.WriteDebugEntry(string.Format(
                    "Calling CreateProcess() with the following settings: SessionId: {0}, User: {1}, Port: {2}, Scheduler User: {3}, Initial Startup: {4}.",
                    uSessionId, sCurrentUser, iPort, bSchedulerUser, bInitializing), EventLogEntryType.Information, 9402);
                // Create new WCF service
                if (_bPrefer64Bit)
                {
                    DranonoIntegrationService.ServiceLog.WriteDebugEntry(
                        string.Format(MSG_CREATE_PROCESS, "DranonoIntSvcs-x64"),
                        EventLogEntryType.Information);
                    DranonoIntegrationService.CreateProcess(
                        "DranonoIntSvcs-x64",
                        uSessionId,
                        sCurrentUser,
                        iPort,
                        bSchedulerUser,
                        bInitializing);
                }
                else
                {
                    DranonoIntegrationService.ServiceLog.WriteDebugEntry(
                        string.Format(MSG_CREATE_PROCESS, "DranonoIntSvcs"),
                        EventLogEntryType.Information);
                    DranonoIntegrationService.CreateProcess(
                        "DranonoIntSvcs",
                        uSessionId,
                        sCurrentUser,
                        iPort,
                        bSchedulerUser,
                        bInitializing);
                }
            }
            DranonoIntegrationService.ServiceLog.WriteDebugEntry("End RestartWcfService()", System.Diagnostics.EventLogEntryType.Information, 9499);
        }

        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private System.ComponentModel.IContainer components;
        private EventLog DranonoIntegrationServiceEventLog;

        /// <summary>
        /// Sets the name under which the service is registered with the service control manager.
        /// </summary>
        private void InitializeComponent()
        {
            this.DranonoIntegrationServiceEventLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.DranonoIntegrationServiceEventLog)).BeginInit();
            //
            // DranonoIntegrationService
            //
            this.ServiceName = "Transaction Manager Integration Service";
            ((System.ComponentModel.ISupportInitialize)(this.DranonoIntegrationServiceEventLog)).EndInit();
        }

        #endregion
    }

    #endregion
}
