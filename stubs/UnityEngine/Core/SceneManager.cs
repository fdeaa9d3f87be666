// Stand-in for Unity's UnityEngine.SceneManagement (engine not rebuilt): one scene built by the host; LoadScene takes effect at the end of the frame
// (its root objects are destroyed, then the host's scene builder runs again).
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement;
public enum LoadSceneMode { Single }

public struct Scene : IEquatable<Scene> {
    internal int m_Handle;
    public int buildIndex => IsValid() ? 0 : -1;
    public bool isLoaded => IsValid() && m_Handle == SceneManager.s_Handle;
    public bool IsValid() => m_Handle != 0;
    public GameObject[] GetRootGameObjects() {
        var list = new List<GameObject>();
        if (isLoaded) foreach (var go in GameObject.s_All) if (!go.m_Destroyed && go.transform.m_Parent == null) list.Add(go);
        return list.ToArray();
    }
    public bool Equals(Scene o) => m_Handle == o.m_Handle;
    public override bool Equals(object o) => o is Scene s && Equals(s);
    public override int GetHashCode() => m_Handle;
}

public static class SceneManager {
    internal static int s_Handle = 1;
    static bool s_LoadPending;
    static Action s_Builder;
    public static Scene GetActiveScene() => new Scene { m_Handle = s_Handle };
    public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
    public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) {
        if (sceneBuildIndex != 0) { Debug.LogError($"Scene with build index {sceneBuildIndex} couldn't be loaded (only index 0 exists)."); return; }
        s_LoadPending = true;
    }
    // Stand-in only: the host registers how the scene is built (called again on every LoadScene).
    public static void SetSceneBuilder(Action build) => s_Builder = build;
    internal static void ProcessPendingLoad() {
        if (!s_LoadPending) return;
        s_LoadPending = false;
        var old = GetActiveScene();
        foreach (var go in old.GetRootGameObjects()) Object.DestroyNow(go);
        s_Handle++;
        Debug.Log("[SceneManager] Scene reloaded");
        if (s_Builder == null) Debug.LogWarning("[SceneManager] No scene builder set; the reloaded scene is empty.");
        else try { s_Builder(); } catch (Exception e) { Debug.LogException(e); }
    }
    internal static void ResetState() { s_LoadPending = false; s_Builder = null; s_Handle++; }
}
