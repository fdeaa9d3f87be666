using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Tải ảnh decor và gán lên một material có sẵn trong model của space, tìm theo tên material.
/// </summary>
public static class DecorMaterial
{
    /// <summary>
    /// Đổi texture của material tên materialName trong model; throw nếu không có fileUrl hoặc không tìm thấy material.
    /// </summary>
    public static async UniTask<Texture2D> ApplyAsync(SpaceDecorDto data, string materialName, GameObject spaceModel, System.Threading.CancellationToken ct)
    {
        if (string.IsNullOrEmpty(data.FileUrl))
        {
            throw new System.Exception("không có fileUrl");
        }

        // Looked up before downloading, so a missing material fails without any network load.
        var material = FindMaterial(spaceModel, materialName);

        if (material == null)
        {
            throw new System.Exception($"model không có material tên \"{materialName}\"");
        }

        (Texture2D texture, bool emissive) = await DecorTexture.LoadAsync(data.FileUrl, ct);
        // Material có thể bị hủy trong lúc tải; khi đó bỏ texture vừa tải.
        if (material == null)
        {
            UnityEngine.Object.Destroy(texture);
            throw new System.OperationCanceledException();
        }
        texture.name = $"Decor {data.Id}";
        DecorTexture.Apply(material, texture, emissive);
        // The caller owns the returned texture. The material is shared, so every renderer using it
        // shows the new image.
        return texture;
    }

    /// <summary>Tìm material đầu tiên có tên đó trong model.</summary>
    private static Material FindMaterial(GameObject model, string name)
    {
        if (model == null)
        {
            return null;
        }
        // Includes inactive renderers. With duplicate names, the first in hierarchy order wins.
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            foreach (Material material in renderer.sharedMaterials)
            {
                if (material != null && material.name == name)
                {
                    return material;
                }
            }
        }
        return null;
    }
}
