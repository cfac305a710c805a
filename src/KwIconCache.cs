/*
 * Loads and stores piece icons as small raw RGBA files. Find first looks for a gzip-compressed
 * copy embedded in the assembly, then for a file in the cache folder. Keep writes a file and
 * removes older files for the same name. A file's name joins a cleaned piece name with a hash of
 * the source text, so changed source misses the old file. Settle moves files out of subfolders
 * into the top folder once.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;
namespace Broadside {
    public static class KwIconCache {
        public const int Look = 1;
        private const int Magic = 0x3149574B;
        private const string Carried = "Broadside.icons.";
        /// <summary>
        /// settled stops Settle from repeating, and warned limits the write-failure warning to one.
        /// </summary>
        private static bool settled, warned;
        private static string Folder => Path.Combine(Paths.CachePath, "Broadside.Icons");
        public static Sprite Find(string name, string source) {
            string file = FileName(name, source);
            Sprite bundled = CarriedIcon(file, name);
            if (bundled != null) return bundled;
            try {
                Settle();
                string path = Path.Combine(Folder, file);
                return File.Exists(path) ? Decode(File.ReadAllBytes(path), name) : null;
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return null; }
        }
        // The icons the mod already knows how to draw, compressed and kept inside its own file.
        private static Sprite CarriedIcon(string file, string name) {
            using (Stream stream = typeof(KwIconCache).Assembly.GetManifestResourceStream(Carried + file)) {
                if (stream == null) return null;
                using (var zip = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress))
                using (var raw = new MemoryStream()) { zip.CopyTo(raw); return Decode(raw.ToArray(), name); }
            }
        }
        public static void Keep(string name, string source, Color32[] pixels, int size) {
            try {
                Settle();
                Directory.CreateDirectory(Folder);
                // Deletes every cached file for this name whatever its hash, so at most one
                // remains per name.
                foreach (string other in Directory.GetFiles(Folder, Safe(name) + "@*.icon")) File.Delete(other);
                File.WriteAllBytes(Path.Combine(Folder, FileName(name, source)), Encode(pixels, size));
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                if (!warned) Log.Warn("Broadside: icons could not be kept in " + Folder + " (" + e.Message + "); they are rendered each launch.");
                warned = true;
            }
        }
        private static void Settle() {
            // settled is set only once the folder exists, so a missing folder is checked again on
            // the next call.
            if (settled || !Directory.Exists(Folder)) return;
            settled = true;
            foreach (string folder in Directory.GetDirectories(Folder)) {
                foreach (string file in Directory.GetFiles(folder, "*.icon")) {
                    string to = Path.Combine(Folder, Path.GetFileName(file));
                    // A file already in the top folder wins; the subfolder is deleted either way.
                    if (!File.Exists(to)) File.Move(file, to);
                }
                Directory.Delete(folder, true);
            }
        }
        private static string FileName(string name, string source) {
            // A null source hashes the same as an empty one.
            return Safe(name) + "@" + Hash(source ?? "") + ".icon";
        }
        private static string Safe(string name) {
            var chars = name.ToCharArray();
            // "KW ship.1" becomes "KW_ship_1".
            for (int i = 0; i < chars.Length; i++) if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '_' && chars[i] != '-') chars[i] = '_';
            return new string(chars);
        }
        public static string Hash(string text) {
            // 64-bit FNV-1a over UTF-16 char values, written as 16 hex digits.
            ulong hash = 14695981039346656037UL;
            foreach (char c in text) hash = (hash ^ c) * 1099511628211UL;
            return hash.ToString("x16");
        }
        private static byte[] Encode(Color32[] pixels, int size) {
            // An 8-byte header, holding the marker and the side length, then 4 bytes per pixel.
            // The side length is not checked against the pixel count here.
            byte[] bytes = new byte[8 + pixels.Length * 4];
            BitConverter.GetBytes(Magic).CopyTo(bytes, 0);
            BitConverter.GetBytes(size).CopyTo(bytes, 4);
            for (int i = 0; i < pixels.Length; i++) {
                int at = 8 + i * 4;
                bytes[at] = pixels[i].r; bytes[at + 1] = pixels[i].g; bytes[at + 2] = pixels[i].b; bytes[at + 3] = pixels[i].a;
            }
            return bytes;
        }
        private static Sprite Decode(byte[] bytes, string name) {
            if (bytes.Length < 8 || BitConverter.ToInt32(bytes, 0) != Magic) return null;
            int size = BitConverter.ToInt32(bytes, 4);
            // The size must be 1–1024 and match the length exactly. A size of 64 needs 8 + 64 × 64
            // × 4 = 16392 bytes.
            if (size <= 0 || size > 1024 || bytes.Length != 8 + size * size * 4) return null;
            var pixels = new Color32[size * size];
            for (int i = 0; i < pixels.Length; i++) { int at = 8 + i * 4; pixels[i] = new Color32(bytes[at], bytes[at + 1], bytes[at + 2], bytes[at + 3]); }
            return KwIconPicture.Make(pixels, size, name);
        }
    }
}
