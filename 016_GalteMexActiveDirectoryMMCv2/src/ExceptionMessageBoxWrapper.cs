/*
 * Shows an exception to the user in a message box from inside an MMC snap-in. Each static Show
 * overload logs the error and wraps the exception in an ApplicationException that carries the
 * outer message. It then displays the wrapper dialog through a console, a property sheet or a
 * plain owner window. The wrapper is a CommonDialog, and RunDialog receives the owner handle and
 * passes it on to the message box.
 */
using System;
using System.Windows.Forms;
using Microsoft.ManagementConsole.Advanced;
using Microsoft.ManagementConsole;
using log4net;

namespace GalteMex.ActiveDirectory.MMCv2
{
    class ExceptionMessageBoxWrapper : CommonDialog
    {
        private Exception m_e;

        public static void Show(Exception e, string outerErrorMessage, ILog log, Microsoft.ManagementConsole.Advanced.Console console)
        {
            // A null message becomes empty, so the log call and the wrapper always get a string.
            if (outerErrorMessage == null)
                outerErrorMessage = "";

            log.Error(outerErrorMessage, e);
            ApplicationException aex = new ApplicationException(outerErrorMessage, e);

            ExceptionMessageBoxWrapper w = new ExceptionMessageBoxWrapper(aex);
            console.ShowDialog(w);
        }

        public static void Show(Exception e, string outerErrorMessage, ILog log, PropertySheet sheet)
        {
            if (outerErrorMessage == null)
                outerErrorMessage = "";

            log.Error(outerErrorMessage, e);
            ApplicationException aex = new ApplicationException(outerErrorMessage, e);

            ExceptionMessageBoxWrapper w = new ExceptionMessageBoxWrapper(aex);
            sheet.ShowDialog(w);
        }

        public static void Show(Exception e, string outerErrorMessage, ILog log, IWin32Window owner)
        {
            if (outerErrorMessage == null)
                outerErrorMessage = "";

            log.Error(outerErrorMessage, e);
            ApplicationException aex = new ApplicationException(outerErrorMessage, e);

            ExceptionMessageBoxWrapper w = new ExceptionMessageBoxWrapper(aex);
            w.ShowDialog(owner);
        }

        public ExceptionMessageBoxWrapper(Exception _e) { m_e = _e; }
        public override void Reset() { }

        /// <summary>
        /// Adapts a raw window handle to IWin32Window, which the message box needs as its owner.
        /// </summary>
        private class HwndWrapper : IWin32Window
        {
            private IntPtr m_hWnd;
            public HwndWrapper(IntPtr hwnd) { m_hWnd = hwnd; }
            public IntPtr Handle { get { return m_hWnd; } }
        }
        /// <summary>
        /// Returns true regardless of how the message box is closed.
        /// </summary>
        protected override bool RunDialog(IntPtr hwndOwner)
        {
            GalteMex.ExceptionMessageBox.ExceptionMessageBox x = new GalteMex.ExceptionMessageBox.ExceptionMessageBox(m_e);
            x.Show(new HwndWrapper(hwndOwner));
            return true;
        }
    }
}
