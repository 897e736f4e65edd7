using System;
using System.Runtime.InteropServices;

/// <summary>
/// Finds which monitor holds a desktop point, numbered in EnumDisplayMonitors order.
/// </summary>
public class myMonitors
{
    delegate bool MonitorEnumDelegate(IntPtr hMonitor, IntPtr hdcMonitor, ref LoadConfig.RECT lprcMonitor, IntPtr dwData);

    [DllImport("user32.dll", EntryPoint = "EnumDisplayMonitors")]
    static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumDelegate lpfnEnum, IntPtr dwData);

    /// <summary>
    /// The index of the monitor whose rectangle holds x, y; 0 when none does.
    /// </summary>
    public int myMonitorFromPoint(int x, int y)
    {
        int monitorCount = 0;
        int foundMonitor = 0;
        MonitorEnumDelegate checkMonitor = (IntPtr hMonitor, IntPtr hdcMonitor, ref LoadConfig.RECT rect, IntPtr dwData) =>
        {
            if (x >= rect.left && x < rect.right && y >= rect.top && y < rect.bottom)
            {
                foundMonitor = monitorCount;
                return false;
            }
            monitorCount++;
            return true;
        };
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, checkMonitor, IntPtr.Zero);
        return foundMonitor;
    }
}
