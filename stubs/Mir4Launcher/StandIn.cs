// Stand-in for the game's launcher (Mir4Launcher.exe) and its prerequisite installer, not either program: it appends
// its own file name, its arguments and CELESTIAL_COMPONENTS_READY to stand-in.log beside itself, and exits 0.
using System;
using System.IO;
using System.Reflection;

internal static class StandIn
{
    private static int Main(string[] args)
    {
        string self = Assembly.GetExecutingAssembly().Location;
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "stand-in.log"), Path.GetFileName(self) + " " + string.Join(" ", args) + " ready=" + Environment.GetEnvironmentVariable("CELESTIAL_COMPONENTS_READY") + Environment.NewLine);
        return 0;
    }
}
