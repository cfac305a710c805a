/*
 * Names three tie kinds, Cleat, Deadeye and Eyebolt, as a plain enum.
 */
namespace Broadside;

public enum KwTieKind { Cleat, Deadeye, Eyebolt }
