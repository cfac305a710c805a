// Stand-in for the Unity engine's RectInt: plain math, written from what the plug-in calls.
namespace UnityEngine;

public struct RectInt
{
    public int x, y, width, height;

    public RectInt(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }

    public int xMin => x;
    public int yMin => y;
    public int xMax => x + width;
    public int yMax => y + height;
}
