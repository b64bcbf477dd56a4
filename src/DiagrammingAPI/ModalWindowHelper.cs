/*
 * Makes a target window act as a modal child of a host window on Windows. SetTargetWindowHandle
 * must come first. ModalBegin then grays the host's system menu items, installs a CBT hook on the
 * calling thread that blocks keyboard close commands, and makes the host the target's owner,
 * saving the previous owner. ModalEnd undoes these in reverse order, restoring the saved owner,
 * and then clears the state so IsModal turns false.
 */
using System;
using System.Runtime.InteropServices;

namespace DiagrammingAPI
{
    internal class ModalWindowHelper
    {
        public bool IsModal
        {
            get
            {
                return IntPtr.Zero != _hostWindowHandle;
            }
        }

        public ModalWindowHelper()
        {
            // The delegate is kept in a field so it isn't garbage collected while the native hook
            // still holds a pointer to it.
            this._cbtHookCallback = new NativeMethods.CbtProc(CbtHookCallback);
        }

        public void ModalBegin(IntPtr hostWindowHandle)
        {
            // Does nothing without a target handle or with a zero host handle.
            if (IntPtr.Zero != _targetWindowHandle && IntPtr.Zero != hostWindowHandle)
            {
                bool wasModal = IsModal;
                this._hostWindowHandle = hostWindowHandle;
                EnableHostWindowMenuItems(this._hostWindowHandle, false);
                HookThreadMessages();
                // The previous owner is saved so ModalEnd can put it back; a repeated ModalBegin
                // keeps the one the first saved, as the owner it replaces is already the host.
                IntPtr previousOwner = NativeMethods.SetWindowLongPtr(
                    new HandleRef(this, this._targetWindowHandle), -8 /*GWLP_HWNDPARENT*/, hostWindowHandle);
                if (!wasModal)
                {
                    this._targetWindowOwnerRestore = previousOwner;
                }
            }
        }

        public void ModalEnd()
        {
            // Without a prior ModalBegin nothing is restored, but the fields are still reset
            // below.
            if (IntPtr.Zero != _targetWindowHandle && IntPtr.Zero != _hostWindowHandle)
            {
                NativeMethods.SetForegroundWindow(this._hostWindowHandle);
                NativeMethods.SetWindowLongPtr(new HandleRef(this, this._targetWindowHandle),
                                              -8 /*GWLP_HWNDPARENT*/, _targetWindowOwnerRestore);
                UnhookThreadMessages();
                EnableHostWindowMenuItems(this._hostWindowHandle, true);
            }

            this._hostWindowHandle = IntPtr.Zero;
            this._targetWindowOwnerRestore = IntPtr.Zero;
        }

        /// <summary>
        /// Parses hex without a 0x prefix: "1A2B" gives 6699, while "0x1A2B", null or other bad
        /// input throws EditorException.
        /// </summary>
        public static IntPtr ParseWindowHandle(string windowHandle)
        {
            long handleInt = 0;
            try
            {
                handleInt = Int64.Parse(windowHandle, System.Globalization.NumberStyles.HexNumber,
                                        System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception exc)
            {
                throw new EditorException("Failed to parse window handle", exc);
            }

            return new IntPtr(handleInt);
        }

        public void SetTargetWindowHandle(IntPtr targetWindowHandle)
        {
            this._targetWindowHandle = targetWindowHandle;
        }


        private static void EnableHostWindowMenuItems(IntPtr hostWindowHandle, bool enable)
        {
            IntPtr systemMenu = NativeMethods.GetSystemMenu(hostWindowHandle, false);
            if (IntPtr.Zero != systemMenu)
            {
                // Disabling sets both the gray and disabled flags; enabling passes MF_ENABLED,
                // which clears them.
                uint enableOrDisable = enable ? ((uint)NativeMethods.MenuState.MF_ENABLED) :
                                                ((uint)(NativeMethods.MenuState.MF_GRAYED | NativeMethods.MenuState.MF_DISABLED));
                foreach (uint item in NativeMethods.SystemMenuItems)
                {
                    NativeMethods.EnableMenuItem(systemMenu, item, enableOrDisable);
                }
            }
        }

        /// <summary>
        /// A nonzero return from a CBT hook stops the action, and every other event goes on to the
        /// next hook. A mouse choice of Close carries cursor coordinates in lParam, so the zero
        /// test targets keyboard closes.
        /// </summary>
        private IntPtr CbtHookCallback(int code, IntPtr wParam, IntPtr lParam)
        {
            const int HCBT_SYSCOMMAND = 8;
            const int SC_CLOSE = 61536;

            //PROTECT FROM CLOSING THE MODAL VIA ALT+F4 WHEN PARENT IS DISABLED
            if (HCBT_SYSCOMMAND == code &&
                SC_CLOSE == wParam.ToInt32() &&
                lParam.ToInt32() == 0)
            {
                return new IntPtr(1);
            }

            return NativeMethods.CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
        }

        private void HookThreadMessages()
        {
            // Installed once, so a repeated ModalBegin reuses the hook. It only sees messages of
            // the thread that called ModalBegin.
            if (IntPtr.Zero == this._cbtHookHandle)
            {
                this._cbtHookHandle = NativeMethods.SetWindowsHookEx(NativeMethods.HookType.WH_CBT,
                    _cbtHookCallback, IntPtr.Zero, NativeMethods.GetCurrentThreadId());
            }
        }

        private void UnhookThreadMessages()
        {
            if (IntPtr.Zero != this._cbtHookHandle)
            {
                NativeMethods.UnhookWindowsHookEx(_cbtHookHandle);
                // Zeroing the handle lets a later ModalBegin install a new hook.
                this._cbtHookHandle = IntPtr.Zero;
            }
        }

        IntPtr _cbtHookHandle = IntPtr.Zero;
        NativeMethods.CbtProc _cbtHookCallback;
        IntPtr _hostWindowHandle = IntPtr.Zero;
        IntPtr _targetWindowHandle = IntPtr.Zero;
        IntPtr _targetWindowOwnerRestore = IntPtr.Zero;
    };
}
