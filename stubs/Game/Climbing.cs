// Stand-ins for the game's climbable world pieces: ClimbHandle, JungleVine, ClimbModifierSurface: only what src/ uses.
using UnityEngine;

// A handle (piton) a character hangs from.
public class ClimbHandle : MonoBehaviour
{
    public Character hanging;

    public void Interact(Character interactor)
    {
        hanging = interactor;
    }
}

// A vine strung through its child points, climbed along from 0 (first child) to 1 (last child).
public class JungleVine : MonoBehaviour
{
    public void Interact(Character interactor)
    {
    }

    // How long the vine is against a standard 10 m vine.
    public float LengthFactor()
    {
        float length = 0f;
        for (int i = 1; i < transform.childCount; i++)
        {
            length += Vector3.Distance(transform.GetChild(i - 1).position, transform.GetChild(i).position);
        }
        return length / 10f;
    }

    public Vector3 Center()
    {
        return GetPosition(0.5f);
    }

    public Vector3 GetPosition(float percent)
    {
        int count = transform.childCount;
        if (count == 0)
        {
            return transform.position;
        }
        float along = Mathf.Clamp01(percent) * (count - 1);
        int index = Mathf.Min(Mathf.FloorToInt(along), count - 1);
        Vector3 from = transform.GetChild(index).position;
        Vector3 to = transform.GetChild(Mathf.Min(index + 1, count - 1)).position;
        return Vector3.Lerp(from, to, along - index);
    }

    // The percent along the vine of the child nearest to the point.
    public float GetClosestChild(Vector3 pos)
    {
        int count = transform.childCount;
        int best = 0;
        float bestDistance = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            float distance = Vector3.Distance(transform.GetChild(i).position, pos);
            if (distance < bestDistance)
            {
                best = i;
                bestDistance = distance;
            }
        }
        return count > 1 ? (float)best / (count - 1) : 0f;
    }
}

// A surface (e.g. a ladder) that changes climbing speed and stamina use.
public class ClimbModifierSurface : MonoBehaviour
{
    public float speedMultiplier = 1f;
    public float staminaUsageMultiplier = 1f;
    public bool applyPetrify;
}
