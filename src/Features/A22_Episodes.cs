using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Peak.Afflictions;
using Photon.Pun;
using UltimateAscent.Core;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace UltimateAscent.Features
{
    /// <summary>
    /// Episodes that the local player's ailments set off.
    ///
    /// Spores numb the holder, and a few seconds later they burst. The burst knocks down and
    /// pushes away whoever is near, and it gives them a few spores too. Heavy cold knocks its
    /// holder over, makes them shiver, and slows their walking and climbing. Heat brings on
    /// dizziness: the view goes dark and sways, and stamina returns more slowly. Poison can make
    /// a bite of food fail. The holder then stands still, bent over, and a stomach sound plays.
    /// </summary>
    internal static class A22_Episodes
    {
        // The bursting
        internal const float FullBarEvery = 30f;
        internal const float Threshold = 0.1f;
        internal const float NumbSeconds = 20f;
        internal const float BurstDelay = 3f;
        internal const float BurstRange = 5f;
        private const float BurstPush = 600f;
        internal const float BurstKnockdown = 1f;
        internal const float BurstSpores = 0.05f;

        // the game's spore explosion effect, cloned once for the burst
        private const string BurstLook = "VFX_SporeExploExploEdibleSpawn_NoKnockback";

        // the hop given to the one who bursts
        private const float BurstToss = 50f;

        // The cold
        internal const float ColdFrom = 0.7f;
        internal const float ColdKnockdown = 5f;
        private const float ShiverEvery = 0.07f;
        private const float ShiverForce = 2.5f;
        private const float LandingAtMost = 1.5f;

        // The dizziness: a few seconds of it, fading in and out, with stamina regained at half rate.
        internal const float DizzySeconds = 6f;
        internal const float DizzyFade = 1.5f;
        internal const float DizzyRegen = 0.5f;

        // What it does to the view: a dark overlay, lighter in the middle, and a slow sway of the camera.
        private const float DizzyDarkMiddle = 0.6f;
        private const float DizzyDarkEdge = 0.97f;
        private const float DizzyRoll = 4f;
        private const float DizzyYaw = 2f;
        private const float DizzyPitch = 1.5f;

        // The berries
        internal const float NauseaSeconds = 3f;
        internal const float NauseaFullAt = 0.5f;

        private const string NauseaResource = "UltimateAscent.Nausea_stomach.wav";
        private const float NauseaVolume = 0.6f;

        private const string BurstMessage = "a22-spore-burst";   // sporeOrigin (Vector3), sourceView (int)
        private const string NauseaMessage = "a22-nausea";       // view

        private static float sporesReady;
        private static float coldReady;
        private static SFX_Instance stomach;
        private static bool stomachFailed;
        private static GameObject burstTemplate;

        private static GameObject dizzyCanvas;
        private static RawImage dizzyOverlay;

        // counters
        internal static int Bursts;
        internal static int Nauseas;
        internal static int StomachsHeard;
        internal static int ColdKnockdowns;
        internal static int Dizzies;
        internal static float Darkness;

        // shared by the two things that decide a nauseous bite
        private static Item rolledFor;
        private static float rolledAt;
        private static bool rolledSick;

        private static bool On => Rules.Enabled(22);


        internal static void Reset()
        {
            sporesReady = coldReady = 0f;
            // -100 puts every timer well in the past, so no episode, nausea or shiver reads as
            // running at the start.
            dizzyStarted = nauseaUntil = shiverUntil = -100f;
            bentOver.Clear();
        }

        internal static void Listen()
        {
            Net.Handle(BurstMessage, args =>
            {
                // Messages with missing or wrongly typed arguments are ignored.
                if (args.Length > 1 && args[0] is Vector3 at && args[1] is int source) Burst(at, source);
            });
            Net.Handle(NauseaMessage, args =>
            {
                if (args.Length >= 1 && args[0] is int view) Nausea(view);
            });
        }

        internal static void Tick()
        {
            Character local = Character.localCharacter;
            // This runs before the checks below, so an overlay still showing is hidden once the
            // rule is off or the player dies or passes out.
            DarkenView(local);   // the wearing off runs whatever the ailment is doing now
            if (!On || local == null || local.data.dead || local.data.fullyPassedOut || !Map.Ready) return;
            CharacterAfflictions afflictions = local.refs.afflictions;
            float dt = Time.deltaTime;

            // The spores: the fuller the bar, the sooner an episode comes.
            float spores = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Spores);
            // The chance per frame is dt * bar / 30. At a full bar an episode comes on average
            // every 30 seconds; at a bar of 0.5, every 60 seconds.
            if (spores >= Threshold && Time.time >= sporesReady
                && Random.value < dt * spores / FullBarEvery)
            {
                StartSpores(local);
            }

            float cold = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold);
            if (cold >= ColdFrom && Time.time >= coldReady
                && Random.value < dt * cold / FullBarEvery)
            {
                StartCold(local);
            }

            // Heat makes the holder dizzy.
            float heat = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot);
            // A new dizzy spell can only begin once the last one's six seconds are over.
            if (heat >= Threshold && Time.time >= dizzyStarted + A22_Episodes.DizzySeconds
                && Random.value < dt * heat / FullBarEvery) A22_Episodes.StartDizziness();
        }


        // ---------------------------------------------------------------------------------- Spores
        internal static void StartSpores(Character local)
        {
            // Blocks a new spore episode for the whole numbness, which outlasts the burst that
            // comes 3 seconds in.
            sporesReady = Time.time + NumbSeconds;

            CharacterAfflictions afflictions = local.refs.afflictions;
            Affliction numb = new Affliction_Numb { totalTime = NumbSeconds };
            afflictions.AddAffliction(numb, false);

            local.StartCoroutine(BurstLater(local));
        }

        private static IEnumerator BurstLater(Character local)
        {
            yield return new WaitForSeconds(BurstDelay);
            // The character may have died or been removed during the delay.
            if (local == null || local.data.dead) yield break;
            Net.SendAll(BurstMessage, local.Center, local.photonView.ViewID);

            // Hopped off its feet into the air, whether or not the burst touches anyone.
            local.AddForceToBodyPart(local.GetBodypartRig(BodypartType.Hip), Vector3.zero, Vector3.up * BurstToss);
        }

        private static void Burst(Vector3 at, int source)
        {
            Bursts++;
            // The cloud: the game's spore explosion with its area damage switched off - the
            // knock-down and spores below are this ailment's own. Every player sees it.
            GameObject template = BurstTemplate();
            if (template != null) Object.Instantiate(template, at, Quaternion.identity).SetActive(true);

            Character local = Character.localCharacter;
            if (local == null || local.data.dead || local.photonView == null) return;
            // The one who bursts is skipped here, so the knock-down, push and spores reach only
            // the others; the bursting player gets only the toss.
            if (local.photonView.ViewID == source) return;

            float range = Vector3.Distance(local.Center, at);
            if (range > BurstRange) return;
            // Full strength at the centre, none at 5 m. At 2 m the falloff is 0.6: a 0.6
            // knock-down, a push of 360 and 0.03 spores.
            float falloff = 1f - range / BurstRange;

            Vector3 away = local.Center - at;
            // When standing almost on the burst point the direction is undefined, so forward
            // stands in. The upward part lifts the push off the ground, and the sum is normalised
            // again below.
            away = (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward) + Vector3.up * 0.4f;
            local.Fall(BurstKnockdown * falloff, 0f);
            local.AddForce(away.normalized * BurstPush * falloff, 1f, 1f);
            ExactStatus.Add(local.refs.afflictions, CharacterAfflictions.STATUSTYPE.Spores,
                BurstSpores * falloff, "spore burst");
        }

        // A clone of the game's spore explosion, kept as one object per game run, with its area
        // damage switched off. Null when that effect cannot be loaded.
        internal static string BurstMadeOf = "";   // the components cloned, for the status board

        private static GameObject BurstTemplate()
        {
            // Unity's null check also catches a destroyed template, which is then loaded again.
            if (burstTemplate != null) return burstTemplate;
            GameObject effect = Resources.Load<GameObject>(BurstLook);
            if (effect == null) return null;
            burstTemplate = Object.Instantiate(effect);
            // The template is kept inactive so it never shows or plays by itself; each copy is
            // switched on at spawn.
            burstTemplate.SetActive(false);
            Object.DontDestroyOnLoad(burstTemplate);
            burstTemplate.name = "UltimateAscent Spore Burst";
            var made = new List<string>();
            foreach (Component component in burstTemplate.GetComponentsInChildren<Component>(true))
            {
                // The clone keeps this zero range, so each instance spawned from it deals no area
                // effect of its own.
                if (component is AOE area) area.range = 0f;
                // GetComponentsInChildren can hand back null for a missing script, hence the null
                // check.
                if (component != null && !(component is Transform)) made.Add(component.GetType().Name);
            }
            BurstMadeOf = string.Join(", ", made);
            return burstTemplate;
        }


        // -------------------------------------------------------------------------------------- Cold
        // Heavy cold knocks its holder down and sets them shivering for the length of the fall.
        internal static void StartCold(Character local)
        {
            // Cold cannot strike again until 2 seconds after the shiver ends.
            coldReady = Time.time + ColdKnockdown + 2f;
            shiverUntil = Time.time + ColdKnockdown;
            ColdKnockdowns++;

            local.Fall(ColdKnockdown, 0f);
            local.StartCoroutine(Shiver(local));
        }

        private static IEnumerator Shiver(Character local)
        {
            BodypartType[] parts =
            {
                BodypartType.Torso, BodypartType.Head, BodypartType.Arm_L,
                BodypartType.Arm_R, BodypartType.Elbow_L, BodypartType.Elbow_R,
            };

            var body = new List<Rigidbody>();
            foreach (Bodypart part in local.refs.ragdoll.partList)
                if (part != null && part.Rig != null) body.Add(part.Rig);

            // wait for the fall
            float landingBy = Time.time + LandingAtMost;
            // Waits at most 1.5 seconds for the fall to land. After the first 0.4 seconds, an
            // average sideways speed below 0.5 counts as landed, so the still moment at the start
            // of the fall does not.
            while (Time.time < landingBy && Time.time < shiverUntil)
            {
                yield return new WaitForFixedUpdate();
                if (Time.time > landingBy - LandingAtMost + 0.4f && Moving(body).magnitude < 0.5f) break;
            }

            // the jolts then the settling, the settle held the whole shiver
            float sign = 1f;
            float push = 0.5f;
            float nextJolt = 0f;
            while (local != null && Time.time < shiverUntil && !local.data.dead)
            {
                yield return new WaitForFixedUpdate();

                // settle: drag the whole body toward the same motion, so the shiver cannot
                // turn the holder into a jittering pile
                Vector3 motion = Moving(body);
                foreach (Rigidbody rig in body)
                    if (!rig.isKinematic) rig.AddForce(-motion, ForceMode.Acceleration);

                if (Time.time < nextJolt) continue;
                nextJolt = Time.time + ShiverEvery;
                Vector3 across = local.GetBodypart(BodypartType.Hip).transform.right;
                foreach (BodypartType part in parts)
                {
                    Rigidbody limb = local.GetBodypartRig(part);
                    if (limb == null || limb.isKinematic) continue;
                    // Jolts alternate side to side along the hip's right every 0.07 seconds, with
                    // some random jitter. The first is 1.25 and the rest 2.5, as acceleration.
                    limb.AddForce((across * sign + Random.insideUnitSphere * 0.3f) * ShiverForce * push, ForceMode.Acceleration);
                }
                sign = -sign;
                push = 1f;   // the first jolt is the small one
            }
        }

        private static Vector3 Moving(List<Rigidbody> body)
        {
            Vector3 total = Vector3.zero;
            int counted = 0;
            foreach (Rigidbody limb in body)
            {
                if (limb == null || limb.isKinematic) continue;
                total += limb.linearVelocity;
                counted++;
            }
            // With no usable limbs the motion is zero, and the settling does nothing.
            Vector3 moving = counted > 0 ? total / counted : Vector3.zero;
            // Only sideways motion is damped, so the settling never works against gravity or the
            // fall.
            moving.y = 0f;
            return moving;
        }


        // --------------------------------------------------------------------------------- Dizzy
        internal static void StartDizziness()
        {
            dizzyStarted = Time.time;
            Dizzies++;
        }

        // how dazed the holder is right now, fading in and out
        internal static float Dizziness
        {
            get
            {
                // With the rule off this is zero, which also stops the darkening, the sway and the
                // slower regain.
                if (!On)
                    return 0f;

                float since = Time.time - dizzyStarted;
                if (since < 0f || since > A22_Episodes.DizzySeconds) return 0f;
                // Fades in over the first 1.5 seconds and out over the last 1.5, full in between.
                // At 0.75 seconds both ramp and SmoothStep give 0.5.
                float intensity = Mathf.Clamp01(since / A22_Episodes.DizzyFade);
                float clearing = Mathf.Clamp01((A22_Episodes.DizzySeconds - since) / A22_Episodes.DizzyFade);
                return Mathf.SmoothStep(0f, 1f, Mathf.Min(intensity, clearing));
            }
        }

        private static void DarkenView(Character local)
        {
            float dazed = local != null && !local.data.dead && !local.data.fullyPassedOut ? Dizziness : 0f;
            Darkness = dazed * A22_Episodes.DizzyDarkMiddle;
            if (dazed <= 0f)
            {
                if (dizzyCanvas != null && dizzyCanvas.activeSelf) dizzyCanvas.SetActive(false);
                return;
            }
            if (dizzyCanvas == null && !MakeOverlay()) return;
            dizzyCanvas.SetActive(true);
            // a slow breath, so a still player still sees the light move
            float breath = 1f + Mathf.Sin(Time.time * 1.3f) * 0.04f;
            // This alpha multiplies the texture's own: at full dizziness the middle is about 0.6
            // dark and the edges about 0.97. The breath adds plus or minus 4 percent, about every
            // 4.8 seconds.
            dizzyOverlay.color = new Color(0f, 0f, 0f, Mathf.Clamp01(dazed * breath));
            // Scale runs from 1.6 when barely dizzy down to 1 at full, pushing the darker edges
            // off screen while the spell is mild. At 0.5 it is 1.3.
            dizzyOverlay.rectTransform.localScale = Vector3.one * (1f + (1f - dazed) * 0.6f);   // a little room at the edges
        }

        // The dark itself: 256 by 256, black throughout, with the alpha rising from 0.6 in the
        // middle to 0.97 at the edges. It sits on a screen-space canvas below the interface.
        private static bool MakeOverlay()
        {
            const int size = 256;
            Texture2D dark = new Texture2D(size, size, TextureFormat.RGBA32, false);
            dark.wrapMode = TextureWrapMode.Clamp;
            dark.name = "UltimateAscent Dizzy Dark";
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres mapped onto -1 to 1. Dividing by the square root of 2 makes
                    // the corners come out close to 1.
                    float dx = (x + 0.5f) / size * 2f - 1f, dy = (y + 0.5f) / size * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy) / Mathf.Sqrt(2f);
                    // the middle holds its strength a little way out before it gives way to the edge
                    float edge = Mathf.Lerp(A22_Episodes.DizzyDarkMiddle, A22_Episodes.DizzyDarkEdge, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 0.8f, r)));
                    // 0.6 gives an alpha of 153, and 0.97 gives 247.
                    pixels[y * size + x] = new Color32(0, 0, 0, (byte)Mathf.RoundToInt(edge * 255f));
                }
            dark.SetPixels32(pixels);
            // No mipmaps. The CPU copy is dropped, so the texture can no longer be read back.
            dark.Apply(false, true);

            dizzyCanvas = new GameObject("UltimateAscent Dizzy Dark");
            Object.DontDestroyOnLoad(dizzyCanvas);
            Canvas canvas = dizzyCanvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A low sorting order draws this beneath overlay canvases with a higher order.
            canvas.sortingOrder = -100;   // underneath the interface
            var madeLayer = new GameObject("Dark", typeof(RectTransform));
            madeLayer.transform.SetParent(dizzyCanvas.transform, false);
            dizzyOverlay = madeLayer.AddComponent<RawImage>();
            dizzyOverlay.texture = dark;
            // Keeps the overlay from catching clicks meant for the interface.
            dizzyOverlay.raycastTarget = false;
            RectTransform rect = dizzyOverlay.rectTransform;
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            return true;
        }

        // the camera sways about all three axes while dazed
        [HarmonyPatch(typeof(MainCameraMovement), "LateUpdate")]
        private static class DizzySway
        {
            private static void Postfix(MainCameraMovement __instance)
            {
                float dazed = A22_Episodes.Dizziness;
                Character local = Character.localCharacter;
                if (dazed <= 0f || local == null || local.data.fullyPassedOut) return;
                float t = Time.time;
                Quaternion sway = Quaternion.Euler(
                    Mathf.Sin(t * 0.7f + 1f) * DizzyPitch * dazed,
                    Mathf.Sin(t * 0.5f) * DizzyYaw * dazed,
                    Mathf.Sin(t * 0.9f) * DizzyRoll * dazed);
                // Applied after the game's LateUpdate, on top of the rotation it left. At full
                // dizziness this is 1.5 degrees of pitch, 2 of yaw and 4 of roll, each at its own
                // frequency.
                __instance.transform.rotation *= sway;
            }
        }

        // marks the character whose per-tick update is running, so only that regain is halved
        [HarmonyPatch(typeof(Character), "UpdateVariablesFixed")]
        private static class SlowerStamina
        {
            /// <summary>
            /// One marker per thread.
            /// </summary>
            [System.ThreadStatic]
            internal static Character updating;

            private static void Prefix(Character __instance) => updating = __instance;

            /// <summary>
            /// Harmony runs this even when UpdateVariablesFixed throws, so the marker never
            /// outlives the update. Returning the exception unchanged lets it carry on as before.
            /// </summary>
            private static System.Exception Finalizer(System.Exception __exception)
            {
                updating = null;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Character), "AddStamina")]
        private static class HalfRegaining
        {
            private static void Prefix(Character __instance, ref float add)
            {
                // Only regain is halved, and only inside the local player's own per-tick update,
                // so stamina given by any other call of AddStamina keeps its full amount.
                if (add > 0f && SlowerStamina.updating == __instance && __instance.IsLocal && A22_Episodes.Dizziness > 0f)
                    add *= DizzyRegen;
            }
        }


        // ------------------------------------------------------------------------------ The stomach
        private static float dizzyStarted = -100f;
        private static float nauseaUntil = -100f;
        private static float shiverUntil = -100f;
        private static readonly Dictionary<int, float> bentOver = new Dictionary<int, float>();

        // Whether the local player is in the grip of nausea: no food, and no moving.
        internal static bool Nauseous => On && Time.time < nauseaUntil;


        // -- Poisoned food: a single coin is tossed for each bite ----
        // Both ways a bite feeds are stopped here, ahead of other prefixes on the same procedures.
        [HarmonyPatch(typeof(Action_RestoreHunger), "RunAction"), HarmonyPriority(Priority.First)]
        private static class NoFoodWhenSick
        {
            private static bool Prefix(Action_RestoreHunger __instance)
                => Feeds(__instance.character, __instance.item);
        }

        [HarmonyPatch(typeof(Action_ModifyStatus), "RunAction"), HarmonyPriority(Priority.First)]
        private static class NoHungerFromStatusWhenSick
        {
            private static bool Prefix(Action_ModifyStatus __instance)
            {
                // A negative hunger change is the feeding; every other status change passes
                // untouched.
                if (__instance.statusType != CharacterAfflictions.STATUSTYPE.Hunger || __instance.changeAmount >= 0f)
                    return true;
                // The one holding the item is taken to be the eater.
                return Feeds(__instance.item != null ? __instance.item.holderCharacter : null, __instance.item);
            }
        }

        // whether a bite may feed the local player; a poisoned stomach may refuse it and turn nauseous
        private static bool Feeds(Character character, Item item)
        {
            if (!On || character == null || !character.IsLocal) return true;
            // While nauseous, every bite is refused without a new draw.
            if (Nauseous) return false;

            CharacterAfflictions afflictions = character.refs.afflictions;
            float poisonous = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison);
            // A poison bar at 0.02 or below never spoils food.
            if (poisonous <= 0.02f) return true;
            // one draw decides a bite, and both procedures a bite runs in quick succession get
            // the same answer
            if (item != rolledFor || Time.time - rolledAt > 1f)
            {
                rolledFor = item;
                rolledAt = Time.time;
                // The chance is poison / 0.5: a bar of 0.25 gives 50 percent, and 0.5 or more
                // always spoils.
                rolledSick = Random.value < Mathf.Clamp01(poisonous / NauseaFullAt);
                if (rolledSick)
                {
                    nauseaUntil = Time.time + NauseaSeconds;
                    // The view id goes to every player, so each bends this character over and
                    // plays the stomach sound where they stand.
                    Net.SendAll(NauseaMessage, character.photonView.ViewID);
                }
            }
            return !rolledSick;
        }

        private static void Nausea(int view)
        {
            Nauseas++;
            // Entries are overwritten, never removed here; Reset clears them.
            bentOver[view] = Time.time + NauseaSeconds;

            PhotonView photonView = PhotonNetwork.GetPhotonView(view);
            Character character = photonView != null ? photonView.GetComponent<Character>() : null;
            SFX_Instance sound = StomachSound();
            if (character != null && sound != null)
            {
                sound.Play(character.Center);
                StomachsHeard++;
            }
        }

        // the nauseous player neither walks, sprints nor jumps
        [HarmonyPatch(typeof(CharacterInput), "Sample")]
        private static class StandsStill
        {
            private static void Postfix(CharacterInput __instance)
            {
                if (!A22_Episodes.Nauseous) return;
                // Cleared after the game has read the input, so the sampled values are the ones
                // replaced.
                __instance.movementInput = Vector2.zero;
                __instance.sprintIsPressed = false;
                __instance.sprintWasPressed = false;
                __instance.jumpWasPressed = false;
                __instance.jumpIsPressed = false;
            }
        }


        // ------------------------------------------------------------------- The walking
        // Whether a player, local or not, is bent over with nausea right now.
        internal static bool BentOver(Character character)
            => On && character != null && character.photonView != null
            && bentOver.TryGetValue(character.photonView.ViewID, out float until) && Time.time < until;

        // the upper body leans forward and the arms gather while bent over
        [HarmonyPatch(typeof(Bodypart), "SaveAnimationData")]
        private static class BendsOver
        {
            private static void Prefix(Bodypart __instance)
            {
                Character character = __instance.character;
                if (!BentOver(character)) return;
                float lean;
                switch (__instance.partType)
                {
                    case BodypartType.Mid: lean = 30f; break;
                    case BodypartType.Torso: lean = 25f; break;
                    case BodypartType.Head: lean = 20f; break;
                    case BodypartType.Arm_L:
                    case BodypartType.Arm_R: lean = -35f; break;
                    default: return;   // the rest go where the game puts them
                }
                // about the line across the way the player faces, so the lean is forward
                Vector3 forward = character.data.lookDirection_Flat.sqrMagnitude > 0.01f
                    ? character.data.lookDirection_Flat.normalized : character.transform.forward;
                Vector3 across = Vector3.Cross(Vector3.up, forward).normalized;
                Transform part = __instance.transform;
                part.rotation = Quaternion.AngleAxis(lean, across) * part.rotation;
            }
        }

        // the head's target height follows the bent body, so the holder stays on the ground
        [HarmonyPatch(typeof(CharacterRagdoll), "SaveAdditionalTransformPositions")]
        private static class StandsOnTheGround
        {

            private static void Postfix(Character ___character)
            {
                Character character = ___character;
                if (!BentOver(character)) return;
                Bodypart hip = character.GetBodypart(BodypartType.Hip), head = character.GetBodypart(BodypartType.Head);
                if (hip == null || head == null || hip.Rig == null || head.Rig == null) return;
                // Measured from the rig creator, since the target head height is kept relative to
                // it.
                float pelvis = hip.transform.position.y - character.refs.rigCreator.transform.position.y;   // where the game has the hip
                character.data.targetHeadHeight = pelvis + (head.Rig.position.y - hip.Rig.position.y);      // and how far the head stands above it
            }
        }

        private static SFX_Instance StomachSound()
        {
            // After one failure the load is not tried again, and callers get null.
            if (stomach != null || stomachFailed) return stomach;
            try
            {
                AudioClip clip = ClimbingChalkItem.ReadWav(ClimbingChalkModel.Resource(NauseaResource), "Nausea_stomach");
                stomach = ScriptableObject.CreateInstance<SFX_Instance>();
                stomach.name = "SFXI Nausea Stomach";
                // Kept across scene loads and out of the hierarchy.
                stomach.hideFlags = HideFlags.HideAndDontSave;
                stomach.clips = new[] { clip };
                stomach.settings = new SFX_Settings
                {
                    volume = NauseaVolume, volume_Variation = 0f,
                    pitch = 1f, pitch_Variation = 0.1f,
                    spatialBlend = 1f, dopplerLevel = 0f, range = 40f,
                    cooldown = 0.5f,
                };
            }
            catch (System.Exception problem)
            {
                stomachFailed = true;
                Plugin.Log.LogError("The nausea's stomach sound could not be loaded: " + problem.Message);
            }
            return stomach;
        }
    }


    // --------------------------------------------------------------- The ailments' body of its own
    /// <summary>
    /// The cold slows walking and climbing: at a full Cold bar, both are 35% slower.
    /// </summary>
    internal static class A22_UniqueAilments
    {
        /// <summary>
        /// How much the cold keeps of a player's speed.
        /// </summary>
        private static float ColdFactor(Character character)
            => 1f - character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold) * 0.35f;

        // A player in the cold climbing less quickly: the climb speed is scaled for the call and
        // put back afterwards.
        [HarmonyPatch(typeof(CharacterClimbing), "GetRequestedPostition")]
        private static class ColdClimbing
        {
            private static void Prefix(CharacterClimbing __instance, out float? __state)
            {
                __state = null;
                if (Rules.Enabled(22) && Rules.Owns(__instance.character))
                {
                    // The original value is kept in __state so the Finalizer can restore it
                    // exactly.
                    __state = __instance.climbSpeedMod;
                    // At a full Cold bar the factor is 1 - 0.35 = 0.65; at the 0.7 where cold
                    // episodes start, it is 0.755.
                    __instance.climbSpeedMod *= ColdFactor(__instance.character);
                }
            }

            /// <summary>
            /// Puts climbSpeedMod back even if the method throws; without this the cold factor
            /// would compound on every call.
            /// </summary>
            private static System.Exception Finalizer(CharacterClimbing __instance, float? __state, System.Exception __exception)
            {
                if (__state.HasValue) __instance.climbSpeedMod = __state.Value;
                return __exception;
            }
        }

        // A player in the cold moving more slowly: the movement force is scaled by the same factor.
        [HarmonyPatch(typeof(CharacterMovement), "GetMovementForce")]
        private static class ColdWalking
        {
            private static void Postfix(CharacterMovement __instance, ref float __result)
            {
                if (Rules.Enabled(22) && Rules.Owns(__instance.character))
                    __result *= ColdFactor(__instance.character);
            }
        }
    }
}
