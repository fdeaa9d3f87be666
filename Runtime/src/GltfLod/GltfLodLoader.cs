/*
 * Swaps a loaded glTF model's textures and meshes for higher-detail versions listed in the
 * manifest, each downloaded and imported as its own GLB. Each manifest entry becomes a slot that
 * tracks which level is shown and which import owns its assets. On the first ApplyAsync, Prepare
 * links each slot to the materials and components that use the root asset. Each ApplyAsync then
 * picks a level per slot from Quality and MaxTextureSize, restores the root asset where no level
 * adds detail, and loads the remaining levels through a fixed number of concurrent lanes. A failed
 * load is recorded in Problems and leaves the slot as it was.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GLTFast;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using GltfPointer;

namespace GltfLod
{
    public sealed class GltfLodLoader : IDisposable
    {
        /// <summary>
        /// Level value meaning the root file's own asset is shown rather than a downloaded level.
        /// </summary>
        const int Root = -1;


        public int MaxConcurrent { get; set; } = 16;
        /// <summary>
        /// Cast to int and used as the first index into an entry's Levels, so 0 asks for the most
        /// detailed level.
        /// </summary>
        public LodQuality Quality { get; set; }
        /// <summary>
        /// Zero or less means no limit; otherwise texture levels whose larger side exceeds it are
        /// skipped.
        /// </summary>
        public int MaxTextureSize { get; set; }
        public bool HasLods => slots.Count > 0;
        public int Total { get; private set; }
        public int Completed { get; private set; }
        public int MeshesChanged { get; private set; }
        public int TexturesChanged { get; private set; }
        /// <summary>
        /// One line per failed job in the last ApplyAsync, as the level path followed by the error
        /// message.
        /// </summary>
        public List<string> Problems { get; } = new();

        readonly GltfImport root;
        readonly GameObject model;
        readonly Uri baseUri;
        readonly List<Slot> slots = new();
        /// <summary>
        /// Each distinct material with its texture property IDs, from the root import and from
        /// every renderer under the model.
        /// </summary>
        readonly List<(Material material, int[] properties)> materials = new();
        /// <summary>
        /// Prepare runs only once: after swaps, components hold LOD meshes, so matching them
        /// against root meshes again would miss them.
        /// </summary>
        bool prepared;
        bool disposed;

        /// <summary>
        /// Per-entry state; Import owns the assets of the currently shown level and is disposed
        /// when that level is replaced or restored.
        /// </summary>
        sealed class Slot
        {
            public LodEntry Entry;
            public GltfImport Import;
            public int Level = Root;
            /// <summary>
            /// Pixel count (width × height) of the root texture, or the summed index count of the
            /// root meshes; a level is loaded only if it exceeds this.
            /// </summary>
            public long RootSize;
            /// <summary>
            /// One list per Unity mesh that glTFast made from the glTF mesh; an element is null
            /// when no component uses that mesh.
            /// </summary>
            public List<Component>[] Users;
            public Texture2D Texture;
            /// <summary>
            /// False for entries whose root asset nothing in the model uses; such slots are never
            /// loaded.
            /// </summary>
            public bool InUse => Texture != null || Users != null;
        }


        /// <summary>
        /// The uri is the root file's address and becomes the base for resolving relative level
        /// paths.
        /// </summary>
        public GltfLodLoader(GltfImport root, GameObject model, JObject json, string uri)
        {
            this.root = root;
            this.model = model;
            baseUri = new Uri(uri);
            foreach (var entry in LodManifest.Read(json))
                slots.Add(new Slot { Entry = entry });
        }

        public async Task ApplyAsync(CancellationToken ct)
        {
            if (!prepared)
            {
                Prepare();
                prepared = true;
            }
            // Rebuilt on every call so materials assigned to renderers since the last call are
            // searched too.
            CollectMaterials();
            MeshesChanged = TexturesChanged = Completed = Total = 0;
            Problems.Clear();

            var jobs = new List<(Slot slot, int level)>();
            foreach (var slot in slots)
            {
                if (!slot.InUse) continue;
                var target = slot.Entry.IsTexture ? TargetTextureLevel(slot) : TargetMeshLevel(slot);
                // Already showing the wanted level, so no download and no count.
                if (target == slot.Level) continue;
                if (target == Root)
                    RestoreRoot(slot);
                else
                    jobs.Add((slot, target));
            }
            Total = jobs.Count;
            if (Total == 0) return;

            // Lanes share next; each reads and increments it with no await in between, so every
            // job is taken by one lane only.
            var next = 0;
            async Task Lane()
            {
                while (next < jobs.Count)
                {
                    var (slot, level) = jobs[next++];
                    try
                    {
                        await RunAsync(slot, level, ct);
                    }
                    catch (Exception e) when (e is not OperationCanceledException && !ct.IsCancellationRequested)
                    {
                        // Cancellation and failures after the token fires are not caught here, so
                        // they end ApplyAsync instead.
                        Problems.Add($"{slot.Entry.Levels[level].Path} ({e.Message})");
                    }
                    // Counts failures as well as successes, so Completed reaches Total when every
                    // job has ended.
                    Completed++;
                }
            }
            // At least one lane, and never more lanes than jobs: 16 allowed with 3 jobs gives 3
            // lanes.
            var lanes = new Task[Mathf.Clamp(MaxConcurrent, 1, jobs.Count)];
            for (var i = 0; i < lanes.Length; i++)
                lanes[i] = Lane();
            await Task.WhenAll(lanes);
        }

        /// <summary>
        /// Disposes level imports but does not put root assets back; a load still in flight sees
        /// disposed and aborts.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            foreach (var slot in slots)
            {
                slot.Import?.Dispose();
                slot.Import = null;
            }
        }

        void Prepare()
        {
            var meshUsers = new Dictionary<Mesh, List<Component>>();
            foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
                AddMeshUser(meshUsers, filter.sharedMesh, filter);
            foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                AddMeshUser(meshUsers, renderer.sharedMesh, renderer);
            CollectMaterials();

            foreach (var slot in slots)
                if (slot.Entry.IsTexture)
                    PrepareTexture(slot);
                else
                    PrepareMesh(slot, meshUsers);
        }

        /// <summary>
        /// Only a texture that some collected material property points at gets a Texture, which
        /// marks the slot in use.
        /// </summary>
        void PrepareTexture(Slot slot)
        {
            var rootTexture = root.GetTexture(slot.Entry.Index);
            if (rootTexture == null) return;
            foreach (var (material, properties) in materials)
                foreach (var property in properties)
                    if (material.GetTexture(property) == rootTexture)
                    {
                        slot.Texture = rootTexture;
                        slot.RootSize = (long)rootTexture.width * rootTexture.height;
                        return;
                    }
        }

        /// <summary>
        /// Users are matched by root mesh reference, so a mesh shared by several filters or skinned
        /// renderers gets every one of them.
        /// </summary>
        void PrepareMesh(Slot slot, Dictionary<Mesh, List<Component>> meshUsers)
        {
            var count = root.GetMeshCount(slot.Entry.Index);
            var users = new List<Component>[count];
            var used = false;
            long indexCount = 0;
            for (var i = 0; i < count; i++)
            {
                var mesh = root.GetMesh(slot.Entry.Index, i);
                if (mesh == null)
                    continue;
                for (var sub = 0; sub < mesh.subMeshCount; sub++)
                    indexCount += mesh.GetIndexCount(sub);
                // TryGetValue leaves users[i] null when nothing uses that mesh; used becomes true
                // if any mesh has users.
                used |= meshUsers.TryGetValue(mesh, out users[i]);
            }
            if (!used) return;
            slot.Users = users;
            slot.RootSize = indexCount;
        }

        static void AddMeshUser(Dictionary<Mesh, List<Component>> meshUsers, Mesh mesh, Component user)
        {
            if (mesh == null) return;
            if (!meshUsers.TryGetValue(mesh, out var list))
                meshUsers[mesh] = list = new List<Component>();
            list.Add(user);
        }

        void CollectMaterials()
        {
            materials.Clear();
            var seen = new HashSet<Material>();
            for (var i = 0; i < root.MaterialCount; i++)
                AddMaterial(root.GetMaterial(i), seen);
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
                foreach (var material in renderer.sharedMaterials)
                    AddMaterial(material, seen);
        }

        void AddMaterial(Material material, HashSet<Material> seen)
        {
            if (material == null || !seen.Add(material)) return;
            materials.Add((material, material.GetTexturePropertyNameIDs()));
        }

        /// <summary>
        /// Walks down from the Quality level to the first one within MaxTextureSize, and takes it
        /// only if it has more pixels than the root. Example: levels 2048² and 1024², limit 1024,
        /// root 512²: the first is skipped, and 1048576 &gt; 262144 picks index 1.
        /// </summary>
        int TargetTextureLevel(Slot slot)
        {
            var levels = slot.Entry.Levels;
            for (var i = (int)Quality; i < levels.Length; i++)
            {
                var level = levels[i];
                if (MaxTextureSize > 0 && Mathf.Max(level.Width, level.Height) > MaxTextureSize)
                    continue;
                return (long)level.Width * level.Height > slot.RootSize && !string.IsNullOrEmpty(level.Path) ? i : Root;
            }
            // No level fits the size limit, so the root texture stays.
            return Root;
        }

        /// <summary>
        /// Considers only the level at the Quality index; a missing IndexCount (0) counts as adding
        /// detail.
        /// </summary>
        int TargetMeshLevel(Slot slot)
        {
            var levels = slot.Entry.Levels;
            var i = (int)Quality;
            if (i >= levels.Length)
                return Root;
            var level = levels[i];
            var addsDetail = level.IndexCount == 0 || level.IndexCount > slot.RootSize;
            return addsDetail && !string.IsNullOrEmpty(level.Path) ? i : Root;
        }

        /// <summary>
        /// Downloads and checks the level file, finds the asset by guid because its index there
        /// differs from the root's, then imports and applies it. The previous import is released
        /// only after the new assets are in place.
        /// </summary>
        async Task RunAsync(Slot slot, int levelIndex, CancellationToken ct)
        {
            var entry = slot.Entry;
            var url = ResolveUrl(entry.Levels[levelIndex]);
            var bytes = await DownloadAsync(url, ct);
            if (!GlbBuffer.TryParse(bytes, out var glb))
                throw new Exception("không phải file GLB");
            var index = LodManifest.FindByGuid(glb.Json, entry.IsTexture, entry.Guid);
            if (index < 0)
                throw new Exception("file LOD không chứa guid cần tìm");

            var import = new GltfImport();
            try
            {
                var loaded = await import.Load(bytes, new Uri(url), null, ct);
                ct.ThrowIfCancellationRequested();
                // Dispose ran during the load; this slot's new assets must not be applied after
                // the loader was torn down.
                if (disposed) throw new OperationCanceledException();
                if (!loaded)
                    throw new Exception("glTFast không đọc được file LOD");
                if (entry.IsTexture)
                    ApplyTexture(slot, import, index);
                else
                    ApplyMesh(slot, import, index);
            }
            catch
            {
                import.Dispose();
                throw;
            }

            // Disposing the old import destroys the assets just swapped out, which components no
            // longer reference.
            Release(slot);
            slot.Import = import;
            slot.Level = levelIndex;
            CountChange(slot);
        }

        /// <summary>
        /// Puts the root texture or meshes back wherever the slot's current assets are used, then
        /// frees the level import.
        /// </summary>
        void RestoreRoot(Slot slot)
        {
            if (slot.Entry.IsTexture)
                SwapTexture(slot, root.GetTexture(slot.Entry.Index));
            else
                for (var i = 0; i < slot.Users.Length; i++)
                    SwapMesh(slot, i, root.GetMesh(slot.Entry.Index, i));
            Release(slot);
            slot.Level = Root;
            CountChange(slot);
        }

        static void Release(Slot slot)
        {
            slot.Import?.Dispose();
            slot.Import = null;
        }

        void CountChange(Slot slot)
        {
            if (slot.Entry.IsTexture) TexturesChanged++;
            else MeshesChanged++;
        }

        /// <summary>
        /// Rejects a level whose V orientation or color space differs from the root, then copies
        /// the root sampler settings before swapping.
        /// </summary>
        void ApplyTexture(Slot slot, GltfImport import, int index)
        {
            var rootTexture = root.GetTexture(slot.Entry.Index);
            var fresh = import.GetTexture(index);
            if (fresh == null)
                throw new Exception("không lấy được texture");
            if (root.IsTextureYFlipped(slot.Entry.Index) != import.IsTextureYFlipped(index))
                throw new Exception("chiều V khác bản gốc");
            if (rootTexture.isDataSRGB != fresh.isDataSRGB)
                throw new Exception("không gian màu khác bản gốc");

            fresh.wrapModeU = rootTexture.wrapModeU;
            fresh.wrapModeV = rootTexture.wrapModeV;
            fresh.filterMode = rootTexture.filterMode;
            fresh.anisoLevel = rootTexture.anisoLevel;
            var current = slot.Texture;
            // SwapTexture has already set slot.Texture to fresh, so it is reset before the throw
            // disposes fresh.
            if (SwapTexture(slot, fresh) == 0)
            {
                // Texture mới sắp bị hủy cùng import: slot giữ texture đang dùng.
                slot.Texture = current;
                throw new Exception("không material nào đang dùng texture này");
            }
        }

        /// <summary>
        /// Replaces every material property that currently points at the slot's shown texture,
        /// which may be the root or an earlier level, and returns how many were replaced.
        /// </summary>
        int SwapTexture(Slot slot, Texture2D fresh)
        {
            var swapped = 0;
            foreach (var (material, properties) in materials)
            {
                if (material == null) continue;
                foreach (var property in properties)
                {
                    Texture texture = material.GetTexture(property);
                    if (texture == null || texture != slot.Texture) continue;
                    material.SetTexture(property, fresh);
                    swapped++;
                }
            }
            slot.Texture = fresh;
            return swapped;
        }

        /// <summary>
        /// Validates every new mesh before swapping any, so a mismatch partway leaves all
        /// components on their current meshes.
        /// </summary>
        void ApplyMesh(Slot slot, GltfImport import, int index)
        {
            var count = slot.Users.Length;
            if (import.GetMeshCount(index) != count)
                throw new Exception("mesh bị chia khác bản gốc");
            var fresh = new Mesh[count];
            for (var i = 0; i < count; i++)
            {
                var original = root.GetMesh(slot.Entry.Index, i);
                var mesh = fresh[i] = import.GetMesh(index, i);
                // Submesh count must match because each submesh is drawn with the material at the
                // same position on the renderer.
                if (mesh.subMeshCount != original.subMeshCount)
                    throw new Exception("số submesh khác bản gốc");
                if (slot.Users[i] != null && slot.Users[i].Exists(user => user is SkinnedMeshRenderer))
                {
                    if (!mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.BlendWeight) || mesh.blendShapeCount != original.blendShapeCount)
                        throw new Exception("thiếu trọng số xương hoặc blendshape khác bản gốc");
                    // Without bind poses the skinned renderer could not map vertices to bones, so
                    // the root's are reused.
                    if (mesh.bindposeCount == 0)
                        mesh.bindposes = original.bindposes;
                }
            }
            for (var i = 0; i < count; i++)
                SwapMesh(slot, i, fresh[i]);
        }

        /// <summary>
        /// Only MeshFilter and SkinnedMeshRenderer users are collected by Prepare, so anything else
        /// is a skinned renderer.
        /// </summary>
        static void SwapMesh(Slot slot, int n, Mesh fresh)
        {
            if (slot.Users[n] == null)
                return;
            foreach (var user in slot.Users[n])
            {
                if (user == null) continue;
                Mesh old;
                switch (user)
                {
                    case MeshFilter filter:
                        old = filter.sharedMesh;
                        filter.sharedMesh = fresh;
                        break;
                    default:
                        var renderer = (SkinnedMeshRenderer)user;
                        old = renderer.sharedMesh;
                        renderer.sharedMesh = fresh;
                        break;
                }
                if (old == null) continue;
                // A collider on the same object follows only if it used the mesh being replaced.
                if (user.TryGetComponent<MeshCollider>(out var collider) && collider.sharedMesh == old)
                    collider.sharedMesh = fresh;
            }
        }

        /// <summary>
        /// Resolves the level path against the root file's address; for non-file addresses a
        /// non-empty hash replaces the query with v=hash, so a new hash yields a new URL.
        /// </summary>
        string ResolveUrl(LodLevel level)
        {
            var resolved = new Uri(baseUri, level.Path);
            if (resolved.IsFile || string.IsNullOrEmpty(level.Hash)) return resolved.AbsoluteUri;
            var builder = new UriBuilder(resolved) { Query = "v=" + Uri.EscapeDataString(level.Hash) };
            return builder.Uri.AbsoluteUri;
        }

        /// <summary>
        /// Non-success results throw with the request's error text.
        /// </summary>
        static async Task<byte[]> DownloadAsync(string url, CancellationToken ct)
        {
            using var request = UnityWebRequest.Get(url);
            await Awaitable.FromAsyncOperation(request.SendWebRequest(), ct);
            if (request.result != UnityWebRequest.Result.Success)
                throw new Exception("tải thất bại: " + request.error);
            return request.downloadHandler.data;
        }
    }
}
