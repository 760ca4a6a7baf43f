using System;
using TorviDex.FlexPendant;

namespace Launcher
{
    internal static class Program
    {
        internal static int Main(string[] args)
        {
            // With no arguments the command is null, which matches no branch and falls through to
            // the usage message.
            string command = args.Length > 0 ? args[0] : null;
            // Each command needs an exact argument count, so extra or missing arguments are
            // refused rather than ignored.
            if (command == "pdf" && args.Length == 3)
            {
                PdfConverter.Convert(args[1], args[2]);
            }
            else if (command == "rotate" && args.Length == 1)
            {
                ScreenRotation.ToggleLandscapeMode();
            }
            else if (command == "autorotate" && args.Length == 2 && (args[1] == "on" || args[1] == "off"))
            {
                ScreenRotation.SetAutoRotation(args[1] == "on");
            }
            else if (command == "update" && args.Length == 1)
            {
                VCInstaller.DoUpdate();
            }
            else
            {
                Console.Error.WriteLine("usage: Launcher pdf <html file> <pdf file> | rotate | autorotate on|off | update");
                return 1;
            }
            return 0;
        }
    }
}
