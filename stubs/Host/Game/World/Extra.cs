// Stand-in for the game's per-object saved values store: plain, written from what the plug-in calls.
using System.Collections.Generic;
using UnityEngine;

public static class ZDOExtraData
{
    /// <summary>The values kept on one object, split by kind.</summary>
    public static void GetData(ZDOID id, out List<KeyValuePair<int, float>> floats, out List<KeyValuePair<int, Vector3>> vecs,
        out List<KeyValuePair<int, Quaternion>> quats, out List<KeyValuePair<int, int>> ints, out List<KeyValuePair<int, long>> longs,
        out List<KeyValuePair<int, string>> strings, out List<KeyValuePair<int, byte[]>> bytes, out List<KeyValuePair<int, bool>> bools)
    {
        Dictionary<int, object> values = ZDOMan.instance?.GetZDO(id)?.m_values ?? new Dictionary<int, object>();
        floats = Of<float>(values); vecs = Of<Vector3>(values); quats = Of<Quaternion>(values); ints = Of<int>(values);
        longs = Of<long>(values); strings = Of<string>(values); bytes = Of<byte[]>(values); bools = Of<bool>(values);
    }

    static List<KeyValuePair<int, T>> Of<T>(Dictionary<int, object> values)
    {
        var list = new List<KeyValuePair<int, T>>();
        foreach (var pair in values) if (pair.Value is T value) list.Add(new KeyValuePair<int, T>(pair.Key, value));
        return list;
    }
}
