// Stand-in for the Unity engine's GameObject and its scene: components, activity, hierarchy lookups; written from what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

public sealed class GameObject : Object
{
    /// The scene's root objects, in creation order.
    public static readonly List<GameObject> Roots = new();

    internal readonly List<Component> parts = new();
    private bool active = true;

    public int layer;
    public string tag = "Untagged";
    public Transform transform { get; private set; }

    public GameObject() : this("New Game Object") { }

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        transform = new Transform();
        Attach(transform);
        Roots.Add(this);
        foreach (Type type in components) AddComponent(type);
    }

    public GameObject gameObject => this;
    public bool activeSelf => active;
    public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    public bool CompareTag(string value) => tag == value;

    /// Every live object in the scene, roots first then depth first.
    internal static IEnumerable<GameObject> All() => Roots.ToArray().SelectMany(r => r.Tree());

    internal IEnumerable<GameObject> Tree()
    {
        yield return this;
        foreach (Transform child in transform.kids.ToArray())
            foreach (GameObject g in child.gameObject.Tree()) yield return g;
    }

    /// <summary>
    /// Only a whole name matches here; Unity also takes a path with slashes to search below a
    /// parent.
    /// </summary>
    public static GameObject Find(string name) => All().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        // Every primitive gets the cube mesh, where Unity gives each type its own sphere, capsule,
        // cylinder, plane or quad mesh.
        go.AddComponent<MeshFilter>().sharedMesh = Cube();
        go.AddComponent<MeshRenderer>();
        switch (type)
        {
            case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
            case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
            // These mesh colliders get no sharedMesh here, so their box is zero sized; Unity's
            // plane and quad carry their mesh in the collider.
            case PrimitiveType.Plane: case PrimitiveType.Quad: go.AddComponent<MeshCollider>(); break;
            // A cylinder falls here and gets a BoxCollider, where Unity gives its cylinder a
            // CapsuleCollider.
            default: go.AddComponent<BoxCollider>(); break;
        }
        return go;
    }

    /// A unit cube with its own four corners per face, outward normals.
    private static Mesh Cube()
    {
        var points = new List<Vector3>();
        var triangles = new List<int>();
        for (int axis = 0; axis < 3; axis++)
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 n = default, a = default;
                n[axis] = side;
                a[(axis + 1) % 3] = 1f;
                Vector3 b = Vector3.Cross(n, a);
                int i = points.Count;
                foreach ((float x, float y) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) }) points.Add((n + a * x + b * y) * 0.5f);
                triangles.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
            }
        var mesh = new Mesh { name = "Cube", vertices = points.ToArray(), triangles = triangles.ToArray() };
        mesh.RecalculateNormals();
        return mesh;
    }

    private void Attach(Component c)
    {
        c.gameObject = this;
        parts.Add(c);
        if (c is Collider collider) Physics.colliders.Add(collider);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        if (typeof(Transform).IsAssignableFrom(type))
        {
            if (type.IsInstanceOfType(transform)) return transform;
            var swap = (Transform)Activator.CreateInstance(type, true);
            swap.gameObject = this;
            transform.MoveTo(swap);
            parts[parts.IndexOf(transform)] = swap;
            return transform = swap;
        }
        var c = (Component)Activator.CreateInstance(type, true);
        Attach(c);
        if (c is MonoBehaviour m && activeInHierarchy) m.Activate(true);
        return c;
    }

    public T GetComponent<T>()
    {
        foreach (Component c in parts) if (c is T t) return t;
        return default;
    }

    public Component GetComponent(Type type) => parts.FirstOrDefault(type.IsInstanceOfType);

    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

    public T[] GetComponents<T>() => parts.OfType<T>().ToArray();
    public Component[] GetComponents(Type type) => parts.Where(type.IsInstanceOfType).ToArray();

    public T GetComponentInChildren<T>(bool includeInactive = false) => Below(includeInactive).SelectMany(g => g.parts).OfType<T>().FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Below(includeInactive).SelectMany(g => g.parts).OfType<T>().ToArray();
    public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
    {
        results.Clear();
        results.AddRange(GetComponentsInChildren<T>(includeInactive));
    }

    public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) =>
        Below(includeInactive).SelectMany(g => g.parts).Where(type.IsInstanceOfType).ToArray();

    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (Transform t = transform; t != null; t = t.parent)
            if (includeInactive || t.gameObject.activeInHierarchy)
                foreach (Component c in t.gameObject.parts) if (c is T found) return found;
        return default;
    }

    private IEnumerable<GameObject> Below(bool includeInactive)
    {
        // Prefabs are kept under an inactive holder; like the engine's prefab assets they are searched by their own activity.
        if (!includeInactive && (!active || destroyed)) yield break;
        yield return this;
        foreach (Transform child in transform.kids.ToArray())
            foreach (GameObject g in child.gameObject.Below(includeInactive)) yield return g;
    }

    public void SetActive(bool value)
    {
        if (active == value) return;
        if (!value && activeInHierarchy) Spread(false);
        active = value;
        if (value && activeInHierarchy) Spread(true);
    }

    /// Runs Awake and OnEnable (or OnDisable) on the behaviours that turned active (or inactive) with this object.
    internal void Spread(bool on)
    {
        if (!active) return;
        foreach (MonoBehaviour m in parts.OfType<MonoBehaviour>().ToArray()) m.Activate(on);
        foreach (Transform child in transform.kids.ToArray()) child.gameObject.Spread(on);
    }

    internal void Wake()
    {
        if (activeInHierarchy) Spread(true);
    }

    internal GameObject CloneTree(Dictionary<Object, Object> map)
    {
        var copy = new GameObject(name) { layer = layer, tag = tag, active = active };
        map[this] = copy;
        foreach (Component c in parts)
        {
            if (c is Transform t)
            {
                copy.AddComponent(t.GetType());
                copy.transform.SetLocalPositionAndRotation(t.localPosition, t.localRotation);
                copy.transform.localScale = t.localScale;
                map[t] = copy.transform;
                continue;
            }
            var made = (Component)Activator.CreateInstance(c.GetType(), true);
            copy.Attach(made);
            map[c] = made;
        }
        foreach (Transform child in transform.kids)
            child.gameObject.CloneTree(map).transform.SetParent(copy.transform, false);
        return copy;
    }

    internal void Remove(Component c)
    {
        if (c is MonoBehaviour m) m.Activate(false, true);
        parts.Remove(c);
        c.destroyed = true;
        if (c is Collider collider) Physics.colliders.Remove(collider);
    }

    internal void Kill()
    {
        if (activeInHierarchy) Spread(false);
        foreach (GameObject g in Tree().ToArray())
        {
            foreach (Component c in g.parts.ToArray()) g.Remove(c);
            g.destroyed = true;
        }
        transform.Unhook();
    }
}
