/*
 * Declares a native monitor-enumeration callback signature and the rectangle struct it passes by
 * reference, laid out sequentially for interop.
 */
using System.Runtime.InteropServices;

namespace BelneVan.Adem.Agents.Core;

public delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData);

[StructLayout(LayoutKind.Sequential)]
public struct RECT
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}
