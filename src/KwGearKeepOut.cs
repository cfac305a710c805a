/*
 * Builds one box per wall opening in posed space and tests points against it with a margin. Of
 * appends a box for every opening of every wall, and Holds measures a point along the box's along,
 * up and out axes.
 */
using System.Collections.Generic;using UnityEngine;
namespace Broadside;
internal readonly struct KwGearKeepOut
{
    const float Spare=0.05f,Window=0.3f,Swing=0.1f;
    public Vector3 Middle{get;}public Vector3 Along{get;}public Vector3 Up{get;}public Vector3 Out{get;}
    public float HalfAlong{get;}public float HalfUp{get;}public float In{get;}
    KwGearKeepOut(Vector3 middle,Vector3 along,Vector3 up,Vector3 outward,float halfAlong,float halfUp,float inward)
    {Middle=middle;Along=along;Up=up;Out=outward;HalfAlong=halfAlong;HalfUp=halfUp;In=inward;}
    public bool Holds(Vector3 p,float margin)
    {
        var at=p-Middle;float out_=Vector3.Dot(at,Out);
        return Mathf.Abs(Vector3.Dot(at,Along))<=HalfAlong+margin
            &&Mathf.Abs(Vector3.Dot(at,Up))<=HalfUp+margin
            &&out_<=Spare+margin&&out_>=-(In+margin);
    }
    public static void Of(KwGearPose pose,List<KwOpeningWall> walls,List<KwGearKeepOut> into)
    {
        foreach(var wall in walls)foreach(var door in wall.Openings)into.Add(One(pose,wall.Surface,door));
    }
    static KwGearKeepOut One(KwGearPose pose,KwOpeningSurface s,KwOpening o)
    {
        float a=KwOpeningFrames.Width(o.Frame).Item1+Spare;
        var point=s.Fit(o,new Vector2(o.U,o.Sill+o.Height/2));
        var middle=s.Point(point.x,point.y,0);
        // Inward depth is wall thickness plus door width and Swing for doorways, or Window
        // otherwise; a 0.9 door reaches thickness plus 1.0.
        float reach=s.Thick+(o.IsDoorway?o.Width+Swing:Window);
        return new KwGearKeepOut(
            pose.Out(middle),Turned(pose,s.Along(point.x,point.y)),Turned(pose,s.Up(point.x,point.y)),
            Turned(pose,s.Out(point.x,point.y)),o.Width/2+a,o.Height/2+a,reach);
    }
    static Vector3 Turned(KwGearPose pose,Vector3 way)
    {
        // Subtracting the mapped origin cancels any offset that pose.Out applies, leaving a unit
        // direction.
        return (pose.Out(way)-pose.Out(Vector3.zero)).normalized;
    }
}
