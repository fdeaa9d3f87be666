using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Gắn MeshCollider cho mọi mesh của model chưa có collider, rải qua nhiều khung hình để không giật.
/// Collider lấy mesh renderer đang dùng lúc gắn; khi đổi LOD, GltfLodLoader đổi mesh của collider theo mesh mới.
/// </summary>
public static class ModelColliders
{
    /// <summary>Số collider gắn trong một khung hình.</summary>
    private const int PerFrame = 8;

    /// <summary>Gắn MeshCollider cho mỗi MeshFilter / SkinnedMeshRenderer chưa có collider; trả về số collider đã gắn.</summary>
    public static async UniTask<int> AddAsync(GameObject model, CancellationToken ct)
    {
        // All meshes are collected up front so the loop never walks the hierarchy while it changes
        // across awaited frames.
        var meshes = new List<(GameObject go, Mesh mesh)>();
        foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
            meshes.Add((filter.gameObject, filter.sharedMesh));
        foreach (var skinned in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            meshes.Add((skinned.gameObject, skinned.sharedMesh));

        var added = 0;
        foreach (var (go, mesh) in meshes)
        {
            // Model hoặc một phần của nó có thể đã bị hủy trong lúc chờ khung sau.
            if (go == null || mesh == null || go.TryGetComponent<Collider>(out _)) continue;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            // Yields after every 8th collider actually added. Skipped entries do not count, so a
            // fully collided model never waits. Cancelling ct throws out of NextFrame.
            if (++added % PerFrame == 0)
                await UniTask.NextFrame(ct);
        }
        return added;
    }
}
