/*
 * Names four joints: foot, yaw, pitch and body.
 */
namespace Broadside;

public enum KwJoint { Foot, Yaw, Pitch, Body }
