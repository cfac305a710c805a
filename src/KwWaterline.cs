namespace Broadside;

/// A ship's waterline in its own frame: the height the water stands at each point along it.
public sealed class KwWaterline
{
    public KwWaterline(float level) => Level = level;

    public float Level { get; }

    /// Level along the whole length while the ship floats upright and untrimmed.
    public float At(float z) => Level;
}
