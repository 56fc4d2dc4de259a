using System;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace CelestialComponents
{
    internal sealed class CleanupRule { public string path; public int days; }

    /// <summary>
    /// Deletes the bootstrap's own leftovers, by the rules in the embedded cleanup.json.
    /// </summary>
    internal static class Cleanup
    {
        internal static CleanupRule[] Load()
        {
            using (StreamReader reader = new StreamReader(typeof(Cleanup).Assembly.GetManifestResourceStream("cleanup.json"))) return new JavaScriptSerializer().Deserialize<CleanupRule[]>(reader.ReadToEnd());
        }

        /// <summary>
        /// A rule's path is relative to root and its file name may hold wildcards. A file the release ships stays, however old.
        /// </summary>
        internal static void Run(string root, CleanupRule[] rules, Release release, DateTime now, Action<string> trace)
        {
            foreach (CleanupRule rule in rules)
            {
                string pattern = Path.Combine(root, rule.path.Replace('/', Path.DirectorySeparatorChar)), folder = Path.GetDirectoryName(pattern);
                if (!Directory.Exists(folder)) continue;
                foreach (string file in Directory.GetFiles(folder, Path.GetFileName(pattern)))
                {
                    string path = file.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                    if (File.GetLastWriteTimeUtc(file) > now.AddDays(-rule.days) || release.files.Any(entry => entry.path == path)) continue;
                    File.Delete(file);
                    trace("cleanup_deleted " + path);
                }
            }
        }
    }
}
