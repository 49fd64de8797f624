// Stand-in for the game's achievements and stats (kept locally, in place of the store's, for the
// whole run of the game: they outlive scene loads as the store's do): AchievementManager,
// STEAMSTATTYPE and ACHIEVEMENTTYPE. Only what src/ uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Zorro.Core;

public enum STEAMSTATTYPE
{
    INVALID,
    ASCENTS_BEAT,
}

public enum ACHIEVEMENTTYPE
{
    NONE,
    AscentBadge,
}

public class AchievementManager : Singleton<AchievementManager>
{
    // The store's: one for the game, whichever scene's manager asks.
    private static readonly Dictionary<STEAMSTATTYPE, int> stats = new Dictionary<STEAMSTATTYPE, int>();
    private static readonly HashSet<ACHIEVEMENTTYPE> achievements = new HashSet<ACHIEVEMENTTYPE>();

    // The ascents whose badge has been earned.
    public static readonly HashSet<int> ascentBadges = new HashSet<int>();

    public bool GetSteamStatInt(STEAMSTATTYPE steamStatType, out int value)
    {
        return stats.TryGetValue(steamStatType, out value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSteamStat(STEAMSTATTYPE steamStatType, int value)
    {
        stats[steamStatType] = value;
    }

    public bool IsAchievementUnlocked(ACHIEVEMENTTYPE type)
    {
        return achievements.Contains(type);
    }

    public void ThrowAchievement(ACHIEVEMENTTYPE type)
    {
        achievements.Add(type);
    }

    // The highest ascent that may be chosen: one past the highest beaten.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetMaxAscent()
    {
        return GetSteamStatInt(STEAMSTATTYPE.ASCENTS_BEAT, out int beaten) ? beaten : 0;
    }

    // A won run unlocks the next ascent and the badges of the ones beaten.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryCompleteAscent()
    {
        if (RunSettings.blockingAchievements)
        {
            return;
        }
        int current = Ascents.currentAscent;
        if (current + 1 > GetMaxAscent())
        {
            SetSteamStat(STEAMSTATTYPE.ASCENTS_BEAT, current + 1);
        }
        TestAscentAchievements(current);
    }

    public void TestAscentAchievements(int ascent)
    {
        for (int i = 1; i <= ascent; i++)
        {
            ascentBadges.Add(i);
        }
        if (ascent >= 1)
        {
            ThrowAchievement(ACHIEVEMENTTYPE.AscentBadge);
        }
    }
}
