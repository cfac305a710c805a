using System;
using System.IO;
using System.Linq;
using Broadside;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Broadside.Tests;

/// <summary>Launches ships as the player does: a saved blueprint's hammer entry placed on the water.</summary>
public static class Launched
{
    /// <summary>Places the ready-made Skiff on the water at a point and steps frames until it is built.</summary>
    public static GameObject Ship(Vector3 at) => Ship(at, "Skiff");

    /// <summary>Places the blueprint whose library name ends with the given name, at a point at sea (z > 0).</summary>
    public static GameObject Ship(Vector3 at, string blueprint)
    {
        // The library looks at its folder every two seconds, so a file just written may take that long to show.
        for (int i = 0; i < 50 && !KwBpLibrary.Names().Any(n => n.EndsWith(blueprint, StringComparison.Ordinal)); i++)
            System.Threading.Thread.Sleep(100);
        Player player = Startup.Player;
        PieceTable table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        // Taking the build mode lists the library's files on the hammer.
        player.SetPlaceMode(table);
        Piece held = player.GetSelectedPiece();
        Piece entry = table.m_pieces.Select(p => p.GetComponent<Piece>())
            .First(p => KwBpEntries.IsEntry(p.gameObject) && p.m_name.EndsWith(blueprint, StringComparison.Ordinal));
        Assert(player.SetSelectedPiece(entry), "the entry could not be selected");

        // The aim: the player stands 4 m to the side of the point and looks at the water surface there.
        at.y = ZoneSystem.instance.m_waterLevel;
        player.transform.position = at - Vector3.right * 4f;
        Transform eye = GameCamera.instance.transform;
        eye.SetPositionAndRotation(player.m_eye.position, Quaternion.LookRotation(at - player.m_eye.position));
        var before = Object.FindObjectsByType<KwShipBody>(FindObjectsSortMode.None);
        bool free = player.m_noPlacementCost;
        player.m_noPlacementCost = true;
        try { Assert(player.TryPlacePiece(entry), "placement refused: " + KwBpWater.Reason); }
        finally
        {
            player.m_noPlacementCost = free;
            // The piece held before goes back in hand, so no ship ghost follows the aim afterwards.
            if (held != null) player.SetSelectedPiece(held);
        }

        KwShipBody body = Object.FindObjectsByType<KwShipBody>(FindObjectsSortMode.None).Except(before).Single();
        for (int i = 0; i < 200 && !body.Built; i++) EngineLoop.Step();
        Assert(body.Built, "the ship's build stages did not finish");
        return body.gameObject;
    }

    /// <summary>Writes a blueprint to the library folder; a changed file is waited for until the library's next look.</summary>
    public static void Save(KwBlueprint blueprint)
    {
        string path = KwBpLibrary.PathOf(blueprint.Name), text = KwBpFile.Write(blueprint);
        // A changed file is only seen at the library's next look, two seconds on.
        if (!File.Exists(path) || File.ReadAllText(path) != text)
        {
            File.WriteAllText(path, text);
            System.Threading.Thread.Sleep(2100);
        }
    }

    private static void Assert(bool ok, string why)
    {
        if (!ok) throw new InvalidOperationException("Launched.Ship: " + why);
    }
}
