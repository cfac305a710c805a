/*
 * Routes a shaft from a pinion to the point under a wheel across a lattice of x stations and y
 * lanes, then reduces the lattice path to corner points. Search builds KwGearNodes from Places and
 * Ys, Path seeds KwGearSearch in the pinion's lane at the first station, and Corners merges
 * straight runs. A null result means no route.
 */
using System.Collections.Generic;using UnityEngine;
namespace Broadside;
public static class KwGearGrid
{
    const float Station=0.5f,Bend=2f,Shortest=0.35f;
    static readonly float[] Lanes={0.5f,1,1.5f,2,2.5f,3,3.5f,4,5};
    public static List<Vector3> Search(IKwGearWay line,Vector3 pinion,Vector3 under,float first)
    {
        if(under.x-first<0.25f)return null;
        var nodes=new KwGearNodes(line,Places(first,under.x),Ys(pinion.y,under.y));
        var path=Path(nodes,pinion,under);
        return path==null?null:Corners(line,nodes,path,pinion);
    }
    static float[] Places(float first,float last)
    {
        // Stations are at most Station apart with both ends included: first 1 and last 2.2 give
        // count 3 and x values 1, 1.4, 1.8, 2.2.
        int count=Mathf.Max(1,Mathf.CeilToInt((last-first)/Station));
        var at=new float[count+1];for(int i=0;i<=count;i+=1)at[i]=Mathf.Lerp(first,last,i/(float)count);
        return at;
    }
    static float[] Ys(float bore,float wheel)
    {
        var rows=new List<float>{bore};
        if(Mathf.Abs(wheel-bore)>0.001f)rows.Add(wheel);
        // Lane values are absolute y positions, each kept only if at least Shortest from both the
        // bore and wheel rows.
        foreach(var lane in Lanes)foreach(var side in new[]{lane,-lane})if(Mathf.Abs(side-bore)>=Shortest&&Mathf.Abs(side-wheel)>=Shortest)rows.Add(side);
        rows.Sort();
        return rows.ToArray();
    }
    static List<(int,int)> Path(KwGearNodes nodes,Vector3 pinion,Vector3 under)
    {
        int start=nodes.Lane(pinion.y),end=nodes.Lane(under.y);
        if(!nodes.Valid(0,start)||!nodes.Line.Run(pinion,nodes.Point(0,start)))return null;
        var search=new KwGearSearch(nodes,Bend,Shortest);
        // The starting cost is the x distance from the pinion to the first station.
        search.Seed(0,start,0,nodes.Point(0,start).x-pinion.x);
        return search.Run(nodes.Places.Length-1,end);
    }
    static List<Vector3> Corners(IKwGearWay line,KwGearNodes nodes,List<(int Time,int Lane)> path,Vector3 pinion)
    {
        var corners=new List<Vector3>{pinion};int run=-1;
        for(int i=0;i<path.Count;i+=1)
        {
            // The first node gets a virtual predecessor in its own lane, so a path that starts
            // along that lane counts as straight.
            var before=i==0?(-1,path[0].Lane):path[i-1];
            if(i==path.Count-1||!Straight(before,path[i],path[i+1])){Stretch(line,nodes,path,run,i,corners);run=i;}
        }
        return corners;
    }
    static void Stretch(IKwGearWay line,KwGearNodes nodes,List<(int Time,int Lane)> path,int from,int to,List<Vector3> corners)
    {
        var here=nodes.Point(path[to].Time,path[to].Lane);
        // When the last corner cannot run directly to this node, the skipped lattice nodes are
        // kept as corners.
        if(!line.Run(corners[corners.Count-1],here))for(int i=from+1;i<to;i+=1)corners.Add(nodes.Point(path[i].Time,path[i].Lane));
        corners.Add(here);
    }
    static bool Straight((int Time,int Lane) a,(int Time,int Lane) b,(int Time,int Lane) c)
    {
        return a.Time==b.Time&&b.Time==c.Time||a.Lane==b.Lane&&b.Lane==c.Lane;
    }
}
