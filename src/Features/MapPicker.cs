/*
 * Adds a map picker to the boarding pass: a pill-shaped name label between previous and next
 * arrows, followed by a die that rolls a random map. Map indices 0..Count-1 are the baked scenes
 * and Count..Total-1 are builder maps. Order lists the baked maps by their scene number and
 * appends the builder maps. The pick lives in ModSave as either an index or "b" plus a builder
 * number, tagged with the current Day, so it falls back to Today once the day changes. The UI is
 * built on the first UpdateAscent and refreshed on each later one, and the kiosk's
 * LoadIslandMaster prefix turns the pick into the actual scene load.
 */
using BepInEx;
using TMPro;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UltimateAscent.Compat;
using UltimateAscent.Core;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace UltimateAscent.Features
{
    // You climb a MAP.
    //
    // TODAY'S MAP is what NextLevelService picks. The other maps are what there is to climb, followed
    // by the builder maps.
    //
    // Left and right scroll through them, in the order of their numbers. The pick is host-local and
    // only counts for the day it was made on.
    //
    // The map name is its number, followed by its biome composition.
    internal static class MapPicker
    {
        // Hold to scroll: 0.4s delay, then 0.12s between slow steps easing to 0.025s
        // between fast ones, speeding up over 1.5s.
        internal sealed class Hold : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
        {
            /// <summary>
            /// Example of the timing: pressed at t=0, so the first repeat fires at 0.4; the next
            /// comes 0.12 later. At 1.15 (0.75s into the run) the gap is Lerp(0.12, 0.025, 0.5) =
            /// 0.0725. From 1.9 onward it stays at 0.025, because Lerp clamps its factor to 1.
            /// </summary>
            internal const float Delay = 0.4f, SlowStep = 0.12f, FastStep = 0.025f, SpeedUp = 1.5f;
            const float TickGap = 0.08f;   // the tick plays at most this often, so fast steps do not
                                           // stack a pile of clicks
            internal int by;
            /// <summary>
            /// The click sound from ButtonSounds, replayed on held steps; it may be null, and then
            /// repeats are silent.
            /// </summary>
            internal SFX_Instance tick;
            /// <summary>
            /// Set once a held step fires, so the button's onClick, which arrives on release, does
            /// not add one more step; that listener clears it again.
            /// </summary>
            internal bool ran;
            bool held;
            /// <summary>
            /// runFrom is when repeating begins and the origin of the speed-up; nextStep is the
            /// time of the next step; lastTick throttles the sound.
            /// </summary>
            float runFrom, nextStep, lastTick;

            public void OnPointerDown(PointerEventData eventData)
            {
                // Only the left button starts a hold. Clearing ran lets a short press fall through
                // to onClick's single step.
                if (eventData.button != PointerEventData.InputButton.Left) return;
                held = true; ran = false;
                runFrom = Time.unscaledTime + Delay;
                nextStep = runFrom;
            }
            public void OnPointerUp(PointerEventData eventData) => held = false;
            public void OnPointerExit(PointerEventData eventData) => held = false;
            /// <summary>
            /// Update does not run while disabled, so without this a pass hidden mid-press would
            /// resume stepping when shown again.
            /// </summary>
            void OnDisable() => held = false;

            void Update()
            {
                // Unscaled time keeps the repeat going while the game's time scale is zero.
                float now = Time.unscaledTime;
                if (!held || now < nextStep) return;
                ran = true;
                Step(by);
                // Steps can come every 0.025s, but the tick sounds at most every 0.08s.
                if (tick != null && SFX_Player.instance != null && now - lastTick >= TickGap)
                {
                    lastTick = now;
                    SFX_Player.instance.PlaySFX(tick, transform.position, null, null, 1f, false);
                }
                nextStep = now + Mathf.Lerp(SlowStep, FastStep, (now - runFrom) / SpeedUp);
            }
        }

        /// <summary>
        /// Zero when the MapBaker asset or its scene list is missing, which makes Today, Picked and
        /// the load patch all fall back to the game's own choice.
        /// </summary>
        internal static int Count
        {
            get
            {
                MapBaker mb = SingletonAsset<MapBaker>.Instance;
                return mb != null && mb.ScenePaths != null ? mb.ScenePaths.Length : 0;
            }
        }

        internal static int Day
        {
            get
            {
                NextLevelService service = GameHandler.GetService<NextLevelService>();
                // Without the service the day counts as 0.
                return service is null ? 0 : service.NextLevelIndexOrFallback;
            }
        }

        /// <summary>
        /// The double modulo keeps the result in [0, Count) even for a negative day: Day=-1,
        /// Count=5 gives (-1 + 5) % 5 = 4, and Day=12 gives 2.
        /// </summary>
        internal static int Today => Count <= 0 ? 0 : (Day % Count + Count) % Count;

        internal static int Total => Count + BuilderMaps.Count;

        // Builder maps start past the game's own maps, so a map number names exactly one board.
        internal static BuilderMaps.Map Builder(int map) => map < Count || map >= Total ? null : BuilderMaps.All[map - Count];

        internal static int Picked
        {
            get
            {
                // Reads the stored pick as text; a missing entry reads as empty and so falls
                // through to Today.
                string s = ModSave.Get(PickKey) ?? "";
                // A pick saved on another day, or with no maps or challenge modes, is ignored, so
                // it lasts only for the day it was made.
                if (Count == 0 || !ChallengeModes.Offered || ModSave.Get(DayKey) != Day.ToString()) return Today;
                // A builder pick is stored by the builder map's own number, not its index, and
                // resolved by searching the list. For example, "b7" whose map sits at index 2
                // becomes Count + 2.
                if (s.StartsWith("b", StringComparison.Ordinal) && int.TryParse(s.Substring(1), out int nn))
                {
                    int b = BuilderMaps.Offered ? BuilderMaps.All.FindIndex(m => m.Number == nn) : -1;
                    return b < 0 ? Today : Count + b;
                }
                // A baked pick must parse and lie in [0, Count); anything else reads as Today.
                return int.TryParse(s, out int v) && v >= 0 && v < Count ? v : Today;
            }
            set
            {
                BuilderMaps.Map b = Builder(value);
                // Picking today or an out-of-range map clears both keys, so nothing is stored for
                // the default choice.
                if (value == Today || value < 0 || value >= Total)
                {
                    ModSave.Set(PickKey, ""); ModSave.Set(DayKey, ""); return;
                }
                ModSave.Set(DayKey, Day.ToString());
                // Builder maps are saved as "b" plus their number, matching the getter's parse.
                ModSave.Set(PickKey, b != null ? "b" + b.Number : value.ToString());
            }
        }

        /// <summary>
        /// Builder maps show their own number. Baked maps use the trailing digits of their level
        /// name, so "Level_12" gives 12, and fall back to the index itself when the name ends in no
        /// digits.
        /// </summary>
        internal static int Number(int map)
        {
            BuilderMaps.Map b = Builder(map);
            if (b != null) return b.Number;
            MapBaker mb = SingletonAsset<MapBaker>.Instance;
            string lvl = mb != null ? mb.GetLevel(map) : "";
            Match m = Regex.Match(lvl ?? "", @"(\d+)$");
            return m.Success ? int.Parse(m.Value) : map;
        }

        /// <summary>
        /// Baked indices are sorted by Number, with stable ordering for ties; builder indices
        /// follow in list order. This is the sequence the arrows and the die walk through.
        /// </summary>
        internal static List<int> Order() => Enumerable.Range(0, Count).OrderBy(Number).Concat(Enumerable.Range(Count, BuilderMaps.Count)).ToList();

        internal static string Name(int map)
        {
            BuilderMaps.Map b = Builder(map);
            if (b != null)
            {
                // Builder maps take their biome letters from their own code, under the same
                // MapBiomes setting.
                string pn = Plugin.MapBiomes.Value ? BiomesOf(b.Code) : "";
                return pn.Length > 0 ? BuilderMaps.Name(b) + " (" + pn + ")" : BuilderMaps.Name(b);
            }
            // Today's map shows its number but never its biome letters.
            if (map == Today) return (Russian ? "КАРТА ДНЯ (" : "TODAY'S MAP (") + Number(map) + ")";
            string s = (Russian ? "КАРТА " : "MAP ") + Number(map);
            string biomes = Plugin.MapBiomes.Value ? Biomes(map) : "";
            return biomes.Length > 0 ? s + " (" + biomes + ")" : s;
        }

        internal static string Biomes(int map)
        {
            MapBaker mb = SingletonAsset<MapBaker>.Instance;
            // The index must be valid for both BiomeIDs and the baked map count; otherwise null is
            // passed, which yields no letters.
            return BiomesOf(mb != null && mb.BiomeIDs != null && map >= 0 && map < mb.BiomeIDs.Count && map < Count
                ? mb.BiomeIDs[map] : null);
        }

        // One letter per biome slot; a code that does not fit reads as no biomes at all.
        internal static string BiomesOf(string code)
        {
            // The code needs exactly one character per slot, four with the table below.
            if (code == null || code.Length != BiomeNames.Length) return "";
            var letters = new char[code.Length];
            for (int i = 0; i < code.Length; i++)
            {
                // A letter not known for its slot cancels the whole string, not just that slot.
                if (!BiomeNames[i].TryGetValue(code[i], out string n)) return "";
                // The first letter of the biome's localized name.
                string local = LocalizedText.GetText(n, true)?.Trim();
                // Falls back to the first letter of the untranslated key when the localized text
                // is empty.
                letters[i] = char.ToUpperInvariant(string.IsNullOrEmpty(local) ? n[0] : local[0]);
            }
            return new string(letters);
        }

        internal static void Step(int by)
        {
            List<int> order = Order();
            if (order.Count == 0) return;
            // A pick missing from the order counts as position 0.
            int at = Mathf.Max(0, order.IndexOf(Picked));
            // Wraps both ways: with 10 entries, stepping +1 from position 9 gives 0, and -1 from 0
            // gives ((-1 % 10) + 10) % 10 = 9.
            Picked = order[((at + by) % order.Count + order.Count) % order.Count];
            Refresh();
        }

        // Only where the challenge modes are offered, and in a room only for the master client:
        // the pick is host-local.
        static bool Picks => Total > 1 && ChallengeModes.Offered && (!Photon.Pun.PhotonNetwork.InRoom || Photon.Pun.PhotonNetwork.IsMasterClient);

        /// <summary>
        /// Does nothing until Make has built the picker. It hides the picker when picking is not
        /// allowed, and updates the label text and corner on each call.
        /// </summary>
        static void Refresh()
        {
            if (line == null) return;
            line.SetActive(Picks);
            if (label != null)
            {
                // The width is measured again only when the biome setting has changed since the
                // last measurement, because biome letters lengthen names.
                if (labelWidth != null && widthWithBiomes != Plugin.MapBiomes.Value)
                { widthWithBiomes = Plugin.MapBiomes.Value; labelWidth.preferredWidth = WidestName(label); }
                label.text = Name(Picked);
            }
            // In a custom run it sits in the bottom-left corner, otherwise in the bottom-right one.
            bool custom = RunSettings.IsCustomRun;
            RectTransform rt = (RectTransform)line.transform;
            // Pivot and anchors share one corner, so the offset below is measured inward from that
            // corner: 12 to the side and 8 up.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(custom ? 0f : 1f, 0f);
            rt.anchoredPosition = new Vector2(custom ? 12f : -12f, 8f);
        }

        // Every name, so the pill does not change width as the arrows step through the maps.
        static float WidestName(TMP_Text name) =>
            Enumerable.Range(0, Mathf.Max(Total, 1)).Select(m => name.GetPreferredValues(Name(m)).x).DefaultIfEmpty(120f).Max() + 4f;

        /// <summary>
        /// Needs the description's parent to hold the picker and the title for colour and font. On
        /// null, line stays null and the Shown postfix tries again on the next UpdateAscent.
        /// </summary>
        static GameObject Make(BoardingPass pass)
        {
            RectTransform home = pass.ascentDesc != null ? pass.ascentDesc.transform.parent as RectTransform : null;
            if (home == null || pass.ascentTitle == null)
            {
                Plugin.Log.LogWarning("Map picker: the boarding pass has no place for it.");
                return null;
            }
            // The arrows, pill and die all take the title's colour.
            Color blue = pass.ascentTitle.color;

            // One ContentSizeFitter sizes the group from its children.
            GameObject go = new GameObject("UltimateAscentMapPicker", typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(home, false);
            // Starts in the bottom-right corner; Refresh moves it for custom runs.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
            rt.anchoredPosition = new Vector2(-12f, 8f);
            HorizontalLayoutGroup group = go.AddComponent<HorizontalLayoutGroup>();
            group.childAlignment = TextAnchor.MiddleCenter;
            group.spacing = 0f; group.childControlWidth = true; group.childControlHeight = true;
            group.childForceExpandWidth = group.childForceExpandHeight = false;
            ContentSizeFitter fit = go.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            Chevron(pass, go.transform, "Previous", "<", blue, -1);

            GameObject out_ = new GameObject("Outline", typeof(RectTransform));
            out_.transform.SetParent(go.transform, false);
            Image pill = out_.AddComponent<Image>();
            pill.sprite = PillOutline();
            pill.type = Image.Type.Sliced;
            pill.color = blue;
            // The outline is only decoration, so it does not take clicks meant for the buttons.
            pill.raycastTarget = false;

            HorizontalLayoutGroup inner = out_.AddComponent<HorizontalLayoutGroup>();
            inner.childAlignment = TextAnchor.MiddleCenter;
            // 16 units on each side keep the name clear of the pill's rounded ends.
            inner.padding = new RectOffset(16, 16, 0, 0);
            inner.childControlWidth = true; inner.childControlHeight = true;
            inner.childForceExpandWidth = false; inner.childForceExpandHeight = true;
            LayoutElement resize = out_.AddComponent<LayoutElement>();
            resize.preferredHeight = resize.minHeight = PillHeight;
            GameObject text = new GameObject("Name", typeof(RectTransform));
            text.transform.SetParent(out_.transform, false);
            TextMeshProUGUI name = text.AddComponent<TextMeshProUGUI>();
            name.font = pass.ascentDesc.font; name.fontSharedMaterial = pass.ascentDesc.fontSharedMaterial;
            name.color = pass.ascentDesc.color;   // the same colour as the description below it
            name.fontSize = LabelSize; name.enableWordWrapping = false;
            name.alignment = TextAlignmentOptions.Midline;
            name.raycastTarget = false;
            label = name;
            labelWidth = text.AddComponent<LayoutElement>();
            // The label is fixed at the widest map name; widthWithBiomes records which setting
            // that width was measured under.
            labelWidth.preferredWidth = WidestName(name);
            widthWithBiomes = Plugin.MapBiomes.Value;

            Chevron(pass, go.transform, "Next", ">", blue, 1);
            Dice(pass, go.transform, blue);
            return go;
        }

        internal static void PickAtRandom()
        {
            // Leaves out the current pick, so with two or more maps a roll always changes the map;
            // with one map it does nothing.
            List<int> others = Order().Where(m => m != Picked).ToList();
            if (others.Count == 0) return;
            // The integer Random.Range excludes its upper bound, so every index of others can be
            // chosen.
            Picked = others[UnityEngine.Random.Range(0, others.Count)];
            Refresh();
        }

        // The die takes the pill's colour, darkened when highlighted and pressed.
        static void Dice(BoardingPass pass, Transform parent, Color blue)
        {
            GameObject root = new GameObject("UltimateAscent Map Dice", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            LayoutElement e = root.AddComponent<LayoutElement>();
            e.preferredWidth = e.minWidth = DiceSize + 12f; e.preferredHeight = e.minHeight = 44f;
            // A clear image gives the button a hit area covering the whole cell, not just the
            // die's pixels.
            root.AddComponent<Image>().color = Color.clear;
            GameObject icon = new GameObject("Die", typeof(RectTransform));
            icon.transform.SetParent(root.transform, false);
            Image img = icon.AddComponent<Image>();
            img.sprite = DieFace(); img.raycastTarget = false;
            RectTransform rt = (RectTransform)icon.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(DiceSize, DiceSize);
            rt.anchoredPosition = new Vector2(2f, 0f);
            Button button = root.AddComponent<Button>();
            button.targetGraphic = img;
            ColorBlock c = button.colors;
            c.normalColor = blue;
            c.highlightedColor = Color.Lerp(blue, Color.black, 0.35f);
            c.pressedColor = Color.Lerp(blue, Color.black, 0.55f);
            c.selectedColor = blue;
            c.colorMultiplier = 1f;
            button.colors = c;
            // No navigation, so keyboard or gamepad focus does not move onto the die.
            Navigation n = button.navigation; n.mode = Navigation.Mode.None; button.navigation = n;
            button.onClick.AddListener(PickAtRandom);
            (SFX_Instance click, SFX_Instance hover) = ButtonSounds(pass);
            if (click != null || hover != null)
            {
                // The button-sound component is added only when at least one sound was found.
                NicksButtonSFX sfx = root.AddComponent<NicksButtonSFX>();
                sfx.button = button; sfx.sfxClick = click; sfx.sfxHover = hover;
            }
        }

        // Generated so nothing but the mod's own DLL has to ship: a rounded ring with five pips.
        static Sprite DieFace()
        {
            // Drawn once and cached for every later Make.
            if (dieFace != null) return dieFace;
            const float S = 48f;                                              // half the texture
            const int T = 96;
            const float Radius = 22f, Ring = 9f, Pip = 8.5f;
            Vector2 centre = new Vector2(S, S);
            Vector2[] pips = { new Vector2(0.29f, 0.29f), new Vector2(0.71f, 0.29f), new Vector2(0.5f, 0.5f),
                               new Vector2(0.29f, 0.71f), new Vector2(0.71f, 0.71f) };
            Texture2D tex = new Texture2D(T, T, TextureFormat.RGBA32, false) { name = "UltimateAscent Die", wrapMode = TextureWrapMode.Clamp };
            Color32[] px = new Color32[T * T];
            for (int y = 0; y < T; y++)
            for (int x = 0; x < T; x++)
            {
                Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                // rounded box: distance to a box of half-size (S - 1 - Radius), minus Radius
                Vector2 q = new Vector2(Mathf.Abs(p.x - centre.x), Mathf.Abs(p.y - centre.y)) - Vector2.one * (S - 1f - Radius);
                float d = new Vector2(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f)).magnitude + Mathf.Min(Mathf.Max(q.x, q.y), 0f) - Radius;
                // Full cover between the outer edge (d <= -0.5) and the inner edge (d >= -Ring -
                // 0.5), with a one-pixel ramp on each side for a 9-pixel ring.
                float cover = Mathf.Clamp01(0.5f - d) * Mathf.Clamp01(d + Ring + 0.5f);
                // Each pip is a disc of radius 8.5 at a fraction of the texture size; for example,
                // (0.29, 0.29) sits at (27.84, 27.84).
                foreach (Vector2 pip in pips) cover = Mathf.Max(cover, Mathf.Clamp01(Pip - Vector2.Distance(p, pip * T) + 0.5f));
                // Pixels are white with varying alpha, so the Image colour and the button tint set
                // the die's colour.
                px[y * T + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(255f * cover));
            }
            // Apply with makeNoLongerReadable true drops the CPU copy of the pixels once they are
            // uploaded.
            tex.SetPixels32(px); tex.Apply(false, true);
            dieFace = Sprite.Create(tex, new Rect(0, 0, T, T), new Vector2(0.5f, 0.5f), 100f);
            dieFace.name = "UltimateAscent Die";
            return dieFace;
        }

        // A text glyph over a transparent hit area.
        static void Chevron(BoardingPass pass, Transform parent, string name, string glyph, Color blue, int by)
        {
            GameObject root = new GameObject("UltimateAscent Map " + name, typeof(RectTransform));
            root.transform.SetParent(parent, false);
            LayoutElement e = root.AddComponent<LayoutElement>();
            e.preferredWidth = e.minWidth = 32f; e.preferredHeight = e.minHeight = 44f;
            root.AddComponent<Image>().color = Color.clear;

            // The glyph is stretched over the whole root and centred in it.
            GameObject text = new GameObject("Chevron", typeof(RectTransform));
            text.transform.SetParent(root.transform, false);
            TextMeshProUGUI t = text.AddComponent<TextMeshProUGUI>();
            t.font = pass.ascentTitle.font; t.fontSharedMaterial = pass.ascentTitle.fontSharedMaterial;
            t.color = Color.white;
            t.fontSize = ChevronSize; t.text = glyph; t.alignment = TextAlignmentOptions.Center;
            t.enableWordWrapping = false; t.raycastTarget = false;
            RectTransform rt = (RectTransform)text.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            // Equal offsets on both corners shift the stretched glyph up by ChevronLift without
            // resizing it.
            rt.offsetMin = new Vector2(0f, ChevronLift); rt.offsetMax = new Vector2(0f, ChevronLift);

            Button button = root.AddComponent<Button>();
            // The glyph is white, so the button's tint colours it blue, then darker on hover and
            // press.
            button.targetGraphic = t;
            ColorBlock c = button.colors;
            c.normalColor = blue;
            c.highlightedColor = Color.Lerp(blue, Color.black, 0.35f);
            c.pressedColor = Color.Lerp(blue, Color.black, 0.55f);
            c.selectedColor = blue;
            c.colorMultiplier = 1f;
            button.colors = c;
            Navigation nav = button.navigation; nav.mode = Navigation.Mode.None; button.navigation = nav;
            // A click steps once, unless holding it already stepped.
            (SFX_Instance click, SFX_Instance hover) = ButtonSounds(pass);
            Hold hold = root.AddComponent<Hold>();
            // Holding steps in the same direction as a click and replays the click sound.
            hold.by = by; hold.tick = click;
            // onClick fires on release; when the hold already stepped, this only clears ran.
            button.onClick.AddListener(() => { if (!hold.ran) Step(by); hold.ran = false; });
            if (click != null || hover != null)
            {
                NicksButtonSFX sfx = root.AddComponent<NicksButtonSFX>();
                sfx.button = button; sfx.sfxClick = click; sfx.sfxHover = hover;
            }
            else Plugin.Log.LogWarning("Map picker: no button sounds found; its arrows are silent.");
        }

        // Borrow the boarding pass's own button sounds, else those of a custom option toggle.
        internal static (SFX_Instance, SFX_Instance) ButtonSounds(BoardingPass pass)
        {
            // The first button-sound component with a click sound, searching inactive children
            // too.
            NicksButtonSFX passSounds = pass.GetComponentsInChildren<NicksButtonSFX>(true).FirstOrDefault(n => n.sfxClick != null);
            if (passSounds != null) return (passSounds.sfxClick, passSounds.sfxHover);
            // Second source: a toggle in the custom options window; with neither, both sounds are
            // null.
            CustomOptionToggle t = pass.customOptionsWindow != null
                ? pass.customOptionsWindow.GetComponentsInChildren<CustomOptionToggle>(true).FirstOrDefault(o => o.sfxClick != null) : null;
            return t != null ? (t.sfxClick, t.sfxHover) : (null, null);
        }

        // Generated, not shipped: a ring, sliced so it stretches into a pill.
        static Sprite PillOutline()
        {
            if (pill != null) return pill;
            // A 32 radius fills the 64-pixel texture, and the ring is the outer 10 pixels.
            const float r = 32f; const float w = 10f;   // radius and ring width
            const int T = 64;
            Texture2D tex = new Texture2D(T, T, TextureFormat.RGBA32, false) { name = "UltimateAscent Pill", wrapMode = TextureWrapMode.Clamp };
            Color32[] px = new Color32[T * T];
            for (int y = 0; y < T; y++)
            for (int x = 0; x < T; x++)
            {
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(r, r));
                // Full alpha where the pixel centre lies between radii 22 and 32, ramping over one
                // pixel at each edge.
                float cover = Mathf.Clamp01(r - d) * Mathf.Clamp01(d - (r - w));
                px[y * T + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(255f * cover));
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            // A 31-pixel border on every side leaves only the middle to stretch, so the ends stay
            // round as the pill widens.
            float border = r - 1f;
            // At 200 pixels per unit the sliced corners draw half as large as they would at 100.
            pill = Sprite.Create(tex, new Rect(0, 0, T, T), new Vector2(0.5f, 0.5f), 200f,
                0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
            pill.name = "UltimateAscent Pill";
            return pill;
        }

        /// <summary>
        /// Shared by all of the picker's code: the name label, its layout width, the biome setting
        /// that width was measured under, and the picker root, which stays null until Make
        /// succeeds.
        /// </summary>
        static TMP_Text label;
        static LayoutElement labelWidth;
        static bool? widthWithBiomes;
        static GameObject line;
        internal static TMP_Text Label => label;
        internal static GameObject Line => line;

        // The pick text follows the game language.
        static bool Russian => LocalizedText.CURRENT_LANGUAGE == LocalizedText.Language.Russian;

        /// <summary>
        /// ModSave keys for the day a pick was made and for the pick itself.
        /// </summary>
        const string DayKey = "map.day", PickKey = "map.pick";
        const float LabelSize = 22f, ChevronSize = 66f, ChevronLift = 12f, PillHeight = 36f, Outline = 5f;
        const float DiceSize = 30f;
        static Sprite dieFace;
        static Sprite pill;

        /// <summary>
        /// One dictionary per biome slot, in code order. The same letter can mean different biomes
        /// in different slots; 'S' is SHORE in the first slot and GLOOM in the last.
        /// </summary>
        static readonly Dictionary<char, string>[] BiomeNames =
        {
            new Dictionary<char, string> { ['S'] = "SHORE" },
            new Dictionary<char, string> { ['T'] = "TROPICS", ['R'] = "ROOTS" },
            new Dictionary<char, string> { ['A'] = "ALPINE", ['M'] = "MESA" },
            new Dictionary<char, string> { ['V'] = "CALDERA", ['S'] = "GLOOM" },
        };

        [HarmonyPatch(typeof(AirportCheckInKiosk), "LoadIslandMaster")]
        static class LoadPicked
        {
            // Ascents from 1337 up are left alone.
            [HarmonyPriority(Priority.Low)]
            static bool Prefix(AirportCheckInKiosk __instance, int ascent, byte[] serializedRunSettings, bool __runOriginal)
            {
                // Passes through unchanged when an earlier prefix already skipped the original,
                // for ascents at FinalAscentIndex and above, off the master client, or with no
                // baked maps.
                if (!__runOriginal || ascent >= BoardingPassUi.FinalAscentIndex || !Photon.Pun.PhotonNetwork.IsMasterClient || MapPicker.Count == 0) return __runOriginal;
                int pick = MapPicker.Picked;
                // Today's map is the game's own choice, so the original load runs.
                if (pick == MapPicker.Today) return true;
                BuilderMaps.Map b = MapPicker.Builder(pick);
                if (b != null)   // a builder map loads through TFA, by its path
                {
                    Plugin.Log.LogInfo($"Map picker: loading {MapPicker.Name(pick)} ({Path.GetFileName(b.Path)}) as TFA's FINAL ASCENT on ascent {ascent}.");
                    // Returning false after starting the builder map keeps the game from loading
                    // its own island too.
                    TfaMaps.Start(__instance, b.Path, ascent, serializedRunSettings);
                    return false;
                }
                string scene = SingletonAsset<MapBaker>.Instance.GetLevel(pick);
                // An empty scene path leaves the load to the game.
                if (string.IsNullOrEmpty(scene)) return true;
                Plugin.Log.LogInfo($"Map picker: loading {MapPicker.Name(pick)} ({scene}) instead of today's.");
                // The same RPC the game sends, with the picked scene.
                __instance.photonView.RPC("BeginIslandLoadRPC", Photon.Pun.RpcTarget.All, scene, ascent, serializedRunSettings);
                return false;
            }
        }

        // The boarding pass is built once and then only shown and hidden, so the chevrons live on it.
        [HarmonyPatch(typeof(BoardingPass), "UpdateAscent")]
        static class Shown
        {
            /// <summary>
            /// Builds the picker on the first call that succeeds, then refreshes its text,
            /// visibility and corner on every call.
            /// </summary>
            static void Postfix(BoardingPass __instance)
            {
                if (MapPicker.line == null) MapPicker.line = MapPicker.Make(__instance);
                MapPicker.Refresh();
            }
        }
    }
}
