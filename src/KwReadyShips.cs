namespace Broadside;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

/// The pack writes its own ready-made ships into the blueprint library and
/// its sails into the emblem folder, so the tools list them without anyone
/// filing a file. A record keeps the hash of what the pack last wrote, so a
/// file that still matches is left alone and one the pack had written
/// before is put back, without touching what anyone has kept next to it.
public static class KwReadyShips
{
    public const string Folder = "Ready-made", Record = ".installed";
    const string Ships = "Broadside.ships.", Sails = "Broadside.sails.";

    /// <summary>
    /// An existing file with one of these hashes is overwritten, even though the record does not
    /// name it.
    /// </summary>
    static readonly HashSet<string> Superseded = new HashSet<string> { "8d354775cd7bd0cd", "5004000eabb0d106" };

    public static void Install()
    {
        // With no graphics device, nothing is written.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        try
        {
            Write(Path.Combine(KwBpLibrary.Folder, Folder), Ships, true);
            Write(KwSailEmblems.Folder, Sails, false);
        }
        catch (Exception error) { Log.Warn("Broadside: the ready-made ships could not be written: " + error.Message); }
    }

    static void Write(string folder, string prefix, bool recorded)
    {
        Assembly own = Assembly.GetExecutingAssembly();
        Directory.CreateDirectory(folder);
        string record = Path.Combine(folder, Record);
        // Sails keep no record, so every run rewrites any missing sail and leaves differing ones
        // alone.
        Dictionary<string, string> done = recorded ? Read(record) : new Dictionary<string, string>();
        int placed = 0;
        foreach (string resource in own.GetManifestResourceNames())
        {
            string file = resource.StartsWith(prefix, StringComparison.Ordinal) ? resource.Substring(prefix.Length) : "";
            if (file.Length > 0 && Place(Bytes(own, resource), Path.Combine(folder, file), file, done)) placed++;
        }
        // Lines read "file|hash", or just the file when the hash is empty, marking a file that is
        // someone's own.
        if (recorded) File.WriteAllLines(record, done.Select(p => p.Value.Length == 0 ? p.Key : p.Key + "|" + p.Value));
        if (placed > 0) Log.Info($"Broadside: {placed} ready-made file(s) written to {folder}");
    }

    /// Keeping the copy is recorded as what it is, so a keeper is still
    /// upgraded once the copy underneath it is, while someone's own
    /// identical file is never mistaken for one.
    static bool Place(byte[] mine, string path, string file, Dictionary<string, string> done)
    {
        string hash = Hash(mine);
        bool kept = done.TryGetValue(file, out string last);
        // A recorded copy that is now gone stays gone.
        if (!File.Exists(path) && kept) return false;         // Someone deleted the copy for a reason
        if (File.Exists(path))
        {
            string was = Hash(File.ReadAllBytes(path));
            // A match is recorded as the pack's. A file differing from the last write and from
            // every superseded hash is left as it is.
            if (was == hash || (was != last && !Superseded.Contains(was)))
            {
                // An empty hash marks a file the pack never wrote; a kept edit keeps the last hash
                // the pack wrote.
                done[file] = was == hash ? hash : (kept ? last : "");
                return false;                                  // Someone's own
            }
        }
        // Reached when the file is missing and unrecorded, equals the last write, or is
        // superseded.
        File.WriteAllBytes(path, mine);
        done[file] = hash;
        return true;
    }

    static Dictionary<string, string> Read(string record)
    {
        var done = new Dictionary<string, string>();
        if (!File.Exists(record)) return done;
        foreach (string line in File.ReadAllLines(record))
        {
            int at = line.IndexOf('|');
            string file = at < 0 ? line : line.Substring(0, at);
            string was = at < 0 ? "" : line.Substring(at + 1);
            // For a repeated file name, the first non-empty hash wins.
            if (file.Length > 0 && (!done.TryGetValue(file, out string found) || found.Length == 0))
                done[file] = was;
        }
        return done;
    }

    /// 64-bit FNV-1a with the carriage returns left out, so a checkout that
    /// turns the line endings still reads as the file it is.
    public static string Hash(byte[] bytes)
    {
        // The standard FNV-1a 64-bit offset basis and prime.
        ulong hash = 14695981039346656037uL;
        foreach (byte b in bytes)
            if (b != 13) hash = (hash ^ b) * 1099511628211uL;
        return hash.ToString("x16");
    }

    static byte[] Bytes(Assembly own, string resource)
    {
        using Stream stream = own.GetManifestResourceStream(resource);
        using var plain = new MemoryStream();
        stream.CopyTo(plain);
        return plain.ToArray();
    }
}
