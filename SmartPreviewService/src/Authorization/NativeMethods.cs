/*
 * Declares the Win32 calls that log a user on, duplicate the token, load and unload that user's
 * profile, and close handles.
 */
using System;
using System.Runtime.InteropServices;

namespace SmartPreviewService.Authorization
{
    /// <summary>
    /// Win32 logon and profile calls used by Impersonater.
    /// </summary>
    internal static class NativeMethods
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ProfileInfo
        {
            /// <summary>
            /// Must be set to the struct's marshalled size, Marshal.SizeOf(typeof(ProfileInfo)),
            /// before LoadUserProfile is called, because that call checks it.
            /// </summary>
            public int dwSize;
            public int dwFlags;
            public string lpUserName;
            public string lpProfilePath;
            public string lpDefaultPath;
            public string lpServerName;
            public string lpPolicyPath;
            /// <summary>
            /// This is an output of LoadUserProfile; the same handle goes to UnloadUserProfile
            /// together with the token.
            /// </summary>
            public IntPtr hProfile;
        }

        public enum ProfileFlags
        {
            PI_NOUI = 1
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        /// <summary>
        /// Returns an int rather than a bool: nonzero means success. Because SetLastError is set,
        /// the failure code can be read through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int DuplicateToken(IntPtr hToken, int impersonationLevel, out IntPtr hNewToken);

        [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool LoadUserProfile(IntPtr hToken, ref ProfileInfo lpProfileInfo);

        [DllImport("userenv.dll", SetLastError = true)]
        public static extern bool UnloadUserProfile(IntPtr hToken, IntPtr hProfile);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);
    }
}
