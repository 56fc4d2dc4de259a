/*
 * Copies configuration templates into an installation and sets the title the game shows in its
 * Game.ini. ConfigMaterializer.Apply picks the launcher or game template folder, fills %ROOT% with
 * the root path and writes only files whose content would change; GameTitle.Apply edits one key of
 * one ini section in place. Both pass each target to InstallationLocator.Safe before writing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CelestialComponents
{
    internal static class ConfigMaterializer
    {
        /// <summary>
        /// Writes each template under Celestial/config/launcher (or game) to the same relative path under root, with %ROOT%
        /// filled in, where the content differs.
        /// </summary>
        internal static void Apply(string root, Action<string> trace, bool game)
        {
            string templates = Path.Combine(root, "Celestial", "config", game ? "game" : "launcher");
            if (!Directory.Exists(templates)) return;
            foreach (string template in Directory.GetFiles(templates, "*", SearchOption.AllDirectories))
            {
                // Stripping the template folder and its separator gives the relative path:
                // templates C:\G\Celestial\config\game and template
                // C:\G\Celestial\config\game\a\b.ini give a\b.ini, written to C:\G\a\b.ini.
                string relative = template.Substring(templates.Length + 1), target = Path.Combine(root, relative), content = File.ReadAllText(template).Replace("%ROOT%", root);
                InstallationLocator.Safe(target);
                // Skipping identical content leaves the file untouched and keeps config_written
                // traces to real writes.
                if (File.Exists(target) && File.ReadAllText(target) == content) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllText(target, content);
                trace("config_written " + relative.Replace(Path.DirectorySeparatorChar, '/'));
            }
        }
    }

    internal static class GameTitle
    {
        /// <summary>
        /// Sets the title the game shows in Game.ini, making the file, the section or the key where missing and keeping every
        /// other line.
        /// </summary>
        internal static void Apply(string root)
        {
            string ini = Path.Combine(root, "Mir4Client", "MirMobile", "Saved", "Config", "WindowsNoEditor", "Game.ini"), section = "[/Script/EngineSettings.GeneralProjectSettings]";
            InstallationLocator.Safe(ini);
            List<string> lines = File.Exists(ini) ? File.ReadAllLines(ini).ToList() : new List<string>();
            int start = lines.FindIndex(line => line.Trim().Equals(section, StringComparison.OrdinalIgnoreCase));
            if (start < 0) { lines.Add(section); start = lines.Count - 1; }
            // The section ends at the next line that starts with "[" after any spaces, or at the
            // end of the file.
            int end = lines.FindIndex(start + 1, line => line.TrimStart().StartsWith("[", StringComparison.Ordinal));
            if (end < 0) end = lines.Count;
            // The count end - start - 1 limits the search to lines inside the section; the key is
            // the text before the first "=", compared without case.
            int key = lines.FindIndex(start + 1, end - start - 1, line => line.Split('=')[0].Trim().Equals("ProjectDisplayedTitle", StringComparison.OrdinalIgnoreCase));
            // A missing key is inserted at end, so it becomes the section's last line, before the
            // next header.
            if (key < 0) lines.Insert(end, "ProjectDisplayedTitle=GalraDor"); else lines[key] = "ProjectDisplayedTitle=GalraDor";
            Directory.CreateDirectory(Path.GetDirectoryName(ini));
            File.WriteAllLines(ini, lines);
        }
    }
}
