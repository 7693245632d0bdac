using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;

namespace LanleTix
{
    public class ProcessCache
    {
        private bool _bLogging;
        private HashSet<string> _currentProcesses = new HashSet<string>();
        private object _oLock = new object();
        
        public ProcessCache(bool bLogging)
        {
            _bLogging = bLogging;
            PopulateCache();
        }

        /// <summary>
        /// Add and Remove take the same lock as RefreshCache and ProcessExists.
        /// </summary>
        public bool Add(string sUserName)
        {
            lock(_oLock)
            {
                return _currentProcesses.Add(sUserName);
            }
        }

        public bool Remove(string sUserName)
        {
            lock(_oLock)
            {
                return _currentProcesses.Remove(sUserName);
            }
        }

        public void RefreshCache()
        {
            lock(_oLock)
            {
                DranonoIntegrationService.ServiceLog.WriteDebugEntry(string.Format("Clearing process cache prior to refresh."));
                _currentProcesses.Clear();
                PopulateCache();
            }
        }

        /// <summary>
        /// Runs without the lock from the constructor, when no other thread can reach the object
        /// yet, and with it held from RefreshCache.
        /// </summary>
        private void PopulateCache()
        {
            DranonoIntegrationService.ServiceLog.WriteDebugEntry(string.Format("Populating process cache."));
            for(int processType = 0; processType < 2; processType++)
            {
                foreach(Process process in Process.GetProcessesByName(processType == 0 ? "DranonoIntSvcs" : "DranonoIntSvcs-x64"))
                {
                    // Fallback name kept when the owner lookup fails, so the process still gets an
                    // entry that no user name will match.
                    string sUserName = Guid.NewGuid().ToString();
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_Process Where ProcessID = " + process.Id);
                    foreach (ManagementObject proc in searcher.Get())
                    {
                        var argList = new string[] { string.Empty, string.Empty };
                        if (Convert.ToInt32(proc.InvokeMethod("GetOwner", argList)) == 0)
                        {                            
                            sUserName = argList[1] + "\\" + argList[0];
                        }
                    }
                    _currentProcesses.Add(sUserName);
                    DranonoIntegrationService.ServiceLog.WriteDebugEntry(string.Format("Added {0} to process cache.", sUserName));
                }
            }
        }

        public bool ProcessExists(string sUserName)
        {
            bool processSearchResult = false;
            lock(_oLock)
            {
                // LINQ Contains with a comparer scans the set case-insensitively, while Add and
                // Remove use the set's default case-sensitive comparison.
                processSearchResult = _currentProcesses.Contains(sUserName, StringComparer.CurrentCultureIgnoreCase);
            }
            DranonoIntegrationService.ServiceLog.WriteDebugEntry(string.Format("User {0} was in cache: {1}.", sUserName, processSearchResult));
            return processSearchResult;
        }
    }
}
