// Stand-in for the game's Custom Run screen: the options window, its option rows (toggle,
// multi-step button, item toggle) and their button helper. Only what src/ uses.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

// One row of the Custom Run screen.
public class CustomOptionBase : MonoBehaviour
{
    public SFX_Instance sfxClick;
    public SFX_Instance sfxHover;

    public virtual void OnClick()
    {
        if (sfxClick != null)
        {
            sfxClick.Play(transform.position);
        }
    }

    public virtual void RestoreDefault()
    {
    }
}

// An on/off setting.
public class CustomOptionToggle : CustomOptionBase
{
    public RunSettings.SETTINGTYPE settingType;
    public Toggle toggle;

    private void OnEnable()
    {
        if (toggle != null)
        {
            toggle.SetIsOnWithoutNotify(RunSettings.GetValue(settingType) != 0);
        }
    }

    public override void OnClick()
    {
        base.OnClick();
        RunSettings.SetValue(settingType, RunSettings.GetValue(settingType) != 0 ? 0 : 1);
        RunSettings.SaveToDisk();
        OnEnable();
    }

    public override void RestoreDefault()
    {
        RunSettings.SetValue(settingType, 1);
        OnEnable();
    }
}

// A setting stepped through several values, one label each.
public class CustomOptionMulti : CustomOptionBase
{
    public RunSettings.SETTINGTYPE settingType;
    public Button button;
    public LocalizedText buttonText;
    public Image buttonImage;
    public LocalizedText label;
    public GameObject tooltip;
    public string[] labels;
    public Color defaultColor = Color.white;
    public Color adjustedColor = new Color(1f, 0.8f, 0.3f, 1f);

    private void OnEnable()
    {
        Refresh();
    }

    public override void OnClick()
    {
        base.OnClick();
        int count = labels != null && labels.Length > 0 ? labels.Length : 1;
        RunSettings.SetValue(settingType, (RunSettings.GetValue(settingType) + 1) % count);
        RunSettings.SaveToDisk();
        Refresh();
    }

    public override void RestoreDefault()
    {
        RunSettings.SetValue(settingType, 0);
        Refresh();
    }

    private void Refresh()
    {
        int value = RunSettings.GetValue(settingType);
        if (buttonText != null && labels != null && value >= 0 && value < labels.Length)
        {
            buttonText.SetIndex(labels[value]);
        }
        if (buttonImage != null)
        {
            buttonImage.color = value == 0 ? defaultColor : adjustedColor;
        }
    }
}

// The switch of one item on the Custom Run screen.
public class CustomOptionItemToggle : CustomOptionBase
{
    public LocalizedText text;
    public Toggle toggle;
    public Item item;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(Item item)
    {
        this.item = item;
        if (text != null)
        {
            text.SetIndex("NAME_" + item.gameObject.name);
        }
        if (toggle != null)
        {
            toggle.SetIsOnWithoutNotify(RunSettings.IsItemEnabled(item.gameObject.name));
        }
    }
}

// Hands clicks on a row's button to the row's option.
public class CustomOptionButtonHelper : MonoBehaviour
{
    public CustomOptionBase option;

    public void Click()
    {
        if (option != null)
        {
            option.OnClick();
        }
    }
}

public class CustomOptionsWindow : MonoBehaviour
{
    public Transform spawnPoolList;
    public Transform mysticalSpawnPoolList;
    public CustomOptionItemToggle itemTogglePrefab;
    private bool initialized;

    private void Start()
    {
        Initialize();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize()
    {
        if (!RunSettings.initialized)
        {
            RunSettings.Init();
        }
        if (!initialized)
        {
            initialized = true;
            SpawnItemToggles();
        }
    }

    // One item toggle per switchable item: mystical items in their own list.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnItemToggles()
    {
        foreach (Item item in RunSettings.ModifiableItemPrefabs)
        {
            if (item == null)
            {
                continue;
            }
            Transform list = (item.itemTags & Item.ItemTags.Mystical) != 0 && mysticalSpawnPoolList != null
                ? mysticalSpawnPoolList : spawnPoolList;
            CustomOptionItemToggle toggle = itemTogglePrefab != null
                ? Object.Instantiate(itemTogglePrefab, list)
                : new GameObject("ItemToggle").AddComponent<CustomOptionItemToggle>();
            if (itemTogglePrefab == null && list != null)
            {
                toggle.transform.SetParent(list, false);
            }
            toggle.Init(item);
        }
    }
}
