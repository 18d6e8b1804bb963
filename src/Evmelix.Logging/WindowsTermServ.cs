using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Evmelix.Logging
{
    /// <summary>
    /// Windows Terminal Services wrapper class.
    /// </summary>
    /// <see href="http://www.pinvoke.net/default.aspx/wtsapi32.wtsfreememory"/>
    public class WindowsTermServ
    {
        #region [IMPORTS]
        [DllImport("wtsapi32.dll", CharSet = CharSet.Auto)]
        static extern bool WTSEnumerateSessions(IntPtr hServer,[MarshalAs(UnmanagedType.U4)] int Reserved, [MarshalAs(UnmanagedType.U4)] int Version,
            ref IntPtr ppSessionInfo, [MarshalAs(UnmanagedType.U4)] ref int pCount);

        [DllImport("Wtsapi32.dll")]
        static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass,
            out IntPtr ppBuffer, out uint pBytesReturned);

        [DllImport("wtsapi32.dll")]
        static extern void WTSFreeMemory(IntPtr pMemory);
        #endregion

        #region [DEFINITIONS]
        /// <summary>
        /// Field order and types must match the native session record, because SizeOf of this class
        /// sets the stride used to walk the array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private class WTS_SESSION_INFO
        {
            public Int32 SessionId;
            public string pWinStationName;
            public WTS_CONNECTSTATE_CLASS State;
        }

        /// <summary>
        /// Values are implicit from 0, so the order must stay as the native enumeration defines it;
        /// reordering changes what State compares against.
        /// </summary>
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

        /// <summary>
        /// Values are implicit from 0 and are passed straight to the native query, so inserting or
        /// reordering members asks for different information.
        /// </summary>
        private enum WTS_INFO_CLASS
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType
        }
        #endregion

        /// <summary>
        /// Get the clientname of the TS session the process is running in.
        /// </summary>
        /// <param name="name">String to place result in.</param>
        /// <returns>Boolean indicating success or failure.</returns>
        public static bool TSClientName(out string name)
        {
            // Every false return leaves name null, so callers must check the result before using
            // name.
            name = null;

            IntPtr server = IntPtr.Zero;
            try
            {
                // Outside a remote desktop session nothing is queried and the method returns
                // false.
                if (SystemInformation.TerminalServerSession)
                {
                    // Get list of sessions found on the target server.
                    int count = 0;
                    // IntPtr.Zero selects the local server, and Version must be 1; server then
                    // points to a native array of count entries.
                    if (WTSEnumerateSessions(IntPtr.Zero, 0, 1, ref server, ref count))
                    {
                        // Iterate through the session info collection.
                        for (int i = 0; i < count; i++)
                        {
                            // Get pointer to current structure.
                            IntPtr cur = new IntPtr(server.ToInt64() +
                            Marshal.SizeOf(typeof(WTS_SESSION_INFO)) * i);

                            // Cast to .NET structure.
                            WTS_SESSION_INFO session = (WTS_SESSION_INFO)Marshal.
                            PtrToStructure(cur, typeof(WTS_SESSION_INFO));

                            // Identify the running session: the active one this process runs in.
                            if (session.State == WTS_CONNECTSTATE_CLASS.WTSActive
                                && session.SessionId == System.Diagnostics.Process.GetCurrentProcess().SessionId)
                            {
                                IntPtr buffer; uint bufferSize;
                                if (WTSQuerySessionInformation(
                                    IntPtr.Zero, session.SessionId,
                                    WTS_INFO_CLASS.WTSClientName,
                                    out buffer, out bufferSize))
                                {
                                    name = Marshal.PtrToStringAnsi(buffer);
                                    WTSFreeMemory(buffer);
                                }
                                else return false;
                                // The loop ends at this process's session whether or not a name was
                                // read.
                                return true;
                            } // if STATE active
                        } // for enum
                    } // if enumerated
                } // if TSA
                // Also reached when enumeration fails or no session is active.
                return false;
            }
            catch { return false; }
            finally { WTSFreeMemory(server); }
        } // TSClientName(out string)
    }
}
