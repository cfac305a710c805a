using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Everything a single item needs: its recipe, its text and its mesh,
/// which belong together because they are the same thing to the player.
/// </summary>
public sealed class KwItemDef
{
    public KwItemDef(string name, string label, int tier)
    {
        Name = name;
        Label = label;
        Tier = tier;
    }

    public string Name { get; }

    public string Label { get; }

    public int Tier { get; }

    /// <summary>
    /// Defaults to empty text so an unset description is never null.
    /// </summary>
    public string Description { get; set; } = "";

    /// <summary>The item this one borrows its prefab from.</summary>
    public string Base { get; set; } = "Coal";

    public ItemDrop.ItemData.ItemType Type { get; set; } = ItemDrop.ItemData.ItemType.Material;

    public int Stack { get; set; } = 50;

    public int Value { get; set; }

    public float Weight { get; set; } = 1;

    public bool Teleports { get; set; } = true;

    /// <summary>The crafting station.</summary>
    public string Station { get; set; }

    public int StationLevel { get; set; } = 1;

    /// <summary>
    /// Ingredients and their counts; Amount is how many items one craft yields.
    /// </summary>
    public List<(string Item, int Amount)> Cost { get; } = new List<(string Item, int Amount)>();

    public int Amount { get; set; } = 1;

    public string AmmoType { get; set; } = "";

    public List<(KwLook Look, Action<MeshBuilder> Shape)> Parts { get; } = new List<(KwLook Look, Action<MeshBuilder> Shape)>();

    /// <summary>Runs over the finished item.</summary>
    public Action<GameObject> Finish { get; set; }

    /// <summary>Adds a shape drawn in the given look.</summary>
    public KwItemDef Part(KwLook look, Action<MeshBuilder> shape)
    {
        Parts.Add((look, shape));
        return this;
    }
}
