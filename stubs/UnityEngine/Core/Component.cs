// Stand-in for Unity's UnityEngine.Component, Behaviour and MonoBehaviour (engine not rebuilt): messages called by name (Awake/OnEnable/Start/Update/...), destroyCancellationToken.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine;
public class Component : Object {
    internal GameObject m_GO;
    public GameObject gameObject => m_GO;
    public Transform transform => m_GO?.transform;
    public T GetComponent<T>() => m_GO.GetComponent<T>();
    public Component GetComponent(Type type) => m_GO.GetComponent(type);
    public bool TryGetComponent<T>(out T component) => m_GO.TryGetComponent(out component);
    public T GetComponentInChildren<T>() => m_GO.GetComponentInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GO.GetComponentsInChildren<T>(includeInactive);
    public void GetComponentsInChildren<T>(List<T> results) => m_GO.GetComponentsInChildren(false, results);
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GO.GetComponentsInChildren(includeInactive, results);
    public T GetComponentInParent<T>() => m_GO.GetComponentInParent<T>(false);
    internal void DestroyComponent() {
        if (this is Behaviour b) {
            if (b.m_EnabledState) { b.m_EnabledState = false; Messages.Send(b, "OnDisable"); }
            if (b.m_Awoken) Messages.Send(b, "OnDestroy");
        }
        if (m_Destroyed) return;
        m_GO?.m_Components.Remove(this);
        m_Destroyed = true;
        OnDestroyed();
    }
}

public class Behaviour : Component {
    internal bool m_Enabled = true, m_Awoken, m_EnabledState;
    public bool enabled { get => m_Enabled; set { if (m_Enabled == value) return; m_Enabled = value; RefreshState(); } }
    public bool isActiveAndEnabled => m_EnabledState;
    // Awake the first time the object is active; OnEnable/OnDisable when (enabled && activeInHierarchy) changes.
    internal void RefreshState() {
        if (m_Destroyed || m_GO == null) return;
        bool active = m_GO.activeInHierarchy;
        if (active && !m_Awoken) {
            m_Awoken = true;
            Messages.Send(this, "Awake");
            if (m_Destroyed || m_GO.m_Destroyed) return;
            active = m_GO.activeInHierarchy;
        }
        bool want = active && m_Enabled;
        if (want == m_EnabledState) return;
        m_EnabledState = want;
        Messages.Send(this, want ? "OnEnable" : "OnDisable");
    }
}

public class MonoBehaviour : Behaviour {
    internal bool m_Started;
    CancellationTokenSource m_DestroyCts;
    public CancellationToken destroyCancellationToken {
        get {
            // Reading this after destruction gives a token that is already cancelled: one is
            // created and cancelled at once if none exists, or the one cancelled by OnDestroyed is
            // returned. Unity's getter throws MissingReferenceException once the object is
            // destroyed.
            if (m_DestroyCts == null) { m_DestroyCts = new CancellationTokenSource(); if (m_Destroyed) m_DestroyCts.Cancel(); }
            return m_DestroyCts.Token;
        }
    }
    internal override void OnDestroyed() {
        try { m_DestroyCts?.Cancel(); } catch (Exception e) { Debug.LogException(e, this); }
    }
}
