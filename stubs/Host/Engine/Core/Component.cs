// Stand-in for the Unity engine's components, behaviours, coroutines and invokes; written from what the plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Component : Object
{
    internal GameObject owner;

    public GameObject gameObject { get => owner; internal set => owner = value; }
    public Transform transform => owner.transform;
    public override string name { get => owner.name; set => owner.name = value; }
    public string tag { get => owner.tag; set => owner.tag = value; }
    public bool CompareTag(string value) => owner.tag == value;

    public T GetComponent<T>() => owner.GetComponent<T>();
    public Component GetComponent(Type type) => owner.GetComponent(type);
    public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
    public T[] GetComponents<T>() => owner.GetComponents<T>();
    public Component[] GetComponents(Type type) => owner.GetComponents(type);
    public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
    public void GetComponentsInChildren<T>(List<T> results) => owner.GetComponentsInChildren(results);
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => owner.GetComponentsInChildren(includeInactive, results);
    public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => owner.GetComponentsInChildren(type, includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    internal bool on = true;

    public bool enabled
    {
        get => on;
        set
        {
            if (on == value) return;
            on = value;
            if (this is MonoBehaviour m && gameObject != null && gameObject.activeInHierarchy) m.Activate(value);
        }
    }

    public bool isActiveAndEnabled => on && gameObject != null && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal bool awake, live, started;

    /// Awake once, then OnEnable/OnDisable as the behaviour turns live or not; OnDestroy when dying after an Awake.
    internal void Activate(bool on, bool dying = false)
    {
        if (on)
        {
            if (!awake) { awake = true; Send(this, "Awake"); }
            if (!live && this.on && !destroyed && gameObject.activeInHierarchy) { live = true; Send(this, "OnEnable"); }
        }
        else
        {
            if (live) { live = false; Send(this, "OnDisable"); }
            if (dying && awake) Send(this, "OnDestroy");
        }
    }

    public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.Later(Time.time + time, this, methodName, repeatRate);

    /// <summary>
    /// This starts and runs the routine even on an inactive object, where Unity refuses with an
    /// error; the loop here ends such a routine at its next resume.
    /// </summary>
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        var c = new Coroutine { owner = this };
        c.stack.Push(routine);
        c.Advance();
        if (!c.done) EngineLoop.coroutines.Add(c);
        return c;
    }
}

public class YieldInstruction { }

public sealed class WaitForSeconds : YieldInstruction
{
    public readonly float seconds;
    public WaitForSeconds(float seconds) => this.seconds = seconds;
}

public sealed class WaitForFixedUpdate : YieldInstruction { }
public sealed class WaitForEndOfFrame : YieldInstruction { }

public sealed class Coroutine : YieldInstruction
{
    internal MonoBehaviour owner;
    internal readonly Stack<IEnumerator> stack = new();
    internal object wait;
    internal int frame;
    internal double until;
    internal bool done;

    /// Runs the routine to its next yield; a nested routine runs in place.
    internal void Advance()
    {
        while (!done)
        {
            IEnumerator top = stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); done = true; return; }
            if (!more)
            {
                stack.Pop();
                if (stack.Count == 0) done = true;
                continue;
            }
            wait = top.Current;
            frame = Time.frameCount;
            if (wait is IEnumerator nested) { stack.Push(nested); continue; }
            if (wait is WaitForSeconds w) until = Time.time + w.seconds;
            return;
        }
    }
}
