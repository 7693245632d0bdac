using System;
using System.Management;

namespace Obdalia.Int.Pub.Utils
{
    /// <summary>
    /// Facts about running processes.
    /// </summary>
    public static class ProcessInfo
    {
        /// <summary>
        /// The owner of a process as DOMAIN\user, or null when the process has none or is gone.
        /// </summary>
        public static string GetProcessOwner(int processId)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_Process Where ProcessID = " + processId))
            {
                foreach (ManagementObject process in searcher.Get())
                {
                    string[] owner = new string[2];
                    // GetOwner returns 0 on success and fills the user name and the domain
                    if (Convert.ToInt32(process.InvokeMethod("GetOwner", owner)) == 0)
                    {
                        return owner[1] + "\\" + owner[0];
                    }
                }
            }
            return null;
        }
    }
}
