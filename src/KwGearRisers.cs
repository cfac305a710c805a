/*
 * Proposes vertical riser spots in room i of a KwGearRooms chain and places wall brackets along a
 * chosen riser. For gathers candidates at the preferred point, in rows near the back wall and at
 * stations along each side wall, and returns them sorted by Score, lowest first. Each candidate
 * must pass Climbs. Brackets probes each height for the nearest wall in a fan of directions.
 */
using System.Collections.Generic;using UnityEngine;
namespace Broadside;
internal readonly struct KwGearRiser
{
    public KwGearRiser(Vector3 foot,float head,Vector3 wall,float score){Foot=foot;HeadZ=head;Wall=wall;Score=score;}
    public Vector3 Foot{get;}
    public float HeadZ{get;}
    public Vector3 Wall{get;}
    public float Score{get;}
    public Vector3 Head=>new Vector3(Foot.x,Foot.y,HeadZ);
}
internal static class KwGearRisers
{
    public const float Margin=0.12f,Spacing=1.2f;
    const float Lane=0.1f,Step=0.05f,Hug=0.28f,Off=0.6f,SideStep=0.1f,SideFar=2.5f,SideApart=0.3f,SideIn=0.5f,Reach=0.8f,Turn=5f;
    const int Kept=6,SideKept=3;
    public static List<KwGearRiser> For(KwGearRooms rooms,int i,Vector2 prefer,System.Func<float,float,float?> foot)
    {
        var found=new List<KwGearRiser>();
        if(i>0)Straight(rooms,i,prefer,foot,found);
        Back(rooms,i,prefer,foot,found);
        foreach(bool left in new[]{true,false})Side(rooms,i,left,foot,found);
        // Straight's score of -1 sorts ahead of every other score; side scores start at 10, so
        // they rank behind back-wall candidates unless those carry large offsets.
        found.Sort((a,b)=>a.Score.CompareTo(b.Score));
        return found;
    }
    static void Back(KwGearRooms rooms,int i,Vector2 prefer,System.Func<float,float,float?> foot,List<KwGearRiser> found)
    {
        var room=rooms.Chain[i];
        float top=room.Reach(true,0.4f),bottom=room.Reach(false,0.4f);
        var rows=new List<float>();
        for(float y=-bottom+Margin;y<=top-Margin;y+=Lane)rows.Add(y);
        float at=room.Plan(prefer.x,prefer.y).y;
        if(at>-bottom+Margin&&at<top-Margin)rows.Add(at);
        rows.Sort((a,b)=>Mathf.Abs(room.Point(0,a,0).y-prefer.y).CompareTo(Mathf.Abs(room.Point(0,b,0).y-prefer.y)));
        int kept=0;
        foreach(float y in rows)
        {
            float off=Off*Mathf.Abs(room.Point(0,y,0).y-prefer.y);
            // Rows are sorted by distance from the preferred y, and each score is at least its
            // off, so once Kept are found and off passes the worst kept score, no later row can
            // enter.
            if(kept>=Kept&&off>found[found.Count-1].Score)break;
            var riser=Hugging(rooms,i,y,prefer,foot,off);
            if(riser.HasValue){Keep(found,riser.Value);kept+=1;}
        }
    }
    static KwGearRiser? Hugging(KwGearRooms rooms,int i,float y,Vector2 prefer,System.Func<float,float,float?> foot,float off)
    {
        var room=rooms.Chain[i];
        // The first spot from 0.15 to 0.4 off the back wall that has a floor and passes Climbs
        // wins; the 0.401 bound lets float drift still reach 0.4.
        for(float run=0.15f;run<=0.401f;run+=Step)
        {
            var at=room.Point(run,y,0);
            var floor=foot(at.x,at.y);
            float score=run+off+(i>0?Off*Mathf.Abs(at.x-prefer.x):0);
            if(floor==null||!Climbs(rooms,i,at.x,at.y,floor.Value))continue;
            return new KwGearRiser(new Vector3(at.x,at.y,floor.Value),room.Top-0.24f,room.AftWay,score);
        }
        return null;
    }
    static void Straight(KwGearRooms rooms,int i,Vector2 prefer,System.Func<float,float,float?> foot,List<KwGearRiser> found)
    {
        var room=rooms.Chain[i];
        var floor=foot(prefer.x,prefer.y);
        if(floor==null||!Climbs(rooms,i,prefer.x,prefer.y,floor.Value))return;
        var place=room.Plan(prefer.x,prefer.y);
        // Plan x up to 0.45 takes the aft wall; beyond that the riser takes the side way for its
        // side of plan y.
        var way=place.x<=0.45000002f?room.AftWay:room.SideWay(place.y>0);
        found.Add(new KwGearRiser(new Vector3(prefer.x,prefer.y,floor.Value),room.Top-0.24f,way,-1));
    }
    static void Side(KwGearRooms rooms,int i,bool left,System.Func<float,float,float?> foot,List<KwGearRiser> found)
    {
        var room=rooms.Chain[i];int kept=0;
        for(float along=0.32f;along<=Mathf.Min(SideFar,room.Length/2)&&kept<SideKept;along+=SideStep)
        {
            var riser=Beside(rooms,i,left,along,foot);
            // After a find, along advances by SideApart in total, so a side's kept risers are at
            // least 0.3 apart.
            if(riser.HasValue){found.Add(riser.Value);kept+=1;along+=SideApart-SideStep;}
        }
    }
    static KwGearRiser? Beside(KwGearRooms rooms,int i,bool left,float along,System.Func<float,float,float?> foot)
    {
        var room=rooms.Chain[i];
        float reach=room.Reach(left,along);
        for(float gap=Margin;gap<=0.621f;gap+=Step)
        {
            var at=room.Point(along,(left?1:-1)*(reach-gap),0);
            var floor=foot(at.x,at.y);
            if(floor==null||!Climbs(rooms,i,at.x,at.y,floor.Value))continue;
            return new KwGearRiser(new Vector3(at.x,at.y,floor.Value),room.Top-0.24f,room.SideWay(left),10+along+gap);
        }
        return null;
    }
    public static bool Climbs(KwGearRooms rooms,int i,float x,float y,float foot)
    {
        var room=rooms.Chain[i];
        float head=room.Top-0.24f;
        // In a later room the foot must lie where the previous room covers; in the first room it
        // must be inboard.
        if(i>0?!rooms.Chain[i-1].Covers(x,y):!rooms.Inboard(new Vector3(x,y,foot)))return false;
        // The column is sampled every 0.25 from Margin above the foot to below the head.
        for(float z=foot+Margin;z<head;z+=0.25f)if(!rooms.Clear(new Vector3(x,y,z),Margin,true))return false;
        return rooms.Clear(new Vector3(x,y,head),0.14f,false)&&!rooms.Blocked(new Vector3(x,y,foot),new Vector3(x,y,head));
    }
    static void Keep(List<KwGearRiser> found,KwGearRiser one)
    {
        found.Add(one);
        found.Sort((a,b)=>a.Score.CompareTo(b.Score));
        if(found.Count>Kept)found.RemoveAt(found.Count-1);
    }
    public static void Brackets(KwGearRooms rooms,int i,KwGearRiser riser,List<KwGearBracket> into)
    {
        var room=rooms.Chain[i];
        float low=room.Floor+SideApart,high=riser.HeadZ-0.32f-0.03f;
        if(high<low)return;
        // A span under 0.4 gets one bracket at its middle; otherwise levels are at most Spacing
        // apart with both ends included, so a span of 2.6 gives steps 3 and four levels.
        int steps=((high-low)<0.4f?0:Mathf.Max(1,Mathf.CeilToInt((high-low)/Spacing)));
        for(int s=0;s<=steps;s+=1)
        {
            float z=steps==0?(low+high)/2:Mathf.Lerp(low,high,s/(float)steps);
            // Height nudges are tried in order, and the first that finds a seated wall is kept; a
            // level with none gets no bracket.
            foreach(float step in new[]{0f,0.15f,-0.15f,SideApart,-0.3f})
            {
                var at=new Vector3(riser.Foot.x,riser.Foot.y,z+step);
                if(at.z<low-0.15f||at.z>high)continue;
                var reach=Reaching(rooms,room,at,riser.Wall);
                if(reach!=null){into.Add(new KwGearBracket(at,reach.Value));break;}
            }
        }
    }
    static Vector2? Reaching(KwGearRooms rooms,KwGearRoom room,Vector3 at,Vector3 wall)
    {
        (Vector3 Wall,float D)? best=null;
        for(int a=0;a<=2*Mathf.RoundToInt(90f/Turn);a+=1)
        {
            // Even a turns +a/2 steps and odd a turns -(a+1)/2, giving 0, -5, +5, -10 and onward
            // to ±90 degrees, 37 directions in all; ties keep the one nearer the wall direction.
            float bend=(a%2==0?a/2:-(a+1)/2)*Turn*Mathf.Deg2Rad;
            var turned=new Vector3(wall.x*Mathf.Cos(bend)-wall.y*Mathf.Sin(bend),wall.x*Mathf.Sin(bend)+wall.y*Mathf.Cos(bend),0);
            float? d=ToWall(rooms,room,at,turned);
            if(d!=null&&(!best.HasValue||d.Value<best.Value.D))best=(turned,d.Value);
        }
        if(best==null||!Seated(room,at,best.Value.Wall,best.Value.D))return null;
        return new Vector2(best.Value.Wall.x,best.Value.Wall.y)*best.Value.D;
    }
    static bool Seated(KwGearRoom room,Vector3 at,Vector3 way,float d)
    {
        var across=new Vector3(-way.y,way.x,0)*0.065f;
        var plate=new Vector3(0,0,KwGearFittings.BracketPlate);
        var face=at+way*(d-0.004f);
        foreach(var corner in new[]{face+across+plate,face+across-plate,face-across+plate,face-across-plate})
            if(!room.Free(corner,0,false))return false;
        return true;
    }
    static float? ToWall(KwGearRooms rooms,KwGearRoom room,Vector3 at,Vector3 way)
    {
        for(float d=0.052f;d<=Reach;d+=0.02f)
        {
            if(rooms.ByOpening(at+way*d,0.065f))return null;
            // At the first solid sample, four halvings narrow the face to within 0.00125, and the
            // last free distance is returned.
            if(!room.Free(at+way*d,0,false)){float lo=d-0.02f,hi=d;for(int i=0;i<4;i+=1){float mid=(lo+hi)/2;if(room.Free(at+way*mid,0,false))lo=mid;else hi=mid;}return lo;}
        }
        return null;
    }
}
