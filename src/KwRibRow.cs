using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// A row of ribs spread evenly over a keel's top points, leaving out points that already hold a rib.
public static class KwRibRow
{
    public static List<(Vector3 position, Quaternion rotation)> Spots(Piece keel, Quaternion turn, int count)
    {
        var tops = new List<Vector3>();
        foreach (Transform snap in keel.transform)
            if (snap.name == "Keel top" && snap.CompareTag("snappoint")) tops.Add(snap.position);
        Vector3 ahead = keel.transform.forward;
        tops.Sort((a, c) => Vector3.Dot(a, ahead).CompareTo(Vector3.Dot(c, ahead)));
        var spots = new List<(Vector3 position, Quaternion rotation)>();
        count = Mathf.Min(count, tops.Count);
        var near = new List<Piece>();
        for (int i = 0; i < count; i++)
        {
            // Both ends are used, and the rest shared out between them.
            Vector3 at = tops[count == 1 ? 0 : Mathf.RoundToInt(i * (tops.Count - 1f) / (count - 1))];
            near.Clear();
            Piece.GetAllPiecesInRadius(at, 0.1f, near);
            if (!near.Exists(p => p != null && Utils.GetPrefabName(p.gameObject) == "KW_gen_rib")) spots.Add((at, turn));
        }
        return spots;
    }
}
