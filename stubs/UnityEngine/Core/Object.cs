// Stand-in for Unity's UnityEngine.Object and ScriptableObject (engine not rebuilt): identity, names, Destroy at end of frame, destroyed objects equal null, FindFirstObjectByType.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Collections.Concurrent;

namespace UnityEngine;
[Flags]
public enum HideFlags { None = 0, DontSave = 52 }
public enum FindObjectsInactive { Exclude, Include }

public class Object {
    static int s_LastId;
    readonly int m_Id = Interlocked.Increment(ref s_LastId);
    internal string m_Name = "";
    internal bool m_Destroyed;
    public string name {
        get => this is Component c && c.m_GO != null ? c.m_GO.m_Name : m_Name;
        set { if (this is Component c && c.m_GO != null) c.m_GO.m_Name = value; else m_Name = value; }
    }
    public HideFlags hideFlags { get; set; }
    public override int GetHashCode() => m_Id;
    public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;
    public override string ToString() => $"{name} ({GetType().FullName})";
    public static bool operator ==(Object a, Object b) {
        bool an = a is null || a.m_Destroyed, bn = b is null || b.m_Destroyed;
        return an || bn ? an && bn : ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => o is not null && !o.m_Destroyed;
    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t) { if (obj is not null && !obj.m_Destroyed) PlayerLoopHost.QueueDestroy(obj, t); }
    internal static void DestroyNow(Object obj) {
        if (obj is null || obj.m_Destroyed) return;
        switch (obj) {
            case GameObject go: go.DestroyHierarchy(); break;
            case Transform t: Debug.LogError($"Can't destroy Transform component of '{t.name}'. If you want to destroy the game object, please call 'Destroy' on the game object instead."); break;
            case Component c: c.DestroyComponent(); break;
            default:
                if (obj is ScriptableObject) { Messages.Send(obj, "OnDisable"); Messages.Send(obj, "OnDestroy"); }
                obj.m_Destroyed = true;
                obj.OnDestroyed();
                break;
        }
    }
    // Called once after the object is marked destroyed (stand-ins may free what they hold).
    internal virtual void OnDestroyed() { }
    public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
    public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object {
        foreach (var o in Enumerate(typeof(T), findObjectsInactive == FindObjectsInactive.Include)) return (T)o;
        return null;
    }
    static IEnumerable<Object> Enumerate(Type t, bool includeInactive) {
        foreach (var go in GameObject.s_All.ToArray()) {
            if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
            if (t.IsInstanceOfType(go)) { yield return go; continue; }
            foreach (var c in go.m_Components.ToArray()) if (!c.m_Destroyed && t.IsInstanceOfType(c)) yield return c;
        }
    }
}

public class ScriptableObject : Object {
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type) {
        var o = (ScriptableObject)Activator.CreateInstance(type, true);
        Messages.Send(o, "Awake");
        Messages.Send(o, "OnEnable");
        return o;
    }
}

// Finds Unity messages (Awake, Update...) by name on private/public instance methods and calls them; exceptions are logged.
internal static class Messages {
    static readonly ConcurrentDictionary<(Type, string), MethodInfo> cache = new();
    public static MethodInfo Find(Type type, string name) => cache.GetOrAdd((type, name), k => {
        for (var t = k.Item1; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType) {
            var m = t.GetMethod(k.Item2, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (m != null) return m;
        }
        return null;
    });
    public static void Send(Object target, string name) {
        var m = Find(target.GetType(), name);
        if (m == null) return;
        // The return value is thrown away. A message written as an IEnumerator iterator, such as a
        // coroutine Start that Unity would run, only has its iterator created here, and none of
        // its body runs.
        try { m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null); }
        catch (Exception e) { Debug.LogException(e, target); }
    }
}
