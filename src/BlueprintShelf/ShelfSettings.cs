using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace BlueprintShelf;

/// <summary>What one shelf is called, where its files are and what its window offers.</summary>
public sealed class ShelfSettings
{
    public string Name;
    /// <summary>The window's canvas, beside the game's inventory.</summary>
    public string CanvasName;
    /// <summary>Starts the name of every call the shelf sends, so each shelf has its own.</summary>
    public string RpcPrefix;
    /// <summary>The shared pool's folder, under the server's configuration folder.</summary>
    public string PoolFolder;
    public string Extension;
    public ShelfFolder Files;
    public ShelfWords Words;
    public ManualLogSource Log;
    /// <summary>The icon a row of a kind shows, or null for none.</summary>
    public Func<ShelfKind, Sprite> Icon;
    /// <summary>The owner's buttons, in their order.</summary>
    public List<ShelfButton> Buttons;
}

public enum ShelfKind
{
    File,
    Folder
}

/// <summary>A button of the window: its label, whether it can be pressed now, and what it does.</summary>
public sealed class ShelfButton
{
    public ShelfButton(string label, Func<bool> enabled, Action click)
    {
        Label = label;
        Enabled = enabled;
        Click = click;
    }

    public string Label { get; }
    public Func<bool> Enabled { get; }
    public Action Click { get; }
}

/// <summary>Names on the shelf: relative, with "/" between levels and no extension.</summary>
public static class ShelfPaths
{
    public static string Leaf(string name) => name.Substring(name.LastIndexOf('/') + 1);

    public static string Join(string folder, string leaf) => string.IsNullOrEmpty(folder) ? leaf : folder + "/" + leaf;

    /// <summary>The folder a name is in, "" at the top.</summary>
    public static string Parent(string name) => name.LastIndexOf('/') < 0 ? "" : name.Substring(0, name.LastIndexOf('/'));
}

/// <summary>The window's words; "$1" and "$2" take the values given.</summary>
public sealed class ShelfWords
{
    private static readonly Dictionary<string, string> Plain = new Dictionary<string, string>
    {
        ["share"] = "Share >", ["take"] = "< Take", ["delete"] = "Delete", ["rename"] = "Rename $1 to",
        ["close"] = "Close", ["yes"] = "Yes", ["no"] = "No", ["up"] = "..",
    };

    private readonly Dictionary<string, string> words;

    private ShelfWords(Dictionary<string, string> words) => this.words = words;

    /// <summary>The English words, with the owner's own put over them.</summary>
    public static ShelfWords English(Dictionary<string, string> own)
    {
        var all = new Dictionary<string, string>(Plain);
        foreach (KeyValuePair<string, string> word in own) all[word.Key] = word.Value;
        return new ShelfWords(all);
    }

    public string this[string key, params object[] values]
    {
        get
        {
            string text = words.TryGetValue(key, out string found) ? found : key;
            for (int i = 0; i < values.Length; i++) text = text.Replace("$" + (i + 1), values[i]?.ToString());
            return text;
        }
    }
}

/// <summary>Asks for a line of text in the game's own text box.</summary>
public static class ShelfPrompt
{
    private sealed class Answer : TextReceiver
    {
        public string Initial;
        public Action<string> Done;
        public string GetText() => Initial;
        public void SetText(string text) => Done(text);
    }

    /// <summary>False when the game's text box is not there to ask with.</summary>
    public static bool Ask(string title, string initial, int limit, Action<string> done)
    {
        if (TextInput.instance == null) return false;
        TextInput.instance.RequestText(new Answer { Initial = initial, Done = done }, title, limit);
        return true;
    }
}
