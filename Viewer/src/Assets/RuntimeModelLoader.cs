/*
 * Loads a glTF or GLB model at runtime as a child of this object, from an http(s) or file URL or a
 * local path, and replaces any model loaded before. Load restarts the load token, tears down the
 * previous model, and starts LoadAsync. LoadAsync downloads the bytes and has glTFast parse and
 * instantiate them. It then reads KHR_animation_pointer clips from the raw GLB with a separate
 * parser, starts animation, frames the orbit camera and can add colliders. For GLB files it then
 * creates an LOD loader that swaps in finer meshes and textures in the background, and changing
 * LodQuality restarts that step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using GLTFast;
using GLTFast.Logging;
using GltfLod;
using GLTFast.Materials;
using GLTFast.Schema;
using GltfPointer;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

public sealed class RuntimeModelLoader : MonoBehaviour
{
    [Tooltip("URL http(s) hoặc đường dẫn file tuyệt đối trên máy. Chỉ dùng khi Load On Start.")]
    [SerializeField]
    private string modelUrl = "https://cdn.viewer.example/models/boatfix.glb";

    [Tooltip("Tắt khi ViewerUI lấy modelUrl từ Space API rồi gọi Load().")]
    [SerializeField]
    private bool loadOnStart;

    [SerializeField]
    private bool playAnimation = true;

    [Tooltip("Mức LOD cao nhất được tải: High = mức 0, Medium = mức 1, Low = mức 2. Mesh/texture nào không có mức đó thì giữ bản gốc.")]
    [SerializeField]
    private LodQuality lodQuality;

    [Tooltip("Model cắt LOD: sau khi hiện bản thấp thì tải tiếp bản nét.")]
    [SerializeField]
    private bool loadLods = true;

    [Tooltip("Màn hình điện thoại nhỏ, texture lớn hơn mức này không thấy nét hơn mà tốn bộ nhớ.")]
    [SerializeField]
    private int mobileMaxLodTextureSize = 1024;

    [Tooltip("Cạnh dài nhất của texture LOD, 0 là không giới hạn. Áp thêm lên trên Lod Quality.")]
    [SerializeField]
    private int desktopMaxLodTextureSize;

    [Tooltip("Gắn MeshCollider ngay lúc tải xong (decor). Model của space thì để ViewerWalkCamera gắn lúc vào đi bộ.")]
    [SerializeField]
    private bool addColliders;

    [SerializeField]
    private ViewerOrbitCamera orbitCamera;

    /// <summary>
    /// Set only after a fully successful import, so FindNode, pointer animation and LOD always see
    /// a complete import or null.
    /// </summary>
    private GltfImport gltfImport;
    private GltfSceneBinding sceneBinding;
    private GltfLodLoader lodLoader;
    private Animation gltfAnimation;
    /// <summary>
    /// Raw GLB bytes kept only from the download until the pointer parser has read them, then
    /// cleared to free memory.
    /// </summary>
    private byte[] glbBytes;
    private CancellationTokenSource loadCts;
    private CancellationTokenSource lodCts;

    /// <summary>
    /// When true, glTFast gets a LoadingScreenDeferAgent so long imports yield frames; otherwise
    /// glTFast uses its default.
    /// </summary>
    private bool fastLoad;

    /// <summary>
    /// Bật cả lúc file LOD còn đang tải.
    /// </summary>
    public bool IsDone { get; private set; }

    public GameObject Model { get; private set; }

    public LodQuality LodQuality
    {
        get => lodQuality;
        // Assigning the current value does nothing. Before a loader exists, ApplyLods returns
        // early and the stored value is picked up when the load finishes.
        set
        {
            if (lodQuality == value) return;
            lodQuality = value;
            ApplyLods();
        }
    }

    public bool AddColliders
    {
        get => addColliders;
        set => addColliders = value;
    }

    public ModelAnimationPlayer Animations { get; private set; }

    /// <summary>
    /// Tìm node theo index, nếu tên không khớp thì tìm theo tên trong toàn bộ model đã tải.
    /// </summary>
    public Transform FindNode(int index, string nodeName)
    {
        // Returns null until a load has completed, because both fields are assigned only on
        // success.
        if (gltfImport == null || sceneBinding == null) return null;

        // Thử index trước.
        if (string.IsNullOrEmpty(nodeName) || gltfImport.GetSourceNode(index)?.name == nodeName)
            return NodeTransform(index);

        // Index sai: tìm theo tên, nhưng chỉ khi tên là 1-1.
        var nodes = gltfImport.GetSourceRoot()?.Nodes;
        if (nodes == null) return null;

        // With nodes named A, B, A, searching for "B" returns node 1, while searching for "A"
        // finds 0 and then 2 and returns null.
        var found = -1;
        for (var i = 0; i < nodes.Count; i++)
        {
            if (nodes[i].name != nodeName) continue;
            if (found >= 0) return null; // trùng tên: không đoán
            found = i;
        }

        return found < 0 ? null : NodeTransform(found);
    }

    private Transform NodeTransform(int index)
    {
        var node = sceneBinding.GetNode(index);
        return node != null ? node.transform : null;
    }

    private void Start()
    {
        if (loadOnStart)
            Load(modelUrl);
    }

    /// <summary>
    /// The token is restarted before Unload, so a still-running LoadAsync sees cancellation and
    /// neither logs nor sets IsDone for the old model.
    /// </summary>
    public void Load(string url, bool fast = false)
    {
        modelUrl = url;
        fastLoad = fast;

        var ct = AsyncUtil.Restart(ref loadCts, destroyCancellationToken);
        Unload();
        LoadAsync(ct).Forget();
    }

    private void Unload()
    {
        // The old model object is destroyed first; the LOD work is then cancelled before its
        // loader is disposed, and the glTFast import is disposed last.
        if (Model != null) Destroy(Model);
        Model = null;
        Animations = null;
        gltfAnimation = null;
        sceneBinding = null;
        glbBytes = null;

        AsyncUtil.Cancel(ref lodCts);
        lodLoader?.Dispose();
        lodLoader = null;

        gltfImport?.Dispose();
        gltfImport = null;
    }

    private async UniTaskVoid LoadAsync(CancellationToken ct)
    {
        // IsDone stays false while loading and turns true after success or a logged error, but not
        // after cancellation.
        IsDone = false;
        try
        {
            Model = await LoadWithGltFastAsync(ct);

            // Pointer đọc bằng GLB-Reader của mình (glTFast bỏ qua phần mở rộng chưa hiểu).
            GlbBuffer glb = null;
            // glbBytes exists only for GLB input; if parsing fails, glb stays null and both
            // pointer clips and LOD loading are skipped.
            if (glbBytes != null)
                GlbBuffer.TryParse(glbBytes, out glb);
            glbBytes = null;

            SetupAnimation(Model, glb);
            // The log fires only when there is no animation at all, so playAnimation off with
            // animations present logs nothing.
            if (playAnimation && Animations != null)
                Animations.PlayAll(true);
            else if (Animations == null)
                Debug.Log("[Model] Model không có animation.", this);

            FrameModel(Model);

            if (addColliders)
                await ModelColliders.AddAsync(Model, ct);

            if (glb != null && loadLods)
            {
                lodLoader = new GltfLodLoader(gltfImport, Model, glb.Json, ToUri(modelUrl));
                // The size limit is chosen by platform once per load, before the first LOD pass.
                lodLoader.MaxTextureSize = Application.isMobilePlatform
                    ? mobileMaxLodTextureSize
                    : desktopMaxLodTextureSize;
                ApplyLods();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // Errors that arrive after cancellation belong to a superseded load and are dropped
            // silently.
            if (!ct.IsCancellationRequested)
                Debug.LogError($"Tải model thất bại: {error.Message}", this);
        }
        finally
        {
            // Không đặt IsDone khi huỷ: cái đang chạy là lần mới.
            if (!ct.IsCancellationRequested)
                IsDone = true;
        }
    }

    private async UniTask<GameObject> LoadWithGltFastAsync(CancellationToken ct)
    {
        var import = new GltfImport(deferAgent: fastLoad ? new LoadingScreenDeferAgent() : null);
        GameObject root = null;
        try
        {
            var uri = ToUri(modelUrl);

            var tStart = Time.realtimeSinceStartup;
            var bytes = await DownloadBytesAsync(uri, ct);
            var tDownload = Time.realtimeSinceStartup;

            // GLB bytes are handed to glTFast from memory. A .gltf is loaded again from its URI,
            // so the downloaded bytes serve only for this check and the timing log.
            var isGlb = IsGlb(bytes);
            var loaded = isGlb
                ? await import.Load(bytes, new System.Uri(uri), null, ct)
                : await import.Load(uri, null, ct);
            // Checked after each await so a load cancelled mid-way stops here even if glTFast
            // returned normally.
            ct.ThrowIfCancellationRequested();
            if (!loaded)
                throw new Exception("glTFast không đọc được file.");

            if (!isGlb)
                Debug.Log("[Model] File .gltf (không phải GLB): chưa đọc KHR_animation_pointer.", this);

            var tParse = Time.realtimeSinceStartup;

            root = new GameObject("Model");
            root.transform.SetParent(transform, false);

            var instantiator = new GameObjectInstantiator(import, root.transform);
            var binding = new GltfSceneBinding(instantiator);
            var instantiated = await import.InstantiateMainSceneAsync(instantiator, ct);
            ct.ThrowIfCancellationRequested();
            if (!instantiated)
                throw new Exception("glTFast không dựng được scene.");

            // Size is in MiB, so 3,145,728 bytes prints as 3.0 MB.
            Debug.Log($"[Model] Tải {tDownload - tStart:0.0}s · đọc {tParse - tDownload:0.0}s · " +
                      $"dựng {Time.realtimeSinceStartup - tParse:0.0}s ({bytes.Length / 1048576f:0.0} MB)", this);

            // State is published only here, after every step succeeded; on any failure the catch
            // destroys the partial root and disposes the import instead.
            gltfImport = import;
            sceneBinding = binding;
            glbBytes = isGlb ? bytes : null;
            gltfAnimation = instantiator.SceneInstance?.LegacyAnimation;

            return root;
        }
        catch
        {
            if (root != null) Destroy(root);
            import.Dispose();
            throw;
        }
    }

    private void SetupAnimation(GameObject model, GlbBuffer glb)
    {
        // Prefers the Animation component glTFast reported, falling back to searching the model.
        var legacy = gltfAnimation != null ? gltfAnimation : model.GetComponentInChildren<Animation>();
        var pointerClips = ReadPointerClips(glb);
        // No player is added when neither legacy nor pointer clips exist, leaving Animations null.
        if (legacy == null && (pointerClips == null || pointerClips.Count <= 0)) return;

        Animations = model.AddComponent<ModelAnimationPlayer>();
        Animations.Init(pointerClips, legacy);

        var names = new List<string>();
        foreach (var channel in Animations.Channels)
            names.Add(channel.Name);
        Debug.Log($"[Model] {names.Count} animation: {string.Join(", ", names)}", this);
    }

    private List<PointerAnimationClip> ReadPointerClips(GlbBuffer glb)
    {
        // Both the parsed GLB and the scene binding are needed to map pointer targets to live
        // objects.
        if (glb == null || sceneBinding == null) return null;

        try
        {
            var problems = new List<string>();
            // Materials are resolved through the current import by index while the clips are
            // built.
            var clips = PointerAnimationBuilder.Build(
                glb, sceneBinding, index => gltfImport.GetMaterial(index), problems);

            ReportProblems("kênh pointer", problems);

            var pointerTracks = 0;
            var overrides = 0;
            foreach (var clip in clips)
            foreach (var track in clip.Tracks)
            {
                // Tracks that override legacy channels are counted apart from pure pointer tracks,
                // so each log line reports its own total.
                if (track.OverridesLegacy) overrides++;
                else pointerTracks++;
            }

            if (pointerTracks > 0)
                Debug.Log($"[Model] {pointerTracks} kênh KHR_animation_pointer trong {clips.Count} animation.", this);
            if (overrides > 0)
                Debug.Log($"[Model] {overrides} kênh dùng accessor sparse (glTFast không đọc được), đã tự đọc lại.", this);

            return clips;
        }
        catch (Exception error)
        {
            Debug.LogWarning($"[Model] Không đọc được animation pointer: {error.Message}", this);
            // A parse failure yields null, so legacy animation can still be set up.
            return null;
        }
    }

    private void ApplyLods()
    {
        // Does nothing until a GLB with LOD data has loaded and a load token exists.
        if (lodLoader == null || !lodLoader.HasLods || loadCts == null) return;

        lodLoader.Quality = lodQuality;
        // Restarting the LOD token on each call cancels an apply still running for the previous
        // quality.
        ApplyLodsAsync(lodLoader, AsyncUtil.Restart(ref lodCts, loadCts.Token)).Forget();
    }

    private async UniTaskVoid ApplyLodsAsync(GltfLodLoader lods, CancellationToken ct)
    {
        try
        {
            var start = Time.realtimeSinceStartup;
            await lods.ApplyAsync(ct);

            // Logs only when at least one texture or mesh was actually replaced.
            if (lods.TexturesChanged + lods.MeshesChanged > 0)
                Debug.Log($"[Model] LOD ({lods.Quality}): đổi {lods.TexturesChanged} texture và {lods.MeshesChanged} mesh " +
                          $"({lods.Total} file, {Time.realtimeSinceStartup - start:0.0}s).", this);

            ReportProblems("file LOD", lods.Problems);
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            if (!ct.IsCancellationRequested)
                Debug.LogWarning($"[Model] Tải LOD thất bại: {error.Message}", this);
        }
    }

    private void ReportProblems(string what, List<string> problems)
    {
        if (problems.Count == 0) return;

        // At most ten entries are listed; with 13 problems, ten are shown and the tail reads "...
        // và 3".
        var shown = Mathf.Min(problems.Count, 10);
        var line = string.Join("\n  ", problems.GetRange(0, shown));
        var more = problems.Count > 10 ? $"\n  ... và {problems.Count - 10} {what} khác" : "";
        Debug.LogWarning($"[Model] Bỏ qua {problems.Count} {what}:\n  {line}{more}", this);
    }

    private static async UniTask<byte[]> DownloadBytesAsync(string uri, CancellationToken ct)
    {
        // The request is disposed by using even when the await throws or is cancelled.
        using var request = UnityWebRequest.Get(uri);

        try
        {
            await request.SendWebRequest().WithCancellation(ct);
        }
        catch (UnityWebRequestException error)
        {
            // Web errors become a plain Exception with the error text; cancellation is not caught
            // here and reaches the caller's cancellation handler.
            throw new Exception($"Tải file thất bại: {error.Error}");
        }

        return request.downloadHandler.data;
    }

    private static bool IsGlb(byte[] bytes)
    {
        // Null or inputs shorter than four bytes are treated as .gltf.
        return bytes != null
               && bytes.Length >= 4
               && BitConverter.ToUInt32(bytes, 0) == 0x46546C67; // "glTF"
    }

    private void FrameModel(GameObject model)
    {
        if (orbitCamera == null) return;

        var renderers = model.GetComponentsInChildren<Renderer>();
        if (renderers.Length == 0)
        {
            Debug.LogWarning("Model không có mesh để hiển thị.", this);
            return;
        }

        // Starts from the first renderer's bounds rather than a default Bounds, which would
        // wrongly include the origin.
        var bounds = renderers[0].bounds;
        for (var i = 1; i < renderers.Length; i++)
            bounds.Encapsulate(renderers[i].bounds);

        orbitCamera.FrameModel(bounds);
    }

    private static string ToUri(string url)
    {
        // The scheme check is case-sensitive, so anything else is treated as a file path. For
        // example, "models/a.glb" becomes a file URI of its full path resolved against the current
        // directory.
        if (url.StartsWith("http://") || url.StartsWith("https://") || url.StartsWith("file://"))
            return url;

        return new System.Uri(Path.GetFullPath(url)).AbsoluteUri;
    }

    /// <summary>
    /// The model is a child of this object, so it is destroyed along with it; only tokens and
    /// imports need explicit cleanup.
    /// </summary>
    private void OnDestroy()
    {
        AsyncUtil.Cancel(ref lodCts);
        AsyncUtil.Cancel(ref loadCts);
        lodLoader?.Dispose();
        gltfImport?.Dispose();
    }

    /// <summary>
    /// Nhường frame khi glTFast đã dùng quá 0.05s trong frame, để màn hình Loading không bị đứng.
    /// </summary>
    private sealed class LoadingScreenDeferAgent : IDeferAgent
    {
        private const float BudgetSeconds = 0.05f;

        private float frameStart;
        /// <summary>
        /// Starting at -1 forces the frame start to be recorded on the first call.
        /// </summary>
        private int frame = -1;

        public bool ShouldDefer() => ShouldDefer(0);

        public bool ShouldDefer(float duration)
        {
            if (Time.frameCount != frame)
            {
                frame = Time.frameCount;
                frameStart = Time.realtimeSinceStartup;
            }

            // Defers when the requested work would not fit in what is left of the frame budget.
            // With 0.03s already used and a duration of 0.03s, 0.02s remains, so it defers; with
            // duration 0, it defers only once the budget is exhausted.
            return duration > BudgetSeconds - (Time.realtimeSinceStartup - frameStart);
        }

        public async Task BreakPoint()
        {
            // Task.Yield hands control back so the frame can finish before glTFast continues.
            if (ShouldDefer()) await Task.Yield();
        }

        public async Task BreakPoint(float duration)
        {
            if (ShouldDefer(duration)) await Task.Yield();
        }
    }
}
