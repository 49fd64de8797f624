/*
 * Runs a mountain goat that is simulated on the client owning its photonView and mirrored
 * everywhere else. The owner's Think drives a state machine that grazes, looks around, roams to
 * level spots by stepping along terrain or leaping, and winds up, charges and rams a noticed
 * non-bot character, with Begin setting the stateSince and stateUntil timers that each state
 * reads. Other clients take feet, yaw, state and target from OnPhotonSerializeView, and every
 * client replays leaps, bleats and rams from RPCs so arcs and sounds match. Each frame Update runs
 * Think or Follow and then Pose, which tilts and offsets the procedurally built body, animates
 * legs, neck, head and tail, lifts the head clear of terrain and fades the hoof loops. Goats.All
 * holds every live goat and is used to find a paired partner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features;

/// <summary>
/// Serialization comes from IPunObservable, and photonView (from MonoBehaviourPun) supplies
/// ownership, RPCs and instantiation data.
/// </summary>
internal sealed class Goat : MonoBehaviourPun, IPunObservable
{
    /// <summary>
    /// The value is cast to a byte for the network stream, so both sides must share this order.
    /// </summary>
    private enum State : byte
    {
        Grazing,
        Standing,
        Roaming,
        Leaping,
        WindingUp,
        Charging,
        Recovering,
        Falling,
    }

    /// <summary>
    /// FindLeap fans candidate landings at these yaw offsets from the goal direction times these
    /// distances, giving 63 spots plus the goal itself.
    /// </summary>
    private static readonly float[] LeapAngles = { 0f, -25f, 25f, -50f, 50f, -80f, 80f };
    private static readonly float[] LeapDistances = { 0.6f, 1.2f, 2f, 3f, 4f, 5f, 6f, 7f, 8f };

    /// <summary>
    /// The largest rise or drop a walk can handle when right next to a target; Room also checks for
    /// clearance at this height above the step.
    /// </summary>
    private const float StepHeight = 0.45f;
    /// <summary>
    /// RoomAt tests for a body-sized sphere 0.7 m up with radius 0.22 m, and ArcClear traces the
    /// body line at the same height.
    /// </summary>
    private const float BodyLift = 0.7f;
    private const float BodyRadius = 0.22f;
    /// <summary>
    /// Origin of the line-of-sight check in Noticed.
    /// </summary>
    private const float EyeHeight = 1.1f;
    /// <summary>
    /// Turn rates in degrees per second for MoveTowardsAngle: roaming, steering before a charge
    /// commits, and facing the target while winding up.
    /// </summary>
    private const float RoamTurn = 220f;
    private const float ChargeTurn = 100f;
    private const float FaceTurn = 400f;
    /// <summary>
    /// Seconds spent crouching before the arc and settling after it; a leap lasts Crouch + flight +
    /// Landing, such as 0.12 + 0.82 + 0.15 = 1.09 s.
    /// </summary>
    private const float Crouch = 0.12f;
    private const float Landing = 0.15f;
    /// <summary>
    /// Downward acceleration of the leap arc in m/s²; a peak 1.5 m above take-off is reached after
    /// sqrt(2 × 1.5 / 22) ≈ 0.37 s.
    /// </summary>
    private const float LeapGravity = 22f;
    /// <summary>
    /// Skid deceleration in m/s² while recovering: a 6 m/s skid stops in 0.5 s after about 1.5 m.
    /// </summary>
    private const float SkidBrake = 12f;
    /// <summary>
    /// With no non-bot character this close, Think does nothing unless Puppet or Goats.AllAwake is
    /// set.
    /// </summary>
    private const float AwakeDistance = 120f;
    private const float MapCheckEvery = 2f;

    /// <summary>
    /// Ground is walkable when its normal's y is at least this cosine; a 60° limit would give 0.5,
    /// and steeper ground has a smaller y.
    /// </summary>
    private static float WalkNormal => Mathf.Cos(Goats.MaxSlope * Mathf.Deg2Rad);
    /// <summary>
    /// StayOnGround keeps its hold on anything up to 85° (normal.y ≈ 0.087), far steeper than the
    /// walking limit.
    /// </summary>
    private static float HoldNormal => Mathf.Cos(85f * Mathf.Deg2Rad);
    /// <summary>
    /// Per-leg offsets into the stride cycle, indexed like the legs: 0 and 1 are front, 2 and 3 are
    /// back.
    /// </summary>
    private static readonly float[] WalkTimes = { 0.25f, 0.75f, 0.5f, 0f };
    private static readonly float[] GallopTimes = { 0.4f, 0.5f, 0.9f, 0.0f };
    /// <summary>
    /// RestNormal decides where a goat may stop or choose a roam spot; LandNormal bounds the slope
    /// of leap landings.
    /// </summary>
    private static float RestNormal => Mathf.Cos(Goats.RestSlope * Mathf.Deg2Rad);
    private static float LandNormal => Mathf.Cos(Goats.LandSlope * Mathf.Deg2Rad);

    private float nextMapCheck;

    /// <summary>
    /// Spawn point from instantiation data; roaming stays within Goats.RoamRange of it and a goat
    /// falling too long returns here.
    /// </summary>
    private Vector3 home;
    /// <summary>
    /// Goats with the same nonzero key find each other as partners in Update; 0 means unpaired.
    /// </summary>
    private int pair;
    /// <summary>
    /// Followers stay near the partner: they pick roam spots around it and break off grazing when
    /// it is far away.
    /// </summary>
    private bool follower;
    private Goat partner;
    private State state;
    // Last ground found level enough to rest on.
    private Vector3 lastRest;
    /// <summary>
    /// Set while roaming back to lastRest, so a second failure does not retreat again and arrival
    /// does not chain into another roam.
    /// </summary>
    private bool hasRest;
    private bool backingUp;
    /// <summary>
    /// Written by Begin and by the stream reader; states time out by comparing Time.time with
    /// stateUntil.
    /// </summary>
    private float stateSince;
    private float stateUntil;

    /// <summary>
    /// Ground contact point that movement updates; Pose places the transform at feet plus
    /// shownShift.
    /// </summary>
    private Vector3 feet;
    /// <summary>
    /// Normal of the ground under the feet on the owner; Step, StayOnGround and MeasureTilt probe
    /// along it.
    /// </summary>
    private Vector3 groundUp = Vector3.up;
    /// <summary>
    /// yaw is where the goat faces now; heading is the preferred travel direction that PickRoam
    /// spreads its probes around.
    /// </summary>
    private float yaw;
    private float heading;
    /// <summary>
    /// Speed the owner's logic is asking for; pace is measured separately in Pose from how far feet
    /// actually moved.
    /// </summary>
    private float speedNow;
    /// <summary>
    /// Negative infinity keeps leap timing checks false before the first leap.
    /// </summary>
    private float leapStart = float.NegativeInfinity;
    private State afterLeap = State.Roaming;
    private Character target;
    private float nextDecision;
    private float nextBleat;
    private Vector3 roamTo;
    /// <summary>
    /// Progress watchdog for Roam: the best remaining Distance3 and when it last improved by more
    /// than 0.3 m.
    /// </summary>
    private float bestLeft;
    private float bestSince;
    /// <summary>
    /// Charge bookkeeping: start time for the speed ramp, horizontal distance run, and once
    /// committed, a fixed point 100 m ahead to run at.
    /// </summary>
    private float chargeStart;
    private float chargeRun;
    private bool committed;
    private Vector3 chargeLine;
    /// <summary>
    /// Speed carried into Recover after overshooting or tiring, braked at SkidBrake.
    /// </summary>
    private float skid;
    /// <summary>
    /// Current fall speed in Drop, capped at 30 m/s.
    /// </summary>
    private float fallSpeed;
    // A leap is played from one broadcast on every machine, so all of them show the same arc.
    private bool leaping;
    /// <summary>
    /// Arc parameters from RPC_Leap that Fly, Follow and Pose all read.
    /// </summary>
    private Vector3 leapFrom;
    private Vector3 leapTo;
    private float leapPeak;
    private float leapSeconds;
    /// <summary>
    /// Latest values from the stream; netTarget is a PhotonView ID, and -1 means no target.
    /// </summary>
    private Vector3 netFeet;
    private float netYaw;
    private int netTarget = -1;

    /// <summary>
    /// One three-segment chain per leg: upper hangs from the hip, lower from the knee, pastern from
    /// the shin end.
    /// </summary>
    private readonly Transform[] uppers = new Transform[4];
    private readonly Transform[] lowers = new Transform[4];
    private readonly Transform[] pasterns = new Transform[4];
    private readonly float[] flicks = new float[4];
    private Transform body;
    private Transform tail;
    private Transform neck;
    private Transform head;

    /// <summary>
    /// rootShift is the offset MeasureTilt finds between feet and the middle of the felt ground;
    /// shownShift eases toward it and also absorbs sudden position corrections.
    /// </summary>
    private Vector3 rootShift;
    private Vector3 shownShift;
    /// <summary>
    /// Extra neck raise in degrees keeping the head out of terrain, up to MaxHeadLift.
    /// </summary>
    private float headLift;
    private const float MaxHeadLift = 60f;

    /// <summary>
    /// Where feet were at the previous Pose, used to measure pace.
    /// </summary>
    private Vector3 posedAt;
    /// <summary>
    /// pace is smoothed measured speed in m/s; phase is the stride angle in radians that advances
    /// with it.
    /// </summary>
    private float pace;
    private float phase;
    private readonly float[] swings = new float[4];
    private readonly float[] bends = new float[4];
    /// <summary>
    /// surfaceUp is the measured ground normal; bodyUp eases toward it (or straight up in the air)
    /// and orients the transform.
    /// </summary>
    private Vector3 surfaceUp = Vector3.up;
    private Vector3 bodyUp = Vector3.up;
    private float bodyPitch;
    /// <summary>
    /// MeasureTilt runs at most every 0.1 s, or immediately after a correction resets this.
    /// </summary>
    private float nextTilt;
    private float neckPitch;
    private float neckYaw;
    private float headPitch;
    /// <summary>
    /// Random offset so idle head sway differs between goats.
    /// </summary>
    private float seed;
    private float rammedAt = float.NegativeInfinity;
    private float bleatedAt = float.NegativeInfinity;
    private float tailFlick = float.NegativeInfinity;
    private float landedAt = float.NegativeInfinity;

    /// <summary>
    /// Four 3D sources: voice for bleats, two loops for walking and galloping faded by Hooves, and
    /// thud for ram and landing one-shots.
    /// </summary>
    private AudioSource voice;
    private AudioSource walkLoop;
    private AudioSource gallopLoop;
    private AudioSource thud;

    internal string Doing => state.ToString();

    /// <summary>
    /// Puppet keeps Think running with nobody near and stops Grazing and Standing from timing out;
    /// Unaware stops Decide from being called.
    /// </summary>
    internal bool Puppet;
    internal bool Unaware;
    internal Vector3 Feet => feet;
    internal Vector3 Home { get => home; set => home = value; }
    internal int PairKey => pair;
    internal bool Follower => follower;

    internal int Leaps { get; private set; }
    internal float HighestLeap { get; private set; }
    internal float LongestLeap { get; private set; }
    internal float SteepestWalked { get; private set; }
    /// <summary>
    /// The latest reason a walk, roam or charge stopped, for example "too steep" or "a drop".
    /// </summary>
    internal string LastStop { get; private set; } = "";
    internal string LeapReport { get; private set; } = "";
    internal float Speed => pace;
    internal Vector3 GroundUp => groundUp;
    /// <summary>
    /// Counts every StartRoam, including walk-ons and backing up.
    /// </summary>
    internal int SetOffs { get; private set; }

    /// <summary>
    /// Forehead point on the head, or a rough point ahead and above the feet before the body
    /// exists; Hits measures ram reach from here.
    /// </summary>
    internal Vector3 Nose => head != null ? head.TransformPoint(GoatBody.Forehead) : feet + Forward * 0.8f + Vector3.up * 0.65f;
    /// <summary>
    /// Degrees the head's forward points below horizontal: a forward y of -0.5 gives 30°, pointing
    /// up gives a negative value.
    /// </summary>
    internal float HeadDown => head != null ? Mathf.Asin(Mathf.Clamp(-head.forward.y, -1f, 1f)) * Mathf.Rad2Deg : 40f;

    /// <summary>
    /// Sets up from instantiation data, builds the body and sounds, starts grazing for 3–12 s with
    /// the first bleat 5–70 s away, and registers in Goats.All until OnDestroy.
    /// </summary>
    private void Awake()
    {
        object[] data = photonView == null ? null : photonView.InstantiationData;
        // Each item falls back on its own when the data is missing, too short or of the wrong
        // type: home becomes the spawn position, pair 0, follower false.
        home = data != null && data.Length > 0 && data[0] is Vector3 v ? v : transform.position;
        pair = data != null && data.Length > 1 && data[1] is int p ? p : 0;
        follower = data != null && data.Length > 2 && data[2] is bool f && f;

        feet = transform.position;
        netFeet = feet;
        yaw = transform.eulerAngles.y;
        heading = yaw;
        netYaw = yaw;
        posedAt = feet;
        seed = UnityEngine.Random.Range(0f, 100f);
        nextBleat = Time.time + UnityEngine.Random.Range(5f, 70f);
        Begin(State.Grazing, UnityEngine.Random.Range(3f, 12f));
        BuildBody();
        // Voice gets its clip per bleat; the loops start silent and Fade raises them.
        voice = Source(null, Goats.BleatReach, false);
        walkLoop = Source(Goats.HoovesClip, Goats.HoovesReach, true);
        gallopLoop = Source(Goats.GallopClip, Goats.GallopReach, true);
        thud = Source(null, Goats.ThudReach, false);
        Goats.All.Add(this);
    }

    private void OnDestroy()
    {
        Goats.All.Remove(this);
    }

    /// <summary>
    /// Builds the hierarchy root → body → tail, neck → head, and body → four hips → shin → hoof,
    /// with front legs at indices 0 and 1 using the front knee and shin length.
    /// </summary>
    private void BuildBody()
    {
        Material[] skins = GoatBody.Materials;
        body = Part("Body", transform, GoatBody.BodyPivot, Quaternion.identity, GoatBody.BodyMesh, skins);
        tail = Part("Tail", body, GoatBody.TailPivot, GoatBody.TailRest, GoatBody.TailMesh, skins);
        neck = Part("Neck", body, GoatBody.NeckPivot, Quaternion.AngleAxis(GoatBody.NeckRest, Vector3.right), GoatBody.NeckMesh, skins);
        head = Part("Head", neck, new Vector3(0f, 0f, GoatBody.NeckLength), Quaternion.AngleAxis(GoatBody.HeadRest, Vector3.right), GoatBody.HeadMesh, skins);
        for (int i = 0; i < 4; i++)
        {
            uppers[i] = Part($"Leg {i}", body, GoatBody.Hips[i], Quaternion.identity, GoatBody.Upper(i), skins);
            lowers[i] = Part($"Shin {i}", uppers[i], i < 2 ? GoatBody.FrontKnee : GoatBody.BackKnee,
                Quaternion.identity, GoatBody.Lower(i), skins);
            pasterns[i] = Part($"Hoof {i}", lowers[i], new Vector3(0f, -(i < 2 ? GoatBody.FrontShin : GoatBody.BackShin), 0f),
                Quaternion.identity, GoatBody.HoofMesh, skins);
        }

        // Gives the head a collider, since the generated parts only get mesh and renderer
        // components.
        SphereCollider skull = head.gameObject.AddComponent<SphereCollider>();
        skull.center = new Vector3(0f, 0.01f, 0.1f);
        skull.radius = 0.13f;
    }

    /// <summary>
    /// Creates a named child at a local position and rotation, sharing the given mesh and materials
    /// rather than copying them.
    /// </summary>
    private static Transform Part(string name, Transform parent, Vector3 at, Quaternion turn, Mesh mesh, Material[] skins)
    {
        GameObject piece = new(name);
        piece.transform.SetParent(parent, false);
        piece.transform.localPosition = at;
        piece.transform.localRotation = turn;
        piece.AddComponent<MeshFilter>().sharedMesh = mesh;
        piece.AddComponent<MeshRenderer>().sharedMaterials = skins;
        return piece.transform;
    }

    /// <summary>
    /// Builds a fully spatial source with no Doppler; the custom rolloff is scaled over 0..reach,
    /// so volume is 0.72 at a tenth of reach, 0.36 at 30%, 0.12 at 60% and silent at reach.
    /// </summary>
    private AudioSource Source(AudioClip clip, float reach, bool loop)
    {
        AudioSource source = gameObject.AddComponent<AudioSource>();
        source.clip = clip;
        source.loop = loop;
        source.playOnAwake = false;
        source.volume = loop ? 0f : 1f;
        source.spatialBlend = 1f;
        source.dopplerLevel = 0f;
        source.minDistance = 1f;
        source.maxDistance = reach;
        source.rolloffMode = AudioRolloffMode.Custom;
        source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(
            new Keyframe(0f, 1f),
            new Keyframe(0.1f, 0.72f),
            new Keyframe(0.3f, 0.36f),
            new Keyframe(0.6f, 0.12f),
            new Keyframe(1f, 0f)));
        // Routes through the game's default SFX mixer group when an SFX_Player instance exists.
        source.outputAudioMixerGroup = SFX_Player.instance != null ? SFX_Player.instance.defaultMixerGroup : null;
        // Random start point so several goats' loops do not play in step.
        if (loop && clip != null) source.time = UnityEngine.Random.Range(0f, clip.length * 0.95f);
        return source;
    }

    /// <summary>
    /// Every state change goes through here, except the stream reader on replicas; 0 seconds
    /// expires at once for states that check stateUntil.
    /// </summary>
    private void Begin(State next, float seconds)
    {
        state = next;
        stateSince = Time.time;
        stateUntil = Time.time + seconds;
    }

    private void Update()
    {
        // Keeps searching each frame until a partner with the same key appears.
        if (partner == null && pair > 0)
            partner = Goats.All.FirstOrDefault(g => g != null && g != this && g.pair == pair);

        // Only the owner decides and moves; replicas just follow the stream, and both pose.
        if (photonView.IsMine) Think();
        else Follow();
        Pose();
    }

    /// <summary>
    /// Replays a leap locally from the RPC arc; otherwise moves toward the streamed position and
    /// resolves the streamed target ID into a Character.
    /// </summary>
    private void Follow()
    {
        if (leaping)
        {
            float since = Time.time - leapStart;
            feet = LeapNow(since);
            if (since >= Crouch + leapSeconds + Landing) leaping = false;
        }
        else
        {
            // Jumps straight there when more than 2 m off (squared distance above 4); otherwise
            // closes 10 × dt of the gap, about 16% per frame at 60 fps.
            feet = (netFeet - feet).sqrMagnitude > 4f ? netFeet : Vector3.Lerp(feet, netFeet, Time.deltaTime * 10f);
        }
        yaw = Mathf.LerpAngle(yaw, netYaw, Time.deltaTime * 10f);
        if (netTarget < 0) { target = null; return; }
        // Looks the view up again only when the ID changed or the cached target is gone.
        if (target == null || target.photonView == null || target.photonView.ViewID != netTarget)
        {
            PhotonView view = PhotonView.Find(netTarget);
            target = view != null ? view.GetComponent<Character>() : null;
        }
    }

    /// <summary>
    /// Owner tick: leaps and falls run alone, then an under-map check every 2 s, sleep when nobody
    /// is near, bleat timing, maybe a charge decision, then the per-state step.
    /// </summary>
    private void Think()
    {
        float now = Time.time;

        if (state == State.Leaping) { Fly(now); return; }
        if (state == State.Falling) { Drop(now); return; }

        if (now >= nextMapCheck)
        {
            nextMapCheck = now + MapCheckEvery;
            // Puts it back only when home itself is not under the map, so a bad home does not
            // cause a loop of teleports.
            if (NewMobs.UnderTheMap(feet, Vector3.up, true) && !NewMobs.UnderTheMap(home))
            {
                Plugin.Log.LogWarning($"New mobs: a mountain goat was under the map at {feet:F1}; put back at its spot.");
                NewMobs.PutBack++;
                PlaceAt(home, home + Forward);
                return;
            }
        }

        // Sleeping only zeroes speed; Pose still runs and settles the legs.
        if (!SomeoneWithin(AwakeDistance) && !Puppet && !Goats.AllAwake)
        {
            speedNow = 0f;
            return;
        }

        if (now >= nextBleat)
        {
            // The timer restarts even when no bleat plays, so a silent goat does not bleat as soon
            // as someone arrives.
            nextBleat = now + UnityEngine.Random.Range(Goats.BleatEveryMin, Goats.BleatEveryMax);
            if (Calm && SomeoneWithin(Goats.BleatHeardFrom)) Bleat(UnityEngine.Random.Range(0.94f, 1.06f));
        }

        if (Calm && !Unaware && now >= nextDecision) Decide(now);

        switch (state)
        {
            case State.Grazing:
            case State.Standing:
                speedNow = 0f;
                // Grazing or Standing ends when its time is up, or early for a grazing follower
                // more than 10 m from its partner; puppets stay until driven.
                if (!Puppet && (now >= stateUntil || (state == State.Grazing && follower && partner != null && Goats.Flat(feet, partner.feet) > 10f)))
                    NextActivity();
                // May switch to Falling when there is no ground left under the feet.
                StayOnGround();
                break;
            case State.Roaming:
                Roam(now);
                break;
            case State.WindingUp:
                WindUp(now);
                break;
            case State.Charging:
                Charge(now);
                break;
            case State.Recovering:
                Recover(now);
                break;
        }
    }

    private void Bleat(float pitch)
    {
        // The owner picks clip and pitch and sends them to all, so every client plays the same
        // sound; Max(1, …) keeps the range valid when the clip count is 0.
        photonView.RPC(nameof(RPC_Bleat), RpcTarget.All, UnityEngine.Random.Range(0, Mathf.Max(1, Goats.BleatCount)), pitch);
    }

    [PunRPC]
    internal void RPC_Bleat(int which, float pitch)
    {
        AudioClip clip = Goats.Bleat(which);
        // Set even when there is no clip, so the head still moves as if bleating.
        bleatedAt = Time.time;
        if (voice == null || clip == null) return;
        voice.clip = clip;
        voice.pitch = pitch;
        voice.volume = Goats.BleatVolume;
        voice.Play();
        Bleats++;
        Goats.BleatsHeard++;
        Goats.LastBleat = Time.time;
    }

    /// <summary>
    /// The next decision is scheduled only after a character is noticed, so with nobody in view
    /// this runs every frame.
    /// </summary>
    private void Decide(float now)
    {
        Character scout = Noticed();
        if (scout == null) return;
        nextDecision = now + Goats.DecideEvery;
        // Goats.NextRoll, when set, is used for one decision and then cleared.
        float roll = Goats.NextRoll ?? UnityEngine.Random.value;
        Goats.NextRoll = null;
        bool charges = roll < Goats.ChargeChance;
        Goats.DecidedAt.Add(now);
        Plugin.Debug($"Goat at {feet:F0}: a scout {Vector3.Distance(scout.Center, feet):0} m away; {(charges ? "it charges" : "it goes on grazing")}.");
        if (charges)
        {
            target = scout;
            Begin(State.WindingUp, Goats.WindUpSeconds);
            Goats.ChargeBleats++;
            // The charge bleat pushes the routine bleat back so the two do not overlap.
            nextBleat = now + UnityEngine.Random.Range(Goats.BleatEveryMin, Goats.BleatEveryMax);
            Bleat(UnityEngine.Random.Range(1.06f, 1.14f));
        }
    }

    /// <summary>
    /// Picks the nearest fit character within NoticeDistance of the eye who is not standing on
    /// another biome and has no terrain on the line of sight; each accepted one narrows the limit.
    /// </summary>
    private Character Noticed()
    {
        Character nearest = null;
        float closest = Goats.NoticeDistance;
        Vector3 eye = feet + Vector3.up * EyeHeight;
        foreach (Character scout in Character.AllCharacters)
        {
            if (!Fit(scout) || OutOfAlps(scout)) continue;
            float distance = Vector3.Distance(scout.Center, eye);
            if (distance > closest) continue;
            if (HelperFunctions.LineCheck(eye, scout.Center, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore).transform != null) continue;
            closest = distance;
            nearest = scout;
        }
        return nearest;
    }

    /// <summary>
    /// Excludes bots, the dead, anyone not fully conscious and anyone warping.
    /// </summary>
    private static bool Fit(Character scout) =>
        scout != null && !scout.isBot && !scout.data.dead && scout.data.fullyConscious && !scout.warping;

    /// <summary>
    /// Wider than Fit: unconscious or warping characters still keep the goat awake; distance is 3D
    /// from the feet.
    /// </summary>
    private bool SomeoneWithin(float range)
    {
        foreach (Character scout in Character.AllCharacters)
            if (scout != null && !scout.isBot && !scout.data.dead && Vector3.Distance(scout.Center, feet) <= range)
                return true;
        return false;
    }

    /// <summary>
    /// Horizontal radius with a 2.5 m vertical band, so someone on a ledge far above or below does
    /// not block a spot.
    /// </summary>
    private bool ScoutNear(Vector3 at, float range)
    {
        foreach (Character scout in Character.AllCharacters)
            if (scout != null && !scout.isBot && !scout.data.dead && Goats.Flat(scout.Center, at) <= range && Mathf.Abs(scout.Center.y - at.y) < 2.5f)
                return true;
        return false;
    }

    /// <summary>
    /// On ground too steep to rest on, roam toward a resting spot or else stand; grazing is always
    /// followed by standing; from standing, a distant follower rejoins its partner, otherwise roam
    /// with SetOffChance or graze again.
    /// </summary>
    private void NextActivity()
    {
        if (groundUp.y < RestNormal)
        {
            if (PickRoam(out Vector3 away)) { StartRoam(away); return; }
            Begin(State.Standing, UnityEngine.Random.Range(Goats.LookMin, Goats.LookMax));
            return;
        }
        if (state == State.Grazing)
        {
            Begin(State.Standing, UnityEngine.Random.Range(Goats.LookMin, Goats.LookMax));
            return;
        }
        // Rejoins at 1.5–4 m from the partner once more than 6 m apart horizontally.
        if (follower && partner != null && Goats.Flat(feet, partner.feet) > 6f && PickNear(partner.feet, 1.5f, 4f, out Vector3 near))
        {
            StartRoam(near);
            return;
        }
        if (UnityEngine.Random.value < Goats.SetOffChance && PickRoam(out Vector3 to))
        {
            StartRoam(to);
            return;
        }
        Begin(State.Grazing, UnityEngine.Random.Range(Goats.GrazeMin, Goats.GrazeMax));
    }

    /// <summary>
    /// Turns the travel heading toward the target unless it is within 0.1 m, and gives the roam 25
    /// s and a fresh progress watchdog.
    /// </summary>
    private void StartRoam(Vector3 to)
    {
        // Cleared here, so GiveUpRoam sets backingUp only after calling this.
        backingUp = false;
        roamTo = to;
        SetOffs++;
        Vector3 face = to - feet;
        face.y = 0f;
        if (face.sqrMagnitude > 0.01f) heading = Mathf.Atan2(face.x, face.z) * Mathf.Rad2Deg;
        bestLeft = Distance3(feet, roamTo);
        bestSince = Time.time;
        Begin(State.Roaming, 25f);
    }

    /// <summary>
    /// Up to 12 random probes; with HeadingKept the spread widens linearly from HeadingSpread on
    /// attempt 0 to ±180° on attempt 11. On failure 'to' is the feet.
    /// </summary>
    private bool PickRoam(out Vector3 to)
    {
        if (follower && partner != null) return PickNear(partner.feet, 2f, 5f, out to);
        for (int attempt = 0; attempt < 12; attempt++)
        {
            float spread = Goats.HeadingKept ? Mathf.Lerp(Goats.HeadingSpread, 180f, attempt / 11f) : 180f;
            Vector3 probe = feet + Quaternion.Euler(0f, heading + UnityEngine.Random.Range(-spread, spread), 0f) * Vector3.forward * UnityEngine.Random.Range(Goats.RoamStepMin, Goats.RoamStepMax);
            Vector3 homeward = home - feet;
            homeward.y = 0f;
            // A probe beyond RoamRange of home is replaced by a step toward home within ±45°,
            // unless the goat is already within 0.1 m of home horizontally.
            if (Goats.Flat(probe, home) > Goats.RoamRange && homeward.sqrMagnitude > 0.01f)
                probe = feet + Quaternion.Euler(0f, UnityEngine.Random.Range(-45f, 45f), 0f) * homeward.normalized * UnityEngine.Random.Range(Goats.RoamStepMin, Goats.RoamStepMax);
            if (RestingAt(probe, Goats.RoamUp, Goats.RoamDown, out to) && !ScoutNear(to, 2.5f)) return true;
        }
        to = feet;
        return false;
    }

    internal bool TryPickRoam(out Vector3 to) => PickRoam(out to);

    internal float Heading { get => heading; set => heading = value; }

    /// <summary>
    /// Ten random spots on a ring of min–max metres around centre, searched from 3 m above to 15 m
    /// below.
    /// </summary>
    private bool PickNear(Vector3 centre, float min, float max, out Vector3 to)
    {
        for (int attempt = 0; attempt < 10; attempt++)
        {
            Vector3 probe = centre + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(min, max);
            if (RestingAt(probe, 3f, 15f, out to) && !ScoutNear(to, 2f)) return true;
        }
        to = feet;
        return false;
    }

    /// <summary>
    /// Looks down through up to eight stacked surfaces and picks one at random among those restful,
    /// Alpine, roomy and above the map, so a ledge under an overhang can be chosen.
    /// </summary>
    private static bool RestingAt(Vector3 probe, float above, float below, out Vector3 at)
    {
        at = probe;
        List<Vector3> spots = new();
        foreach (RaycastHit hit in Surfaces(probe + Vector3.up * above, above + below, 8))
            if (hit.normal.y >= RestNormal && !Foreign(hit.collider) && RoomAt(hit.point) && !NewMobs.UnderTheMap(hit.point))
                spots.Add(hit.point);
        if (spots.Count == 0) return false;
        at = spots[UnityEngine.Random.Range(0, spots.Count)];
        return true;
    }

    /// <summary>
    /// Steps a downward ray through layered geometry: each hit restarts 5 cm below the last one and
    /// uses up the distance covered. From y 10 with length 20, a hit at y 6 leaves 15.95 m from y
    /// 5.95.
    /// </summary>
    internal static List<RaycastHit> Surfaces(Vector3 from, float length, int most = 8)
    {
        List<RaycastHit> hits = new();
        Vector3 start = from;
        float left = length;
        while (hits.Count < most && left > 0f
               && Physics.Raycast(start, Vector3.down, out RaycastHit hit, left, HelperFunctions.terrainMapMask))
        {
            hits.Add(hit);
            left -= start.y - hit.point.y + 0.05f;
            start = hit.point + Vector3.down * 0.05f;
        }
        return hits;
    }

    /// <summary>
    /// Two spheres: the body 0.7 m up with radius 0.22 m and the head 1.15 m up with radius 0.2 m.
    /// </summary>
    internal static bool RoomAt(Vector3 at) =>
        !Physics.CheckSphere(at + Vector3.up * BodyLift, BodyRadius, HelperFunctions.terrainMapMask)
        && !Physics.CheckSphere(at + Vector3.up * 1.15f, 0.2f, HelperFunctions.terrainMapMask);

    /// <summary>
    /// Arrives within 0.4 m horizontally and 1 m vertically, or after 25 s; while travelling it
    /// gives up without 0.3 m of progress in 3 s, stands for a character ahead, walks, and leaps
    /// when walking is blocked.
    /// </summary>
    private void Roam(float now)
    {
        float left = Distance3(feet, roamTo);
        if ((Goats.Flat(feet, roamTo) < 0.4f && Mathf.Abs(feet.y - roamTo.y) < 1f) || now >= stateUntil)
        {
            bool wasBackingUp = backingUp;
            backingUp = false;
            // Walking on needs restful ground and is never chosen right after backing up.
            if (!wasBackingUp && groundUp.y >= RestNormal && UnityEngine.Random.value < Goats.WalkOnChance && PickRoam(out Vector3 next))
            {
                StartRoam(next);
                return;
            }
            Begin(State.Grazing, UnityEngine.Random.Range(Goats.GrazeMin, Goats.GrazeMax));
            return;
        }
        if (left < bestLeft - 0.3f)
        {
            bestLeft = left;
            bestSince = now;
        }
        else if (now - bestSince > 3f)
        {
            LastStop = "no way on";
            GiveUpRoam();
            return;
        }
        if (ScoutNear(feet + Forward * 0.9f, 0.9f))
        {
            LastStop = "a scout in the way";
            Begin(State.Standing, UnityEngine.Random.Range(Goats.LookMin, Goats.LookMax));
            return;
        }
        // Walk also returns true while turning in place or when already above the target.
        if (Walk(roamTo, Goats.WalkSpeed, RoamTurn, false)) return;
        if (FindLeap(roamTo, out Vector3 landing))
        {
            StartLeap(landing, State.Roaming);
            return;
        }
        GiveUpRoam();
    }

    /// <summary>
    /// On too-steep ground with a remembered restful spot more than 0.5 m away, it retreats there
    /// once; otherwise it swings heading 60–120° to a random side and stands.
    /// </summary>
    private void GiveUpRoam()
    {
        if (!backingUp && groundUp.y < RestNormal && hasRest && Distance3(feet, lastRest) > 0.5f)
        {
            StartRoam(lastRest);
            backingUp = true;
            LastStop += "; back up to firm ground";
            BackedUp++;
            return;
        }
        backingUp = false;
        heading += (UnityEngine.Random.value < 0.5f ? -1f : 1f) * UnityEngine.Random.Range(60f, 120f);
        Begin(State.Standing, UnityEngine.Random.Range(Goats.LookMin, Goats.LookMax));
    }

    internal int BackedUp { get; private set; }

    /// <summary>
    /// Vertical difference counts 70%: a 3 m horizontal gap with a 4 m rise gives sqrt(9 + 2.8²) ≈
    /// 4.10 m.
    /// </summary>
    private static float Distance3(Vector3 a, Vector3 b)
    {
        float flat = Goats.Flat(a, b);
        float rise = (a.y - b.y) * 0.7f;
        return Mathf.Sqrt(flat * flat + rise * rise);
    }

    /// <summary>
    /// Turns toward the target and steps forward, returning true when it moved, is still turning,
    /// or is already there, and false with LastStop set when blocked.
    /// </summary>
    private bool Walk(Vector3 towards, float speed, float turn, bool charging)
    {
        Vector3 flat = towards - feet;
        flat.y = 0f;
        if (flat.sqrMagnitude < 0.01f)
        {
            speedNow = 0f;
            return true;
        }
        // On steep ground just above the target, it heads straight downhill instead of turning on
        // the spot.
        if (!charging && flat.sqrMagnitude < 0.16f && towards.y < feet.y - StepHeight && groundUp.y < RestNormal)
        {
            Vector3 downhill = Vector3.ProjectOnPlane(Vector3.down, groundUp);
            downhill.y = 0f;
            if (downhill.sqrMagnitude > 1e-6f) flat = downhill.normalized;
        }
        // Within 0.4 m horizontally but more than a step height up or down, walking cannot get
        // there, and false lets Roam try a leap.
        if (!charging && flat.sqrMagnitude < 0.16f && Mathf.Abs(towards.y - feet.y) > StepHeight)
        {
            LastStop = towards.y > feet.y ? "right under it" : "right over it";
            speedNow = 0f;
            return false;
        }
        float want = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
        yaw = Mathf.MoveTowardsAngle(yaw, want, turn * Time.deltaTime);
        float off = Mathf.Abs(Mathf.DeltaAngle(yaw, want));
        // Walking speed is full within 30° of the wanted direction and zero beyond 90°: 60° off
        // gives half speed. Charges ignore this.
        float moving = charging ? speed : speed * Mathf.Clamp01(1f - (off - 30f) / 60f);
        speedNow = moving;
        if (moving <= 0f) return true;
        if (!Step(Forward, moving * Time.deltaTime, out RaycastHit ground, out string stop))
        {
            speedNow = 0f;
            // Hitting a wall or the biome edge while still more than 5° off course counts as
            // turning, so the goat can turn away instead of giving up.
            if (!charging && (stop == "a wall ahead" || stop == "the edge of the Alps") && off > 5f) return true;
            LastStop = stop;
            return false;
        }
        // Only height-changing steps count toward SteepestWalked, so flat ground with a tilted
        // normal does not.
        if (Mathf.Abs(ground.point.y - feet.y) > 0.005f)
            SteepestWalked = Mathf.Max(SteepestWalked, Vector3.Angle(ground.normal, Vector3.up));
        feet = ground.point;
        groundUp = ground.normal;
        NoteFooting();
        return true;
    }

    /// <summary>
    /// Remembers the latest restful spot for GiveUpRoam.
    /// </summary>
    private void NoteFooting()
    {
        if (groundUp.y >= RestNormal)
        {
            lastRest = feet;
            hasRest = true;
        }
    }

    /// <summary>
    /// Moves along the ground plane: a face ahead that is tilted from the current ground becomes
    /// the new footing; otherwise it probes at the stepped point along the normal and then
    /// vertically. It fails with a reason for steep ground, the biome edge, no room or a drop.
    /// </summary>
    private bool Step(Vector3 heading, float step, out RaycastHit ground, out string stop)
    {
        stop = "";
        Vector3 along = Vector3.ProjectOnPlane(heading, groundUp);
        along = along.sqrMagnitude > 1e-6f ? along.normalized : heading;
        // A walkable slope ahead means the head-room capsule would hit the slope itself, so that
        // check is skipped then.
        bool slope = SlopeAhead(feet, groundUp, along, out _);
        if (Physics.Raycast(feet + groundUp * 0.25f, along, out RaycastHit face, step + 0.2f, HelperFunctions.terrainMapMask)
            && Vector3.Angle(face.normal, groundUp) > 5f)
        {
            ground = face;
            if (face.normal.y < WalkNormal) { stop = "too steep"; return false; }
            if (LeavesAlps(face.collider, face.point)) { stop = "the edge of the Alps"; return false; }
            return Room(face.point, face.normal, out stop);
        }
        Vector3 next = feet + along * step;
        if (Physics.Raycast(next + groundUp * 0.35f, -groundUp, out ground, 0.7f, HelperFunctions.terrainMapMask)
            || Physics.Raycast(next + Vector3.up * 0.3f, Vector3.down, out ground, 0.75f, HelperFunctions.terrainMapMask))
        {
            if (ground.normal.y < WalkNormal) { stop = "too steep"; return false; }
            if (LeavesAlps(ground.collider, ground.point)) { stop = "the edge of the Alps"; return false; }
            if (!slope && !HeadRoom(ground.point, ground.normal, along)) { stop = "a wall ahead"; return false; }
            return Room(ground.point, ground.normal, out stop);
        }
        stop = "a drop";
        return false;
    }

    private static bool Foreign(Collider ground) => Map.IsOtherBiome(ground, Biome.BiomeType.Alpine);

    /// <summary>
    /// Foreign ground blocks only a goat standing on Alpine ground, or one already off it that
    /// would not get closer to home horizontally, so a stray can walk back.
    /// </summary>
    private bool LeavesAlps(Collider ground, Vector3 to) =>
        Foreign(ground) && (!OutOfAlps() || Goats.Flat(to, home) >= Goats.Flat(feet, home));

    /// <summary>
    /// Checks the surface within 0.9 m below the feet along the ground normal.
    /// </summary>
    private bool OutOfAlps() =>
        Physics.Raycast(feet + groundUp * 0.4f, -groundUp, out RaycastHit hit, 0.9f, HelperFunctions.terrainMapMask) && Foreign(hit.collider);

    /// <summary>
    /// Checks the surface within 4 m straight below the character's centre.
    /// </summary>
    private static bool OutOfAlps(Character scout) =>
        Physics.Raycast(scout.Center, Vector3.down, out RaycastHit hit, 4f, HelperFunctions.terrainMapMask) && Foreign(hit.collider);

    /// <summary>
    /// A walkable face within 0.9 m ahead, at least 20° tilted from the current ground, and not
    /// leaving the biome.
    /// </summary>
    private bool SlopeAhead(Vector3 at, Vector3 up, Vector3 along, out RaycastHit face) =>
        Physics.Raycast(at + up * 0.35f, along, out face, 0.9f, HelperFunctions.terrainMapMask)
        && face.normal.y >= WalkNormal
        && Vector3.Angle(face.normal, up) > 20f
        && !LeavesAlps(face.collider, face.point);

    /// <summary>
    /// Space for chest and head: a 0.12 m capsule from 0.75 m up and 0.45 m ahead to 0.95 m up and
    /// 0.85 m ahead.
    /// </summary>
    private static bool HeadRoom(Vector3 at, Vector3 up, Vector3 along)
    {
        Vector3 ahead = Vector3.ProjectOnPlane(along, up).normalized;
        return !Physics.CheckCapsule(at + up * 0.75f + ahead * 0.45f, at + up * 0.95f + ahead * 0.85f, 0.12f, HelperFunctions.terrainMapMask);
    }

    private static bool Room(Vector3 at, Vector3 up, out string stop)
    {
        stop = "";
        // Tests a 0.2 m sphere at step height along the normal plus 0.2 m up.
        if (Physics.CheckSphere(at + up * StepHeight + Vector3.up * 0.2f, 0.2f, HelperFunctions.terrainMapMask))
        {
            stop = "a wall";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Snaps the feet to ground up to 85°, first along the normal and then vertically; with neither
    /// it starts falling from rest.
    /// </summary>
    private void StayOnGround()
    {
        if ((Physics.Raycast(feet + groundUp * 0.4f, -groundUp, out RaycastHit hit, 0.9f, HelperFunctions.terrainMapMask) && hit.normal.y >= HoldNormal)
            || (Physics.Raycast(feet + Vector3.up * 0.5f, Vector3.down, out hit, 1.2f, HelperFunctions.terrainMapMask) && hit.normal.y >= HoldNormal))
        {
            feet = hit.point;
            groundUp = hit.normal;
            NoteFooting();
            return;
        }
        Falls++;
        fallSpeed = 0f;
        Begin(State.Falling, 0f);
    }

    internal int Falls { get; private set; }

    /// <summary>
    /// Scores the goal and a fan of 63 spots, each with up to four stacked surfaces, and returns
    /// the best landing that passes every check and comes at least 0.5 m closer by Distance3.
    /// LeapReport counts why each foothold failed.
    /// </summary>
    private bool FindLeap(Vector3 goal, out Vector3 landing)
    {
        landing = feet;
        Vector3 flat = goal - feet;
        flat.y = 0f;
        float straight = Distance3(feet, goal);
        Vector3 dir = flat.sqrMagnitude > 0.01f ? flat.normalized : Forward;
        float best = float.MaxValue;
        int tried = 0, noGround = 0, outOfReach = 0, tooSteep = 0, otherBiome = 0;
        int noRoom = 0, scoutThere = 0, noNearer = 0, underMap = 0, blocked = 0;

        List<Vector3> candidates = new();
        if (flat.magnitude <= Goats.MaxLeapAcross) candidates.Add(goal);
        foreach (float angle in LeapAngles)
            foreach (float distance in LeapDistances)
                candidates.Add(feet + Quaternion.Euler(0f, angle, 0f) * dir * distance);

        foreach (Vector3 spot in candidates)
        {
            // Searches down 10 m from just above the highest reachable height, independent of each
            // spot's own height.
            List<RaycastHit> grounds = Surfaces(new Vector3(spot.x, feet.y + Goats.MaxLeapUp + 0.5f, spot.z), 10f, 4);
            if (grounds.Count == 0)
            {
                tried++;
                noGround++;
            }
            foreach (RaycastHit ground in grounds)
            {
                tried++;
                float rise = ground.point.y - feet.y;
                float across = Goats.Flat(feet, ground.point);
                if (rise > Goats.MaxLeapUp || rise < -Goats.MaxLeapDown || across < 0.3f) outOfReach++;
                else if (ground.normal.y < LandNormal) tooSteep++;
                else if (LeavesAlps(ground.collider, ground.point)) otherBiome++;
                else if (!RoomAt(ground.point)) noRoom++;
                else if (ScoutNear(ground.point, 1.2f)) scoutThere++;
                else
                {
                    float left = Distance3(ground.point, goal);
                    if (left >= straight - 0.5f)
                    {
                        noNearer++;
                        continue;
                    }
                    float off = Vector3.Angle(dir, Vector3.ProjectOnPlane(ground.point - feet, Vector3.up));
                    // Lower is better: 2 m left, 1 m rise, 3 m across and 10° off give 2 + 0.15 +
                    // 0.3 + 0.1 = 2.55.
                    float score = left + Mathf.Abs(rise) * 0.15f + across * 0.1f + off * 0.01f;
                    if (score >= best) continue;
                    // The costlier under-map and arc checks run only for footholds that would beat
                    // the current best.
                    if (NewMobs.UnderTheMap(ground.point)) underMap++;
                    else if (!ArcClear(feet, ground.point)) blocked++;
                    else
                    {
                        best = score;
                        landing = ground.point;
                    }
                }
            }
        }

        LeapReport = $"from {feet:F1} towards {goal:F1} ({straight:0.0} m): {tried} footholds tried; no ground {noGround}, out of reach {outOfReach}, too steep {tooSteep}, "
                   + $"another biome's {otherBiome}, no room {noRoom}, "
                   + $"a scout there {scoutThere}, no nearer {noNearer}, under the map {underMap}, something in the way {blocked}; {(best < float.MaxValue ? $"leaps to {landing:F1}" : "no leap")}";
        return best < float.MaxValue;
    }

    /// <summary>
    /// Walks the arc in eight time steps and linecasts the body at BodyLift and the head ahead of
    /// it; during the first half the head is tucked 0.15 m up and back.
    /// </summary>
    private static bool ArcClear(Vector3 from, Vector3 to)
    {
        Arc(from, to, out float peak, out float seconds);
        Vector3 dir = to - from;
        dir.y = 0f;
        dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
        Vector3 lastBody = from + Vector3.up * BodyLift;
        Vector3 lastHead = from + Vector3.up * 0.95f + dir * 0.8f;
        for (int step = 1; step <= 8; step++)
        {
            Vector3 point = ArcPoint(from, to, peak, seconds, seconds * step / 8f);
            float tuck = step <= 4 ? 1f : 0f;
            Vector3 bodyAt = point + Vector3.up * BodyLift;
            Vector3 headAt = point + Vector3.up * (0.95f + 0.15f * tuck) + dir * (0.8f - 0.15f * tuck);
            if (Physics.Linecast(lastBody, bodyAt, HelperFunctions.terrainMapMask)
                || Physics.Linecast(lastHead, headAt, HelperFunctions.terrainMapMask))
                return false;
            lastBody = bodyAt;
            lastHead = headAt;
        }
        return true;
    }

    /// <summary>
    /// Peak is 0.5 m above the higher end plus 12% of the horizontal distance; time is rise to peak
    /// plus fall from it. From y 0 to y 2 over 4 m: peak 2.98, seconds ≈ 0.52 + 0.30 = 0.82.
    /// </summary>
    private static void Arc(Vector3 from, Vector3 to, out float peak, out float seconds)
    {
        peak = Mathf.Max(from.y, to.y) + 0.5f + Goats.Flat(from, to) * 0.12f;
        seconds = Mathf.Sqrt(2f * (peak - from.y) / LeapGravity) + Mathf.Sqrt(2f * (peak - to.y) / LeapGravity);
    }

    private static Vector3 ArcPoint(Vector3 from, Vector3 to, float peak, float seconds, float t)
    {
        // Time to the peak; height rises with launch speed g·rising so it tops out exactly at
        // peak, then falls freely to to.y at seconds.
        float rising = Mathf.Sqrt(2f * (peak - from.y) / LeapGravity);
        float part = Mathf.Clamp01(t / seconds);
        float grade = (to.y - from.y) / Mathf.Max(Goats.Flat(from, to), 0.5f);
        // Horizontal progress is eased by grade: uphill starts slow and finishes fast, downhill
        // the reverse. A grade of 0.5 gives exponent 1.5, so halfway in time is 35% across.
        float eased = grade > 0f
            ? Mathf.Pow(part, 1f + Mathf.Clamp01(grade))
            : 1f - Mathf.Pow(1f - part, 1f + Mathf.Clamp01(-grade));
        Vector3 across = Vector3.Lerp(from, to, eased);
        float height = t < rising
            ? from.y + LeapGravity * rising * t - LeapGravity / 2f * t * t
            : peak - LeapGravity / 2f * (t - rising) * (t - rising);
        return new Vector3(across.x, height, across.z);
    }

    /// <summary>
    /// Records leap stats and enters Leaping for crouch, flight and landing; the broadcast reaches
    /// this client too, and its RPC_Leap sets the arc Fly follows.
    /// </summary>
    private void StartLeap(Vector3 to, State then)
    {
        afterLeap = then;
        Leaps++;
        HighestLeap = Mathf.Max(HighestLeap, to.y - feet.y);
        LongestLeap = Mathf.Max(LongestLeap, Goats.Flat(feet, to));
        Arc(feet, to, out float peak, out float seconds);
        Begin(State.Leaping, Crouch + seconds + Landing);
        photonView.RPC(nameof(RPC_Leap), RpcTarget.All, feet, to, peak, seconds);
    }

    [PunRPC]
    internal void RPC_Leap(Vector3 from, Vector3 to, float peak, float seconds)
    {
        leapFrom = from;
        leapTo = to;
        leapPeak = peak;
        // A floor of 0.05 s keeps the divisions by leapSeconds in Pose and ArcPoint finite.
        leapSeconds = Mathf.Max(seconds, 0.05f);
        leapStart = Time.time;
        leaping = true;
        Vector3 face = to - from;
        face.y = 0f;
        if (face.sqrMagnitude > 0.01f)
        {
            yaw = Mathf.Atan2(face.x, face.z) * Mathf.Rad2Deg;
            // netYaw is set too, so Follow does not turn a replica back toward stale streamed yaw.
            netYaw = yaw;
        }
    }

    /// <summary>
    /// Holds the start during the crouch and the landing point after the flight.
    /// </summary>
    private Vector3 LeapNow(float since)
    {
        if (since < Crouch) return leapFrom;
        float t = since - Crouch;
        return t >= leapSeconds ? leapTo : ArcPoint(leapFrom, leapTo, leapPeak, leapSeconds, t);
    }

    /// <summary>
    /// When the whole leap has played, sets the feet exactly on the landing with an upright normal
    /// and resumes afterLeap; roaming gets 25 s more and a reset watchdog.
    /// </summary>
    private void Fly(float now)
    {
        float since = now - leapStart;
        feet = LeapNow(since);
        if (since >= Crouch + leapSeconds + Landing)
        {
            leaping = false;
            feet = leapTo;
            groundUp = Vector3.up;
            NoteFooting();
            Begin(afterLeap, afterLeap == State.Roaming ? 25f : UnityEngine.Random.Range(Goats.LookMin, Goats.LookMax));
            if (afterLeap == State.Roaming)
            {
                bestLeft = Distance3(feet, roamTo);
                bestSince = now;
            }
        }
    }

    /// <summary>
    /// Falls with 25 m/s² up to 30 m/s; walkable ground ends the fall, steeper ground slides the
    /// goat along it pushed half a unit off the surface, and more than 5 s of free fall sends it
    /// home.
    /// </summary>
    private void Drop(float now)
    {
        fallSpeed = Mathf.Min(fallSpeed + 25f * Time.deltaTime, 30f);
        float drop = fallSpeed * Time.deltaTime;
        if (Physics.Raycast(feet + Vector3.up * 0.3f, Vector3.down, out RaycastHit hit, drop + 0.3f, HelperFunctions.terrainMapMask))
        {
            if (hit.normal.y >= WalkNormal)
            {
                feet = hit.point;
                groundUp = hit.normal;
                fallSpeed = 0f;
                Begin(State.Standing, 1.5f);
                return;
            }
            Vector3 slide = Vector3.ProjectOnPlane(Vector3.down, hit.normal).normalized + hit.normal * 0.5f;
            feet = hit.point + slide * drop;
            return;
        }
        feet += Vector3.down * drop;
        if (now - stateSince > 5f)
        {
            feet = home;
            groundUp = Vector3.up;
            Begin(State.Standing, 1.5f);
        }
    }

    private void FaceTowards(Vector3 point, float turn)
    {
        Vector3 face = point - feet;
        face.y = 0f;
        if (face.sqrMagnitude > 0.01f)
            yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(face.x, face.z) * Mathf.Rad2Deg, turn * Time.deltaTime);
    }

    /// <summary>
    /// Faces the target while standing; if the target stops being fit the wind-up ends.
    /// StayOnGround can start a fall, so the state is checked before the charge begins.
    /// </summary>
    private void WindUp(float now)
    {
        speedNow = 0f;
        if (!Fit(target))
        {
            target = null;
            Begin(State.Standing, 1.5f);
            return;
        }
        FaceTowards(target.Center, FaceTurn);
        StayOnGround();
        if (state == State.WindingUp && now >= stateUntil)
        {
            chargeStart = now;
            chargeRun = 0f;
            committed = false;
            Goats.Charges++;
            Begin(State.Charging, Goats.MaxChargeSeconds);
        }
    }

    /// <summary>
    /// Rams the target or any other fit character the nose reaches, or misses when the target is
    /// unfit, passed, out of time or distance, or the way is blocked.
    /// </summary>
    private void Charge(float now)
    {
        if (!Fit(target))
        {
            Miss("the scout is gone");
            return;
        }
        Character hit = Hits(target) ? target : Character.AllCharacters.FirstOrDefault(c => c != target && Fit(c) && Hits(c));
        if (hit != null)
        {
            Ram(hit);
            return;
        }
        Vector3 toTarget = target.Center - feet;
        toTarget.y = 0f;
        // toTarget is not normalized, so this compares metres along the facing: before committing
        // it misses when the target is over 0.3 m behind, after committing when less than 0.3 m
        // ahead.
        if (Vector3.Dot(toTarget, Forward) < (committed ? 0.3f : -0.3f))
        {
            Miss("ran past");
            return;
        }
        if (now >= stateUntil || chargeRun >= Goats.MaxChargeRun)
        {
            Miss("out of breath");
            return;
        }
        // Starts at 30% of ChargeSpeed and reaches full speed after 0.245 s.
        float speed = Goats.ChargeSpeed * Mathf.Clamp01(0.3f + (now - chargeStart) / 0.35f);
        if (!committed && toTarget.magnitude <= Goats.CommitDistance)
        {
            committed = true;
            // Once committed it runs at a fixed point with zero turn rate, so a late dodge is not
            // tracked.
            chargeLine = feet + Forward * 100f;
        }
        Vector3 before = feet;
        if (!Walk(committed ? chargeLine : target.Center, speed, committed ? 0f : ChargeTurn, true))
        {
            Miss(LastStop);
            return;
        }
        chargeRun += Goats.Flat(before, feet);
    }

    /// <summary>
    /// Reaches when the nose is within RamReach of the centre or within 0.4 m of any ragdoll part.
    /// </summary>
    private bool Hits(Character scout)
    {
        Vector3 nose = Nose;
        if (Vector3.Distance(nose, scout.Center) <= Goats.RamReach) return true;
        foreach (Bodypart part in scout.refs.ragdoll.partList)
            if (part != null && Vector3.Distance(part.transform.position, nose) <= 0.4f)
                return true;
        return false;
    }

    private void Ram(Character scout)
    {
        // Sends the hit character's view ID and the goat's facing as the push direction.
        photonView.RPC(nameof(RPC_Ram), RpcTarget.All, scout.photonView.ViewID, Forward);
        LastStop = "rammed";
        target = null;
        skid = 0f;
        speedNow = 0f;
        Begin(State.Recovering, 1.2f);
    }

    private void Miss(string why)
    {
        LastStop = why;
        target = null;
        Goats.Misses++;
        // Only overshooting or tiring carries speed into a skid; blocked or lost-target misses
        // stop dead.
        skid = why == "ran past" || why == "out of breath" ? speedNow : 0f;
        speedNow = 0f;
        Begin(State.Recovering, 1.6f);
    }

    internal int Bleats { get; private set; }
    internal float BleatedAt => bleatedAt;

    /// <summary>
    /// Sum of the two loop volumes, counting only playing sources.
    /// </summary>
    internal float HoofLoudness => (walkLoop != null && walkLoop.isPlaying ? walkLoop.volume : 0f)
                                 + (gallopLoop != null && gallopLoop.isPlaying ? gallopLoop.volume : 0f);

    // Where each hoof bottom is.
    internal IEnumerable<Vector3> Soles()
    {
        for (int i = 0; i < 4; i++)
            if (pasterns[i] != null) yield return pasterns[i].TransformPoint(new Vector3(0f, -GoatBody.HoofHeight, 0f));
    }

    /// <summary>
    /// Running maxima that Pose raises and only ResetBends clears.
    /// </summary>
    internal float KneeBend { get; private set; }
    internal float HoofFlick { get; private set; }

    internal void ResetBends()
    {
        KneeBend = 0f;
        HoofFlick = 0f;
    }

    /// <summary>
    /// Yields nothing before BuildBody has run.
    /// </summary>
    internal IEnumerable<Vector3> BodyPoints()
    {
        if (body == null) yield break;
        yield return body.position;
        yield return neck.position;
        yield return head.position;
        yield return head.TransformPoint(GoatBody.Forehead);
        yield return head.TransformPoint(GoatBody.Muzzle);
    }

    /// <summary>
    /// Makes the next calm, aware owner tick call Decide.
    /// </summary>
    internal void DecideSoon() => nextDecision = 0f;

    internal void BleatSoon() => nextBleat = 0f;

    /// <summary>
    /// Built from yaw alone, so it stays level while the body tilts.
    /// </summary>
    private Vector3 Forward => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;

    /// <summary>
    /// Only these states bleat on the timer or decide to charge.
    /// </summary>
    private bool Calm => state == State.Grazing || state == State.Standing || state == State.Roaming;

    /// <summary>
    /// Skids forward while braking, stopping short if a step fails, otherwise holds the ground;
    /// then grazes for 4–10 s, unless StayOnGround has started a fall.
    /// </summary>
    private void Recover(float now)
    {
        if (skid > 0.05f)
        {
            skid = Mathf.MoveTowards(skid, 0f, SkidBrake * Time.deltaTime);
            if (Step(Forward, skid * Time.deltaTime, out RaycastHit f, out _)) { feet = f.point; groundUp = f.normal; }
            else skid = 0f;
            speedNow = skid;
        }
        else { speedNow = 0f; StayOnGround(); }
        if (state == State.Recovering && now >= stateUntil)
            Begin(State.Grazing, UnityEngine.Random.Range(4f, 10f));
    }

    [PunRPC]
    internal void RPC_Ram(int targetView, Vector3 away)
    {
        PhotonView view = PhotonView.Find(targetView);
        Character hit = view != null ? view.GetComponent<Character>() : null;
        rammedAt = Time.time;
        if (thud != null && Goats.RamClip != null) { thud.PlayOneShot(Goats.RamClip, Goats.RamVolume); Goats.RamSounds++; }
        // Every client plays the thud, but only the one where the hit character is local calls
        // Goats.Rammed.
        if (hit != null && hit.IsLocal) Goats.Rammed(hit, away);
    }

    /// <summary>
    /// Teleports and resets home, rest point, leap and target, then stands 2 s facing 'towards';
    /// the transform is set at once rather than waiting for Pose.
    /// </summary>
    internal void PlaceAt(Vector3 at, Vector3 towards)
    {
        feet = at;
        home = at;
        netFeet = at;
        groundUp = Vector3.up;
        lastRest = at;
        hasRest = true;
        backingUp = false;
        Vector3 face = towards - at;
        face.y = 0f;
        if (face.sqrMagnitude > 0.01f) { yaw = Mathf.Atan2(face.x, face.z) * Mathf.Rad2Deg; heading = yaw; }
        leaping = false;
        target = null;
        Begin(State.Standing, 2f);
        transform.SetPositionAndRotation(feet, Quaternion.Euler(0f, yaw, 0f));
    }

    internal void RoamTo(Vector3 to) => StartRoam(to);

    internal void GrazeNow(float seconds) => Begin(State.Grazing, seconds);

    /// <summary>
    /// Unlike Decide this does not check Fit; WindUp drops an unfit target.
    /// </summary>
    internal void ChargeAt(Character scout) { target = scout; Begin(State.WindingUp, Goats.WindUpSeconds); }

    /// <summary>
    /// Places and tilts the root, advances the gait, poses legs, body, neck, head and tail, then
    /// updates hoof audio. It runs on every client, using pace measured from the feet instead of
    /// the owner's speed.
    /// </summary>
    private void Pose()
    {
        float dt = Time.deltaTime;
        float now = Time.time;
        float since = now - leapStart;
        // flying covers crouch, flight and landing on owner and replicas; inLeap is only the
        // airborne part, and along is its 0..1 fraction.
        bool flying = leaping || state == State.Leaping;
        bool inLeap = flying && since >= Crouch && since < Crouch + leapSeconds;
        float along = inLeap ? (since - Crouch) / leapSeconds : 0f;

        Vector3 walked = flying ? Vector3.zero : feet - posedAt;
        posedAt = feet;
        float travelled = walked.magnitude;
        // A jump faster than 1.5× charge speed plus 2 cm, but under 1 m, is taken as a correction:
        // shownShift soaks it up so the body glides, pace keeps its value and tilt is measured at
        // once.
        bool corrected = travelled > Goats.ChargeSpeed * dt * 1.5f + 0.02f && travelled < 1f;
        if (corrected) { shownShift -= walked; nextTilt = 0f; }

        // Moves of 1 m or more in one frame count as a teleport and give zero speed.
        float speed = corrected ? pace : dt > 0f && travelled < 1f ? travelled / dt : 0f;
        pace = Mathf.Lerp(pace, speed, Mathf.Clamp01(dt * 8f));

        if (now >= nextTilt) { nextTilt = now + 0.1f; MeasureTilt(); }
        bodyUp = Vector3.Slerp(bodyUp, inLeap ? Vector3.up : surfaceUp, Mathf.Clamp01(dt * 6f)).normalized;
        Vector3 ahead = Vector3.ProjectOnPlane(Forward, bodyUp);
        if (ahead.sqrMagnitude < 1e-4f) ahead = Vector3.ProjectOnPlane(transform.forward, bodyUp);
        shownShift = Vector3.Lerp(shownShift, inLeap ? Vector3.zero : rootShift, Mathf.Clamp01(dt * 8f));
        // The body faces the level yaw projected onto the tilted body plane.
        transform.SetPositionAndRotation(feet + shownShift, Quaternion.LookRotation(ahead.normalized, bodyUp));
        float tilt = Vector3.Angle(bodyUp, Vector3.up);

        float bodyTurn = 0f;
        if (inLeap)
        {
            float rise = leapTo.y - leapFrom.y;
            // The body pitches from nose-up to nose-down across the flight, scaled by the rise: a
            // 2 m rise goes from 31° to 1°.
            bodyTurn = Mathf.Lerp(Mathf.Clamp(rise * 8f + 15f, -10f, 40f), Mathf.Clamp(rise * 8f - 15f, -40f, 10f), along);
        }
        else if (state == State.WindingUp) bodyTurn += 6f;
        else if (state == State.Grazing) bodyTurn -= 6f;
        bodyPitch = Mathf.LerpAngle(bodyPitch, bodyTurn, Mathf.Clamp01(dt * 8f));

        // Gallop while charging or skidding above 2 m/s; a walking body tilted past 45° uses the
        // slope gait.
        bool galloping = state == State.Charging || (state == State.Recovering && pace > 2f);
        bool onSlope = !galloping && tilt > 45f;
        float amount = Mathf.Clamp01(pace / (galloping ? 3f : 0.8f));
        // amount is pace relative to a full gait; at 0.8 m/s walking, amount 1 and period 0.75
        // advance phase about 1.07 cycles per second.
        float period = (galloping ? 1.6f : onSlope ? 0.6f : 0.75f) * Mathf.Max(amount, 0.3f);
        phase += pace / period * Mathf.PI * 2f * dt;

        float[] cycle = galloping ? GallopTimes : WalkTimes;
        // duty is the fraction of each leg's cycle spent in the first, nearly straight-kneed part
        // of Stride.
        float duty = galloping ? 0.4f : 0.65f;
        float stretch = amount * (galloping ? 32f : onSlope ? 18f : 23f);

        for (int leg = 0; leg < 4; leg++)
        {
            // Knee fold: front legs 50° walking or 80° galloping or on slopes, back legs 35° or
            // 60°.
            float lift = amount * (leg < 2 ? galloping || onSlope ? 80f : 50f : galloping || onSlope ? 60f : 35f);
            Stride(Mathf.Repeat(phase / (Mathf.PI * 2f) + cycle[leg], 1f), duty, stretch, lift,
                out swings[leg], out bends[leg], out flicks[leg]);
        }

        float foldUp = 0f;
        if (flying)
        {
            // During the crouch and after landing foldUp lowers the body up to 0.09 m; in flight
            // legs tuck on a curve that peaks at about 42% of the arc and opens by 83%.
            if (since < Crouch) foldUp = Mathf.Sin(since / Crouch * Mathf.PI / 2f) * 0.09f;
            else if (inLeap)
            {
                float rising = Mathf.Sin(Mathf.Clamp01(along * 1.2f) * Mathf.PI);
                for (int leg = 0; leg < 4; leg++)
                {
                    swings[leg] = leg < 2 ? -50f * rising : 40f * rising;
                    bends[leg] = leg < 2 ? 75f * rising : 15f * rising;
                    flicks[leg] = leg < 2 ? 35f * rising : -10f * rising;
                }
            }
            else foldUp = Mathf.Sin(Mathf.Clamp01((since - Crouch - leapSeconds) / Landing) * Mathf.PI) * 0.09f;

            if (!inLeap)
                for (int leg = 0; leg < 4; leg++)
                {
                    // On the ground the crouch bends knees at least 300 × foldUp, 27° at the
                    // deepest, and curls hooves back.
                    bends[leg] = Mathf.Max(bends[leg], foldUp * 300f);
                    flicks[leg] = Mathf.Min(flicks[leg], -foldUp * 120f);
                }
        }

        if (state == State.WindingUp)
        {
            // Front leg 0 paws at 2.2 Hz; the clipped sine leaves it still half of each cycle.
            float wig = Mathf.Max(0f, Mathf.Sin((now - stateSince) * Mathf.PI * 2f * 2.2f));
            swings[0] = -20f + 45f * wig;
            bends[0] = 55f * wig;
            flicks[0] = 35f * wig;
        }

        for (int leg = 0; leg < 4; leg++)
        {
            uppers[leg].localRotation = Quaternion.AngleAxis(swings[leg], Vector3.right);
            // Back knees bend the opposite way to front knees.
            lowers[leg].localRotation = Quaternion.AngleAxis(leg < 2 ? bends[leg] : -bends[leg], Vector3.right);
            pasterns[leg].localRotation = Quaternion.AngleAxis(flicks[leg], Vector3.right);
            KneeBend = Mathf.Max(KneeBend, bends[leg]);
            HoofFlick = Mathf.Max(HoofFlick, flicks[leg]);
        }

        // A hop of up to 5, 4 or 2 cm for gallop, slope or walk, twice per stride.
        float bounce = pace > 0.1f && !inLeap ? Mathf.Abs(Mathf.Sin(phase)) * (galloping ? 0.05f : onSlope ? 0.04f : 0.02f) : 0f;
        body.localPosition = GoatBody.BodyPivot + new Vector3(0f, bounce - foldUp, 0f);
        body.localRotation = Quaternion.AngleAxis(-bodyPitch, Vector3.right);

        float chin = 0f;
        float neckOffset = 0f;
        float headOffset = 0f;
        switch (state)
        {
            case State.Grazing:
                chin = 125f;
                headOffset = -70f + Mathf.Sin(now * Mathf.PI * 2f * 2.5f) * 4f;
                break;
            case State.Standing:
                Character watched = WatchedScout();
                // Standing follows a character within 12 m and 70° of its facing, turning the neck
                // 60% of the way; otherwise it sways slowly.
                neckOffset = watched != null ? LookYaw(watched.Center) * 0.6f : Mathf.Sin(now * 0.7f + seed) * 25f;
                if (tilt > 50f) { chin = 30f; headOffset = -15f; }
                break;
            case State.Roaming:
                chin = tilt > 50f ? 35f : 12f + Mathf.Sin(phase * 2f) * 2f;
                headOffset = tilt > 50f ? -20f : -5f;
                break;
            case State.Leaping:
                chin = -8f;
                headOffset = -10f;
                break;
            case State.WindingUp:
                chin = 65f;
                headOffset = -30f + Mathf.Sin(now * 18f) * 3f;
                break;
            case State.Charging:
                chin = 70f;
                headOffset = -30f;
                break;
            case State.Recovering:
                // Just after a ram the head snaps up for 0.25 s; after a miss it shakes between
                // 0.3 and 1.1 s.
                float tried = now - stateSince;
                if (now - rammedAt < 1.5f)
                {
                    chin = tried < 0.25f ? -15f : 0f;
                    headOffset = tried < 0.25f ? -20f : 0f;
                }
                else
                {
                    chin = 20f;
                    neckOffset = tried > 0.3f && tried < 1.1f ? Mathf.Sin(tried * 26f) * 25f : 0f;
                }
                break;
            case State.Falling:
                chin = -10f;
                break;
        }
        // A replica whose streamed state is not yet Leaping still gets the leap head pose while
        // replaying the arc.
        if (flying && state != State.Leaping)
        {
            chin = -8f;
            headOffset = -10f;
        }
        // A bleat raises the head for 0.7 s, except while winding up.
        if (now - bleatedAt < 0.7f && state != State.WindingUp)
        {
            chin -= 15f;
            headOffset -= 10f;
        }

        float ease = state == State.Recovering ? 14f : 6f;
        neckPitch = Mathf.Lerp(neckPitch, chin, Mathf.Clamp01(dt * ease));
        neckYaw = Mathf.Lerp(neckYaw, neckOffset, Mathf.Clamp01(dt * ease));
        headPitch = Mathf.Lerp(headPitch, headOffset, Mathf.Clamp01(dt * ease));

        float neededLift = 0f;
        float roomyLift = 0f;
        // Grazing skips the lift so the muzzle can go down into the ground.
        if (state != State.Grazing)
        {
            neededLift = LiftFor(0f, 0f);
            roomyLift = LiftFor(0.1f, neededLift);
        }
        // The head rises quickly and settles slowly, and never below the least lift the head
        // needs.
        headLift = Mathf.Max(neededLift, Mathf.Lerp(headLift, roomyLift, Mathf.Clamp01(dt * (roomyLift > headLift ? 10f : 3f))));
        PoseHead(headLift);

        // The wait is drawn afresh each frame: 1.5–4 s while grazing, 4–9 s otherwise.
        if (now > tailFlick + (state == State.Grazing ? UnityEngine.Random.Range(1.5f, 4f) : UnityEngine.Random.Range(4f, 9f)))
            tailFlick = now;
        // The flick lasts 0.5 s, swinging up to ±25° about the tail's up axis.
        float twitch = now - tailFlick < 0.5f ? Mathf.Sin((now - tailFlick) * 30f) * 25f : 0f;
        tail.localRotation = Quaternion.AngleAxis(twitch, Vector3.up) * GoatBody.TailRest;

        Hooves(galloping, inLeap, flying, since);
    }

    private void PoseHead(float lift)
    {
        // Lift raises the neck and tips the head down by 60% of it, keeping the face closer to its
        // set angle.
        neck.localRotation = Quaternion.AngleAxis(neckYaw, Vector3.up)
                           * Quaternion.AngleAxis(GoatBody.NeckRest + neckPitch - lift, Vector3.right);
        head.localRotation = Quaternion.AngleAxis(GoatBody.HeadRest + headPitch + lift * 0.6f, Vector3.right);
    }

    // The least extra lift that keeps the head clear, or the most allowed.
    private float LiftFor(float margin, float from)
    {
        float lift = from;
        // Poses and tests in 15° steps from 'from': starting at 0 it tries 0, 15, 30 and 45, and
        // returns 60 untested if none is clear.
        while (lift < MaxHeadLift) { PoseHead(lift); if (HeadClear(margin)) break; lift += 15f; }
        return lift;
    }

    // Muzzle first, then forehead, then the line from the neck pivot to the muzzle.
    private bool HeadClear(float margin)
    {
        Vector3 muzzle = head.TransformPoint(GoatBody.Muzzle);
        // The margin enlarges both spheres, so LiftFor with 0.1 finds a roomier lift.
        if (Physics.CheckSphere(muzzle, 0.07f + margin, HelperFunctions.terrainMapMask)) return false;
        if (Physics.CheckSphere(head.TransformPoint(GoatBody.Forehead), 0.1f + margin, HelperFunctions.terrainMapMask)) return false;
        return !Physics.Linecast(neck.position, muzzle, HelperFunctions.terrainMapMask);
    }

    /// <summary>
    /// p is the leg's 0..1 place in the cycle. Before duty the leg sweeps linearly from -reach to
    /// reach with the knee near straight; after it, the sweep returns past -reach on a smoothstep
    /// while the knee folds fully at mid-way. With duty 0.65, p 0.325 gives swing 0 and knee 10% of
    /// fold.
    /// </summary>
    private static void Stride(float p, float duty, float reach, float fold,
        out float swing, out float knee, out float fetlock)
    {
        if (p < duty)
        {
            float t = p / duty;
            float lift = Mathf.Sin(t * Mathf.PI);
            swing = Mathf.Lerp(-reach, reach, t);
            knee = fold * 0.1f * lift;
            fetlock = -fold * 0.15f * lift;
        }
        else
        {
            float t = (p - duty) / (1f - duty);
            float planted = t * t * (3f - 2f * t);
            swing = Mathf.Lerp(reach, -reach * 1.05f, planted);
            knee = fold * Mathf.Sin(t * Mathf.PI);
            fetlock = fold * 0.5f * Mathf.Sin(Mathf.Clamp01(t * 1.3f) * Mathf.PI);
        }
    }

    private void Hooves(bool galloping, bool inLeap, bool flying, float sinceLeap)
    {
        // Loops play only when moving faster than 0.15 m/s and not in flight, with volume and
        // pitch rising with pace.
        bool walking = pace > 0.15f && !inLeap;
        Fade(walkLoop, walking && !galloping ? Goats.HoovesVolume * Mathf.Clamp01(pace / 0.9f) : 0f, 4f, Mathf.Clamp(0.8f + 0.2f * pace / Goats.WalkSpeed, 0.85f, 1.35f));
        Fade(gallopLoop, walking && galloping ? Goats.GallopVolume * Mathf.Clamp01(pace / 3f) : 0f, 6f, Mathf.Clamp(0.85f + 0.15f * pace / Goats.ChargeSpeed, 0.9f, 1.1f));

        // One thud when it sets down.
        if (flying && sinceLeap >= Crouch + leapSeconds && landedAt < leapStart)
        {
            // landedAt must be older than the leap's start, so each leap thuds once.
            landedAt = Time.time;
            if (thud != null && Goats.LandClip != null) { thud.PlayOneShot(Goats.LandClip, Goats.LandVolume); Goats.Landings++; }
        }
    }

    /// <summary>
    /// Moves volume toward 'to' at speed per second, starting playback when audible and pausing
    /// only once silent with a silent target, so the loop resumes where it stopped.
    /// </summary>
    private static void Fade(AudioSource source, float to, float speed, float pitch)
    {
        if (source == null || source.clip == null) return;
        source.volume = Mathf.MoveTowards(source.volume, to, speed * Time.deltaTime);
        source.pitch = pitch;
        if (source.volume > 0.001f) { if (!source.isPlaying) source.Play(); }
        else if (source.isPlaying && to <= 0f) source.Pause();
    }

    /// <summary>
    /// Feels the ground ahead (or a slope face), behind and to both sides and takes the plane's
    /// normal from their cross product, flipped to agree with the reference; rootShift moves the
    /// body to the point 0.36 m ahead of the hind contact. If any probe misses, a single ray sets
    /// the normal and the shift is cleared.
    /// </summary>
    private void MeasureTilt()
    {
        // Replicas do not receive groundUp, so they use their own last measurement.
        Vector3 normal = photonView.IsMine ? groundUp : surfaceUp;
        Vector3 along = Vector3.ProjectOnPlane(Forward, normal);
        along = along.sqrMagnitude > 1e-4f ? along.normalized : Vector3.ProjectOnPlane(Vector3.forward, normal).normalized;

        Vector3 sideways = Vector3.Cross(normal, along);
        Vector3 ahead;
        bool measured;
        if (SlopeAhead(feet, normal, along, out RaycastHit face)) { ahead = face.point; measured = true; }
        else measured = Feel(feet + along * 0.34f, normal, out ahead);
        if (measured && Feel(feet - along * 0.36f, normal, out Vector3 behind)
            && Feel(feet - sideways * 0.2f, normal, out Vector3 left)
            && Feel(feet + sideways * 0.2f, normal, out Vector3 right))
        {
            Vector3 dir = (ahead - behind).normalized;
            Vector3 found = Vector3.Cross(right - left, dir);
            if (found.sqrMagnitude > 1e-6f)
            {
                found.Normalize();
                surfaceUp = Vector3.Dot(found, normal) < 0f ? -found : found;
                rootShift = behind + dir * 0.36f - feet;
                return;
            }
        }
        rootShift = Vector3.zero;
        if (Physics.Raycast(feet + normal * 0.5f, -normal, out RaycastHit level, 1.2f, HelperFunctions.terrainMapMask))
            surfaceUp = level.normal;
    }

    /// <summary>
    /// Casts from 0.6 m above along 'up' for 1.4 m and returns the probe point itself on a miss.
    /// </summary>
    private static bool Feel(Vector3 at, Vector3 up, out Vector3 ground)
    {
        bool hit = Physics.Raycast(at + up * 0.6f, -up, out RaycastHit face, 1.4f, HelperFunctions.terrainMapMask);
        ground = hit ? face.point : at;
        return hit;
    }

    private Character WatchedScout()
    {
        Character best = null;
        float closest = 12f;
        foreach (Character scout in Character.AllCharacters)
        {
            if (scout == null || scout.isBot || scout.data.dead) continue;
            float distance = Vector3.Distance(scout.Center, feet);
            // Characters more than 70° off the facing or 12 m or more away are ignored; each
            // accepted one narrows the limit.
            if (distance >= closest || Mathf.Abs(LookYaw(scout.Center)) >= 70f) continue;
            closest = distance;
            best = scout;
        }
        return best;
    }

    private float LookYaw(Vector3 point)
    {
        Vector3 there = point - feet;
        there.y = 0f;
        if (there.sqrMagnitude < 0.01f) return 0f;
        // Signed yaw offset from the facing, clamped to ±70°.
        return Mathf.Clamp(Mathf.DeltaAngle(yaw, Mathf.Atan2(there.x, there.z) * Mathf.Rad2Deg), -70f, 70f);
    }

    /// <summary>
    /// Writes and reads in the same order: feet, yaw, state as a byte, and target view ID or -1;
    /// leaps, bleats and rams travel as RPCs instead.
    /// </summary>
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        if (stream.IsWriting)
        {
            stream.SendNext(feet);
            stream.SendNext(yaw);
            stream.SendNext((byte)state);
            stream.SendNext(target != null && target.photonView != null ? target.photonView.ViewID : -1);
        }
        else
        {
            netFeet = (Vector3)stream.ReceiveNext();
            netYaw = (float)stream.ReceiveNext();
            State after = (State)(byte)stream.ReceiveNext();
            // Restarting stateSince on a change gives replica animations timed from it, such as
            // pawing and the recovery head shake, a fresh start.
            if (after != state) stateSince = Time.time;
            state = after;
            netTarget = (int)stream.ReceiveNext();
        }
    }
}
