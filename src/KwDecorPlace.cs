/*
 * Flag set of places decor may go, each one its own bit.
 */
using System;

namespace Broadside;

[Flags]
public enum KwDecorPlace { Ground = 1, Deck = 2, Shore = 4, Shallows = 8, Edge = 16, Wall = 32 }
