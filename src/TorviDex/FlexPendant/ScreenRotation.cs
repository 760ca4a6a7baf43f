/*
 * Rotates the primary display through native display-settings calls: the current mode is read into
 * a DEVMODE, its orientation is flipped between the default and 180 degrees, and the mode is
 * applied only after a test call reports success. Auto-rotation switching is passed straight to
 * NativeMethods.
 */
using System.Runtime.InteropServices;

namespace TorviDex.FlexPendant
{
    public static class ScreenRotation
    {
        /// <summary>
        /// Returns a DEVMODE with 32-character name fields and dmSize set to the structure's
        /// marshalled size, which native display calls read.
        /// </summary>
        private static DEVMODE CreateDevmode()
        {
            DEVMODE dev = new DEVMODE();
            dev.dmDeviceName = new string(new char[32]);
            dev.dmFormName = new string(new char[32]);
            dev.dmSize = (short)Marshal.SizeOf(dev);
            return dev;
        }

        /// <summary>
        /// Toggles the display orientation between Default and Rotated (180 degrees) modes.
        /// </summary>
        public static void ToggleLandscapeMode()
        {
            DEVMODE dm = new DEVMODE();
            dm.dmDeviceName = new string(new char[32]);
            dm.dmFormName = new string(new char[32]);
            dm.dmSize = (short)Marshal.SizeOf(dm);
            int result;
            // A null device name means the current display, and ENUM_CURRENT_SETTINGS reads its
            // active mode.
            if (0 != NativeMethods.EnumDisplaySettings(null, NativeMethods.ENUM_CURRENT_SETTINGS, ref dm))
            {
                // A mode at 90 or 270 degrees reports swapped dimensions, and each target below is
                // 0 or 180 degrees, so width and height are exchanged back.
                if (dm.dmDisplayOrientation == NativeMethods.DMDO_90 ||
                    dm.dmDisplayOrientation == NativeMethods.DMDO_270)
                {
                    //swap width and height
                    int temp = dm.dmPelsHeight;
                    dm.dmPelsHeight = dm.dmPelsWidth;
                    dm.dmPelsWidth = temp;
                }
                // 0 and 90 degrees turn to 180, while 180 and 270 return to the default.
                switch (dm.dmDisplayOrientation)
                {
                    case NativeMethods.DMDO_DEFAULT:
                        dm.dmDisplayOrientation = NativeMethods.DMDO_180;
                        break;
                    case NativeMethods.DMDO_270:
                        dm.dmDisplayOrientation = NativeMethods.DMDO_DEFAULT;
                        break;
                    case NativeMethods.DMDO_180:
                        dm.dmDisplayOrientation = NativeMethods.DMDO_DEFAULT;
                        break;
                    case NativeMethods.DMDO_90:
                        dm.dmDisplayOrientation = NativeMethods.DMDO_180;
                        break;
                }
            }
            // CDS_TEST only checks the mode; it is stored with CDS_UPDATEREGISTRY only when the
            // test succeeds.
            result = NativeMethods.ChangeDisplaySettings(ref dm, NativeMethods.CDS_TEST);
            if (result == NativeMethods.DISP_CHANGE_SUCCESSFUL)
            {
                result = NativeMethods.ChangeDisplaySettings(ref dm, NativeMethods.CDS_UPDATEREGISTRY);
            }
        }

        /// <summary>
        /// Enables or disables auto-rotation.
        /// </summary>
        /// <param name="enabled"><c>True</c> will enable auto-rotation. <c>False</c> will disable it.</param>
        public static void SetAutoRotation(bool enabled)
        {
            NativeMethods.SetAutoRotation(enabled);
        }
    }
}
