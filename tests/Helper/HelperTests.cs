/*
 * Tests the integration service's main form and its status window against the current machine. The
 * form is built from a service-style command line plus its config file. The status window reports
 * checks read from the user's Internet zone settings, and SecurityZoneUtils maps URLs to zones.
 * ZoneSettings writes the zone values a test needs under the current user's Internet Settings key
 * and restores them on dispose, so registry changes don't outlive the test. Because open forms and
 * these keys are shared by the process, the tests sit in a collection that runs alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using LanleTix;
using Microsoft.Win32;
using Xunit;

namespace Obdalia.Tests.Helper
{
    /// <summary>
    /// Open forms are shared by the whole process (Status finds the main form as
    /// Application.OpenForms[0]), so the helper's tests run alone.
    /// </summary>
    [CollectionDefinition("Helper", DisableParallelization = true)]
    public class HelperCollection
    {
    }

    [Collection("Helper")]
    public class HelperTests
    {
        /// <summary>
        /// Relative to HKEY_CURRENT_USER. The trailing backslash lets subkey names be appended
        /// directly.
        /// </summary>
        private const string INTERNET_SETTINGS = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\";

        // The command line the Windows service passes.
        private static readonly string[] CommandLine =
            { "DranonoIntSvcs.exe", "/USER:me", "/PORT:8744", "/SCHEDULER:True", "/SESSION:3", "/INIT:False" };

        [Fact]
        public void StartsWithTheServiceCommandLineAndConfig()
        {
            using (DranonoIntegrationService form = new DranonoIntegrationService(CommandLine))
            {
                // Show followed by DoEvents lets the form load and register in OpenForms before it
                // is checked as the first open form. Each /NAME:value switch lands on its own
                // property. User is static, so it is shared by every form in the process, while
                // Port, Scheduler and Session belong to this form.
                form.Show();
                Application.DoEvents();

                Assert.Same(form, Application.OpenForms[0]);
                Assert.Equal("me", DranonoIntegrationService.User);
                Assert.Equal(8744, form.Port);
                Assert.True(form.Scheduler);
                // Session is unsigned, hence the 3u literal.
                Assert.Equal(3u, form.Session);
                // From DranonoIntSvcs.exe.config.
                Assert.False(form.Debug);
                Assert.Equal("http://localhost", form.LocalHttpUrl);
                Assert.Equal("https://localhost", form.LocalHttpsUrl);
                Assert.Equal(new[] { "https://transactionmanager.example" }, form.HostedUrls);
                form.Close();
            }
        }

        [Fact]
        public void CommandLineWithoutUserOrPortTakesTheCurrentUserAndThePortSetting()
        {
            // Given only the program name, User falls back to Environment.UserName and Port to the
            // 8733 port setting. The form is never shown, and the using block still disposes it.
            using (DranonoIntegrationService form = new DranonoIntegrationService(new[] { "DranonoIntSvcs.exe" }))
            {
                Assert.Equal(Environment.UserName, DranonoIntegrationService.User);
                Assert.Equal(8733, form.Port);
            }
        }

        [Fact]
        public void StatusWindowShowsTheChecksOfThisMachine()
        {
            using (new ZoneSettings(
                // the hosted site is restricted, localhost over http is a trusted site
                Tuple.Create(@"ZoneMap\Domains\transactionmanager.example", "https", 4),
                Tuple.Create(@"ZoneMap\Domains\localhost", "http", 2),
                // Trusted zone: require server verification on, cross-domain data prompts, mixed content on
                Tuple.Create(@"Zones\2", "Flags", 0x47),
                Tuple.Create(@"Zones\2", "1406", 1),
                Tuple.Create(@"Zones\2", "1609", 0)))
            using (DranonoIntegrationService form = new DranonoIntegrationService(CommandLine))
            {
                form.Show();
                Application.DoEvents();
                // ShowStatus opens the Status form. DoEvents again lets it load before the lookup
                // below, which expects exactly one Status among the open forms.
                form.ShowStatus();
                Application.DoEvents();

                Form status = Application.OpenForms.OfType<Status>().Single();
                // Controls[name] looks only at the status form's direct children, so each label is
                // expected at the top level.
                Func<string, Label> label = name => (Label)status.Controls[name];
                Version v = typeof(Status).Assembly.GetName().Version;
                Assert.Equal(string.Format("Service Version: {0:D2}.{1:D2}.{2:D2}.{3:D2}", v.Major, v.Minor, v.Build, v.Revision), label("lblVersion").Text);
                Assert.Equal("Status: Running", label("lblStatus").Text);
                Assert.Equal("Ports: 8744", label("lblPort").Text);
                Assert.Equal("User Name: me", label("lblUser").Text);
                Assert.Equal("Debug Mode: Disabled", label("lblDebug").Text);
                // Mono has no Windows hosts file (Environment.SystemDirectory is empty).
                Assert.Equal(2, label("lblHostFile").ImageIndex);
                Assert.Equal("Unable to determine if Host file entry for localhost exists.", label("lblHostFileText").Text);

                Assert.Equal(0, label("lblLocalHttpUrl").ImageIndex);
                // localhost over http is Trusted through the entry set above. Its https form has
                // no entry for that scheme and is reported as Intranet.
                Assert.Equal("http://localhost is located in the Trusted security zone.", label("lblLocalHttpUrlText").Text);
                Assert.Equal(0, label("lblLocalHttpsUrl").ImageIndex);
                Assert.Equal("https://localhost is located in the Intranet security zone.", label("lblLocalHttpsUrlText").Text);
                Assert.Equal(2, label("lblRemoteUrl").ImageIndex);
                // The hosted site's https entry of 4 is reported as Untrusted, and the text
                // appends the recommended zone on a second line.
                Assert.Equal("https://transactionmanager.example is located in the Untrusted security zone.\r\nThe recommended security zone is the Trusted Sites zone.", label("lblRemoteUrlText").Text);
                Assert.Equal(2, label("lblSecurityZone").ImageIndex);
                Assert.Contains("placed in the Trusted zone and https://transactionmanager.example should be\r\nplaced in the Trusted zone.", label("lblSecurityZoneText").Text);

                // Server verification switched on for the Trusted zone is itself one of the
                // flagged states.
                Assert.Equal(2, label("lblServerVerification").ImageIndex);
                Assert.EndsWith("for the Trusted security zone\r\nis set to Enabled.", label("lblServerVerificationText").Text);
                // Any value but Enable is flagged.
                Assert.Equal(2, label("lblActiveX").ImageIndex);
                Assert.StartsWith("\"Access data sources across domains\" is set to Prompt for the Trusted security zone.", label("lblActiveXText").Text);
                Assert.Equal(0, label("lblMixedContent").ImageIndex);
                Assert.Equal("\"Display mixed content\" is set to Enable for the Trusted security zone.", label("lblMixedContentText").Text);
                status.Close();
                form.Close();
            }
        }

        [Fact]
        public void ZoneMapIsReadFromTheMostSpecificEntryAndUnmappedHostsByTheirName()
        {
            // A scheme-specific entry on a subdomain key beats the parent domain's wildcard, so
            // the app subdomain over https is Trusted while http on the same host takes the
            // domain's * value of 3. An address inside the wildcard :Range pattern takes the range
            // key's zone, one outside it is Internet, and a dotless name with no entry is
            // Intranet.
            using (new ZoneSettings(
                Tuple.Create(@"ZoneMap\Domains\zonetest.example", "*", 3),
                Tuple.Create(@"ZoneMap\Domains\zonetest.example\app", "https", 2),
                Tuple.Create(@"ZoneMap\Ranges\ZoneTestRange", "http", 1)))
            using (RegistryKey range = Registry.CurrentUser.CreateSubKey(INTERNET_SETTINGS + @"ZoneMap\Ranges\ZoneTestRange"))
            {
                // ZoneSettings has already created or opened this range key, so CreateSubKey only
                // adds the :Range value to it.
                range.SetValue(":Range", "10.20.*.*");
                Assert.Equal(SecurityZoneUtils.UrlZone.Trusted, SecurityZoneUtils.GetCurrentZone("https://app.zonetest.example/x"));
                Assert.Equal(SecurityZoneUtils.UrlZone.Internet, SecurityZoneUtils.GetCurrentZone("http://app.zonetest.example"));
                Assert.Equal(SecurityZoneUtils.UrlZone.Intranet, SecurityZoneUtils.GetCurrentZone("http://10.20.30.40"));
                Assert.Equal(SecurityZoneUtils.UrlZone.Internet, SecurityZoneUtils.GetCurrentZone("http://10.21.30.40"));
                Assert.Equal(SecurityZoneUtils.UrlZone.Intranet, SecurityZoneUtils.GetCurrentZone("http://plainname"));
            }
        }

        /// <summary>
        /// Sets DWORD values under the current user's Internet Settings and puts back what was there
        /// (deleting the keys it created).
        /// </summary>
        private sealed class ZoneSettings : IDisposable
        {
            /// <summary>
            /// Undo actions, newest first. Each is inserted at index 0, so when several values
            /// share a new key, their values are removed before the tree-delete of the key runs.
            /// </summary>
            private readonly List<Action> _restore = new List<Action>();

            public ZoneSettings(params Tuple<string, string, int>[] values)
            {
                foreach (Tuple<string, string, int> value in values)
                {
                    string sKey = INTERNET_SETTINGS + value.Item1;
                    using (RegistryKey existing = Registry.CurrentUser.OpenSubKey(sKey))
                    {
                        // Read before writing, so the undo action holds the previous value, or
                        // null when there was none.
                        object old = (existing == null) ? null : existing.GetValue(value.Item2);
                        // A key that was absent is deleted with everything under it. Passing false
                        // keeps a second delete of the same tree from throwing.
                        _restore.Insert(0, (existing == null) ? (Action)(() => Registry.CurrentUser.DeleteSubKeyTree(sKey, false))
                            : () =>
                            {
                                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(sKey))
                                {
                                    // Puts back the old value, or removes a value the test added.
                                    // GetValue returns a DWORD as an int, and SetValue writes an
                                    // int back as a DWORD.
                                    if (old == null) key.DeleteValue(value.Item2, false); else key.SetValue(value.Item2, old);
                                }
                            });
                    }
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(sKey))
                    {
                        // Every value is written as a DWORD, whatever kind it had before.
                        key.SetValue(value.Item2, value.Item3, RegistryValueKind.DWord);
                    }
                }
            }

            public void Dispose()
            {
                // Runs in list order, which is the reverse of recording order.
                _restore.ForEach(restore => restore());
            }
        }
    }
}
