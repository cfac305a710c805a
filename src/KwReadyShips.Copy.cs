using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace Broadside {
    // Two kits ship inside the mod: the ready-made ships and the vessel signs. Copied into the watched folders on start,
    // before the kits are made, so they show up like any other file.
    // A copy never overwrites a file that is there, so editing them lasts a restart; for the
    // ships the copies made are recorded, so one the player removed does not come back.
    public static class KwReadyShips {
        public const string Folder = "Ready-made";
        public const string Record = ".installed";
        private const string Ships = "Broadside.ships.";
        private const string Sails = "Broadside.sails.";

        // Skipped where nothing is drawn; a failure is logged and does not stop the start.
        public static void Install() {
            // A null graphics device means a headless server, which has no use for the files.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) { return; }
            try {
                // A failure writing the ships stops the signs from being written too, since both
                // are in the same try.
                Write(Path.Combine(KwBpLibrary.Folder, Folder), Ships, true);
                Write(KwSailEmblems.Folder, Sails, false);
            } catch (Exception error) { Log.Warn("Broadside: the ready-made ships could not be written: " + error.Message); }
        }

        private static void Write(string folder, string prefix, bool recorded) {
            Assembly own = Assembly.GetExecutingAssembly();
            Directory.CreateDirectory(folder);
            string recordPath = Path.Combine(folder, Record);
            // The names copied before, so a removed one is not copied again.
            HashSet<string> copied = recorded && File.Exists(recordPath)
                ? new HashSet<string>(File.ReadAllLines(recordPath)) : new HashSet<string>();
            int written = 0;
            foreach (string resource in own.GetManifestResourceNames()) {
                // Resources without the prefix read as an empty name and are skipped.
                string name = resource.StartsWith(prefix, StringComparison.Ordinal) ? resource.Substring(prefix.Length) : "";
                // Add is false for a name already recorded, so it is never copied again, even if
                // the player deleted the file.
                if (name.Length == 0 || !copied.Add(name)) { continue; }
                string path = Path.Combine(folder, name);
                // An existing file is left as the player has it, but its name is still recorded.
                if (!File.Exists(path)) { Copy(own, resource, path); written++; }
            }
            // Written every start, with the names copied before kept, so the record only ever
            // grows.
            if (recorded) { File.WriteAllLines(recordPath, copied); }
            if (written > 0) { Log.Info($"Broadside: {written} ready-made file(s) written to {folder}"); }
        }

        private static void Copy(Assembly own, string resource, string path) {
            using (Stream content = own.GetManifestResourceStream(resource)) {
                using (FileStream file = File.Create(path)) { content.CopyTo(file); }
            }
        }
    }

}
