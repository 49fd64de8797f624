// Stand-in for the game's ascent levels: Ascents (the current ascent and the modifiers it
// turns on), AscentData (the list of ascents shown on the boarding pass) and AscentUI (the
// ascent line shown during a climb). Only what src/ uses. Members that src/ patches are kept
// out of line (NoInlining) here and in the other G4 files, so a patch reaches callers inside this
// optimised assembly too.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using Zorro.Core;

public static class Ascents
{
    // The ascent of the run: -1 Tenderfoot, 0 Summit, 1 and up the numbered ascents.
    public static int _currentAscent;

    public static int currentAscent
    {
        get { return _currentAscent; }
        set { _currentAscent = value; }
    }

    // On a custom run the modifiers come from the run settings, otherwise from the ascent.
    private static bool Custom => RunSettings.IsCustomRun;

    private static bool From(int ascent) => _currentAscent >= ascent;

    private static bool Setting(RunSettings.SETTINGTYPE type) => RunSettings.GetValue(type) != 0;

    public static bool fogEnabled
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return Custom ? Setting(RunSettings.SETTINGTYPE.Ascent_AscentsEnabled) : From(0); }
    }

    public static float fallDamageMultiplier
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return (Custom ? Setting(RunSettings.SETTINGTYPE.Ascent_AscentsEnabled) : From(1)) ? 1.5f : 1f; }
    }

    public static float hungerRateMultiplier
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return (Custom ? Setting(RunSettings.SETTINGTYPE.Ascent_AscentsEnabled) : From(2)) ? 1.5f : 1f; }
    }

    public static int itemWeightModifier
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return (Custom ? Setting(RunSettings.SETTINGTYPE.Ascent_AscentsEnabled) : From(3)) ? 1 : 0; }
    }

    public static float etcDamageMultiplier
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return (Custom ? Setting(RunSettings.SETTINGTYPE.Ascent_AscentsEnabled) : From(4)) ? 1.5f : 1f; }
    }

    public static bool isNightCold
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return Custom ? Setting(RunSettings.SETTINGTYPE.Ascent_AscentsEnabled) : From(5); }
    }

    public static float nightColdRate
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return 0.01f; }
    }

    public static float climbStaminaMultiplier
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            if (Custom)
            {
                return RunSettings.GetValue(RunSettings.SETTINGTYPE.ClimbingStaminaMultiplier) == 1 ? 4f : 1f;
            }
            return From(6) ? 0.5f : 1f;
        }
    }

    public static float startingCurse
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return !Custom && From(7) ? 0.05f : 0f; }
    }

    public static float revivalCurse
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return !Custom && From(7) ? 0.05f : 0f; }
    }

    public static bool canReviveDead
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return Custom || !From(7); }
    }

    public static bool shouldSpawnFlare
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return Custom || !From(8); }
    }
}

public class AscentData : SingletonAsset<AscentData>
{
    public class AscentInstanceData
    {
        public string title;
        public string titleReward;
        public string description;
        public Color color;
        public Sprite sashSprite;

        public string localizedTitle => LocalizedText.GetText(title);
    }

    // Index = ascent + 2: index 1 is Tenderfoot (-1), index 2 Summit (0), index 10 ascent 8.
    public List<AscentInstanceData> ascents = WithSashes(DefaultAscents());

    // The game's 11 entries, for ascents -2 to 8.
    internal static List<AscentInstanceData> DefaultAscents()
    {
        var list = new List<AscentInstanceData>();
        for (int level = -2; level <= 8; level++)
        {
            string title = level == -1 ? "Tenderfoot" : level == 0 ? "Summit" : "Ascent " + level;
            float shade = (level + 2) / 10f;
            list.Add(new AscentInstanceData
            {
                title = title,
                titleReward = level >= 1 ? "Sash " + level : string.Empty,
                description = level <= 0 ? "Reach the peak." : "Everything before, and modifier " + level + ".",
                color = new Color(1f, 1f - shade * 0.5f, 1f - shade, 1f),
            });
        }
        return list;
    }

    private static List<AscentInstanceData> WithSashes(List<AscentInstanceData> list)
    {
        foreach (AscentInstanceData ascent in list)
        {
            var texture = new Texture2D(4, 4);
            ascent.sashSprite = Sprite.Create(texture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        }
        return list;
    }
}

// The ascent line on screen during a climb.
public class AscentUI : MonoBehaviour
{
    public TMP_Text text;

    public void Start()
    {
        if (text == null)
        {
            return;
        }
        List<AscentData.AscentInstanceData> list = SingletonAsset<AscentData>.Instance.ascents;
        int index = Ascents.currentAscent + 2;
        text.text = index >= 0 && index < list.Count ? list[index].localizedTitle : string.Empty;
    }
}
