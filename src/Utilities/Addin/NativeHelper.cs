/*
 * Win32 imports for broadcasting registered window messages and for finding the executable behind
 * a pipe client. SetLastError lets callers read the failure code through
 * Marshal.GetLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Evritra.Voice.Utilities.Addin
{
    /// <summary>
    /// The user32 window-message calls and the kernel32 calls that name a pipe client's program.
    /// </summary>
    public static class NativeHelper
    {
        /// <summary>
        /// The handle value user32 treats as every top-level window.
        /// </summary>
        public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);

        /// <summary>
        /// The narrow process access right that QueryFullProcessImageName accepts.
        /// </summary>
        public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        [DllImport("user32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegisterWindowMessage(string lpString);

        [DllImport("user32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SendNotifyMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);

        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

        /// <summary>
        /// size goes in as the buffer's capacity in characters and comes back as the length
        /// written; flags 0 asks for a Win32 path.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder exeName, ref int size);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);
    }
}
