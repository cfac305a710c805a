using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// A waterline's mesh data: its points, their colours and its triangles.
public sealed class KwWaterlineDraw
{
    public List<Vector3> Points { get; } = new List<Vector3>();
    public List<Color> Colors { get; } = new List<Color>();
    public List<int> Triangles { get; } = new List<int>();
    public bool Empty => Triangles.Count == 0;
}
