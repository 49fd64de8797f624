using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UltimateAscent.Features;

/// <summary>
/// Seeks out a player while they are on the beach, and only up to that.
/// </summary>
internal sealed class BeachCrab : Mob
{
    // When the current pursuit began.
    private float chaseSince;
    // True turns it deliberately unaware: no targeting, no range checks, standing still.
    internal bool Unaware;
    internal bool Still;

    // The waypoint it last stopped at, and whether it has got there at least once. It waits there
    // until picked again.
    private Vector3 reached;
    private bool hasReached;
    private float restUntil;
    private float nextMapCheck;

    // If the physics ever put the body in the ground (a hard shove off the beach landing it on the
    // sand rather than the water), set it back at its spot. Vanilla mobs are handled almost
    // entirely client side, so one driven on the host alone sits wherever the collision put it and
    // is never fixed; the huge broken head offset it produces is what one player saw as a second
    // crab hiding under the sand. Checked every couple of seconds, only where the beach stops it
    // and only where there is actually no island above it.
    private void PutBackIfUnderMap()
    {
        // Only the client that owns the view moves the body back; every other client returns here
        // and keeps the synced position.
        if (!photonView.IsMine)
        {
            return;
        }
        // A grabbed crab is held, not under the map; and a crab that has been cooked is a leg
        // sitting where it was picked up, which is where it belongs. Both were being put back to
        // their spawn.
        if (_mobItem != null && _mobItem.itemState != ItemState.Ground)
        {
            return;
        }
        // Below its own waypoint is where it legitimately is, and without this the landmark below
        // it turns a patrol into a gallop back to the start: a crab leaves it, stops when it
        // arrives, and is snatched back a couple of seconds later.
        if (!NewMobs.UnderTheMap(transform.position, Vector3.up, true) || NewMobs.UnderTheMap(startPos))
        {
            return;
        }

        Plugin.Log.LogWarning(string.Format(
            "New mobs: a crab was under the map at {0:F1}; put back at its spot.",
            transform.position));
        NewMobs.PutBack++;
        // The velocity is cleared first, so the fall that sank it does not carry on from the spot
        // it is moved to.
        rig.linearVelocity = Vector3.zero;
        // It is placed 0.1 above its start rather than on it, so it lands on the ground instead of
        // starting inside it.
        rig.position = startPos + Vector3.up * 0.1f;
        // The transform is set to match straight away, so the rest of this frame reads the new
        // spot.
        transform.position = rig.position;
    }

    public override void Update()
    {
        if (Time.time >= nextMapCheck)
        {
            // This check runs at most once every two seconds, not every frame.
            nextMapCheck = Time.time + 2f;
            PutBackIfUnderMap();
        }

        // It waits where it stops until tapped again: without this, arriving on a patrol waypoint
        // clears the movement target and it drifts back along the slope until something happens.
        bool patrolling = targetChar == null && !forceNoMovement && !sleeping
            && mobState == MobState.Patrol;
        // An arrival only counts for the waypoint that was reached. A new patrolPos makes this
        // false until the crab is within 0.4 of it on the flat.
        bool arrived = hasReached && patrolPos == reached;
        if (patrolling && !arrived && Goats.Flat(transform.position, patrolPos) < Crabs.ArriveDistance)
        {
            reached = patrolPos;
            hasReached = arrived = true;
            // Each stop lasts 0.4 to 1.6 seconds.
            restUntil = Time.time + Random.Range(Crabs.MinRest, Crabs.MaxRest);
        }

        bool resting = patrolling && arrived;
        Resting = resting;
        // For example, with 0.5 s of rest left, the timer is held at 0.6 s or more. Once restUntil
        // has passed, it is zeroed so that base picks the next behaviour at once.
        if (resting)
        {
            // base.UpdateMobState rolls for a new behaviour the instant this reaches zero, so the
            // rest has to be kept alive or the moment it ends just picks another behaviour below.
            untilNextPatrolPos = Time.time < restUntil
                ? Mathf.Max(untilNextPatrolPos, restUntil - Time.time + 0.1f)
                : 0f;
        }

        // The last meter of a straight move is animation catching up with transform.position, and
        // on a slope the creep reads as the crab skating.
        movementSpeed = Still || Resting ? 0f : Crabs.Speed;

        // This runs last, so base sees this frame's movementSpeed and patrol timer.
        base.Update();
    }

    internal Character Target => targetChar;
    /// <summary>
    /// With no target, this reads zero rather than the time since an old chase.
    /// </summary>
    internal float ChasingFor => targetChar != null ? Time.time - chaseSince : 0f;
    internal bool Striking => attacking;

    // True while it has stopped somewhere to wait.
    internal bool Resting { get; private set; }

    /// <summary>
    /// Runs wherever the mob AI runs, and only ever on the host, so everyone picks the same one.
    /// </summary>
    internal void ChooseTarget()
    {
        // Swinging at someone it has cornered is not time to pick again.
        if (attacking && targetChar != null)
        {
            return;
        }

        if (Unaware)
        {
            targetChar = null;
            return;
        }

        Character forced = forcedCharacterTarget;
        if (forced != null)
        {
            // A forced target overrides the search. An unfit forced target leaves it with no
            // target rather than falling back to picking one.
            targetChar = Fit(forced) ? forced : null;
            return;
        }

        Character current = targetChar;
        // A fit target still on the beach is kept for at least 6 s. After that it is kept only
        // while still within Near.
        if (current != null && Fit(current) && Crabs.OnBeach(current.Center))
        {
            // After a while it looks elsewhere for a change. The old rule - only off the beach -
            // kept it on one beachcomber who never moved, walking them around the same stretch
            // indefinitely while the rest of the party got nothing.
            if (Time.time - chaseSince < Crabs.MinChaseSeconds || Near(current))
            {
                return;
            }
        }

        // The same healthy, conscious beachcomber may only be taken up from a couple of meters
        // away, and one it can see, so somebody far from the beach cannot get marked before they
        // have done anything.
        List<Character> candidates = Character.AllCharacters
            .Where((Character c) => Fit(c) && Near(c) && Crabs.OnBeach(c.Center) && Sees(c))
            .ToList();
        // With no candidates this is null, which drops the current target.
        Character pick = candidates.Count > 0 ? candidates[Random.Range(0, candidates.Count)] : null;
        // chaseSince restarts only when the target actually changes.
        if (pick != targetChar)
        {
            targetChar = pick;
            chaseSince = Time.time;
        }
    }

    /// <summary>A healthy, conscious, steady-footed member of the party.</summary>
    private static bool Fit(Character scout)
    {
        // The null test comes first, because scout.data is read after it.
        return scout != null && !scout.data.dead && scout.data.fullyConscious
            && Crabs.UpLongEnough(scout);
    }

    /// <summary>
    /// Within bumping distance, at the level it is actually standing: a beachcomber high on a
    /// cliff above its platform used to count.
    /// </summary>
    private bool Near(Character scout)
    {
        // This point is 0.9 below Center and stands for their feet. They count if it is within 2
        // on the flat and 1.5 vertically. A Center 2.0 above the crab gives 1.1, which counts.
        Vector3 c = scout.Center + Vector3.down * 0.9f;
        return Goats.Flat(c, transform.position) <= Crabs.NoticeDistance
            && Mathf.Abs(c.y - transform.position.y) <= 1.5f;
    }

    /// <summary>Nothing solid in the way, which is what seeing someone is.</summary>
    private bool Sees(Character scout)
    {
        // Head height and theirs, against the map, ignoring triggers.
        Vector3 from = transform.position + Vector3.up * 0.2f;
        // The ray starts 0.2 above the crab's position. Any terrain hit means it cannot see them.
        return HelperFunctions.LineCheck(from, scout.Center, HelperFunctions.LayerType.TerrainMap, 0f,
            QueryTriggerInteraction.Ignore).transform == null;
    }

    public override void InflictAttack(Character character)
    {
        // Someone who is not back on their feet yet, or has only just risen, does not get
        // rammed on the way back up.
        if (character != null && !Crabs.UpLongEnough(character))
        {
            // This returns before the pinch sound and claw animation as well, so a player who has
            // not risen gets no snap either.
            return;
        }

        // No second shove: on a synced crab this runs on every client and ejected them four times.
        CrabLook look = GetComponent<CrabLook>();
        if (look != null)
        {
            look.Pinched(character);
        }
        // Pinched runs on every client, but the impulse is applied only on the client that owns
        // the bitten character, so each bite lands once.
        if (character == null || !character.IsLocal || character.data.dead)
        {
            return;
        }

        // The coroutine is started on the character rather than the crab, so disabling or
        // destroying the crab does not stop it.
        character.StartCoroutine(Crabs.PinchLands(
            character, mesh.forward, transform.position));
    }
}
