using UnityEngine;

/// <summary>
/// Vị trí, góc xoay và tỉ lệ của một decor, đổi từ tọa độ three.js sang Unity (đảo trục X như
/// <see cref="ViewerOrbitCamera.ThreeToUnity"/>).
/// </summary>
public readonly struct DecorPlacement
{
    private readonly Vector3 Position;
    private readonly Quaternion Rotation;
    private readonly Vector3 Scale;

    private DecorPlacement(Vector3 position, Quaternion rotation, Vector3 scale)
    {
        Position = position;
        Rotation = rotation;
        Scale = scale;
    }

    /// <summary>Đọc coordinates của decor; thiếu position thì false, thiếu rotation / scale thì lấy mặc định.</summary>
    public static bool TryRead(SpaceDecorDto data, out DecorPlacement placement)
    {
        SpaceCoordinatesDto coordinates = data.Coordinates;
        // Position is required: without coordinates or a three-component position there is nowhere
        // to put the decor, so the read fails and nothing is built.
        if (coordinates == null || !TryVector(coordinates.Position, out Vector3 position))
        {
            placement = default;
            return false;
        }
        // Rotation and scale fall back to identity and one, so a decor with only a position still
        // shows upright at its own size.
        Quaternion rotation = TryVector(coordinates.Rotation, out Vector3 euler) ? ThreeRotation(euler) : Quaternion.identity;
        Vector3 scale = TryVector(coordinates.Scale, out Vector3 size) ? size : Vector3.one;
        placement = new DecorPlacement(ViewerOrbitCamera.ThreeToUnity(position), rotation, scale);
        return true;
    }

    /// <summary>Đọc position của hotspot; hotspot không xoay, tỉ lệ 1.</summary>
    public static bool TryRead(SpaceHotspotDto data, out DecorPlacement placement)
    {
        if (!TryVector(data.Position, out Vector3 position))
        {
            placement = default;
            return false;
        }
        placement = new DecorPlacement(ViewerOrbitCamera.ThreeToUnity(position), Quaternion.identity, Vector3.one);
        return true;
    }

    /// <summary>Đặt transform (theo khung của cha) vào chỗ của decor.</summary>
    public void ApplyTo(Transform transform)
    {
        transform.localPosition = Position;
        transform.localRotation = Rotation;
        transform.localScale = Scale;
    }

    private static bool TryVector(float[] values, out Vector3 vector)
    {
        // Fewer than three components counts as absent; any components after the third are
        // ignored.
        if (values == null || values.Length < 3)
        {
            vector = default;
            return false;
        }
        vector = new Vector3(values[0], values[1], values[2]);
        return true;
    }

    /// <summary>
    /// Euler three.js (radian, thứ tự XYZ) sang Unity: đảo trục X giữ nguyên góc quanh X, đổi dấu góc quanh Y và Z.
    /// </summary>
    private static Quaternion ThreeRotation(Vector3 euler)
    {
        // The product Rx * Ry * Rz matches three.js's XYZ order. For example, euler (0, π/2, 0)
        // becomes −90° about Unity's Y axis.
        return Quaternion.AngleAxis(euler.x * Mathf.Rad2Deg, Vector3.right)
            * Quaternion.AngleAxis(-euler.y * Mathf.Rad2Deg, Vector3.up)
            * Quaternion.AngleAxis(-euler.z * Mathf.Rad2Deg, Vector3.forward);
    }
}
