using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Broadside
{
    // Design files live under BepInEx/config, so they are shared by every world. The
    // library scans sub-folders too and names each file by its path relative to the
    // library folder, with "/" between levels.

    public static class KwBpLibrary
    {
        private const float Every = 2f;                      // at most every two seconds
        private const int Longest = 40;
        private const string Extension = ".json";

        // Bumps on every change found by a rescan, so a stale window can close.
        public static int Version { get; private set; }

        public static string Folder => Path.Combine(BepInEx.Paths.ConfigPath, "Broadside.Ships");

        // Display names, relative, with "/" between levels.
        private static readonly List<string> names = new List<string>();
        private static readonly Dictionary<string, DateTime> written = new Dictionary<string, DateTime>();
        /// <summary>
        /// Starting at MinValue makes the first Names() call scan.
        /// </summary>
        private static float nextScan = float.MinValue;

        public static IReadOnlyList<string> Names()
        {
            if (Time.realtimeSinceStartup >= nextScan)
            {
                Scan();
            }
            return names;
        }

        /// <summary>
        /// An unknown name gives MinValue.
        /// </summary>
        public static DateTime WrittenOf(string name) => written.TryGetValue(name, out DateTime time) ? time : DateTime.MinValue;

        /// <summary>
        /// Names keep "/" between levels, and it is swapped for the platform separator only here.
        /// </summary>
        public static string PathOf(string name) =>
            Path.Combine(Folder, name.Replace('/', Path.DirectorySeparatorChar) + Extension);

        // What the keyboard hands the stations, sanded down to a file name: letters,
        // digits, underscores and dashes only.
        public static string SafeName(string typed)
        {
            // For example, "  My Ship! " becomes "My_Ship". Slashes are replaced too, so a typed
            // name never reaches a sub-folder.
            string name = Regex.Replace((typed ?? "").Trim(), @"[^A-Za-z0-9_-]", "_").Trim('_');
            if (name.Length > Longest)
            {
                // Cutting after the trim can leave a trailing underscore.
                name = name.Substring(0, Longest);
            }
            // A name with no usable characters becomes "ship".
            return name.Length == 0 ? "ship" : name;
        }

        public static KwBlueprint Load(string name) => Load(name, out _);

        // The parsed design AND the exact text it parsed from.
        public static KwBlueprint Load(string name, out string text)
        {
            text = null;
            try
            {
                text = File.ReadAllText(PathOf(name));
                return KwBpStrays.Trim(KwBpFile.Read(name, text));
            }
            catch (Exception ex) when (ex is IOException || ex is FormatException || ex is UnauthorizedAccessException)
            {
                Log.Warn("Broadside blueprint " + name + " could not be read: " + ex.Message);
                return null;
            }
        }

        // Write to a temp file and move it over, so a crash mid-write never leaves half a
        // design where the library expected a whole one.
        public static string Save(KwBlueprint blueprint)
        {
            try
            {
                string path = PathOf(blueprint.Name);
                string tmp = path + ".tmp";
                Directory.CreateDirectory(Path.GetDirectoryName(path));   // the ship's own folder, if any
                File.WriteAllText(tmp, KwBpFile.Write(blueprint));
                // File.Move will not overwrite on .NET Framework, so the old file is deleted
                // first.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(tmp, path);
                // A rescan right away shows the new file and bumps Version.
                Scan();
                return null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Warn("Broadside blueprint " + blueprint.Name + " could not be saved: " + ex.Message);
                // The message is returned on failure. Null means the save went through.
                return ex.Message;
            }
        }

        // Cheap: only re-reads the folder listing, and only once every couple of seconds.
        public static void Scan()
        {
            // The next scan time moves even when nothing changed.
            nextScan = Time.realtimeSinceStartup + Every;

            // Nothing changes when the same files carry the same write times.
            Dictionary<string, DateTime> fresh = Read();
            // Equal counts together with every name matching on time rule out additions, removals
            // and rewrites.
            if (fresh.Count == written.Count && fresh.All(p => written.TryGetValue(p.Key, out DateTime seen) && seen == p.Value))
            {
                return;
            }

            written.Clear();
            foreach (KeyValuePair<string, DateTime> pair in fresh)
            {
                written[pair.Key] = pair.Value;
            }

            names.Clear();
            // The list is shown sorted without regard to case, while the keys stay case-sensitive.
            names.AddRange(fresh.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
            Version++;
        }

        private static Dictionary<string, DateTime> Read()
        {
            var fresh = new Dictionary<string, DateTime>(StringComparer.Ordinal);   // names may differ only by case
            try
            {
                if (!Directory.Exists(Folder))
                {
                    return fresh;                            // the library has never been saved to
                }

                foreach (string file in Directory.GetFiles(Folder, "*" + Extension, SearchOption.AllDirectories))
                {
                    // Only files whose extension is exactly .json, in any case, are kept.
                    if (string.Equals(Path.GetExtension(file), Extension, StringComparison.OrdinalIgnoreCase))
                    {
                        fresh[Relative(file)] = File.GetLastWriteTimeUtc(file);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Warn("Broadside blueprints folder could not be read: " + ex.Message);
            }
            return fresh;
        }

        /// <summary>
        /// This drops the folder, its separator and the extension. For example,
        /// Folder\boats\longship.json gives "boats/longship".
        /// </summary>
        private static string Relative(string file) =>
            file.Substring(Folder.Length + 1, file.Length - Folder.Length - 1 - Extension.Length)
                .Replace('\\', '/');
    }
}
