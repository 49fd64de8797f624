using HarmonyLib;
using Photon.Pun;
using System.Linq;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features;

/// <summary>
/// Stones: a Stone is a <see cref="Item"/> named UA_Stone (id 9003) — the Coconut with the cut
/// stone's rock in place of its look. Thrown, it knocks a character it hits down for two seconds.
/// A crash above the break speed breaks it, with its own sound and a grey dust cloud, and a
/// breaking hit also injures the character it hit.
/// </summary>
static class StoneItem
{
    internal const string PrefabName = "UA_Stone";
    internal const ushort ItemId = 9003;
    const string CoconutPrefab = "Item_Coconut";
    const string CutStonePrefab = "Stone";
    const string CutRock = "Rock_Round (3)";
    const string CoconutLook = "Coconut";
    const string BreakResource = "UltimateAscent.Stone_break.wav";

    /// <summary>The break sound's volume.</summary>
    internal const float BreakVolume = 1f;

    /// <summary>The dust cloud: grains per burst, their spread, speed, size, life and opacity,
    /// and how long the cloud stays.</summary>
    const int DustParticles = 14;
    const float DustRadius = 0.2f;
    const float DustSpeedMin = 0.15f, DustSpeedMax = 0.5f;
    const float DustSize = 0.6f;
    const float DustLifetime = 0.5f;
    const float DustOpacity = 0.75f;
    const float DustSeconds = 5f;

    static Item template;
    internal static Item Template => template;
    internal static bool IsStone(Item item) => item != null && template != null && item.itemID == template.itemID;

    /// <summary>The speeds that matter: a hit that knocks down, and a crash that breaks it.</summary>
    internal const float HitSpeed = 10f, BreakSpeed = 18f;

    /// <summary>The knock-down a stone's hit gives, in seconds. The two marked values tell a
    /// stone's hits apart when the fall arrives; the marked one is a breaking hit.</summary>
    internal const float Knockdown = 2f;
    /// <summary>
    /// These are markers: they differ by 0.001 and are matched within 0.0001 in StoneHit, which
    /// replaces them with the plain 2 s before the fall runs.
    /// </summary>
    const float KnockdownStun = Knockdown + 0.0013f;
    internal const float KnockdownMarked = Knockdown + 0.0023f;

    /// <summary>How long a stone does not hit the character it last touched again.</summary>
    const float OwnKickSeconds = 2f;

    /// <summary>The injury a breaking hit leaves: a tenth of the bar, and a fifth under the
    /// hazards rule.</summary>
    internal const float Injury = 0.1f;
    internal const float InjuryHazards = 0.2f;
    internal static float InjuryNow => Rules.Enabled(Rules.InjuryHazards) ? InjuryHazards : Injury;
    internal const float InjuryDelay = 0.25f;

    /// <summary>Counts of breaks, dust clouds, hits and injuring hits this session.</summary>
    internal static int Breaks, DustClouds, Hits, Injuring;

    /// <summary>The sound the Stone breaks with, built once from the embedded recording.</summary>
    static SFX_Instance breakSound;
    static bool breakSoundFailed;

    internal static SFX_Instance BreakSound()
    {
        // After one failure the sound is never retried and null is returned; callers use ?. for
        // it.
        if (breakSound != null || breakSoundFailed) return breakSound;
        try
        {
            var clip = ClimbingChalkItem.ReadWav(ClimbingChalkModel.Resource(BreakResource), "Stone_break");
            var instance = ScriptableObject.CreateInstance<SFX_Instance>();
            instance.name = "SFXI Stone Break";
            // HideAndDontSave keeps the built sound alive across scene loads.
            instance.hideFlags = HideFlags.HideAndDontSave;
            instance.clips = new AudioClip[] { clip };
            instance.settings = new SFX_Settings
            {
                volume = BreakVolume, volume_Variation = 0f, pitch = 1f, pitch_Variation = 0.1f,
                spatialBlend = 1f, dopplerLevel = 0.125f, range = 100f, cooldown = 0.02f,
            };
            breakSound = instance;
        }
        catch (System.Exception e)
        {
            breakSoundFailed = true;
            Plugin.Log.LogError("The Stone's break sound could not be loaded: " + e.Message);
        }
        return breakSound;
    }

    /// <summary>The chalk's dust cloud, greyed: grains from a small radius, slower, smaller and
    /// shorter-lived, removed after five seconds.</summary>
    static GameObject dustTemplate;
    static bool dustFailed;
    static readonly Color DustColour = new(0.56f, 0.54f, 0.51f);

    internal static GameObject DustTemplate()
    {
        if (dustTemplate != null || dustFailed) return dustTemplate;
        var chalkDust = ClimbingChalkItem.DustTemplate();
        // A missing chalk cloud disables the dust for the rest of the session.
        if (chalkDust == null) { dustFailed = true; return null; }

        var holder = new GameObject("UltimateAscent Stone Dust Template");
        // The holder is inactive, so the template never plays or times out; copies made from it at
        // the root are active.
        holder.SetActive(false);
        // Survives scene loads with the template.
        Object.DontDestroyOnLoad(holder);
        var cloud = Object.Instantiate(chalkDust, holder.transform);
        cloud.name = "UltimateAscent Stone Dust";

        foreach (var system in cloud.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = system.main;
            main.startSpeed = new ParticleSystem.MinMaxCurve(DustSpeedMin, DustSpeedMax);
            main.startColor = Gray(main.startColor);
            // Multiplied, not set: sizes shrink to 0.6 and lifetimes to 0.5 of the chalk's.
            main.startSizeMultiplier *= DustSize;
            main.startLifetimeMultiplier *= DustLifetime;

            var shape = system.shape;
            shape.radius = DustRadius;

            var emission = system.emission;
            for (int i = 0; i < emission.burstCount; i++)
            {
                var burst = emission.GetBurst(i);
                // Every burst emits exactly 14 grains.
                burst.count = new ParticleSystem.MinMaxCurve(DustParticles);
                emission.SetBurst(i, burst);
            }
        }
        foreach (var removal in cloud.GetComponentsInChildren<RemoveAfterSeconds>(true))
            removal.seconds = DustSeconds;
        dustTemplate = cloud;
        return dustTemplate;
    }

    /// <summary>The dust's grey in place of whatever colours it had, their opacity scaled.</summary>
    static ParticleSystem.MinMaxGradient Gray(ParticleSystem.MinMaxGradient colours)
    {
        // Every colour becomes the one grey, and only the alpha is kept, scaled: an alpha of 1
        // becomes 0.75.
        Color Shade(Color c) => new(DustColour.r, DustColour.g, DustColour.b, c.a * DustOpacity);
        return colours.mode switch
        {
            ParticleSystemGradientMode.Color => new ParticleSystem.MinMaxGradient(Shade(colours.color)),
            ParticleSystemGradientMode.TwoColors => new ParticleSystem.MinMaxGradient(Shade(colours.colorMin), Shade(colours.colorMax)),
            _ => new ParticleSystem.MinMaxGradient(Shade(Color.white)),
        };
    }

    #region Building

    internal static void Build()
    {
        if (!ItemDatabase.TryGetItem(CoconutPrefab, out var coconut) || coconut == null ||
            !ItemDatabase.TryGetItem(CutStonePrefab, out var stone) || stone == null)
        {
            Plugin.Log.LogWarning("The Coconut or the cut Stone is missing from the item database; the Stone is not added.");
            return;
        }
        var rock = stone.transform.Find(CutRock);
        var look = coconut.transform.Find(CoconutLook);
        // Every part used below is checked before anything is copied.
        if (rock == null || rock.GetComponent<MeshRenderer>() == null ||
            look == null || coconut.GetComponent<Breakable>() == null || coconut.GetComponent<Bonkable>() == null)
        {
            Plugin.Log.LogWarning("The cut Stone's rock or the Coconut's parts are not where they were; the Stone is not added.");
            return;
        }
        // Layer 0 when the look has no mesh renderer.
        int look_layer = look.GetComponentInChildren<MeshRenderer>(true)?.gameObject.layer ?? 0;

        var item = ModItems.Copy(coconut, PrefabName);
        item.gameObject.AddComponent<StoneFlight>();

        // The Coconut's look goes; the cut stone's rock takes its place.
        Object.DestroyImmediate(item.transform.Find(CoconutLook).gameObject);
        var skin = Object.Instantiate(rock.gameObject, item.transform);
        skin.name = CutStonePrefab;
        skin.transform.localPosition = rock.localPosition;
        skin.transform.localRotation = rock.localRotation;
        skin.transform.localScale = rock.localScale;
        // The rock takes the layer of the Coconut's look.
        foreach (var transform in skin.GetComponentsInChildren<Transform>(true))
            transform.gameObject.layer = look_layer;
        // Mesh colliders on a moving body must be convex.
        foreach (var collider in skin.GetComponentsInChildren<MeshCollider>(true)) collider.convex = true;
        // The hands hold it where the cut stone is held.
        foreach (var hand in new[] { "Hand_L", "Hand_R" })
        {
            var target = item.transform.Find(hand);
            var source = stone.transform.Find(hand);
            // A hand missing on either item is left as copied.
            if (target == null || source == null) continue;
            target.localPosition = source.localPosition;
            target.localRotation = source.localRotation;
        }

        // Gathered after the swap, so the list holds the rock's colliders.
        item.colliders = item.GetComponentsInChildren<Collider>(true);
        item.mainRenderer = skin.GetComponent<MeshRenderer>();
        item.addtlRenderers = new Renderer[0];

        // The name, the icon and its framing are the cut stone's; it has no use in hand.
        item.UIData.itemName = stone.UIData.itemName;
        if (stone.UIData.icon != null) item.UIData.icon = stone.UIData.icon;
        item.UIData.hasMainInteract = false;
        item.UIData.iconPositionOffset = stone.UIData.iconPositionOffset;
        item.UIData.iconRotationOffset = stone.UIData.iconRotationOffset;
        item.UIData.iconScaleOffset = stone.UIData.iconScaleOffset;
        // The cut stone's weight and mass.
        item.carryWeight = stone.carryWeight;
        item.mass = stone.mass;
        item.usingTimePrimary = 0f;

        var breakable = item.GetComponent<Breakable>();
        breakable.breakOnCollision = true;
        breakable.minBreakVelocity = BreakSpeed;
        // Emptied lists mean a break spawns nothing and plays no game sound; the Shatter postfix
        // supplies the sound and the dust.
        breakable.instantiateOnBreak = new System.Collections.Generic.List<GameObject>();
        breakable.instantiatePoints = new System.Collections.Generic.List<Transform>();
        breakable.alternateChance = 0f;
        breakable.alternateInstantiateOnBreak = new System.Collections.Generic.List<GameObject>();
        breakable.breakSFX = new System.Collections.Generic.List<SFX_Instance>();
        breakable.instantiateNonItemOnBreak = new System.Collections.Generic.List<GameObject>();
        breakable.ragdollCharacterOnBreak = false;

        var bonkable = item.GetComponent<Bonkable>();
        bonkable.minBonkVelocity = HitSpeed;
        // A thrown stone keeps the same threshold instead of a lowered one.
        bonkable.decreaseMinVelocityIfRecentlyThrown = false;
        bonkable.minBonkVelocityThrown = HitSpeed;
        // A starting value only; the Bonk prefix overwrites it before every hit.
        bonkable.ragdollTime = KnockdownMarked;
        // No bonk sound.
        bonkable.bonk = new SFX_Instance[0];

        if (item.TryGetComponent(out LootData loot)) loot.spawnLocations = SpawnPool.None;
        // template stays null when registration fails, so IsStone is false for every item.
        if (ModItems.Register(item, ItemId)) template = item;
    }

    #endregion

    /// <summary>The stone's own speed, as its breakable last measured it.</summary>
    static float OwnSpeed(Component part)
    {
        if (!part.TryGetComponent(out Breakable breakable)) return 0f;
        // Zero when the part has no Breakable.
        return breakable.lastVelocity.magnitude;
    }

    /// <summary>Breaks a stone this client owns.</summary>
    internal static void ShatterOn(Item stone)
    {
        // Only the owning client breaks it.
        if (stone != null && stone.photonView.IsMine && stone.TryGetComponent(out Breakable breakable))
            breakable.Break(null);
    }

    /// <summary>The character each stone last touched and when.</summary>
    static readonly System.Collections.Generic.Dictionary<Bonkable, (Character scout, float at)> lastTouch = new();

    /// <summary>A stone hits its thrower, or anything that is not a character, at the hit speed,
    /// and any other character only above the break speed — never the same character again
    /// within two seconds of touching it.</summary>
    [HarmonyPatch(typeof(Bonkable), "VelocityAboveThreshold")]
    static class HitsWhenFlying
    {
        static bool Prefix(Bonkable __instance, UnityEngine.Collision coll, ref bool __result)
        {
            if (!IsStone(__instance.GetComponent<Item>())) return true;

            var scout = coll.gameObject.GetComponentInParent<Character>();
            bool recentlyTouched = scout != null && lastTouch.TryGetValue(__instance, out var touch) &&
                                   touch.scout == scout && Time.time - touch.at <= OwnKickSeconds;
            bool own = scout != null && __instance.thrown &&
                       __instance.GetComponent<Item>().lastThrownCharacter == scout;
            float speed = OwnSpeed(__instance);
            // The thrower, or anything that is not a character, is hit at 10 or more; any other
            // character only above 18. No hit lands within 2 s of the last touch of that same
            // character.
            __result = (own || scout == null ? speed >= HitSpeed : speed > BreakSpeed) && !recentlyTouched;

            if (scout != null)
            {
                // Entries for destroyed stones or touches older than 2 s are pruned, and only when
                // a character is touched.
                foreach (var aged in lastTouch.Where(t => t.Key == null || Time.time - t.Value.at > OwnKickSeconds).Select(t => t.Key).ToList())
                    lastTouch.Remove(aged);
                // Every contact refreshes the time, so a character in steady contact is not hit
                // again until 2 s after the last touch.
                lastTouch[__instance] = (scout, Time.time);
            }
            // The game's own threshold test never runs for a stone.
            return false;
        }
    }

    /// <summary>Every stone gets a <see cref="Peak.BreakableHelper"/>.</summary>
    [HarmonyPatch(typeof(Breakable), "Start")]
    static class KeepsItsSpeed
    {
        static void Postfix(Breakable __instance)
        {
            if (!IsStone(__instance.GetComponent<Item>())) return;
            if (__instance.GetComponent<Peak.BreakableHelper>() == null)
                __instance.gameObject.AddComponent<Peak.BreakableHelper>().breakable = __instance;
        }
    }

    /// <summary>Marks a stone's knock-down: the injuring one when it hits fast enough to break.</summary>
    [HarmonyPatch(typeof(Bonkable), "Bonk")]
    static class InjuresWhenItShatters
    {
        static void Prefix(Bonkable __instance)
        {
            if (IsStone(__instance.GetComponent<Item>()))
                __instance.ragdollTime = OwnSpeed(__instance) > BreakSpeed ? KnockdownMarked : KnockdownStun;
        }
    }

    /// <summary>A stone breaks on a collision only above the break speed, on the ground, with its
    /// body, and only where this client owns it.</summary>
    [HarmonyPatch(typeof(Breakable), "OnCollisionEnter")]
    static class BreaksWhenFast
    {
        static bool Prefix(Breakable __instance, UnityEngine.Collision collision)
        {
            var item = __instance.GetComponent<Item>();
            if (!IsStone(item)) return true;

            if (item.photonView.IsMine && item.itemState == ItemState.Ground && __instance.breakOnCollision &&
                item.rig != null && OwnSpeed(__instance) > BreakSpeed)
                __instance.Break(collision);
            // For a stone the game's collision handling is always skipped; it breaks here only on
            // the owning client, on the ground, with a rig, above 18.
            return false;
        }
    }

    /// <summary>A stone's marked knock-down becomes two seconds and is counted; a breaking hit
    /// also injures the local character a moment later.</summary>
    [HarmonyPatch(typeof(Character), "RPCA_Fall")]
    static class StoneHit
    {
        static void Prefix(Character __instance, ref float seconds)
        {
            bool marked = Mathf.Abs(seconds - KnockdownMarked) <= 0.0001f;
            if (!marked && Mathf.Abs(seconds - KnockdownStun) > 0.0001f) return;
            seconds = Knockdown;
            Hits++;
            if (!marked) return;

            Injuring++;
            // Only the hit character's own client injures it, so the injury is added once.
            if (__instance.IsLocal && !__instance.data.dead)
                __instance.StartCoroutine(InjureAfterTheSmash(__instance));
        }

        /// <summary>The injury a breaking hit leaves, after a short delay.</summary>
        static System.Collections.IEnumerator InjureAfterTheSmash(Character scout)
        {
            yield return new UnityEngine.WaitForSeconds(InjuryDelay);
            // Rechecked after the delay, since the character may have died or been removed
            // meanwhile.
            if (scout != null && !scout.data.dead)
                ExactStatus.Add(scout.refs.afflictions, CharacterAfflictions.STATUSTYPE.Injury, StoneItem.InjuryNow, "stone");
        }
    }

    /// <summary>At every break of a stone: its break sound and a dust cloud.</summary>
    [HarmonyPatch(typeof(Breakable), "RPC_BroadcastBreak")]
    static class Shatter
    {
        static void Postfix(Breakable __instance)
        {
            if (!IsStone(__instance.GetComponent<Item>())) return;

            var point = __instance.transform.position;
            // These counts are per client, since the postfix runs wherever the break arrives.
            Breaks++;
            BreakSound()?.Play(point);
            var cloud = DustTemplate();
            if (cloud != null)
            {
                // Placed unparented at the break point; its RemoveAfterSeconds clears it after 5
                // s.
                Object.Instantiate(cloud, point, Quaternion.identity);
                DustClouds++;
            }
        }
    }
}
