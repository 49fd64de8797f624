// Stand-in for the game's screen parts: GUIManager (the HUD and its screens), StaminaBar,
// EndScreen with its BadgeUI, LoadingScreenHandler, the main camera (MainCamera,
// MainCameraMovement), GamefeelHandler (screen shake) and NicksButtonSFX (button sounds).
// Only what src/ uses.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public BoardingPass boardingPass;
    public StaminaBar bar;
    public InventoryItemUI temporaryItem;
    public GameObject gloomRises;
    public bool photosensitivity;

    // The status effects shown on screen, latest last.
    public readonly List<(CharacterAfflictions.STATUSTYPE type, float amount)> statusFX = new List<(CharacterAfflictions.STATUSTYPE, float)>();

    // The backpack wheel last opened.
    public BackpackReference openBackpack;
    public int wheelSlotCount;
    public BackpackSlot.BackpackType wheelBackpackType;
    public BackpackWheel backpackWheel;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddStatusFX(CharacterAfflictions.STATUSTYPE type, float amount)
    {
        statusFX.Add((type, amount));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenBackpackWheel(BackpackReference backpackReference, int slotCount, BackpackSlot.BackpackType backpackType)
    {
        openBackpack = backpackReference;
        wheelSlotCount = slotCount;
        wheelBackpackType = backpackType;
        if (backpackWheel == null) return;
        backpackWheel.gameObject.SetActive(true);
        backpackWheel.InitWheel(backpackReference, slotCount, backpackType);
    }
}

public class StaminaBar : MonoBehaviour
{
    public float shownStamina = 1f;
    public int changes;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        ChangeBar();
    }

    // Redraws the bar from the observed scout's stamina.
    public void ChangeBar()
    {
        Character observed = Character.observedCharacter;
        shownStamina = observed != null ? observed.data.currentStamina : 1f;
        changes++;
    }
}

public class BadgeUI : MonoBehaviour
{
    public RawImage icon;
    public Image blank;
    public CanvasGroup canvasGroup;
}

// The statistics screen at the end of a run.
public class EndScreen : MonoBehaviour
{
    public BadgeUI badge;
    public Transform badgeParentTF;
    public TMP_Text cosmeticUnlockTitle;
    public RawImage cosmeticUnlockIcon;
    public float badgeSeconds = 0.5f;

    private void Start()
    {
        StartCoroutine(BadgeRoutine());
    }

    // One badge for each ascent badge earned, shown one after another.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator BadgeRoutine()
    {
        AchievementManager achievements = Zorro.Core.Singleton<AchievementManager>.Instance;
        if (achievements == null || badge == null || badgeParentTF == null)
        {
            yield break;
        }
        foreach (int ascent in AchievementManager.ascentBadges)
        {
            BadgeUI shown = Object.Instantiate(badge, badgeParentTF);
            shown.name = "Badge " + ascent;
            shown.gameObject.SetActive(true);
            yield return new WaitForSeconds(badgeSeconds);
        }
    }

    // The window that presents a newly unlocked cosmetic.
    public IEnumerator CosmeticUnlockRoutine(CustomizationOption option)
    {
        if (cosmeticUnlockTitle != null)
        {
            cosmeticUnlockTitle.text = LocalizedText.GetText("NEWLOOK");
        }
        if (cosmeticUnlockIcon != null)
        {
            cosmeticUnlockIcon.texture = option.texture;
        }
        yield return new WaitForSeconds(badgeSeconds);
    }
}

public static class LoadingScreenHandler
{
    // True while a scene is being loaded.
    public static bool loading;
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;
    public Camera cam;

    private void Awake()
    {
        instance = this;
        if (cam == null)
        {
            cam = GetComponent<Camera>();
        }
    }
}

// Keeps the main camera on the observed scout's head.
public class MainCameraMovement : MonoBehaviour
{
    public static bool IsSpectating;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        Character observed = Character.observedCharacter;
        if (observed != null)
        {
            transform.position = observed.Head;
            // The view looks where the scout looks.
            Vector3 look = observed.data != null ? observed.data.lookDirection : Vector3.zero;
            transform.rotation = look.sqrMagnitude > 0f ? Quaternion.LookRotation(look) : Quaternion.identity;
        }
    }
}

// Screen shake, summed from every source and fading out.
public class GamefeelHandler : MonoBehaviour
{
    public static GamefeelHandler instance;
    public float perlinAmount;
    public float perlinScale;
    public float perlinSeconds;

    private void Awake()
    {
        instance = this;
    }

    public void AddPerlinShake(float amount, float duration, float scale)
    {
        perlinAmount += amount;
        perlinSeconds = Mathf.Max(perlinSeconds, duration);
        perlinScale = scale;
    }

    private void Update()
    {
        perlinSeconds = Mathf.Max(0f, perlinSeconds - Time.deltaTime);
        if (perlinSeconds <= 0f)
        {
            perlinAmount = 0f;
        }
    }
}

// Plays a button's click and hover sounds.
public class NicksButtonSFX : MonoBehaviour, IPointerEnterHandler
{
    public Button button;
    public SFX_Instance sfxClick;
    public SFX_Instance sfxHover;

    private void Start()
    {
        if (button != null)
        {
            button.onClick.AddListener(() => Play(sfxClick));
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (button == null || button.interactable)
        {
            Play(sfxHover);
        }
    }

    private void Play(SFX_Instance sound)
    {
        if (sound != null)
        {
            sound.Play(transform.position);
        }
    }
}
