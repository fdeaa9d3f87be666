// Stand-in for Unity's UnityEngine.PlayerPrefs (engine not rebuilt): typed key/value store persisted as JSON in Application.persistentDataPath, loaded lazily.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace UnityEngine;
public static class PlayerPrefs {
    static readonly object gate = new();
    static Dictionary<string, object> s_Data;
    /// <summary>
    /// Prefs are a JSON file here, not Unity's platform store such as the Windows registry.
    /// </summary>
    static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
    static Dictionary<string, object> Data {
        get {
            if (s_Data != null) return s_Data;
            var d = new Dictionary<string, object>();
            try {
                if (File.Exists(FilePath))
                    foreach (var p in JObject.Parse(File.ReadAllText(FilePath)).Properties())
                        d[p.Name] = p.Value.Type switch { JTokenType.Integer => (object)p.Value.Value<int>(), JTokenType.Float => p.Value.Value<float>(), _ => p.Value.ToString() };
            }
            catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not read " + FilePath + ": " + e.Message); }
            return s_Data = d;
        }
    }
    static T Get<T>(string key, T defaultValue) { lock (gate) return Data.TryGetValue(key, out var v) && v is T t ? t : defaultValue; }
    /// <summary>
    /// Each set writes the whole file at once, while Unity keeps changes in memory until Save or
    /// quit.
    /// </summary>
    static void Set(string key, object value) { lock (gate) { Data[key] = value; Save(); } }
    public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
    public static float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);
    public static void SetInt(string key, int value) => Set(key, value);
    public static void SetFloat(string key, float value) => Set(key, value);
    public static void Save() {
        lock (gate) {
            if (s_Data == null) return;
            var o = new JObject();
            foreach (var kv in s_Data) o[kv.Key] = JToken.FromObject(kv.Value);
            try { File.WriteAllText(FilePath, o.ToString()); }
            catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not write " + FilePath + ": " + e.Message); }
        }
    }
    // Drops the in-memory copy; the next access reads the file again.
    internal static void ClearCache() { lock (gate) s_Data = null; }
}
