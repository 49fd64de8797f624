using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features
{
    /// <summary>
    /// Ascent 17: faster, differently hurting traps, shortened warning lines, mimics disguised as ordinary
    /// chests, and Citadel chests that can turn out to be mimics.
    /// </summary>
    internal static class A17_Traps
    {
        // Injury dealt by the saw blades' first blow, by a tower saw per timeout, by a roller and by a spike ball.
        // How far past the trap's bore a shortened warning line may reach.
        internal const float WarningLineReach = 5f;
        private const float SawFirstHit = 0.3f, TowerSawHit = 0.075f, RollerInjury = 0.1f, SpikeBallInjury = 0.6f;

        // How much faster the moving traps run.
        internal const float TrapSpeed = 1.5f;
        private static readonly ConditionalWeakTable<StatusField, GasFlag> gasFields = new ConditionalWeakTable<StatusField, GasFlag>();

        // Ladders (surfaces costing no more stamina than the game's own 0.34) are climbed faster, for more
        // stamina.
        internal const float LadderSpeed = 1.5f;
        internal const float LadderStamina = 0.75f;
        /// <summary>
        /// A surface costing exactly 0.34 still counts as a ladder.
        /// </summary>
        internal const float GameLadderStamina = 0.34f;

        // Share of Citadel chests that are mimics.
        internal const float MimicShare = 0.35f;

        private const float NapberryPace = 1.5f;
        private const float GasCleanupSeconds = 20f;

        private static bool On => Rules.Enabled(17);

        // Whether a status field is a mimic's gas is settled once per field; the conditional weak table
        // holds each flag only while its field lives.
        private sealed class GasFlag { internal bool gas; }

        private static bool IsMimicGas(StatusField field)
        {
            // Settled on first lookup: a TrickLuggage added to the field's object later does not
            // make it gas.
            if (!gasFields.TryGetValue(field, out var flag)) gasFields.Add(field, flag = new GasFlag { gas = field.GetComponent<TrickLuggage>() != null });
            return flag.gas;
        }

        // Drowsiness, and poison and spores, added on every tick inside a mimic's gas.
        internal const float GasDrowsy = 0.05f, GasPoisonSpores = 0.025f;

        internal static bool IsCitadelChest(Luggage luggage)
            => luggage != null && luggage is not RespawnChest && !luggage.CompareTag("ClownLuggage")
               && (luggage.activateOnOpen == null || luggage.activateOnOpen.GetComponent<TrickLuggage>() == null)
               && Map.InCitadelSegment(luggage);

        // Hashed from the run and the chest's view, so every machine gets the same answer and a chest cannot
        // be a mimic to one climber and an honest chest to the next.
        internal static bool IsMimicChest(Luggage luggage)
        {
            // A chest without a view has no shared ID to hash, so it is never a mimic.
            if (luggage.photonView == null) return false;
            unchecked
            {
                var hash = 2166136261u;
                foreach (var ch in Net.RunKey + "/" + luggage.photonView.ViewID) hash = (hash ^ ch) * 16777619u;
                // FNV-1a over the UTF-16 chars of the run key, a slash and the view ID; unchecked
                // lets the multiply wrap. hash % 1000 is 0..999, and MimicShare * 1000 is 350, so
                // residues 0..349 are mimics, 35 of every 100.
                return hash % 1000u < MimicShare * 1000f;
            }
        }

        // The ordinary chest's name and the parts swapped on a mimic.
        private const string PlainChest = "LuggageSmall", BodyName = "luggage", LidName = "Lid", MimicLidMesh = "Mesh";
        private static Mesh plainBody, plainLid;
        private static Material[] plainBodyMaterials, plainLidMaterials;

        internal static bool IsGameMimic(Luggage luggage)
            => luggage != null && luggage.activateOnOpen != null && luggage.activateOnOpen.GetComponent<TrickLuggage>() != null;

        // Finds an ordinary chest once and keeps its meshes and materials.
        private static bool FindPlainChest()
        {
            // Cached once both meshes are found; until then every call searches again.
            if (plainBody != null && plainLid != null) return true;
            foreach (var candidate in Resources.FindObjectsOfTypeAll<Luggage>())
            {
                // Game mimics are skipped so their own look is never taken as the ordinary one.
                if (candidate == null || candidate.name != PlainChest || IsGameMimic(candidate)) continue;
                var body = candidate.transform.Find(BodyName);
                var lid = body != null ? body.Find(LidName) : null;
                var bodyFilter = body != null ? body.GetComponent<MeshFilter>() : null;
                var lidFilter = lid != null ? lid.GetComponent<MeshFilter>() : null;
                if (bodyFilter == null || lidFilter == null || bodyFilter.sharedMesh == null || lidFilter.sharedMesh == null) continue;
                plainBody = bodyFilter.sharedMesh;
                plainBodyMaterials = body.GetComponent<MeshRenderer>().sharedMaterials;
                plainLid = lidFilter.sharedMesh;
                plainLidMaterials = lid.GetComponent<MeshRenderer>().sharedMaterials;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Value is true when the line may be cut and needs a redraw before it shows whole.
        /// </summary>
        private static readonly Dictionary<ArrowShooter, bool> arrowTraps = new Dictionary<ArrowShooter, bool>();
        private static readonly HashSet<Luggage> disguised = new HashSet<Luggage>();
        private static float nextDisguise;

        internal static void Reset()
        {
            disguised.Clear();
            nextDisguise = 0f;
        }

        // Warning lines show their full length for three seconds out of every twenty, on the room's clock
        // when in a room.
        internal const float FullLineEvery = 20f, FullLineSeconds = 3f;

        /// <summary>
        /// The room's clock is shared, so every machine shows full lines together. Clock 47 gives
        /// phase 7, cut; clock 61 gives phase 1, full.
        /// </summary>
        internal static float LinePhase
            => (float)((PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.timeAsDouble) % FullLineEvery);

        internal static bool FullLineNow => LinePhase < FullLineSeconds;

        // Cuts a trap's warning line back to its bore plus WarningLineReach; false when there is no line.
        private static bool Shorten(ArrowShooter trap)
        {
            var drawn = trap.lineRenderer;
            if (drawn == null || drawn.positionCount < 2) return false;
            // The point is kept in the renderer's own space unless it uses world space, so it is
            // brought to world space to compare with trap.pos.
            var tip = drawn.useWorldSpace ? drawn.GetPosition(1) : drawn.transform.TransformPoint(drawn.GetPosition(1));
            var reach = GameFixes.Bore(trap).Item1 + WarningLineReach;
            // Measured along the trap's forward; the 0.001 margin keeps an already cut line from
            // being rewritten each pass. Bore 2 gives a reach of 7.
            if (Vector3.Dot(tip - trap.pos, trap.forward) > reach + 0.001f)
            {
                tip = trap.pos + trap.forward * reach;
                drawn.SetPosition(1, drawn.useWorldSpace ? tip : drawn.transform.InverseTransformPoint(tip));
            }
            // True whenever a line exists, cut or not, so the full line is redrawn when the window
            // opens.
            return true;
        }

        private static bool linesWhole;
        private static float nextLines;

        // Rechecked at most four times a second, or at once when the full-length window opens or closes.
        private static void Lines()
        {
            // With Ascent 17 off, lines count as whole, so any cut line is restored once and then
            // left alone.
            var whole = !On || FullLineNow;
            // A change of phase redraws at once, even inside the quarter-second wait.
            if (whole == linesWhole && Time.time < nextLines) return;
            linesWhole = whole;
            nextLines = Time.time + 0.25f;
            // Iterates a copy because entries are removed or rewritten in the loop; destroyed
            // traps compare equal to null and are dropped.
            foreach (var trap in new List<KeyValuePair<ArrowShooter, bool>>(arrowTraps))
                if (trap.Key == null) arrowTraps.Remove(trap.Key);
                else if (!whole) arrowTraps[trap.Key] = Shorten(trap.Key);
                else if (trap.Value)
                {
                    // Redrawn once, then marked uncut, so whole lines are not redrawn every pass.
                    trap.Key.DrawWarningLine();
                    arrowTraps[trap.Key] = false;
                }
        }
        internal static void Tick()
        {
            if (!Map.Ready) return;
            Lines();
            // Warning lines are checked every tick; the mimic scan only every two seconds, and its
            // timer runs on even with Ascent 17 off.
            if (Time.time < nextDisguise) return;
            nextDisguise = Time.time + 2f;
            if (!On) return;
            foreach (var luggage in Luggage.ALL_LUGGAGE)
                if (luggage != null && !disguised.Contains(luggage) && IsGameMimic(luggage) && Disguise(luggage)) disguised.Add(luggage);
        }

        internal static bool Disguise(Luggage mimic)
        {
            var body = mimic.transform.Find(BodyName);
            // On a mimic the lid mesh sits one level deeper, under Lid/Mesh, than on an ordinary
            // chest.
            var lid = body != null ? body.Find(LidName + "/" + MimicLidMesh) : null;
            var bodyFilter = body != null ? body.GetComponent<MeshFilter>() : null;
            var lidFilter = lid != null ? lid.GetComponent<MeshFilter>() : null;
            if (bodyFilter == null || lidFilter == null || !FindPlainChest())
            {
                Plugin.Log.LogWarning("Ascent 17: a mimic chest could not be made to look ordinary (its parts or the ordinary chest were not found).");
                return false;
            }
            bodyFilter.sharedMesh = plainBody;
            body.GetComponent<MeshRenderer>().sharedMaterials = plainBodyMaterials;
            lidFilter.sharedMesh = plainLid;
            lid.GetComponent<MeshRenderer>().sharedMaterials = plainLidMaterials;
            // The lid is put back at rest, closed.
            lid.localPosition = Vector3.zero;
            lid.localRotation = Quaternion.identity;
            lid.localScale = Vector3.one;
            return true;
        }

        // The first mimic gas found, cloned when a Citadel chest turns out to be a mimic.
        private static GameObject gasTemplate;

        private static GameObject GasTemplate()
        {
            if (gasTemplate != null) return gasTemplate;
            foreach (var trick in Resources.FindObjectsOfTypeAll<TrickLuggage>())
                if (trick != null && trick.statusField != null) return gasTemplate = trick.gameObject;
            return null;
        }

        // The saws' injury fields are protected, so they are overridden by name.
        [HarmonyPatch(typeof(MovingSawBlade), "OnTriggerStay")]
        private static class Saws
        {
            private static void Prefix(MovingSawBlade __instance)
            {
                if (!On) return;
                // A saw with a first blow hits harder with it; a saw without a cooldown hits per timeout instead.
                if (Overrides.Original(__instance, "initial", __instance.initialInjury) > 0f) Overrides.Set(__instance, "initialInjury", SawFirstHit);
                else if (Overrides.Original(__instance, "cooldown", __instance.initialInjuryCooldown) <= 0f)
                    Overrides.Set(__instance, "initialInjury", TowerSawHit * Overrides.Original(__instance, "timeout", __instance.timeout));
            }
        }

        // Rollers spin faster, on the run's clock.
        [HarmonyPatch(typeof(SpikeRoller), "UpdateSpin")]
        private static class FasterRollers
        {
            private static bool Prefix(SpikeRoller __instance)
            {
                if (!On || RunManager.Instance == null) return true;
                var t = RunManager.Instance.TimeSinceRunStarted;
                // The angle is taken from elapsed run time rather than stepped per frame; % 360
                // keeps it bounded. Returning false skips the game's own spin.
                __instance.rb.MoveRotation(Quaternion.Euler(0f, t * TrapSpeed * __instance.spinnerSpeed % 360f, 0f));
                foreach (Transform roller in __instance.roller)
                    roller.localEulerAngles = new Vector3(t * TrapSpeed * __instance._finalRollerSpeed % 360f, 0f, 0f);
                return false;
            }
        }

        // Swinging spike balls swing and spin faster; the authored speeds are put back afterwards.
        [HarmonyPatch]
        private static class FasterSpikeBalls
        {
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(SwingingAxe), "SetAxeRotation");
                yield return AccessTools.Method(typeof(SwingingAxe), "OnCollisionEnter");
            }
            private static void Prefix(SwingingAxe __instance, out float[] __state)
            {
                __state = null;
                if (!On) return;
                // Left null when off, so the finalizer touches nothing; the finalizer runs even if
                // the method throws, so the authored speeds always come back.
                __state = new[] { __instance.swingSpeed, __instance.spikeHeadRotateSpeed };
                __instance.swingSpeed *= TrapSpeed;
                __instance.spikeHeadRotateSpeed *= TrapSpeed;
            }
            private static Exception Finalizer(SwingingAxe __instance, float[] __state, Exception __exception)
            {
                if (__state != null)
                {
                    __instance.swingSpeed = __state[0];
                    __instance.spikeHeadRotateSpeed = __state[1];
                }
                return __exception;
            }
        }

        // While climbing a ladder, its speed and stamina cost are raised; the authored values are put back
        // afterwards.
        [HarmonyPatch]
        private static class WeakerLadders
        {
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(CharacterClimbing), "Update");
                yield return AccessTools.Method(typeof(CharacterClimbing), "FixedUpdate");
            }
            private static void Prefix(CharacterClimbing __instance, out LadderValues __state)
            {
                __state = null;
                var ladder = __instance.character != null ? __instance.character.data.climbMod : null;
                // Only surfaces costing at most 0.34 stamina count; they get a flat 1.5 speed and
                // 0.75 stamina whatever they were authored with.
                if (!On || ladder == null || ladder.staminaUsageMultiplier > GameLadderStamina) return;
                __state = new LadderValues { ladder = ladder, speed = ladder.speedMultiplier, stamina = ladder.staminaUsageMultiplier };
                ladder.speedMultiplier = LadderSpeed;
                ladder.staminaUsageMultiplier = LadderStamina;
            }
            private static Exception Finalizer(LadderValues __state, Exception __exception)
            {
                if (__state != null && __state.ladder != null)
                {
                    __state.ladder.speedMultiplier = __state.speed;
                    __state.ladder.staminaUsageMultiplier = __state.stamina;
                }
                return __exception;
            }
        }
        private sealed class LadderValues { internal ClimbModifierSurface ladder; internal float speed, stamina; }

        [HarmonyPatch(typeof(MovingSawBlade), "Update")]
        private static class FasterSaws
        {
            // Moving saws travel a longer path and oscillate faster.
            private static void Prefix(MovingSawBlade __instance)
            {
                if (!On) return;
                // Set from Overrides.Original rather than the field itself. A path of 10 becomes
                // 15.
                Overrides.Set(__instance, "pathLength", Overrides.Original(__instance, "pathLength", __instance.pathLength) * TrapSpeed);
                Overrides.Set(__instance, "sawOscillateSpeed", Overrides.Original(__instance, "oscillate", __instance.sawOscillateSpeed) * TrapSpeed);
            }
        }

        [HarmonyPatch(typeof(SpikeTrap), "SpikeTrapRPC")]
        private static class QuickerPlates
        {
            // Spike plates wait less and get ready sooner.
            private static void Prefix(SpikeTrap __instance)
            {
                if (!On) return;
                // Dividing shortens the waits: a 3-second wait becomes 2.
                Overrides.Set(__instance, "spikeWaitTime", Overrides.Original(__instance, "wait", __instance.spikeWaitTime) / TrapSpeed);
                Overrides.Set(__instance, "readyTweenTime", Overrides.Original(__instance, "ready", __instance.readyTweenTime) / TrapSpeed);
            }
        }

        [HarmonyPatch(typeof(SpikeRoller), "OnCollisionEnter")]
        private static class Rollers { private static void Prefix(SpikeRoller __instance) { if (On) Overrides.Set(__instance, "injury", RollerInjury); } }

        [HarmonyPatch(typeof(SwingingAxe), "OnCollisionEnter")]
        private static class SpikeBalls { private static void Prefix(SwingingAxe __instance) { if (On) Overrides.Set(__instance, "maxInjury", SpikeBallInjury); } }

        // Inside a mimic's gas, the local climber gets drowsiness, poison and spores on every tick.
        [HarmonyPatch(typeof(StatusField), "TickStatus")]
        private static class MimicGas
        {
            private static bool Prefix(StatusField __instance)
            {
                // Fields that are not mimic gas, not tick based, or with no local climber run the
                // game's own tick.
                if (!On || !__instance.tickBased || Character.localCharacter == null || !IsMimicGas(__instance)) return true;
                __instance.tick += Time.deltaTime;
                if (__instance.tick >= __instance.timeBetweenTicks)
                {
                    // Any time past the threshold is dropped, not carried into the next tick.
                    __instance.tick = 0f;
                    var afflictions = Character.localCharacter.refs.afflictions;
                    afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy, A15_StrongerAilments.Raw(CharacterAfflictions.STATUSTYPE.Drowsy, GasDrowsy), false, true, true, false);
                    afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, A15_StrongerAilments.Raw(CharacterAfflictions.STATUSTYPE.Poison, GasPoisonSpores), false, true, true, false);
                    afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Spores, A15_StrongerAilments.Raw(CharacterAfflictions.STATUSTYPE.Spores, GasPoisonSpores), false, true, true, false);
                }
                // Skips the game's own tick, so only these three amounts apply.
                return false;
            }
        }

        [HarmonyPatch(typeof(ArrowShooter), "OnEnable")]
        private static class KnownArrowTraps { private static void Postfix(ArrowShooter __instance) { if (!arrowTraps.ContainsKey(__instance)) arrowTraps[__instance] = false; } }

        [HarmonyPatch(typeof(Luggage), "OpenLuggageRPC")]
        private static class CitadelMimics
        {
            /// <summary>
            /// True only when the chest was not already open, so gas is released on the first
            /// opening only.
            /// </summary>
            private static void Prefix(Luggage __instance, out bool __state) => __state = __instance.state != Luggage.LuggageState.Opened;

            // A Citadel chest rolled as a mimic releases a copy of the mimic gas when it is first opened.
            private static void Postfix(Luggage __instance, bool spawnItems, bool __state)
            {
                if (!On || !__state || !spawnItems || !Rules.Hazard(RunSettings.SETTINGTYPE.Hazard_Mimic) || !IsCitadelChest(__instance) || !IsMimicChest(__instance)) return;
                var gas = GasTemplate();
                if (gas == null) { Plugin.Log.LogWarning("Ascent 17: no mimic gas found to release from a Citadel chest."); return; }
                // Object.Instantiate spawns on this machine only; the shared mimic roll lets every
                // machine spawn its own puff, half a unit above the chest, gone after twenty
                // seconds.
                var puff = UnityEngine.Object.Instantiate(gas, __instance.transform.position + Vector3.up * 0.5f, __instance.transform.rotation);
                // The template may be inactive, so the copy is switched on.
                puff.SetActive(true);
                UnityEngine.Object.Destroy(puff, GasCleanupSeconds);
                Plugin.Debug("Ascent 17: a Citadel chest was a mimic.");
            }
        }

        [HarmonyPatch(typeof(OrbThatMakesYouSleepy), "LateUpdate")]
        private static class NapberryPulse
        {
            private static void Prefix(OrbThatMakesYouSleepy __instance) { if (On) Overrides.Set(__instance, "animSpeed", NapberryPace); }
        }
    }
}
