/*
 * On the item owner's machine, each physics step a grounded item moving faster than
 * StoneItem.BreakSpeed tests the path it covered since the previous step against snakes, and the
 * snake struck is handed the item.
 */
using Photon.Pun;
using UnityEngine;
using UltimateAscent.Core;

namespace UltimateAscent.Features
{
    internal sealed class StoneFlight : MonoBehaviour
    {
        private Item item;
        private Vector3 last;
        private bool flying;

        private void Awake()
        {
            item = GetComponent<Item>();
        }

        private void FixedUpdate()
        {
            // Squared speed is compared with BreakSpeed squared, which avoids a square root; any
            // failed check clears flying, so the next fast step starts a fresh path.
            if (item == null || item.rig == null || item.photonView == null || !item.photonView.IsMine || item.itemState != ItemState.Ground || item.rig.linearVelocity.sqrMagnitude <= StoneItem.BreakSpeed * StoneItem.BreakSpeed)
            {
                flying = false;
                return;
            }

            Vector3 now = item.rig.position;
            // The first fast step has no stored position, so the previous one is estimated by
            // stepping back one fixed step along the velocity.
            Vector3 before = flying ? last : now - item.rig.linearVelocity * Time.fixedDeltaTime;
            last = now;
            flying = true;

            Snake snake = Snakes.StruckBetween(before, now);
            if (snake != null)
            {
                // After a hit, the next fast step estimates its start again instead of reusing the
                // position from before the hit.
                flying = false;
                snake.StruckBy(item);
            }
        }
    }
}
