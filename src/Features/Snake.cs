using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace UltimateAscent.Features;

/// <summary>A snake of the Tropics: a tree snake or a ground snake, run by the master client.</summary>
internal sealed class Snake : MonoBehaviourPun, IPunObservable
{
    private enum State : byte
    {
        Coiled,
        Returning,
        Wandering,
        Hissing,
        Uncoiling,
        Rearing,
        Chasing,
        Circling,
        Lunging,
        Resting,
        Stunned,
    }

    private const int Count = 14;
    private const float Spacing = 0.15f;
    // As far from the bark as the climbs keep a tree snake, so the body lies on it.
    private const float Radius = 0.14f;
    private const float RearHeight = 0.3f;
    // How far a blow knocks a ground snake along it.
    private const float Shove = 1f;
    private const int Sides = 8;
    // The body's length that one width of the skin's pattern covers.
    private const float PatternLength = 0.6f;

    private static readonly Material[] skins = new Material[2];

    private Snakes.Kind kind;
    private Vector3 home;
    // A tree snake moves only along its way; a snake on a branch top has a way of its home alone.
    private Vector3[] way;
    private Vector3[] facesOut;
    private int onWay;

    private State state;
    private float stateSince;
    private float until;
    private Vector3 head;
    private Vector3 normal = Vector3.up;
    private Vector3 facing;
    private Character target;
    private float chaseSince;
    private float circle;
    private Vector3 wanderTo;
    private float lift;
    private Vector3 lastHead;
    private Vector3 netHead;
    private Vector3 netFacing;
    private Vector3 netNormal = Vector3.up;

    private readonly Vector3[] body = new Vector3[Count];
    private readonly Vector3[] rings = new Vector3[Count + 1];
    private readonly Vector3[] vertices = new Vector3[(Count + 1) * (Sides + 1)];
    private Mesh mesh;
    private AudioSource slither;
    private AudioSource rattle;
    private ParticleSystem glint;
    private ParticleSystem sparks;

    internal Vector3 Head => Drawn(0);
    internal float Length => (Count - 1) * Spacing;

    /// <summary>The map's own ground or rock: solid, fixed in place and harmless to touch.</summary>
    internal static bool Climbable(Collider surface) =>
        surface != null && !surface.isTrigger && surface.attachedRigidbody == null && surface.GetComponent<CollisionModifier>() == null;

    internal IEnumerable<Vector3> Parts()
    {
        for (int i = 0; i < Count; i++) yield return Drawn(i);
    }

    private void Awake()
    {
        // Instantiation data holds the kind and the home, then for a climb the way up and the
        // surface's normal at each of its points, as x, y, z triples.
        object[] data = photonView == null ? null : photonView.InstantiationData;
        kind = data != null && data.Length > 0 && data[0] is byte k ? (Snakes.Kind)k : Snakes.Kind.Ground;
        home = data != null && data.Length > 1 && data[1] is Vector3 v ? v : transform.position;
        way = Triples(data, 2);
        facesOut = Triples(data, 3);
        if (kind == Snakes.Kind.Tree && (way == null || facesOut == null || way.Length == 0 || way.Length != facesOut.Length))
        {
            // A branch top is on the surface, while a climb's points are already a body's radius
            // off it.
            way = new[] { home + Vector3.up * Radius };
            facesOut = new[] { Vector3.up };
        }
        if (kind == Snakes.Kind.Tree)
        {
            onWay = way.Length - 1;
            head = way[onWay];
            normal = facesOut[onWay];
        }
        else head = home + Vector3.up * Radius;
        facing = Vector3.ProjectOnPlane(transform.forward, normal).normalized;
        if (facing.sqrMagnitude < 0.5f) facing = Vector3.ProjectOnPlane(Vector3.forward, normal).normalized;
        netHead = lastHead = head;
        netFacing = facing;
        netNormal = normal;
        Coil();
        Build();
        slither = Source(Snakes.SlitherClip, Snakes.SlitherVolume, Snakes.SlitherReach);
        rattle = Source(Snakes.RattleClip, Snakes.RattleVolume, Snakes.RattleReach);
        if (kind == Snakes.Kind.Tree) Enter(State.Coiled, 0f);
        else Calm();
        Snakes.All.Add(this);
    }

    private static Vector3[] Triples(object[] data, int index)
    {
        if (data == null || data.Length <= index || !(data[index] is float[] flat)) return null;
        var points = new Vector3[flat.Length / 3];
        for (int i = 0; i < points.Length; i++) points[i] = new Vector3(flat[i * 3], flat[i * 3 + 1], flat[i * 3 + 2]);
        return points;
    }

    // The body starts coiled, in a spiral out from the head that widens by about a body's
    // width each turn.
    private void Coil()
    {
        var side = Vector3.Cross(normal, facing);
        var centre = head - facing * 0.15f;
        float angle = 0f;
        for (int i = 0; i < Count; i++)
        {
            float r = 0.15f + 0.04f * i;
            body[i] = centre + (facing * Mathf.Cos(angle) + side * Mathf.Sin(angle)) * r;
            angle += Spacing / r;
        }
    }

    // One tube from the tip of the snout to a point at the tail, showing the kind's skin.
    private void Build()
    {
        int i = (int)kind;
        if (skins[i] == null)
        {
            skins[i] = new Material(Snakes.Skin()) { name = "UA_SnakeSkin_" + kind };
            skins[i].SetTexture("_BaseTexture", Snakes.Pattern(kind));
            foreach (var property in new[] { "_Texture1", "_Texture2" })
                if (skins[i].HasProperty(property)) skins[i].SetTexture(property, Texture2D.whiteTexture);
        }
        mesh = new Mesh { name = "UA_Snake" };
        var uvs = new Vector2[vertices.Length];
        var triangles = new List<int>();
        for (int j = 0; j <= Count; j++)
            for (int s = 0; s <= Sides; s++)
            {
                int a = j * (Sides + 1) + s;
                // Across the skin runs round the body from the back, with the belly in the middle.
                uvs[a] = new Vector2(j * Spacing / PatternLength, (float)s / Sides);
                if (j == Count || s == Sides) continue;
                int b = a + 1, c = a + Sides + 1, d = c + 1;
                triangles.AddRange(new[] { a, b, c, b, d, c });
            }
        mesh.vertices = vertices;
        mesh.uv = uvs;
        mesh.triangles = triangles.ToArray();
        gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        gameObject.AddComponent<MeshRenderer>().sharedMaterial = skins[i];
    }

    private AudioSource Source(AudioClip clip, float volume, float reach)
    {
        AudioSource source = gameObject.AddComponent<AudioSource>();
        source.clip = clip;
        source.loop = true;
        source.playOnAwake = false;
        source.volume = volume;
        source.spatialBlend = 1f;
        source.dopplerLevel = 0f;
        source.maxDistance = reach;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.outputAudioMixerGroup = SFX_Player.instance != null ? SFX_Player.instance.defaultMixerGroup : null;
        return source;
    }

    private void Enter(State next, float seconds)
    {
        state = next;
        stateSince = Time.time;
        until = Time.time + seconds;
        Show(next);
    }

    // What every copy shows as a state begins.
    private void Show(State next)
    {
        if (next == State.Lunging) Fang(ref glint, Snakes.ScorpionGlintName);
        if (next != State.Stunned) return;
        SFX_Instance[] hits = ZombieDagger.HitSfx();
        if (hits.Length == 0) return;
        hits[UnityEngine.Random.Range(0, hits.Length)].Play(Head);
        Snakes.HitSounds++;
    }

    private void Fang(ref ParticleSystem effect, string name)
    {
        // Made on the snout the first time, played again after that.
        if (effect != null) ScorpionFangs.Effects.Play(effect);
        else effect = Snakes.ScorpionEffect(name, transform, Vector3.forward * Radius, Radius);
    }

    // A tree snake goes back up to its home; a ground snake wanders.
    private void Calm()
    {
        target = null;
        if (kind == Snakes.Kind.Tree) Enter(State.Returning, 0f);
        else
        {
            PickWander();
            Enter(State.Wandering, 0f);
        }
    }

    private void Update()
    {
        if (photonView.IsMine) Think(Time.time);
        else Follow();
        Pose();
    }

    private void Follow()
    {
        // Errors over 2 m snap; smaller ones ease in.
        head = (netHead - head).sqrMagnitude > 4f ? netHead : Vector3.Lerp(head, netHead, Time.deltaTime * 10f);
        facing = Vector3.Slerp(facing, netFacing, Time.deltaTime * 10f);
        normal = netNormal;
    }

    private void Think(float now)
    {
        switch (state)
        {
            case State.Coiled:
            case State.Returning:
                Character woken = Nearest(Snakes.TreeWakeDistance, false);
                if (woken != null)
                {
                    Pick(woken, now);
                    Enter(State.Hissing, Snakes.HissSeconds);
                }
                else if (state == State.Returning)
                {
                    AlongWay(way.Length - 1, Snakes.WanderSpeed * Time.deltaTime);
                    if (onWay == way.Length - 1) Enter(State.Coiled, 0f);
                }
                break;
            case State.Wandering:
                Character seen = Nearest(Snakes.FallbackSight, true);
                if (seen != null)
                {
                    Pick(seen, now);
                    Enter(State.Chasing, 0f);
                }
                else if (Goats.Flat(head, wanderTo) < 0.5f || !Crawl(wanderTo, Snakes.WanderSpeed)) PickWander();
                break;
            case State.Hissing:
                if (Fit(target)) Face(target.Center);
                if (now >= until) Enter(State.Uncoiling, Snakes.UncoilSeconds);
                break;
            case State.Uncoiling:
                if (now >= until) Enter(State.Rearing, Snakes.RearSeconds);
                break;
            case State.Rearing:
                if (now >= until) Enter(State.Chasing, 0f);
                break;
            case State.Chasing:
            case State.Circling:
                Chase(now);
                break;
            case State.Lunging:
                // The lunge covers LungeFrom in LungeSeconds; the bite lands if the scout is then
                // within BiteReach.
                if (Fit(target)) Towards(target.Center, Snakes.LungeFrom / Snakes.LungeSeconds);
                if (now < until) break;
                if (Fit(target) && Vector3.Distance(Head, target.Center) <= Snakes.BiteReach)
                {
                    photonView.RPC(nameof(RPC_Bite), RpcTarget.All, target.photonView.ViewID);
                    Enter(State.Resting, Snakes.RestAfterBite);
                }
                else Enter(State.Chasing, 0f);
                break;
            case State.Resting:
                if (now >= until) Enter(State.Chasing, 0f);
                break;
            case State.Stunned:
                if (now < until) break;
                if (target != null) Enter(State.Chasing, 0f);
                else Calm();
                break;
        }
    }

    private void Pick(Character scout, float now)
    {
        target = scout;
        chaseSince = now;
    }

    private void Chase(float now)
    {
        float giveUp = kind == Snakes.Kind.Tree ? Snakes.TreeGiveUpDistance : Snakes.GroundGiveUpDistance;
        if (!Fit(target) || (now - chaseSince >= Snakes.MinChaseSeconds && Vector3.Distance(head, target.Center) > giveUp))
        {
            Calm();
            return;
        }
        if (Vector3.Distance(head, target.Center) <= Snakes.LungeFrom)
        {
            Enter(State.Lunging, Snakes.LungeSeconds);
            return;
        }
        // A ground snake cannot follow a scout who has climbed out of its reach; it circles
        // below them instead.
        if (kind == Snakes.Kind.Ground && target.Center.y - head.y > Snakes.LungeFrom)
        {
            if (state != State.Circling)
            {
                circle = Mathf.Atan2(head.z - target.Center.z, head.x - target.Center.x);
                Enter(State.Circling, 0f);
            }
            circle += Snakes.CircleSpeed / Snakes.CircleRadius * Time.deltaTime;
            Crawl(target.Center + new Vector3(Mathf.Cos(circle), 0f, Mathf.Sin(circle)) * Snakes.CircleRadius, Snakes.CircleSpeed);
            return;
        }
        if (state != State.Chasing) Enter(State.Chasing, 0f);
        Towards(target.Center, Snakes.ChaseSpeed(kind == Snakes.Kind.Tree));
    }

    private void Towards(Vector3 point, float speed)
    {
        if (kind == Snakes.Kind.Ground)
        {
            Crawl(point, speed);
            return;
        }
        // A tree snake keeps to its way, going to the point of it nearest the scout.
        int nearest = 0;
        for (int i = 1; i < way.Length; i++)
            if ((way[i] - point).sqrMagnitude < (way[nearest] - point).sqrMagnitude) nearest = i;
        AlongWay(nearest, speed * Time.deltaTime);
    }

    private void AlongWay(int to, float step)
    {
        while (step > 0f && onWay != to)
        {
            int next = onWay + (to > onWay ? 1 : -1);
            var gap = way[next] - head;
            if (gap.sqrMagnitude > 1e-6f) facing = gap.normalized;
            normal = facesOut[next];
            if (gap.magnitude > step)
            {
                head += gap.normalized * step;
                return;
            }
            head = way[next];
            onWay = next;
            step -= gap.magnitude;
        }
    }

    // One step over the ground towards a point; false where the way on is no ground for it.
    private bool Crawl(Vector3 point, float speed)
    {
        var dir = Vector3.ProjectOnPlane(point - head, normal);
        if (dir.sqrMagnitude < 1e-4f) return true;
        facing = dir.normalized;
        Vector3 at = head, up = normal;
        if (!Snakes.StepOnSurface(ref at, ref up, facing, speed * Time.deltaTime, Radius, out Collider on) || !Climbable(on) || up.y < Snakes.SteepNormal)
            return false;
        head = at;
        normal = up;
        return true;
    }

    private void Face(Vector3 point)
    {
        var dir = Vector3.ProjectOnPlane(point - head, normal);
        if (dir.sqrMagnitude > 1e-4f) facing = dir.normalized;
    }

    private void PickWander()
    {
        Vector2 offset = UnityEngine.Random.insideUnitCircle * Snakes.WanderRange;
        wanderTo = home + new Vector3(offset.x, 0f, offset.y);
    }

    private static bool Fit(Character scout) =>
        scout != null && !scout.isBot && !scout.data.dead && scout.data.fullyConscious && !scout.warping;

    // The nearest fit scout within reach of the head; with sight, only one the map does not hide.
    private Character Nearest(float within, bool sight)
    {
        Character nearest = null;
        foreach (Character scout in Character.AllCharacters)
        {
            if (!Fit(scout)) continue;
            float distance = Vector3.Distance(scout.Center, head);
            if (distance > within) continue;
            if (sight && HelperFunctions.LineCheck(head, scout.Center, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore).transform != null) continue;
            within = distance;
            nearest = scout;
        }
        return nearest;
    }

    [PunRPC]
    internal void RPC_Bite(int scoutView)
    {
        PhotonView view = PhotonView.Find(scoutView);
        Character scout = view != null ? view.GetComponent<Character>() : null;
        if (scout == null) return;
        Fang(ref sparks, Snakes.ScorpionSparksName);
        Snakes.PlayBite(scout);
        // Every copy shows the bite; only the bitten scout's own client takes it.
        Snakes.Bitten(scout, kind);
    }

    /// <summary>A kick, a swing or a stone: the snake is stunned, and turns on whoever hit it.</summary>
    [PunRPC]
    internal void RPC_Hit(float seconds, Vector3 push, int by)
    {
        PhotonView view = PhotonView.Find(by);
        Character hitter = view != null ? view.GetComponent<Character>() : null;
        if (hitter != null) Pick(hitter, Time.time);
        // A tree snake holds on to its way; a ground snake is knocked along the blow.
        var along = Vector3.ProjectOnPlane(push, normal);
        Vector3 at = head, up = normal;
        if (kind == Snakes.Kind.Ground && along.sqrMagnitude > 1e-4f
            && Snakes.StepOnSurface(ref at, ref up, along.normalized, Shove, Radius, out Collider on) && Climbable(on))
        {
            head = at;
            normal = up;
        }
        Enter(State.Stunned, seconds);
    }

    /// <summary>A stone thrown at the snake: it hits it as a blow from its thrower, and breaks.</summary>
    internal void StruckBy(Item item)
    {
        Snakes.Hit(this, StoneItem.Knockdown, item.rig.linearVelocity, item.lastThrownCharacter);
        StoneItem.ShatterOn(item);
    }

    private Vector3 Drawn(int i) => body[i] + normal * (lift * Mathf.Clamp01(1f - i / 4f));

    private void Pose()
    {
        float dt = Time.deltaTime;
        body[0] = head;
        for (int i = 1; i < Count; i++)
        {
            // Uncoiling lays the body out straight behind the head; otherwise each part is drawn
            // after the one ahead of it.
            if (state == State.Uncoiling)
                body[i] = Vector3.MoveTowards(body[i], head - facing * (i * Spacing), Length / Snakes.UncoilSeconds * dt);
            else if ((body[i] - body[i - 1]).sqrMagnitude > Spacing * Spacing)
                body[i] = body[i - 1] + (body[i] - body[i - 1]).normalized * Spacing;
        }
        // The head rises over RearSeconds to rear, and stays up through a lunge.
        float rear = state == State.Rearing || state == State.Lunging ? RearHeight : 0f;
        lift = Mathf.MoveTowards(lift, rear, RearHeight / Snakes.RearSeconds * dt);
        if (facing.sqrMagnitude > 1e-4f) transform.SetPositionAndRotation(Head, Quaternion.LookRotation(facing, normal));
        else transform.position = Head;
        Draw();

        bool moving = (head - lastHead).sqrMagnitude > 1e-6f;
        lastHead = head;
        Sound(slither, moving);
        Sound(rattle, kind == Snakes.Kind.Ground
            && (state == State.Chasing || state == State.Circling || state == State.Lunging || state == State.Resting));
    }

    private void Draw()
    {
        rings[0] = Head + facing * Radius;
        for (int j = 1; j <= Count; j++) rings[j] = Drawn(j - 1);
        for (int j = 0; j <= Count; j++)
        {
            var along = rings[Mathf.Max(j - 1, 0)] - rings[Mathf.Min(j + 1, Count)];
            if (along.sqrMagnitude < 1e-8f) along = facing;
            var side = Vector3.Cross(normal, along).normalized;
            var back = Vector3.Cross(along.normalized, side);
            // The snout's tip is a point; the body is thickest behind the head and thins to the
            // tail.
            float r = j == 0 ? 0f : Radius * (1f - Mathf.Pow((j - 1f) / (Count - 1f), 2f));
            for (int s = 0; s <= Sides; s++)
            {
                float angle = s * 2f * Mathf.PI / Sides;
                vertices[j * (Sides + 1) + s] = transform.InverseTransformPoint(rings[j] + (back * Mathf.Cos(angle) + side * Mathf.Sin(angle)) * r);
            }
        }
        mesh.vertices = vertices;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
    }

    private static void Sound(AudioSource source, bool on)
    {
        if (source.clip == null || source.isPlaying == on) return;
        if (on) source.Play();
        else source.Pause();
    }

    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        if (stream.IsWriting)
        {
            stream.SendNext(head);
            stream.SendNext(facing);
            stream.SendNext(normal);
            stream.SendNext((byte)state);
        }
        else
        {
            // Reads must match the write order above: head, facing, normal, then the state as a
            // byte.
            netHead = (Vector3)stream.ReceiveNext();
            netFacing = (Vector3)stream.ReceiveNext();
            netNormal = (Vector3)stream.ReceiveNext();
            State next = (State)(byte)stream.ReceiveNext();
            // A copy times what it shows from when it saw the change; should it become the master,
            // a timed state it took over ends at once.
            if (next != state) Enter(next, 0f);
        }
    }
}
