using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Launcher.Tests
{
    /// <summary>
    /// Points the local application-data folder, where the settings and the display stand-ins keep
    /// their state, at a new temporary folder before any test runs, for .NET and for native code.
    /// </summary>
    internal static class TestAppData
    {
        public static string Folder { get; private set; }

        [ModuleInitializer]
        internal static void UseTemporaryFolder()
        {
            Folder = Directory.CreateTempSubdirectory("launcher-tests").FullName;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
            setenv("XDG_DATA_HOME", Folder, 1);
        }

        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);
    }
}
