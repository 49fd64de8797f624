// Stand-in for the game's LocalizedText: the text table (one text per language under an
// upper-case key) and the component that shows a keyed text in a TMP label.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class LocalizedText : MonoBehaviour
{
    public enum Language
    {
        English,
        French,
        German,
        Spanish,
        Russian,
        Japanese,
    }

    public static Language CURRENT_LANGUAGE = Language.English;

    // Key (upper case) -> one text per Language value, in the enum's order.
    public static Dictionary<string, List<string>> mainTable = new Dictionary<string, List<string>>();

    public TMP_Text tmp;
    public string index;

    static LocalizedText()
    {
        LoadMainTable();
    }

    // Builds the table afresh from the game's own texts.
    public static void LoadMainTable()
    {
        var table = new Dictionary<string, List<string>>();
        void Add(string key, string text)
        {
            var line = new List<string>();
            foreach (Language unused in System.Enum.GetValues(typeof(Language)))
            {
                line.Add(text);
            }
            table[key.ToUpperInvariant()] = line;
        }

        foreach (AscentData.AscentInstanceData ascent in AscentData.DefaultAscents())
        {
            Add(ascent.title, ascent.title.ToUpperInvariant());
            Add(GetDescriptionIndex(ascent.title), ascent.description);
        }
        Add("NEWSASH", "NEW SASH");
        Add("NEWLOOK", "NEW LOOK");
        Add("SOMEONESPACK", "@'s pack");
        Add("WEAR", "Wear #");
        foreach (string biome in new[] { "SHORE", "TROPICS", "ROOTS", "ALPINE", "MESA", "CALDERA", "GLOOM" })
        {
            Add(biome, biome);
        }
        mainTable = table;
    }

    // The key under which an entry's description is stored.
    public static string GetDescriptionIndex(string index)
    {
        return index + "_DESC";
    }

    // The text for the current language (English when that one is empty), or the key itself
    // when the table lacks it.
    public static string GetText(string id, bool printDebug = false)
    {
        if (id != null && mainTable.TryGetValue(id.ToUpperInvariant(), out List<string> line) && line.Count > 0)
        {
            int language = (int)CURRENT_LANGUAGE;
            string text = language < line.Count ? line[language] : null;
            return string.IsNullOrEmpty(text) ? line[0] : text;
        }
        if (printDebug)
        {
            Debug.LogWarning("No text for key " + id);
        }
        return id;
    }

    public void SetIndex(string newIndex)
    {
        index = newIndex;
        RefreshText();
    }

    private void Awake()
    {
        if (tmp == null)
        {
            tmp = GetComponent<TMP_Text>();
        }
    }

    private void OnEnable()
    {
        RefreshText();
    }

    private void RefreshText()
    {
        if (tmp != null && !string.IsNullOrEmpty(index))
        {
            tmp.text = GetText(index);
        }
    }
}
