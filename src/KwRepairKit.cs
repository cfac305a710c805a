using HarmonyLib;
using UnityEngine;

namespace Broadside;

/// <summary>
/// The item for a hole. It is a copy of the game's fine wood, made at a workbench, ten to a stack and
/// 2 kg each.
/// </summary>
public static class KwRepairKit {
    public const string Name = "KW_RepairKit_Wood";
    public const string Label = "Wooden Repair Kit";

    public const string Description =
        "Boards, pegs and pine resin to stop a hole in a ship's hull. Aim at the hole and press the use "
        + "key: the sea stops coming in through it until the hole is mended with the hammer at a workbench.";

    const string Base = "FineWood";
    const int Stack = 10;
    const float Weight = 2f;


    /// <summary>Set once the prefab exists, so it is not made twice.</summary>
    public static GameObject Prefab { get; private set; }

    public static void Install(Harmony harmony) {
        BundlePrefabs.NetPrefabs.OnSceneAwake(harmony, (ZNetScene scene) =>
            PatchGuard.Guard.Run("Broadside repair kit", () => Build(scene, harmony)));
    }

    static void Build(ZNetScene scene, Harmony harmony) {
        // Prefab is kept across scene loads, so only the first scene copies fine wood; later
        // scenes register the same prefab again.
        if (Prefab is null) Prefab = Make(scene);
        // When fine wood is missing, Make leaves Prefab null and every later scene tries once
        // more.
        if (Prefab == null) return;

        BundlePrefabs.NetPrefabs.Register(scene, Prefab);
        BundlePrefabs.ItemPrefabs.Register(harmony, Prefab);
        KwRepairKitRecipe.Install(ObjectDB.instance);
    }

    static GameObject Make(ZNetScene scene) {
        GameObject wood = scene.GetPrefab(Base);
        if (wood == null || wood.GetComponent<ItemDrop>() == null) {
            Log.Warn("Broadside: the game's FineWood was not found; no Wooden Repair Kit.");
            return null;
        }
        GameObject kit = BundlePrefabs.PrefabBench.Copy(wood, Name);
        var item = kit.GetComponent<ItemDrop>();
        // The copy still points at fine wood as its drop prefab; without this, dropping a kit
        // would spawn fine wood.
        item.m_itemData.m_dropPrefab = kit;
        Shared(item.m_itemData.m_shared);
        KwRepairKitLook.Wear(kit, wood);
        return kit;
    }

    static void Shared(ItemDrop.ItemData.SharedData shared) {
        shared.m_name = Label;
        shared.m_description = Description;
        shared.m_maxStackSize = Stack;
        shared.m_weight = Weight;
        // A kit is worth nothing to a trader.
        shared.m_value = 0;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        shared.m_teleportable = true;         // it is a cure, not a structure; carry it home fine
    }

    /// <summary>How many the player is carrying.</summary>
    public static int Count(Player player) =>
        player.GetInventory().CountItems(Label, -1, true);          // by name: matching the prefab through our own clone is unproven

    /// <summary>Uses one. False when there is not one to use.</summary>
    public static bool Take(Player player) {
        // Checking first keeps RemoveItem from being asked for a kit the player does not hold.
        if (Count(player) <= 0) return false;
        player.GetInventory().RemoveItem(Label, 1);
        return true;
    }
}
