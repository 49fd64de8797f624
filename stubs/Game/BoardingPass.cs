// Stand-in for the game's boarding pass (the airport screen where the ascent is chosen) and the
// check-in kiosk that starts the run from it. Only what src/ uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

public class BoardingPass : MonoBehaviour
{
    public TMP_Text ascentTitle;
    public TMP_Text ascentDesc;
    public TMP_Text playerName;
    public Button startGameButton;
    public Button incrementAscentButton;
    public Button decrementAscentButton;
    public GameObject reward;
    public TMP_Text rewardText;
    public Image rewardImage;
    public CustomOptionsWindow customOptionsWindow;
    public AirportCheckInKiosk kiosk;
    public AscentData ascentData;
    public int ascentIndex;
    public bool isOpen;

    private void Awake()
    {
        Initialize();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize()
    {
        ascentData = SingletonAsset<AscentData>.Instance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnOpen()
    {
        isOpen = true;
        ascentIndex = Mathf.Clamp(ascentIndex, -1, MaxAscent());
        UpdateAscent();
    }

    public void Close()
    {
        isOpen = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementAscent()
    {
        ascentIndex = Mathf.Min(ascentIndex + 1, MaxAscent());
        UpdateAscent();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DecrementAscent()
    {
        ascentIndex = Mathf.Max(ascentIndex - 1, -1);
        UpdateAscent();
    }

    private static int MaxAscent()
    {
        AchievementManager achievements = Singleton<AchievementManager>.Instance;
        return achievements != null ? achievements.GetMaxAscent() : 0;
    }

    // Shows the chosen ascent: title, description with the modifiers line, reward and arrows.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAscent()
    {
        int max = MaxAscent();
        if (incrementAscentButton != null)
        {
            incrementAscentButton.interactable = ascentIndex < max;
        }
        if (decrementAscentButton != null)
        {
            decrementAscentButton.interactable = ascentIndex > -1;
        }
        List<AscentData.AscentInstanceData> list = ascentData != null ? ascentData.ascents : null;
        int index = ascentIndex + 2;
        if (list == null || index < 0 || index >= list.Count || list[index] == null)
        {
            return;
        }
        AscentData.AscentInstanceData ascent = list[index];
        if (ascentTitle != null)
        {
            ascentTitle.text = ascent.localizedTitle;
        }
        if (ascentDesc != null)
        {
            ascentDesc.text = LocalizedText.GetText(LocalizedText.GetDescriptionIndex(ascent.title))
                + (ascentIndex >= 1 ? "\n\n<alpha=#CC><size=70%>" + "Modifiers of ascents 1 to " + ascentIndex : string.Empty);
        }
        if (reward != null)
        {
            bool hasReward = !string.IsNullOrEmpty(ascent.titleReward);
            reward.SetActive(hasReward);
            if (hasReward && rewardText != null)
            {
                rewardText.text = ascent.titleReward;
            }
            if (hasReward && rewardImage != null)
            {
                rewardImage.color = ascent.color;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        AirportCheckInKiosk target = kiosk != null ? kiosk : Object.FindAnyObjectByType<AirportCheckInKiosk>();
        if (target != null)
        {
            target.StartGame(ascentIndex);
        }
        isOpen = false;
    }
}

// Starts the run: the host picks today's level and every client loads it at the ascent.
public class AirportCheckInKiosk : MonoBehaviourPun
{
    private void Start()
    {
        if (!RunSettings.initialized)
        {
            RunSettings.Init();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame(int ascent)
    {
        LoadIslandMaster(ascent, RunSettings.Serialize());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadIslandMaster(int ascent, byte[] serializedRunSettings)
    {
        if (!PhotonNetwork.IsMasterClient)
        {
            return;
        }
        MapBaker maps = SingletonAsset<MapBaker>.Instance;
        NextLevelService next = GameHandler.GetService<NextLevelService>();
        int count = maps.ScenePaths != null ? maps.ScenePaths.Length : 0;
        int level = count > 0 ? (next.NextLevelIndexOrFallback % count + count) % count : 0;
        photonView.RPC("BeginIslandLoadRPC", RpcTarget.All, maps.GetLevel(level), ascent, serializedRunSettings);
    }

    [PunRPC]
    private void BeginIslandLoadRPC(string sceneName, int ascent, byte[] serializedRunSettings)
    {
        Ascents.currentAscent = ascent;
        RunSettings.Deserialize(serializedRunSettings);
        UnityEngine.SceneManagement.SceneManager.LoadScene(sceneName);
    }
}
