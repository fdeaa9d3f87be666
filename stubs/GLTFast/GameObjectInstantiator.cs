// Replacement for glTFast's GameObjectInstantiator (not served here): builds a GameObject per glTF node in Unity axes,
// with renderers, skins, blend shapes, cameras, KHR_lights_punctual lights and the legacy Animation.
using System.Threading;
using System.Threading.Tasks;
using GLTFast.Logging;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace GLTFast
{
    public class GameObjectInstantiator
    {
        public delegate void NodeCreatedDelegate(uint nodeIndex, GameObject gameObject);
        public delegate void MeshAddedDelegate(GameObject gameObject, uint nodeIndex, string meshName, MeshResult meshResult,
            uint[] joints = null, uint? rootJoint = null, float[] morphTargetWeights = null, int meshNumeration = 0);

        public event NodeCreatedDelegate NodeCreated;
        public event MeshAddedDelegate MeshAdded;

        readonly GltfImport gltf;
        readonly Transform parent;
        readonly ICodeLogger logger;
        readonly InstantiationSettings settings;
        GameObject[] nodes;

        public GameObjectInstantiator(GltfImport gltf, Transform parent, ICodeLogger logger = null, InstantiationSettings settings = null)
        {
            this.gltf = gltf;
            this.parent = parent;
            this.logger = logger ?? new ConsoleLogger();
            this.settings = settings ?? new InstantiationSettings();
        }

        public GameObjectSceneInstance SceneInstance { get; private set; }

        internal async Task Build(int sceneIndex, IDeferAgent defer, CancellationToken ct)
        {
            var json = gltf.Arr("nodes");
            var scene = gltf.Arr("scenes").Count > sceneIndex ? gltf.Arr("scenes")[sceneIndex] : null;
            var roots = scene?["nodes"]?.ToObject<int[]>();
            if (roots == null)
            {
                var isChild = new bool[json.Count];
                foreach (var n in gltf.GetSourceRoot().Nodes) foreach (var c in n.children ?? new int[0]) isChild[c] = true;
                var list = new System.Collections.Generic.List<int>();
                for (var i = 0; i < isChild.Length; i++) if (!isChild[i]) list.Add(i);
                roots = list.ToArray();
            }
            var sceneTransform = parent;
            var creation = settings.SceneObjectCreation;
            if (parent == null || creation == SceneObjectCreation.Always || creation == SceneObjectCreation.WhenMultipleRootNodes && roots.Length > 1)
            {
                var go = new GameObject((string)scene?["name"] ?? "Scene");
                go.transform.SetParent(parent, false);
                sceneTransform = go.transform;
            }
            SceneInstance = new GameObjectSceneInstance { SceneTransform = sceneTransform };
            nodes = new GameObject[json.Count];
            foreach (var r in roots) CreateNode(r, sceneTransform);
            for (var i = 0; i < nodes.Length; i++)
            {
                if (nodes[i] == null) continue;
                ct.ThrowIfCancellationRequested();
                AddMeshes(i, (JObject)json[i]);
                // Cameras and lights are added here whenever the node names one, whereas glTFast
                // skips them when InstantiationSettings.Mask leaves out their component type.
                if ((int?)json[i]["camera"] is int cam) AddCamera(i, cam);
                if ((int?)json[i]["extensions"]?["KHR_lights_punctual"]?["light"] is int light) AddLight(i, light);
                if (defer != null) await defer.BreakPoint();
            }
            if (gltf.Clips.Length > 0)
            {
                var anim = sceneTransform.gameObject.AddComponent<Animation>();
                foreach (var clip in gltf.Clips) anim.AddClip(clip, clip.name);
                anim.clip = gltf.Clips[0];
                SceneInstance.LegacyAnimation = anim;
            }
        }

        void CreateNode(int i, Transform p)
        {
            var n = gltf.Arr("nodes")[i];
            // New objects keep Unity's default layer in this stub, whereas glTFast sets
            // InstantiationSettings.Layer on each GameObject it creates.
            var go = new GameObject(gltf.NodeName(i));
            go.transform.SetParent(p, false);
            double[] t = n["translation"]?.ToObject<double[]>() ?? new double[3], r = n["rotation"]?.ToObject<double[]>() ?? new double[] { 0, 0, 0, 1 },
                s = n["scale"]?.ToObject<double[]>() ?? new double[] { 1, 1, 1 };
            if (n["matrix"]?.ToObject<double[]>() is double[] m) Decompose(m, t, r, s);
            go.transform.localPosition = new Vector3(-(float)t[0], (float)t[1], (float)t[2]);
            go.transform.localRotation = new Quaternion((float)r[0], -(float)r[1], -(float)r[2], (float)r[3]);
            go.transform.localScale = new Vector3((float)s[0], (float)s[1], (float)s[2]);
            nodes[i] = go;
            NodeCreated?.Invoke((uint)i, go);
            foreach (var c in gltf.GetSourceRoot().Nodes[i].children ?? new int[0]) CreateNode(c, go.transform);
        }

        // Column-major TRS matrix (glTF axes) into translation, rotation and scale (negative determinant folded into x scale).
        static void Decompose(double[] m, double[] t, double[] r, double[] s)
        {
            for (var k = 0; k < 3; k++)
            {
                t[k] = m[12 + k];
                s[k] = System.Math.Sqrt(m[k * 4] * m[k * 4] + m[k * 4 + 1] * m[k * 4 + 1] + m[k * 4 + 2] * m[k * 4 + 2]);
            }
            var det = m[0] * (m[5] * m[10] - m[6] * m[9]) - m[4] * (m[1] * m[10] - m[2] * m[9]) + m[8] * (m[1] * m[6] - m[2] * m[5]);
            if (det < 0) s[0] = -s[0];
            double R(int row, int col) => s[col] == 0 ? 0 : m[col * 4 + row] / s[col];
            double tr = R(0, 0) + R(1, 1) + R(2, 2), x, y, z, w;
            if (tr > 0) { var q = System.Math.Sqrt(tr + 1) * 2; w = q / 4; x = (R(2, 1) - R(1, 2)) / q; y = (R(0, 2) - R(2, 0)) / q; z = (R(1, 0) - R(0, 1)) / q; }
            else if (R(0, 0) > R(1, 1) && R(0, 0) > R(2, 2)) { var q = System.Math.Sqrt(1 + R(0, 0) - R(1, 1) - R(2, 2)) * 2; w = (R(2, 1) - R(1, 2)) / q; x = q / 4; y = (R(0, 1) + R(1, 0)) / q; z = (R(0, 2) + R(2, 0)) / q; }
            else if (R(1, 1) > R(2, 2)) { var q = System.Math.Sqrt(1 + R(1, 1) - R(0, 0) - R(2, 2)) * 2; w = (R(0, 2) - R(2, 0)) / q; x = (R(0, 1) + R(1, 0)) / q; y = q / 4; z = (R(1, 2) + R(2, 1)) / q; }
            else { var q = System.Math.Sqrt(1 + R(2, 2) - R(0, 0) - R(1, 1)) * 2; w = (R(1, 0) - R(0, 1)) / q; x = (R(0, 2) + R(2, 0)) / q; y = (R(1, 2) + R(2, 1)) / q; z = q / 4; }
            r[0] = x; r[1] = y; r[2] = z; r[3] = w;
        }

        void AddMeshes(int nodeIndex, JObject node)
        {
            if ((int?)node["mesh"] is not int meshIndex || meshIndex >= gltf.Meshes.Length) return;
            var gm = gltf.Arr("meshes")[meshIndex];
            var meshName = (string)gm["name"] ?? "Mesh-" + meshIndex;
            var skin = (int?)node["skin"] is int si ? gltf.Arr("skins")[si] : null;
            var joints = skin?["joints"]?.ToObject<uint[]>();
            var rootJoint = (uint?)skin?["skeleton"];
            var weights = (node["weights"] ?? gm["weights"])?.ToObject<float[]>();
            Matrix4x4[] bindposes = null;
            if (joints != null)
            {
                bindposes = new Matrix4x4[joints.Length];
                var ibm = (int?)skin["inverseBindMatrices"] is int a ? gltf.Read(a, out _) : null;
                for (var j = 0; j < joints.Length; j++)
                {
                    if (ibm == null) { bindposes[j] = Matrix4x4.identity; continue; }
                    // S·M·S with S = diag(-1, 1, 1, 1): the mirror applied on both sides.
                    Vector4 Col(int c)
                    {
                        float F(int row) => (float)ibm[j * 16 + c * 4 + row] * (row == 0 ? -1 : 1) * (c == 0 ? -1 : 1);
                        return new Vector4(F(0), F(1), F(2), F(3));
                    }
                    bindposes[j] = new Matrix4x4(Col(0), Col(1), Col(2), Col(3));
                }
            }
            var list = gltf.Meshes[meshIndex];
            for (var k = 0; k < list.Count; k++)
            {
                var (mesh, prims, mats) = list[k];
                var go = nodes[nodeIndex];
                if (k > 0)
                {
                    go = new GameObject(gltf.MeshObjectName(meshIndex, k));
                    go.transform.SetParent(nodes[nodeIndex].transform, false);
                }
                var materials = new Material[mats.Length];
                for (var m = 0; m < mats.Length; m++) materials[m] = gltf.MaterialOrDefault(mats[m]);
                Renderer renderer;
                if (joints != null || mesh.blendShapeCount > 0)
                {
                    var smr = go.AddComponent<SkinnedMeshRenderer>();
                    if (joints != null)
                    {
                        var bones = new Transform[joints.Length];
                        for (var j = 0; j < bones.Length; j++) bones[j] = nodes[joints[j]] != null ? nodes[joints[j]].transform : null;
                        mesh.bindposes = bindposes;
                        smr.bones = bones;
                        if (rootJoint is uint rj && nodes[rj] != null) smr.rootBone = nodes[rj].transform;
                    }
                    smr.sharedMesh = mesh;
                    smr.updateWhenOffscreen = settings.SkinUpdateWhenOffscreen;
                    for (var w = 0; weights != null && w < weights.Length && w < mesh.blendShapeCount; w++) smr.SetBlendShapeWeight(w, weights[w]);
                    renderer = smr;
                }
                else
                {
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;
                    renderer = go.AddComponent<MeshRenderer>();
                }
                renderer.sharedMaterials = materials;
                MeshAdded?.Invoke(go, (uint)nodeIndex, meshName, new MeshResult(meshIndex, prims, mats, mesh), joints, rootJoint, weights, k);
            }
        }

        // glTF cameras and lights look down -Z, Unity's down +Z: they sit on a child turned 180 degrees about Y.
        GameObject Child(int nodeIndex, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(nodes[nodeIndex].transform, false);
            go.transform.localRotation = new Quaternion(0f, 1f, 0f, 0f);
            return go;
        }

        void AddCamera(int nodeIndex, int index)
        {
            var c = gltf.Arr("cameras").Count > index ? gltf.Arr("cameras")[index] : null;
            if (c == null) return;
            var cam = Child(nodeIndex, (string)c["name"] ?? "Camera").AddComponent<Camera>();
            if ((string)c["type"] == "orthographic")
            {
                var o = c["orthographic"];
                cam.orthographic = true;
                cam.orthographicSize = (float?)o?["ymag"] ?? 1f;
                cam.nearClipPlane = (float?)o?["znear"] ?? 0f;
                cam.farClipPlane = (float?)o?["zfar"] ?? 1000f;
            }
            else
            {
                var p = c["perspective"];
                cam.orthographic = false;
                cam.fieldOfView = ((float?)p?["yfov"] ?? 0.8f) * Mathf.Rad2Deg;
                cam.nearClipPlane = (float?)p?["znear"] ?? 0.01f;
                cam.farClipPlane = (float?)p?["zfar"] ?? 100000f;
                if ((float?)p?["aspectRatio"] is float aspect && aspect > 0) cam.aspect = aspect;
            }
            SceneInstance.Cameras.Add(cam);
        }

        void AddLight(int nodeIndex, int index)
        {
            var lights = gltf.Json["extensions"]?["KHR_lights_punctual"]?["lights"] as JArray;
            if (lights == null || index >= lights.Count) return;
            var l = lights[index];
            var light = Child(nodeIndex, (string)l["name"] ?? "Light").AddComponent<Light>();
            var type = (string)l["type"];
            light.type = type == "directional" ? LightType.Directional : type == "spot" ? LightType.Spot : LightType.Point;
            var c = l["color"] as JArray;
            light.color = (c != null ? new Color((float)c[0], (float)c[1], (float)c[2]) : Color.white).gamma;
            light.intensity = ((float?)l["intensity"] ?? 1f) * settings.LightIntensityFactor;
            light.range = (float?)l["range"] is float range && range > 0 ? range : 100000f;
            if (light.type == LightType.Spot)
            {
                light.spotAngle = ((float?)l["spot"]?["outerConeAngle"] ?? Mathf.PI / 4f) * Mathf.Rad2Deg * 2f;
                light.innerSpotAngle = ((float?)l["spot"]?["innerConeAngle"] ?? 0f) * Mathf.Rad2Deg * 2f;
            }
            SceneInstance.Lights.Add(light);
        }
    }
}
