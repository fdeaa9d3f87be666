/*
 * Reads the progressive-LOD extension from a glTF JSON document into entries, one per texture or
 * mesh that carries a guid and a non-empty lods array. Textures are listed before meshes, and each
 * entry keeps its position in its glTF array. FindByGuid looks up the same guid in a downloaded
 * level file.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace GltfLod
{
    public sealed class LodLevel
    {
        public string Path;   // "lod-1.glb"
        public string Hash;

        // Texture: kích thước mức
        public int Width;
        public int Height;
        /// <summary>
        /// Summed index count of the level's mesh; 0 when absent, which the loader treats as adding
        /// detail.
        /// </summary>
        public int IndexCount;
    }

    public sealed class LodEntry
    {
        public bool IsTexture;
        /// <summary>
        /// Position in the glTF textures or meshes array of the root file.
        /// </summary>
        public int Index;
        public string Guid;
        public LodLevel[] Levels;        // mức cao -> thấp
    }

    public static class LodManifest
    {
        public const string ExtensionName = "NEEDLE_progressive";

        public static List<LodEntry> Read(JObject json)
        {
            var entries = new List<LodEntry>();
            ReadArray(json, "textures", true, entries);
            ReadArray(json, "meshes", false, entries);
            return entries;
        }
        
        /// <summary>
        /// Returns the position of the first texture or mesh whose extension guid equals the given
        /// guid, or -1 when the array or guid is absent.
        /// </summary>
        public static int FindByGuid(JObject json, bool isTexture, string guid)
        {
            if (json[isTexture ? "textures" : "meshes"] is not JArray array) return -1;
            for (var i = 0; i < array.Count; i++)
            {
                var ext = array[i]["extensions"]?[ExtensionName];
                if ((string)ext?["guid"] == guid) return i;
            }
            return -1;
        }

        static void ReadArray(JObject json, string arrayName, bool isTexture, List<LodEntry> entries)
        {
            if (json[arrayName] is not JArray array) return;
            for (var i = 0; i < array.Count; i++)
            {
                var ext = array[i]["extensions"]?[ExtensionName];
                var guid = (string)ext?["guid"];
                if (guid == null) continue;
                // An entry without levels is skipped, so every Levels array read by the loader has
                // at least one element.
                if (ext["lods"] is not JArray lods || lods.Count == 0) continue;

                var levels = new LodLevel[lods.Count];
                for (var j = 0; j < lods.Count; j++)
                {
                    var lod = lods[j];
                    // Missing width, height or indexCount become 0; missing path or hash stay
                    // null.
                    levels[j] = new LodLevel
                    {
                        Path = (string)lod["path"],
                        Hash = (string)lod["hash"],
                        Width = (int?)lod["width"] ?? 0,
                        Height = (int?)lod["height"] ?? 0,
                        IndexCount = (int?)lod["indexCount"] ?? 0,
                    };
                }
                entries.Add(new LodEntry { IsTexture = isTexture, Index = i, Guid = guid, Levels = levels });
            }
        }
    }
}
