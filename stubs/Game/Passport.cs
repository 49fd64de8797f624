// Stand-in for the game's passport (the cosmetics screen): its manager with tabs and pages of
// option buttons, and one such button. Only what src/ uses.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using Zorro.Core;

/// <summary>
/// PassportManager shows one page of the active customization type's options across its buttons,
/// paging by the number of buttons. Each PassportButton stores its option and index, and hides
/// itself when it has no option. A click is ignored if the option is locked, unless testUnlockAll
/// is set. Otherwise the manager applies the option through CharacterCustomization and then
/// refreshes the dummy.
/// </summary>
public class PassportManager : MonoBehaviour
{
    public TMP_Text nameText;
    public PassportButton[] buttons = new PassportButton[0];
    public PlayerCustomizationDummy dummy;
    public bool testUnlockAll;
    public Customization.Type activeType = Customization.Type.Skin;
    public int page;

    private CustomizationOption[] Options()
    {
        Customization all = Singleton<Customization>.Instance;
        return all != null ? all.GetList(activeType) ?? new CustomizationOption[0] : new CustomizationOption[0];
    }

    // Fills the buttons with the options of the open tab's page.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetButtons()
    {
        CustomizationOption[] options = Options();
        for (int i = 0; i < buttons.Length; i++)
        {
            int index = page * buttons.Length + i;
            if (buttons[i] != null)
            {
                buttons[i].SetButton(index < options.Length ? options[index] : null, index);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PageNext()
    {
        if (buttons.Length > 0 && (page + 1) * buttons.Length < Options().Length)
        {
            page++;
        }
        SetButtons();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PagePrev()
    {
        page = Mathf.Max(0, page - 1);
        SetButtons();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenTab(Customization.Type type)
    {
        activeType = type;
        page = 0;
        SetButtons();
    }

    // Wears the option: the local player's choice for its type.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOption(CustomizationOption option, int index)
    {
        switch (option.type)
        {
            case Customization.Type.Hat: CharacterCustomization.SetCharacterHat(index); break;
            case Customization.Type.Fit: CharacterCustomization.SetCharacterOutfit(index); break;
            case Customization.Type.Sash: CharacterCustomization.SetCharacterSash(index); break;
            case Customization.Type.Skin: CharacterCustomization.SetCharacterSkinColor(index); break;
        }
        if (dummy != null)
        {
            dummy.UpdateDummy();
        }
    }
}

public class PassportButton : MonoBehaviour
{
    public PassportManager manager;
    public CustomizationOption currentOption;
    public int currentIndex;

    public void SetButton(CustomizationOption option, int index)
    {
        currentOption = option;
        currentIndex = index;
        gameObject.SetActive(option != null);
    }

    // Chooses the option, unless it is still locked.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Click()
    {
        if (currentOption == null || manager == null || (currentOption.IsLocked && !manager.testUnlockAll))
        {
            return;
        }
        manager.SetOption(currentOption, currentIndex);
    }
}
