/*
 * Turns a KwRudderGear's corner chain into meshes. Runs gives one KwGearRun per straight leg, and
 * Fixed gives the static hangers, brackets, bushes and collars. The legs start with a vertical
 * drop of Stand from above the wheel to the last corner, then walk the corners back to the first,
 * where the chain ends in a pinion. End trims each shaft at both ends for the flange or bevel it
 * builds at the joint with the neighbouring leg.
 */
using System.Collections.Generic;using UnityEngine;
namespace Broadside;
public sealed class KwGearRun
{
    public KwGearRun(Vector3 from,Vector3 way,Dictionary<KwLook,MeshBuilder> parts){From=from;Way=way;Parts=parts;}
    public Vector3 From{get;}
    public Vector3 Way{get;}
    public Dictionary<KwLook,MeshBuilder> Parts{get;}
}
public static class KwGearParts
{
    const float Coupling=20f,Stand=0.3f;
    public static List<KwGearRun> Runs(KwRudderGear gear,KwRudderTier tier)
    {
        var legs=Legs(gear);
        var runs=new List<KwGearRun>(legs.Count);
        for(int i=0;i<legs.Count;i+=1)runs.Add(Run(legs,i,tier));
        return runs;
    }
    public static Dictionary<KwLook,MeshBuilder> Fixed(KwRudderGear gear,KwRudderTier tier)
    {
        // Fixed parts pivot at the origin, while each run's builders pivot at its own From.
        var parts=Looks(tier,Vector3.zero);
        var corners=gear.Corners;
        foreach(var hanger in gear.Hangers)
        {
            var at=new Vector3(hanger.x,hanger.y,hanger.z);
            // A hanger's w holds its top height, and its shaft direction comes from the nearest
            // corner segment.
            KwGearFittings.Hanger(parts[tier.Wood],parts[tier.Fitting],at,Way(corners,at),hanger.w);
        }
        foreach(var rest in gear.Brackets)KwGearFittings.Bracket(parts[tier.Wood],parts[tier.Fitting],rest.At,new Vector3(rest.Reach.x,rest.Reach.y,0));
        Floors(parts[tier.Fitting],corners);
        KwGearFittings.Bush(parts[tier.Fitting],corners[corners.Length-1],gear.Wheel.z);
        return parts;
    }
    static void Floors(MeshBuilder fitting,Vector3[] c)
    {
        for(int i=0;i+1<c.Length;i+=1)
        {
            var way=c[i+1]-c[i];
            // Only rising, near-vertical segments, with a rise of at least Stand and horizontal
            // spread of at most 0.01, get a bush and collar 0.24 above their lower corner.
            if(way.z<Stand)continue;
            if(new Vector2(way.x,way.y).magnitude>0.01f)continue;
            float floor=c[i].z+0.24f;
            KwGearFittings.Bush(fitting,c[i],floor);
            KwGearFittings.Collar(fitting,new Vector3(c[i].x,c[i].y,floor));
        }
    }
    static List<(Vector3 From,Vector3 To)> Legs(KwRudderGear gear)
    {
        var c=gear.Corners;
        var post=c[c.Length-1];
        var legs=new List<(Vector3,Vector3)>{(new Vector3(post.x,post.y,gear.Wheel.z+Stand),post)};
        for(int i=c.Length-1;i>0;i-=1)legs.Add((c[i],c[i-1]));
        return legs;
    }
    static KwGearRun Run(List<(Vector3 From,Vector3 To)> legs,int i,KwRudderTier tier)
    {
        var (from,to)=legs[i];
        var way=(to-from).normalized;
        var parts=Looks(tier,from);
        var wood=parts[tier.Wood];var fitting=parts[tier.Fitting];
        float start=i==0?0:End(wood,fitting,from,way,-Way(legs,i-1),false);
        // Pinion returns -0.06, so the last shaft runs 0.06 past its corner instead of being
        // trimmed.
        float end=i==legs.Count-1?Pinion(wood,fitting,to,way):End(wood,fitting,to,-way,Way(legs,i+1),true);
        KwGearFittings.Shaft(wood,fitting,from+way*start,to-way*end);
        return new KwGearRun(from,way,parts);
    }
    static float End(MeshBuilder wood,MeshBuilder fitting,Vector3 corner,Vector3 axis,Vector3 toward,bool lead)
    {
        // Legs within Coupling degrees of straight meet at a flange with a 0.004 trim.
        if(180-Vector3.Angle(axis,toward)<Coupling){KwGearShapes.Flange(wood,fitting,corner,axis);return 0.004f;}
        KwGearShapes.Bevel(wood,fitting,corner,axis,toward,lead);
        float half=Vector3.Angle(axis,toward)*Mathf.Deg2Rad/2f;
        // The trim shrinks as the joint opens: at 90 degrees half is 45 degrees and the trim is
        // 0.075 - 0.02·0.707 ≈ 0.061.
        return 0.075f/Mathf.Tan(half)-0.02f*Mathf.Cos(half);
    }
    static float Pinion(MeshBuilder wood,MeshBuilder fitting,Vector3 at,Vector3 way)
    {
        KwGearShapes.Pinion(wood,fitting,at,way);
        const float reach=0.06f;return-reach;
    }
    static Vector3 Way(List<(Vector3 From,Vector3 To)> legs,int i)
    {
        return (legs[i].To-legs[i].From).normalized;
    }
    static Vector3 Way(Vector3[] c,Vector3 at)
    {
        int index=0;float best=float.MaxValue;
        for(int i=0;i+1<c.Length;i+=1)
        {
            var seg=c[i+1]-c[i];
            // The projection is clamped to the segment, the max guards zero-length segments, and
            // ties keep the earlier segment.
            float along=Mathf.Clamp01(Vector3.Dot(at-c[i],seg)/Mathf.Max(seg.sqrMagnitude,1e-6f));
            float reach=(c[i]+seg*along-at).sqrMagnitude;
            if(reach<best){best=reach;index=i;}
        }
        return (c[index+1]-c[index]).normalized;
    }
    static Dictionary<KwLook,MeshBuilder> Looks(KwRudderTier tier,Vector3 pivot)
    {
        return new Dictionary<KwLook,MeshBuilder>{[tier.Wood]=new MeshBuilder(pivot),[tier.Fitting]=new MeshBuilder(pivot)};
    }
}
