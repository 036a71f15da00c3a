/*
 * Compares the primary display's current mode with the mode saved in the registry and, if width,
 * height, colour depth or refresh rate differ, asks Windows to go back to the saved mode. Read
 * fills a DEVMODE for either setting through EnumDisplaySettings. RestoreIfChanged needs both
 * reads to succeed before it changes anything.
 */
using System;
using System.Runtime.InteropServices;

namespace GardaLin.Launcher
{
    // The full-screen client can leave the desktop in its own resolution when it exits badly.
    internal static class DisplayMode
    {
        /// <summary>
        /// EnumDisplaySettings takes these negative numbers in place of a mode index: the mode in
        /// use now, and the mode stored in the registry.
        /// </summary>
        const int ENUM_CURRENT_SETTINGS = -1, ENUM_REGISTRY_SETTINGS = -2;

        /// <summary>
        /// Sequential Unicode layout that matches the Win32 display-mode record. The field order
        /// and the two 32-character strings set the marshalled size that Read stores in dmSize, so
        /// removing or reordering fields changes what the API receives.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields;
            public int dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
            public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool EnumDisplaySettings(string device, int mode, ref DEVMODE dm);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int ChangeDisplaySettings(IntPtr dm, int flags);

        /// <summary>
        /// dmSize is set before the call because the API uses it to tell which record layout it was
        /// given. A null device name selects the default display.
        /// </summary>
        static bool Read(int which, out DEVMODE dm)
        {
            dm = new DEVMODE();
            dm.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));
            return EnumDisplaySettings(null, which, ref dm);
        }

        // Best effort: it runs in a timer tick, so any failure leaves the display as it is.
        public static void RestoreIfChanged()
        {
            try
            {
                DEVMODE now, saved;
                // The short-circuit skips the registry read when the current read fails, and
                // either failure returns without changing anything.
                if (!Read(ENUM_CURRENT_SETTINGS, out now) || !Read(ENUM_REGISTRY_SETTINGS, out saved)) return;
                // Only these four fields are compared, so a change of position or orientation
                // alone leaves the display as it is. Example: a current 800 x 600 against a stored
                // 1920 x 1080 differs in width, so the stored mode is applied.
                if (now.dmPelsWidth != saved.dmPelsWidth || now.dmPelsHeight != saved.dmPelsHeight
                    || now.dmBitsPerPel != saved.dmBitsPerPel || now.dmDisplayFrequency != saved.dmDisplayFrequency)
                    ChangeDisplaySettings(IntPtr.Zero, 0);   // a null mode puts the saved one back
            }
            catch { }
        }
    }
}
