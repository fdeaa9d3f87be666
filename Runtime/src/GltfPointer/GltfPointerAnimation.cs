/*
 * Turns the animations in a loaded GLB's JSON into PointerAnimationClip objects. Channels with a
 * KHR_animation_pointer pointer are included, and so are standard translation, rotation, scale or
 * weights channels whose sampler accessors are sparse or have no bufferView.
 * PointerAnimationBuilder.Build runs one ClipBuilder per animation. The ClipBuilder sets the clip
 * duration from every sampler's last input time, matches each pointer against regexes, wraps the
 * sampler's input and output floats in a PointerSampler, and resolves the pointer to a track bound
 * to scene objects or materials. Each track's Apply(time) samples its PointerSampler and writes
 * the result to its target, and a channel that fails only adds a line to the problems list.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using GLTFast;
using GLTFast.Loading;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace GltfPointer
{
    // Animation theo đặc tả KHR_animation_pointer.
    //
    // Cơ chế: lấy chính giá trị sampler trong chính file GLB, dùng đúng chỗ mà khối ANIMATION nguyên bản
    // đang dùng, rồi áp lên những giá trị đó từng khung hình. Giá trị là toàn bộ timeline được nhét vào
    // lúc tải, nên việc chọn khung hình không đọc lại dữ liệu.

    // ---------------------------------------------------------------------
    // Dựng clip
    // ---------------------------------------------------------------------

    public static class PointerAnimationBuilder
    {
        /// <summary>
        /// Anchored, so a pointer with anything after the property name does not match. For
        /// "/nodes/3/rotation", group 1 is "3" and group 2 is "rotation".
        /// </summary>
        static readonly Regex NodePointer = new Regex(@"^/nodes/(\d+)/(translation|rotation|scale|weights)$");
        static readonly Regex NodeVisibilityPointer = new Regex(@"^/nodes/(\d+)/extensions/KHR_node_visibility/visible$");
        static readonly Regex MeshWeightsPointer = new Regex(@"^/meshes/(\d+)/weights$");
        /// <summary>
        /// Group 2 takes the whole rest of the pointer, slashes included, and ResolveMaterial then
        /// matches it against exact property paths or the texture-transform pattern.
        /// </summary>
        static readonly Regex MaterialPointer = new Regex(@"^/materials/(\d+)/(.+)$");
        /// <summary>
        /// Group 1 is the texture's path inside the material. For
        /// "pbrMetallicRoughness/baseColorTexture/extensions/KHR_texture_transform/offset" it is
        /// "pbrMetallicRoughness/baseColorTexture" and group 2 is "offset".
        /// </summary>
        static readonly Regex TextureTransformPath =
            new Regex(@"^(.+)/extensions/KHR_texture_transform/(offset|scale|rotation)$");
        /// <summary>
        /// Only these five light properties are accepted, which lets ResolveLight treat anything
        /// not named explicitly as the outer cone angle.
        /// </summary>
        static readonly Regex LightPointer =
            new Regex(@"^/extensions/KHR_lights_punctual/lights/(\d+)/(color|intensity|range|spot/innerConeAngle|spot/outerConeAngle)$");
        static readonly Regex CameraPointer =
            new Regex(@"^/cameras/(\d+)/(perspective/yfov|orthographic/ymag)$");

        /// <summary>
        /// Returns an empty list when the JSON has no animations array. Otherwise it returns one
        /// clip per animation, in file order, named from "name" or from its index, so an unnamed
        /// third animation becomes "Clip_2". Problems from all animations go into the same
        /// caller-owned list.
        /// </summary>
        public static List<PointerAnimationClip> Build(GlbBuffer glb, GltfSceneBinding scene,
            Func<int, Material> getMaterial, List<string> problems)
        {
            var clips = new List<PointerAnimationClip>();
            if (!(glb.Json["animations"] is JArray animations))
                return clips;

            for (var i = 0; i < animations.Count; i++)
            {
                var animation = (JObject)animations[i];
                var clip = new PointerAnimationClip((string)animation["name"] ?? "Clip_" + i);
                new ClipBuilder(glb, scene, getMaterial, clip, problems).Build(animation);
                clips.Add(clip);
            }

            return clips;
        }

        /// <summary>
        /// Holds the state for a single animation. Its two dictionaries live only as long as one
        /// clip, so channels share an emissive or texture-transform track only within the same
        /// animation.
        /// </summary>
        sealed class ClipBuilder
        {
            readonly GlbBuffer glb;
            readonly JObject json;
            readonly GltfSceneBinding scene;
            readonly Func<int, Material> getMaterial;
            readonly PointerAnimationClip clip;
            readonly List<string> problems;

            // Một track mỗi thuộc tính phải xuất hiện đúng một lần — nhiều kênh cùng điều khiển
            // emissive phải cộng dồn chớ không được ghi đè nhau.
            readonly Dictionary<string, TextureTransformTrack> textureTransforms =
                new Dictionary<string, TextureTransformTrack>();
            /// <summary>
            /// Keyed by material index, so emissiveFactor and emissiveStrength channels on one
            /// material land in the same EmissiveTrack.
            /// </summary>
            readonly Dictionary<int, EmissiveTrack> emissives = new Dictionary<int, EmissiveTrack>();

            public ClipBuilder(GlbBuffer glb, GltfSceneBinding scene, Func<int, Material> getMaterial,
                PointerAnimationClip clip, List<string> problems)
            {
                this.glb = glb;
                json = glb.Json;
                this.scene = scene;
                this.getMaterial = getMaterial;
                this.clip = clip;
                this.problems = problems;
            }

            /// <summary>
            /// If either array is missing, the clip keeps a zero duration and gets no tracks.
            /// </summary>
            public void Build(JObject animation)
            {
                var samplers = animation["samplers"] as JArray;
                var channels = animation["channels"] as JArray;
                if (samplers == null || channels == null)
                    return;

                // Mọi sampler — kể cả sampler phục vụ khối ANIMATION nguyên bản — đều góp vào độ dài clip,
                // nếu không cảnh hoạt hình sẽ bị cắt ngắn hơn cho đến khi pointer được phát lại.
                foreach (var sampler in samplers)
                {
                    // Duration is the largest last input time across samplers, so samplers ending
                    // at 2.0 and 3.5 give 3.5. An unreadable input is ignored here and reported
                    // later only if a chosen channel uses it.
                    try
                    {
                        var times = glb.ReadFloats((int)sampler["input"]);
                        if (times.Length > 0)
                            clip.Duration = Mathf.Max(clip.Duration, times[times.Length - 1]);
                    }
                    catch (Exception)
                    {
                        // Sampler này tự khối ANIMATION nguyên bản đọc — nó sẽ báo lỗi chính xác.
                    }
                }

                // Each channel either becomes a track or is skipped. Errors are caught per
                // channel, so one bad channel does not stop the others.
                foreach (var channel in channels)
                {
                    var target = channel["target"];
                    if (target == null)
                        continue;

                    var path = (string)target["path"];
                    // Null-conditional access yields null when the target has no extensions or no
                    // pointer entry.
                    var pointer = (string)target["extensions"]?["KHR_animation_pointer"]?["pointer"];
                    var overridesLegacy = false;

                    // A "pointer" channel with no pointer string has nothing to resolve and is
                    // dropped silently.
                    if (path == "pointer")
                    {
                        if (pointer == null)
                            continue;
                    }
                    else if (IsStandardPath(path) && target["node"] != null && UsesSparse(samplers, channel))
                    {
                        // Kênh TRS truyền thống mà glTFast bóc sai thì phục vụ bằng dạng pointer.
                        pointer = "/nodes/" + (int)target["node"] + "/" + path;
                        // The flag is copied onto the resulting track below, marking it as a
                        // replacement for a standard channel rather than a pointer channel.
                        overridesLegacy = true;
                    }
                    else
                    {
                        // Đã có khối ANIMATION nguyên bản phục vụ, hoặc cần phương án dự phòng
                        // mà glTFast đã đọc đúng — không phát lại.
                        continue;
                    }

                    // Anything thrown here is recorded as "pointer (message)" and the channel is
                    // skipped. That includes a bad sampler index, an unreadable accessor, a
                    // PointerSampler count mismatch, or an unsupported or unbound pointer.
                    try
                    {
                        var sampler = samplers[(int)channel["sampler"]];
                        var track = Resolve(pointer, new PointerSampler(
                            glb.ReadFloats((int)sampler["input"]),
                            glb.ReadFloats((int)sampler["output"]),
                            ParseInterpolation((string)sampler["interpolation"])));
                        // Resolve returns null when the channel was added to a texture-transform
                        // or emissive track that already exists. That track is already in
                        // clip.Tracks, and adding it again would apply it twice per frame.
                        if (track != null)
                        {
                            track.OverridesLegacy = overridesLegacy;
                            clip.Tracks.Add(track);
                        }
                    }
                    catch (Exception ex)
                    {
                        problems.Add(pointer + " (" + ex.Message + ")");
                    }
                }
            }

            /// <summary>
            /// These are the four glTF channel paths that have a pointer equivalent under
            /// /nodes/N/.
            /// </summary>
            static bool IsStandardPath(string path)
            {
                return path == "translation" || path == "rotation" || path == "scale" || path == "weights";
            }

            // Chỉ can thiệp khi sampler thật sự là sparse (có "sparse" hoặc không có bufferView) —
            // khi đó giá trị tin cậy duy nhất là dữ liệu gốc trong file. Sampler hay accessor không đọc được
            // thì ghi vào problems, không bỏ dở các kênh còn lại.
            bool UsesSparse(JArray samplers, JToken channel)
            {
                try
                {
                    var sampler = samplers[(int)channel["sampler"]];
                    return IsSparse((int)sampler["input"]) || IsSparse((int)sampler["output"]);
                }
                catch (Exception ex)
                {
                    // The message uses the same "/nodes/N/path (message)" shape as pointer
                    // problems, so both kinds read alike in the list.
                    problems.Add("/nodes/" + channel["target"]["node"] + "/" + channel["target"]["path"] + " (" + ex.Message + ")");
                    return false;
                }
            }

            /// <summary>
            /// An accessor with no bufferView takes its values only from sparse data over zeros, so
            /// it is treated as sparse. When the accessors array is missing the result is false,
            /// and an out-of-range index throws, which UsesSparse catches.
            /// </summary>
            bool IsSparse(int accessorIndex)
            {
                var accessor = json["accessors"]?[accessorIndex];
                return accessor != null && (accessor["sparse"] != null || accessor["bufferView"] == null);
            }

            /// <summary>
            /// Patterns are tried in a fixed order and the first match wins. A pointer that matches
            /// none throws NotSupportedException, which the channel loop records as a problem.
            /// </summary>
            PointerTrack Resolve(string pointer, PointerSampler sampler)
            {
                Match m;

                if ((m = NodePointer.Match(pointer)).Success)
                {
                    var nodeIndex = int.Parse(m.Groups[1].Value);
                    switch (m.Groups[2].Value)
                    {
                        // Node weights drive that node's own skinned renderers, whereas
                        // /meshes/N/weights gathers the renderers of every node that uses the
                        // mesh.
                        case "weights":
                            return new WeightsTrack(sampler, scene.GetSkinnedRenderers(nodeIndex));
                        case "translation":
                            return new TransformTrack(sampler, RequireNode(nodeIndex).transform,
                                TransformTrack.Property.Translation);
                        case "rotation":
                            return new TransformTrack(sampler, RequireNode(nodeIndex).transform,
                                TransformTrack.Property.Rotation);
                        // The regex allows only four names and the other three are handled above,
                        // so the default is scale.
                        default:
                            return new TransformTrack(sampler, RequireNode(nodeIndex).transform,
                                TransformTrack.Property.Scale);
                    }
                }

                if ((m = NodeVisibilityPointer.Match(pointer)).Success)
                    return new VisibilityTrack(sampler, RequireNode(int.Parse(m.Groups[1].Value)));

                if ((m = MeshWeightsPointer.Match(pointer)).Success)
                    return new WeightsTrack(sampler, MeshRenderers(int.Parse(m.Groups[1].Value)));

                if ((m = MaterialPointer.Match(pointer)).Success)
                    return ResolveMaterial(int.Parse(m.Groups[1].Value), m.Groups[2].Value, sampler);

                if ((m = LightPointer.Match(pointer)).Success)
                    return ResolveLight(int.Parse(m.Groups[1].Value), m.Groups[2].Value, sampler);

                // Collects a Camera from every node whose "camera" equals the index. Nodes without
                // a built Camera are skipped, so the track may end up with no cameras at all.
                if ((m = CameraPointer.Match(pointer)).Success)
                {
                    var cameraIndex = int.Parse(m.Groups[1].Value);
                    var cameras = new List<Camera>();
                    ForEachNode(node => (int?)node["camera"] == cameraIndex,
                        i => AddIfNotNull(cameras, scene.FindOnNode<Camera>(i)));
                    return new CameraTrack(sampler, cameras.ToArray(), m.Groups[2].Value == "orthographic/ymag");
                }

                throw new NotSupportedException("chưa hỗ trợ pointer này");
            }

            /// <summary>
            /// A material index with no built material throws. Exact paths map straight to shader
            /// property names, and any other path must be a texture-transform path or it throws
            /// NotSupportedException.
            /// </summary>
            PointerTrack ResolveMaterial(int index, string path, PointerSampler sampler)
            {
                var material = getMaterial(index);
                if (material == null)
                    throw new ArgumentException("không có material " + index);

                switch (path)
                {
                    case "pbrMetallicRoughness/baseColorFactor":
                        return new BaseColorTrack(sampler, material);
                    case "pbrMetallicRoughness/metallicFactor":
                        return new MaterialFloatTrack(sampler, material, "metallicFactor");
                    case "pbrMetallicRoughness/roughnessFactor":
                        return new MaterialFloatTrack(sampler, material, "roughnessFactor");
                    case "alphaCutoff":
                        return new MaterialFloatTrack(sampler, material, "alphaCutoff");
                    case "normalTexture/scale":
                        return new MaterialFloatTrack(sampler, material, "normalTexture_scale");
                    case "occlusionTexture/strength":
                        return new MaterialFloatTrack(sampler, material, "occlusionTexture_strength");
                    // Both emissive paths go to the same per-material track, and the bool picks
                    // which sampler slot is filled.
                    case "emissiveFactor":
                        return AddEmissive(index, material, sampler, true);
                    case "extensions/KHR_materials_emissive_strength/emissiveStrength":
                        return AddEmissive(index, material, sampler, false);
                }

                var transform = TextureTransformPath.Match(path);
                if (!transform.Success)
                    throw new NotSupportedException("chưa hỗ trợ thuộc tính material này");

                var texturePath = transform.Groups[1].Value;
                // The key joins the material index and texture path, for example
                // "2/pbrMetallicRoughness/baseColorTexture". Offset, scale and rotation channels
                // for one texture therefore share one track.
                var key = index + "/" + texturePath;
                var created = !textureTransforms.TryGetValue(key, out var track);
                if (created)
                {
                    // The name is the last path segment, such as "baseColorTexture" from
                    // "pbrMetallicRoughness/baseColorTexture".
                    var name = texturePath.Substring(texturePath.LastIndexOf('/') + 1);
                    ReadStaticTextureTransform(index, texturePath, out var offset, out var scale, out var rotation);
                    track = new TextureTransformTrack(material, name, offset, scale, rotation);
                    textureTransforms.Add(key, track);
                }

                // A later channel for the same component of the same texture replaces the earlier
                // sampler rather than combining with it.
                switch (transform.Groups[2].Value)
                {
                    case "offset": track.OffsetSampler = sampler; break;
                    case "scale": track.ScaleSampler = sampler; break;
                    default: track.RotationSampler = sampler; break;
                }
                // Only the channel that creates the track returns it. Later channels return null
                // so the track is added once.
                return created ? track : null;
            }

            /// <summary>
            /// Static factor and strength are read from the material JSON only when the track is
            /// first created, defaulting to black and 1 when absent.
            /// </summary>
            PointerTrack AddEmissive(int index, Material material, PointerSampler sampler, bool isFactor)
            {
                var created = !emissives.TryGetValue(index, out var track);
                if (created)
                {
                    var materialJson = json["materials"]?[index];
                    var factor = materialJson?["emissiveFactor"] is JArray f
                        ? new Color((float)f[0], (float)f[1], (float)f[2])
                        : Color.black;
                    var strength = (float?)materialJson?["extensions"]?
                        ["KHR_materials_emissive_strength"]?["emissiveStrength"] ?? 1f;
                    track = new EmissiveTrack(material, factor, strength);
                    emissives.Add(index, track);
                }

                if (isFactor) track.FactorSampler = sampler;
                else track.StrengthSampler = sampler;
                return created ? track : null;
            }

            PointerTrack ResolveLight(int index, string path, PointerSampler sampler)
            {
                // A missing glTF intensity counts as 1, matching the KHR_lights_punctual default.
                var gltfIntensity = (float?)json["extensions"]?["KHR_lights_punctual"]?["lights"]?[index]?["intensity"] ?? 1f;
                var lights = new List<Light>();
                // Tỉ số giữa cường độ đèn đã dựng và cường độ gốc trong GLB, lưu riêng cho từng đèn.
                var scales = new List<float>();
                ForEachNode(node => (int?)node["extensions"]?["KHR_lights_punctual"]?["light"] == index,
                    i =>
                    {
                        var light = scene.FindOnNode<Light>(i);
                        if (light == null) return;
                        lights.Add(light);
                        // For example, a built light of intensity 5 whose glTF intensity is 10
                        // gets 0.5. A glTF intensity of zero or less gets 1, so there is no
                        // division by zero.
                        scales.Add(gltfIntensity > 0f ? light.intensity / gltfIntensity : 1f);
                    });

                // Because the regex allows only five paths, anything not matched explicitly is the
                // outer cone angle.
                var property = path == "color" ? LightTrack.Property.Color
                    : path == "intensity" ? LightTrack.Property.Intensity
                    : path == "range" ? LightTrack.Property.Range
                    : path == "spot/innerConeAngle" ? LightTrack.Property.InnerConeAngle
                    : LightTrack.Property.OuterConeAngle;
                return new LightTrack(sampler, lights.ToArray(), scales.ToArray(), property);
            }

            // Giá trị tĩnh của texture transform phải từ khối gốc, không từ giá trị cơ sở của package —
            // không thì phần pointer chưa animate sẽ bị ép về mặc định.
            void ReadStaticTextureTransform(int materialIndex, string texturePath,
                out Vector2 offset, out Vector2 scale, out float rotation)
            {
                // These are the identity transform values, kept for every component the JSON does
                // not set.
                offset = Vector2.zero;
                scale = Vector2.one;
                rotation = 0f;

                // Walks the texture path one segment at a time, so
                // "pbrMetallicRoughness/baseColorTexture" reaches
                // materials[i].pbrMetallicRoughness.baseColorTexture. Any missing segment leaves
                // null and the defaults stand.
                JToken texture = json["materials"]?[materialIndex];
                foreach (var part in texturePath.Split('/'))
                    texture = texture?[part];
                var transform = texture?["extensions"]?["KHR_texture_transform"];
                if (transform == null)
                    return;

                if (transform["offset"] is JArray o)
                    offset = new Vector2((float)o[0], (float)o[1]);
                if (transform["scale"] is JArray s)
                    scale = new Vector2((float)s[0], (float)s[1]);
                if (transform["rotation"] != null)
                    rotation = (float)transform["rotation"];
            }

            /// <summary>
            /// Renderers from every node referencing the mesh are merged into one array. The array
            /// is empty when no node uses it, which WeightsTrack then rejects.
            /// </summary>
            SkinnedMeshRenderer[] MeshRenderers(int meshIndex)
            {
                var renderers = new List<SkinnedMeshRenderer>();
                ForEachNode(node => (int?)node["mesh"] == meshIndex,
                    i => renderers.AddRange(scene.GetSkinnedRenderers(i)));
                return renderers.ToArray();
            }

            /// <summary>
            /// Throws instead of returning null, so a pointer to a node that was not built becomes
            /// a recorded problem rather than a track with no target.
            /// </summary>
            GameObject RequireNode(int index)
            {
                var node = scene.GetNode(index);
                if (node == null)
                    throw new ArgumentException("node " + index + " không có trong scene đã dựng");
                return node;
            }

            /// <summary>
            /// Visits nodes in index order and does nothing when the JSON has no nodes array.
            /// </summary>
            void ForEachNode(Func<JToken, bool> predicate, Action<int> action)
            {
                if (!(json["nodes"] is JArray nodes))
                    return;
                for (var i = 0; i < nodes.Count; i++)
                    if (predicate(nodes[i]))
                        action(i);
            }

            /// <summary>
            /// The UnityEngine.Object constraint makes != use Unity's overloaded equality, so a
            /// destroyed component also counts as null.
            /// </summary>
            static void AddIfNotNull<T>(List<T> list, T item) where T : UnityEngine.Object
            {
                if (item != null)
                    list.Add(item);
            }

            /// <summary>
            /// A missing or unknown value gives Linear, which is the glTF default interpolation.
            /// </summary>
            static Interpolation ParseInterpolation(string value)
            {
                switch (value)
                {
                    case "STEP": return Interpolation.Step;
                    case "CUBICSPLINE": return Interpolation.CubicSpline;
                    default: return Interpolation.Linear;
                }
            }
        }
    }

    // ---------------------------------------------------------------------
    // Sampler
    // ---------------------------------------------------------------------

    // Một sampler của GLB: dữ liệu input/output đọc từ file. Khung hình được tìm bằng tìm kiếm nhị phân
    // trên timeline.
    public sealed class PointerSampler
    {
        /// <summary>
        /// Times must be ascending, because Sample looks keys up with a binary search.
        /// </summary>
        readonly float[] times;
        readonly float[] values;
        readonly Interpolation interpolation;

        /// <summary>
        /// Values per key per output, derived in the constructor from the array lengths.
        /// </summary>
        public int Components { get; }
        /// <summary>
        /// Safe to index because the constructor rejects an empty time array.
        /// </summary>
        public float Duration => times[times.Length - 1];

        // Cubic: mỗi keyframe lưu thêm tiếp tuyến vào và ra, theo thứ tự của đặc tả.
        bool Cubic => interpolation == Interpolation.CubicSpline;

        /// <summary>
        /// For example, 10 keyframes with CUBICSPLINE and 90 values give 90 / (10 × 3) = 3
        /// components. With 91 values the integer division still gives 3, but 3 × 30 ≠ 91, so it
        /// throws.
        /// </summary>
        public PointerSampler(float[] times, float[] values, Interpolation interpolation)
        {
            if (times == null || times.Length == 0)
                throw new ArgumentException("Sampler không có keyframe.");

            var valuesPerKey = interpolation == Interpolation.CubicSpline ? 3 : 1;
            Components = values.Length / (times.Length * valuesPerKey);
            if (Components == 0 || Components * times.Length * valuesPerKey != values.Length)
                throw new ArgumentException("Số giá trị không khớp số keyframe.");

            this.times = times;
            this.values = values;
            this.interpolation = interpolation;
        }

        // Đặc tả: nội suy đóng kẹp ở hai đầu timeline.
        public void Sample(float time, float[] result, bool isQuaternion = false)
        {
            // Covers a single-key sampler and any time at or before the first key, so negative
            // times return the first key.
            var last = times.Length - 1;
            if (last == 0 || time <= times[0])
            {
                CopyKey(0, result);
                return;
            }
            if (time >= times[last])
            {
                CopyKey(last, result);
                return;
            }

            // An exact hit returns that key. Otherwise the bitwise complement is the index of the
            // first larger time. With times [0, 1, 2] and time 1.5 the search returns ~2, so next
            // is 2, from is 1 and t is 0.5.
            var index = Array.BinarySearch(times, time);
            if (index >= 0)
            {
                CopyKey(index, result);
                return;
            }

            var next = ~index;
            var from = next - 1;
            var duration = times[next] - times[from];
            // Two keys with equal times would give a zero duration, so t falls back to 0 and the
            // earlier key is used.
            var t = duration > 0f ? (time - times[from]) / duration : 0f;

            switch (interpolation)
            {
                case Interpolation.Step:
                    CopyKey(from, result);
                    break;

                case Interpolation.Linear:
                    // Quaternions are slerped only when the caller asks for it and there are four
                    // components. Everything else is lerped component by component.
                    if (isQuaternion && Components == 4)
                    {
                        var q = Quaternion.Slerp(KeyQuaternion(from), KeyQuaternion(next), t);
                        result[0] = q.x; result[1] = q.y; result[2] = q.z; result[3] = q.w;
                    }
                    else
                    {
                        for (var i = 0; i < Components; i++)
                            result[i] = Mathf.LerpUnclamped(Value(from, i), Value(next, i), t);
                    }
                    break;

                case Interpolation.CubicSpline:
                    // Hermite với tiếp tuyến nhân với độ dài khung đúng như đặc tả quy định.
                    var t2 = t * t;
                    var t3 = t2 * t;
                    // These are the cubic Hermite basis functions. At t = 0, h00 is 1 and the rest
                    // are 0, and at t = 1, h01 is 1, so the curve passes through both keyframe
                    // values.
                    var h00 = 2f * t3 - 3f * t2 + 1f;
                    var h10 = t3 - 2f * t2 + t;
                    var h01 = -2f * t3 + 3f * t2;
                    var h11 = t3 - t2;
                    for (var i = 0; i < Components; i++)
                        result[i] = h00 * Value(from, i)
                                    + h10 * duration * OutTangent(from, i)
                                    + h01 * Value(next, i)
                                    + h11 * duration * InTangent(next, i);
                    // A Hermite blend of unit quaternions is generally not unit length, so
                    // rotations are renormalized.
                    if (isQuaternion && Components == 4)
                        Normalize4(result);
                    break;
            }
        }

        /// <summary>
        /// Cubic keys are stored as in-tangent, value, out-tangent, one block of Components floats
        /// each. With 3 components, key 2's value starts at (2 × 3 + 1) × 3 = 21, its in-tangent at
        /// 18 and its out-tangent at 24.
        /// </summary>
        float Value(int key, int c) => values[(Cubic ? key * 3 + 1 : key) * Components + c];
        float InTangent(int key, int c) => values[key * 3 * Components + c];
        float OutTangent(int key, int c) => values[(key * 3 + 2) * Components + c];

        void CopyKey(int key, float[] result) { for (var i = 0; i < Components; i++) result[i] = Value(key, i); }
        Quaternion KeyQuaternion(int key) => new Quaternion(Value(key, 0), Value(key, 1), Value(key, 2), Value(key, 3));
        /// <summary>
        /// A near-zero vector is left unchanged, so there is no division by a tiny length.
        /// </summary>
        static void Normalize4(float[] v)
        {
            var len = Mathf.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2] + v[3] * v[3]);
            if (len < 1e-8f) return;
            for (var i = 0; i < 4; i++) v[i] /= len;
        }
    }

    // ---------------------------------------------------------------------
    // Track
    // ---------------------------------------------------------------------

    public abstract class PointerTrack
    {
        public abstract float Duration { get; }
        public abstract void Apply(float time);

        // Track được dựng từ kênh TRS truyền thống có sampler sparse, thay cho bản glTFast đã dựng.
        public bool OverridesLegacy { get; internal set; }

        /// <summary>
        /// Null samplers are ignored, and if all are null the duration is 0.
        /// </summary>
        protected static float MaxDuration(params PointerSampler[] samplers)
        {
            var d = 0f;
            foreach (var s in samplers)
                if (s != null)
                    d = Mathf.Max(d, s.Duration);
            return d;
        }
    }

    // Track có một sampler, giá trị đưa lên đối tượng là bản sao của dữ liệu gốc.
    public abstract class SingleSamplerTrack : PointerTrack
    {
        protected readonly PointerSampler sampler;
        /// <summary>
        /// The length is at least the component count, so Sample can always write all of them, and
        /// at least 4 so a quaternion or RGBA result also fits.
        /// </summary>
        protected readonly float[] value; // đủ cho cả quaternion và RGBA

        protected SingleSamplerTrack(PointerSampler sampler)
        {
            this.sampler = sampler;
            value = new float[Mathf.Max(4, sampler.Components)];
        }

        public override float Duration => sampler.Duration;

        /// <summary>
        /// Throwing here during construction turns a wrong-sized sampler into a recorded problem
        /// instead of a track that reads past its data.
        /// </summary>
        protected void RequireComponents(int expected, string what)
        {
            if (sampler.Components != expected)
                throw new ArgumentException(what + " cần " + expected + " giá trị mỗi keyframe, file có " + sampler.Components + ".");
        }
    }

    // node.translation / rotation / scale. Mọi keyframe được đổi hệ tay (lật trục X) như glTFast làm với
    // node tĩnh, nên khớp tư thế tĩnh mà không cần dàn xếp riêng ở đầu clip.
    public sealed class TransformTrack : SingleSamplerTrack
    {
        public enum Property { Translation, Rotation, Scale }

        readonly Transform target;
        readonly Property property;

        public TransformTrack(PointerSampler sampler, Transform target, Property property) : base(sampler)
        {
            // Rotation needs four components (a quaternion) and the other properties need three.
            RequireComponents(property == Property.Rotation ? 4 : 3, property.ToString());
            this.target = target;
            this.property = property;
        }

        public override void Apply(float time)
        {
            if (target == null)
                return;

            switch (property)
            {
                case Property.Translation:
                    sampler.Sample(time, value);
                    // glTF is right-handed and Unity left-handed, so positions flip the X sign.
                    target.localPosition = new Vector3(-value[0], value[1], value[2]);
                    break;
                case Property.Rotation:
                    sampler.Sample(time, value, isQuaternion: true);
                    // Mirroring the X axis maps a quaternion (x, y, z, w) to (x, −y, −z, w), the
                    // same flip applied to positions.
                    target.localRotation = new Quaternion(value[0], -value[1], -value[2], value[3]);
                    break;
                default:
                    sampler.Sample(time, value);
                    target.localScale = new Vector3(value[0], value[1], value[2]);
                    break;
            }
        }
    }

    // node/mesh.weights → gán thẳng trọng số blend shape lên mọi renderer
    // của node đó; không cần cặp channel/sampler phụ.
    public sealed class WeightsTrack : SingleSamplerTrack
    {
        readonly SkinnedMeshRenderer[] renderers;

        /// <summary>
        /// A node or mesh with no renderers throws, and the builder records it as a problem.
        /// </summary>
        public WeightsTrack(PointerSampler sampler, SkinnedMeshRenderer[] renderers) : base(sampler)
        {
            if (renderers == null || renderers.Length == 0)
                throw new ArgumentException("Node không có mesh morph target.");
            this.renderers = renderers;

            foreach (var r in renderers)
                FitBoundsToMorphTargets(r);
        }

        // Morph target có thể dịch vertex ra ngoài AABB của mesh gốc, còn localBounds không tính blend shape,
        // nên mesh có thể bị cull sai. Mở rộng bounds theo delta của các blend shape (chỉ với renderer
        // không có rootBone).
        static void FitBoundsToMorphTargets(SkinnedMeshRenderer renderer)
        {
            var mesh = renderer != null ? renderer.sharedMesh : null;
            if (mesh == null || mesh.blendShapeCount == 0 || !mesh.isReadable || renderer.rootBone != null)
                return;

            // The delta buffer is reused for every shape. Min and max start at zero, so the bounds
            // can only grow.
            var delta = new Vector3[mesh.vertexCount];
            var min = Vector3.zero;
            var max = Vector3.zero;
            for (var shape = 0; shape < mesh.blendShapeCount; shape++)
            {
                // Dùng khung cuối (trọng số lớn nhất) của mỗi blend shape.
                var frame = mesh.GetBlendShapeFrameCount(shape) - 1;
                mesh.GetBlendShapeFrameVertices(shape, frame, delta, null, null);
                foreach (var d in delta)
                {
                    min = Vector3.Min(min, d);
                    max = Vector3.Max(max, d);
                }
            }

            // For example, with original bounds from −1 to 1 on X and deltas from −0.2 to 0.5, the
            // X range becomes −1.2 to 1.5. Extremes from all shapes are combined as if every shape
            // were fully applied at once.
            var bounds = mesh.bounds;
            bounds.SetMinMax(bounds.min + min, bounds.max + max);
            renderer.localBounds = bounds;
        }

        public override void Apply(float time)
        {
            sampler.Sample(time, value);
            foreach (var r in renderers)
            {
                if (r == null || r.sharedMesh == null)
                    continue;
                // Weights are written by index up to the smaller of the sampled count and the
                // mesh's blend shape count, so extra values or extra shapes are left untouched.
                var n = Mathf.Min(sampler.Components, r.sharedMesh.blendShapeCount);
                for (var i = 0; i < n; i++)
                    r.SetBlendShapeWeight(i, value[i]);
            }
        }
    }

    // KHR_node_visibility: bật/tắt GameObject của node theo giá trị lấy mẫu (> 0.5 là hiện).
    public sealed class VisibilityTrack : SingleSamplerTrack
    {
        readonly GameObject target;

        public VisibilityTrack(PointerSampler sampler, GameObject target) : base(sampler)
        {
            this.target = target;
        }

        public override void Apply(float time)
        {
            if (target == null)
                return;

            sampler.Sample(time, value);
            // With linear interpolation between 0 and 1, the node switches state exactly halfway
            // between the two keys.
            var visible = value[0] > 0.5f;
            // SetActive is called only when the state actually changes, not on every frame.
            if (target.activeSelf != visible)
                target.SetActive(visible);
        }
    }

    // pointer trỏ thẳng vào materials[i]/... — float trực tiếp lên chính material đó.
    public sealed class MaterialFloatTrack : SingleSamplerTrack
    {
        readonly Material material;
        readonly int propertyId;

        public MaterialFloatTrack(PointerSampler sampler, Material material, string property)
            : base(sampler)
        {
            RequireComponents(1, property);
            // The property name is resolved once here. A shader without it throws during
            // construction instead of failing silently on every Apply.
            propertyId = Shader.PropertyToID(property);
            if (!material.HasProperty(propertyId))
                throw new ArgumentException("Shader " + material.shader.name + " không có " + property + ".");
            this.material = material;
        }

        public override void Apply(float time)
        {
            sampler.Sample(time, value);
            material.SetFloat(propertyId, value[0]);
        }
    }

    // baseColorFactor là linear (RGBA), còn shader của package so màu theo sRGB — Color.gamma chỉ đổi
    // gamma ba kênh màu, alpha giữ nguyên.
    public sealed class BaseColorTrack : SingleSamplerTrack
    {
        static readonly int BaseColorId = Shader.PropertyToID("baseColorFactor");

        readonly Material material;

        public BaseColorTrack(PointerSampler sampler, Material material) : base(sampler)
        {
            RequireComponents(4, "baseColorFactor");
            if (!material.HasProperty(BaseColorId))
                throw new ArgumentException("Shader " + material.shader.name + " không có baseColorFactor.");
            this.material = material;
        }

        public override void Apply(float time)
        {
            sampler.Sample(time, value);
            // The four sampled values are used as RGBA, and .gamma converts the color before it is
            // sent to the shader.
            material.SetVector(BaseColorId, new Color(value[0], value[1], value[2], value[3]).gamma);
        }
    }

    // emissiveFactor và KHR_materials_emissive_strength là hai kênh riêng trong glTF — mỗi kênh có sampler
    // riêng, kênh không được animate dùng giá trị tĩnh; màu đưa lên material là factor × strength.
    public sealed class EmissiveTrack : PointerTrack
    {
        static readonly int EmissiveId = Shader.PropertyToID("emissiveFactor");

        readonly Material material;
        readonly Color staticFactor;
        readonly float staticStrength;
        public PointerSampler FactorSampler { get; set; }
        public PointerSampler StrengthSampler { get; set; }
        /// <summary>
        /// One buffer is used for both samplers. The factor is copied out into a Color before the
        /// strength sample overwrites the buffer.
        /// </summary>
        readonly float[] buffer = new float[4];

        // Giá trị tĩnh (khi chỉ 1 trong 2 kênh được animate) phải giống đúng giá trị gốc của material đó.
        public EmissiveTrack(Material material, Color staticFactor, float staticStrength)
        {
            if (!material.HasProperty(EmissiveId))
                throw new ArgumentException("Shader " + material.shader.name + " không có emissiveFactor.");
            this.material = material;
            this.staticFactor = staticFactor;
            this.staticStrength = staticStrength;
            // The keyword is enabled when the track is built, before any Apply, and it stays on.
            material.EnableKeyword("_EMISSIVE");
        }

        public override float Duration => MaxDuration(FactorSampler, StrengthSampler);

        public override void Apply(float time)
        {
            var factor = staticFactor;
            if (FactorSampler != null) { FactorSampler.Sample(time, buffer); factor = new Color(buffer[0], buffer[1], buffer[2]); }
            var strength = staticStrength;
            if (StrengthSampler != null) { StrengthSampler.Sample(time, buffer); strength = buffer[0]; }
            // For example, a factor of (1, 0.5, 0) with strength 2 gives (2, 1, 0). Alpha is
            // always 1.
            material.SetColor(EmissiveId, new Color(factor.r * strength, factor.g * strength, factor.b * strength, 1f));
        }
    }

}
