/*
 * Flag marks that a cell can carry together, each one its own bit.
 */
using System;

namespace Broadside;

[Flags]
public enum KwCellMark
{
    None = 0, Path = 1, Lane = 2, Access = 4, Clear = 8, Open = 16, Band = 32, Edge = 64, Tip = 128,
    Shore = 256, WaterEdge = 512, Cover = 1024, Wall = 2048, Wood = 4096, Paint = 8192
}
