using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

/* Ascent 17, Zombie Hordes: fifteen mushroom zombies on the summit, in two cosmetic outfits.
   A zombie finds its outfit in the instantiation data it is made with and is dressed in it.
   The spawn places are picks on the summit: the top, the statue's lawn and the rocks below. */
namespace UltimateAscent.Features
{
    /// <summary>
    /// Host-side state is keyed by the index into Places. A place whose zombie has died stays in
    /// dead and is never filled again.
    /// </summary>
    internal static class PeakZombies
    {
        internal sealed class Look
        {
            internal string Skin, Eyes, Mouth, Accessory, Fit, Hat;
        }

        /// <summary>
        /// Instantiation data is { Marker, look index }, and every peer reads it to tell these
        /// zombies apart.
        /// </summary>
        internal const string Marker = "UltimateAscent.peakzombie";
        /// <summary>
        /// Fifteen is 3 by the statue, 5 on the rocks, and the other 7 at the top when all three
        /// have room.
        /// </summary>
        internal const int Count = 15;
        internal const int ByStatue = 3;  // by the statue
        internal const int OnRocks = 5;   // on the rocks off the top

        /// <summary>
        /// Top and statue spots are 4 m apart; rock spots are 6 m apart.
        /// </summary>
        private const float Apart = 4f, RocksApart = 6f;

        private const string ZombiePrefab = "MushroomZombie";
        private const float LookAgain = 10f;
        private const int MostLooks = 6;

        internal static readonly Look[] Looks = new Look[]
        {
            new Look { Skin = "Skin_Yellow", Eyes = "Eye_Anime", Mouth = "Mouth_Teeth", Accessory = "Accessory_Face_Paint", Fit = "Fit_Fairy", Hat = "Hat_34_Fairy" },
            new Look { Skin = "Skin_Lime", Eyes = "Eye_Aggro", Mouth = "Mouth_Sad", Accessory = "Accessory_Face_Paint", Fit = "Fit_GreenTeeCargo", Hat = "Hat_35_Sprout" },
        };

        internal static readonly System.Collections.Generic.List<Vector3> Places = new System.Collections.Generic.List<Vector3>();
        private static readonly System.Collections.Generic.Dictionary<int, MushroomZombie> standing = new System.Collections.Generic.Dictionary<int, MushroomZombie>();
        private static readonly System.Collections.Generic.HashSet<int> dead = new System.Collections.Generic.HashSet<int>();

        /// <summary>
        /// A value below zero means the range has not been read yet.
        /// </summary>
        private static float spawnRange = -1f;
        private static bool hillDone;
        private static int looks;
        private static float nextPick, nextLook;

        private static bool On { get { return Core.Rules.Enabled(17); } }

        internal static void Reset()
        {
            Places.Clear();
            standing.Clear();
            dead.Clear();
            hillDone = false;
            looks = 0;
            nextPick = 0f;
            nextLook = 0f;
            PeakHill.Reset();
        }

        /* One of Ascent 17's zombies, and which Look it wears */
        internal static bool IsPeakZombie(MushroomZombie zombie, out int look)
        {
            look = 0;
            object[] data = zombie != null && zombie.photonView != null ? zombie.photonView.InstantiationData : null;
            // Anything without the marker first and an int second is not a peak zombie.
            if (data == null || data.Length < 2 || data[0] as string != Marker || !(data[1] is int)) return false;
            // The clamp keeps an out-of-range int from indexing past Looks.
            look = Mathf.Clamp((int)data[1], 0, Looks.Length - 1);
            return true;
        }

        internal static void Tick()
        {
            // Only the host picks places and spawns; other peers only dress what arrives, through
            // the Start patch.
            if (!On || !Core.Rules.IsHost || !PhotonNetwork.InRoom || !MapHandler.ExistsAndInitialized || LoadingScreenHandler.loading) return;
            if (Time.time < nextLook) return;
            // The checks below run at most twice a second.
            nextLook = Time.time + 0.5f;

            /* The places are picked once a scout is near the summit, tried again every so often
               until the hill is found, a few times at most. */
            if (!hillDone && looks < MostLooks && Time.time >= nextPick && PeakHill.ScoutNear())
            {
                // A look is counted only while a scout is near, so the hill is tried at most 6
                // times, 10 s apart.
                nextPick = Time.time + LookAgain;
                looks++;
                OnTheHill();
            }

            /* Once the hazard is on, a zombie is made at each place a scout comes near. */
            if (Core.Rules.Hazard(RunSettings.SETTINGTYPE.Lightningbolts))
            {
                Transform peak = PeakHill.Summit();
                float range = SpawnRange();
                for (int i = 0; i < Places.Count; i++)
                {
                    // A zombie destroyed without dying, or a spawn that returned null, leaves the
                    // place open for another spawn.
                    if (standing.TryGetValue(i, out MushroomZombie stood) && stood != null)
                    {
                        if (stood.currentState == MushroomZombie.State.Dead) dead.Add(i);
                        continue;
                    }
                    if (dead.Contains(i)) continue;
                    /* A place waits until a human scout is near it */
                    if (!Character.AllCharacters.Any(c => c != null && !c.isBot && Vector3.Distance(c.Center, Places[i]) <= range)) continue;

                    // Only the horizontal direction matters. A place right under the summit, or a
                    // missing summit, gives the identity rotation.
                    Vector3 away = Places[i] - (peak != null ? peak.position : Places[i]);
                    away.y = 0f;
                    Quaternion rotation = away.sqrMagnitude > 0.01f ? Quaternion.LookRotation(-away.normalized) : Quaternion.identity;
                    /* Facing the summit, with its marker and its Look in the instantiation data */
                    GameObject made = PhotonNetwork.Instantiate(ZombiePrefab, Places[i] + Vector3.up * 0.1f, rotation, 0,
                        new object[] { Marker, i % Looks.Length });
                    // Ends the state checks (not the instantiation parameters).
                    standing[i] = made != null ? made.GetComponent<MushroomZombie>() : null;
                    Plugin.Debug($"Ascent 17: a zombie on the peak's hill ({ i + 1 } of { Places.Count }).");
                }
            }
        }

        /* How close a player has to be for a zombie to be made: the range the zombie prefab
           enables itself at */
        private static float SpawnRange()
        {
            if (spawnRange < 0f)
            {
                GameObject prefab = Resources.Load<GameObject>(ZombiePrefab);
                MushroomZombie pawn = prefab != null ? prefab.GetComponent<MushroomZombie>() : null;
                // Read once per session: a missing prefab or a range of zero or below leaves 60 m
                // in place for good.
                spawnRange = pawn != null && pawn.distanceToEnable > 0f ? pawn.distanceToEnable : DistanceToChase;
            }
            return spawnRange;
        }

        // the range when the prefab gives none
        private const float DistanceToChase = 60f;

        /* Finds the summit's ground and picks the places; once there is hill ground, the hill is
           done and the scattered bees are spawned on it too. */
        internal static void OnTheHill()
        {
            List<RaycastHit> ground = PeakHill.Ground(out string ground_counts);
            List<Vector3> top = PeakHill.TopGround(out List<Vector3> beside, out string ground_top);
            List<Vector3> rocks = PeakHill.Spread(PeakHill.Ledges(ground, out string ground_rocks), OnRocks, RocksApart);

            /* A few by the statue, the rest on the top less the rocks' share; when the top runs
               short, the statue's lawn makes up the rest */
            List<Vector3> lawn = PeakHill.InTurn(beside, ByStatue, Apart);
            // With 3 by the statue and 5 on the rocks, the top is asked for 7.
            List<Vector3> atTop = PeakHill.InTurn(top, Count - lawn.Count - rocks.Count, Apart);
            // If the top gives only 4, the statue lawn is picked again for 15 − 4 − 5 = 6.
            if (atTop.Count + lawn.Count + rocks.Count < Count) lawn = PeakHill.InTurn(beside, Count - atTop.Count - rocks.Count, Apart);
            Places.Clear();
            Places.AddRange(atTop);
            Places.AddRange(lawn);
            Places.AddRange(rocks);
            Plugin.Log.LogInfo($"Ascent 17: the peak's hill: {ground_counts}; its top: {ground_top}; its rocks: {ground_rocks}; {Places.Count} places for zombies " +
                $"({atTop.Count} at the top, {lawn.Count} by the statue, {rocks.Count} on the rocks).");
            // With no hill ground, the places stand for now but the hill is not done, so the next
            // look picks them again.
            if (ground.Count == 0) return;

            hillDone = true;
            ScatteredBees.SpawnOnHill(ground.Select(h => h.point).ToList(), Places);
        }

        private static IEnumerator Dress(MushroomZombie zombie, int look)
        {
            /* two frames in, and once more a little later */
            yield return null;
            yield return null;
            Apply(zombie, look);
            yield return new WaitForSeconds(1.2f);
            Apply(zombie, look);
        }

        /// <summary>
        /// Counts every successful Apply, so a zombie dressed in both passes counts twice.
        /// </summary>
        internal static int Dressed;

        /* Skin, eyes, mouth, accessory, outfit and hat through the zombie's own customization,
           then the mushroom visuals cleared and the sash and medal hidden. */
        internal static void Apply(MushroomZombie zombie, int look)
        {
            // A zombie that is a mushroom man is left as it is.
            if (zombie == null || zombie.character == null || zombie.isMushroomMan) return;
            CharacterCustomization customization = zombie.character.refs.customization;
            Customization all = Zorro.Core.Singleton<Customization>.Instance;
            if (customization == null || all == null) return;
            Look wears = Looks[look];

            // Only these six fields are set; the rest of the data keeps its defaults.
            PersistentPlayerData data = new PersistentPlayerData();
            data.customizationData.currentSkin = Index(all.skins, wears.Skin);
            data.customizationData.currentEyes = Index(all.eyes, wears.Eyes);
            data.customizationData.currentMouth = Index(all.mouths, wears.Mouth);
            data.customizationData.currentAccessory = Index(all.accessories, wears.Accessory);
            data.customizationData.currentOutfit = Index(all.fits, wears.Fit);
            data.customizationData.currentHat = Index(all.hats, wears.Hat);

            /* The ignore flag is lifted while the data is applied, then put back */
            bool wasIgnoring = customization.ignorePlayerCosmetics;
            customization.ignorePlayerCosmetics = false;
            try { customization.OnPlayerDataChange(data); }
            finally { customization.ignorePlayerCosmetics = wasIgnoring; }
            zombie.ClearMushroomVisuals();

            CustomizationRefs refs = customization.refs;
            if (refs.sashRenderer != null) refs.sashRenderer.enabled = false;
            if (refs.medalRenderer != null) refs.medalRenderer.gameObject.SetActive(false);
            Dressed++;
        }

        private static int Index(CustomizationOption[] options, string name)
        {
            // Names must match exactly. A missing one falls back to index 0 and logs a warning on
            // every Apply.
            for (int i = 0; i < options.Length; i++)
                if (options[i] != null && options[i].name == name) return i;
            Plugin.Log.LogWarning($"Ascent 17: the cosmetic {name} was not found; a peak zombie wears the first one instead.");
            return 0;
        }

        /// <summary>
        /// This runs wherever a zombie starts, so any peer whose zombie carries the marker dresses
        /// it.
        /// </summary>
        [HarmonyPatch(typeof(MushroomZombie), "Start")]
        private static class DressedOnStart
        {
            /* A peak zombie is dressed once it has started */
            private static void Postfix(MushroomZombie __instance)
            {
                if (IsPeakZombie(__instance, out int look))
                    __instance.StartCoroutine(Dress(__instance, look));
            }
        }

        /// <summary>
        /// Returning false from a Harmony prefix skips the original, so a peak zombie never takes
        /// the outfit the RPC sends.
        /// </summary>
        [HarmonyPatch(typeof(MushroomZombie), "RPC_SetOutfit")]
        private static class OwnOutfit
        {
            /* A peak zombie keeps its own outfit */
            private static bool Prefix(MushroomZombie __instance) { return !IsPeakZombie(__instance, out _); }
        }
    }
}
