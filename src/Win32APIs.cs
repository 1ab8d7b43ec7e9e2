/*
 * Exposes two user32 functions through P/Invoke. FindWindow looks up a top-level window by class
 * name, title or both, and returns a zero handle when nothing matches. SendMessage delivers a
 * message to a window and waits until that window's procedure returns a result.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace RMGSync
{
    /// <summary>
    /// FindWindow sets the last Win32 error, so a zero result can be followed by
    /// Marshal.GetLastWin32Error. SendMessage uses CharSet.Auto, which selects the Unicode entry
    /// point on current Windows.
    /// </summary>
    class Win32APIs
    {
        #region Win32 application stuff
        /// <summary>
        /// Returns the handle of a matching window
        /// </summary>
        /// <param name="lpClassName">Non localised window class name to match.  You can specify null.</param>
        /// <param name="lpWindowName">Non localised window title name to match.  You can specify null.</param>
        /// <returns>Returns 0 if no window found, else the hwnd of the first window found.</returns>
        [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
        public static extern IntPtr FindWindow(
          string lpClassName,
          string lpWindowName
        );
        /// <summary>
        /// Returns the result of a request from a specific window
        /// </summary>
        /// <param name="hWnd">hWnd of the window to communicate with.</param>
        /// <param name="Msg">Defined window message.</param>
        /// <param name="wParam">4 bytes dependant on message type.  Normally a unit or byte.</param>
        /// <param name="lParam">null or a data struct pointer.</param>
        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(
            IntPtr hWnd,      // handle to destination window 
            uint Msg,        // message 
            IntPtr wParam,    // first message parameter 
            IntPtr lParam     // second message parameter 
        );
        #endregion
    }
}
