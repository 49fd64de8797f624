// Stand-in for the game's sound parts: SFX_Instance (a sound asset: clips and settings),
// SFX_Settings, SFX_Player (plays them as one-shot audio sources), SFX_PlayOneShot,
// FootStepPlayer, VoiceObscuranceFilter (muffles a voice behind walls) and SettingsHandler (the
// mixer the volume settings drive). Only what src/ uses.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public struct SFX_Settings
{
    public float volume;
    public float volume_Variation;
    public float pitch;
    public float pitch_Variation;
    public float spatialBlend;
    public float dopplerLevel;
    public float range;
    public float cooldown;
}

public class SFX_Instance : ScriptableObject
{
    public AudioClip[] clips = new AudioClip[0];
    public SFX_Settings settings = new SFX_Settings { volume = 1f, pitch = 1f, spatialBlend = 1f, range = 40f };

    // Not played again within its cooldown.
    public float lastPlayed = float.NegativeInfinity;

    public void Play(Vector3 position = default)
    {
        if (SFX_Player.instance != null)
        {
            SFX_Player.instance.PlaySFX(this, position);
        }
    }
}

public class SFX_Player : MonoBehaviour
{
    public static SFX_Player instance;
    public AudioMixerGroup defaultMixerGroup;

    private void Awake()
    {
        instance = this;
    }

    // A one-shot source at the position (following the transform if one is given), with one of
    // the sound's clips at its volume and pitch, varied.
    public AudioSource PlaySFX(SFX_Instance sfx, Vector3 position, Transform followTransform = null,
        AudioMixerGroup mixerGroup = null, float volumeMultiplier = 1f, bool loop = false)
    {
        if (sfx == null || sfx.clips == null || sfx.clips.Length == 0
            || Time.time < sfx.lastPlayed + sfx.settings.cooldown)
        {
            return null;
        }
        sfx.lastPlayed = Time.time;
        SFX_Settings settings = sfx.settings;
        var holder = new GameObject("SFX " + sfx.name);
        holder.transform.position = position;
        if (followTransform != null)
        {
            holder.transform.SetParent(followTransform, true);
        }
        AudioSource source = holder.AddComponent<AudioSource>();
        source.clip = sfx.clips[Random.Range(0, sfx.clips.Length)];
        source.volume = settings.volume * volumeMultiplier * (1f - Random.Range(0f, settings.volume_Variation));
        source.pitch = settings.pitch + Random.Range(-settings.pitch_Variation, settings.pitch_Variation);
        source.spatialBlend = settings.spatialBlend;
        source.dopplerLevel = settings.dopplerLevel;
        source.maxDistance = settings.range;
        source.loop = loop;
        source.outputAudioMixerGroup = mixerGroup != null ? mixerGroup : defaultMixerGroup;
        source.Play();
        if (!loop && source.clip != null)
        {
            Object.Destroy(holder, source.clip.length / Mathf.Max(0.01f, Mathf.Abs(source.pitch)));
        }
        return source;
    }
}

public class SFX_PlayOneShot : MonoBehaviour
{
    public SFX_Instance[] sfxs = new SFX_Instance[0];

    public void Play()
    {
        foreach (SFX_Instance sfx in sfxs)
        {
            if (sfx != null)
            {
                sfx.Play(transform.position);
            }
        }
    }
}

// A scout's footsteps: a step sound on the floor under it.
public class FootStepPlayer : MonoBehaviour
{
    public Character character;
    public LayerMask floorLayer;
    public SFX_Instance stepSound;
    public int steps;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayStep()
    {
        steps++;
        if (stepSound != null && character != null)
        {
            stepSound.Play(character.Center);
        }
    }
}

// Muffles a voice by how much lies between it and the listener (0 open, 1 fully behind walls).
public class VoiceObscuranceFilter : MonoBehaviour
{
    public AudioLowPassFilter lowPass;
    public float obscurance;
    public float openCutoff = 22000f;
    public float closedCutoff = 1500f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (lowPass != null)
        {
            lowPass.cutoffFrequency = Mathf.Lerp(openCutoff, closedCutoff, obscurance);
        }
    }
}

// The game's settings: here only the mixer whose volumes (in dB) the sound settings set.
public static class SettingsHandler
{
    public static AudioMixer OriginalMixer = NewMixer();

    private static AudioMixer NewMixer()
    {
        var mixer = new AudioMixer();
        mixer.SetFloat("SFXVolume", 0f);
        mixer.SetFloat("MusicVolume", 0f);
        return mixer;
    }
}
