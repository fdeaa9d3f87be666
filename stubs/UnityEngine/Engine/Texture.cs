// Stand-in for Unity's UnityEngine.Texture, Texture2D, RenderTexture and ImageConversion (nothing is drawn or decoded):
// sizes and sampler settings, PNG/JPEG headers read for the size.
using System;

namespace UnityEngine;
public class Texture : Object {
    protected int w, h;
    public virtual int width { get => w; set => w = value; }
    public virtual int height { get => h; set => h = value; }
    public TextureWrapMode wrapModeU { get; set; }
    public TextureWrapMode wrapModeV { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public int anisoLevel { get; set; } = 1;
    public bool isDataSRGB { get; protected set; } = true;
    public uint updateCount { get; protected set; }
}

public class Texture2D : Texture {
    bool readable = true;
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { w = width; h = height; isDataSRGB = !linear; name = ""; }
    /// <summary>
    /// Format and mip flag are ignored here and the call always returns true; only the size
    /// changes.
    /// </summary>
    public bool Reinitialize(int width, int height, TextureFormat textureFormat, bool hasMipMap) { w = width; h = height; return true; }
    // Size from the header of a PNG or JPEG; false for anything else.
    static bool ReadHeader(byte[] d, out int width, out int height) {
        width = height = 0;
        if (d == null) return false;
        if (d.Length >= 33 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G') {
            width = BigEndian(d, 16, 4); height = BigEndian(d, 20, 4);
            return width > 0 && height > 0;
        }
        if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8) {
            for (int p = 2; p + 9 < d.Length;) {
                if (d[p] != 0xFF) { p++; continue; }
                int marker = d[p + 1];
                if (marker == 0xFF) { p++; continue; }
                if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { p += 2; continue; }
                int len = BigEndian(d, p + 2, 2);
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC) {
                    height = BigEndian(d, p + 5, 2); width = BigEndian(d, p + 7, 2);
                    return width > 0 && height > 0;
                }
                if (marker == 0xDA || marker == 0xD9) break;
                p += 2 + len;
            }
        }
        return false;
    }
    static int BigEndian(byte[] d, int at, int count) { int v = 0; for (int i = 0; i < count; i++) v = (v << 8) | d[at + i]; return v; }
    internal bool Load(byte[] data, bool markNonReadable) {
        if (!ReadHeader(data, out int width, out int height)) return false;
        Reinitialize(width, height, TextureFormat.RGBA32, true);
        readable = !markNonReadable;
        updateCount++;
        return true;
    }
    /// <summary>
    /// Empty in this stub, so the data never reaches the texture; Unity copies it into the given
    /// mip level.
    /// </summary>
    public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct { }
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) {
        if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
        if (makeNoLongerReadable) readable = false;
        updateCount++;
    }
}

public class RenderTexture : Texture {
    public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { w = width; h = height; name = ""; }
    public void Release() { }
}

public static class ImageConversion {
    public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Load(data, false);
}
