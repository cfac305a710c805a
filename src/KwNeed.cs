/*
 * Flag set of placement needs; None is zero and the rest are separate bits.
 */
using System;

namespace Broadside;

[Flags]
public enum KwNeed { None = 0, Land = 1, WaterFront = 2, NearWater = 4, Quay = 8, Slip = 16, PathFront = 32 }
