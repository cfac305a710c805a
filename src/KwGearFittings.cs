/*
 * Appends the wood and iron pieces of a shaft line to caller-supplied MeshBuilders, with z as up.
 * Each public method combines Solid boxes and logs with KwRound rings and, for most fittings, the
 * private Plate's bolted square plate. Nothing is stored; a call only adds geometry to the
 * builders passed in.
 */
using UnityEngine;
namespace Broadside;
public static class KwGearFittings
{
    /// <summary>
    /// Half-size of a bracket plate; KwGearRisers uses the same value to test that a plate's
    /// corners are backed.
    /// </summary>
    public const float BracketPlate=0.065f;
    const float Block=0.035f;
    const float Ring=0.012f;
    static readonly Vector3 Up=new Vector3(0,0,1);
    public static void Shaft(MeshBuilder wood,MeshBuilder fitting,Vector3 a,Vector3 c)
    {
        Solid.Log(wood,a,c,0.032f,10);
        var axis=(c-a).normalized;
        // Shafts shorter than 0.2 get no rings, since each ring sits 0.05 in from an end.
        if((c-a).magnitude<0.2f)return;
        foreach(var end in new[]{a+axis*0.05f,c-axis*0.05f})KwRound.Ring(fitting,end,axis,0.034f,0.006f,10,3);
    }
    public static void Hanger(MeshBuilder wood,MeshBuilder fitting,Vector3 at,Vector3 way,float top)
    {
        // The block spans heights from back, which clears the shaft's 0.032 radius plus ring
        // thickness, to 0.08 below top; it is 2×Block across the shaft and 0.056 along it.
        float bottom=top-0.08f,back=at.z+0.032f+Ring;
        Vector3 across=Vector3.Cross(Up,way).normalized*Block,outward=way*0.028f,c=new Vector3(at.x,at.y,0);
        Solid.Hexa(wood,new[]{c-across-outward+Up*back,c-across+outward+Up*back,c+across+outward+Up*back,c+across-outward+Up*back,c-across-outward+Up*bottom,c-across+outward+Up*bottom,c+across+outward+Up*bottom,c+across-outward+Up*bottom});
        KwRound.Ring(fitting,at,way,0.044f,Ring,12,4);
        Plate(fitting,new Vector3(at.x,at.y,bottom),-Up,0.075f);
        // One strap per side runs from beside the ring to 0.04 past back, narrowing from 0.044 to
        // 0.039 off centre.
        foreach(var s in new[]{1f,-1f})Solid.Log(fitting,at+across.normalized*s*0.044f,new Vector3(at.x,at.y,back+0.04f)+across.normalized*s*0.039f,0.006f,5);
    }
    public static void PostBearings(MeshBuilder fitting,KwRudderKit kit)
    {
        var shaft=KwGearTrain.PinionAt(kit.Tier,kit.Fit,kit.Lay);
        // One bearing on each post face; the sign of the x offset turns each plate outward.
        foreach(var x in new[]{-0.004f,kit.Fit.PostDepth+0.004f})
        {
            var face=new Vector3(x,shaft.y,shaft.z);
            var away=Vector3.right*Mathf.Sign(x);
            Plate(fitting,face,away,BracketPlate);KwRound.Ring(fitting,face+away*Ring,Vector3.right,0.044f,Ring,12,4);
        }
    }
    public static void Bush(MeshBuilder fitting,Vector3 under,float top)
    {
        var bottom=new Vector3(under.x,under.y,top-0.08f);
        Plate(fitting,bottom,-Up,0.08f);KwRound.Ring(fitting,bottom-Up*0.025f,Up,0.044f,Ring,12,4);
    }
    public static void Bracket(MeshBuilder wood,MeshBuilder fitting,Vector3 at,Vector3 reach)
    {
        var axis=reach.normalized;
        var across=Vector3.Cross(Up,axis)*Block;var rise=Up*Block;
        var root=at+axis*0.044f;var tip=at+reach;
        Solid.Hexa(wood,new[]{root-across-rise,tip-across-rise,tip+across-rise,root+across-rise,root-across+rise,tip-across+rise,tip+across+rise,root+across+rise});
        KwRound.Ring(fitting,at,Up,0.044f,Ring,12,4);Plate(fitting,tip-axis*0.006f,-axis,BracketPlate);
    }
    public static void Collar(MeshBuilder fitting,Vector3 top)
    {
        Plate(fitting,top,Up,0.07f);KwRound.Ring(fitting,top+Up*0.025f,Up,0.044f,Ring,12,4);
    }
    static void Plate(MeshBuilder fitting,Vector3 at,Vector3 normal,float half)
    {
        // u and v span the face, each of length half; lift is half the plate's 0.012 thickness.
        var u=KwGearTrain.Square(normal)*half;var v=Vector3.Cross(normal,u.normalized)*half;var lift=normal*0.006f;
        Solid.Hexa(fitting,new[]{at-u-v-lift,at+u-v-lift,at+u+v-lift,at-u+v-lift,at-u-v+lift,at+u-v+lift,at+u+v+lift,at-u+v+lift});
        // Bolt heads sit three quarters of the way to each corner and stand 0.0084 proud of the
        // outer face.
        foreach(var a in new[]{1f,-1f})foreach(var b in new[]{1f,-1f})Solid.Log(fitting,at+(u*a+v*b)*0.75f+lift,at+(u*a+v*b)*0.75f+lift*2.4f,0.008f,6);
    }
}
