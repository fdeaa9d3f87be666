// Stand-in for Unity's UnityEngine.Transform (engine not rebuilt): real parent/child hierarchy and TRS math (world from local through the parents' matrices).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component, IEnumerable {
    internal Transform m_Parent;
    internal readonly List<Transform> m_Children = new();
    Vector3 m_LocalPosition, m_LocalScale = Vector3.one;
    Quaternion m_LocalRotation = Quaternion.identity;
    internal Transform() { }
    public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
    public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
    public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
    public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
    public Vector3 position {
        get => m_Parent == null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
        set => localPosition = m_Parent == null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
    }
    public Quaternion rotation {
        get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
        set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale {
        get {
            if (m_Parent == null) return m_LocalScale;
            Matrix4x4 m = localToWorldMatrix; Quaternion inv = Quaternion.Inverse(rotation);
            return new Vector3((inv * (Vector3)m.GetColumn(0)).x, (inv * (Vector3)m.GetColumn(1)).y, (inv * (Vector3)m.GetColumn(2)).z);
        }
    }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Matrix4x4 localToWorldMatrix { get { var l = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale); return m_Parent == null ? l : m_Parent.localToWorldMatrix * l; } }
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }
    public void LookAt(Vector3 worldPosition, Vector3 worldUp) { Vector3 d = worldPosition - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, worldUp); }
    public Transform parent { get => m_Parent; set => SetParent(value, true); }
    public void SetParent(Transform p, bool worldPositionStays) {
        if (ReferenceEquals(p, m_Parent)) return;
        if (p != null && p.IsChildOf(this)) { Debug.LogError($"Cannot make '{name}' a child of its own descendant '{p.name}'."); return; }
        Vector3 wp = default, ws = default; Quaternion wr = default;
        if (worldPositionStays) { wp = position; wr = rotation; ws = lossyScale; }
        bool wasActive = m_GO.activeInHierarchy;
        m_Parent?.m_Children.Remove(this);
        m_Parent = p;
        p?.m_Children.Add(this);
        if (worldPositionStays) {
            rotation = wr; position = wp;
            if (p == null) localScale = ws;
            else { Vector3 ps = p.lossyScale; localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z)); }
        }
        if (wasActive != m_GO.activeInHierarchy) m_GO.RefreshActivation();
    }
    static float Div(float a, float b) => b == 0f ? a : a / b;
    public int childCount => m_Children.Count;
    /// <summary>
    /// An index out of range throws ArgumentOutOfRangeException from the list here, while Unity
    /// throws a UnityException saying the child is out of bounds.
    /// </summary>
    public Transform GetChild(int index) => m_Children[index];
    public IEnumerator GetEnumerator() { for (int i = 0; i < m_Children.Count; i++) yield return m_Children[i]; }
    public Transform Find(string n) {
        Transform t = this;
        foreach (var part in n.Split('/')) {
            if (part.Length == 0) continue;
            if (part == "..") { t = t.m_Parent; if (t == null) return null; continue; }
            Transform found = null;
            foreach (var c in t.m_Children) if (c.m_GO.m_Name == part) { found = c; break; }
            if (found == null) return null;
            t = found;
        }
        return t;
    }
    public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.m_Parent) if (ReferenceEquals(t, p)) return true; return false; }
}
