namespace Broadside;

// Saved as its number.
public enum KwRudderHelm { None, Tiller, Lines, Yoke, Gear }
