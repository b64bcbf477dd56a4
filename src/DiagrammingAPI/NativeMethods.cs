using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DiagrammingAPI
{
    /// <summary>
    /// Platform calls used by ModalWindowHelper (user32, kernel32) and Utility (ole32, shlwapi).
    /// </summary>
    internal static class NativeMethods
    {
        [Flags]
        internal enum MenuState : uint
        {
            MF_ENABLED = 0x0000,
            MF_GRAYED = 0x0001,
            MF_DISABLED = 0x0002
        }

        internal enum HookType : int
        {
            WH_CBT = 5
        }

        internal delegate IntPtr CbtProc(int code, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// System menu commands greyed while the editor window is modal: SC_SIZE, SC_MOVE,
        /// SC_MINIMIZE, SC_MAXIMIZE, SC_CLOSE and SC_RESTORE.
        /// </summary>
        internal static readonly uint[] SystemMenuItems = { 0xF000, 0xF010, 0xF020, 0xF030, 0xF060, 0xF120 };

        [DllImport("user32.dll")]
        internal static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        internal static extern int EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr SetWindowsHookEx(HookType hookType, CbtProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll")]
        internal static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// user32 has SetWindowLongPtr only in 64-bit processes; 32-bit ones call SetWindowLong.
        /// </summary>
        internal static IntPtr SetWindowLongPtr(HandleRef hWnd, int nIndex, IntPtr dwNewLong)
        {
            return IntPtr.Size == 8 ? SetWindowLongPtr64(hWnd, nIndex, dwNewLong)
                                    : new IntPtr(SetWindowLong32(hWnd, nIndex, dwNewLong.ToInt32()));
        }

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr", SetLastError = true)]
        private static extern IntPtr SetWindowLongPtr64(HandleRef hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)]
        private static extern int SetWindowLong32(HandleRef hWnd, int nIndex, int dwNewLong);

        [DllImport("kernel32.dll")]
        internal static extern uint GetCurrentThreadId();

        /// <summary>
        /// Returns 0 (S_OK) for a compound storage file, 1 (S_FALSE) for another file, and an
        /// error HRESULT where the file cannot be read.
        /// </summary>
        [DllImport("ole32.dll")]
        internal static extern int StgIsStorageFile([MarshalAs(UnmanagedType.LPWStr)] string pwcsName);

        /// <summary>
        /// Looks for the file name in the PATH folders; on success the buffer holds the full path.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool PathFindOnPath([In, Out] StringBuilder pszFile, [In] string[] ppszOtherDirs);
    }
}
