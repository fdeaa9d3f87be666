// Stand-in for the enums of Unity's engine modules (UnityEngine and UnityEngine.Rendering) used by the cameras, lights, textures, meshes, physics and animation stand-ins (Unity's values).
namespace UnityEngine.Rendering {
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, BlendWeight = 12, BlendIndices }
    public enum AmbientMode { Skybox }
    public enum GraphicsDeviceType { Null = 4 }
    public enum ShadowCastingMode { Off, On }
    public enum ReflectionProbeMode { Baked, Realtime }
    public enum ReflectionProbeRefreshMode { OnAwake, ViaScripting = 2 }
    public enum ReflectionProbeTimeSlicingMode { AllFacesAtOnce, NoTimeSlicing = 2 }
    public enum ReflectionProbeClearFlags { Skybox = 1 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShaderPropertyType { Color, Vector, Float, Texture = 4 }
}

namespace UnityEngine {
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Soft = 2 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum TextureFormat { RGB24 = 3, RGBA32, RGBAHalf = 17 }
    public enum RenderTextureFormat { Default = 7 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror }
    public enum MeshTopology { Triangles = 0, Lines = 3, LineStrip = 4, Points = 5 }
    [System.Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    /// <summary>
    /// Clamp is not defined here; in Unity it is a second name for the value 1 that Once uses.
    /// </summary>
    public enum WrapMode { Default = 0, Once = 1, Loop = 2, PingPong = 4, ClampForever = 8 }
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleCenter = 4 }
    public enum TextAlignment { Left, Center }
}
