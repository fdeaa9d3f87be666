// Stand-in for Unity's UnityEngine.GameObject (engine not rebuilt): components, activation with OnEnable/OnDisable, hierarchy search, destruction.
using System;
using System.Collections.Generic;

namespace UnityEngine;
public sealed class GameObject : Object {
    internal static readonly List<GameObject> s_All = new();
    internal readonly List<Component> m_Components = new();
    internal bool m_ActiveSelf = true;
    readonly Transform m_Transform;
    public GameObject() : this("New Game Object") { }
    public GameObject(string name) {
        m_Name = name;
        m_Transform = new Transform();
        Attach(m_Transform);
        s_All.Add(this);
    }
    public Transform transform => m_Transform;
    /// <summary>
    /// Any int is accepted here, while Unity logs an error for a layer outside 0 to 31.
    /// </summary>
    public int layer { get; set; }
    /// <summary>
    /// Any string can be set or compared here, while Unity rejects or reports a tag that is not
    /// defined in its tag list.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    public bool CompareTag(string tag) => this.tag == tag;
    public bool activeSelf => m_ActiveSelf;
    public bool activeInHierarchy {
        get { for (var t = m_Transform; t != null; t = t.m_Parent) if (!t.m_GO.m_ActiveSelf) return false; return true; }
    }
    public void SetActive(bool value) {
        // A destroyed object silently ignores SetActive here, and AddComponent on it returns null,
        // while Unity throws MissingReferenceException when a destroyed GameObject is used.
        if (m_ActiveSelf == value || m_Destroyed) return;
        bool was = activeInHierarchy;
        m_ActiveSelf = value;
        if (was != activeInHierarchy) RefreshActivation();
    }
    // Re-evaluates Awake/OnEnable/OnDisable for this object and its children after activeInHierarchy changed.
    internal void RefreshActivation() {
        foreach (var c in m_Components.ToArray()) if (c is Behaviour b) b.RefreshState();
        foreach (var ch in m_Transform.m_Children.ToArray()) if (ch.m_GO.m_ActiveSelf) ch.m_GO.RefreshActivation();
    }
    internal void Attach(Component c) {
        c.m_GO = this;
        m_Components.Add(c);
        if (c is MonoBehaviour mb) PlayerLoopHost.Register(mb);
    }
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type) {
        if (m_Destroyed) return null;
        if (type == null || type.IsAbstract || !typeof(Component).IsAssignableFrom(type) || type == typeof(Transform)) {
            Debug.LogError($"AddComponent of '{type}' on '{name}' failed: not an addable component type.");
            return null;
        }
        if (type.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(type) != null) {
            Debug.LogWarning($"The component {type.Name} can't be added because {name} already contains the same component.");
            return null;
        }
        foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
            foreach (var rt in new[] { rc.m_Type0, rc.m_Type1 })
                if (rt != null && !rt.IsAbstract && GetComponent(rt) == null) AddComponent(rt);
        var c = (Component)Activator.CreateInstance(type, true);
        Attach(c);
        if (c is Behaviour b) b.RefreshState();
        return c;
    }
    public T GetComponent<T>() { foreach (var c in m_Components) if (c is T t) return t; return default; }
    public Component GetComponent(Type type) { foreach (var c in m_Components) if (type.IsInstanceOfType(c)) return c; return null; }
    public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
    public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
    public void GetComponents<T>(List<T> results) { results.Clear(); foreach (var c in m_Components) if (c is T t) results.Add(t); }
    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) { var l = new List<T>(); Collect(this, includeInactive, ParentActive, l, true); return l.Count > 0 ? l[0] : default; }
    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Collect(this, includeInactive, ParentActive, results, false); }
    bool ParentActive => m_Transform.m_Parent == null || m_Transform.m_Parent.m_GO.activeInHierarchy;
    static bool Collect<T>(GameObject go, bool includeInactive, bool parentActive, List<T> results, bool first) {
        bool active = parentActive && go.m_ActiveSelf;
        if (!active && !includeInactive) return false;
        foreach (var c in go.m_Components)
            if (c is T t) { results.Add(t); if (first) return true; }
        foreach (var ch in go.m_Transform.m_Children)
            if (Collect(ch.m_GO, includeInactive, active, results, first) && first) return true;
        return false;
    }
    public T GetComponentInParent<T>(bool includeInactive) {
        for (var t = m_Transform; t != null; t = t.m_Parent)
            if (includeInactive || t.m_GO.activeInHierarchy) { var c = t.m_GO.GetComponent<T>(); if (c != null) return c; }
        return default;
    }
    internal void DestroyHierarchy() {
        if (m_Destroyed) return;
        var all = new List<GameObject>();
        Gather(this, all);
        foreach (var g in all)
            foreach (var c in g.m_Components.ToArray())
                if (c is Behaviour b && b.m_EnabledState) { b.m_EnabledState = false; Messages.Send(b, "OnDisable"); }
        foreach (var g in all)
            foreach (var c in g.m_Components.ToArray())
                if (c is Behaviour b && b.m_Awoken && !b.m_Destroyed) Messages.Send(b, "OnDestroy");
        m_Transform.m_Parent?.m_Children.Remove(m_Transform);
        m_Transform.m_Parent = null;
        foreach (var g in all) {
            g.m_Destroyed = true;
            foreach (var c in g.m_Components.ToArray()) { if (c.m_Destroyed) continue; c.m_Destroyed = true; c.OnDestroyed(); }
            g.OnDestroyed();
        }
        s_All.RemoveAll(g => g.m_Destroyed);
    }
    static void Gather(GameObject go, List<GameObject> all) { all.Add(go); foreach (var ch in go.m_Transform.m_Children.ToArray()) Gather(ch.m_GO, all); }
}
