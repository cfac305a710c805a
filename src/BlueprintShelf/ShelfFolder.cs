using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BlueprintShelf;

/// <summary>
/// The files of one folder and its sub-folders with one extension, named relative to it;
/// only those the owner accepts are listed.
/// </summary>
public sealed class ShelfFolder
{
    private readonly string root;
    private readonly string extension;
    private readonly ShelfWords words;
    private readonly Func<string, bool> accept;
    private readonly Dictionary<string, DateTime> seen = new Dictionary<string, DateTime>();
    // What the owner said of each file, as it was written then.
    private readonly Dictionary<(string, DateTime), bool> judged = new Dictionary<(string, DateTime), bool>();
    private readonly List<string> names = new List<string>();

    public ShelfFolder(string root, string extension, ShelfWords words, Func<string, bool> accept)
    {
        this.root = root;
        this.extension = extension;
        this.words = words;
        this.accept = accept;
    }

    /// <summary>The folder was changed by anything other than the owner's own <see cref="Changed"/>.</summary>
    public event Action Edited;

    /// <summary>Goes up by one on every read that found the folder changed.</summary>
    internal int Version { get; private set; }

    /// <summary>Every accepted file, sorted.</summary>
    public IReadOnlyList<string> Names => names;

    /// <summary>The owner changed the folder: it is read again, without <see cref="Edited"/>.</summary>
    public void Changed() => Scan();

    /// <summary>Reads the folder again, telling <see cref="Edited"/> when it differs from the last read.</summary>
    internal void Poll()
    {
        if (Scan()) Edited?.Invoke();
    }

    internal string PathOf(string name) => Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)) + extension;

    internal string FolderOf(string name) => Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>The sub-folders of a folder, as names.</summary>
    internal IEnumerable<string> Folders(string folder)
    {
        string at = FolderOf(folder);
        if (!Directory.Exists(at)) return Array.Empty<string>();
        return Directory.GetDirectories(at).Select(d => ShelfPaths.Join(folder, Path.GetFileName(d)))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The accepted files right in a folder, or under it at any depth.</summary>
    internal IEnumerable<string> Files(string folder, bool deep) => names.Where(n =>
        deep ? folder.Length == 0 || n.StartsWith(folder + "/", StringComparison.Ordinal) : ShelfPaths.Parent(n) == folder);

    /// <summary>Writes a file into a folder; null when it went in, else what went wrong.</summary>
    internal string Write(string folder, string leaf, string text)
    {
        string name = ShelfPaths.Join(folder, leaf);
        try
        {
            Directory.CreateDirectory(FolderOf(folder));
            File.WriteAllText(PathOf(name), text);
            if (accept(name)) return null;
            File.Delete(PathOf(name));
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return e.Message;
        }
        return words["notblueprint", leaf];
    }

    /// <summary>Deletes a file, or a folder with everything in it.</summary>
    internal void Delete(string name, ShelfKind kind)
    {
        if (kind == ShelfKind.Folder) Directory.Delete(FolderOf(name), true);
        else File.Delete(PathOf(name));
    }

    internal void Rename(string name, ShelfKind kind, string leaf)
    {
        string to = ShelfPaths.Join(ShelfPaths.Parent(name), leaf);
        if (kind == ShelfKind.Folder) Directory.Move(FolderOf(name), FolderOf(to));
        else File.Move(PathOf(name), PathOf(to));
    }

    private bool Scan()
    {
        var now = new Dictionary<string, DateTime>();
        if (Directory.Exists(root))
            foreach (string file in Directory.GetFiles(root, "*" + extension, SearchOption.AllDirectories))
            {
                string name = Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/');
                now[name.Substring(0, name.Length - extension.Length)] = File.GetLastWriteTimeUtc(file);
            }
        if (now.Count == seen.Count && now.All(p => seen.TryGetValue(p.Key, out DateTime at) && at == p.Value)) return false;
        seen.Clear();
        names.Clear();
        foreach (KeyValuePair<string, DateTime> file in now)
        {
            seen[file.Key] = file.Value;
            if (!judged.TryGetValue((file.Key, file.Value), out bool good))
                judged[(file.Key, file.Value)] = good = accept(file.Key);
            if (good) names.Add(file.Key);
        }
        names.Sort(StringComparer.OrdinalIgnoreCase);
        Version++;
        return true;
    }
}
