// Stand-in for the ItemStats plug-in (numbers of the held item on the inventory slot): only what src/Compat/ItemStats.cs reaches.
// Loaded (Plugin.Register()), it adds SetItemPatch after the game's InventoryItemUI.SetItem, as the plug-in does.

using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Peak.Afflictions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ItemStats
{
    [BepInPlugin("com.github.boxofbiscuits97.ItemStats", "ItemStats", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Register() => Chainloader.Load<Plugin>();

        private void Awake()
        {
            new Harmony("ItemStats").Patch(AccessTools.Method(typeof(InventoryItemUI), "SetItem"),
                postfix: new HarmonyMethod(typeof(ItemStats), nameof(ItemStats.SetItemPatch)));
        }
    }

    public static class ItemStats
    {
        // Beside the slot's fuel bar, one "<Name>Stat" child per number of the held item (or the
        // slot's item), its first child the number. All numbers are switched off first, then each is
        // drawn and switched on in turn; a failure part-way leaves the rest off.
        public static void SetItemPatch(InventoryItemUI __instance)
        {
            Transform line = __instance.fuelBar != null ? __instance.fuelBar.transform.parent : null;
            if (line == null)
            {
                return;
            }
            foreach (Transform child in line)
            {
                if (child.name.EndsWith("Stat") && child.childCount > 0 && child.GetChild(0).GetComponent<TextMeshProUGUI>() is TextMeshProUGUI old)
                {
                    old.enabled = false;
                }
            }
            Character player = Character.localCharacter;
            Item item = player != null && player.data.currentItem != null ? player.data.currentItem : __instance._itemPrefab;
            if (item == null)
            {
                return;
            }
            Draw(line, "WeightStat", item.CarryWeight);
            foreach (ItemAction action in item.GetComponentsInChildren<ItemAction>(true))
            {
                switch (action)
                {
                    case Action_RestoreHunger food:
                        Draw(line, "HungerStat", food.restorationAmount * 100f);
                        break;
                    case Action_ModifyStatus status:
                        Draw(line, status.statusType + "Stat", status.changeAmount * 100f);
                        break;
                    case Action_InflictPoison poison:
                        Draw(line, "PoisonStat", poison.poisonPerSecond * poison.inflictionTime * 100f);
                        break;
                    case Action_ApplyAffliction given when given.affliction is Affliction_InfiniteStamina rush:
                        // The drowsiness after the rush, which it takes to be there.
                        Draw(line, "DrowsyStat", rush.drowsyAffliction.totalTime);
                        break;
                }
            }
        }

        private static void Draw(Transform line, string name, float value)
        {
            Transform stat = line.Find(name);
            if (stat == null)
            {
                var made = new GameObject(name);
                made.transform.SetParent(line, false);
                made.AddComponent<Image>();
                var number = new GameObject("Number");
                number.transform.SetParent(made.transform, false);
                number.AddComponent<TextMeshProUGUI>();
                stat = made.transform;
            }
            stat.gameObject.SetActive(true);
            TextMeshProUGUI text = stat.GetChild(0).GetComponent<TextMeshProUGUI>();
            text.text = Mathf.RoundToInt(value).ToString();
            text.enabled = true;
        }
    }
}
