/*
 * Produces a timed darkness with muffled sound. Begin schedules it to start 3 seconds later, and
 * Strength ramps from 0 to 1 over one second, holds, then falls back to 0 over the last two of its
 * 20 seconds. Tick applies that strength on each call by lowering the mixer's sound and music
 * levels and adding low-pass filters to audio sources found by a periodic scan. Once strength
 * reaches zero it removes those filters and restores the saved mixer levels. Harmony postfixes use
 * the same Strength to darken the Scoutmaster screen effect, dull obscured voices and quiet other
 * players' voices.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace UltimateAscent.Features
{
    internal static class A17_BananaDarkness
    {
        const float DelaySeconds = 3f;
        const float Seconds = 20f;
        const float FadeInSeconds = 1f;
        const float FadeOutSeconds = 2f;
        const float OpenCutoff = 22000f;
        const float SoundCutoff = 900f;
        const float VoiceCutoff = 3800f;
        const float VoiceVolume = 0.5f;
        const float SoundDrop = -8f;
        const float Silence = -80f;
        const string SoundKnob = "SFXVolume";
        const string MusicKnob = "MusicVolume";
        const float ScanSeconds = 0.5f;
        /// <summary>
        /// A start time in Time.time; the default of -1000 lies far outside the 20-second window,
        /// so Strength reads zero.
        /// </summary>
        static float startedAt = -1000f;
        static readonly List<AudioLowPassFilter> filters = new List<AudioLowPassFilter>();
        /// <summary>
        /// Every source already examined, filtered or not, so each scan only considers sources it
        /// has not seen.
        /// </summary>
        static readonly HashSet<AudioSource> seen = new HashSet<AudioSource>();
        static AudioMixer mixer;
        /// <summary>
        /// True while soundWas and musicWas hold levels that must be restored.
        /// </summary>
        static bool tookKnobs;
        static float soundWas;
        static float musicWas;
        static float nextScan;

        internal static void Begin()
        {
            startedAt = Time.time + DelaySeconds;
        }

        /// <summary>
        /// Ends the effect at once, removing filters and mixer changes instead of waiting for the
        /// fade.
        /// </summary>
        internal static void Reset()
        {
            startedAt = -1000f;
            Muffle(0f);
        }

        internal static float Strength
        {
            get
            {
                float elapsed = Time.time - startedAt;
                if (elapsed < 0f || elapsed >= Seconds)
                {
                    return 0f;
                }
                // Example: at elapsed 0.5 the result is min(0.5, 1) = 0.5; at elapsed 19 it is
                // min(1, 0.5) = 0.5.
                return Mathf.Min(Mathf.Clamp01(elapsed / FadeInSeconds),
                    Mathf.Clamp01((Seconds - elapsed) / FadeOutSeconds));
            }
        }

        internal static bool Active => Strength > 0f;

        internal static int MuffledSources => filters.Count;

        /// <summary>
        /// At strength 0.5 the cutoff is halfway between the two limits, 11450.
        /// </summary>
        internal static float SoundCutoffNow => Mathf.Lerp(OpenCutoff, SoundCutoff, Strength);

        internal static void Tick()
        {
            Muffle(Strength);
        }

        static void Muffle(float strength)
        {
            Knobs(strength);
            // Destroys the added filters and forgets every seen source, so the next run scans
            // everything again.
            if (strength <= 0f)
            {
                if (filters.Count > 0 || seen.Count > 0)
                {
                    foreach (AudioLowPassFilter filter in filters)
                    {
                        if (filter != null)
                        {
                            UnityEngine.Object.Destroy(filter);
                        }
                    }
                    filters.Clear();
                    seen.Clear();
                }
                return;
            }
            // Scans run at most every 0.5 seconds of unscaled time, because FindObjectsByType
            // searches the whole scene.
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + ScanSeconds;
                Scan();
            }
            float cutoff = Mathf.Lerp(OpenCutoff, SoundCutoff, strength);
            // Iterates backwards so filters destroyed elsewhere can be removed in place; a cutoff
            // is rewritten only when it differs by more than 30.
            for (int i = filters.Count - 1; i >= 0; i--)
            {
                if (filters[i] == null)
                {
                    filters.RemoveAt(i);
                    continue;
                }
                if (Mathf.Abs(filters[i].cutoffFrequency - cutoff) > 30f)
                {
                    filters[i].cutoffFrequency = cutoff;
                }
            }
        }

        static void Scan()
        {
            AudioSource[] sources = UnityEngine.Object.FindObjectsByType<AudioSource>(
                FindObjectsSortMode.None);
            foreach (AudioSource source in sources)
            {
                if (source == null || !seen.Add(source))
                {
                    continue;
                }
                string groupName = source.outputAudioMixerGroup != null ? source.outputAudioMixerGroup.name : "";
                bool musicOrVoiceGroup = groupName.IndexOf("Music", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                         groupName.IndexOf("Voice", StringComparison.OrdinalIgnoreCase) >= 0;
                // Sources in music or voice groups, sources with voice handlers and sources that
                // already have a low-pass filter are skipped but stay in seen, so they are not
                // checked again until the effect ends.
                if (musicOrVoiceGroup || source.GetComponent<CharacterVoiceHandler>() != null ||
                    source.GetComponent<AudioLowPassFilter>() != null)
                {
                    continue;
                }
                AudioLowPassFilter filter = source.gameObject.AddComponent<AudioLowPassFilter>();
                filter.cutoffFrequency = SoundCutoffNow;
                filters.Add(filter);
            }
        }

        /// <summary>
        /// Saves the mixer levels on first use and restores them when strength is zero or
        /// Compat.Tfa.IceFogDrawing is set.
        /// </summary>
        static void Knobs(float strength)
        {
            if (strength <= 0f || Compat.Tfa.IceFogDrawing)
            {
                if (tookKnobs)
                {
                    if (mixer != null)
                    {
                        mixer.SetFloat(SoundKnob, soundWas);
                        mixer.SetFloat(MusicKnob, musicWas);
                    }
                    tookKnobs = false;
                }
                return;
            }
            if (mixer == null)
            {
                mixer = SettingsHandler.OriginalMixer;
                if (mixer == null)
                {
                    return;
                }
            }
            if (!tookKnobs)
            {
                // The non-short-circuit & reads both levels; if either read fails, nothing is
                // changed on this call and the read is retried next time.
                tookKnobs = mixer.GetFloat(SoundKnob, out soundWas) &
                    mixer.GetFloat(MusicKnob, out musicWas);
                if (!tookKnobs)
                {
                    return;
                }
            }
            // At full strength the sound level sits 8 below its saved value, and music reaches -80
            // once strength hits two thirds because of the 1.5 multiplier.
            mixer.SetFloat(SoundKnob, soundWas + SoundDrop * strength);
            mixer.SetFloat(MusicKnob, Mathf.Lerp(musicWas, Silence, Mathf.Clamp01(strength * 1.5f)));
        }

        [HarmonyPatch(typeof(Scoutmaster), "DoVisuals")]
        static class Darken
        {
            /// <summary>
            /// Only raises the effect strength, never lowers it, and turns grain off when
            /// photosensitivity is on.
            /// </summary>
            static void Postfix(Scoutmaster __instance)
            {
                float strength = Strength;
                if (strength <= 0f || __instance.mat == null)
                {
                    return;
                }
                if (GUIManager.instance != null && GUIManager.instance.photosensitivity)
                {
                    __instance.mat.SetFloat(__instance.GRAINMULTID, 0f);
                }
                else
                {
                    __instance.mat.SetFloat(__instance.GRAINMULTID, 1f);
                }
                __instance.mat.SetFloat(__instance.STRENGTHID,
                    Mathf.Max(__instance.mat.GetFloat(__instance.STRENGTHID), strength));
            }
        }

        [HarmonyPatch(typeof(VoiceObscuranceFilter), "Update")]
        static class DullVoices
        {
            /// <summary>
            /// Keeps the lower of the current cutoff and the darkness cutoff, and only while the
            /// filter is enabled.
            /// </summary>
            static void Postfix(VoiceObscuranceFilter __instance)
            {
                float strength = Strength;
                if (strength > 0f && __instance.lowPass != null && __instance.lowPass.enabled)
                {
                    __instance.lowPass.cutoffFrequency = Mathf.Min(__instance.lowPass.cutoffFrequency,
                        Mathf.Lerp(OpenCutoff, VoiceCutoff, strength));
                }
            }
        }

        [HarmonyPatch(typeof(CharacterVoiceHandler), "Update")]
        static class QuieterVoices
        {
            /// <summary>
            /// Scales only non-local characters' voice volume, halving it at full strength.
            /// </summary>
            static void Postfix(CharacterVoiceHandler __instance)
            {
                float strength = Strength;
                if (strength > 0f && __instance.m_source != null && __instance.m_character != null &&
                    !__instance.m_character.IsLocal)
                {
                    __instance.m_source.volume *= Mathf.Lerp(1f, VoiceVolume, strength);
                }
            }
        }
    }
}
