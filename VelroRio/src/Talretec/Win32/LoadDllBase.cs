/*
 * Declares the user32 and shell32 calls used to post messages and to show, raise and flash
 * windows. EnumWindowsList uses EnumWindows to take a snapshot of every top-level window.
 * WinHandle maps a window to the executable of the process that owns it.
 */
using System;
using System.Runtime.InteropServices;

namespace Talretec.Win32
{
    /// <summary>
    /// The Windows calls of the engine and the window.
    /// </summary>
    public class LoadDllBase
    {
        /// <summary>
        /// 0xffff is the Windows broadcast handle, so a message posted to it goes to all top-level
        /// windows; with WM_FONTCHANGE it tells them the fonts changed.
        /// </summary>
        public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);
        public const int WM_FONTCHANGE = 0x001D;
        public const int SW_NORMAL = 1;

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("shell32.dll")]
        public static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int cmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool FlashWindow(IntPtr hWnd, int invert);

        [DllImport("user32.dll")]
        internal static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll")]
        internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        internal delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    }

    /// <summary>
    /// The top-level windows of the desktop.
    /// </summary>
    public class EnumWindowsList : System.Collections.Generic.List<EnumWindowsList.EnWindow>
    {
        public class EnWindow
        {
            public IntPtr hWnd;
        }

        public EnumWindowsList()
        {
            // The list fills inside the constructor: EnumWindows calls the delegate once per
            // top-level window, and returning true keeps the enumeration going, so the list holds
            // every window that exists at that moment.
            LoadDllBase.EnumWindows(delegate(IntPtr hWnd, IntPtr lParam)
            {
                EnWindow window = new EnWindow();
                window.hWnd = hWnd;
                Add(window);
                return true;
            }, IntPtr.Zero);
        }
    }

    public static class WinHandle
    {
        /// <summary>
        /// The main module of the process that owns the window; empty where it can't be read.
        /// </summary>
        public static string GetWindowModuleFileName(IntPtr hWnd)
        {
            try
            {
                uint processId;
                LoadDllBase.GetWindowThreadProcessId(hWnd, out processId);
                // Any failure lands in the catch and yields empty, such as a process that has
                // ended or whose modules can't be read.
                return System.Diagnostics.Process.GetProcessById((int)processId).MainModule.FileName;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
