// Stand-ins for the game's climbable world pieces: ClimbHandle, JungleVine, ClimbModifierSurface: only what src/ uses.
using Photon.Pun;
using UnityEngine;

// A handle (piton) a character hangs from.
public class ClimbHandle : MonoBehaviour
{
    public void Interact(Character interactor)
    {
        interactor.data.currentClimbHandle = this;
    }
}

// A vine strung through its child points, climbed along from 0 (first child) to 1 (last child).
public class JungleVine : MonoBehaviour
{
    // The interactor takes hold at the child nearest to it.
    public void Interact(Character interactor)
    {
        interactor.refs.vineClimbing.GrabVineRpc(GetComponent<PhotonView>(), GetClosestChild(interactor.transform.position));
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

    // The index of the child nearest to the point.
    public int GetClosestChild(Vector3 pos)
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
        return best;
    }
}

// A surface (e.g. a ladder) that changes climbing speed and stamina use.
public class ClimbModifierSurface : MonoBehaviour
{
    public float speedMultiplier = 1f;
    public float staminaUsageMultiplier = 1f;
    public bool applyPetrify;
}
