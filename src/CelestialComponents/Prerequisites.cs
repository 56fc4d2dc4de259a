using System;
using System.Diagnostics;
using System.IO;

namespace CelestialComponents
{
    internal static class Prerequisites
    {
        /// <summary>
        /// Runs the game's prerequisite installer once per installer: the digest of the one that succeeded is kept.
        /// </summary>
        internal static void Ensure(string root, Action<string> trace)
        {
            string installer = Path.Combine(root, "Mir4Client", "Engine", "Extras", "Redist", "en-us", "UE4PrereqSetup_x64.exe"), done = Path.Combine(root, ".celestial-updates", "prerequisites");
            if (!File.Exists(installer)) { trace("prerequisites_missing"); return; }
            string digest = InstallationLocator.Digest(installer);
            if (File.Exists(done) && File.ReadAllText(done) == digest) return;
            // UseShellExecute lets Windows elevate the installer; 3010 is success that asks for a restart.
            using (Process process = Process.Start(new ProcessStartInfo(installer, "/quiet /norestart") { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(installer) }))
            {
                process.WaitForExit();
                trace("prerequisites_installed exit=" + process.ExitCode);
                if (process.ExitCode != 0 && process.ExitCode != 3010) throw new InvalidOperationException("The prerequisite installer ended with exit code " + process.ExitCode + ".");
            }
            File.WriteAllText(done, digest);
        }
    }
}
