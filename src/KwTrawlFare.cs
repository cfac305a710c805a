namespace Broadside;

// Saved as its number.
public enum KwTrawlFare { None, Trawling, Slack, Lifting, Snagged, Full, NoFish }
