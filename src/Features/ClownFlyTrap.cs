/*
 * Grows a visual copy of a scene's Venus Fly Trap under a scout, holds them and drags them toward
 * it. When no trap is found, or a custom run has traps off, the scout is instead knocked down for
 * ParalysisSeconds. Play adds Web status, finds the ground and broadcasts the scout's view ID, the
 * point and the yaw. Each client's Listen handler then builds a stripped copy that a
 * ClownFlyTrapPlant animates. The held scout's own client applies the drag and decides when to
 * release, broadcasting a let-go message. Other clients give up on their own after a grace period.
 * Plants tracks live copies, and Reset destroys them.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features
{
    /// <summary>
    /// The Clown Fly Trap: a copy of the game's Venus Fly Trap that grows
    /// beneath a scout, holds them and drags them.  Where no fly trap is
    /// available, the scout is knocked down instead.
    /// </summary>
    internal static class ClownFlyTrap
    {
        /// <summary>
        /// Message names; Listen must be registered on every client that should show the trap.
        /// </summary>
        private const string ShowMessage = "clownflytrap";
        private const string LetGoMessage = "clownflytrapgo";

        internal const float ParalysisSeconds = 12f;

        /// <summary>
        /// Full plant scale, plus the grow, pause-after-release and shrink durations used by
        /// ClownFlyTrapPlant.
        /// </summary>
        internal const float Size = 1.1f;
        internal const float GrowSeconds = 0.35f;
        internal const float SpitSeconds = 0.6f;
        internal const float SinkSeconds = 0.5f;

        /// <summary>
        /// The local client stops holding after this many seconds, and other clients stop 5 s
        /// later.
        /// </summary>
        internal const float MostSeconds = 90f;

        /// <summary>
        /// source caches the found trap. holder stays inactive so copies made under it do not wake
        /// before they are stripped.
        /// </summary>
        private static VenusFlyTrap source;
        private static GameObject holder;

        /// <summary>
        /// Shown counts plants built on this client; Paralyses counts knockdowns taken instead.
        /// </summary>
        internal static int Shown { get; private set; }
        internal static int Paralyses { get; private set; }

        /// <summary>
        /// Destroys every live plant and clears source, so the next Source call searches again.
        /// holder is kept.
        /// </summary>
        internal static void Reset()
        {
            // Works on a snapshot because each plant's OnDestroy also removes it from Plants.
            foreach (ClownFlyTrapPlant plant in Plants.Where(p => p != null).ToList())
                Object.Destroy(plant.gameObject);
            Plants.Clear();
            source = null;
        }

        internal static void Listen()
        {
            Net.Handle(ShowMessage, args =>
            {
                // Messages with missing or mistyped arguments are ignored. An unknown view ID
                // gives a null scout, which Show rejects.
                if (args.Length > 2 && args[0] is int scout && args[1] is Vector3 at && args[2] is float yaw)
                    Show(Scout(scout), at, yaw);
            });

            Net.Handle(LetGoMessage, args =>
            {
                // Releases every plant on this client that still holds that scout.
                if (args.Length == 0 || !(args[0] is int scout)) return;

                foreach (ClownFlyTrapPlant plant in Plants.Where(p => p != null && p.ScoutView == scout && p.Holding).ToList())
                    plant.LetGo();
            });
        }

        /// <summary>
        /// Returns null when no PhotonView has that ID or it has no Character.
        /// </summary>
        private static Character Scout(int view)
        {
            PhotonView pv = PhotonView.Find(view);
            return pv != null ? pv.GetComponent<Character>() : null;
        }

        /// <summary>The first Venus Fly Trap in a loaded scene.</summary>
        private static VenusFlyTrap Source()
        {
            // FindObjectsOfTypeAll also returns prefabs and inactive objects, and the scene check
            // keeps only instances in a loaded scene. Unity's null check makes a destroyed cache
            // trigger a new search.
            if (source == null)
                source = Resources.FindObjectsOfTypeAll<VenusFlyTrap>().FirstOrDefault(t => t != null && t.gameObject.scene.IsValid());
            return source;
        }

        internal static bool Grows
        {
            // Needs a source trap, and in a custom run also a non-zero Traps setting.
            get { return Source() != null && (!RunSettings.IsCustomRun || RunSettings.GetValue(RunSettings.SETTINGTYPE.Traps, false) != 0); }
        }

        internal static void Play(Character scout, float grip)
        {
            // Without a trap to copy, the scout falls for ParalysisSeconds and no message is sent.
            if (!Grows)
            {
                Paralyses++;
                scout.Fall(ParalysisSeconds);
                return;
            }

            scout.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Web, grip);

            // Ground up to 3 m below the centre on the terrain mask, otherwise a point 1 m below.
            Vector3 at = Physics.Raycast(scout.Center, Vector3.down, out RaycastHit hit, 3f, HelperFunctions.terrainMapMask)
                ? hit.point : scout.Center + Vector3.down;
            Vector3 facing = scout.data.lookDirection_Flat;
            // A near-zero flat look direction would give LookRotation a zero vector, so the yaw
            // falls back to 0.
            float yaw = facing.sqrMagnitude > 0.01f ? Quaternion.LookRotation(facing).eulerAngles.y : 0f;

            Net.SendAll(ShowMessage, scout.photonView.ViewID, at, yaw);
        }

        private static void Show(Character scout, Vector3 at, float yaw)
        {
            VenusFlyTrap source = Source();
            if (source == null || scout == null) return;

            if (holder == null)
            {
                holder = new GameObject("UltimateAscent Clown Fly Traps");
                holder.SetActive(false);
            }

            GameObject copy = Object.Instantiate(source.gameObject, holder.transform);
            copy.name = "UltimateAscent Clown Fly Trap";

            // Paths taken from the source's references locate the same parts inside the copy.
            Transform trapRoot = source.trapRoot != null ? copy.transform.Find(PathOf(source.trapRoot, source.transform)) : null;
            Transform dragTo = source.dragToPoint != null ? copy.transform.Find(PathOf(source.dragToPoint, source.transform)) : null;

            // DestroyImmediate strips the trap script, the listed helpers, the colliders and the
            // PhotonViews before activation. Only the visuals and the Animator are left for
            // ClownFlyTrapPlant to drive.
            foreach (VenusFlyTrap component in copy.GetComponentsInChildren<VenusFlyTrap>(true))
                Object.DestroyImmediate(component);

            foreach (Component component in copy.GetComponentsInChildren<Component>(true).Where(c =>
                c is Peak.GenericOptimizer || c is DisableBasedOnRunSettings || c is CollisionModifier).ToList())
            {
                Object.DestroyImmediate(component);
            }

            foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
                Object.DestroyImmediate(collider);

            foreach (PhotonView view in copy.GetComponentsInChildren<PhotonView>(true))
                Object.DestroyImmediate(view);

            ClownFlyTrapPlant plant = copy.AddComponent<ClownFlyTrapPlant>();
            // The drag settings come from the original trap.
            plant.Set(scout, copy.GetComponent<Animator>(), trapRoot, dragTo, source.extraDrag, source.dragForce, source.forceCurve);

            // After detaching from the inactive holder, the copy is placed at the 0.05 scale the
            // grow starts from. SetActive then runs the plant's Start.
            copy.transform.SetParent(null, false);
            copy.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
            copy.transform.localScale = Vector3.one * 0.05f;
            copy.SetActive(true);

            Plants.Add(plant);
            Shown++;
        }

        /// <summary>
        /// Builds a slash path from just below root down to part, so root/Head/Jaw gives
        /// "Head/Jaw".
        /// </summary>
        private static string PathOf(Transform part, Transform root)
        {
            List<string> names = new List<string>();
            for (Transform current = part; current != null && current != root; current = current.parent)
                names.Add(current.name);
            names.Reverse();
            return string.Join("/", names);
        }

        /// <summary>
        /// Every client releases its plants holding this view ID when the message arrives.
        /// </summary>
        internal static void Free(Character scout)
        {
            Net.SendAll(LetGoMessage, scout.photonView.ViewID);
        }

        internal static readonly List<ClownFlyTrapPlant> Plants = new List<ClownFlyTrapPlant>();
    }

    /// <summary>
    /// Rotates the jaw toward whoever it is holding and drags that body toward the jaw.
    /// </summary>
    internal sealed class ClownFlyTrapPlant : MonoBehaviour
    {
        private Character scout;
        private Animator anim;
        private Transform trapRoot;
        private Transform dragTo;
        /// <summary>
        /// World rotation at Start that the jaw eases back to after release.
        /// </summary>
        private Quaternion trapRest;
        private float extraDrag;
        private float dragForce;
        private AnimationCurve forceCurve;
        private Rigidbody torso;
        private float born;
        /// <summary>
        /// Negative while holding. LetGo sets it once to the release time.
        /// </summary>
        private float letGoAt = -1f;

        /// <summary>
        /// Cached so let-go messages still match this plant after the scout object is gone.
        /// </summary>
        internal int ScoutView { get; private set; }

        internal Character Scout { get { return scout; } }
        internal bool Holding { get { return letGoAt < 0f; } }
        internal bool Biting { get { return anim != null && anim.GetBool("Biting"); } }
        /// <summary>
        /// Falls back to the plant's own position when the copy has no drag point.
        /// </summary>
        internal Vector3 HoldPoint { get { return dragTo != null ? dragTo.position : transform.position; } }

        /// <summary>
        /// Called while the copy is inactive, so everything is set before Start runs.
        /// </summary>
        internal void Set(Character scout, Animator anim, Transform trapRoot, Transform dragTo, float extraDrag, float dragForce, AnimationCurve forceCurve)
        {
            this.scout = scout;
            ScoutView = scout.photonView.ViewID;
            this.anim = anim;
            this.trapRoot = trapRoot;
            this.dragTo = dragTo;
            this.extraDrag = extraDrag;
            this.dragForce = dragForce;
            this.forceCurve = forceCurve;

            torso = scout.GetBodypartRig(BodypartType.Torso);
        }

        private void Start()
        {
            born = Time.time;
            if (trapRoot != null) trapRest = trapRoot.rotation;
            if (anim != null) anim.SetBool("Biting", true);
        }

        private void Update()
        {
            float now = Time.time;

            if (Holding)
            {
                // The jaw grows out of the ground rather than snapping from nothing.
                float grow = Mathf.Clamp01((now - born) / ClownFlyTrap.GrowSeconds);
                transform.localScale = Vector3.one * Mathf.Lerp(0.05f, ClownFlyTrap.Size, 1f - Mathf.Pow(1f - grow, 3f));

                if (scout == null) { LetGo(); return; }

                if (scout.IsLocal)
                {
                    // The end test runs only on the held scout's client: death, Web below 0.025,
                    // or the time cap. Any Web left is removed, and the plant keeps holding until
                    // the broadcast let-go arrives.
                    bool done = scout.data.dead
                             || scout.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Web) < 0.025f
                             || now - born > ClownFlyTrap.MostSeconds;
                    if (done)
                    {
                        if (scout.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Web) > 0f)
                            scout.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Web, 1f);

                        ClownFlyTrap.Free(scout);
                        return;
                    }
                }

                // Lets a copy on another client release even if no let-go message reaches it.
                if (!scout.IsLocal && now - born > ClownFlyTrap.MostSeconds + 5f) LetGo();
                return;
            }

            // The grip is released: the jaw closes and shrinks away.
            float shutting = now - letGoAt - ClownFlyTrap.SpitSeconds;
            if (trapRoot != null) trapRoot.rotation = Quaternion.Slerp(trapRoot.rotation, trapRest, Time.deltaTime * 8f);

            if (shutting > 0f)
            {
                float left = 1f - shutting / ClownFlyTrap.SinkSeconds;
                if (left <= 0f) { Destroy(gameObject); return; }
                transform.localScale = Vector3.one * ClownFlyTrap.Size * left;
            }
        }

        private void FixedUpdate()
        {
            if (!Holding || scout == null) return;

            // The whole jaw turns toward the scout while it holds them.
            if (trapRoot != null)
            {
                // Uses -transform.forward as the up hint while aiming at the scout.
                Quaternion facing = Quaternion.LookRotation(scout.Center - trapRoot.position, -transform.forward);
                trapRoot.rotation = Quaternion.Slerp(trapRoot.rotation, facing, Time.fixedDeltaTime * 5f);
            }

            // Only the held scout's own client applies the drag.
            if (!scout.IsLocal || dragTo == null || torso == null) return;

            Vector3 offset = dragTo.position - scout.Center;
            // The curve is sampled at the squared horizontal distance to the drag point. Without a
            // curve the weight and force are zero.
            float weight = forceCurve != null ? forceCurve.Evaluate(new Vector3(offset.x, 0f, offset.z).sqrMagnitude) : 0f;

            scout.refs.movement.ApplyExtraDrag(extraDrag);
            // Two force vectors along the offset, the first a fifth the size of the second.
            scout.AddForceToBodyPart(torso, offset.normalized * (dragForce * 0.2f) * weight, offset.normalized * dragForce * weight);
        }

        internal void LetGo()
        {
            // Repeat calls keep the first release time.
            if (!Holding) return;
            letGoAt = Time.time;
            if (anim != null) anim.SetBool("Biting", false);
        }

        /// <summary>
        /// Keeps Plants free of destroyed plants however they are destroyed.
        /// </summary>
        private void OnDestroy() { ClownFlyTrap.Plants.Remove(this); }
    }
}
