/*
 * Builds a 3D-model decor from space decor data: without a file URL or placement it logs and
 * returns null, otherwise it places a new child under the parent, attaches a RuntimeModelLoader
 * that starts loading with colliders, and may add a DecorInteractive.
 */
using UnityEngine;

/// <summary>
/// Dựng decor là model 3D qua RuntimeModelLoader, có collider để chạm được; gắn DecorInteractive nếu cấu hình cho hiện.
/// </summary>
public static class DecorModel
{
    /// <summary>Dựng model decor; null nếu thiếu fileUrl hoặc tọa độ.</summary>
    public static RuntimeModelLoader Create(SpaceDecorDto data, DecorConfig config, Transform parent, GltfLod.LodQuality quality, bool fast)
    {
        if (string.IsNullOrEmpty(data.FileUrl))
        {
            Debug.LogWarning($"[Decor] Model {data.Id} không có fileUrl, bỏ qua.");
            return null;
        }
        if (!DecorPlacement.TryRead(data, out DecorPlacement placement))
        {
            Debug.LogWarning($"[Decor] Model {data.Id} không có coordinates, bỏ qua.");
            return null;
        }

        var go = new GameObject($"DecorModel {data.Id}");
        go.transform.SetParent(parent, false);
        placement.ApplyTo(go.transform);

        var loader = go.AddComponent<RuntimeModelLoader>();
        loader.LodQuality = quality;
        loader.AddColliders = true;
        loader.Load(data.FileUrl, fast);

        // A null config compares as not shown, so no DecorInteractive is added.
        if (config?.IsShow == true)
        {
            var interactive = go.AddComponent<DecorInteractive>();
            interactive.Title = data.Label;
            interactive.Info = data.Content;
            // Only an absolute http or https link is kept, and it is trimmed first; otherwise Url
            // stays null, so HasLink is false.
            if (DecorInteractive.IsWebUrl(config.LinkUrlDecor))
            {
                interactive.Url = config.LinkUrlDecor.Trim();
            }
            else if (!string.IsNullOrWhiteSpace(config.LinkUrlDecor))
            {
                Debug.LogWarning($"[Decor] Model {data.Id} có link không hợp lệ ({config.LinkUrlDecor}), bỏ qua link.");
            }
        }

        return loader;
    }
}
