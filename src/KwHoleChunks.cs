/*
 * Merges hull piece meshes into combined meshes, each with a single material and at most about
 * Most vertices, then destroys the source meshes. Pack groups indices by material, orders each
 * group by the float key and fills chunks greedily. Combine merges each chunk with its matrices
 * into one submesh.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
namespace Broadside
{
public static class KwHoleChunks
{
    /// <summary>
    /// This is the vertex budget for one chunk; a single larger piece still gets a chunk of its
    /// own.
    /// </summary>
    public const int Most = 32000;
    public static List<List<int>> Pack<T>(List<(T, int, float)> looks)
    {
        var pieces = new List<List<int>>();
        foreach (var same in Enumerable.Range(0, looks.Count).GroupBy(i => looks[i].Item1))
        {
            var chunk = new List<int>();
            var had = 0;
            foreach (var i in same.OrderBy(i => looks[i].Item3))
            {
                // A chunk closes only when it is non-empty. For example, vertex counts 20000,
                // 15000 and 10000 give the chunks [20000] and [15000, 10000].
                if (chunk.Count > 0 && had + looks[i].Item2 > Most)
                {
                    pieces.Add(chunk);
                    had = 0;
                    chunk = new();
                }
                chunk.Add(i);
                had += looks[i].Item2;
            }
            pieces.Add(chunk);
        }
        return pieces;
    }
    public static List<(Material, Mesh)> Combine(
        List<(KwBpPiece, Material, Mesh, Matrix4x4)> made)
    {
        var list = new List<(Material, Mesh)>();
        var keep = made.ConvertAll(m => (m.Item2, m.Item3.vertexCount, m.Item1.Position.z));
        foreach (var piece in Pack(keep))
        {
            var sum = piece.Sum(i => made[i].Item3.vertexCount);
            var mesh = new Mesh { name = "KW_ship_hull", indexFormat =
                sum > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
            mesh.CombineMeshes(piece.Select(i => new CombineInstance
                { mesh = made[i].Item3, transform = made[i].Item4 }).ToArray(), true, true);
            mesh.RecalculateBounds();
            list.Add((made[piece[0]].Item2, mesh));
        }
        // Every source mesh is destroyed, because the combined meshes hold their own copies of the
        // data.
        foreach (var m in made) Object.Destroy(m.Item3);
        return list;
    }
}
}
