/*
 * Carries the shared pool over the game's routed RPCs, each call name starting with a prefix from
 * the settings. Clients send List, Share, Take and Remove requests, and the server, as IsServer
 * reports it, answers by reading and writing files under a folder in the BepInEx config path.
 * Requests are ZPackages holding a count followed by strings. Answers come back as Pool, Got and
 * Said calls, whose handlers end the wait, store the listing, write taken files into the shelf's
 * current folder or show a message. Ask starts a five-second wait, and Tick, driven by the shelf,
 * reports once if no answer comes in time.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BlueprintShelf;

/// <summary>
/// The shared pool: files the server keeps in one part per player, listed, shared into, taken
/// from and removed from over the shelf's calls.
/// </summary>
internal sealed class ShelfPool
{
    // The most files one player may keep in the pool.
    private const int Most = 50;
    // Seconds to wait for the server before saying it did not answer.
    private const float Patience = 5f;

    private readonly ShelfSettings settings;
    private readonly Shelf shelf;
    /// <summary>
    /// The Time.time by which an answer is due; zero means nothing is awaited.
    /// </summary>
    private float waiting;

    public ShelfPool(ShelfSettings settings, Shelf shelf)
    {
        this.settings = settings;
        this.shelf = shelf;
    }

    /// <summary>What the pool holds, as the server last told: "part/leaf".</summary>
    public List<string> Names { get; } = new List<string>();

    private string Root => Path.Combine(BepInEx.Paths.ConfigPath, settings.PoolFolder);

    /// <summary>
    /// Prefix 'bs' makes 'bs_List', so shelves with different prefixes never hear each other's
    /// calls.
    /// </summary>
    private string Call(string what) => settings.RpcPrefix + "_" + what;

    public void Register(ZRoutedRpc rpc)
    {
        // Every peer registers both halves; the Serve handlers then act only on the server.
        Serve(rpc, "List", (sender, _) => List(sender));
        Serve(rpc, "Share", Share);
        Serve(rpc, "Take", Take);
        Serve(rpc, "Remove", Remove);
        Hear(rpc, "Pool", Listed);
        Hear(rpc, "Got", Got);
        Hear(rpc, "Said", (_, package) => shelf.Say(package.ReadString()));
    }

    private void Serve(ZRoutedRpc rpc, string what, System.Action<long, ZPackage> serve) =>
        rpc.Register<ZPackage>(Call(what), (sender, package) => PatchGuard.Guard.Run(settings.Name, () =>
        {
            // Requests that reach a peer other than the server are ignored.
            if (ZNet.instance != null && ZNet.instance.IsServer()) serve(sender, package);
        }));

    private void Hear(ZRoutedRpc rpc, string what, System.Action<long, ZPackage> hear) =>
        rpc.Register<ZPackage>(Call(what), (sender, package) => PatchGuard.Guard.Run(settings.Name, () =>
        {
            // Any answer ends the wait, even a Said message.
            waiting = 0f;
            hear(sender, package);
        }));

    /// <summary>Sends a call to the server, and starts waiting for its answer.</summary>
    public void Ask(string what, ZPackage package)
    {
        // Without a routed RPC instance, nothing is sent and no wait starts.
        if (ZRoutedRpc.instance == null) return;
        waiting = Time.time + Patience;
        ZRoutedRpc.instance.InvokeRoutedRPC(Call(what), package);
    }

    /// <summary>Says so once the server has kept the shelf waiting too long.</summary>
    public void Tick()
    {
        // Reports only once, because waiting is zeroed before the message.
        if (waiting <= 0f || Time.time < waiting) return;
        waiting = 0f;
        shelf.Say(settings.Words["noanswer"]);
    }

    public void Share(string part, IEnumerable<string> names)
    {
        // Layout is the count, the part, then a leaf and its text for each file, the order in
        // which the server's Share reads them.
        var package = Package(names.Count());
        package.Write(part);
        foreach (string name in names)
        {
            package.Write(ShelfPaths.Leaf(name));
            package.Write(File.ReadAllText(settings.Files.PathOf(name)));
        }
        Ask("Share", package);
    }

    public void Take(IEnumerable<string> names) => Ask("Take", Pack(names));

    public void Remove(string part, IEnumerable<string> names)
    {
        // Names go first and the part last, matching the order the server's Remove reads them
        // back.
        var package = Pack(names);
        package.Write(part);
        Ask("Remove", package);
    }

    private static ZPackage Package(int count)
    {
        var package = new ZPackage();
        package.Write(count);
        return package;
    }

    private static ZPackage Pack(IEnumerable<string> names)
    {
        var package = Package(names.Count());
        foreach (string name in names) package.Write(name);
        return package;
    }

    private static List<string> Read(ZPackage package)
    {
        var names = new List<string>();
        // Reads the count, then that many strings; a count of zero or less gives an empty list.
        for (int i = package.ReadInt(); i > 0; i--) names.Add(package.ReadString());
        return names;
    }

    // Server side. Names from a player are sanded to one plain level each, so none leaves the pool.
    private static string Plain(string name) => Regex.Replace(name ?? "", @"[^A-Za-z0-9 _-]", "_").Trim();

    /// <summary>
    /// Maps 'part/leaf' to Root/part/leaf plus the extension, with each level sanded: 'a.b/c d'
    /// becomes Root/a_b/c d with the extension.
    /// </summary>
    private string PathOf(string name) =>
        Path.Combine(Root, Plain(ShelfPaths.Parent(name)), Plain(ShelfPaths.Leaf(name)) + settings.Extension);

    /// <summary>
    /// Lists every pool file as 'parent folder/file name', sorted ignoring case; a missing root
    /// gives an empty list.
    /// </summary>
    private List<string> All() => !Directory.Exists(Root) ? new List<string>()
        : Directory.GetFiles(Root, "*" + settings.Extension, SearchOption.AllDirectories)
            .Select(f => Path.GetFileName(Path.GetDirectoryName(f)) + "/" + Path.GetFileNameWithoutExtension(f))
            .OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase).ToList();

    private void List(long sender)
    {
        List<string> all = All();
        // Sends the listing only to the peer that asked.
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, Call("Pool"), Pack(all));
    }

    private void Say(long sender, string text)
    {
        var package = new ZPackage();
        package.Write(text);
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, Call("Said"), package);
    }

    private void Share(long sender, ZPackage package)
    {
        int count = package.ReadInt();
        string part = Plain(package.ReadString());
        // held counts the part's existing files, so the Most limit applies to each part
        // separately.
        int held = All().Count(n => ShelfPaths.Parent(n) == part), shared = 0;
        for (int i = 0; i < count; i++)
        {
            string leaf = package.ReadString(), text = package.ReadString(), at = PathOf(ShelfPaths.Join(part, leaf));
            // A new file beyond the limit is refused with a 'full' message, while overwriting an
            // existing file adds nothing to the count. With 49 held and three new files, the first
            // is written and the other two are refused.
            if (!File.Exists(at) && held >= Most)
            {
                Say(sender, settings.Words["full", leaf, Most]);
                continue;
            }
            if (!File.Exists(at)) held++;
            Directory.CreateDirectory(Path.GetDirectoryName(at));
            File.WriteAllText(at, text);
            shared++;
        }
        // Reports how many files were written, then sends a fresh listing so the client redraws.
        Say(sender, settings.Words["shared", shared]);
        List(sender);
    }

    private void Take(long sender, ZPackage package)
    {
        // Names with no file on the server are left out without a message; the answer's count
        // covers only the files found.
        var found = Read(package).Where(n => File.Exists(PathOf(n))).ToList();
        var answer = Package(found.Count);
        foreach (string name in found)
        {
            answer.Write(ShelfPaths.Leaf(name));
            answer.Write(File.ReadAllText(PathOf(name)));
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, Call("Got"), answer);
    }

    private void Remove(long sender, ZPackage package)
    {
        List<string> names = Read(package);
        string part = Plain(package.ReadString());
        int gone = 0;
        foreach (string name in names)
        {
            // Only names whose sanded part equals the stated part are deleted; each other name
            // gets its own 'onlyown' message.
            if (Plain(ShelfPaths.Parent(name)) != part)
            {
                Say(sender, settings.Words["onlyown"]);
                continue;
            }
            File.Delete(PathOf(name));
            gone++;
        }
        // A message is sent only when something was deleted; the fresh listing is sent either way.
        if (gone > 0) Say(sender, settings.Words["removed", Shelf.Label(names), gone]);
        List(sender);
    }

    // Client side.
    private void Listed(long sender, ZPackage package)
    {
        // Replaces the whole listing with what the server sent.
        Names.Clear();
        Names.AddRange(Read(package));
        shelf.Redraw();
    }

    private void Got(long sender, ZPackage package)
    {
        int took = 0, failed = 0;
        for (int i = package.ReadInt(); i > 0; i--)
        {
            string leaf = package.ReadString(), text = package.ReadString();
            // Each file is written into the folder the own list shows now; Write returns null on
            // success, otherwise an error text.
            string error = settings.Files.Write(shelf.Folder, leaf, text);
            if (error == null) took++;
            else
            {
                failed++;
                shelf.Say(error);
            }
        }
        // Polls so the new files appear, then shows one summary: the failure count if any failed,
        // otherwise the taken count and the folder label.
        settings.Files.Poll();
        shelf.Say(failed > 0 ? settings.Words["nottaken", failed] : settings.Words["took", took, shelf.FolderLabel]);
        shelf.Redraw();
    }
}
