/*
 * Flag set of placement preferences; None is zero and the rest are separate bits.
 */
using System;

namespace Broadside;

[Flags]
public enum KwLike
{
    None = 0, Yard = 1, BackToWall = 2, Dry = 4, Wet = 8, Central = 16, Outskirts = 32, Quay = 64, Path = 128,
    High = 256, Entrance = 512
}
