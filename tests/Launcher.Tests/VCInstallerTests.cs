using System;
using System.IO;
using TorviDex.FlexPendant;
using Windows.Storage;
using Xunit;

namespace Launcher.Tests
{
    public class VCInstallerTests
    {
        /// <summary>
        /// DoUpdate reports its result through this LocalSettings key, not through a return value.
        /// </summary>
        private static string Status => (string)ApplicationData.Current.LocalSettings.Values["SoftwareInstallerStatus"];

        private static void SetPaths(string system, string package, string rwi)
        {
            ApplicationData.Current.LocalSettings.Values["SoftwareInstallerSystemPath"] = system;
            ApplicationData.Current.LocalSettings.Values["SoftwareInstallerPackagePath"] = package;
            ApplicationData.Current.LocalSettings.Values["SoftwareInstallerRwiPath"] = rwi;
        }

        /// <summary>
        /// Walks up parent folders until stubs/VCInstaller exists; at the root GetDirectoryName
        /// returns null, and Path.Combine then throws ArgumentNullException.
        /// </summary>
        private static string StubFolder()
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "VCInstaller")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return Path.Combine(dir, "stubs", "VCInstaller");
        }

        [Fact]
        public void DoUpdate_AppliesThePackageAndReportsOk()
        {
            string system = Directory.CreateTempSubdirectory().FullName;
            string package = Directory.CreateTempSubdirectory().FullName;
            // The copy of rw.txt into the system folder shows that the package was applied.
            File.WriteAllText(Path.Combine(package, "rw.txt"), "package");
            SetPaths(system, package, StubFolder());

            VCInstaller.DoUpdate();

            Assert.EndsWith("Status: [OK]", Status);
            Assert.Equal("package", File.ReadAllText(Path.Combine(system, "rw.txt")));
        }

        [Fact]
        public void DoUpdate_WritesItsErrorsToTheStatus()
        {
            // Settings not set.
            SetPaths(null, null, null);
            // Unset settings read as null and appear as an empty path in the message.
            VCInstaller.DoUpdate();
            Assert.Equal("[ERROR] System path '' not found.", Status);

            // An rwi folder without the manifest.
            string system = Directory.CreateTempSubdirectory().FullName;
            string rwi = Directory.CreateTempSubdirectory().FullName;
            // Only the tool is copied, without its manifest, so the manifest lookup fails.
            File.Copy(Path.Combine(StubFolder(), "VCInstaller.exe"), Path.Combine(rwi, "VCInstaller.exe"));
            SetPaths(system, system, rwi);
            VCInstaller.DoUpdate();
            Assert.StartsWith("[ERROR] Unhandled exception:", Status);
            Assert.Contains("Could not locate VCInstaller manifest.", Status);

            // A tool that exits non-zero.
            string tool = Path.Combine(rwi, "VCInstaller.exe");
            // These cases run in order and reuse the rwi folder; the tool is replaced by a script
            // that exits with 3.
            File.WriteAllText(tool, "#!/bin/sh\nexit 3\n");
            // An empty manifest gets the run past the manifest check, so the status shows the
            // tool's exit code.
            File.WriteAllText(Path.Combine(rwi, "abb.robotics.robotwareinstaller.rmf"), "");
            VCInstaller.DoUpdate();
            Assert.EndsWith("Status: [ERROR] ExitCode = 3", Status);
        }
    }
}
