// Stand-in for the game's Scoutmaster (the creature that hunts a straggler): only what src/ uses.
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

// He chases his current target, gives up an unforced one that gets 15 m away, and throws one he
// reaches. A target may be forced on him for some seconds.
public class Scoutmaster : MonoBehaviour
{
    public static List<Scoutmaster> AllScoutmasters = new List<Scoutmaster>();

    public Character character;
    public PhotonView view;
    public Material mat;
    public int GRAINMULTID = Shader.PropertyToID("_GrainMult");
    public int STRENGTHID = Shader.PropertyToID("_Strength");
    public Character currentTarget;
    public bool isThrowing;
    public bool targetForced;
    public bool spawningPrevented;
    public float chillForSeconds;
    public float sinceSeenTarget;
    public float walkSpeed = 3f;
    public float throwRange = 1.5f;
    public float throwForce = 20f;
    private float forcedFor;

    public bool preventSpawning { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get => spawningPrevented; }

    public static bool GetPrimaryScoutmaster(out Scoutmaster scoutmaster)
    {
        scoutmaster = AllScoutmasters.Count > 0 ? AllScoutmasters[0] : null;
        return scoutmaster != null;
    }

    public void SetCurrentTarget(Character setCurrentTarget, float forceForTime = 0f)
    {
        currentTarget = setCurrentTarget;
        targetForced = setCurrentTarget != null && forceForTime > 0f;
        forcedFor = forceForTime;
        sinceSeenTarget = 0f;
    }

    private void Awake()
    {
        AllScoutmasters.Add(this);
        if (character == null)
        {
            character = GetComponent<Character>();
        }
        if (view == null)
        {
            view = GetComponent<PhotonView>();
        }
    }

    public void OnDisable()
    {
        isThrowing = false;
        DoVisuals();
    }

    public void OnDestroy()
    {
        AllScoutmasters.Remove(this);
    }

    private void Update()
    {
        DoVisuals();
        if (chillForSeconds > 0f)
        {
            chillForSeconds -= Time.deltaTime;
            return;
        }
        if (targetForced)
        {
            forcedFor -= Time.deltaTime;
            targetForced = forcedFor > 0f;
        }
        if (currentTarget == null || isThrowing)
        {
            return;
        }
        VerifyTarget();
        if (currentTarget != null)
        {
            Chase();
        }
    }

    // Gives up an unforced target that is more than 15 m away.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void VerifyTarget()
    {
        if (currentTarget == null || targetForced)
        {
            return;
        }
        if (Vector3.Distance(transform.position, currentTarget.transform.position) > 15f)
        {
            SetCurrentTarget(null);
        }
    }

    // Walks at his target and throws it once within reach.
    public void Chase()
    {
        sinceSeenTarget += Time.deltaTime;
        Vector3 at = currentTarget.transform.position;
        LookAt(at);
        if (Vector3.Distance(transform.position, at) <= throwRange)
        {
            // He takes hold of the target, then throws.
            view.RPC("RPCA_GrabAttach", RpcTarget.All, currentTarget.photonView);
            StartCoroutine(IThrow());
            return;
        }
        WalkTowards(at, 1f);
    }

    // He turns his body and his look (yaw, pitch in degrees) toward the point, seen from his head.
    public void LookAt(Vector3 lookAtPos)
    {
        Vector3 look = lookAtPos - character.Head;
        character.data.lookValues = new Vector2(Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg,
            Mathf.Atan2(look.y, new Vector2(look.x, look.z).magnitude) * Mathf.Rad2Deg);
        Vector3 flat = lookAtPos - transform.position;
        flat.y = 0f;
        if (flat.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(flat);
        }
    }

    // He walks on the ground he stands on: the spot is taken at his own height.
    public void WalkTowards(Vector3 pos, float mult)
    {
        pos.y = transform.position.y;
        transform.position = Vector3.MoveTowards(transform.position, pos, walkSpeed * mult * Time.deltaTime);
    }

    public void ClimbTowards(Vector3 pos, float mult)
    {
        transform.position = Vector3.MoveTowards(transform.position, pos, walkSpeed * 0.5f * mult * Time.deltaTime);
    }

    // Darkens the local screen while he hunts the local character.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DoVisuals()
    {
        if (mat == null)
        {
            return;
        }
        bool huntingMe = isActiveAndEnabled && currentTarget != null && currentTarget == Character.localCharacter;
        mat.SetFloat(STRENGTHID, huntingMe ? 1f : 0f);
    }

    // The throw: he holds his target a second, then flings it away and up and lets go.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public IEnumerator IThrow()
    {
        isThrowing = true;
        yield return new WaitForSeconds(1f);
        if (currentTarget != null)
        {
            currentTarget.AddForce((transform.forward + Vector3.up) * throwForce);
        }
        view.RPC("RPCA_GrabUnattach", RpcTarget.All);
        SetCurrentTarget(null);
        isThrowing = false;
        chillForSeconds = 2f;
    }
}
