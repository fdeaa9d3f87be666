using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Icon hotspot: không có component riêng, dựng như một DecorImage mang tên riêng.
/// </summary>
public static class DecorIconMove
{
    /// <summary>Dựng icon từ hotspot; null nếu hotspot thiếu ảnh hoặc tọa độ.</summary>
    public static DecorImage Create(SpaceHotspotDto data, Transform parent)
    {
        // Icons never set focusable, so they get no collider.
        if (string.IsNullOrEmpty(data.ImageUrl))
        {
            Debug.LogWarning($"[Decor] Hotspot {data.Id} không có imageUrl, bỏ qua.");
            return null;
        }
        if (!DecorPlacement.TryRead(data, out DecorPlacement placement))
        {
            Debug.LogWarning($"[Decor] Hotspot {data.Id} không có position, bỏ qua.");
            return null;
        }
        return DecorImage.Create($"DecorIconMove {data.Id}", data.ImageUrl, placement, parent);
    }
}

/// <summary>
/// Decor ảnh: tải ảnh về và hiện trên một tấm phẳng; ảnh dựng từ decor thì có collider để chạm được.
/// </summary>
public sealed class DecorImage : MonoBehaviour
{
    private string url;
    private bool focusable;
    private Material material;
    private Texture2D texture;

    /// <summary>Hướng ảnh nhìn ra, trên mặt bằng; null nếu ảnh gần như nằm ngang.</summary>
    public Vector3? Front => DecorInteractive.FrontOf(transform);

    /// <summary>Dựng ảnh từ decor trong dữ liệu space; null nếu không dựng được.</summary>
    public static DecorImage Create(SpaceDecorDto data, Transform parent)
    {
        if (string.IsNullOrEmpty(data.FileUrl))
        {
            Debug.LogWarning($"[Decor] Ảnh {data.Id} không có fileUrl, bỏ qua.");
            return null;
        }
        if (!DecorPlacement.TryRead(data, out DecorPlacement placement))
        {
            Debug.LogWarning($"[Decor] Ảnh {data.Id} không có coordinates, bỏ qua.");
            return null;
        }
        DecorImage image = Create($"DecorImage {data.Id}", data.FileUrl, placement, parent);
        // Must be set before LoadAsync runs, because LoadAsync reads it to decide on the collider.
        image.focusable = true;
        return image;
    }

    /// <summary>Tạo GameObject ảnh tại vị trí đã cho; ảnh chưa được tải.</summary>
    public static DecorImage Create(string name, string url, DecorPlacement placement, Transform parent)
    {
        GameObject go = new GameObject(name);
        // Parent first without keeping world position, so the object starts at the parent's origin
        // before placement is applied.
        go.transform.SetParent(parent, false);
        placement.ApplyTo(go.transform);

        DecorImage image = go.AddComponent<DecorImage>();
        image.url = url;
        return image;
    }

    /// <summary>Tải ảnh về, (DecorTexture.LoadAsync) rồi dựng nó thành tấm ảnh.</summary>
    public async UniTask LoadAsync(System.Threading.CancellationToken ct)
    {
        (Texture2D loaded, bool emissive) = await DecorTexture.LoadAsync(url, ct);
        // Stored before the material step so OnDestroy still frees the texture if material
        // creation throws.
        texture = loaded;
        texture.name = name;
        material = DecorPlane.CreateMaterial(transparent: true);
        if (material == null)
        {
            throw new System.Exception("không tạo được material unlit của glTFast");
        }
        material.name = name;
        DecorTexture.Apply(material, texture, emissive);
        DecorPlane.AddTo(gameObject, material);

        if (focusable)
        {
            BoxCollider box = gameObject.AddComponent<BoxCollider>();
            // Unit square in local space, 0.02 deep along the facing axis; the object's scale
            // gives its real size.
            box.size = new Vector3(1f, 1f, 0.02f);
            // A trigger takes no part in collisions; hits must come from queries that include
            // triggers.
            box.isTrigger = true;
        }
    }

    /// <summary>Hộp bao ảnh; chưa có thì coi như một điểm.</summary>
    public Bounds GetBounds()
    {
        // Before LoadAsync, or after a failed load, this is a zero-size box at the object's
        // position.
        if (!TryGetComponent(out MeshRenderer renderer))
        {
            return new Bounds(transform.position, Vector3.zero);
        }
        return renderer.bounds;
    }

    /// <summary>
    /// The material and texture are created at runtime, so they are freed here.
    /// </summary>
    private void OnDestroy()
    {
        if (material != null)
        {
            Destroy(material);
        }
        if (texture != null)
        {
            Destroy(texture);
        }
    }
}
