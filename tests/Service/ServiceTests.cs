/*
 * Runs the integration service end to end under Mono and checks what its event log records. The
 * ServiceRun fixture does its work in the constructor. It lays out a temporary install folder and
 * occupies the helper's port with a WCF host that reports a sleeping process. It then writes a
 * temporary hosts file, starts the service, records state after start, launches two native
 * processes named like the helpers, stops the service and reads every log entry. The test classes
 * assert only on those recorded fields, and Dispose kills whatever is left and restores /drivers.
 * LoggedOffUserTests separately drives the service's static session-to-user dictionary.
 */
extern alias Service;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using Obdalia.Tests.HelperWcf;
using Xunit;
using Service::LanleTix;
using Service::LanleTix.TcIntegrationWcfService;

namespace Obdalia.Tests.Service
{
    /// <summary>
    /// Classes in this collection never run alongside each other, since ServiceRun rewrites
    /// /drivers/etc/hosts and kills helper processes.
    /// </summary>
    [CollectionDefinition("Service", DisableParallelization = true)]
    public class ServiceCollection
    {
    }

    /// <summary>
    /// What holds the helper's port before the service starts: it answers GetServiceProcess with the
    /// process ID of a stand-in for a hung helper.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class HungHelper : ITcIntegrationWcfService
    {
        /// <summary>
        /// Started when the field is initialised: a sleep process that lasts up to 600 seconds
        /// unless killed.
        /// </summary>
        public readonly Process Process = Process.Start("sleep", "600");

        /// <summary>
        /// With a single instance, every call reaches the object passed to ServiceHost, so the
        /// reported ID is that sleep process's.
        /// </summary>
        public int GetServiceProcess()
        {
            return Process.Id;
        }
    }

    /// <summary>
    /// One run of the service under mono-service from a folder laid out as installed (the service and the
    /// helper with their configs): started while a hung helper holds the port, left until its first start
    /// and first health check have run, then stopped while two native fakes named as the helpers run.
    /// </summary>
    public class ServiceRun : IDisposable
    {
        private const string HostsFile = "/drivers/etc/hosts";
        private static readonly string[] Fakes = { "DranonoIntSvcs", "DranonoIntSvcs-x64" };
        /// <summary>
        /// A fresh GUID in "N" form gives each run its own folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "svc-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        public readonly HungHelper Hung = new HungHelper();
        public readonly string[] HostsAfterStart;
        public readonly bool HungEndedAtLaunch;
        public readonly List<string> HelperCommandLines;
        public readonly bool FakesEndedAtStop;
        public readonly bool ServiceEnded;
        public readonly List<KeyValuePair<int, string>> Entries;
        private readonly ServiceHost _host;
        private readonly Process _service;
        private readonly List<Process> _fakes = new List<Process>();
        /// <summary>
        /// Field initialisers run before the constructor creates /drivers/etc, so this records
        /// whether /drivers existed beforehand.
        /// </summary>
        private readonly bool _driversCreated = !Directory.Exists("/drivers");
        /// <summary>
        /// Null when no hosts file existed before the run.
        /// </summary>
        private readonly string _hostsBackup = File.Exists(HostsFile) ? File.ReadAllText(HostsFile) : null;

        public ServiceRun()
        {
            // A failure at any step disposes whatever was set up and rethrows the original
            // exception.
            try
            {
                Port = HelperWcfFixture.FreePort();

                string bin = AppDomain.CurrentDomain.BaseDirectory;
                Directory.CreateDirectory(Folder);
                // GetFiles is not recursive and only these four extensions are copied, so the data
                // folder stays in bin and fake_helper.c is compiled from there.
                foreach (string file in Directory.GetFiles(bin).Where(f => new[] { ".exe", ".dll", ".so", ".config" }.Contains(Path.GetExtension(f))))
                {
                    File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
                }
                // Application.StartupPath is mono-service.exe's folder: linked here, the service finds its helper beside it.
                Run("ln", "-s /usr/lib/mono/4.5/mono-service.exe " + Folder);
                XmlDocument config = new XmlDocument();
                config.Load(Path.Combine(Folder, "DranonoIntSvcs.exe.config"));
                // Each XPath targets the value attribute of an appSettings key; a missing key
                // makes SelectSingleNode return null and the assignment throw.
                config.SelectSingleNode("//appSettings/add[@key='LocalUrl']/@value").Value = "http://localhost";
                config.SelectSingleNode("//appSettings/add[@key='Port']/@value").Value = Port.ToString();
                config.SelectSingleNode("//appSettings/add[@key='Debug']/@value").Value = "true";
                config.Save(Path.Combine(Folder, "DranonoIntSvcs.exe.config"));
                // Mono names a helper run by mono after the runtime, so natives stand in for the helpers at the stop.
                Directory.CreateDirectory(Folder + "/fake");
                foreach (string name in Fakes)
                {
                    // The same C source is compiled once under each helper name into the fake
                    // folder.
                    Run("gcc", string.Format("-o {0}/fake/{1} {2}", Folder, name, Path.Combine(bin, "data", "Service", "fake_helper.c")));
                }

                // The host takes the helper's port before the service starts, so the service finds
                // the port in use.
                _host = new ServiceHost(Hung, new Uri(string.Format("http://localhost:{0}/TcIntegrationWcfService", Port)));
                _host.AddServiceEndpoint(typeof(ITcIntegrationWcfService), new BasicHttpBinding(), "");
                _host.Open();

                ProcessStartInfo start = new ProcessStartInfo("mono", string.Format(
                    "{0}/mono-service.exe -l:{0}/service.lock {0}/DranonoIntegrationService.exe", Folder)) { UseShellExecute = false };
                // Sends the service's event log to files under the folder's log directory, which
                // ReadEntries parses.
                start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Folder + "/log";
                // Mono's Environment.SystemDirectory is "", so the service's \drivers\etc\hosts is /drivers/etc/hosts;
                // it lies there only while the service starts.
                Directory.CreateDirectory("/drivers/etc");
                // The localhost line is only commented out, so the service still adds its own
                // entry below it.
                File.WriteAllLines(HostsFile, new[] { "127.0.0.1   example.test", "#127.0.0.1   localhost" });
                _service = Process.Start(start);

                // WaitFor returns quietly on timeout, so a slow start shows up later as failed
                // asserts rather than here.
                WaitFor(() => ReadEntries().Any(e => e.Value == "Windows Service started successfully."), 30);
                // The file is captured right after start and restored at once, so it stays altered
                // only while the service starts.
                HostsAfterStart = File.ReadAllLines(HostsFile);
                RestoreHosts();
                // The first start and the first health check both come 60 seconds after the start.
                WaitFor(() => ReadEntries().Count(e => e.Key == 9199) >= 2, 150);
                // Read after both checks have run, when the hung process should already have been
                // ended.
                HungEndedAtLaunch = Hung.Process.HasExited;
                HelperCommandLines = Helpers().Values.ToList();

                foreach (string name in Fakes)
                {
                    // The fakes are started just before the stop, so the service's kill-all step
                    // finds exactly these two.
                    _fakes.Add(Process.Start(new ProcessStartInfo(Folder + "/fake/" + name) { UseShellExecute = false }));
                }
                // Signal 15 is SIGTERM, which asks mono-service to stop the service.
                kill(_service.Id, 15);
                // False if the service is still running after 30 seconds.
                ServiceEnded = _service.WaitForExit(30000);
                // All stops at the first fake that has not exited within 10 seconds, so the
                // remaining fakes are not waited for.
                FakesEndedAtStop = _fakes.All(p => p.WaitForExit(10000));
                // Read last, so the entries written during the stop are included.
                Entries = ReadEntries();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        private static void Run(string file, string arguments)
        {
            // Standard error is read to the end before waiting, so a full pipe cannot block the
            // child; standard output is not redirected.
            Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true });
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // A non-zero exit fails the assert with the command, its arguments and the error text.
            Assert.True(process.ExitCode == 0, file + " " + arguments + ": " + error);
        }

        private static void WaitFor(Func<bool> condition, int seconds)
        {
            // Checks the condition, then sleeps 250 ms, up to seconds × 4 times; 30 seconds gives
            // 120 polls. It returns as soon as the condition holds.
            for (int i = 0; i < seconds * 4 && !condition(); i++)
            {
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Sends a raw signal to a process ID; this file uses 15 to stop the service and 9 to end
        /// helpers.
        /// </summary>
        [DllImport("libc")]
        private static extern int kill(int pid, int signal);

        /// <summary>
        /// The helpers that the service launched from the folder, by process ID, with their command lines from the exe on.
        /// </summary>
        private Dictionary<int, string> Helpers()
        {
            Dictionary<int, string> helpers = new Dictionary<int, string>();
            // Only the all-digit directories under /proc are process IDs.
            foreach (string pid in Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(d => d.All(char.IsDigit)))
            {
                try
                {
                    // cmdline separates arguments with NULs. The trailing NUL is trimmed and the
                    // rest become spaces; everything before the helper path, such as the mono
                    // runtime, is then cut off.
                    string commandLine = File.ReadAllText("/proc/" + pid + "/cmdline").TrimEnd('\0').Replace('\0', ' ');
                    int at = commandLine.IndexOf(Folder + "\\DranonoIntSvcs.exe");
                    if (at >= 0)
                    {
                        helpers[int.Parse(pid)] = commandLine.Substring(at);
                    }
                }
                catch (IOException)
                {
                }
            }
            return helpers;
        }

        /// <summary>
        /// The service's event log entries (ID and message), in the order written: one file each under
        /// MONO_EVENTLOG_TYPE's folder, six header lines, then the message.
        /// </summary>
        private List<KeyValuePair<int, string>> ReadEntries()
        {
            string log = Path.Combine(Folder, "log", "Transaction Manager On-Line Integration Services");
            // Before the service writes its first entry there is no folder, and an empty list is
            // returned.
            if (!Directory.Exists(log))
            {
                return new List<KeyValuePair<int, string>>();
            }
            // Files are sorted by numeric name, so 10 comes after 2. Files of six lines or fewer
            // are skipped. The ID comes from the "InstanceID: " line, and the message lines are
            // joined with newlines and trimmed of NULs, spaces and line ends.
            return Directory.GetFiles(log, "*.log").OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
                .Select(f => File.ReadAllLines(f)).Where(lines => lines.Length > 6)
                .Select(lines => new KeyValuePair<int, string>(int.Parse(lines[0].Substring("InstanceID: ".Length)),
                    string.Join("\n", lines.Skip(6)).Trim('\0', ' ', '\r', '\n')))
                .ToList();
        }

        public void Dispose()
        {
            // Abort closes the host without waiting, and does nothing if the constructor failed
            // before creating it.
            _host?.Abort();
            // The null check covers a service that was never started.
            foreach (Process process in _fakes.Concat(new[] { Hung.Process, _service }).Where(p => p != null && !p.HasExited))
            {
                process.Kill();
            }
            // Helpers get signal 9, then up to ten seconds to disappear from /proc.
            foreach (int pid in Helpers().Keys)
            {
                kill(pid, 9);
            }
            WaitFor(() => Helpers().Count == 0, 10);
            // Called again here in case the constructor failed before its own restore.
            RestoreHosts();
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
        }

        /// <summary>
        /// Undoes the hosts change in one of three ways: delete /drivers if this run created it,
        /// otherwise write back the saved file, otherwise delete the file.
        /// </summary>
        private void RestoreHosts()
        {
            if (_driversCreated)
            {
                if (Directory.Exists("/drivers"))
                {
                    Directory.Delete("/drivers", true);
                }
            }
            else if (_hostsBackup != null)
            {
                File.WriteAllText(HostsFile, _hostsBackup);
            }
            else
            {
                File.Delete(HostsFile);
            }
        }
    }

    [Collection("Service")]
    public class ServiceTests : IClassFixture<ServiceRun>
    {
        private readonly ServiceRun _run;
        private readonly string _user = WindowsIdentity.GetCurrent().Name;
        // This process's session: the service, started from here, runs in it.
        private readonly string _session = File.ReadAllText("/proc/self/stat").Split(')').Last().Split(' ')[4];

        public ServiceTests(ServiceRun run)
        {
            _run = run;
        }

        private string Entry(int id)
        {
            // Returns the first entry with that ID; First throws if none was logged.
            return _run.Entries.First(e => e.Key == id).Value;
        }

        [Fact]
        public void OnStartReadsTheSettingsWritesTheHostsEntryAndStartsTheFormAndTheHealthCheck()
        {
            Assert.Equal("Windows Service is starting.", Entry(100));
            Assert.Equal("Prefer64Bit is set to \"false\"", Entry(101));
            Assert.Equal("Integration Service DranonoIntSvcs will be used for all requests", Entry(102));
            Assert.EndsWith("127.0.0.1   localhost", Entry(103));
            Assert.Equal(new[] { "127.0.0.1   example.test", "", "# the following entry was added for the Transaction Manager Integration Service", "127.0.0.1   localhost" },
                _run.HostsAfterStart);
            // a debug entry: the helper's Debug setting turns debug logging on
            Assert.Equal("Creating new thread for RunMessagePump", Entry(105));
            Assert.Contains(_run.Entries, e => e.Value == "Windows Service started successfully.");
            Assert.Equal("calling Application.Run(new HiddenForm())", Entry(401));
            // the hidden form's first start and the first health check
            Assert.Equal(2, _run.Entries.Count(e => e.Key == 9100));
        }

        [Fact]
        public void RestartWcfServiceEndsTheHelperHoldingThePortAndLaunchesTheHelperAgain()
        {
            Assert.Equal(string.Format("Port {0} was in use. Attempting to kill.", _run.Port), Entry(9401));
            Assert.True(_run.HungEndedAtLaunch);
            // Only the start of this message is checked.
            Assert.StartsWith(string.Format("Successfull killed process on port {0}.", _run.Port), Entry(9502));
            Assert.Equal(string.Format("Successfully started DranonoIntSvcs as SYSTEM user for {0}.", _user), Entry(9005));
            Assert.NotEmpty(_run.HelperCommandLines);
            // Every helper found must have exactly this command line.
            Assert.All(_run.HelperCommandLines, commandLine => Assert.Equal(string.Format(
                "{0}\\DranonoIntSvcs.exe /USER:{1} /PORT:{2} /SCHEDULER:True /SESSION:{3} /INIT:False", _run.Folder, _user, _run.Port, _session), commandLine));
        }

        [Fact]
        public void StartForAllUsersLaunchesOneHelperForTheSignedInUserOfTheSession()
        {
            Assert.Contains(_run.Entries, e => e.Value == "Active Session IDs: " + _session);
            string launch = string.Format("Calling CreateProcess() with the following settings: SessionId: {0}, User: {1}, Port: {2}, Scheduler User: True, Initial Startup: ",
                _session, _user, _run.Port);
            // the hidden form's first start is the initial one
            Assert.Contains(_run.Entries, e => e.Key == 9402 && e.Value == launch + "True.");
            // Every other launch need only match up to the initial-startup flag.
            Assert.All(_run.Entries.Where(e => e.Key == 9402), e => Assert.StartsWith(launch, e.Value));
        }

        [Fact]
        public void OnStopEndsEveryRunningHelperAndTheService()
        {
            Assert.Equal("Stopping Windows Service.", Entry(301));
            Assert.Equal("KillAllProcesses() found 2 processes to kill.", Entry(9302));
            Assert.True(_run.FakesEndedAtStop);
            Assert.Equal("Windows Service stopped successfully.", Entry(302));
            Assert.True(_run.ServiceEnded);
        }
    }

    [Collection("Service")]
    public class LoggedOffUserTests
    {
        [Fact]
        public void GetLoggedOffUserRemovesAndReturnsOnlyTheUserOfASessionThatIsGone()
        {
            // The native stand-in must lie beside the service's assembly, so it is copied there when it is missing.
            string besideAssembly = Path.Combine(Path.GetDirectoryName(typeof(ProcessAsUser).Assembly.Location), "libwtsapi.so");
            if (!File.Exists(besideAssembly))
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libwtsapi.so"), besideAssembly);
            }
            // Single throws unless exactly one session is listed. That session and the unlisted
            // session + 1 then give one present user and one gone user.
            uint session = ProcessAsUser.ListSessions().Single();
            DranonoIntegrationService.UpdateDictionary(session, @"HOST\present");
            DranonoIntegrationService.UpdateDictionary(session + 1, @"HOST\gone");
            try
            {
                Assert.Equal(@"HOST\gone", DranonoIntegrationService.GetLoggedOffUser());
                // The first call removed the gone user, so nothing is left to return.
                Assert.Equal(string.Empty, DranonoIntegrationService.GetLoggedOffUser());
                Assert.Equal(@"HOST\present", DranonoIntegrationService._windowsUserNames[session]);
            }
            finally
            {
                // The dictionary is static, so it is cleared even when an assert fails.
                DranonoIntegrationService._windowsUserNames.Clear();
            }
        }
    }
}
