using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Tấm phẳng 1×1 cho ảnh / video decor, vẽ bằng material unlit của glTFast.
/// Mặt trước quay về +Z (hướng Front của decor), ảnh đọc đúng chiều từ phía đó như PlaneGeometry bên three.js
/// sau khi đảo trục X; mặt sau vẫn vẽ (như DoubleSide).
/// </summary>
public static class DecorPlane
{
    /// <summary>Shader unlit của glTFast (URP, Shader Graph).</summary>
    private const string UnlitShader = "Shader Graphs/glTF-unlit";

    private static Mesh quad;

    /// <summary>Material unlit mới; null nếu build không có shader của glTFast.</summary>
    public static Material CreateMaterial(bool transparent)
    {
        // Shader.Find only finds shaders that are included in the build, so a stripped glTFast
        // shader gives null here.
        Shader shader = Shader.Find(UnlitShader);
        if (shader == null)
        {
            Debug.LogWarning($"[Decor] Không tìm thấy shader {UnlitShader}.");
            return null;
        }
        Material material = new Material(shader);
        if (transparent)
        {
            // Trộn alpha như glTFast đặt cho alphaMode BLEND.
            material.SetFloat("_Surface", 1f);
            material.SetFloat("_SrcBlend", 5f);  // BlendMode.SrcAlpha
            material.SetFloat("_DstBlend", 10f); // BlendMode.OneMinusSrcAlpha
            // ZWrite off keeps objects behind the plane visible through its transparent parts.
            material.SetFloat("_ZWrite", 0f);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // Queue 3000 draws the plane after opaque geometry, so the blend sees what is behind
            // it.
            material.renderQueue = 3000;        // RenderQueue.Transparent
        }
        return material;
    }

    /// <summary>Gắn mesh tấm phẳng (dùng chung) và renderer với material đã cho.</summary>
    public static MeshRenderer AddTo(GameObject go, Material material)
    {
        // Built once and shared by every decor plane through sharedMesh, so it must never be
        // edited per object.
        if (quad == null)
        {
            quad = CreateQuad();
        }
        go.AddComponent<MeshFilter>().sharedMesh = quad;
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        return renderer;
    }

    private static Mesh CreateQuad()
    {
        Mesh mesh = new Mesh();
        mesh.name = "DecorPlane";
        // X runs from +0.5 to −0.5 as u goes from 0 to 1. Seen from +Z, +X is on the viewer's
        // left, so the image reads left to right from the front.
        mesh.vertices = new[]
        {
            new Vector3(0.5f, -0.5f, 0f),
            new Vector3(-0.5f, -0.5f, 0f),
            new Vector3(0.5f, 0.5f, 0f),
            new Vector3(-0.5f, 0.5f, 0f),
        };
        mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
        // Hai mặt: mặt trước nhìn từ +Z, mặt sau nhìn từ -Z.
        mesh.triangles = new[] { 0, 2, 1, 2, 3, 1, 0, 1, 2, 2, 1, 3 };
        mesh.RecalculateBounds();
        return mesh;
    }
}
