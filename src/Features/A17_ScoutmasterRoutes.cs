using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features
{
    // Ascent 17: the Scoutmaster finds his own way up. Straight at you is all the patch did, and ropes
    // and vines were built for everyone to climb, him included.
    internal static class A17_ScoutmasterRoutes
    {
        // how much nearer he has to get for it to count as getting nearer
        private const float Progress = 1f;

        // how long with no progress before a way up is looked for
        private const float StuckSeconds = 6f;

        // and how long when he is right under them
        private const float UnderSeconds = 1.5f;
        private const float UnderAcross = 2.5f;
        private const float UnderBelow = 3f;

        private const float GrabRange = 3.2f;
        private const float AboveHim = 1.5f; // an end no higher than where he takes hold is not a way up

        // how often a way may be planned
        private const float PlanEvery = 2f;

        // whether this ascent's rule is on
        private static bool On => Rules.Enabled(17);

        private static void Note(string what)
        {
            Trail.Add((Time.time, what));
            // only the last 40 notes are kept, the oldest dropped first
            if (Trail.Count > 40) { Trail.RemoveAt(0); }
            Plugin.Debug($"Ascent 17: the Scoutmaster {what}");
        }

        // a run ended by the admin command or a round restarting: he may not be back until the next
        // spawn, so nothing sits grabbed or remembered across it
        internal static void Reset()
        {
            foreach (var pair in pursuits.ToList())
            {
                // a destroyed Unity object compares equal to null, so bots already gone are
                // skipped
                if (pair.Key != null && pair.Key.character != null) { LetGo(pair.Key.character); }
            }
            pursuits.Clear();
            vineInput.Clear();
        }

        private class Pursuit
        {
            internal Character Target;
            internal float BetterAt;
            internal Vector3 TargetAt;
            internal float NextPlan;
            internal float Steered;
            internal float Best = float.MaxValue;
            internal Route Route; // the way he is on, when he is not walking at him
            internal readonly List<(Vector3 Start, float Until)> GivenUp = new();
        }
        
        private const float LastSteps = 3.5f;
        private const float ReachForWall = 2.6f;
        private const float ReachSeconds = 1f;
        private const float EndNear = 2.5f;
        private const float KeepsHoldAngle = 90f;
        
        private const float HoldSeconds = 25f;
        private const float OffSeconds = 8f;
        internal const float ReachUp = 2.4f;
        private const float HangsOver = 0.6f;
        private const float HangsWithin = 50f;
        private const float TakeHoldAcross = 0.8f;
        private const float StallSeconds = 0.75f;
        private const float GiveUpSeconds = 45f;
        private const float LegPatience = 6f;
        private const float NearScout = 5f;
        private const float EndUnderFeet = 1.5f;
        private const float WayFar = 80f;
        private const float DropLeast = 1f;
        private const float DropMost = 12f;
        private const float GroundExtra = 5f;
        private static readonly float[] DropAcross = { 3f, 5f, 8f, 12f };

        private static readonly Dictionary<Scoutmaster, Pursuit> pursuits = new();
        internal static int GivenUp;
        internal static int Reached;
        internal static readonly int[] Taken = new int[3];
        internal static Way? LastWay;
        internal static readonly List<(float Time, string What)> Trail = new();

        internal enum Way { Rope, Vine, HighGround }
        private enum Leg { ToIt, OnIt, Off }

        private class Route
        {
            internal Way Way;
            internal Leg Leg;
            internal Rope Rope;
            internal JungleVine Vine;
            internal Vector3 Start;
            internal Vector3 End;
            internal float EndPercent;
            internal float Best = float.MaxValue;
            internal float LegBegan;
            internal float BetterAt;

            // how far along the way he is, and when that last changed
            internal float Along = -1f;
            internal float MovedAt;

            // where a reach for the next climb is being helped out
            internal float ReachUntil;
        }

        // the climb input a bot on a vine is given
        private static readonly Dictionary<Character, float> vineInput = new();

        #region choosing a way

        // takes hold of the nearest hanging segment of a rope well over the ground, or the nearest part
        // of a vine
        private static void TakeHold(Character him, Route route)
        {
            if (route.Way == Way.Rope)
            {
                var segment = route.Rope.GetRopeSegments()
                    .Where(s => s != null && Hangs(s) && OverGround(s.position, route.Rope.transform) > HangsOver)
                    .OrderBy(s => Vector3.Distance(s.position, him.Center)).FirstOrDefault();
                // with no hanging segment well over the ground, nothing is grabbed, and the OnIt
                // leg gives up as "not on it" after half a second
                if (segment == null) { return; }

                // a rope is not let go for the angle it swings at
                him.refs.ropeHandling.maxRopeAngle = Mathf.Max(him.refs.ropeHandling.maxRopeAngle, KeepsHoldAngle);

                var view = route.Rope.GetComponentInParent<PhotonView>();
                him.photonView.RPC("GrabRopeRpc", RpcTarget.All,
                view, Mathf.Clamp(SegmentIndex(segment), 0, route.Rope.SegmentCount - 1));
            }
            else
            {
                him.photonView.RPC("GrabVineRpc", RpcTarget.All,
                route.Vine.GetComponent<PhotonView>(), route.Vine.GetClosestChild(him.Center));
                // he hangs still until Steer gives him a direction
                vineInput[him] = 0f;
            }
        }

        // where a rope's own spline is nearest a spot, by the same fraction everything else reads it at
        private static float NearestPercent(Rope rope, Vector3 spot)
        {
            float best = 0f, bestDistance = float.MaxValue;
            // 101 samples, 0.00 to 1.00. The bound is a hair over 1 so that float steps still
            // reach the last sample, and on a tie the lower percent is kept
            for (float p = 0f; p <= 1.0001f; p += 0.01f)
            {
                float d = Vector3.Distance(rope.climbingAPI.GetPosition(p), spot);
                if (d < bestDistance) { bestDistance = d; best = p; }
            }
            return best;
        }

        // a rope's own numbering of its hold: the segments come after two other children
        private static int SegmentIndex(Transform segment) => segment.GetSiblingIndex() - 2;

        // how far over the ground a point is, not counting the hold itself
        private static float OverGround(Vector3 at, Transform hold)
        {
            // only hits within 6 m count, so 6 comes back both for open air and for ground further
            // down. Hits on the hold's own children are skipped, so a rope is never its own ground
            int n = Physics.RaycastNonAlloc(at, Vector3.down, below, 6f, HelperFunctions.terrainMapMask,
                QueryTriggerInteraction.Ignore);
            float best = 6f;
            for (int i = 0; i < n; i++)
            {
                if (below[i].distance >= best) { continue; }
                if (hold != null && below[i].transform.IsChildOf(hold)) { continue; }
                best = below[i].distance;
            }
            return best;
        }
        private static readonly RaycastHit[] below = new RaycastHit[16];

        // whether a segment hangs rather than sticking out
        private static bool Hangs(Transform segment)
        {
            var link = segment.GetComponent<RopeSegment>();
            if (link == null) { return false; }
            float a = link.GetAngle();
            // an angle within 50 of 0 or of 180 hangs. 40 and 130 hang, 100 does not
            return a <= HangsWithin || 180f - a <= HangsWithin;
        }

        // where the ground is under a point, or six metres down when there is none
        private static Vector3 GroundUnder(Vector3 at) =>
            Physics.Raycast(at, Vector3.down, out var hit, 6f, HelperFunctions.terrainMapMask) ? hit.point : at + Vector3.down * 6f;

        // whether a way from near here was given up on lately
        private static bool Tried(Pursuit pursuit, Vector3 at) => pursuit.GivenUp.Any(g => Vector3.Distance(g.Item1, at) < 2f);

        #endregion

        #region the way

        // what he remembers of chasing a target: a new target starts it over
        private static Pursuit For(Scoutmaster scoutmaster, Character target)
        {
            if (!pursuits.TryGetValue(scoutmaster, out var pursuit))
            {
                pursuit = new Pursuit();
                pursuits[scoutmaster] = pursuit;
            }
            if (pursuit.Target != target)
            {
                // the old way is let go before the new target is taken on, so nothing held carries
                // over to them
                Drop(scoutmaster, pursuit);
                pursuit.Target = target;
                pursuit.Best = float.MaxValue;
                pursuit.BetterAt = Time.time;
            }
            return pursuit;
        }

        // leaves the way he is on, letting go of whatever he holds
        private static void Drop(Scoutmaster scoutmaster, Pursuit pursuit)
        {
            if (pursuit.Route != null && scoutmaster != null && scoutmaster.character != null)
            {
                LetGo(scoutmaster.character);
            }
            pursuit.Route = null;
        }

        private static bool GiveUp(Scoutmaster scoutmaster, Pursuit pursuit, string why)
        {
            // needs a route. Its start is shunned for 45 s, and the false return lets callers hand
            // him straight back to the patch's walk
            pursuit.GivenUp.Add((pursuit.Route.Start, Time.time + GiveUpSeconds));
            GivenUp++;
            Note($"gives up the {pursuit.Route.Way} from {pursuit.Route.Start:F1} ({why}; at {scoutmaster.character.Center:F1})");
            Drop(scoutmaster, pursuit);
            // the chase's progress starts over, or the stuck timer would already have run out
            pursuit.Best = float.MaxValue; pursuit.BetterAt = Time.time;
            return false;
        }
        
        private static void NextLeg(Route route, Leg leg)
        {
            route.Leg = leg;
            route.LegBegan = Time.time;
            route.Best = float.MaxValue; route.BetterAt = Time.time;

            // a new leg is a new way to be measured, and none of his holding on may be carried over
            route.Along = -1f;
            route.MovedAt = Time.time;
            route.ReachUntil = 0f;
        }
        
        // what he is doing with a way while he has one. false hands him back to the patch's walk
        private static bool Steer(Scoutmaster scoutmaster, Character him, Character target, Pursuit pursuit)
        {
            var route = pursuit.Route;
            float now = Time.time;

            // higher ground has no object to lose, so it is never gone
            bool gone = route.Way == Way.Rope ? route.Rope == null : route.Way == Way.Vine && route.Vine == null;
            if (gone) { return GiveUp(scoutmaster, pursuit, "it is gone"); }

            switch (route.Leg)
            {
                case Leg.ToIt:
                    // a rope's or vine's start hangs in the air, so he is measured to the ground
                    // under it. When there is no ground within 6 m, that is 6 m down
                    var ground = route.Way == Way.HighGround ? route.Start : GroundUnder(route.Start);
                    float distance = Vector3.Distance(him.Center, ground);

                    // a way he gets no nearer to is given up on
                    if (distance < route.Best - Progress) { route.Best = distance; route.BetterAt = now; }
                    if (now - route.BetterAt > StuckSeconds)
                    {
                        return GiveUp(scoutmaster, pursuit,
                            $"no nearer to it for {StuckSeconds:0} s, {distance:0.0} m off");
                    }

                    bool above = HelperFunctions.FlatDistance(him.Center, route.Start) < 2.6f;

                    if (route.Way == Way.HighGround)
                    {
                        // on the spot once within 2.6 m across and with his feet within 1.5 m of
                        // its height
                        if (above && Mathf.Abs(Feet(him).y - route.Start.y) < 1.5f)
                        {
                            Note($"is up on the higher ground at {him.Center:F1}");
                            NextLeg(route, Leg.Off);
                            return true;
                        }
                    }
                    else
                    {
                        // he takes hold once he is close under where it starts
                        float across = HelperFunctions.FlatDistance(him.Center, route.Start);
                        // he has to be both within 0.8 m across and within 3 m in all
                        if (across < TakeHoldAcross && Vector3.Distance(him.Center, route.Start) < 3f)
                        {
                            scoutmaster.LookAt(route.Start);
                            TakeHold(him, route);
                            Note($"takes hold of the {route.Way} at {him.Center:F1}");
                            NextLeg(route, Leg.OnIt);
                            return true;
                        }

                        // the last steps are walked straight at it, facing it, while he is not climbing
                        if (across < LastSteps && !him.data.isClimbing)
                        {
                            scoutmaster.LookAt(route.Start);
                            him.input.movementInput = new Vector2(0f, 1f);
                            return true;
                        }
                    }

                    // otherwise he heads for the ground under where it starts
                    Go(scoutmaster, him, route.Way == Way.HighGround ? route.Start : ground + Vector3.up);
                    return true;

                case Leg.OnIt:
                    // a grab that did not stick
                    if (now - route.LegBegan > 0.5f && !him.data.isRopeClimbing && !him.data.isVineClimbing)
                        return GiveUp(scoutmaster, pursuit, "not on it");

                    // a way he is on for too long is let go
                    if (now - route.LegBegan > HoldSeconds)
                    {
                        LetGo(him);
                        return GiveUp(scoutmaster, pursuit, $"not at its end in {HoldSeconds:0} s");
                    }

                    // he faces the end of it
                    scoutmaster.LookAt(route.End);

                    // his stamina is kept full while he climbs
                    him.data.currentStamina = 1f;

                    // how far along it he is, and whether that has stopped changing
                    float along = him.data.isRopeClimbing ? him.data.ropePercent : him.data.vinePercent;
                    // a change of 0.002 or less is sway, not climbing, and does not count as
                    // moving
                    if (Mathf.Abs(along - route.Along) > 0.002f) { route.Along = along; route.MovedAt = now; }
                    // the first second of a leg never counts as stopped, while the grab settles
                    bool stopped = now - route.LegBegan > 1f && now - route.MovedAt > StallSeconds;

                    if (stopped && Vector3.Distance(him.Center, route.End) > EndNear)
                    {
                        LetGo(him);
                        return GiveUp(scoutmaster, pursuit,
                            $"stuck on it {Vector3.Distance(him.Center, route.End):0.0} m from its end");
                    }

                    if (him.data.isRopeClimbing)
                    {
                        // along is 0..1, where up is down on a rope's own spline
                        float toGo = route.EndPercent - him.data.ropePercent;
                        // a stall only gets this far within 2.5 m of the end, since a stall
                        // further off has already been given up on. Here it counts as being at the
                        // end, as does being within 0.02 of its percent
                        if (stopped || Mathf.Abs(toGo) < 0.02f)
                        {
                            Note($"is at the rope's end at {him.Center:F1}");
                            OffTheTop(him, target, route);
                            return true;
                        }
                        // up is down on a rope's own spline, so the input is the opposite sign of
                        // what is left to go. With the end at 0.2 and him at 0.6, toGo is -0.4 and
                        // he is given +UpMult
                        him.input.movementInput = new Vector2(0f, -Mathf.Sign(toGo) * route.Rope.climbingAPI.UpMult(him.data.ropePercent));
                    }
                    else if (him.data.isVineClimbing)
                    {
                        float toGo = route.EndPercent - him.data.vinePercent;
                        if (stopped || Mathf.Abs(toGo) < 0.02f)
                        {
                            Note($"is at the vine's end at {him.Center:F1}");
                            OffTheTop(him, target, route);
                            return true;
                        }
                        vineInput[him] = Mathf.Sign(toGo);
                    }
                    return true;

                default:
                    // within 4.2 m he has got to them. He is already off the way, so it is cleared
                    // without letting go
                    if (Vector3.Distance(him.Center, target.Center) < 4.2f)
                    {
                        Note($"is at {target.characterName} ({him.Center:F1})");
                        Reached++;
                        pursuit.Route = null;
                        pursuit.Best = float.MaxValue; pursuit.BetterAt = now;
                        return false;
                    }

                    // just off the top, and not climbing: for a moment he reaches for a wall above
                    if (route.ReachUntil > 0f && !him.data.isClimbing)
                    {
                        if (now < route.ReachUntil)
                        {
                            if (ReachForTheWall(him, target)) { Note($"takes hold of the wall above at {him.Center:F1}"); route.ReachUntil = 0f; }
                            return true;
                        }
                        Note($"finds no wall above in reach (at {him.Center:F1})");
                        route.ReachUntil = 0f;
                    }

                    // he has a short while to get to them off it
                    if (now - route.LegBegan > OffSeconds)
                    {
                        Note($"did not get to {target.characterName} off the {route.Way} in {OffSeconds:0} s " +
                             $"(at {him.Center:F1}, climbing {him.data.isClimbing})");
                        pursuit.Route = null;
                        pursuit.Best = float.MaxValue; pursuit.BetterAt = now;
                        return false;
                    }

                    // and is headed at their head meanwhile
                    Go(scoutmaster, him, target.Head);
                    return true;
            }
        }

        // letting go is also removing the input that moves him, or he keeps climbing the rope away
        private static void LetGo(Character him)
        {
            vineInput.Remove(him);
            if (him.data.isRopeClimbing) { him.refs.ropeHandling.Stop(); }
            if (him.data.isVineClimbing) { him.refs.vineClimbing.Stop(); }
        }

        private static void OffTheTop(Character him, Character target, Route route)
        {
            LetGo(him);
            NextLeg(route, Leg.Off);

            // and for a moment he reaches for a wall above
            route.ReachUntil = Time.time + ReachSeconds;
        }

        // the holds above him, at their feet and then their head, tried only while their feet are
        // within reach
        private static bool ReachForTheWall(Character him, Character target)
        {
            // tried only when their feet are no more than 2.6 m above his centre
            if (Feet(target).y - him.Center.y > ReachForWall) { return false; }
            foreach (var hold in new[] { Feet(target), target.Head })
            {
                var into = hold - him.Center;
                // only holds more than 0.5 m above him, and the head is not tried once the feet
                // have started a climb
                if (into.y > 0.5f && !him.data.isClimbing)
                {
                    him.refs.climbing.TryToStartWallClimb(true, into.normalized, true,
                    Mathf.Min(into.magnitude, ReachForWall));
                }
            }
            return him.data.isClimbing;
        }

        private static void Go(Scoutmaster scoutmaster, Character him, Vector3 to)
        {
            // climbing, he climbs towards it rather than walking
            if (him.data.isClimbing)
            {
                scoutmaster.ClimbTowards(to, 1f);

                // and lets go when it lies below him with nothing in between
                if (to.y < him.Center.y - 0.5f
                && HelperFunctions.LineCheck(him.Center, to, HelperFunctions.LayerType.Terrain, 0f, QueryTriggerInteraction.Ignore).transform == null)
                {
                    him.refs.climbing.StopClimbing();
                }
                return;
            }
            scoutmaster.WalkTowards(to, 1f);
            // sprinting only while more than 4 m off
            him.input.sprintIsPressed = Vector3.Distance(him.Center, to) > 4f;
        }

        /// <summary>
        /// the ground within 2.5 m under the centre, or a metre below the centre when there is none
        /// </summary>
        private static Vector3 Feet(Character scout) =>
            Physics.Raycast(scout.Center, Vector3.down, out var hit, 2.5f, HelperFunctions.terrainMapMask)
                ? hit.point : scout.Center + Vector3.down;

        // a search for the cheapest way up among the ropes and vines near the target
        private class Search
        {
            public float now;
            public Character him;
            public Vector3 aim;
            public Vector3 feet;
            public Pursuit pursuit;
            public List<string> turnedDown;
            public float cheapest;
            public Route best;

            internal bool Expired((Vector3 Start, float Until) g)
            {
                return g.Until < now;
            }

            internal void Consider(Way way, Rope rope, JungleVine vine, IReadOnlyList<Vector3> points, IReadOnlyList<float> percents)
            {
                // the rope's or vine's transform is passed to OverGround so that its own parts are
                // not taken for ground
                var ends = rope != null ? rope.transform : vine != null ? vine.transform : null;

                // the end he takes hold at, and the end near them
                int low = -1, high = -1;
                float lowBy = float.MaxValue, highBy = float.MaxValue;
                for (int i = 0; i < points.Count; i++)
                {
                    var p = points[i];
                    float from = Vector3.Distance(him.Center, p);

                    // the nearest point to him that hangs over the ground and within his reach
                    float overGround = OverGround(p, ends);
                    // the low end is the nearest point within 80 m that hangs between 0.6 and 2.4
                    // m over the ground: off the ground, but still in his reach
                    if (from < WayFar && from < lowBy && overGround > HangsOver && overGround < ReachUp)
                    {
                        low = i;
                        lowBy = from;
                    }
                    float across = Vector3.Distance(p, aim);
                    // the high end is the highest point within 5 m of the aim and no more than 1.5
                    // m below their feet
                    if (p.y > feet.y - EndUnderFeet && across < NearScout && (high < 0 || p.y > points[high].y))
                    {
                        high = i;
                        highBy = across;
                    }
                }

                // the high end must be at least 1.5 m above the low end, and a low end within 2 m
                // of one given up on is turned down
                if (low < 0 || high < 0 || points[high].y < points[low].y + AboveHim || Tried(pursuit, points[low]))
                {
                    turnedDown.Add($"{way}: {(low < 0 ? "no low end in his reach" : high < 0 ? "no end near them" : points[high].y < points[low].y + AboveHim ? "its end no higher" : "given up lately")}");
                    return;
                }

                // what it costs: the way to it, what it climbs, and what is left at the end of it
                float climb = 0f;
                // the climb is the sum of the gaps between points from one end to the other. For
                // ends at 2 and 5 that is three gaps
                for (int i = Mathf.Min(low, high); i < Mathf.Max(low, high); i++) { climb += Vector3.Distance(points[i], points[i + 1]); }
                // with 10 m to the low end, a 6 m climb and 2 m from the top to the aim, the cost
                // is 18
                float cost = lowBy + climb + highBy;
                if (cost >= cheapest) { return; }

                cheapest = cost;

                // where its end is, read off the same spline he then climbs with
                float endPercent = rope != null ? NearestPercent(rope, points[high]) : percents[high];
                best = new Route { Way = way, Rope = rope, Vine = vine, Start = points[low], End = points[high], EndPercent = endPercent };
            }
        }
        private static Route Plan(Character him, Character target, Pursuit pursuit, out string looked)
        {
            var search = new Search();
            search.him = him;
            search.pursuit = pursuit;
            search.turnedDown = new();
            search.now = Time.time;

            // ways given up on a while ago may be tried again
            search.pursuit.GivenUp.RemoveAll(search.Expired);

            // where he would most like to end up, and how close to it a way has to end
            search.feet = Feet(target);
            search.aim = search.feet + Vector3.up;
            search.best = null;
            search.cheapest = float.MaxValue;

            // every rope, though one miles from either of them is not worth the trip
            foreach (var rope in Object.FindObjectsByType<Rope>(FindObjectsSortMode.None))
            {
                if (rope == null || rope.attachmenState != Rope.ATTACHMENT.IN || !rope.isClimbable || rope.climbingAPI == null) { continue; }
                var segments = rope.GetRopeSegments();
                if (segments == null || segments.Count < 3) { continue; }
                if (Vector3.Distance(segments[0].position, target.Center) > WayFar) { continue; }

                // sorted by index so that neighbouring points are neighbours along the rope. It
                // takes three hanging segments to have two ends and a middle
                var holds = segments.Where(s => s != null && Hangs(s)).OrderBy(SegmentIndex).ToList();
                if (holds.Count < 3) { continue; }
                search.Consider(Way.Rope, rope, null, holds.Select(s => s.position).ToList(),
                holds.Select(s => rope.climbingAPI.GetPercentFromSegmentIndex(Mathf.Clamp(SegmentIndex(s), 0, rope.SegmentCount - 1))).ToList());
            }

            // every vine, by the points along it it is climbed at
            foreach (var vine in Object.FindObjectsByType<JungleVine>(FindObjectsSortMode.None))
            {
                if (vine == null || vine.GetComponent<PhotonView>() == null) { continue; }
                if (Vector3.Distance(vine.Center(), target.Center) > WayFar) { continue; }

                var percents = new List<float>();
                // 49 points, 0.02 to 0.98. The bound is a little over 0.98 so the last one
                // survives float steps, and the very ends are never sampled
                for (float p = 0.02f; p <= 0.981f; p += 0.02f) { percents.Add(p); }
                search.Consider(Way.Vine, null, vine, percents.Select(p => vine.GetPosition(p)).ToList(), percents);
            }

            // higher ground: spots around them, a little above their feet, with room to stand and a clear
            // line to them
            int highSpots = 0;
            // four rings of 16 directions 22.5° apart, 64 probes in all, each cast from 14 m above
            // down to 4 m below their centre
            foreach (float across in DropAcross)
            {
                for (int i = 0; i < 16; i++)
                {
                    var outward = Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward;
                    if (!Physics.Raycast(target.Center + outward * across + Vector3.up * 14f,
                    Vector3.down, out var hit, 18f, HelperFunctions.terrainMapMask)) { continue; }
                    // a normal with y under 0.6 is ground steeper than about 53° and is no place
                    // to stand
                    if (hit.normal.y < 0.6f) { continue; }

                    float above = hit.point.y - search.feet.y;
                    // only ground from 1 to 12 m above their feet counts
                    if (above < DropLeast || above > DropMost || Tried(search.pursuit, hit.point)) { continue; }

                    // a spot with no room to stand, and one with no line to them, are no use
                    if (Physics.CheckSphere(hit.point + Vector3.up, 0.4f, HelperFunctions.terrainMapMask)) { continue; }
                    if (HelperFunctions.LineCheck(hit.point + Vector3.up * 1.2f, target.Center,
                    HelperFunctions.LayerType.Terrain, 0f, QueryTriggerInteraction.Ignore).transform != null) { continue; }

                    highSpots++;
                    // the 5 m extra is charged to higher ground only, for example 20 m away plus 3
                    // up plus 5 comes to 28. It is weighed against the ropes and vines through the
                    // same cheapest
                    float cost = Vector3.Distance(search.him.Center, hit.point) + above + GroundExtra;
                    if (cost < search.cheapest) { search.cheapest = cost; search.best = new Route { Way = Way.HighGround, Start = hit.point, End = hit.point }; }
                }
            }

            // timers start when the plan is made. Leg starts as ToIt, the enum's first member
            if (search.best != null) { search.best.LegBegan = search.now; search.best.BetterAt = search.now; }
            looked = $"{(search.turnedDown.Count > 0 ? string.Join(", ", search.turnedDown) : "no rope or vine near")}; higher ground: {highSpots} spot(s)";
            return search.best;
        }

        #endregion

        #region patches

        // every frame of his chase: a way he is on is steered, and when he has been stuck too long a new
        // way is looked for
        [HarmonyPatch(typeof(Scoutmaster), nameof(Scoutmaster.Chase))]
        private static class FindsAWay
        {
            /// <summary>
            /// false skips the game's own Chase for this frame, and true lets it run
            /// </summary>
            private static bool Prefix(Scoutmaster __instance)
            {
                Character me = __instance.character;
                Character target = __instance.currentTarget;

                // only the one who owns him steers him
                if (!On || me == null || target == null || __instance.view == null || !__instance.view.IsMine)
                {
                    return true;
                }

                var pursuit = For(__instance, target);
                pursuit.Steered = Time.time;

                // while the target has just stood on him, he faces them and steps back
                if (me.data.lastStoodOnPlayer == target && me.data.sinceStandOnPlayer < 0.25f)
                {
                    __instance.LookAt(target.Head);
                    me.input.movementInput = new Vector2(0f, -1f);
                    return false;
                }

                // after 30 s without seeing them, the game's own chase takes over with no way held
                if (__instance.sinceSeenTarget > 30f)
                {
                    Drop(__instance, pursuit);
                    return true;
                }

                // a way being taken, or worked out just now
                if (pursuit.Route != null && Steer(__instance, me, target, pursuit))
                {
                    return false;
                }

                // progress is getting nearer to them, or them moving off somewhere else
                float distance = Vector3.Distance(me.Center, target.Center);
                // them moving more than 3 m from where they were last measured also resets the
                // timer
                if (distance < pursuit.Best - Progress || Vector3.Distance(target.Center, pursuit.TargetAt) > 3f)
                {
                    pursuit.Best = distance;
                    pursuit.BetterAt = Time.time;
                    pursuit.TargetAt = target.Center;
                }

                bool under = me.data.isGrounded && !me.data.isClimbing
                && HelperFunctions.FlatDistance(me.Center, target.Center) < UnderAcross
                && target.Center.y - me.Center.y > UnderBelow;

                float stuck = Time.time - pursuit.BetterAt;
                // he must be at least 3.2 m off with them at least 1.5 m above, and stuck for 6 s,
                // or for 1.5 s when right under them
                bool ready = distance >= GrabRange && target.Center.y - me.Center.y >= 1.5f && Time.time >= pursuit.NextPlan
                    && (stuck > StuckSeconds || (under && stuck > UnderSeconds));
                if (!ready) { return true; }

                // set before planning, so a search that finds nothing also waits 2 s
                pursuit.NextPlan = Time.time + PlanEvery;
                pursuit.Route = Plan(me, target, pursuit, out string looked);
                if (pursuit.Route == null)
                {
                    Note($"cannot reach {target.characterName} straight ({distance:0.0} m off{(under ? ", right under them" : "")}): no way ({looked})");
                    return true;
                }

                // Taken has one slot for each of the three Way members
                Taken[(int)pursuit.Route.Way]++;
                LastWay = pursuit.Route.Way;
                Note($"cannot reach {target.characterName} straight ({distance:0.0} m off{(under ? ", right under them" : "")}): takes the {pursuit.Route.Way} from {pursuit.Route.Start:F1} to {pursuit.Route.End:F1}");
                // the new way is steered in the same frame it is taken
                return !Steer(__instance, me, target, pursuit);
            }
        }

        // and a way is dropped once his chase has stopped steering it
        [HarmonyPatch(typeof(Scoutmaster), "Update")]
        private static class LeavesAWay
        {
            private static void Postfix(Scoutmaster __instance)
            {
                if (!pursuits.TryGetValue(__instance, out var pursuit) || pursuit.Route == null) { return; }
                // steered within the last half second counts as still being steered
                if (Time.time - pursuit.Steered < 0.5f) { return; }
                Drop(__instance, pursuit);
            }
        }

        // and a bot on a vine climbs by the input this order gives it, rather than whatever the player
        // holds; the rope is driven by its grab, which is the RPC taken in Steer, and nothing else
        [HarmonyPatch(typeof(CharacterVineClimbing), "Update")]
        private static class BotClimbsVines
        {
            private static void Postfix(Character ___character, PhotonView ___view,
             ref float ____currentClimbInput, ref float ___syncC, float ___attachVel)
            {
                // only bots this client owns. The local player's vine climbing is left as it is
                if (___character == null || ___character.IsLocal || !___character.isBot
                    || !___character.data.isVineClimbing || ___view == null || !___view.IsMine)
                {
                    return;
                }

                // replaces what Update set. A bot with no entry gets 0 and hangs still
                ____currentClimbInput = vineInput.TryGetValue(___character, out float wanted) ? wanted : 0f;

                // and his place on it is sent to the others the same way a player's is
                ___syncC += Time.deltaTime;
                // sent every 0.25 s of frame time, and the counter then starts over
                if (___syncC > 0.25f)
                {
                    ___syncC = 0f;
                    ___view.RPC("RPCA_SyncVineClimb", RpcTarget.Others, ___character.data.vinePercent, ___attachVel);
                }
            }
        }

        #endregion
    }
}
