using System.Runtime.InteropServices;

namespace TorviDex.FlexPendant
{
    /// <summary>
    /// The user32 display calls that ScreenRotation makes.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Asks for the mode now in use rather than a numbered mode from the list.
        /// </summary>
        public const int ENUM_CURRENT_SETTINGS = -1;

        /// <summary>
        /// Orientation steps of 90 degrees; 0 and 2 are landscape, 1 and 3 portrait.
        /// </summary>
        public const int DMDO_DEFAULT = 0;
        public const int DMDO_90 = 1;
        public const int DMDO_180 = 2;
        public const int DMDO_270 = 3;

        /// <summary>
        /// Writes the mode to the registry so it persists; CDS_TEST only checks whether a mode
        /// would be accepted.
        /// </summary>
        public const int CDS_UPDATEREGISTRY = 0x01;
        public const int CDS_TEST = 0x02;

        public const int DISP_CHANGE_SUCCESSFUL = 0;

        /// <summary>
        /// Returns nonzero on success; dmSize must be set before the call.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        [DllImport("user32.dll")]
        public static extern int ChangeDisplaySettings(ref DEVMODE devMode, int flags);

        /// <summary>
        /// Bound by ordinal, not by name, so the import depends on that export number in user32.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "#2507")]
        public static extern bool SetAutoRotation(bool enable);
    }

    /// <summary>
    /// Win32's display DEVMODE in its ANSI layout (156 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct DEVMODE
    {
        /// <summary>
        /// Field order and sizes must match the native layout exactly: 32 + 4 shorts + int + 4 ints
        /// + 5 shorts + 32 + short + 13 ints = 156 bytes with no padding.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public int dmPositionX;
        public int dmPositionY;
        /// <summary>
        /// In the display layout, position, orientation and fixed output share the space that
        /// printer fields use in the native union.
        /// </summary>
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }
}
