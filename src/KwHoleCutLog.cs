using System;

namespace Broadside
{
/// <summary>
/// What cutting a hull look for its holes costs, written out once the look's
/// last waiting part is done rather than once a frame, and only when the whole
/// stretch took longer than <see cref="Slow"/>.
/// </summary>
internal sealed class KwHoleCutLog
{
    private const double Slow = 8d; // Milliseconds, off the main thread and on it together.
    private int meshes, frames; // Meshes cut, and frames the stretch ran over.
    private long away, main; // Stopwatch ticks off the main thread and on it, converted only when written out.
    private long frame, most; // This frame's ticks, and the costliest single frame of the stretch.

    public void Start()
    {
        meshes = 0;
        frames = 0;
        away = main = 0L;
        frame = most = 0L;
    }

    /// <summary>
    /// On-main ticks, counted both to the stretch and to this frame.
    /// </summary>
    public void Step(long ticks) { main += ticks; frame += ticks; }

    /// <summary>
    /// The ticks handed in from TakeAway are the ones counted as off the main thread.
    /// </summary>
    public void Cut(long ticks) { meshes++; away += ticks; }

    public void Frame(bool end)
    {
        // Taken before frame is reset, so the costliest frame survives.
        most = Math.Max(most, frame);
        frames++;
        frame = 0;
        double ran = Ms(away), did = Ms(main);
        // Both times are added together: 5 ms off and 4 ms on makes 9, over the 8 ms limit, so it
        // is logged.
        if (end && ran + did > Slow)
            Log.Info($"Broadside: {meshes} of a ship's hull meshes cut again for its holes in {ran:0.0} ms off the main thread and {did:0.0} ms on it, over {frames} frames (at most {Ms(most):0.0} ms in one)");
    }

    /// <summary>
    /// For example, at a Frequency of 10,000,000, 25,000 ticks come to 2.5 ms.
    /// </summary>
    private static double Ms(long ticks) => ticks * 1000d / System.Diagnostics.Stopwatch.Frequency;
}
}
