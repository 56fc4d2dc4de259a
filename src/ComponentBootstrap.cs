/*
 * Entry point that prepares an installation and then hands control to the launcher. Started
 * without arguments from outside an installation, it lets the user pick or install a folder,
 * anchors a copy of itself there and relaunches that copy. Running inside the installation, it
 * verifies its own location and synchronizes through Engine: components, the game for
 * --check-game, or the launcher when running as the updater. It then applies configuration and
 * starts the launcher. Every failure reaches one handler that logs the exception type, shows a
 * message box and returns 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

internal static class ComponentBootstrap
{
    [STAThread]
    private static int Main(string[] args)
    {
        string startupDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        bool selfUpdater = Path.GetFileName(Assembly.GetExecutingAssembly().Location).Equals("Mir4LauncherUpdater.exe", StringComparison.OrdinalIgnoreCase);
        string root = selfUpdater ? Path.GetDirectoryName(Path.GetDirectoryName(startupDirectory)) : startupDirectory;
        // Only that exact single argument counts as the game command; any other non-empty argument
        // list is rejected further down, apart from the network policy command.
        bool gameCommand = args.Length == 1 && args[0] == "--check-game";
        try
        {
            // The folder picker runs only on a plain start of the non-updater executable. Its
            // install callback builds an Engine for the chosen target and synchronizes the
            // components set with the picker's progress callback.
            if (!selfUpdater && args.Length == 0)
            {
                bool relaunch;
                string selected = CelestialComponents.InstallFolder.Resolve(root, delegate(string message) { Trace(root, message); }, delegate(string target, Action<long, long> progress)
                {
                    CelestialComponents.Engine installer = new CelestialComponents.Engine(
                        target,
                        "https://cdn.galrador.example/launcher/channels/static-20260922-r11/",
                        "static-20260922-r11",
                        "<RSAKeyValue><Modulus>0vV3diz0/g1AVnlZxvILrdsoy0DKKkYzMia70wdXGf6xVUh/u0tKPn6RJniBNo/FRpMfNxu+KlafvMFBYYcU0GmfHH8Dnz28uaGIQwOaJZKO+BQGWcmYjWrci1n6G+gFkSPj+nreB4Gt7pesKzY/bQqknf0f2UIl8JChZYa+E2wzoHFj3rNbLIBl1S6Sz2CJziir3bp3uwgvuyy1ZuJcDmXvZwFEBd+rHnIqGKss6fdAdhTla0Ly2p+8O7qwqUM5zMYoM2DqY5ARV9XOR3HJR+TscA0JVG9naCRyn79qdu2aPIkoa6r7q2Em0euZinQAiBKDqv5wna1pw1LAdSj92smS04Ooe5nQwP4aDp2nfoC7LAO0wLqy9oW+DDlrlVaX4MwDP6sARYEukOd8g6X8jI7UHIFoG3I8w2hTaCg0FxXQj9ybeui9Go5e/zOgT6qVB8fCFnuPAdrg8zLBs0y9R5FH6fDBO0oSrBtOMj91MAPL2eEt5U8m2jLnDhGMUYO5</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
                        null,
                        2);
                    installer.Log = delegate(string message) { Trace(target, message); };
                    installer.Progress = progress;
                    installer.Synchronize("components");
                }, out relaunch);
                // A null selection ends the process with exit code 2, before anything is
                // remembered or anchored.
                if (selected == null) return 2;
                CelestialComponents.InstallFolder.Remember(selected);
                string current = Assembly.GetExecutingAssembly().Location;
                string anchored = CelestialComponents.InstallationLocator.AnchorBootstrap(current, selected);
                // When this process is not the anchored GalraDor.exe, hand over to that copy (or
                // stop) so that every later step runs from inside the installation.
                if (!string.Equals(current, anchored, StringComparison.OrdinalIgnoreCase))
                {
                    // When the resolver did not ask for a relaunch, the process exits after
                    // anchoring and nothing else is started.
                    if (!relaunch) return 0;
                    Process.Start(new ProcessStartInfo(anchored) { WorkingDirectory = selected, UseShellExecute = false });
                    return 0;
                }
                // Reached only when this process already is the anchored copy, so the remaining
                // steps run against the selected folder.
                root = selected;
            }
            string canonicalRoot = CelestialComponents.InstallationLocator.Normalize(root);
            // Normalize can move up from a child folder or trim a separator. Any difference
            // between root and its normalized form therefore means the process is not running from
            // the root itself. That case is refused, as is an entry point ValidEntry does not
            // accept.
            if (!string.Equals(root, canonicalRoot, StringComparison.OrdinalIgnoreCase) || !CelestialComponents.InstallationLocator.ValidEntry(canonicalRoot, Assembly.GetExecutingAssembly().Location, selfUpdater)) throw new InvalidDataException("Internal commands must run from the Celestial installation, not an external copy.");
            // This is the target of the elevated restart in EnsureNoNetworkPolicy. It runs after
            // the location check and before any synchronization, and exits immediately afterwards.
            if (!selfUpdater && args.Length == 1 && args[0] == "--remove-network-policy")
            {
                CelestialNetwork.EgressRemoval.Remove(root, delegate(string message) { Trace(root, message); });
                return 0;
            }
            if (!selfUpdater && args.Length != 0 && !gameCommand) throw new ArgumentException("Unsupported launcher argument.");
            string originalTarget = Path.Combine(root, "Mir4Launcher", "Mir4Launcher.exe");
            string launcherTarget = Path.Combine(root, "Mir4Launcher", "CelestialLauncher.exe");
            if (selfUpdater)
            {
                // Each process with either launcher name is mapped to its own file, original name
                // to original file and renamed to renamed file. The guard then decides whether it
                // belongs to this root and must close before the updater overwrites it.
                foreach (string processName in new string[] { "CelestialLauncher", "Mir4Launcher" })
                {
                    foreach (Process candidate in Process.GetProcessesByName(processName))
                    {
                        string owned = processName == "Mir4Launcher" ? originalTarget : launcherTarget;
                        using (candidate)
                        {
                            CelestialComponents.LauncherProcessGuard.WaitForOwnedExit(
                                owned,
                                delegate { return candidate.HasExited; },
                                delegate { return candidate.MainModule.FileName; },
                                delegate(int timeout) { return candidate.WaitForExit(timeout); });
                        }
                    }
                }
            }
            CelestialComponents.Engine engine = new CelestialComponents.Engine(
                root,
                "https://cdn.galrador.example/launcher/channels/static-20260922-r11/",
                "static-20260922-r11",
                "<RSAKeyValue><Modulus>0vV3diz0/g1AVnlZxvILrdsoy0DKKkYzMia70wdXGf6xVUh/u0tKPn6RJniBNo/FRpMfNxu+KlafvMFBYYcU0GmfHH8Dnz28uaGIQwOaJZKO+BQGWcmYjWrci1n6G+gFkSPj+nreB4Gt7pesKzY/bQqknf0f2UIl8JChZYa+E2wzoHFj3rNbLIBl1S6Sz2CJziir3bp3uwgvuyy1ZuJcDmXvZwFEBd+rHnIqGKss6fdAdhTla0Ly2p+8O7qwqUM5zMYoM2DqY5ARV9XOR3HJR+TscA0JVG9naCRyn79qdu2aPIkoa6r7q2Em0euZinQAiBKDqv5wna1pw1LAdSj92smS04Ooe5nQwP4aDp2nfoC7LAO0wLqy9oW+DDlrlVaX4MwDP6sARYEukOd8g6X8jI7UHIFoG3I8w2hTaCg0FxXQj9ybeui9Go5e/zOgT6qVB8fCFnuPAdrg8zLBs0y9R5FH6fDBO0oSrBtOMj91MAPL2eEt5U8m2jLnDhGMUYO5</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
                null,
                2);
            engine.Log = delegate(string message) { Trace(root, message); };
            if (!selfUpdater && !gameCommand)
            {
                // Cleanup runs inside the engine's lock with the release being synchronized. It is
                // installed only for a plain components start, and its failures are logged without
                // stopping the start.
                engine.InsideLock = delegate(CelestialComponents.Release release)
                {
                    try { CelestialComponents.Cleanup.Run(root, CelestialComponents.Cleanup.Load(), release, DateTime.UtcNow, delegate(string message) { Trace(root, message); }); }
                    catch (Exception exception) { Trace(root, "cleanup_failed type=" + exception.GetType().Name); }
                };
            }
            // The updater syncs the launcher set, --check-game syncs the game set, and a plain
            // start syncs the components set.
            string syncMode = selfUpdater ? "launcher" : gameCommand ? "game" : "components";
            // Progress is assigned inside the delegate so reports go to the callback
            // ProgressRunner supplies for that run.
            CelestialComponents.ProgressRunner.Run(delegate(Action<long, long> progress) { engine.Progress = progress; engine.Synchronize(syncMode); });
            if (!selfUpdater)
            {
                // Configuration is applied in both non-updater modes, with the game flag passed
                // through; the network policy check happens only on a plain start.
                CelestialComponents.ConfigMaterializer.Apply(root, delegate(string message) { Trace(root, message); }, gameCommand);
                if (!gameCommand) EnsureNoNetworkPolicy(root);
            }
            if (gameCommand) CelestialComponents.GameTitle.Apply(root);
            if (gameCommand)
            {
                // A prerequisites failure is logged but not raised, so the game check still
                // returns 0.
                try { CelestialComponents.Prerequisites.Ensure(root, delegate(string message) { Trace(root, message); }); }
                catch (Exception exception) { Trace(root, "prerequisites_failed type=" + exception.GetType().Name); }
            }
            if (!gameCommand)
            {
                // The launcher started is the refreshed renamed copy when copying worked,
                // otherwise the file EnsureLauncherName fell back to.
                launcherTarget = CelestialComponents.InstallationLocator.EnsureLauncherName(root, delegate(string message) { Trace(root, message); });
                ProcessStartInfo launcher = new ProcessStartInfo(launcherTarget)
                {
                    WorkingDirectory = Path.GetDirectoryName(launcherTarget),
                    UseShellExecute = false
                };
                // The variable tells the started launcher which root was prepared. Custom
                // environment variables only apply because UseShellExecute is false.
                launcher.EnvironmentVariables["CELESTIAL_COMPONENTS_READY"] = root;
                CelestialComponents.LauncherHandoff.Start(launcher, delegate(string message) { Trace(root, message); });
            }
            return 0;
        }
        catch (Exception ex)
        {
            // Only the exception type and, for Win32 errors, the native code are logged; the
            // exception message goes to the message box, not the log.
            Trace(root, "update_failed type=" + ex.GetType().Name);
            System.ComponentModel.Win32Exception win32 = ex as System.ComponentModel.Win32Exception;
            if (win32 != null) Trace(root, "native_error=" + win32.NativeErrorCode);
            MessageBox.Show("GalraDor could not prepare its components.\n\n" + ex.Message + "\n\nYour account and existing game files were not deleted. Close the game and try again.", "GalraDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Removes a leftover network rule by restarting this installation's GalraDor.exe elevated. A
    /// failed presence check is logged and skipped rather than aborting the launch.
    /// </summary>
    private static void EnsureNoNetworkPolicy(string root)
    {
        bool present;
        try { present = CelestialNetwork.EgressRemoval.Present(root); }
        catch (Exception exception)
        {
            Trace(root, "network_policy_check_failed type=" + exception.GetType().Name);
            return;
        }
        if (!present) return;
        // Verb only takes effect with UseShellExecute set to true. The anchored executable is
        // restarted elevated with the removal argument, and the child's exit code and a fresh
        // presence check are traced.
        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(root, "GalraDor.exe"), "--remove-network-policy") { WorkingDirectory = root, UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        try
        {
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                Trace(root, "network_policy_remove exit=" + process.ExitCode + " present=" + CelestialNetwork.EgressRemoval.Present(root));
            }
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            // Native error 1223 is logged as a declined elevation prompt, and the launch
            // continues. Any other Win32 error propagates to Main's handler and aborts the start.
            if (exception.NativeErrorCode != 1223) throw;
            Trace(root, "network_policy_remove uac_declined");
        }
    }

    /// <summary>
    /// Appends one line, prefixed with a round-trip UTC timestamp, to bootstrap.log. The log lives
    /// in the root's updates folder, or in a fixed temp subfolder when the root has no launcher
    /// folder. Each call silently writes nothing when the checks below fail.
    /// </summary>
    private static void Trace(string root, string message)
    {
        try
        {
            string directory = Path.Combine(root, ".celestial-updates");
            if (!Directory.Exists(Path.Combine(root, "Mir4Launcher"))) directory = Path.Combine(Path.GetTempPath(), "GalraDor");
            // Diagnostics must never follow attacker-selected metadata on either the old
            // update root or the temporary fallback. No ancestor may be a link/junction.
            string checkedPath = directory;
            while (checkedPath != null) { if ((File.Exists(checkedPath) || Directory.Exists(checkedPath)) && (File.GetAttributes(checkedPath) & FileAttributes.ReparsePoint) != 0) return; checkedPath = Path.GetDirectoryName(checkedPath); }
            Directory.CreateDirectory(directory);
            string trace = Path.Combine(directory, "bootstrap.log");
            // The log file is checked on its own because the ancestor walk above covers only its
            // folder.
            if (File.Exists(trace) && (File.GetAttributes(trace) & FileAttributes.ReparsePoint) != 0) return;
            File.AppendAllText(trace, DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine);
        }
        catch
        {
            // A diagnostic failure must not make an unrelated bootstrap attempt fail.
        }
    }
}
