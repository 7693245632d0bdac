using System;
using System.Linq;
using Microsoft.Win32;

namespace LanleTix
{
    /// <summary>
    /// Reads the Internet Settings security zones from the registry, the current user's first and
    /// then the machine's: the zone a URL is mapped to, and a zone's actions and flags.
    /// </summary>
    public static class SecurityZoneUtils
    {
        private const string INTERNET_SETTINGS = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        /// <summary>
        /// "Require server verification (https:) for all sites in this zone" in a zone's Flags.
        /// </summary>
        public const int ZAFLAGS_REQUIRE_VERIFICATION = 0x4;

        /// <summary>
        /// The security zones, numbered as their keys under Internet Settings\Zones.
        /// </summary>
        public enum UrlZone
        {
            LocalMachine = 0,
            Intranet = 1,
            Trusted = 2,
            Internet = 3,
            Untrusted = 4
        }

        /// <summary>
        /// The settings a zone action can hold.
        /// </summary>
        public enum UrlPolicyPermission
        {
            Enable = 0,
            Prompt = 1,
            Disable = 3
        }

        /// <summary>
        /// Zone actions, numbered as their values (in hex) under a zone's key.
        /// </summary>
        public enum UrlAction
        {
            AccessDataAcrossDomains = 0x1406,
            HtmlMixedContent = 0x1609
        }

        /// <summary>
        /// The zone the ZoneMap assigns to the URL's host (an IP address through Ranges, a name
        /// through Domains, its most specific key first) for its scheme or "*". A host that is not
        /// mapped is in the Intranet zone when it is a plain name without dots, else in Internet.
        /// </summary>
        public static UrlZone GetCurrentZone(string url)
        {
            Uri uri = new Uri(url);
            if (uri.IsFile)
            {
                return UrlZone.LocalMachine;
            }
            object value = (uri.HostNameType == UriHostNameType.IPv4) ? GetRangeZone(uri.Host, uri.Scheme) : null;
            string[] labels = uri.Host.Split('.');
            int iTop = Math.Max(0, labels.Length - 2);
            for (int i = 0; value == null && i <= iTop; i++)
            {
                string sKey = @"\ZoneMap\Domains\" + string.Join(".", labels, iTop, labels.Length - iTop);
                for (int j = iTop - 1; j >= i; j--)
                {
                    sKey += @"\" + labels[j];
                }
                value = ReadValue(sKey, uri.Scheme) ?? ReadValue(sKey, "*");
            }
            if (value is int)
            {
                return (UrlZone)(int)value;
            }
            return uri.Host.Contains(".") ? UrlZone.Internet : UrlZone.Intranet;
        }

        /// <summary>
        /// The zone's setting of the action; a zone that holds no setting for it disables it.
        /// </summary>
        public static UrlPolicyPermission GetZoneAction(UrlZone zone, UrlAction action)
        {
            object value = ReadValue(@"\Zones\" + (int)zone, ((int)action).ToString("X"));
            return (value is int) ? (UrlPolicyPermission)(int)value : UrlPolicyPermission.Disable;
        }

        /// <summary>
        /// The zone's Flags (0 when it holds none).
        /// </summary>
        public static int GetZoneFlags(UrlZone zone)
        {
            object value = ReadValue(@"\Zones\" + (int)zone, "Flags");
            return (value is int) ? (int)value : 0;
        }

        private static object GetRangeZone(string sAddress, string sScheme)
        {
            string[] address = sAddress.Split('.');
            foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using (RegistryKey ranges = hive.OpenSubKey(INTERNET_SETTINGS + @"\ZoneMap\Ranges"))
                {
                    foreach (string sRange in (ranges == null) ? new string[0] : ranges.GetSubKeyNames())
                    {
                        using (RegistryKey range = ranges.OpenSubKey(sRange))
                        {
                            // ":Range" holds the address, "*" standing for any number in its place.
                            string[] pattern = (range.GetValue(":Range") as string ?? string.Empty).Split('.');
                            if (pattern.Length == 4 && Enumerable.Range(0, 4).All(i => pattern[i] == "*" || pattern[i] == address[i]))
                            {
                                object value = range.GetValue(sScheme) ?? range.GetValue("*");
                                if (value != null)
                                {
                                    return value;
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        private static object ReadValue(string sKey, string sName)
        {
            foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using (RegistryKey key = hive.OpenSubKey(INTERNET_SETTINGS + sKey))
                {
                    object value = (key == null) ? null : key.GetValue(sName);
                    if (value != null)
                    {
                        return value;
                    }
                }
            }
            return null;
        }
    }
}
