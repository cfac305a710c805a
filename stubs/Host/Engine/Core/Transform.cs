// Stand-in for the Unity engine's Transform: the hierarchy and local/world poses, computed through the parents; written from what the plug-in calls.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    internal Transform up_;
    internal readonly List<Transform> kids = new();
    private Vector3 lp;
    private Quaternion lr = Quaternion.identity;
    private Vector3 ls = Vector3.one;

    public Transform parent { get => up_; set => SetParent(value, true); }

    public Transform root
    {
        get
        {
            Transform t = this;
            while (t.up_ != null) t = t.up_;
            return t;
        }
    }

    public int childCount => kids.Count;
    public Transform GetChild(int index) => kids[index];
    public IEnumerator GetEnumerator() => kids.ToArray().GetEnumerator();

    /// <summary>
    /// A root transform is left in place here, whereas Unity reorders it among the scene's root
    /// objects.
    /// </summary>
    public void SetAsFirstSibling()
    {
        if (up_ == null) return;
        up_.kids.Remove(this);
        up_.kids.Insert(0, this);
    }

    public void SetAsLastSibling()
    {
        if (up_ == null) return;
        up_.kids.Remove(this);
        up_.kids.Add(this);
    }

    public bool IsChildOf(Transform other)
    {
        for (Transform t = this; t != null; t = t.up_) if (ReferenceEquals(t, other)) return true;
        return false;
    }

    public Transform Find(string path)
    {
        Transform t = this;
        foreach (string part in path.Split('/'))
            if ((t = t.kids.Find(k => k.name == part)) == null) return null;
        return t;
    }

    public void SetParent(Transform p) => SetParent(p, true);

    /// <summary>
    /// A parent that is this transform or one of its descendants is not refused here, whereas Unity
    /// refuses such a parent so that the hierarchy never forms a loop.
    /// </summary>
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (destroyed) return;
        if (p is not null && p.destroyed) p = null;
        if (ReferenceEquals(p, up_)) return;
        Vector3 at = position, size = lossyScale;
        Quaternion turn = rotation;
        bool before = gameObject.activeInHierarchy;
        Unhook();
        up_ = p;
        if (p != null) p.kids.Add(this); else GameObject.Roots.Add(gameObject);
        if (worldPositionStays)
        {
            position = at;
            rotation = turn;
            ls = p == null ? size : Divide(size, p.lossyScale);
        }
        if (before != gameObject.activeInHierarchy) gameObject.Spread(!before);
    }

    internal void Unhook()
    {
        if (up_ != null) up_.kids.Remove(this); else GameObject.Roots.Remove(gameObject);
        up_ = null;
    }

    /// Hands place, pose and children over to a replacing transform (a RectTransform added to the object).
    internal void MoveTo(Transform t)
    {
        (t.lp, t.lr, t.ls, t.up_) = (lp, lr, ls, up_);
        if (up_ != null) up_.kids[up_.kids.IndexOf(this)] = t;
        foreach (Transform k in kids) k.up_ = t;
        t.kids.AddRange(kids);
        kids.Clear();
        destroyed = true;
    }

    private static Vector3 Divide(Vector3 v, Vector3 s) =>
        new(s.x == 0f ? 0f : v.x / s.x, s.y == 0f ? 0f : v.y / s.y, s.z == 0f ? 0f : v.z / s.z);

    public Vector3 localPosition { get => lp; set => lp = value; }
    public Quaternion localRotation { get => lr; set => lr = value; }
    public Vector3 localScale { get => ls; set => ls = value; }

    public Vector3 position
    {
        get => up_ == null ? lp : up_.TransformPoint(lp);
        set => lp = up_ == null ? value : up_.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => up_ == null ? lr : up_.rotation * lr;
        set => lr = up_ == null ? value : Quaternion.Inverse(up_.rotation) * value;
    }

    public Vector3 lossyScale => up_ == null ? ls : Vector3.Scale(up_.lossyScale, ls);
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) => (lp, lr) = (localPosition, localRotation);

    public Matrix4x4 localToWorldMatrix => up_ == null ? Matrix4x4.TRS(lp, lr, ls) : up_.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);

    public Matrix4x4 worldToLocalMatrix
    {
        get
        {
            Matrix4x4 own = Matrix4x4.Scale(Divide(Vector3.one, ls)) * Matrix4x4.Rotate(Quaternion.Inverse(lr)) * Matrix4x4.Translate(-lp);
            return up_ == null ? own : own * up_.worldToLocalMatrix;
        }
    }

    public Vector3 TransformPoint(Vector3 p)
    {
        p = lp + lr * Vector3.Scale(ls, p);
        return up_ == null ? p : up_.TransformPoint(p);
    }

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        if (up_ != null) p = up_.InverseTransformPoint(p);
        return Divide(Quaternion.Inverse(lr) * (p - lp), ls);
    }

    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

    public Vector3 TransformVector(Vector3 v)
    {
        v = lr * Vector3.Scale(ls, v);
        return up_ == null ? v : up_.TransformVector(v);
    }
}
