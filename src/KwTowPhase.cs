/*
 * Names three tow phases, None, StepIn and Holding, as a plain enum.
 */
namespace Broadside;

public enum KwTowPhase { None, StepIn, Holding }
