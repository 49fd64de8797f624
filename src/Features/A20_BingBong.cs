using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

namespace UltimateAscent.Features;

/// <summary>
/// Ascent 20, Bing Bong's Loot.
/// </summary>
internal static class A20_BingBong
{
    /// <summary>
    /// He keeps talking from this.
    /// </summary>
    private const float WarningAfter = 10f;

    /// <summary>
    /// The crab comes from this, five seconds later.
    /// </summary>
    private const float PunishAfter = 15f;

    /// <summary>
    /// Added per second of game time; ten seconds of punishment ask for 0.05 × 10 = 0.5 crab.
    /// </summary>
    private const float CrabPerSecond = 0.05f;

    /// <summary>
    /// How long the red takes to reach its full measure, counted from the
    /// moment the crab is first seen coming.
    /// </summary>
    internal const float RedSeconds = 10f;

    /// <summary>
    /// How long the red takes to fade once there is nothing to fear.
    /// </summary>
    internal const float RedClearSeconds = 1f;

    /// <summary>
    /// The whole screen turns faintly red once the crab is coming.
    /// </summary>
    internal const float TintFaint = 0.06f;

    /// <summary>
    /// What the tint reaches once the red is full.
    /// </summary>
    internal const float TintFull = 0.55f;

    /// <summary>
    /// The heavier red on the edges, at the beginning.
    /// </summary>
    internal const float EdgesFaint = 0.2f;

    /// <summary>
    /// The edges' red once the red is full: transparent in the middle, from
    /// the beginning to the end.
    /// </summary>
    internal const float EdgesFull = 0.97f;

    /// <summary>
    /// How far the edges close in: 1 at the beginning, 3 by the end.
    /// </summary>
    internal const float EdgesCloseIn = 3f;

    private static GameObject? redCanvas;
    private static RawImage? redTint;
    private static RawImage? redEdges;

    /// <summary>The red reaches 1 over <see cref="RedSeconds"/> after the crab is first seen coming.</summary>
    internal static float Redness { get; private set; }

    /// <summary>
    /// How red the screen is shown right now: fully on while the crab comes,
    /// fading out over <see cref="RedClearSeconds"/> afterwards.
    /// </summary>
    internal static float RedShown { get; private set; }

    /// <summary>The quiet between two of his lines.</summary>
    private const float LineGap = 0.4f;

    /// <summary>How long he has been neglected.</summary>
    internal static float neglectedFor;
    private static AudioClip[]? lines; // built once for the burned voice

    /// <summary>
    /// Whether his voice has been looked for yet; it is looked for only once.
    /// </summary>
    private static bool voiceRead;
    private static AudioSource? voice;
    private static float nextLine;

    /// <summary>
    /// The game's Bing Bong item, handed to the host once a Mini Run has started.
    /// </summary>
    private const string BingBongPrefab = "BingBong";
    /// <summary>
    /// Seconds of game time the host must stay on the ground at the Mini Run's start segment before
    /// the doll is handed over.
    /// </summary>
    private const float HandOverAfter = 3f;

    /// <summary>The host still has to be handed Ascent 20's doll.</summary>
    private static bool owed;
    private static AudioMixerGroup? voiceGroup;
    private static float burnedPitch = 1f;

    /// <summary>
    /// The burned voice's volume, from the AudioSource burn the gas response
    /// carries, as pitch is (<see cref="burnedPitch"/>).
    /// </summary>
    private static float burnedVolume = 1f;

    /// <summary>The pitch the burned voice plays at.</summary>
    internal static float VoicePitch
    {
        get { return burnedPitch; }
    }

    /// <summary>
    /// The volume the burned voice plays at.
    /// </summary>
    internal static float VoiceVolume
    {
        get { return burnedVolume; }
    }

    /// <summary>
    /// Is he speaking right now.
    /// </summary>
    internal static bool Speaking
    {
        get { return voice != null && voice.isPlaying; }
    }

    /// <summary>How many of his lines have been spoken. Zero until he has been heard at all.</summary>
    internal static int LinesSpoken { get; private set; }

    /// <summary>Has the host been handed the doll, so a second Mini Run is not.</summary>
    internal static bool HandedOver { get; private set; }

    /// <summary>
    /// Clears all of Ascent 20's state: the neglect, the hand-over, the voice and the red.
    /// </summary>
    internal static void Reset()
    {
        neglectedFor = 0f;
        LinesSpoken = 0;
        owed = false;
        // -1 means the host has not landed yet, so the grace count starts afresh.
        groundedSince = -1f;
        HandedOver = false;
        Silence();
        redSince = -1f;
        Redness = 0f;
        RedShown = 0f;
        // Hidden directly because Redden is not called here, and the canvas outlives scene loads.
        if (redCanvas != null) redCanvas.SetActive(false);
    }

    private static void HandOver(Character? local)
    {
        if (!owed || local == null || local.data == null) return;
        // Only the prefix on JumpToMiniRunBiomeWhenReady sets owed, so once cleared here, nothing
        // is handed over until the next Mini Run starts.
        if (!UltimateAscent.Core.Rules.Enabled(20) || !RunSettings.isMiniRun || !PhotonNetwork.IsMasterClient)
        {
            owed = false; // only a Mini Run, and only for its host
            return;
        }
        MapHandler maps = MapHandler.Instance;
        if (maps == null || maps.GetCurrentSegment() != MiniRunStart() || local.data.dead
            || local.data.passedOutOnTheBeach > 0f || local.warping || !local.data.isGrounded)
        {
            // Any interruption restarts the grace, so 2 s on the ground and then a leap still
            // needs a full 3 s after landing again.
            groundedSince = -1f; // wait: still on the plane/teleport, or the leap
            return;
        }
        if (groundedSince < 0f) groundedSince = Time.time; // landed: count the grace
        if (Time.time - groundedSince < HandOverAfter) return;
        // Cleared before the lookup so that a missing item is warned about once, not every frame.
        owed = false;
        Item? doll;
        if (!ItemDatabase.TryGetItem(BingBongPrefab, out doll) || doll == null)
        {
            Plugin.Log.LogWarning("Ascent 20: the game has no Bing Bong to hand to the host in this Mini Run.");
            return;
        }
        local.refs.items.SpawnItemInHand(doll.gameObject.name);
        HandedOver = true;
        Plugin.Log.LogInfo("Ascent 20: a Mini Run past the beach; Bing Bong is in the host's hands.");
    }

    private static Segment MiniRunStart()
    {
        // Only values 1 to 3 move the start; the prefix marks the doll as owed only for values
        // above 0, so the Beach never owes one.
        switch (RunSettings.GetValue(RunSettings.SETTINGTYPE.SwitchMiniRunStart, false))
        {
            case 1: return Segment.Tropics;
            case 2: return Segment.Alpine;
            case 3: return Segment.Caldera;
            default: return Segment.Beach;
        }
    }

    /// <summary>
    /// Counts how long nobody has held him: he warns, then the crab comes, and the screen reddens with it.
    /// </summary>
    internal static void Tick()
    {
        Character? local = Character.localCharacter;
        // Runs before the checks below so the hand-over is decided even while Ascent 20 is off or
        // the player is dead.
        HandOver(local);
        if (!UltimateAscent.Core.Rules.Enabled(20)
            || local == null || local.data == null || local.data.dead)
        {
            neglectedFor = 0f;
            redSince = -1f;
            Silence();
            Redden(false);
            return;
        }
        // Nobody neglects him while the player is still passed out on the beach,
        // or while anyone holds him.
        if (local.data.passedOutOnTheBeach > 0f || SomeoneHoldsBingBong())
        {
            neglectedFor = 0f;
            redSince = -1f;
            Silence();
            Redden(false);
            return;
        }

        // Scaled game time, so the neglect stops counting while time is stopped.
        neglectedFor += Time.deltaTime;

        // He talks from the warning until the punishment starts, through the
        // voice of a burned can, and goes silent otherwise.
        if (neglectedFor > WarningAfter && neglectedFor < PunishAfter) Speak();
        else Silence();

        if (neglectedFor >= PunishAfter)
        {
            CharacterAfflictions afflictions = local.refs.afflictions;
            // Read before adding so the red starts only once the crab status has actually grown.
            float before = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Crab);
            afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Crab, CrabPerSecond * Time.deltaTime,
                fromRPC: false, playEffects: true, notify: false);
            // The red starts when the crab is first seen coming, not when the
            // clock passes the mark.
            if (redSince < 0f && afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Crab) > before) redSince = neglectedFor;
        }
        Redden(redSince >= 0f);
    }

    /// <summary>
    /// The screen's red: <see cref="Redness"/> is what the threat is worth;
    /// <see cref="RedShown"/> is how much of it is shown, fading out once the
    /// crab no longer comes.
    /// </summary>
    private static void Redden(bool crabComing)
    {
        if (crabComing)
        {
            // With the red starting at 15.2 s of neglect, 20.2 s gives (20.2 - 15.2) / 10 = 0.5,
            // and it is full at 25.2 s.
            Redness = Mathf.Clamp01((neglectedFor - redSince) / RedSeconds);
            RedShown = 1f;
        }
        else if (RedShown > 0f)
        {
            // Redness is kept while fading, so the colour and the edges stay where they were and
            // only the alpha falls, from 1 to 0 in one second.
            RedShown = Mathf.MoveTowards(RedShown, 0f, Time.deltaTime / RedClearSeconds);
            if (RedShown <= 0f) Redness = 0f;
        }
        if (RedShown <= 0f)
        {
            if (redCanvas != null && redCanvas.activeSelf) redCanvas.SetActive(false);
            return;
        }
        // Built on first need only; it is hidden, never destroyed, afterwards.
        if (redCanvas == null) MakeRed();
        redCanvas!.SetActive(true);
        Color color = Color.Lerp(FaintRed, DarkRed, Redness);
        redTint!.color = new Color(color.r, color.g, color.b,
            RedShown * Mathf.Lerp(TintFaint, TintFull, Redness));
        redEdges!.color = new Color(color.r, color.g, color.b,
            RedShown * Mathf.Lerp(EdgesFaint, EdgesFull, Redness));
        // The edges close in on the player as the crab does.
        float factor = Mathf.Lerp(1f, EdgesCloseIn, Redness);
        // Factor 1 gives (0, 0, 1, 1), the whole bevel; factor 3 gives (-1, -1, 3, 3), so the
        // bevel fills the middle third and its clamped edge pixels cover the rest.
        redEdges!.uvRect = new Rect(0.5f - factor / 2f, 0.5f - factor / 2f, factor, factor);
    }

    /// <summary>The tint's faint colour.</summary>
    private static readonly Color FaintRed = new Color(0.9f, 0.1f, 0.08f);

    /// <summary>The tint's dark colour, reached once the red is full.</summary>
    private static readonly Color DarkRed = new Color(0.45f, 0f, 0.02f);

    /// <summary>
    /// Two rectangles over the whole screen on a canvas of their own: a flat
    /// tint, and the edges, drawn from a white square whose alpha rises from
    /// the middle to the corners.
    /// </summary>
    private static void MakeRed()
    {
        Texture2D bevel = new Texture2D(256, 256, TextureFormat.RGBA32, false);
        // Clamp, not repeat: the edges' uvRect reaches outside 0..1 and must keep the opaque
        // border there.
        bevel.wrapMode = TextureWrapMode.Clamp;
        bevel.name = "UltimateAscent Bing Bong Red";
        Color32[] pixels = new Color32[256 * 256];
        for (int row = 0; row < 256; row++)
        {
            for (int col = 0; col < 256; col++)
            {
                // Pixel centres mapped to -1..1, so the middle of the texture is the origin.
                float x = (col + 0.5f) / 256f * 2f - 1f;
                float z = (row + 0.5f) / 256f * 2f - 1f;
                float r = Mathf.Sqrt(x * x + z * z) / Mathf.Sqrt(2f); // 0 at the middle, 1 at a corner
                // Transparent out to r = 0.2 and fully opaque from r = 0.7; at r = 0.45 the ramp
                // is 0.5 and the alpha is 128.
                float alpha = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.2f, 0.7f, r));
                pixels[row * 256 + col] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
            }
        }
        bevel.SetPixels32(pixels);
        // No mipmaps, and the CPU copy is released, so these pixels cannot be read or rewritten
        // afterwards.
        bevel.Apply(false, true);
        redCanvas = new GameObject("UltimateAscent Bing Bong Red");
        Object.DontDestroyOnLoad(redCanvas);
        Canvas canvas = redCanvas.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = -100; // behind the game's HUD
        redTint = FullScreen("Tint", Texture2D.whiteTexture);
        redEdges = FullScreen("Edges", bevel);
    }

    /// <summary>One rectangle over the whole screen, anchored by its corners.</summary>
    private static RawImage FullScreen(string name, Texture texture)
    {
        GameObject rectangle = new GameObject(name, new System.Type[] { typeof(RectTransform) });
        // false keeps the rectangle in the canvas's space, not its old world position.
        rectangle.transform.SetParent(redCanvas!.transform, false);
        RawImage image = rectangle.AddComponent<RawImage>();
        image.texture = texture;
        image.raycastTarget = false; // let the clicks through to the screen's own buttons
        RectTransform transform = image.rectTransform;
        transform.anchorMin = Vector2.zero;
        transform.anchorMax = Vector2.one;
        // Zero offsets with corner anchors make the rectangle exactly the canvas's size.
        transform.offsetMin = transform.offsetMax = Vector2.zero;
        return image;
    }

    /// <summary>Bing Bong's voice: <see cref="ReadVoice"/> looks for it once; nothing else does.</summary>
    private static void Speak()
    {
        // A voice that was not found keeps every warning silent; the search is never retried.
        if (!ReadVoice()) return;
        if (voice == null)
        {
            GameObject owner = new GameObject("UltimateAscent Bing Bong Voice");
            Object.DontDestroyOnLoad(owner);
            voice = owner.AddComponent<AudioSource>();
            voice.playOnAwake = false;
            // Fully 2D: heard the same wherever the player is.
            voice.spatialBlend = 0f;
            voice.outputAudioMixerGroup = voiceGroup;
        }
        // The spacing runs on unscaled time, unlike the neglect itself.
        if (voice.isPlaying || Time.unscaledTime < nextLine) return;
        AudioClip clip = lines![Random.Range(0, lines.Length)];
        voice.pitch = burnedPitch;
        voice.volume = burnedVolume;
        voice.clip = clip;
        voice.Play();
        LinesSpoken++;
        // A 2 s line at pitch 0.8 waits 2 / 0.8 + 0.4 = 2.9 s; the 0.1 floor and Abs keep a zero
        // or negative pitch from dividing by zero or going backwards.
        nextLine = Time.unscaledTime + clip.length / Mathf.Max(0.1f, Mathf.Abs(burnedPitch)) + LineGap;
    }

    private static void Silence()
    {
        if (voice != null && voice.isPlaying) voice.Stop();
        // Zero lets the next warning start at once.
        nextLine = 0f;
    }

    /// <summary>
    /// The burned voice, once: his responses' voices, their mixer group, and
    /// the burn his item's cooking behaviours put on them.
    /// </summary>
    private static bool ReadVoice()
    {
        if (voiceRead) return lines != null && lines.Length > 0;
        // Set before the search, so a failed search is not repeated every frame.
        voiceRead = true;
        // When more than one item matches, the one with the shortest name is taken.
        Item? pocketable = ItemDatabase.Instance.itemLookup.Values
            .Where(candidate => candidate != null && (candidate.itemTags & Item.ItemTags.Pocketable) != 0
                && candidate.GetComponent<Action_AskBingBong>() != null)
            .OrderBy(candidate => candidate.gameObject.name.Length)
            .FirstOrDefault();
        Action_AskBingBong? source = pocketable != null
            ? pocketable.GetComponent<Action_AskBingBong>() : null;
        if (source == null || source.responses == null || source.source == null)
        {
            Plugin.Log.LogWarning("Ascent 20: Bing Bong's voice was not found; his warning stays silent.");
            return false;
        }
        // Only the first clip of each response is used.
        lines = source.responses.Where(r => r != null && r.sfx != null && r.sfx.clips != null
            && r.sfx.clips.Length > 0 && r.sfx.clips[0] != null).Select(r => r.sfx.clips[0]).ToArray();
        voiceGroup = source.source.outputAudioMixerGroup;
        burnedPitch = source.source.pitch;
        burnedVolume = source.source.volume;
        // Three burns of the item's cooking behaviours, as they would work on
        // the voice's source: the once-only ones count once.
        ItemCooking? cooking = pocketable!.GetComponent<ItemCooking>();
        AdditionalCookingBehavior[] burns = cooking != null ? cooking.additionalCookingBehaviors : new AdditionalCookingBehavior[0];
        var counted = new bool[burns.Length];
        // Cook levels 1 to 3 are run through as the item's behaviours would meet them.
        for (int burn = 1; burn <= BurnedItems.BurntCookLevel; burn++)
        {
            for (int i = 0; i < burns.Length; i++)
            {
                AdditionalCookingBehavior? option = burns[i];
                if (option == null || burn < option.cookedAmountToTrigger
                    || (option.onlyOnce && counted[i])) continue;
                // Marked even when the behaviour does not touch the voice, so a once-only one
                // never counts twice.
                counted[i] = true;
                if (option is CookingBehavior_MessUpAudio mute
                    && mute.source == source.source && burn <= mute.max)
                {
                    burnedPitch -= mute.pitchReductionPerCooking;
                    burnedVolume -= mute.volumeReductionPerCooking;
                }
                else if (option is CookingBehavior_ModifyAudioSourcePitch shift
                    && shift.source == source.source)
                {
                    // Cumulative: a shift active from level 1 adds 1 + 2 + 3 = 6 times its change,
                    // e.g. +0.6 at 0.1.
                    burnedPitch += shift.changePerCooking * burn;
                }
            }
        }
        // Only the volume is clamped; the pitch may end up anywhere.
        burnedVolume = Mathf.Clamp01(burnedVolume);
        Plugin.Log.LogInfo($"Ascent 20: Bing Bong's burned voice: {lines.Length} lines, "
            + $"pitch {burnedPitch:0.###} (normal {source.source.pitch:0.###}), "
            + $"volume {burnedVolume:0.###} (normal {source.source.volume:0.###}).");
        return lines.Length > 0;
    }

    /// <summary>Does anyone, himself included, hold him (matched by the item's own tag).</summary>
    private static bool SomeoneHoldsBingBong()
    {
        foreach (Character character in Character.AllCharacters)
        {
            if (character == null || character.isBot || character.data == null || character.data.dead) continue;
            Item held = character.data.currentItem;
            // Every living, non-bot character counts, the local player included; a burned doll
            // does not.
            if (held != null && (held.itemTags & Item.ItemTags.Pocketable) != 0 && !BurnedItems.IsBurned(held)) return true;
        }
        return false;
    }

    private static float groundedSince = -1f;
    private static float redSince = -1f;

    /// <summary>Marks the doll as owed once a Mini Run is started away from the beach.</summary>
    [HarmonyPatch(typeof(RunManager), "JumpToMiniRunBiomeWhenReady")]
    private static class MiniRunStarts
    {
        private static void Prefix()
        {
            // Owed only when the run starts past the Beach.
            owed = RunSettings.GetValue(RunSettings.SETTINGTYPE.SwitchMiniRunStart, false) > 0;
            // The grace is counted afresh for this run.
            groundedSince = -1f;
        }
    }
}
