// Stand-in for the game's HelperFunctions (layer masks, line checks, flat distance), FRILerp and the
// Flat() vector extension: only what src/ uses.
using UnityEngine;

public static class HelperFunctions
{
    public enum LayerType
    {
        AllPhysical,
        AllPhysicalExceptCharacter,
        Terrain,
        TerrainMap,
        Default,
    }

    public static LayerMask terrainMapMask = LayerMask.GetMask("Terrain", "Map");
    public static LayerMask AllPhysical = LayerMask.GetMask("Default", "Terrain", "Map", "Character");
    public static LayerMask AllPhysicalExceptCharacter = LayerMask.GetMask("Default", "Terrain", "Map");
    public static LayerMask CharacterMask = LayerMask.GetMask("Character");

    public static LayerMask GetMask(LayerType layerType)
    {
        switch (layerType)
        {
            case LayerType.AllPhysical:
                return AllPhysical;
            case LayerType.AllPhysicalExceptCharacter:
                return AllPhysicalExceptCharacter;
            case LayerType.Terrain:
                return LayerMask.GetMask("Terrain");
            case LayerType.TerrainMap:
                return terrainMapMask;
            default:
                return LayerMask.GetMask("Default");
        }
    }

    // The first hit on the line from one point to another (radius > 0 sweeps a sphere); an empty hit when clear.
    public static RaycastHit LineCheck(Vector3 from, Vector3 to, LayerType layerType, float radius = 0f, QueryTriggerInteraction triggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        Vector3 delta = to - from;
        RaycastHit hit;
        if (radius > 0f)
        {
            Physics.SphereCast(from, radius, delta.normalized, out hit, delta.magnitude, GetMask(layerType), triggerInteraction);
        }
        else
        {
            Physics.Raycast(from, delta.normalized, out hit, delta.magnitude, GetMask(layerType), triggerInteraction);
        }
        return hit;
    }

    // The distance between two points seen from above.
    public static float FlatDistance(Vector3 a, Vector3 b)
    {
        return Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
    }

    // A random turn about the given up direction.
    public static Quaternion GetRandomRotationWithUp(Vector3 up)
    {
        return Quaternion.FromToRotation(Vector3.up, up) * Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
    }
}

// Frame-rate independent smoothing.
public static class FRILerp
{
    // Moves from toward to by the share per 1/60 s, scaled to this frame's time (or the fixed step).
    public static Vector3 Lerp(Vector3 from, Vector3 to, float speed, bool useFixed = false)
    {
        float dt = useFixed ? Time.fixedDeltaTime : Time.deltaTime;
        return Vector3.Lerp(from, to, 1f - Mathf.Pow(1f - Mathf.Clamp01(speed), dt * 60f));
    }
}

public static class VectorExtensions
{
    // The vector with its height taken out.
    public static Vector3 Flat(this Vector3 vector)
    {
        return new Vector3(vector.x, 0f, vector.z);
    }
}
