/*
 * Declares Win32 interop: a sequential SECURITY_ATTRIBUTES struct matching its native layout, and
 * CloseHandle imported with SetLastError so Marshal.GetLastWin32Error can report why it failed.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalriVio.RCAgent.WinAPI
{
    public class Win32Calls
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
