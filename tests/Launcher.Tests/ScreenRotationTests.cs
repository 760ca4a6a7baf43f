using System.IO;
using System.Runtime.InteropServices;
using TorviDex.FlexPendant;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>
    /// Runs against the stand-in display device, a 1024 x 768 landscape panel.
    /// </summary>
    public class ScreenRotationTests
    {
        private static DEVMODE Current()
        {
            DEVMODE dm = new DEVMODE();
            // EnumDisplaySettings reads dmSize to learn the struct layout, so it is set to 156
            // first.
            dm.dmSize = (short)Marshal.SizeOf(dm);
            Assert.NotEqual(0, NativeMethods.EnumDisplaySettings(null, NativeMethods.ENUM_CURRENT_SETTINGS, ref dm));
            return dm;
        }

        /// <summary>
        /// Puts the display in a known mode and saves it to the registry, so a test does not depend
        /// on what an earlier test left.
        /// </summary>
        private static void Leave(int orientation, int width, int height)
        {
            DEVMODE dm = Current();
            dm.dmDisplayOrientation = orientation;
            dm.dmPelsWidth = width;
            dm.dmPelsHeight = height;
            Assert.Equal(NativeMethods.DISP_CHANGE_SUCCESSFUL, NativeMethods.ChangeDisplaySettings(ref dm, NativeMethods.CDS_UPDATEREGISTRY));
        }

        [Fact]
        public void ToggleLandscapeMode_TurnsDefaultTo180AndBack()
        {
            // Starts at landscape 1024 x 768.
            Leave(NativeMethods.DMDO_DEFAULT, 1024, 768);

            ScreenRotation.ToggleLandscapeMode();
            Assert.Equal(NativeMethods.DMDO_180, Current().dmDisplayOrientation);

            ScreenRotation.ToggleLandscapeMode();
            Assert.Equal(NativeMethods.DMDO_DEFAULT, Current().dmDisplayOrientation);
        }

        /// <summary>
        /// Portrait 90 turns to 180 and portrait 270 to default, so each toggle lands on the
        /// landscape side.
        /// </summary>
        [Theory]
        [InlineData(NativeMethods.DMDO_90, NativeMethods.DMDO_180)]
        [InlineData(NativeMethods.DMDO_270, NativeMethods.DMDO_DEFAULT)]
        public void ToggleLandscapeMode_TurnsPortraitToLandscapeWithSizeSwappedBack(int portrait, int landscape)
        {
            // Portrait modes carry the swapped size 768 x 1024; the toggle must swap it back.
            Leave(portrait, 768, 1024);

            ScreenRotation.ToggleLandscapeMode();

            DEVMODE dm = Current();
            Assert.Equal(landscape, dm.dmDisplayOrientation);
            Assert.Equal(1024, dm.dmPelsWidth);
            Assert.Equal(768, dm.dmPelsHeight);
        }

        [Fact]
        public void SetAutoRotation_ReachesTheDevice()
        {
            // The stand-in keeps "width height orientation auto-rotation" in this file.
            string state = Path.Combine(TestAppData.Folder, "TorviDex", "Display.txt");

            ScreenRotation.SetAutoRotation(false);
            // The fourth whitespace-separated field holds the auto-rotation flag.
            Assert.Equal("0", File.ReadAllText(state).Split()[3]);

            ScreenRotation.SetAutoRotation(true);
            Assert.Equal("1", File.ReadAllText(state).Split()[3]);
        }
    }
}
