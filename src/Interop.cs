namespace Fenlalio.CommonLibrary.Interop
{
    using System;
    using System.ComponentModel;
    using System.Runtime.InteropServices;

    public class Logon
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);
    }

    public enum LogonType
    {
        LOGON32_LOGON_NEW_CREDENTIALS = 9
    }

    public class Errors
    {
        /// <summary>
        /// The message of the last Win32 error, as set by a call declared with SetLastError.
        /// </summary>
        public static string GetErrorMessage()
        {
            return new Win32Exception(Marshal.GetLastWin32Error()).Message;
        }
    }
}
