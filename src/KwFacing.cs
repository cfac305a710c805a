/*
 * Names the five things a part can face, with Open first.
 */
namespace Broadside;

public enum KwFacing { Open, Water, Path, Heart, Slip }
