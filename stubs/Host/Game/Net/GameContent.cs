// Stand-in for the game's own content and start-up: the network, item database, console and screens, with plain prefabs of what the plug-in asks for by name.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Build runs once and fills the world in an order the code depends on. It first creates an
/// inactive holder for prefabs, plus an inactive scene and item database. Items come from the Items
/// table and are registered before any piece, because each piece's cost looks up the Wood item.
/// Next come pieces, effects, shots, ships, the cart, blasts and the items themselves, and every
/// piece with a cost joins the hammer's table. Only then are the database and scene switched on, so
/// they wake with full lists. The bare screen singletons come last. AddPrefab relies on Holder,
/// Scene and Database, so it works only after Build.
/// </summary>
public static class GameContent
{
    // Items: prefab name, item type, stack size, weight, and a material name the plug-in borrows (or null).
    public static readonly (string Name, ItemDrop.ItemData.ItemType Type, int Stack, float Weight, string Material)[] Items =
    {
        ("Wood", ItemDrop.ItemData.ItemType.Material, 50, 2f, null),
        ("FineWood", ItemDrop.ItemData.ItemType.Material, 50, 2f, null),
        ("RoundLog", ItemDrop.ItemData.ItemType.Material, 50, 2f, null),
        ("ElderBark", ItemDrop.ItemData.ItemType.Material, 50, 2f, "wood_pile"),
        ("YggdrasilWood", ItemDrop.ItemData.ItemType.Material, 50, 2f, "Shoot_Stack_mat"),
        ("Blackwood", ItemDrop.ItemData.ItemType.Material, 50, 2f, null),
        ("Stone", ItemDrop.ItemData.ItemType.Material, 50, 2f, "stone"),
        ("Grausten", ItemDrop.ItemData.ItemType.Material, 50, 2f, null),
        ("Resin", ItemDrop.ItemData.ItemType.Material, 50, 0.3f, null),
        ("Tar", ItemDrop.ItemData.ItemType.Material, 50, 1f, null),
        ("Coal", ItemDrop.ItemData.ItemType.Material, 50, 1f, "coal"),
        ("LeatherScraps", ItemDrop.ItemData.ItemType.Material, 50, 0.5f, "leatherscraps"),
        ("DeerHide", ItemDrop.ItemData.ItemType.Material, 50, 1f, null),
        ("LinenThread", ItemDrop.ItemData.ItemType.Material, 50, 0.2f, "thread"),
        ("Bronze", ItemDrop.ItemData.ItemType.Material, 30, 10f, null),
        ("BronzeNails", ItemDrop.ItemData.ItemType.Material, 100, 0.1f, null),
        ("Iron", ItemDrop.ItemData.ItemType.Material, 30, 10f, null),
        ("IronNails", ItemDrop.ItemData.ItemType.Material, 100, 0.1f, null),
        ("Silver", ItemDrop.ItemData.ItemType.Material, 30, 10f, null),
        ("BlackMetal", ItemDrop.ItemData.ItemType.Material, 30, 10f, null),
        ("FlametalNew", ItemDrop.ItemData.ItemType.Material, 30, 10f, null),
        ("SurtlingCore", ItemDrop.ItemData.ItemType.Material, 50, 1f, null),
        ("Eitr", ItemDrop.ItemData.ItemType.Material, 50, 1f, "eitr"),
        ("Catapult_ammo", ItemDrop.ItemData.ItemType.AmmoNonEquipable, 20, 10f, null),
        ("Hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f, null),
        ("ShieldWood", ItemDrop.ItemData.ItemType.Shield, 1, 4f, null),
        ("Fish1", ItemDrop.ItemData.ItemType.Fish, 1, 1f, null), ("Fish2", ItemDrop.ItemData.ItemType.Fish, 1, 1f, null),
        ("Fish3", ItemDrop.ItemData.ItemType.Fish, 1, 1f, null), ("Fish5", ItemDrop.ItemData.ItemType.Fish, 1, 1f, null),
        ("Fish6", ItemDrop.ItemData.ItemType.Fish, 1, 1f, null), ("Fish7", ItemDrop.ItemData.ItemType.Fish, 1, 1f, null),
        ("Fish8", ItemDrop.ItemData.ItemType.Fish, 1, 1f, null), ("Fish9", ItemDrop.ItemData.ItemType.Fish, 1, 1f, null),
        ("Fish10", ItemDrop.ItemData.ItemType.Fish, 1, 1f, null), ("Fish11", ItemDrop.ItemData.ItemType.Fish, 1, 1f, null),
        ("Fish12", ItemDrop.ItemData.ItemType.Fish, 1, 1f, null),
    };

    // Pieces: prefab name, health, material type, build cost in wood, and a material name the plug-in borrows (or null).
    public static readonly (string Name, float Health, WearNTear.MaterialType Type, int Wood, string Material)[] Pieces =
    {
        ("wood_floor", 400f, WearNTear.MaterialType.Wood, 1, "wood"),
        ("wood_wall_log", 500f, WearNTear.MaterialType.Wood, 2, "logwall"),
        ("wood_door", 400f, WearNTear.MaterialType.Wood, 4, "door_wood"),
        ("darkwood_gate", 1000f, WearNTear.MaterialType.HardWood, 8, "DarkWood_mat"),
        ("darkwood_beam", 1000f, WearNTear.MaterialType.HardWood, 2, "DarkWood_mat"),
        ("ashwood_wall_2x2", 1500f, WearNTear.MaterialType.HardWood, 4, "AshWood_mat"),
        ("iron_wall_2x2", 1500f, WearNTear.MaterialType.Iron, 4, "metalwall"),
        ("Piece_flametal_pillar", 2000f, WearNTear.MaterialType.Iron, 4, "flametalbeam_mat"),
        ("piece_workbench", 400f, WearNTear.MaterialType.Wood, 10, "wood"),
        ("forge", 1000f, WearNTear.MaterialType.Stone, 4, "stone"),
        ("blackforge", 1000f, WearNTear.MaterialType.Stone, 4, "stone"),
        ("piece_table", 400f, WearNTear.MaterialType.Wood, 4, "Table_Mat"),
        ("piece_throne01", 400f, WearNTear.MaterialType.Wood, 8, "RavenThrone_Mat"),
        ("piece_chest_wood", 400f, WearNTear.MaterialType.Wood, 10, "woodchest"),
        ("piece_chest", 800f, WearNTear.MaterialType.Wood, 10, "woodchest"),
        ("CargoCrate", 200f, WearNTear.MaterialType.Wood, 4, "woodchest"),
        ("sign", 200f, WearNTear.MaterialType.Wood, 1, "wood"),
        ("itemstand", 200f, WearNTear.MaterialType.Wood, 1, "wood"),
        ("piece_banner", 200f, WearNTear.MaterialType.Wood, 2, "banner"),
        ("piece_banner01", 200f, WearNTear.MaterialType.Wood, 2, "banner"),
        ("piece_banner11", 200f, WearNTear.MaterialType.Wood, 2, "banner"),
        ("piece_walltorch", 200f, WearNTear.MaterialType.Wood, 1, "wood"),
        ("piece_cauldron", 400f, WearNTear.MaterialType.Iron, 4, "cauldron"),
        ("piece_brazierfloor01", 400f, WearNTear.MaterialType.Iron, 4, "brazier"),
        ("fire_pit", 200f, WearNTear.MaterialType.Stone, 5, "stone"),
        ("bed", 400f, WearNTear.MaterialType.Wood, 8, "wood"),
        ("wood_pile", 200f, WearNTear.MaterialType.Wood, 10, "wood_pile"),
        ("bar_bronze_stack", 400f, WearNTear.MaterialType.Iron, 0, "bronze"),
        ("bar_silver_stack", 400f, WearNTear.MaterialType.Iron, 0, "silverbar"),
        ("bar_blackmetal_stack", 400f, WearNTear.MaterialType.Iron, 0, "blackmetal"),
    };

    // Effects and sounds looked up by name: each is a plain object with a networked view.
    public static readonly string[] Effects =
    {
        "sfx_wood_break", "sfx_build_hammer_wood", "sfx_ship_destroyed", "sfx_fishingrod_linebreak", "sfx_darkwood_door_open",
        "sfx_branch_break", "sfx_metal_blocked", "sfx_fader_bell", "sfx_bombdynamite_explosion", "vfx_WaterImpact_Raft",
        "vfx_Destroyed_Karve", "fx_turret_fire", "fx_siegebomb_explosion", "fx_dynamite_explosion", "fx_Torch_Basic",
    };

    // Flying shots and the blasts they leave, with the component the plug-in copies from each.
    public static readonly string[] Projectiles = { "Catapult_Ammo_Projectile" };
    public static readonly string[] Blasts = { "Catapult_Ammo_Projectile_AOE", "siegebomb_explosion" };

    // The game's boats, each copied by the plug-in or read for its hull and sail materials.
    public static readonly string[] Ships = { "Karve", "VikingShip" };

    public static GameObject Holder;
    public static ZNetScene Scene;
    public static ObjectDB Database;

    // Builds the world objects in the order the game wakes them: network, scene with its prefabs, item database, screens, console.
    public static void Build()
    {
        Holder = new GameObject("_GameContent");
        Holder.SetActive(false);

        new GameObject("_ZNet").AddComponent<ZNet>();

        var sceneObject = new GameObject("_ZNetScene");
        sceneObject.SetActive(false);
        Scene = sceneObject.AddComponent<ZNetScene>();
        var dbObject = new GameObject("_ObjectDB");
        dbObject.SetActive(false);
        Database = dbObject.AddComponent<ObjectDB>();

        var hammerTable = Prefab("_HammerPieceTable").AddComponent<PieceTable>();
        foreach (var item in Items) Database.m_items.Add(MakeItem(item.Name, item.Type, item.Stack, item.Weight, item.Material));
        foreach (GameObject item in Database.m_items)
            if (item.name == "Hammer") item.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammerTable;
        Database.UpdateRegisters();

        foreach (var piece in Pieces) Scene.m_prefabs.Add(MakePiece(piece.Name, piece.Health, piece.Type, piece.Wood, piece.Material));
        foreach (string effect in Effects) Scene.m_prefabs.Add(MakeEffect(effect));
        foreach (string shot in Projectiles)
        {
            GameObject prefab = MakeEffect(shot);
            prefab.AddComponent<Rigidbody>();
            prefab.AddComponent<Projectile>();
            Scene.m_prefabs.Add(prefab);
        }
        foreach (string ship in Ships) Scene.m_prefabs.Add(MakeShip(ship));
        Scene.m_prefabs.Add(MakeCart());
        foreach (string blast in Blasts)
        {
            GameObject prefab = MakeEffect(blast);
            prefab.AddComponent<Aoe>();
            Scene.m_prefabs.Add(prefab);
        }
        Scene.m_prefabs.AddRange(Database.m_items);
        foreach (GameObject prefab in Scene.m_prefabs)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null && piece.m_resources.Length > 0) hammerTable.m_pieces.Add(prefab);
        }

        dbObject.SetActive(true);
        sceneObject.SetActive(true);

        new GameObject("_Hud").AddComponent<Hud>().m_rootObject = new GameObject("_HudRoot");
        Hud.instance.m_hoverName = new GameObject("_HoverName").AddComponent<TMPro.TextMeshProUGUI>();
        Hud.instance.m_buildUi = new GameObject("_BuildUi").AddComponent<BuildUi>();
        Hud.instance.m_pieceDescription = new GameObject("_PieceDescription", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>();
        new GameObject("_MessageHud").AddComponent<MessageHud>();
        // The key hints' keyboard line the plug-in copies: its words and its key box.
        Transform line = Part(Part(Part(new GameObject("_KeyHints").AddComponent<KeyHints>().transform, "CombatHints").transform, "Keyboard").transform, "PrimaryAttack").transform;
        Part(line, "Text").AddComponent<TMPro.TextMeshProUGUI>();
        Part(Part(line, "key_bkg").transform, "Key").AddComponent<TMPro.TextMeshProUGUI>();
        new GameObject("_Minimap").AddComponent<Minimap>();
        var menuRoot = new GameObject("_MenuRoot");
        menuRoot.SetActive(false);
        new GameObject("_Menu").AddComponent<Menu>().m_root = menuRoot;
        new GameObject("_TextInput").AddComponent<TextInput>();
        var inventory = new GameObject("_InventoryGui").AddComponent<InventoryGui>();
        inventory.transform.SetParent(new GameObject("_GuiRoot", typeof(RectTransform)).transform, false);
        inventory.m_crafting = new GameObject("Crafting", typeof(RectTransform)).GetComponent<RectTransform>();
        inventory.m_crafting.SetParent(inventory.transform, false);
        new GameObject("topic", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>().transform.SetParent(inventory.m_crafting, false);
        inventory.m_craftButton = new GameObject("CraftButton", typeof(RectTransform)).AddComponent<UnityEngine.UI.Button>();
        inventory.m_craftButton.transform.SetParent(inventory.m_crafting, false);
        Hud.instance.m_buildUi.m_searchField = new GameObject("SearchField", typeof(RectTransform)).AddComponent<TMPro.TMP_InputField>();
        new GameObject("_Chat").AddComponent<Chat>();
        new GameObject("_Console").AddComponent<Console>();
    }

    // Adds a prefab to the scene (and the item database when it is an item), as made elsewhere.
    public static void AddPrefab(GameObject prefab)
    {
        prefab.transform.SetParent(Holder.transform, false);
        if (!Scene.m_prefabs.Contains(prefab)) Scene.m_prefabs.Add(prefab);
        Scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        if (prefab.GetComponent<ItemDrop>() != null && !Database.m_items.Contains(prefab))
        {
            Database.m_items.Add(prefab);
            Database.m_itemByHash[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    // A prefab object under the inactive holder, so nothing on it wakes until it is copied into the world.
    public static GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(Holder.transform, false);
        return prefab;
    }

    // A drawn part named as the game's pieces name theirs, wearing a piece-shader material of the given name.
    private static GameObject Look(GameObject prefab, string material)
    {
        string part = prefab.name == "piece_workbench" ? "high" : material;
        var look = new GameObject(part);
        look.transform.SetParent(prefab.transform, false);
        look.AddComponent<MeshFilter>();
        var renderer = look.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = material };
        look.AddComponent<BoxCollider>();
        return look;
    }

    private static GameObject MakeItem(string name, ItemDrop.ItemData.ItemType type, int stack, float weight, string material)
    {
        GameObject prefab = Prefab(name);
        prefab.AddComponent<ZNetView>().m_persistent = true;
        prefab.AddComponent<Rigidbody>();
        var drop = prefab.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_description = shared.m_name + "_description";
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        shared.m_weight = weight;
        shared.m_icons = new[] { Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero) };
        drop.m_itemData.m_dropPrefab = prefab;
        if (type == ItemDrop.ItemData.ItemType.Fish) prefab.AddComponent<Fish>();
        if (material != null) Look(prefab, material);
        // What an item stand or hook shows of a shield.
        if (type == ItemDrop.ItemData.ItemType.Shield) Part(prefab.transform, "attach");
        return prefab;
    }

    private static GameObject MakePiece(string name, float health, WearNTear.MaterialType type, int wood, string material)
    {
        GameObject prefab = Prefab(name);
        prefab.layer = LayerMask.NameToLayer("piece");
        prefab.AddComponent<ZNetView>().m_persistent = true;
        var piece = prefab.AddComponent<Piece>();
        piece.m_name = "$piece_" + name.ToLowerInvariant();
        piece.m_description = piece.m_name + "_description";
        piece.m_category = Piece.PieceCategory.Misc;
        GameObject woodItem = Database.GetItemPrefab("Wood");
        piece.m_resources = wood > 0
            ? new[] { new Piece.Requirement { m_resItem = woodItem.GetComponent<ItemDrop>(), m_amount = wood, m_recover = true } }
            : new Piece.Requirement[0];
        var wear = prefab.AddComponent<WearNTear>();
        wear.m_health = health;
        wear.m_materialType = type;
        wear.m_new = Look(prefab, material);
        if (name == "piece_workbench" || name == "forge" || name == "blackforge")
            prefab.AddComponent<CraftingStation>().m_name = "$piece_" + name;
        if (name.Contains("chest") || name == "CargoCrate") prefab.AddComponent<Container>().m_name = piece.m_name;
        if (name == "sign")
        {
            var canvas = new GameObject("Canvas", typeof(RectTransform)).AddComponent<Canvas>();
            canvas.transform.SetParent(prefab.transform, false);
            var text = new GameObject("Text", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>();
            text.transform.SetParent(canvas.transform, false);
            prefab.AddComponent<Sign>().m_textWidget = text;
        }
        if (name.Contains("door") || name.Contains("gate")) prefab.AddComponent<Door>();
        if (name == "bed") prefab.AddComponent<Bed>();
        if (name == "itemstand") prefab.AddComponent<ItemStand>();
        if (name == "fire_pit" || name.Contains("brazier") || name.Contains("torch")) prefab.AddComponent<Fireplace>();
        // The fire pit's lit fire (a flame's light) and the cauldron's steam, which the plug-in copies; the brazier's lit fire, which it moves, and its coal.
        if (name == "fire_pit") prefab.GetComponent<Fireplace>().m_enabledObjectHigh = Child(Child(prefab, "_enabled_high"), "flame").AddComponent<Light>().transform.parent.gameObject;
        if (name.Contains("brazier")) prefab.GetComponent<Fireplace>().m_enabledObject = Child(Child(prefab, "_enabled"), "flame").AddComponent<Light>().transform.parent.gameObject;
        if (name.Contains("brazier")) prefab.GetComponent<Fireplace>().m_fuelItem = Database.GetItemPrefab("Coal").GetComponent<ItemDrop>();
        if (name == "piece_cauldron") Child(Child(prefab, "HaveFire"), "steam");
        return prefab;
    }

    // The cart: a body with a bed 0.52 m up, its store, pulled by whoever uses it.
    private static GameObject MakeCart()
    {
        GameObject prefab = Prefab("Cart");
        prefab.layer = LayerMask.NameToLayer("vehicle");
        prefab.AddComponent<ZNetView>().m_persistent = true;
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<ZSyncTransform>();
        var bed = Child(prefab, "bed").AddComponent<BoxCollider>();
        bed.gameObject.layer = prefab.layer;
        (bed.center, bed.size) = (new Vector3(0f, 0.47f, -0.017f), new Vector3(1.406f, 0.107f, 1.939f));
        var store = Child(prefab, "Container").AddComponent<Container>();
        (store.m_name, store.m_width, store.m_height) = ("$piece_cart", 6, 3);
        store.m_wagon = prefab.AddComponent<Vagon>();
        return prefab;
    }

    // A boat: body, hull holder with its planks and sail, helm, ladder, chest, onboard trigger and float collider.
    private static GameObject MakeShip(string name)
    {
        GameObject prefab = Prefab(name);
        prefab.layer = LayerMask.NameToLayer("vehicle");
        prefab.AddComponent<ZNetView>().m_persistent = true;
        prefab.AddComponent<Rigidbody>();
        var piece = prefab.AddComponent<Piece>();
        piece.m_name = "$ship_" + name.ToLowerInvariant();
        piece.m_waterPiece = true;
        prefab.AddComponent<WearNTear>().m_health = 1000f;
        prefab.AddComponent<Ship>();
        prefab.AddComponent<ZSyncTransform>();
        prefab.AddComponent<StaticTarget>();
        GameObject hull = Part(prefab.transform, "ship");
        hull.layer = prefab.layer;
        Look(Part(hull.transform, "visual_new"), "shipplanks").name = "hull";
        Look(Part(hull.transform, "mast"), "sail_white");
        GameObject helm = Part(Part(prefab.transform, "interactive").transform, "controlls");
        helm.AddComponent<BoxCollider>();
        helm.AddComponent<ShipControlls>().m_attachPoint = Part(helm.transform, "attachpoint").transform;
        GameObject ladder = Part(prefab.transform.Find("interactive"), "ladder");
        ladder.AddComponent<BoxCollider>();
        ladder.AddComponent<Ladder>().m_targetPos = Part(prefab.transform.Find("interactive"), "ladder_TargetPoint").transform;
        Part(prefab.transform, "piece_chest").AddComponent<Container>();
        GameObject onboard = Part(prefab.transform, "OnboardTrigger");
        onboard.AddComponent<BoxCollider>().isTrigger = true;
        onboard.layer = LayerMask.NameToLayer("Ignore Raycast");
        Part(prefab.transform, "FloatCollider").AddComponent<BoxCollider>().gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");
        return prefab;
    }

    private static GameObject Part(Transform parent, string name)
    {
        var part = new GameObject(name);
        part.transform.SetParent(parent, false);
        return part;
    }

    private static GameObject MakeEffect(string name)
    {
        GameObject prefab = Prefab(name);
        prefab.AddComponent<ZNetView>();
        if (name.StartsWith("sfx_")) prefab.AddComponent<ZSFX>();
        return prefab;
    }

}
