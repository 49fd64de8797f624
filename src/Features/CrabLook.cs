using System.Collections;
using System.Linq;
using UnityEngine;

namespace UltimateAscent.Features;

/// <summary>
/// Gives the body a set of crab.glb's leg-sets, so a pair of legs on each side play alternation
/// against the other pair, plus the two claws from that file - the vanilla body has neither,
/// which is why it reads as a blob. Purely cosmetic: it bolts onto the model container, never
/// alters Mob or its capsule, and the vanilla controller's output is only overwritten locally
/// and in LateUpdate, so the synced pose is untouched.
/// </summary>
internal sealed class CrabLook : MonoBehaviour
{
    public BeachCrab brain;
    public MobItem item;

    public Transform crabRoot;
    public GameObject crabBody, leg;
    public Transform clawTip;

    // Indexed by leg: the first four on one side, the other four on the other.
    public Transform[] hips = new Transform[8];
    public Transform[] knees = new Transform[8];

    // Indexed right (0) and left (1).
    public Transform[] arms = new Transform[2], hands = new Transform[2], fingers = new Transform[2];

    // One per particle system on the container's own effect, kept where the claws meet. Empty
    // when there is none to draw on.
    public Transform[] flashes = new Transform[0];
    private float sideways = -90f;

    // The children it built itself rest on what the vanilla body was doing when it was built -
    // which is wherever it was last at rest. Every tick's pose is a multiplicand on these, so a
    // legitimate adjustment elsewhere in the hierarchy composes around it.
    private Quaternion[] hipRest, kneeRest, armRest, handRest;
    private float yaw = 0f;
    private float phase = 0f;
    private float speed = 0f;
    private Vector3 lastPosition;
    private bool wasAttacking;
    private float nextClick;
    private float openIdle;
    private float nextIdleClaw;
    // What the ticks have shown for the cooked leg, so the swap is only done when it changes.
    private int cookedShown;
    private Renderer shellLook;
    // One loop carries the scuttle; the voice is the click. Both sit where the crab is and
    // follow it.
    private AudioSource scuttleSource;
    private AudioSource voice;

    /// <summary>
    /// How loud its own scuttle is right now, as a 0..1 of whatever it is set to play at.
    /// </summary>
    internal float ScuttleLoudness
    {
        get
        {
            // 0.2 is the loudest the scuttle is ever faded to in LateUpdate, so a volume of 0.1
            // reads as 0.5.
            return scuttleSource != null && scuttleSource.isPlaying
                ? scuttleSource.volume / Crabs.ScuttleVolume
                : 0f;
        }
    }

    /// <summary>How many clicks it has voiced.</summary>
    internal int ClicksHeard { get; private set; }

    /// <summary>True while it is already pointed at its target.</summary>
    internal bool Facing
    {
        // Yaw 0 is facing the target. Below 20° counts as Facing, above 70° as Sideways, and
        // anything in between is neither.
        get { return Mathf.Abs(Mathf.DeltaAngle(yaw, 0f)) < 20f; }
    }

    /// <summary>True while it is turned side-on rather than facing its target.</summary>
    internal bool Sideways
    {
        get { return Mathf.Abs(Mathf.DeltaAngle(yaw, 0f)) > 70f; }
    }

    /// <summary>True once the body is broken apart and its leg is what stands there.</summary>
    internal bool ShowsLeg => leg != null && leg.activeSelf && crabBody != null && !crabBody.activeSelf;

    /// <summary>
    /// The startled posture: how far the near claw has opened, in degrees. Zero while the crab is
    /// standing still, a beat once it has noticed somebody, and then whatever is left of the
    /// squeeze.
    /// </summary>
    internal float ClawOpen { get; private set; }

    internal void Build(BeachCrab mob, Transform model)
    {
        brain = mob;
        item = GetComponent<MobItem>();

        Transform holder = new GameObject("UA_CrabLook").transform;
        holder.SetParent(model, false);
        // The container's own scale has to come out, or the same crab, doubled up by the tool scale,
        // is carried to every client.
        float modelScale = model.localScale.x > 0.0001f ? model.localScale.x : 1f;
        holder.localPosition = -model.localPosition / modelScale;
        holder.localRotation = Quaternion.identity;
        // At a container scale of 2, this child is scaled 0.5, so the crab comes out at its own
        // size.
        holder.localScale = Vector3.one / modelScale;

        crabRoot = new GameObject("Crab").transform;
        crabRoot.SetParent(holder, false);

        Material[] skins = CrabBody.Materials;
        crabBody = Part("Body", crabRoot, Vector3.zero, Quaternion.identity, CrabBody.BodyMesh, skins).gameObject;

        // The first four are one side and the rest the other, so index % 4 is its position
        // along the body.
        for (int i = 0; i < 8; i++)
        {
            // Legs 0–3 take +1 and legs 4–7 take -1, which mirrors each side.
            float sign = i < 4 ? 1f : -1f;
            int step = i % 4;
            hips[i] = Part("Leg " + i, crabBody.transform, CrabBody.Hip(step, sign),
                CrabBody.HipTurn(step, sign), CrabBody.LegUpper(sign), skins);
            knees[i] = Part("Shin " + i, hips[i], CrabBody.Knee(sign), Quaternion.identity,
                CrabBody.LegLower(sign), skins);
        }
        // The near claw is the bigger of the two, which is the one the player is looking at.
        for (int arm = 0; arm < 2; arm++)
        {
            float sign = arm == 0 ? 1f : -1f;
            float size = arm == 0 ? CrabBody.BigClaw : CrabBody.SmallClaw;
            arms[arm] = Part("Arm " + arm, crabBody.transform, CrabBody.Shoulder(sign), Quaternion.identity,
                CrabBody.ClawArm(sign, size), skins);
            hands[arm] = Part("Claw " + arm, arms[arm], CrabBody.Wrist(sign, size), Quaternion.identity,
                CrabBody.ClawHand(sign, size), skins);
            fingers[arm] = Part("Finger " + arm, hands[arm], CrabBody.FingerHinge(sign, size), Quaternion.identity,
                CrabBody.ClawFinger(sign, size), skins);
        }
        clawTip = new GameObject("Tip").transform;
        clawTip.SetParent(hands[0], false);
        // Sign 1 and size 1.4 are the near claw's own values. They have to stay in step with arm 0
        // or the tip sits off the claw.
        clawTip.localPosition = CrabBody.ClawTip(1f, CrabBody.BigClaw);

        // Off until the body has been cooked: the same single leg serves every cook level, tinted
        // to match.
        leg = Part("Leg", crabRoot, Vector3.zero, Quaternion.Euler(0f, 90f, 0f),
            CrabBody.LegMesh, skins).gameObject;
        leg.transform.localScale = Vector3.one * CrabBody.LegScale;
        leg.SetActive(false);

        // One entry per particle system the container's own effect already carries.
        AnimationVFX anim = model.GetComponent<AnimationVFX>();
        // Null systems are dropped, so every entry in flashes can be moved.
        flashes = anim != null && anim.vfx != null
            ? anim.vfx.Where((ParticleSystem p) => p != null).Select((ParticleSystem p) => p.transform).ToArray()
            : new Transform[0];
    }

    private static Transform Part(string name, Transform parent, Vector3 at, Quaternion turn,
        Mesh mesh, Material[] skins)
    {
        GameObject part = new GameObject(name);
        part.transform.SetParent(parent, false);
        part.transform.localPosition = at;
        part.transform.localRotation = turn;
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterials = skins;
        return part.transform;
    }

    private void Awake()
    {
        // The crab's own rest pose is what the body was doing when this was built. Everything the
        // ticks then do is a multiplicand on these.
        hipRest = hips.Select(delegate(Transform t) { return t != null ? t.localRotation : Quaternion.identity; }).ToArray();
        kneeRest = knees.Select(delegate(Transform t) { return t != null ? t.localRotation : Quaternion.identity; }).ToArray();
        armRest = arms.Select(delegate(Transform t) { return t != null ? t.localRotation : Quaternion.identity; }).ToArray();
        handRest = hands.Select(delegate(Transform t) { return t != null ? t.localRotation : Quaternion.identity; }).ToArray();
        lastPosition = transform.position;
        shellLook = crabBody != null ? crabBody.GetComponent<Renderer>() : null;
        yaw = 0f;
        // Random first delays keep a group of crabs from clicking and flexing in unison.
        nextIdleClaw = Time.time + Random.Range(1f, 5f);
        nextClick = Time.time + Random.Range(2f, 8f);
        scuttleSource = Source(Crabs.ScuttleClip, Crabs.ScuttleReach, true);
        // The voice has no clip of its own; Click plays each one as a one-shot.
        voice = Source(null, Crabs.ClickReach, false);
    }

    /// <summary>
    /// A 3D source on the crab itself, so a crab is heard from where it is, and only within the
    /// reach asked for.
    /// </summary>
    private AudioSource Source(AudioClip clip, float reach, bool loop)
    {
        AudioSource source = Configure(gameObject.AddComponent<AudioSource>(), reach);
        source.clip = clip;
        source.loop = loop;
        // The loop starts silent and is faded up by LateUpdate as the crab moves.
        source.volume = loop ? 0f : 1f;
        // Not every crab's loop should start at the same instant.
        if (loop && clip != null)
        {
            // Keeping the start below 95% of the length leaves room before the loop wraps.
            source.time = Random.Range(0f, clip.length * 0.95f);
        }
        return source;
    }

    private static AudioSource Configure(AudioSource source, float reach)
    {
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.dopplerLevel = 0f;
        source.minDistance = 0.6f;
        source.maxDistance = reach;
        source.rolloffMode = AudioRolloffMode.Custom;
        // Rolloff curve keys are fractions of maxDistance. At a reach of 12, volume is 0.72 at 1.2
        // m, 0.36 at 3.6 m, 0.12 at 7.2 m and silent at 12 m.
        source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(
            new Keyframe(0f, 1f), new Keyframe(0.1f, 0.72f), new Keyframe(0.3f, 0.36f),
            new Keyframe(0.6f, 0.12f), new Keyframe(1f, 0f)));
        source.outputAudioMixerGroup = SFX_Player.instance != null
            ? SFX_Player.instance.defaultMixerGroup : null;
        return source;
    }

    /// <summary>
    /// A bite: on every client, but only the one it lands on has any control over what it does -
    /// that client is authoritative over whoever it is attacking, and taking the impulse anywhere
    /// else is what sent a remote player off to rag-doll in place.
    /// </summary>
    internal void Pinched(Character scout)
    {
        // Both this call and the end of a strike in LateUpdate reach Snap. Its 0.3 s debounce
        // keeps a single bite to one pinch.
        Snap();
        // Picked once for this bite, on every client.
        SFX_Instance[] hits = ZombieDagger.HitSfx();
        if (scout != null && hits.Length > 0)
        {
            scout.StartCoroutine(HitAfterSnap(scout, hits[Random.Range(0, hits.Length)]));
        }
    }

    /// <summary>
    /// The snap is the claws coming together, and comes first; the strike is a beat behind it.
    /// </summary>
    private static IEnumerator HitAfterSnap(Character scout, SFX_Instance hit)
    {
        // The hit comes 0.15 s after the snap. It is skipped if the character is gone by then.
        yield return new WaitForSeconds(Crabs.DamageAfterSnap);
        if (scout == null)
        {
            yield break;
        }
        // The bitten player hears it at their own camera; everyone else hears it at that
        // character.
        hit.Play(scout.IsLocal && MainCamera.instance != null
            ? MainCamera.instance.transform.position : scout.Center);
    }

    /// <summary>What the last snap was started with, so the mix can be checked: null if it was none.</summary>
    internal static AudioSource LastSnap { get; private set; }
    private float snapAt = -10f;

    /// <summary>
    /// The pinch sound, on a one-shot source of its own rather than the crab's voice channel, so
    /// a click mid-pinch does not cut it off. Debounced: several things end up calling a pinch's
    /// sound at once.
    /// </summary>
    private void Snap()
    {
        if (Time.time - snapAt < 0.3f)
        {
            return;
        }
        snapAt = Time.time;

        AudioClip clip = Crabs.PinchClip();
        if (clip == null)
        {
            return;
        }
        // Somewhere of its own, at the claw.
        GameObject at = new GameObject("UltimateAscent Crab Snap");
        at.transform.position = clawTip != null ? clawTip.position : transform.position;
        AudioSource source = Configure(at.AddComponent<AudioSource>(), Crabs.PinchReach);
        source.pitch = Random.Range(0.95f, 1.08f);
        source.PlayOneShot(clip, Crabs.PinchVolume);
        // The object outlives the clip at its pitch. A 1 s clip at pitch 1.08 is removed after
        // about 0.93 + 0.2 s.
        Destroy(at, clip.length / source.pitch + 0.2f);
        LastSnap = source;
        Crabs.PinchSounds++;
    }

    /// <summary>
    /// A click on its own channel rather than a sound effect: sound effects cut each other off,
    /// so speech being started on the other channel would silence it mid-word.
    /// </summary>
    private void Click(float volume)
    {
        AudioClip clip = Crabs.ClickClip();
        if (voice != null && clip != null)
        {
            // Not every crab clicks at the same pitch.
            voice.pitch = Random.Range(0.9f, 1.15f);
            voice.PlayOneShot(clip, volume);
            ClicksHeard++;
        }
    }

    private void LateUpdate()
    {
        if (brain == null || item == null || crabRoot == null)
        {
            return;
        }

        float dt = Time.deltaTime;
        float time = Time.time;

        // A cooked crab shows only its leg, and everything below is skipped.
        int cooked = Crabs.Cooked(item, null);
        if (cooked > 0)
        {
            ShowCooked(cooked);
            return;
        }

        bool carried = item.itemState == ItemState.Held;
        bool asleep = brain.sleeping;

        float distance = Vector3.Distance(transform.position, lastPosition);
        lastPosition = transform.position;
        // A zero frame time gives zero speed instead of a division by zero.
        float measured = dt > 0f ? distance / dt : 0f;
        // Being put back is not a burst of speed, and neither is being carried.
        if (measured > 15f || carried)
        {
            measured = 0f;
        }
        // At 60 fps, each frame moves speed about a sixth of the way toward the measurement.
        speed = Mathf.Lerp(speed, measured, Mathf.Clamp01(dt * 10f));

        Character target = brain.Target;
        bool striking = brain.Striking;
        // This is the fraction of the wind-up done, from 0 to 1. attackTime is floored at 0.01 so
        // it never divides by zero.
        float windUp = striking
            ? Mathf.Clamp01(brain.inRangeForAttackTime / Mathf.Max(brain.attackTime, 0.01f))
            : 0f;

        // A snap ends the moment it connects, which for a client watching is also the moment its
        // inRangeForAttackTime resets.
        if (wasAttacking && !striking)
        {
            Snap();
        }
        wasAttacking = striking;
        // snapAt starts at -10, so a fresh crab never plays the recoil.
        float pinched = time - snapAt;

        // Skipped while nobody can see it: the legs and claws have nothing to show, and the
        // scuttle and the voice carry on regardless.
        if (carried || shellLook == null || shellLook.isVisible)
        {
        // Facing where it is heading is what stops it looking like it is running sideways. At its
        // target it faces that; a patrol is sideways-on by its nature. A grabbed one faces
        // forward as well.
        float towards = carried || striking || (target != null && Vector3.Distance(transform.position, target.Center) < 2.6f)
            ? 0f
            : speed > 0.08f ? sideways : yaw;
        // Once stopped and settled within 1° of its side, it flips sides at a rate of roughly 0.3
        // per second.
        if (speed <= 0.08f && Mathf.Abs(Mathf.DeltaAngle(yaw, sideways)) < 1f && Random.value < dt * 0.3f)
        {
            sideways = -sideways;
        }
        // At 600°/s, a full 180° turn takes 0.3 s.
        yaw = Mathf.MoveTowardsAngle(yaw, towards, 600f * dt);
        crabRoot.localRotation = Quaternion.Euler(0f, yaw, 0f);

        // One leg cycle covers 0.12 m, so at 0.6 m/s the legs cycle five times a second.
        phase += speed / 0.12f * Mathf.PI * 2f * dt;
        // Full stride is reached at 0.6 m/s.
        float effort = Mathf.Clamp01(speed / 0.6f);
        // Neighbouring legs swing in opposite phases, and the two sides are offset by one, so
        // each leg moves against the one beside it and the one across from it.
        for (int i = 0; i < 8; i++)
        {
            float sign = i < 4 ? 1f : -1f;
            int step = i % 4;
            // Parity of step, plus one on the far side: leg 0 gets 0, leg 1 gets π, and leg 4 gets
            // π, opposite leg 0.
            float swing = phase + ((step + (i >= 4 ? 1 : 0)) % 2) * Mathf.PI;

            float liftAmount, outAmount, riseAmount;

            if (carried)
            {
                // Bracing against being carried: quick and uneven rather than at a walking pace.
                liftAmount = 18f + 22f * Mathf.Sin(time * 19f + i * 1.7f);
                outAmount = 14f * Mathf.Sin(time * 13f + i * 2.3f);
                riseAmount = 20f + 18f * Mathf.Sin(time * 16f + i * 0.9f);
            }
            else
            {
                // A slight idle sway while awake, so a still crab does not read as a stiff one.
                liftAmount = effort * 26f * Mathf.Max(0f, Mathf.Sin(swing))
                    + (asleep ? 0f : 2f * Mathf.Sin(time * 1.3f + i));
                outAmount = effort * 12f * Mathf.Cos(swing);
                riseAmount = effort * 14f * Mathf.Cos(swing);
            }

            // The sign mirrors the lift for the other side.
            hips[i].localRotation = hipRest[i] * Quaternion.Euler(0f, outAmount, sign * liftAmount);
            knees[i].localRotation = kneeRest[i] * Quaternion.Euler(0f, 0f, -sign * riseAmount);
        }
        // The bob is at most 0.005 up, at full effort.
        crabBody.transform.localPosition = new Vector3(0f, effort * 0.005f * Mathf.Abs(Mathf.Sin(phase)), 0f);

        // Every few seconds an idle crab may open its claws a little.
        if (time >= nextIdleClaw)
        {
            nextIdleClaw = time + Random.Range(2f, 6f);
            // Each roll opens the claws 10 to 25° with a 60% chance, and closes them otherwise.
            openIdle = Random.value < 0.6f ? Random.Range(10f, 25f) : 0f;
        }

        for (int arm = 0; arm < 2; arm++)
        {
            float lift, clawOpen;
            if (carried)
            {
                // Both claws flail while it is carried, each bracing against its own side.
                lift = 25f + 10f * Mathf.Sin(time * 7f + arm);
                clawOpen = Mathf.Max(0f, Mathf.Sin(time * 9f + arm * 2f)) * 40f;
            }
            else if (target != null)
            {
                // Arms stay raised while chasing; claws snap wider as the crab commits to a swing.
                lift = 22f;
                clawOpen = 28f;
                if (arm == 0 && striking)
                {
                    // The near claw is fully raised and opened once 80% of the wind-up has passed.
                    lift = Mathf.Lerp(22f, 45f, Mathf.Clamp01(windUp / 0.8f));
                    clawOpen = Mathf.Lerp(28f, 45f, Mathf.Clamp01(windUp / 0.8f));
                }
            }
            else
            {
                lift = 6f;
                clawOpen = openIdle * (0.5f + 0.5f * Mathf.Sin(time * 1.7f + arm));
            }

            // Spring back from a connecting snap, near claw only: the claw knocks back up, then settles.
            float recoil = 0f;
            if (pinched < 0.35f && arm == 0)
            {
                clawOpen = 0f;
                // The recoil is a half sine over 0.35 s, peaking at 25° at 0.175 s. The lift drops
                // to zero within the first 0.12 s.
                recoil = Mathf.Sin(Mathf.Clamp01(pinched / 0.35f) * Mathf.PI) * 25f;
                lift = Mathf.Lerp(lift, 0f, Mathf.Clamp01(pinched / 0.12f));
            }

            arms[arm].localRotation = armRest[arm] * Quaternion.Euler(-lift - recoil * 0.3f, 0f, 0f);
            hands[arm].localRotation = handRest[arm] * Quaternion.Euler(-recoil * 0.5f, 0f, 0f);
            // Fingers have no stored rest pose, so this rotation is absolute.
            fingers[arm].localRotation = Quaternion.Euler(-clawOpen, 0f, 0f);
            if (arm == 0)
            {
                // ClawOpen reports the near claw only.
                ClawOpen = clawOpen;
            }
        }
        // The sparks sit where the near claw ended up, rather than on a fixed spot the crab might
        // not even be facing any more.
        foreach (Transform burst in flashes)
        {
            if (burst != null && clawTip != null)
            {
                burst.position = clawTip.position;
            }
        }
        }

        // The scuttle rises with the march and is away while it is still, asleep or carried.
        if (scuttleSource != null && scuttleSource.clip != null)
        {
            // The scuttle is loudest, at 0.2, from 1.2 m/s upward. At 4 per second, a fade from
            // silent to full takes 0.05 s.
            float wanted = (asleep || carried) ? 0f : Crabs.ScuttleVolume * Mathf.Clamp01(speed / 1.2f);
            scuttleSource.volume = Mathf.MoveTowards(scuttleSource.volume, wanted, dt * 4f);
            // Pitch runs from 0.9 when still to 1.2 at 3 m/s.
            scuttleSource.pitch = 0.9f + 0.3f * Mathf.Clamp01(speed / 3f);
            if (scuttleSource.volume > 0.001f && !scuttleSource.isPlaying)
            {
                scuttleSource.Play();
            }
            else if (scuttleSource.volume <= 0.001f && scuttleSource.isPlaying)
            {
                // Pause rather than Stop keeps the playhead, so each crab's staggered start
                // survives its stops.
                scuttleSource.Pause();
            }
        }

        if (asleep)
        {
            return;
        }

        if (carried || target != null)
        {
            // No idle clicking while it is carried or chasing.
            nextClick = time + Random.Range(2f, 5f);
            return;
        }

        if (time >= nextClick)
        {
            // Only around the people it exists for, so no sound comes from the far side of the
            // island.
            if (SomeoneWithin(12f))
            {
                Click(Crabs.ClickVolume);
            }
            nextClick = time + Random.Range(5f, 12f);
        }
    }

    private bool SomeoneWithin(float range)
    {
        foreach (Character character in Character.AllCharacters)
        {
            if (character != null && Vector3.Distance(character.Center, transform.position) <= range)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Swaps the body out for its leg, once it has been cooked, tinted to how far it was cooked.
    /// </summary>
    private void ShowCooked(int cooked)
    {
        // cookedShown starts at 0 and cooked is above 0 here, so the first call always swaps.
        if (cookedShown == cooked)
        {
            return;
        }
        cookedShown = cooked;
        crabBody.SetActive(false);
        leg.SetActive(true);
        crabRoot.localRotation = Quaternion.identity;
        MeshRenderer renderer = leg.GetComponent<MeshRenderer>();
        // Reading materials gives this renderer its own copies, so the tint does not spread to
        // other crabs sharing the skins.
        Material[] skins = renderer.materials;
        for (int i = 0; i < skins.Length; i++)
        {
            skins[i].SetColor("_Tint", CrabBody.CookedTint(i, cooked));
        }
        renderer.materials = skins;
        // What a dropped one comes up as: a plain sprite, not a model. Set here rather than
        // where it is cooked, because the crab and its body can meet on different frames.
        if (Crabs.LegIcon != null)
        {
            item.UIData.icon = Crabs.LegIcon;
        }
        if (scuttleSource != null)
        {
            // Stop rather than Pause, because a cooked crab never returns to LateUpdate's fade.
            scuttleSource.Stop();
        }
    }
}
