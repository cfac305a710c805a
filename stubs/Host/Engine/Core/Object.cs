// Stand-in for the Unity engine's base object: identity, null-when-destroyed, Instantiate and Destroy; written from what the plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum FindObjectsSortMode { None, InstanceID }

public class Object
{
    private static int lastId;
    private int id = ++lastId;
    internal bool destroyed;
    private string objectName = "";

    public virtual string name { get => objectName; set => objectName = value ?? ""; }

    public int GetInstanceID() => id;

    public static bool operator ==(Object a, Object b)
    {
        bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
        return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => o is not null && !o.destroyed;
    public override bool Equals(object o) => o is Object other ? this == other : o is null && destroyed;
    public override int GetHashCode() => id;
    public override string ToString() => $"{name} ({GetType().FullName})";

    /// <summary>
    /// The body is empty, so the target is not kept apart from anything here; in Unity this keeps
    /// the object alive across scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }

    /// <summary>
    /// The sort mode is ignored and results come in the order the objects are enumerated, whereas
    /// Unity sorts by instance ID when asked for InstanceID.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
        GameObject.All().SelectMany(g => g.parts.OfType<T>()).ToArray();

    /// Destroys at the end of the frame step, as the engine does.
    public static void Destroy(Object obj)
    {
        if (obj && !EngineLoop.doomed.Contains(obj)) EngineLoop.doomed.Add(obj);
    }

    public static void Destroy(Object obj, float t)
    {
        if (t <= 0f) Destroy(obj);
        else EngineLoop.Later(Time.time + t, () => DestroyImmediate(obj));
    }

    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
    {
        if (!obj) return;
        switch (obj)
        {
            case GameObject go: go.Kill(); break;
            // A Transform is silently left alone here, whereas Unity refuses to destroy a
            // Transform and logs an error.
            case Transform t: break;
            case Component c: c.gameObject.Remove(c); break;
            default: obj.destroyed = true; break;
        }
    }

    public static T Instantiate<T>(T original) where T : Object => Copy(original, null, false, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => Copy(original, parent, false, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
        Copy(original, parent, worldPositionStays, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        Copy(original, null, true, (position, rotation));
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
        Copy(original, parent, true, (position, rotation));

    private static T Copy<T>(T original, Transform parent, bool stays, (Vector3, Quaternion)? pose) where T : Object
    {
        if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject source = original as GameObject ?? (original as Component)?.gameObject;
        if (source == null)
        {
            var plain = (Object)original.MemberwiseClone();
            plain.id = ++lastId;
            foreach (FieldInfo f in Fields(plain.GetType())) f.SetValue(plain, Remap(f.GetValue(plain), null));
            plain.name = original.name + "(Clone)";
            return (T)plain;
        }
        var map = new Dictionary<Object, Object>();
        GameObject copy = source.CloneTree(map);
        copy.name = source.name + "(Clone)";
        foreach (var pair in map)
            if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
        Transform t = copy.transform, st = source.transform;
        t.SetParent(parent, false);
        if (pose is var (p, r)) t.SetPositionAndRotation(p, r);
        else if (parent == null || stays) t.SetPositionAndRotation(st.position, st.rotation);
        copy.Wake();
        return (T)(object)(original is GameObject ? copy : map[original]);
    }

    private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new();

    private static FieldInfo[] Fields(Type type)
    {
        if (fieldCache.TryGetValue(type, out var found)) return found;
        var list = new List<FieldInfo>();
        Assembly host = typeof(Object).Assembly;
        for (Type t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(Transform)
            && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (f.IsDefined(typeof(NonSerializedAttribute), false) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                // For plug-in types, only public, non-readonly fields of serialisable types are
                // copied, so private fields marked with SerializeField are not carried over to the
                // clone, unlike Unity, which copies them.
                if (t.Assembly != host && (f.IsInitOnly || !f.IsPublic || !Serialized(f.FieldType))) continue;
                list.Add(f);
            }
        return fieldCache[type] = list.ToArray();
    }

    private static bool Serialized(Type t) => t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
        || t.IsArray || (t.IsGenericType ? t.GetGenericTypeDefinition() == typeof(List<>) : t.IsDefined(typeof(SerializableAttribute), false));

    private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
    {
        if (from is Behaviour b) ((Behaviour)to).on = b.on;
        foreach (FieldInfo f in Fields(from.GetType())) f.SetValue(to, Remap(f.GetValue(from), map));
    }

    private static object Remap(object value, Dictionary<Object, Object> map)
    {
        switch (value)
        {
            case Object o: return map != null && map.TryGetValue(o, out var mapped) ? mapped : o;
            case Array a:
                var array = (Array)a.Clone();
                if (!a.GetType().GetElementType().IsValueType)
                    for (int i = 0; i < array.Length; i++) array.SetValue(Remap(array.GetValue(i), map), i);
                return array;
            case IList l when value.GetType().IsGenericType:
                var list = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in l) list.Add(Remap(item, map));
                return list;
            case IDictionary d when value.GetType().IsGenericType:
                var dict = (IDictionary)Activator.CreateInstance(value.GetType());
                foreach (DictionaryEntry e in d) dict[e.Key] = Remap(e.Value, map);
                return dict;
            // A serialisable plain class is copied by value, as the engine copies it.
            case object c when c.GetType().IsClass && c.GetType().Assembly != typeof(object).Assembly
                && c.GetType().IsDefined(typeof(SerializableAttribute), false):
                object clone = c.GetType().GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(c.GetType())
                    : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(c.GetType());
                foreach (FieldInfo f in Fields(c.GetType())) f.SetValue(clone, Remap(f.GetValue(c), map));
                return clone;
            default: return value;
        }
    }

    internal static readonly Dictionary<(Type, string), MethodInfo> messages = new();

    /// Calls a parameterless message method by name, as the engine does, logging what it throws.
    internal static void Send(object target, string message)
    {
        Type type = target.GetType();
        if (!messages.TryGetValue((type, message), out MethodInfo m))
        {
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            messages[(type, message)] = m;
        }
        if (m == null) return;
        try { m.Invoke(target, null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
    }
}
