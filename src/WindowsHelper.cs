/*
 * Moves a form onto the monitor that shows the main window of the process whose id was passed as
 * the "requestPid" start argument. The flow is: look up that process's main window, then ask
 * user32 for the nearest monitor and its info. Next, find the Screen with the same device name and
 * primary flag, and place the form at the top-left of that screen's working area. Any missing step
 * leaves the form's location unchanged. Any exception along the way is swallowed.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BelvoVik.Tac.ClientServices.Gui
{
    internal static class WindowsHelper
    {
        #region Window positioning

        private const int CCHDEVICENAME = 32;
        private const int MONITOR_DEFAULTTONULL = 0;
        private const int MONITOR_DEFAULTTOPRIMARY = 1;
        private const int MONITOR_DEFAULTTONEAREST = 2;
        private const uint MONITORINFOF_PRIMARY = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct RectStruct
        {
            public readonly int Left;
            public readonly int Top;
            public readonly int Right;
            public readonly int Bottom;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MonitorInfoEx
        {
            public int Size;
            public readonly RectStruct Monitor;
            public readonly RectStruct WorkArea;
            public readonly uint Flags;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
            public string DeviceName;

            public void Init()
            {
                // Size must be set before GetMonitorInfo is called. The 40 bytes are the 4-byte
                // Size, two 16-byte rectangles and the 4-byte Flags. They are followed by 32
                // characters of two bytes each, which assumes CharSet.Auto marshals as Unicode.
                Size = 40 + 2 * CCHDEVICENAME;
                DeviceName = string.Empty;
            }
        }

        [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("user32.dll", EntryPoint = "GetMonitorInfo", CharSet = CharSet.Auto)]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfoEx lpmi);

        /// <summary>
        /// Moves the form to the display requesting it to be displayed.
        /// </summary>
        /// <param name="form">The form.</param>
        public static void MoveWindowToMonitor(Form form)
        {
            // When the argument is absent or empty, nothing happens. A non-numeric value or a
            // process that no longer exists throws, and the catch below handles it.
            var strPid = StartArguments.GetValue("requestPid");
            if (!string.IsNullOrEmpty(strPid))
            {
                try
                {
                    using (var process = Process.GetProcessById(int.Parse(strPid)))
                    {
                        if (process != null)
                        {
                            var handle = process.MainWindowHandle;
                            // A process without a visible main window reports IntPtr.Zero here, so
                            // positioning is skipped.
                            if (handle != IntPtr.Zero)
                            {
                                var monitor = MonitorFromWindow(handle, MONITOR_DEFAULTTONEAREST);
                                if (monitor != IntPtr.Zero)
                                {
                                    var monitorInfo = new MonitorInfoEx();
                                    monitorInfo.Init();

                                    if (GetMonitorInfo(monitor, ref monitorInfo))
                                    {
                                        foreach (var screen in Screen.AllScreens)
                                        {
                                            // The screen is matched on both the device name and
                                            // whether it is primary. A mismatch on either leaves
                                            // the loop without moving the form.
                                            if (screen.Primary == (monitorInfo.Flags == MONITORINFOF_PRIMARY)
                                                && screen.DeviceName == monitorInfo.DeviceName)
                                            {
                                                // Only the location is set, to the working-area
                                                // corner, which excludes the taskbar. The form's
                                                // size is not changed to fit the screen.
                                                form.Location = screen.WorkingArea.Location;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    /* EH: skip explicit positioning */
                }
            }
        }

        #endregion Window positioning
    }
}
