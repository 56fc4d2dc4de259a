using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace CelestialNetwork
{
    /// <summary>
    /// The network policy is the outbound firewall rule "Celestial egress" on this installation's Mir4Launcher.exe.
    /// </summary>
    internal static class EgressRemoval
    {
        internal static bool Present(string root)
        {
            string output;
            // A rule of the same name for another installation's launcher is not this one's.
            return Netsh("advfirewall firewall show rule name=\"Celestial egress\" verbose", out output) == 0 && Regex.IsMatch(output, @"^\s*Program:\s*" + Regex.Escape(Launcher(root)) + @"\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        }

        internal static void Remove(string root, Action<string> trace)
        {
            string output;
            trace("network_policy_delete exit=" + Netsh("advfirewall firewall delete rule name=\"Celestial egress\" program=\"" + Launcher(root) + "\"", out output));
        }

        private static string Launcher(string root) { return Path.Combine(root, "Mir4Launcher", "Mir4Launcher.exe"); }

        private static int Netsh(string arguments, out string output)
        {
            using (Process process = Process.Start(new ProcessStartInfo("netsh", arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true }))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
