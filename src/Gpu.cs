using System;
using System.IO;
using System.Runtime.InteropServices;

namespace GardaLin.Launcher
{
    // Intel and AMD drivers draw the old Direct3D 8 client badly, so the update list carries a
    // d3d8.dll wrapper that belongs only on those machines.
    internal static class Gpu
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DISPLAY_DEVICE
        {
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool EnumDisplayDevices(string device, int devNum, ref DISPLAY_DEVICE dd, int flags);

        public static bool NeedsD3d8(string clientDir)
        {
            try
            {
                var dd = new DISPLAY_DEVICE();
                dd.cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE));
                // Device 0 is the adapter the primary screen runs on.
                if (!EnumDisplayDevices(null, 0, ref dd, 0)) return false;
                string name = (dd.DeviceString ?? "").ToUpperInvariant();
                return name.Contains("INTEL") || name.Contains("AMD") || name.Contains("RADEON");
            }
            catch { return false; }   // an unreadable adapter gets no wrapper
        }

        public static void RemoveD3d8(string full)
        {
            // Best effort: a file in use stays and is tried again on the next update check.
            try { if (File.Exists(full)) File.Delete(full); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
