/*
 * Names the materials a look can take, from planks to unwrapped.
 */
namespace Broadside;

public enum KwLook { Planks, FineWood, DarkWood, CarvedWood, Ashwood, Yggdrasil, Bark, Resin, Linen, Leather, Iron, Bronze, Silver, BlackMetal, Flametal, Eitr, Ember, Coal, Unwrapped }
