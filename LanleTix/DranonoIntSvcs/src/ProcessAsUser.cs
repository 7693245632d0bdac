using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace LanleTix
{
    /// <summary>
    /// Windows session and process API: the sessions of this machine, the user token of a session
    /// and the launch of a process as that user. Shared by the service and the helper.
    /// </summary>
    public static class ProcessAsUser
    {
        private static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;
        private const uint NORMAL_PRIORITY_CLASS = 0x00000020;

        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public uint dwX;
            public uint dwY;
            public uint dwXSize;
            public uint dwYSize;
            public uint dwXCountChars;
            public uint dwYCountChars;
            public uint dwFillAttribute;
            public uint dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        private enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct WTS_SESSION_INFO
        {
            public uint SessionID;
            public string pWinStationName;
            public WTS_CONNECTSTATE_CLASS State;
        }

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, out IntPtr ppSessionInfo, out int pCount);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine,
            IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags,
            IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        /// <summary>
        /// The primary token of the user signed in to the session, or IntPtr.Zero when the session has none.
        /// </summary>
        public static IntPtr GetUserOfSession(uint uSessionId)
        {
            IntPtr hToken;
            return WTSQueryUserToken(uSessionId, out hToken) ? hToken : IntPtr.Zero;
        }

        /// <summary>
        /// The token of the user at the console session, or IntPtr.Zero when no user is signed in there.
        /// </summary>
        public static IntPtr GetCurrentSession()
        {
            return GetUserOfSession(WTSGetActiveConsoleSessionId());
        }

        /// <summary>
        /// The IDs of the active sessions of this machine.
        /// </summary>
        public static List<uint> ListSessions()
        {
            List<uint> lstSessions = new List<uint>();
            IntPtr pSessionInfo;
            int iCount;
            if (WTSEnumerateSessions(WTS_CURRENT_SERVER_HANDLE, 0, 1, out pSessionInfo, out iCount))
            {
                int iSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                for (int i = 0; i < iCount; i++)
                {
                    WTS_SESSION_INFO info = (WTS_SESSION_INFO)Marshal.PtrToStructure(new IntPtr(pSessionInfo.ToInt64() + i * iSize), typeof(WTS_SESSION_INFO));
                    if (info.State == WTS_CONNECTSTATE_CLASS.WTSActive)
                    {
                        lstSessions.Add(info.SessionID);
                    }
                }
                WTSFreeMemory(pSessionInfo);
            }
            return lstSessions;
        }

        /// <summary>
        /// Starts the program on the session's desktop as the session's user; false when the session has
        /// no user token or the process cannot be created.
        /// </summary>
        public static bool Launch(uint uSessionId, string sExePath, string sArguments, ref PROCESS_INFORMATION procInfo)
        {
            IntPtr hToken = GetUserOfSession(uSessionId);
            if (hToken == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                STARTUPINFO startInfo = new STARTUPINFO();
                startInfo.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                startInfo.lpDesktop = @"winsta0\default";
                return CreateProcessAsUser(hToken, sExePath, string.Format("\"{0}\" {1}", sExePath, sArguments),
                    IntPtr.Zero, IntPtr.Zero, false, NORMAL_PRIORITY_CLASS,
                    IntPtr.Zero, Path.GetDirectoryName(sExePath), ref startInfo, out procInfo);
            }
            finally
            {
                CloseHandle(hToken);
            }
        }
    }
}
