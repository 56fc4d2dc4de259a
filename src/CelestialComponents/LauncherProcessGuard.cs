/*
 * Decides whether a running launcher process has to be waited for before its file is replaced.
 * WaitForOwnedExit works on the process only through callbacks. It returns when the process has
 * exited or runs from a different path, and waits for exit when the path matches the expected one.
 * Any failure to read the process state or path becomes an IOException, unless a recheck shows the
 * process has exited.
 */
using System;
using System.ComponentModel;
using System.IO;

namespace CelestialComponents
{
    internal static class LauncherProcessGuard
    {
        /// <summary>
        /// Wraps a failing exit check in an IOException. When an earlier exception is given, the
        /// inner exception is an AggregateException holding both, so neither cause is lost.
        /// </summary>
        private static bool ConfirmExited(Func<bool> hasExited, Exception original)
        {
            try
            {
                return hasExited();
            }
            catch (Exception exception)
            {
                throw new IOException(
                    "Could not verify launcher process state.",
                    original == null ? exception : new AggregateException(original, exception));
            }
        }

        internal static void WaitForOwnedExit(string expected, Func<bool> hasExited, Func<string> readPath, Func<int, bool> waitForExit)
        {
            if (ConfirmExited(hasExited, null))
                return;
            string actual;
            try
            {
                actual = readPath();
            }
            catch (Win32Exception exception)
            {
                // The process may complete an unavoidable permission/path race after the
                // first poll. Never disguise that race as owned or treat an unverifiable
                // still-running process as safe to overwrite.
                if (ConfirmExited(hasExited, exception))
                    return;
                throw new IOException(
                    "Could not verify launcher process ownership (native " + exception.NativeErrorCode + ").",
                    exception);
            }
            catch (InvalidOperationException exception)
            {
                if (ConfirmExited(hasExited, exception))
                    return;
                throw new IOException("Could not verify launcher process ownership.", exception);
            }
            // A process whose full path differs, ignoring case, is not the launcher file being
            // replaced, so it is left running and nothing is waited for.
            if (!Path.GetFullPath(actual).Equals(Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase))
                return;
            // The caller passes Process.WaitForExit, so 10000 gives the launcher ten seconds to
            // close before the repair is refused with an IOException.
            if (!waitForExit(10000))
                throw new IOException("Close this launcher before repairing it.");
        }
    }
}
