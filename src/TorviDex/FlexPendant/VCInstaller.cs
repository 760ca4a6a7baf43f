/*
 * Runs the external VCInstaller update tool using three paths stored in the app's local settings.
 * DoUpdate checks that each path is an existing directory, copies the tool executable and its
 * manifest into a fixed temp folder, starts the copy with the system and package paths as quoted
 * arguments, and waits for it up to a time limit. Every outcome, including any exception, is
 * written back as text to the SoftwareInstallerStatus setting rather than thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using Windows.Storage;

namespace TorviDex.FlexPendant
{
    /// <summary>
    /// Handling calls to VCInstaller commandline tool.
    /// </summary>
    public static class VCInstaller
    {
        private const string ExecutableName = "VCInstaller.exe";
        private const string ManifestName = "abb.robotics.robotwareinstaller.rmf";
        /// <summary>
        /// Wait limit in milliseconds, i.e. 60 seconds.
        /// </summary>
        private const int VCInstallerTimeout = 60000;

        public static void DoUpdate()
        {
            try
            {
                // A missing or unreadable setting comes back as an empty string, which fails the
                // Directory.Exists checks below.
                string systemPath = ReadAppData("SoftwareInstallerSystemPath");
                string packagePath = ReadAppData("SoftwareInstallerPackagePath");
                string rwiPath = ReadAppData("SoftwareInstallerRwiPath");
                if (rwiPath == null || systemPath == null || packagePath == null)
                {
                    SetAppData("SoftwareInstallerStatus", "[ERROR] Value(s) not set.");
                    return;
                }

                // Check that provided paths exist.
                if (!Directory.Exists(systemPath))
                {
                    SetAppData("SoftwareInstallerStatus", $"[ERROR] System path '{systemPath}' not found.");
                    return;
                }
                if (!Directory.Exists(packagePath))
                {
                    SetAppData("SoftwareInstallerStatus", $"[ERROR] Package path '{packagePath}' not found.");
                    return;
                }
                if (!Directory.Exists(rwiPath))
                {
                    SetAppData("SoftwareInstallerStatus", $"[ERROR] RWI path '{rwiPath}' not found.");
                    return;
                }

                // Create local RW Installer copy.
                string workingDirectory = CreateVCInstallerCopy(rwiPath);

                var startInfo = new ProcessStartInfo();
                startInfo.WorkingDirectory = workingDirectory;
                // With UseShellExecute set, the executable is looked up in WorkingDirectory, so
                // the bare file name finds the temp copy.
                startInfo.FileName = ExecutableName;
                startInfo.Arguments = "update -sp " + QuoteArgument(systemPath) + " -pp " + QuoteArgument(packagePath);
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.UseShellExecute = true;
                startInfo.RedirectStandardOutput = false;

                string status = string.Empty;

                Process p = Process.Start(startInfo);
                try
                {
                    // A process still running after the time limit is not stopped; it is only
                    // reported as an error.
                    p.WaitForExit(VCInstallerTimeout);
                    if (p.HasExited)
                    {
                        status = p.ExitCode == 0 ? "[OK]" : $"[ERROR] ExitCode = {p.ExitCode}";
                    }
                    else
                    {
                        status = "[ERROR] Process did not exit in time.";
                    }
                }
                finally
                {
                    // Close releases the process handle and leaves the process itself running.
                    p.Close();
                }

                SetAppData("SoftwareInstallerStatus", "Arguments='" + startInfo.Arguments + "'"
                    + "\nWorkingDirectory='" + rwiPath + "'"
                    + "\nStatus: " + status);
            }
            catch (Exception err)
            {
                // Exceptions from copying or starting the process end here and are reported
                // through the status setting.
                SetAppData("SoftwareInstallerStatus", $"[ERROR] Unhandled exception:\n{err}");
            }
        }

        /// <summary>
        /// Copies the RW installer package to a temporary folder.
        /// </summary>
        /// <param name="rwiPath">The source of the rw installer.</param>
        /// <returns>The target path.</returns>
        private static string CreateVCInstallerCopy(string rwiPath)
        {
            if (string.IsNullOrEmpty(rwiPath))
            {
                throw new ArgumentException("String is null or empty.", nameof(rwiPath));
            }

            // The copy goes to a RobotWareInstaller folder under the temp path, reused by every
            // call.
            string destinationParentPath = Path.GetTempPath();
            if (string.IsNullOrEmpty(destinationParentPath) || !Directory.Exists(destinationParentPath))
            {
                throw new InvalidOperationException("Could not locate temp folder.");
            }

            string sourcePath = Path.Combine(rwiPath, ExecutableName);
            if (!File.Exists(sourcePath))
            {
                throw new InvalidOperationException("Could not locate VCInstaller.");
            }

            string destinationPath = Path.Combine(destinationParentPath, "RobotWareInstaller");
            if (!Directory.Exists(destinationPath))
            {
                Directory.CreateDirectory(destinationPath);
            }

            // Copy executable to new location.
            string destinationFilePath = Path.Combine(destinationPath, ExecutableName);
            // Overwriting lets repeated updates replace an earlier copy.
            File.Copy(sourcePath, destinationFilePath, true);

            // Copy manifest file to new location.
            string sourceManifestPath = Path.Combine(rwiPath, ManifestName);
            if (!File.Exists(sourceManifestPath))
            {
                throw new InvalidOperationException("Could not locate VCInstaller manifest.");
            }

            string destinationManifestPath = Path.Combine(destinationPath, ManifestName);
            File.Copy(sourceManifestPath, destinationManifestPath, true);
            return destinationPath;
        }

        /// <summary>
        /// Wraps a value in quotes so that it is passed as a single command line argument.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // Embedded quotes are escaped with a backslash so they do not end the argument.
            string escaped = value.Replace("\"", "\\\"");
            // Trailing backslashes are doubled so the closing quote is not escaped: C:\dir\
            // becomes "C:\dir\\".
            int trailingBackslashes = escaped.Length - escaped.TrimEnd('\\').Length;
            return "\"" + escaped + new string('\\', trailingBackslashes) + "\"";
        }

        private static string ReadAppData(string target)
        {
            try
            {
                // Any failure, including an absent key whose null value makes ToString throw,
                // falls through to the catch and yields an empty string.
                object value = ApplicationData.Current.LocalSettings.Values[target];
                return value.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        private static bool SetAppData(string target, string newValue)
        {
            try
            {
                // Returns false instead of throwing when the setting cannot be written.
                ApplicationData.Current.LocalSettings.Values[target] = newValue;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
