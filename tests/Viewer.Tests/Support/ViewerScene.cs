// Test helper: the viewer's scene as player/Program.cs builds it (objects, components in order, serialized references
// wired to the one scene component of their type, shipped Viewer.uxml/uss), with SpaceApi/AppUpdater on a LocalServer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace Viewer.Tests
{
    /// <summary>
    /// Build creates every object inactive, adds components, wires references and runs configure,
    /// then activates all objects, so Awake and OnEnable already see the wired fields.
    /// </summary>
    public sealed class ViewerScene
    {
        public static readonly string UiFolder = FindUi();
        public readonly List<GameObject> Objects = new();
        public Camera Camera;
        public ViewerOrbitCamera Orbit;
        public ViewerWalkCamera Walk;
        public RuntimeEnvironment Environment;
        public RuntimeModelLoader Loader;
        public UIDocument Document;
        public ViewerUI UI;
        public HomeScreen Home;
        readonly bool ui, home, env;
        readonly string hdrUrl;
        readonly Action<ViewerScene> configure;

        /// server: SpaceApi.BaseUrl and AppUpdater.ManifestUrl point at it (a disposed server or null = nothing listening).
        /// configure runs after fields are wired and before objects become active (Awake/OnEnable).
        /// lesson: LessonLink's pending lesson (static, kept across tests otherwise); the launch (deep link, --lesson) counts as read.
        public ViewerScene(LocalServer server, bool ui = true, bool home = false, bool env = true, string hdrUrl = null, int? lesson = null, Action<ViewerScene> configure = null)
        {
            // These LessonLink fields are static, so each scene resets them rather than inheriting
            // a previous test's values.
            Serialized.Set(typeof(LessonLink), "pending", lesson);
            Serialized.Set(typeof(LessonLink), "launchRead", true);
            (this.ui, this.home, this.env, this.hdrUrl, this.configure) = (ui, home, env, hdrUrl, configure);
            string api = server?.Base ?? "http://127.0.0.1:9/"; // no server: nothing listens there, never the production default
            SpaceApi.BaseUrl = api;
            AppUpdater.ManifestUrl = api + "updates/latest.json";
            // Build is registered with SceneManager.SetSceneBuilder and also run once now.
            UnityEngine.SceneManagement.SceneManager.SetSceneBuilder(Build);
            Build();
        }

        public VisualElement Q(string name) => Document.rootVisualElement.Q(name);
        public T Q<T>(string name) where T : VisualElement => Document.rootVisualElement.Q<T>(name);

        void Build()
        {
            // Objects is cleared so a rebuild lists only the new objects; the old ones are not
            // destroyed here.
            Objects.Clear();
            GameObject cam = Add("Main Camera");
            // Camera.main finds cameras by this tag.
            cam.tag = "MainCamera";
            cam.transform.position = new Vector3(0f, 1.6f, -10f);
            Camera = cam.AddComponent<Camera>();
            cam.AddComponent<CharacterController>();
            Orbit = cam.AddComponent<ViewerOrbitCamera>();
            Walk = cam.AddComponent<ViewerWalkCamera>();
            cam.AddComponent<ViewerPostFx>();
            if (env)
            {
                Environment = Add("Environment").AddComponent<RuntimeEnvironment>();
                Serialized.Set(Environment, "panoramicShader", Shader.Find("Skybox/Panoramic"));
                if (hdrUrl != null) Serialized.Set(Environment, "hdrUrl", hdrUrl);
            }
            Loader = Add("Model Loader").AddComponent<RuntimeModelLoader>();
            if (ui)
            {
                GameObject u = Add("UI");
                Document = u.AddComponent<UIDocument>();
                Document.panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
                // The shipped layout is loaded from the folder that FindUi located.
                Document.visualTreeAsset = VisualTreeAsset.LoadFromFile(Path.Combine(UiFolder, "Viewer.uxml"));
                UI = u.AddComponent<ViewerUI>();
                if (home) Home = u.AddComponent<HomeScreen>();
            }
            Wire();
            configure?.Invoke(this);
            foreach (GameObject go in Objects) go.SetActive(true);
        }

        GameObject Add(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            Objects.Add(go);
            return go;
        }

        void Wire()
        {
            List<Component> all = Objects.SelectMany(go => go.GetComponents<Component>()).ToList();
            // Walks up the base types to MonoBehaviour; DeclaredOnly at each level reaches private
            // fields declared in base classes.
            foreach (MonoBehaviour b in all.OfType<MonoBehaviour>())
                for (Type t = b.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Only public or [SerializeField] fields of a Component type that are
                        // still empty qualify. The UnityEngine.Object cast uses Unity's null
                        // check, so a destroyed reference also counts as empty.
                        if (!(f.IsPublic || f.IsDefined(typeof(SerializeField))) || !typeof(Component).IsAssignableFrom(f.FieldType) || f.GetValue(b) as Object != null) continue;
                        // Candidates are every component in the scene that can be assigned to the
                        // field's type.
                        var m = all.Where(f.FieldType.IsInstanceOfType).ToList();
                        // The field is filled only when exactly one candidate exists; with none or
                        // several it stays empty, so a field typed MonoBehaviour is not filled
                        // here.
                        if (m.Count == 1) f.SetValue(b, m[0]);
                    }
        }

        /// <summary>
        /// CallerFilePath gives this source file's path at compile time, and the search climbs
        /// parent folders until one holds the uxml under rel. It runs once, for the static
        /// UiFolder, so its exception surfaces as a type initialization failure.
        /// </summary>
        static string FindUi([CallerFilePath] string here = "")
        {
            const string rel = "Viewer/src/Assets/Scripts/ViewerUI";
            for (var d = new DirectoryInfo(Path.GetDirectoryName(here)); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, rel, "Viewer.uxml"))) return Path.Combine(d.FullName, rel);
            throw new FileNotFoundException("Viewer.uxml");
        }
    }
}
