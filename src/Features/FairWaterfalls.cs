using HarmonyLib;
using Photon.Pun;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace UltimateAscent.Features
{
	/// <summary>
	/// Waterfalls that do not trap a scout.
	///
	/// * STREAM: a local scout in a waterfall stream is knocked down briefly and then pushed out
	///   of it. The push goes sideways off the stream's line, or downstream when both sides are
	///   blocked.
	///
	/// * SPLASH: a waterfall pusher throws a local scout standing in it, once per its cooldown,
	///   with its own fall time, sound and shake.
	/// </summary>
	internal static class FairWaterfalls
	{
		/// <summary>
		/// While true, both patches let the game's own code run, and SplashCore does nothing.
		/// </summary>
		internal static bool Off;

		internal const float KnockDownSeconds = 0.5f;

		// A touch after this much time out of the water is a new crossing.
		internal const float NewHitAfter = 0.5f;

		// The speed the push aims for along the way out.
		internal const float WashOutSpeed = 6f;

		// The speed the push aims for down the stream.
		internal const float WashDownSpeed = 2f;

		/// <summary>
		/// Pushes are a clamped speed controller: force = (target speed - current speed along the
		/// way) * PushGain, between 0 and MaxPush. At a target of 6 and a speed of 3 that is 90. At
		/// 2 or less it caps at 120. At 6 or more it is 0, so a push never brakes.
		/// </summary>
		internal const float MaxPush = 120f;
		private const float PushGain = 30f;

		/// <summary>
		/// How far from the pusher's middle a scout is thrown, and how hard.
		/// </summary>
		internal const float SplashReach = 3f;
		internal const float SplashThrow = 250f;

		internal static int Hits; // every knock-down in a stream
		internal static int Throws; // and every throw by a pusher
		internal static int StreamTouches;      // every waterfall-stream touch
		internal static int StreamScoutTouches; // the ones that were a local scout's, Off or not

		// How far ahead a way out is checked.
		private const float WayReach = 1.5f;

		// The radius of the sphere that checks a way out.
		private const float WayWidth = 0.2f;

		// Whether terrain lies in the given direction from the scout.
		private static bool Blocked(Character scout, Vector3 way)
		{
			// Only terrain counts, so other scouts and items never block a way out.
			return Physics.SphereCast(scout.Center + Vector3.up * 0.25f, WayWidth, way, out _, WayReach, HelperFunctions.terrainMapMask);
		}

		/// <summary>
		/// The line a flow lies along, pointing downward, and how far its length runs to either
		/// side of the middle. False where the collider is not a capsule.
		/// </summary>
		internal static bool Line(Collider collider, out Vector3 middle, out Vector3 down, out float half)
		{
			middle = collider.bounds.center;
			down = Vector3.down;
			half = 0f;
			if (collider is not CapsuleCollider capsule)
			{
				return false;
			}
			Transform transform = capsule.transform;
			Vector3 scale = transform.lossyScale;
			middle = transform.TransformPoint(capsule.center);
			// Direction 0, 1 and 2 are the capsule's X, Y and Z axes; the flow runs along that
			// axis.
			down = (capsule.direction == 0 ? transform.right : capsule.direction == 2 ? transform.forward : transform.up).normalized;
			float length = Mathf.Abs(capsule.direction == 0 ? scale.x : capsule.direction == 2 ? scale.z : scale.y);
			float width = capsule.direction == 0 ? Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z))
				: capsule.direction == 2 ? Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y))
				: Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
			// The straight part between the caps. For example, height 10 on an axis scale of 2,
			// with radius 1 on a largest cross scale of 1.5, gives 10*2*0.5 - 1*1.5 = 8.5. It is 0
			// when the caps meet.
			half = Mathf.Max(0f, capsule.height * length * 0.5f - capsule.radius * width);
			// This keeps down.y <= 0 however the capsule is turned.
			if (down.y > 0f)
			{
				down = -down;
			}
			return true;
		}

		/// <summary>
		/// Per scout: the way out the pushes are taking him, and when the water last held him.
		/// </summary>
		private sealed class Wet
		{
			internal Vector3 wayOut;
			internal bool downStream;
			internal float lastInWater = float.NegativeInfinity;
			internal float lastPushed = float.NegativeInfinity;
			internal float lastThrown = float.NegativeInfinity;
		}

		/// <summary>
		/// Entries go with their Character, so nothing has to clear them.
		/// </summary>
		private static readonly ConditionalWeakTable<Character, Wet> wet = new ConditionalWeakTable<Character, Wet>();

		[HarmonyPatch(typeof(WaterfallTrigger), "OnTriggerStay")]
		private static class Stream
		{
			/// <summary>
			/// OnTriggerStay, replaced while the feature is on: a local, living scout is pushed out
			/// of the stream instead.
			/// </summary>
			private static bool Prefix(WaterfallTrigger __instance, Collider other)
			{
				StreamTouches++;
				Character scout = other.GetComponentInParent<Character>();
				// Only the owning client moves its scout; remote copies and dead scouts are never
				// pushed.
				bool local = scout != null && scout.photonView != null && scout.photonView.IsMine && !scout.data.dead;
				if (local)
				{
					StreamScoutTouches++;
				}
				if (Off)
				{
					return true;
				}
				if (local)
				{
					InStream(__instance, scout);
				}
				// While on, the original is skipped for every collider, not only for scouts.
				return false;
			}
		}

		private static void InStream(WaterfallTrigger stream, Character scout)
		{
			Wet state = wet.GetOrCreateValue(scout);
			float now = Time.fixedTime;

			// Several colliders of one scout can report in the same physics step, which shares
			// fixedTime; only the first pushes.
			if (state.lastPushed == now)
			{
				return; // already pushed on this tick
			}
			state.lastPushed = now;
			bool crossing = now - state.lastInWater > NewHitAfter;
			// The knock-down is renewed on a new crossing or once the last fall has run out, so he
			// stays down while in the stream.
			if (crossing || scout.data.fallSeconds <= 0f)
			{
				scout.Fall(KnockDownSeconds, 0f);
				Hits++;
			}
			state.lastInWater = now;
			// On a non-capsule this gives the bounds centre, world down and half 0, so the line is
			// a single point.
			Line(stream.GetComponent<Collider>(), out Vector3 middle, out Vector3 down, out float half);
			// The nearest point on the flow's segment, clamped to within half of the middle.
			Vector3 along = middle + down * Mathf.Clamp(Vector3.Dot(scout.Center - middle, down), -half, half);
			Vector3 across = Vector3.ProjectOnPlane(Vector3.ProjectOnPlane(scout.Center - along, down), Vector3.up);
			Vector3 sideways = Vector3.Cross(Vector3.up, Vector3.ProjectOnPlane(down, Vector3.up));
			// The fallbacks are a direction across the flow when the scout is on its line, then
			// world forward when the flow is vertical.
			Vector3 out_ = across.sqrMagnitude > 1e-4f ? across.normalized : sideways.sqrMagnitude > 1e-4f ? sideways.normalized : Vector3.forward;

			// The way out is picked once per crossing and kept until it is blocked.
			if (crossing || state.wayOut == Vector3.zero || Blocked(scout, state.wayOut))
			{
				state.wayOut = Vector3.up; // when every candidate is blocked
				state.downStream = false;
				// The order is the side he is on, then the other side, then downstream.
				foreach (Vector3 way in new[] { out_, -out_, down })
				{
					if (!Blocked(scout, way))
					{
						state.wayOut = way;
						state.downStream = way == down;
						break;
					}
				}
			}
			Vector3 velocity = scout.data.avarageVelocity;
			Vector3 push = state.wayOut * Mathf.Clamp((WashOutSpeed - Vector3.Dot(velocity, state.wayOut)) * PushGain, 0f, MaxPush);
			if (!state.downStream)
			{
				// A sideways way out also carries the scout down the stream.
				push += down * Mathf.Clamp((WashDownSpeed - Vector3.Dot(velocity, down)) * PushGain, 0f, MaxPush);
			}
			scout.AddForce(push, 1f, 1f);
		}

		/// <summary>
		/// The pusher's own trigger is replaced by a SplashCore on the same object.
		/// </summary>
		[HarmonyPatch(typeof(WaterfallPusher), "OnTriggerEnter")]
		private static class Splash
		{
			private static bool Prefix(WaterfallPusher __instance)
			{
				if (Off)
				{
					return true;
				}
				if (__instance.GetComponent<SplashCore>() == null)
				{
					// Added once; from then on the pusher's own enter logic is skipped and
					// SplashCore's OnTriggerStay throws.
					__instance.gameObject.AddComponent<SplashCore>().pusher = __instance;
				}
				return false;
			}
		}

		/// <summary>
		/// Throws a local scout who stays in the pusher's trigger within reach of its middle, using
		/// the pusher's cooldown, fall time, sound and downward knockback.
		/// </summary>
		internal sealed class SplashCore : MonoBehaviour
		{
			internal WaterfallPusher pusher;

			private void OnTriggerStay(Collider other)
			{
				if (FairWaterfalls.Off || pusher == null)
				{
					return;
				}
				Character scout = other.GetComponentInParent<Character>();
				if (scout == null || !scout.IsLocal || scout.data.dead)
				{
					return;
				}
				Vector3 middle;
				Vector3 down;
				float half;
				FairWaterfalls.Line(pusher.GetComponent<Collider>(), out middle, out down, out half);
				Vector3 offset = scout.Center - middle;
				// Only horizontal distance counts, so height within the column does not matter.
				offset.y = 0f;
				if (offset.magnitude > FairWaterfalls.SplashReach)
				{
					return;
				}
				FairWaterfalls.Wet state = FairWaterfalls.wet.GetOrCreateValue(scout);
				// lastThrown is per scout, so a throw by any pusher starts the cooldown for all of
				// them.
				if (Time.time < state.lastThrown + pusher.cooldown)
				{
					return;
				}
				state.lastThrown = Time.time;

				if (pusher.fallTime > 0f)
				{
					scout.Fall(pusher.fallTime, 0f);
				}
				if (pusher.sfx != null)
				{
					pusher.sfx.Play();
				}
				if (GamefeelHandler.instance != null)
				{
					GamefeelHandler.instance.AddPerlinShake(30f, 0.8f, 20f);
				}

				Vector3 fromPusher = scout.Center - transform.position;
				Vector3 direction = fromPusher.normalized;
				// y is dropped after normalising, so a scout above or below is thrown more weakly.
				// (0.6, 0.8, 0) becomes 0.6 * 250 = 150 sideways.
				direction.y = 0f;
				scout.AddForce(direction * FairWaterfalls.SplashThrow + Vector3.down * pusher.downwardKnockback, 0.7f, 1.3f);
				FairWaterfalls.Throws++;
			}
		}
	}
}
