using System.Threading;
using Cysharp.Threading.Tasks;
using GLTFast.Materials;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Tải ảnh decor về thành texture và gán lên material glTF (tên thuộc tính của glTFast).
/// </summary>
public static class DecorTexture
{
    /// <summary>
    /// Tải và đọc ảnh; emissive = true khi ảnh không có kênh alpha (ảnh đục thì cho tự sáng, ảnh trong suốt thì không).
    /// Throw nếu tải hỏng hoặc không đọc được ảnh.
    /// </summary>
    public static async UniTask<(Texture2D texture, bool emissive)> LoadAsync(string url, CancellationToken ct)
    {
        // The using block disposes the request on success, on throw and on cancellation.
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            await request.SendWebRequest().WithCancellation(ct);
            byte[] data = request.downloadHandler.data;
            // 2×2 is only a placeholder; LoadImage resizes the texture to the decoded image.
            Texture2D texture = new Texture2D(2, 2);
            if (!texture.LoadImage(data))
            {
                // Destroyed here because the caller only receives the texture when decoding
                // succeeds.
                Object.Destroy(texture);
                throw new System.Exception($"không đọc được ảnh {url}");
            }
            return (texture, !HasAlpha(data));
        }
    }

    /// <summary>Gán texture làm màu nền; emissive thì gán thêm làm ánh sáng tự phát nếu material có thuộc tính đó.</summary>
    public static void Apply(Material material, Texture2D texture, bool emissive)
    {
        material.SetTexture(MaterialProperty.BaseColorTexture, texture);
        if (emissive && material.HasProperty(MaterialProperty.EmissiveTexture))
        {
            material.SetTexture(MaterialProperty.EmissiveTexture, texture);
            material.SetColor(MaterialProperty.EmissiveFactor, Color.white);
        }
    }

    /// <summary>PNG có alpha khi kiểu màu là xám + alpha / RGBA hoặc có chunk tRNS; JPEG không có alpha.</summary>
    private static bool HasAlpha(byte[] data)
    {
        // 33 bytes is the 8-byte signature plus a full IHDR chunk (4 length, 4 type, 13 data, 4
        // CRC). Anything that is not PNG, such as JPEG, counts as opaque.
        if (data.Length < 33 || data[0] != 0x89 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G')
        {
            return false;
        }
        // Offset 25 is 8 signature + 4 length + 4 type + 4 width + 4 height + 1 bit depth.
        byte colorType = data[25];
        if (colorType == 4 || colorType == 6)
        {
            return true;
        }
        // Duyệt các chunk tới IDAT tìm tRNS.
        for (int offset = 8; offset + 8 <= data.Length;)
        {
            // The length is big-endian. A value with the top bit set comes out negative and ends
            // the scan.
            int length = (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
            string type = System.Text.Encoding.ASCII.GetString(data, offset + 4, 4);
            if (type == "tRNS")
            {
                return true;
            }
            // PNG requires tRNS to come before IDAT, so reaching IDAT means there is no
            // transparency chunk.
            if (type == "IDAT" || length < 0)
            {
                return false;
            }
            // 12 covers the chunk's length, type and CRC fields around its data.
            offset += 12 + length;
        }
        return false;
    }
}
