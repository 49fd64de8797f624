/*
 * Sends ravens to steal worms the local player sees on the ground in the gloom. While On holds,
 * Tick checks a cached list of worms every quarter second and reports each newly visible, untaken
 * worm's view id to the master client once. The master rolls once per id, starts the crow at the
 * nearest active perch or at a random point in the sky, and broadcasts that start. Each client
 * that receives the broadcast builds a local raven from a cached model and lets CrowFlight fly it
 * to the worm, peck and leave. Only the master, and only while its view owns the worm, destroys
 * it. Listen must run so the two messages are handled, and Reset clears the per-run state.
 */
using System.Linq;
using Photon.Pun;
using Peak;
using Peak.Island;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features
{
    internal static class GloomCrows
    {
        /// <summary>
        /// Sees uses SeeDistance and SeeAngle. Decide gives a worm a crow with probability Chance.
        /// SkyDistance and SkyHeight place the start when no perch is in reach.
        /// </summary>
        internal const float SeeDistance = 15f, SeeAngle = 40f, Chance = 0.75f, SkyDistance = 22f, SkyHeight = 12f;
        /// <summary>
        /// AlwaysForTests skips the chance roll in Decide. Eaten counts worms this client destroyed
        /// through Eat.
        /// </summary>
        internal static bool AlwaysForTests; internal static int Eaten;
        const float PerchReach = 60f;
        const string SeenMessage = "worm-seen", CrowMessage = "crow";
        /// <summary>
        /// nextLookup and nextCheck are Time.time deadlines. worms holds the last scene search and
        /// is refreshed at most every 3 seconds rather than on every check.
        /// </summary>
        static float nextLookup, nextCheck; static EarlyWorm[] worms = new EarlyWorm[0];
        static readonly System.Collections.Generic.List<CrowFlight> flying = new System.Collections.Generic.List<CrowFlight>();
        /// <summary>
        /// View ids this client has already reported, so each worm is reported at most once until
        /// Reset.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<int> seen = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Ids the master has already rolled for, so reports of the same worm from several clients
        /// lead to a single roll.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<int> decided = new System.Collections.Generic.HashSet<int>();
        static GameObject model;
        /// <summary>
        /// The same list instance as flying, so readers outside see the live flights.
        /// </summary>
        internal static readonly System.Collections.Generic.List<CrowFlight> Flying = flying;
        static bool On => Rules.Enabled(17) && Rules.Hazard(RunSettings.SETTINGTYPE.Ascent_AscentsEnabled) && Map.InGloom;

        internal static void Reset()
        {
            // Zeroing both deadlines and emptying worms makes the next Tick search the scene
            // straight away.
            seen.Clear(); decided.Clear(); worms = new EarlyWorm[0]; nextLookup = 0f; nextCheck = 0f; flying.Clear();
        }

        internal static void Listen()
        {
            // Only the master acts on reports, and arguments of the wrong type are ignored.
            Net.Handle(SeenMessage, args => { if (PhotonNetwork.IsMasterClient && args.Length > 0 && args[0] is int id) Decide(id); });
            // Every receiver builds its own local raven; the bird is not a networked object.
            Net.Handle(CrowMessage, args => { if (args.Length > 1 && args[0] is int id && args[1] is Vector3 from) Launch(id, from); });
        }

        /// <summary>
        /// True only for a networked worm lying on the ground and not cooked. It is rechecked when
        /// reporting, when deciding and when eating, so a worm picked up or cooked meanwhile is
        /// skipped.
        /// </summary>
        internal static bool Takeable(Item worm)
            => worm != null && worm.itemState == ItemState.Ground && worm.photonView != null
                && (worm.cooking == null || worm.cooking.timesCookedLocal == 0);

        internal static void Tick()
        {
            if (!On || Time.time < nextCheck) return;
            nextCheck = Time.time + 0.25f;
            if (Time.time >= nextLookup)
            {
                nextLookup = Time.time + 3f;
                worms = Object.FindObjectsByType<EarlyWorm>(FindObjectsSortMode.None);
            }

            var character = Character.localCharacter;
            var camera = MainCamera.instance != null ? MainCamera.instance.cam : null;
            // A dead or not fully conscious player, or a missing camera, reports nothing.
            if (character == null || character.data.dead || !character.data.fullyConscious || camera == null) return;

            foreach (var earlyWorm in worms)
            {
                var worm = earlyWorm != null ? earlyWorm.item : null;
                if (!Takeable(worm) || seen.Contains(worm.photonView.ViewID) || !Sees(camera.transform, worm.transform.position))
                    continue;
                int id = worm.photonView.ViewID;
                seen.Add(id);
                // The master decides directly instead of messaging itself.
                if (PhotonNetwork.IsMasterClient) Decide(id);
                else Net.SendTo(PhotonNetwork.MasterClient, SeenMessage, id);
            }
        }

        internal static bool Sees(Transform eyes, Vector3 point)
        {
            // Aims at a point 0.15 above the worm's position. Example: a worm 12 ahead and 5 to
            // the side is 13 away at about 22.6 degrees, so it counts as seen unless terrain
            // blocks the line.
            var to = point + Vector3.up * 0.15f - eyes.position;
            return to.magnitude <= SeeDistance
                && Vector3.Angle(eyes.forward, to) <= SeeAngle
                && !Physics.Linecast(eyes.position, point + Vector3.up * 0.15f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
        }

        static void Decide(int id)
        {
            // HashSet.Add returns false for a known id, so repeat reports stop here.
            if (!decided.Add(id)) return;
            var view = PhotonView.Find(id);
            var worm = view != null ? view.GetComponent<Item>() : null;
            // Random.value lies in [0, 1], so a value of 0.75 or more means no crow, giving a 75%
            // chance.
            if (!Takeable(worm) || (!AlwaysForTests && Random.value >= Chance)) return;

            var at = worm.transform.position;
            // The nearest active perch within PerchReach of the worm, or null.
            var perch = Object.FindObjectsByType<RavenPerch>(FindObjectsSortMode.None)
                .Where(candidate => candidate != null && candidate.isActiveAndEnabled && Vector3.Distance(candidate.transform.position, at) <= PerchReach)
                .OrderBy(candidate => Vector3.Distance(candidate.transform.position, at)).FirstOrDefault();
            Vector3 from;
            if (perch != null)
            {
                from = perch.transform.position;
                var raven = perch.PerchedRaven;
                // A perched raven that is neither assigned nor leaving, and whose view this client
                // owns, is destroyed over the network before the crow starts from the perch
                // position.
                if (raven != null && !raven.IsAssigned && !raven.IsLeaving && raven.TryGetComponent<PhotonView>(out var ravenView) && ravenView.IsMine)
                    PhotonNetwork.Destroy(ravenView);
            }
            else
            {
                // A random horizontal direction. With direction (1, 0) and the worm at the origin,
                // the start is (22, 12, 0).
                var away = Random.insideUnitCircle.normalized;
                from = at + new Vector3(away.x, 0f, away.y) * SkyDistance + Vector3.up * SkyHeight;
            }
            // Only the id and start travel; each client works out the landing from the worm's own
            // position.
            Net.SendAll(CrowMessage, id, from);
        }

        static void Launch(int id, Vector3 from)
        {
            var view = PhotonView.Find(id);
            var worm = view != null ? view.GetComponent<Item>() : null;
            var bird = Model();
            // Nothing happens if the worm is gone or no model could be built.
            if (worm == null || bird == null) return;
            // The clone gets no parent, so unlike the template under its inactive holder it can be
            // shown.
            var raven = Object.Instantiate(bird, from, Quaternion.identity);
            raven.name = "UltimateAscent Raven";
            raven.SetActive(true);
            var flight = raven.AddComponent<CrowFlight>();
            flight.Begin(worm, from);
            flying.Add(flight);
        }

        /// <summary>
        /// Built once from the first perch that has a voice thief prefab, using that prefab's
        /// "View" child. It is copied under an inactive DontDestroyOnLoad holder, so it stays
        /// hidden and survives scene loads. If nothing is found it returns null and tries again on
        /// the next call.
        /// </summary>
        static GameObject Model()
        {
            if (model != null) return model;
            var thief = Object.FindObjectsByType<RavenPerch>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Select(perch => perch.voiceThiefPrefab).FirstOrDefault(item => item != null);
            var source = thief != null ? thief.transform.Find("View") : null;
            if (source == null) return null;
            var holder = new GameObject("UltimateAscent Raven Template");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            model = Object.Instantiate(source.gameObject, holder.transform);
            model.name = "Raven";
            return model;
        }

        internal static void Eat(Item worm)
        {
            // Only the master that owns the worm's view destroys it and counts it.
            if (!PhotonNetwork.IsMasterClient || !Takeable(worm) || !worm.photonView.IsMine) return;
            Eaten++;
            PhotonNetwork.Destroy(worm.gameObject);
        }

        internal static void PlayEating(Vector3 at)
        {
            var sound = EatingSfx();
            if (sound != null && SFX_Player.instance != null)
            {
                // The value passed is EatingVolume divided by the sound's own volume setting, so a
                // setting of 0.5 gives 2. A setting of zero passes 1.
                SFX_Player.instance.PlaySFX(sound, at, null, null, sound.settings.volume > 0f ? EatingVolume / sound.settings.volume : 1f, false);
                // Updated only when a sound actually played.
                LastEatingAt = at;
                EatingHeard++;
            }
        }
        internal static int EatingHeard;
        internal static Vector3 LastEatingAt;
        internal const float EatingVolume = 1f;
        const string EatingFood = "Marshmallow", EatingSound = "SFXI Heal Hunger Normal";
        static SFX_Instance eating;

        internal static SFX_Instance EatingSfx()
        {
            // The result is cached. It first takes the Marshmallow item's use sound, then any
            // loaded sound with the given name. If both fail it stays null and the search runs
            // again next time.
            if (eating == null)
            {
                eating = ItemDatabase.TryGetItem(EatingFood, out var prefab)
                    && prefab != null
                    && prefab.TryGetComponent<ItemUseFeedback>(out var feedback) ? feedback.sfxUsed : null;
                if (eating == null)
                    eating = Resources.FindObjectsOfTypeAll<SFX_Instance>()
                        .FirstOrDefault(sound => sound != null && sound.name == EatingSound);
            }
            return eating;
        }

        /// <summary>
        /// Flies one local raven through three phases run by Update: flying, landed and leaving.
        /// started is reset at each change, so age is always the time spent in the current phase.
        /// </summary>
        internal sealed class CrowFlight : MonoBehaviour
        {
            /// <summary>
            /// Flight time is the distance divided by Speed, clamped to 1.6 to 5 seconds, with Arc
            /// of extra height at the middle. The bird pecks 0.7 s after landing, leaves at 1.6 s
            /// and is destroyed 3 s later.
            /// </summary>
            const float Speed = 9f, MinFlight = 1.6f, MaxFlight = 5f, Arc = 5f, OnGround = 1.6f, EatAfter = 0.7f, LeaveSeconds = 3f;
            /// <summary>
            /// FlapFrom and FlapTo are the FlyAway clip times looped during flight. Beside is how
            /// far from the worm, toward the start, the bird lands.
            /// </summary>
            const float FlapFrom = 0.45f, FlapTo = 0.95f, Beside = 0.35f;
            Item worm;
            Vector3 from, landing, wormAt;
            float flight, started;
            Animator animator;
            AnimationClip flyAway;
            Transform body;
            /// <summary>
            /// The body's local offset at the first frame of the clip, used to raise the flight's
            /// end point.
            /// </summary>
            Vector3 perchedBody;
            bool landed, pecked, ate, leaving;

            internal bool Landed => landed;
            internal bool Ate => ate;
            internal bool Leaving => leaving;

            internal void Begin(Item target, Vector3 start)
            {
                // wormAt is captured once, so the bird flies to where the worm lay at launch.
                worm = target; from = start; wormAt = target.transform.position;
                var away = Vector3.ProjectOnPlane(start - wormAt, Vector3.up);
                // If the start is almost straight above the worm, there is no horizontal
                // direction, so world forward is used.
                away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
                landing = wormAt + away * Beside;
                // Snaps the landing to terrain found within 3 units, casting down from 1 above.
                if (Physics.Raycast(landing + Vector3.up, Vector3.down, out var hit, 3f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                    landing = hit.point;
                // Example: from a sky start of (22, 12, 0) to a landing near (0.35, 0, 0), the
                // distance is about 24.75, giving about 2.75 s.
                flight = Mathf.Clamp(Vector3.Distance(start, landing) / Speed, MinFlight, MaxFlight);
                started = Time.time;

                animator = GetComponentInChildren<Animator>(true);
                if (animator != null && animator.runtimeAnimatorController != null)
                {
                    flyAway = animator.runtimeAnimatorController.animationClips
                        .FirstOrDefault(clip => clip != null && clip.name.IndexOf("FlyAway", System.StringComparison.OrdinalIgnoreCase) >= 0);
                    body = animator.transform.Find("Armature");
                }
                if (flyAway != null && body != null)
                {
                    // The animator is switched off so that manual clip sampling sets the pose
                    // instead.
                    animator.enabled = false;
                    flyAway.SampleAnimation(animator.gameObject, 0f);
                    perchedBody = transform.InverseTransformPoint(body.position);
                }
                // Places the bird at the start before its first Update.
                Place(0f);
            }

            /// <summary>
            /// Quadratic Bezier from the start to the landing, raised by the body's height, with
            /// the control point Arc above the middle. At t = 0.5 this gives the middle of the two
            /// ends raised by 2.5.
            /// </summary>
            Vector3 Along(float t)
            {
                var to = landing + Vector3.up * perchedBody.y;
                var up = (from + to) * 0.5f + Vector3.up * Arc;
                return Vector3.Lerp(Vector3.Lerp(from, up, t), Vector3.Lerp(up, to, t), t);
            }

            void Place(float t)
            {
                var at = Along(t);
                // The heading comes from a point a little further along the curve. At t = 1 that
                // point is the same one, so the bird falls back to facing the worm, and if that is
                // also zero the rotation is kept.
                var ahead = Vector3.ProjectOnPlane(Along(Mathf.Min(1f, t + 0.02f)) - at, Vector3.up);
                if (ahead.sqrMagnitude < 0.0001f) ahead = Vector3.ProjectOnPlane(wormAt - at, Vector3.up);
                if (ahead.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(ahead.normalized, Vector3.up);

                if (flyAway == null || body == null)
                {
                    transform.position = at;
                    return;
                }

                // Repeat loops the clip time through the 0.5 s between FlapFrom and FlapTo.
                flyAway.SampleAnimation(animator.gameObject, FlapFrom + Mathf.Repeat(Time.time - started, FlapTo - FlapFrom));
                transform.position = at;
                // The root is shifted by the body's offset so that the body, not the root, sits on
                // the curve.
                transform.position = at - (body.position - transform.position);
            }

            void Update()
            {
                float age = Time.time - started;
                if (!landed)
                {
                    var t = Mathf.Clamp01(age / flight);
                    Place(t);
                    if (t >= 1f)
                    {
                        // Resetting started makes age count time on the ground.
                        landed = true; started = Time.time;
                        transform.position = landing;
                        var face = Vector3.ProjectOnPlane(wormAt - transform.position, Vector3.up);
                        if (face.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(face.normalized, Vector3.up);
                        if (animator != null) { animator.enabled = true; animator.Play("Idle", 0, 0f); }
                    }
                    return;
                }

                if (!leaving)
                {
                    if (!pecked && age >= EatAfter)
                    { pecked = true; ate = Takeable(worm); if (ate) { PlayEating(transform.position + Vector3.up * 0.3f); Eat(worm); } }
                    if (age >= OnGround)
                    {
                        leaving = true; started = Time.time;
                        var away = Vector3.ProjectOnPlane(from - transform.position, Vector3.up);
                        // The bird turns back toward its start before the FlyAway animation plays;
                        // this code no longer moves it.
                        if (away.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(away.normalized, Vector3.up);
                        if (animator != null) animator.Play("FlyAway", 0, 0f);
                    }
                    return;
                }

                if (age >= LeaveSeconds)
                {
                    // Leaves the shared list before destroying itself, so Flying holds no
                    // destroyed flights.
                    flying.Remove(this);
                    Destroy(gameObject);
                }
            }
        }
    }
}
