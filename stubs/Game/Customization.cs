// Stand-in for the game's cosmetics: the option lists (Customization), one option
// (CustomizationOption), the renderers a scout is dressed through (CustomizationRefs), the
// scout's and the passport dummy's dressing (CharacterCustomization, PlayerCustomizationDummy)
// and a player's chosen indices (CharacterCustomizationData). Only what src/ uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public class Customization : Singleton<Customization>
{
    public enum Type
    {
        Skin,
        Accessory,
        Eyes,
        Mouth,
        Fit,
        Hat,
        Sash,
    }

    public CustomizationOption[] skins;
    public CustomizationOption[] accessories;
    public CustomizationOption[] eyes;
    public CustomizationOption[] mouths;
    public CustomizationOption[] fits;
    public CustomizationOption[] hats;
    public CustomizationOption[] sashes;

    // The game's options, named as src/ looks them up, when none were given.
    private void Awake()
    {
        skins ??= Options(Type.Skin, "Skin_Yellow", "Skin_Lime");
        accessories ??= Options(Type.Accessory, "Accessory_None", "Accessory_Face_Paint");
        eyes ??= Options(Type.Eyes, "Eye_Anime", "Eye_Aggro");
        mouths ??= Options(Type.Mouth, "Mouth_Teeth", "Mouth_Sad");
        fits ??= Options(Type.Fit, "Fit_GreenTeeCargo", "Fit_Fairy", "Fit_Astronaut");
        hats ??= Options(Type.Hat, "Hat_26_Astronaut", "Hat_34_Fairy", "Hat_35_Sprout");
        sashes ??= Options(Type.Sash, "Sash_0", "Sash_1", "Sash_2");
    }

    private static CustomizationOption[] Options(Type type, params string[] names)
    {
        var options = new CustomizationOption[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            options[i] = ScriptableObject.CreateInstance<CustomizationOption>();
            options[i].name = names[i];
            options[i].type = type;
            options[i].color = Color.white;
        }
        return options;
    }

    public CustomizationOption[] GetList(Type type)
    {
        switch (type)
        {
            case Type.Skin: return skins;
            case Type.Accessory: return accessories;
            case Type.Eyes: return eyes;
            case Type.Mouth: return mouths;
            case Type.Fit: return fits;
            case Type.Hat: return hats;
            default: return sashes;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetRandomUnlockedIndex(Type type)
    {
        CustomizationOption[] list = GetList(type) ?? new CustomizationOption[0];
        var unlocked = new List<int>();
        for (int i = 0; i < list.Length; i++)
        {
            if (list[i] != null && !list[i].IsLocked)
            {
                unlocked.Add(i);
            }
        }
        return unlocked.Count == 0 ? 0 : unlocked[Random.Range(0, unlocked.Count)];
    }
}

public class CustomizationOption : ScriptableObject
{
    public enum CUSTOMREQUIREMENT
    {
        None,
        Special,
    }

    public Customization.Type type;
    public Texture2D texture;
    public Color color = Color.white;
    public ACHIEVEMENTTYPE requiredAchievement;
    public STEAMSTATTYPE requiredSteamStat;
    public bool requiresAscent;
    public CUSTOMREQUIREMENT customRequirement;
    public Material fitMaterial;
    public Material fitMaterialOverrideHat;
    public bool overrideHat;
    public int overrideHatIndex;

    // Locked until its achievement, its stat or a won ascent is had; special ones stay locked.
    public bool IsLocked
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            AchievementManager achievements = Singleton<AchievementManager>.Instance;
            if (customRequirement != CUSTOMREQUIREMENT.None)
            {
                return true;
            }
            if (requiredAchievement != ACHIEVEMENTTYPE.NONE
                && (achievements == null || !achievements.IsAchievementUnlocked(requiredAchievement)))
            {
                return true;
            }
            int value = 0;
            if (requiredSteamStat != STEAMSTATTYPE.INVALID
                && (achievements == null || !achievements.GetSteamStatInt(requiredSteamStat, out value) || value <= 0))
            {
                return true;
            }
            return requiresAscent && (achievements == null || achievements.GetMaxAscent() <= 0);
        }
    }
}

// The renderers a scout (or the passport dummy) is dressed through.
public class CustomizationRefs : MonoBehaviour
{
    public SkinnedMeshRenderer mainRenderer;
    public Renderer sashRenderer;
    public Renderer medalRenderer;
    public Renderer[] playerHats;
    public Material[] sashAscentMaterials;

    // Shows the chosen hat, skin colour and sash.
    public void Apply(CharacterCustomizationData data)
    {
        Customization all = Singleton<Customization>.Instance;
        if (playerHats != null)
        {
            for (int i = 0; i < playerHats.Length; i++)
            {
                if (playerHats[i] != null)
                {
                    playerHats[i].enabled = i == data.currentHat;
                }
            }
        }
        if (mainRenderer != null && all != null && all.skins != null
            && data.currentSkin >= 0 && data.currentSkin < all.skins.Length && all.skins[data.currentSkin] != null)
        {
            mainRenderer.material.SetColor("_Color", all.skins[data.currentSkin].color);
        }
        if (sashRenderer != null && sashAscentMaterials != null
            && data.currentSash >= 0 && data.currentSash < sashAscentMaterials.Length)
        {
            Material[] materials = sashRenderer.sharedMaterials;
            if (materials.Length > 1)
            {
                materials[1] = sashAscentMaterials[data.currentSash];
                sashRenderer.sharedMaterials = materials;
            }
        }
    }
}

// A player's chosen cosmetics, as indices into Customization's lists.
public class CharacterCustomizationData
{
    public int currentSkin;
    public int currentAccessory;
    public int currentEyes;
    public int currentMouth;
    public int currentOutfit;
    public int currentHat;
    public int currentSash;

    // Indices past their list's end go back to 0.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CorrectValues()
    {
        Customization all = Singleton<Customization>.Instance;
        if (all == null)
        {
            return;
        }
        currentSkin = Fit(currentSkin, all.skins);
        currentAccessory = Fit(currentAccessory, all.accessories);
        currentEyes = Fit(currentEyes, all.eyes);
        currentMouth = Fit(currentMouth, all.mouths);
        currentOutfit = Fit(currentOutfit, all.fits);
        currentHat = Fit(currentHat, all.hats);
        currentSash = Fit(currentSash, all.sashes);
    }

    private static int Fit(int index, CustomizationOption[] list)
    {
        return list != null && index >= 0 && index < list.Length ? index : 0;
    }
}

// Dresses a scout from its player's data.
public class CharacterCustomization : MonoBehaviour
{
    public CustomizationRefs refs;
    public Character _character;
    public bool ignorePlayerCosmetics;

    private void Awake()
    {
        if (refs == null)
        {
            refs = GetComponentInChildren<CustomizationRefs>(true);
        }
        if (_character == null)
        {
            _character = GetComponent<Character>();
        }
    }

    private void Start()
    {
        if (_character != null && _character.IsLocal)
        {
            TryGetCosmeticsFromSteam();
        }
    }

    public static CharacterCustomizationData GetCustomizationData(Photon.Realtime.Player player)
    {
        return GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(player).customizationData;
    }

    // Stores the player's data and dresses every scout of that player again.
    public static void SetCustomizationData(CharacterCustomizationData data, Photon.Realtime.Player player)
    {
        PersistentPlayerData playerData = GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(player);
        playerData.customizationData = data;
        foreach (CharacterCustomization scout in Object.FindObjectsByType<CharacterCustomization>(FindObjectsSortMode.None))
        {
            PhotonView view = scout._character != null ? scout._character.photonView : null;
            if (view != null && view.Owner == player)
            {
                scout.OnPlayerDataChange(playerData);
            }
        }
    }

    public static int GetSkinIndex(PersistentPlayerData playerData)
    {
        return playerData.customizationData.currentSkin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerDataChange(PersistentPlayerData playerData)
    {
        if (ignorePlayerCosmetics || refs == null || playerData == null)
        {
            return;
        }
        refs.Apply(playerData.customizationData);
    }

    // Puts the local player's saved choice back on, within the option lists.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TryGetCosmeticsFromSteam()
    {
        CharacterCustomizationData data = GetCustomizationData(PhotonNetwork.LocalPlayer);
        data.CorrectValues();
        SetCustomizationData(data, PhotonNetwork.LocalPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetCharacterHat(int index)
    {
        CharacterCustomizationData data = GetCustomizationData(PhotonNetwork.LocalPlayer);
        data.currentHat = index;
        SetCustomizationData(data, PhotonNetwork.LocalPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetCharacterOutfit(int index)
    {
        CharacterCustomizationData data = GetCustomizationData(PhotonNetwork.LocalPlayer);
        data.currentOutfit = index;
        SetCustomizationData(data, PhotonNetwork.LocalPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetCharacterSash(int index)
    {
        CharacterCustomizationData data = GetCustomizationData(PhotonNetwork.LocalPlayer);
        data.currentSash = index;
        SetCustomizationData(data, PhotonNetwork.LocalPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetCharacterSkinColor(int index)
    {
        CharacterCustomizationData data = GetCustomizationData(PhotonNetwork.LocalPlayer);
        data.currentSkin = index;
        SetCustomizationData(data, PhotonNetwork.LocalPlayer);
    }
}

// The scout shown in the passport, dressed from the local player's data.
public class PlayerCustomizationDummy : MonoBehaviour
{
    public CustomizationRefs refs;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDummy()
    {
        CharacterCustomizationData data = CharacterCustomization.GetCustomizationData(PhotonNetwork.LocalPlayer);
        SetPlayerHat(data.currentHat);
        SetPlayerColor(data.currentSkin);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlayerHat(int index)
    {
        if (refs == null || refs.playerHats == null)
        {
            return;
        }
        for (int i = 0; i < refs.playerHats.Length; i++)
        {
            if (refs.playerHats[i] != null)
            {
                refs.playerHats[i].enabled = i == index;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlayerColor(int index)
    {
        Customization all = Singleton<Customization>.Instance;
        if (refs == null || refs.mainRenderer == null || all == null || all.skins == null
            || index < 0 || index >= all.skins.Length || all.skins[index] == null)
        {
            return;
        }
        refs.mainRenderer.material.SetColor("_Color", all.skins[index].color);
    }
}
