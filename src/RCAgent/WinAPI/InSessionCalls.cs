using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace ZalriVio.RCAgent.WinAPI
{
    #region used for CreateProcessAsUser

    /// <summary>
    /// Starts processes under a supplied user token, either showing them or capturing their
    /// standard output.
    /// </summary>
    public class InSessionCalls
    {
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }
        /// <summary>
        /// The field order must match the native STARTUPINFO layout, and the Auto charset must
        /// match the one used by CreateProcessAsUser.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct STARTUPINFO
        {
            public int cb;
            public String lpReserved;
            public String lpDesktop;
            public String lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public ShowWindowCommands wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }
        public enum ShowWindowCommands : short
        {
            /// <summary>
            /// Hides the window and activates another window.
            /// </summary>
            SW_HIDE = 0,
            /// <summary>
            /// Activates and displays a window. If the window is minimized or 
            /// maximized, the system restores it to its original size and position.
            /// An application should specify this flag when displaying the window 
            /// for the first time.
            /// </summary>
            SW_SHOWNORMAL = 1,
            /// <summary>
            /// This is an alias of SW_SHOWNORMAL, so both names have the value 1.
            /// </summary>
            SW_NORMAL = 1,
            /// <summary>
            /// Activates the window and displays it as a minimized window.
            /// </summary>
            SW_SHOWMINIMIZED = 2,
            /// <summary>
            /// Activates the window and displays it as a maximized window.
            /// </summary>       
            SW_SHOWMAXIMIZED = 3,
            SW_MAXIMIZE = 3,
            /// <summary>
            /// Displays a window in its most recent size and position. This value 
            /// is similar to <see cref="ShowWindowCommands.SW_SHOWNORMAL"/>, except 
            /// the window is not activated.
            /// </summary>
            SW_SHOWNOACTIVATE = 4,
            /// <summary>
            /// Activates the window and displays it in its current size and position. 
            /// </summary>
            SW_SHOW = 5,
            /// <summary>
            /// Minimizes the specified window and activates the next top-level 
            /// window in the Z order.
            /// </summary>
            SW_MINIMIZE = 6,
            /// <summary>
            /// Displays the window as a minimized window. This value is similar to
            /// <see cref="ShowWindowCommands.SW_SHOWMINIMIZED"/>, except the 
            /// window is not activated.
            /// </summary>
            SW_SHOWMINNOACTIVE = 7,
            /// <summary>
            /// Displays the window in its current size and position. This value is 
            /// similar to <see cref="ShowWindowCommands.SW_SHOW"/>, except the 
            /// window is not activated.
            /// </summary>
            SW_SHOWNA = 8,
            /// <summary>
            /// Activates and displays the window. If the window is minimized or 
            /// maximized, the system restores it to its original size and position. 
            /// An application should specify this flag when restoring a minimized window.
            /// </summary>
            SW_RESTORE = 9,
            /// <summary>
            /// Sets the show state based on the SW_* value specified in the 
            /// STARTUPINFO structure passed to the CreateProcess function by the 
            /// program that started the application.
            /// </summary>
            SW_SHOWDEFAULT = 10,
            /// <summary>
            ///  <b>Windows 2000/XP:</b> Minimizes a window, even if the thread 
            /// that owns the window is not responding. This flag should only be 
            /// used when minimizing windows from a different thread.
            /// </summary>
            SW_FORCEMINIMIZE = 11, SW_MAX = 11
        }
        public const int STARTF_USESHOWWINDOW = 0x00000001;
        private const int STARTF_USESTDHANDLES = 0x00000100;
        private static uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const uint HANDLE_FLAG_INHERIT = 0x00000001;
        private const uint CREATE_NO_WINDOW = 0x08000000;
        private const uint WAIT_OBJECT_0 = 0x00000000;

        /// <summary>
        /// With CharSet.Auto, the strings and the STARTUPINFO strings are marshalled as Unicode,
        /// and the wide entry point is called.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUser", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, String lpApplicationName, String lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, String lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CreatePipe(out IntPtr hReadPipe, out IntPtr hWritePipe, ref Win32Calls.SECURITY_ATTRIBUTES lpPipeAttributes, UInt32 nSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetHandleInformation(IntPtr hObject, uint dwMask, uint dwFlags);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);
        
        /// <summary>
        /// Returns the new process id, or 0 if creation fails. Handles are not inherited, and no
        /// output is captured.
        /// </summary>
        public static int CreateProcAsUser(string commandLine, IntPtr hUserToken)
        {
            int retVal = 0;
            var procInfo = new PROCESS_INFORMATION();
            STARTUPINFO startInfo = new STARTUPINFO();
            // Windows reads cb to find out which STARTUPINFO layout it was given, so cb must
            // always be set to the marshalled size.
            startInfo.cb = Marshal.SizeOf(typeof(STARTUPINFO));
            startInfo.dwFlags = STARTF_USESHOWWINDOW;
            startInfo.wShowWindow = ShowWindowCommands.SW_SHOW;
            if (CreateProcessAsUser(hUserToken,
                          null,
                          commandLine,
                          IntPtr.Zero,
                          IntPtr.Zero,
                          false,
                          CREATE_UNICODE_ENVIRONMENT,
                          IntPtr.Zero,
                          null,
                          ref startInfo,
                          out procInfo))
                retVal = procInfo.dwProcessId;
            // Both handles are closed at once. The caller gets only the process id, not a handle
            // to wait on.
            Win32Calls.CloseHandle(procInfo.hThread);
            Win32Calls.CloseHandle(procInfo.hProcess);
            // The call always pauses 200 ms before returning, even when creation failed.
            Thread.Sleep(200);
            return retVal;
        }

        /// <summary>
        /// Returns the child's trimmed standard output. It returns null if the pipe or the process
        /// cannot be created, and then createProcessError holds the Win32 error code. On success
        /// that code stays 0.
        /// </summary>
        public static string CreateProcAsUserWithOutput(string commandLine, IntPtr hUserToken, out int createProcessError, int timeoutMs = 5000)
        {
            createProcessError = 0;
            var procInfo = new PROCESS_INFORMATION();
            var saAttr = new Win32Calls.SECURITY_ATTRIBUTES
            {
                nLength = Marshal.SizeOf(typeof(Win32Calls.SECURITY_ATTRIBUTES)),
                bInheritHandle = true,
                lpSecurityDescriptor = IntPtr.Zero
            };

            IntPtr hReadPipe;
            IntPtr hWritePipe;

            // A size of 0 lets Windows choose the pipe buffer size.
            const UInt32 BUFFER_SIZE = 0; // Default buffer size

            if (!CreatePipe(out hReadPipe, out hWritePipe, ref saAttr, BUFFER_SIZE))
            {
                createProcessError = Marshal.GetLastWin32Error();
                return null;
            }

            // Make the read end of the pipe non-inheritable
            SetHandleInformation(hReadPipe, HANDLE_FLAG_INHERIT, 0);
            // Only standard output goes to the pipe. Input and error are zero handles, so stderr
            // is not captured.
            var startInfo = new STARTUPINFO
            {
                cb = Marshal.SizeOf(typeof(STARTUPINFO)),
                dwFlags = STARTF_USESTDHANDLES | STARTF_USESHOWWINDOW,
                wShowWindow = ShowWindowCommands.SW_HIDE,
                hStdOutput = hWritePipe,
                hStdError = IntPtr.Zero,
                hStdInput = IntPtr.Zero
            };
        
            // Inheritance must be on so the child receives hWritePipe.
            bool result = CreateProcessAsUser(hUserToken,
                                              null,
                                              commandLine,
                                              IntPtr.Zero,
                                              IntPtr.Zero,
                                              true,
                                              CREATE_UNICODE_ENVIRONMENT | CREATE_NO_WINDOW,
                                              IntPtr.Zero,
                                              null,
                                              ref startInfo,
                                              out procInfo);
            if (!result)
                createProcessError = Marshal.GetLastWin32Error();

            // The parent's copy of the write end must be closed here, whether or not creation
            // succeeded. Otherwise the read below would never see end of file, even after the
            // child exits.
            Win32Calls.CloseHandle(hWritePipe);

            if (!result)
            {
                Win32Calls.CloseHandle(hReadPipe);
                return null;
            }

            try
            {
                // The SafeFileHandle owns hReadPipe, so disposing the stream closes it. It must
                // not also be closed with CloseHandle.
                using (var fileStream = new FileStream(new SafeFileHandle(hReadPipe, true), FileAccess.Read))
                using (var reader = new StreamReader(fileStream, Encoding.UTF8))
                {
                    // Read while waiting, so that a child whose output fills the pipe can go on and exit
                    var output = reader.ReadToEndAsync();
                    // A negative timeoutMs wraps when cast to uint. For example, -1 becomes
                    // 0xFFFFFFFF, which waits forever. Once the process is terminated, the pipe
                    // closes and the pending read finishes.
                    if (WaitForSingleObject(procInfo.hProcess, (uint)timeoutMs) != WAIT_OBJECT_0)
                        TerminateProcess(procInfo.hProcess, 1);
                    // Trim drops the trailing newline that console tools usually print.
                    return output.GetAwaiter().GetResult().Trim();
                }
            }
            finally
            {
                Win32Calls.CloseHandle(procInfo.hThread);
                Win32Calls.CloseHandle(procInfo.hProcess);
            }
        }
    }

    #endregion



    /// <summary>
    /// The field order mirrors PROCESS_BASIC_INFORMATION: six pointer-sized fields, 48 bytes in a
    /// 64-bit process and 24 in a 32-bit one.
    /// </summary>
    public struct ProcessInfoFromNtQuery
    {
        internal IntPtr Reserved1;
        internal IntPtr PebBaseAddress;
        internal IntPtr Reserved2_0;
        internal IntPtr Reserved2_1;
        internal IntPtr UniqueProcessId;
        internal IntPtr InheritedFromUniqueProcessId;


        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref ProcessInfoFromNtQuery processInformation, int processInformationLength, out int returnLength);

        /// <summary>
        /// Returns the parent process id of the given process handle, or 0 if the query fails.
        /// </summary>
        public static int GetParentProcessId(IntPtr handle)
        {
            var pbi = new ProcessInfoFromNtQuery();
            // Information class 0 is ProcessBasicInformation. A status of 0 means success.
            int status = NtQueryInformationProcess(handle, 0, ref pbi, Marshal.SizeOf(pbi), out _);
            
            if (status == 0)
                try
                {
                    // ToInt32 throws if the value does not fit in an int. The catch then makes the
                    // method return 0.
                    return pbi.InheritedFromUniqueProcessId.ToInt32();
                }
                catch { }

            return 0;
        }
    }

    public class WinEnums
    {
        public static Guid Downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");  // Downloads Known Folder GUID value
        /// <summary>
        /// This enum mixes plain Win32 error codes, such as 0x6D and 997, with HRESULTs. For
        /// example, 0x80070005 wraps Win32 error 5 in the Win32 facility.
        /// </summary>
        public enum HRESULT : uint
        {
            S_FALSE = 0x0001,
            S_OK = 0x0000,
            ERROR_BROKEN_PIPE = 0x6D,
            ERROR_IO_PENDING = 997,

            E_NOTIMPL = 0x80004001,
            E_NOINTERFACE = 0x80004002,
            E_POINTER = 0x80004003,
            E_ABORT = 0x80004004,
            E_FAIL = 0x80004005,
            E_UNEXPECTED = 0x8000FFFF,

            E_ACCESSDENIED = 0x80070005,
            E_HANDLE = 0x80070006,
            E_OUTOFMEMORY = 0x8007000E,
            E_INVALIDARG = 0x80070057,

            SL_E_PKEY_NOT_INSTALLED = 0xC004F014,
            SL_E_PRODUCT_SKU_NOT_INSTALLED = 0xC004F015,
            SL_E_PUBLISHING_LICENSE_NOT_INSTALLED = 0xC004F017
        }

        [Flags]
        public enum KnownFolderFlag : uint
        {
            KF_FLAG_DEFAULT_PATH = 0x00000400,
            KF_FLAG_DONT_VERIFY = 0x00004000     // DontVerify
        }

    }
}
