/*
 * Starts the given launcher and traces its process id, disposing the Process handle without
 * waiting for it.
 */
using System;
using System.Diagnostics;

namespace CelestialComponents
{
    internal static class LauncherHandoff
    {
        internal static void Start(ProcessStartInfo launcher, Action<string> trace)
        {
            using (Process process = Process.Start(launcher)) trace("launcher_started pid=" + process.Id);
        }
    }
}
