// Stand-in for the game's scenes: "Airport" (the HUD, the boarding pass and its kiosk, the passport,
// a rope on its anchor, the game's services and the scout) and the level scenes MapBaker names ("Level_0".., one per map,
// its biomes from MapBaker.BiomeIDs): a mountain of six segments with ground, campfires, spawners,
// luggage, weather zones and hazards, what the plug-in finds there (Lookers, mimics, revive statues, a clown chest, a fly trap, the
// summit's hill), the sky's clock, the fog and its origins, the end screen, the local scout on the beach and the Scoutmaster.
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;

namespace Game.Content
{
    internal static class GameScenes
    {
        internal const string Airport = "Airport";

        // The segments' lengths along the climb and their rise.
        const float Length = 300f, Rise = 100f, Width = 120f;

        // The roots a scene build makes, switched on together at its end, as a scene wakes up once it is loaded.
        static readonly List<GameObject> roots = new List<GameObject>();

        internal static void Register()
        {
            SceneManager.Register(Airport, BuildAirport);
            MapBaker maps = SingletonAsset<MapBaker>.Instance;
            for (int i = 0; i < maps.ScenePaths.Length; i++)
            {
                string code = i < maps.BiomeIDs.Count ? maps.BiomeIDs[i] : "STAV";
                SceneManager.Register(maps.GetLevel(i), () => BuildLevel(code));
            }
        }

        static GameObject Root(string name)
        {
            var root = new GameObject(name);
            root.SetActive(false);
            roots.Add(root);
            return root;
        }

        static void WakeUp()
        {
            foreach (GameObject root in roots) root.SetActive(true);
            roots.Clear();
        }

        // ---- the airport ----

        static void BuildAirport()
        {
            Services();
            GameObject airport = Root("Airport");
            GameObject kiosk = Parts.Child(airport.transform, "AirportCheckInKiosk", new Vector3(0f, 0f, 10f));
            kiosk.AddComponent<PhotonView>();
            AirportCheckInKiosk checkIn = kiosk.AddComponent<AirportCheckInKiosk>();
            Parts.Child(airport.transform, "Floor", Vector3.down).AddComponent<BoxCollider>().size = new Vector3(100f, 2f, 100f);
            // The climbing wall's rope, hung from its anchor.
            GameObject hang = Parts.Child(airport.transform, "RopeAnchorWithRope", new Vector3(-10f, 6f, 10f));
            hang.AddComponent<PhotonView>();
            RopeAnchorWithRope withRope = hang.AddComponent<RopeAnchorWithRope>();
            withRope.anchor = Parts.Child(hang.transform, "Anchor").AddComponent<RopeAnchor>();
            withRope.ropePrefab = Resources.Load<GameObject>("Rope");
            GUIManager gui = Hud();
            gui.boardingPass = Pass(gui.transform, checkIn);
            Passport(gui.transform);
            WakeUp();
            Character scout = Scout(Vector3.zero);
            if (scout != null)
            {
                scout.inAirport = true;
                scout.refs.afflictions.m_inAirport = true;
            }
        }

        // The game's services, present in every scene.
        static void Services()
        {
            GameObject game = Root("GAME");
            game.AddComponent<PhotonView>();
            game.AddComponent<GameUtils>();
            game.AddComponent<SFX_Player>();
            game.AddComponent<GamefeelHandler>();
            game.AddComponent<Interaction>();
            game.AddComponent<AchievementManager>();
            game.AddComponent<Customization>();
            game.AddComponent<ZombieManager>();
            // The mushrooms' table: each kind's effect and the stamina it gives.
            MushroomManager mushrooms = game.AddComponent<MushroomManager>();
            mushrooms.mushroomEffects = new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 };
            mushrooms.mushroomStamAmt = new[] { 2f, 1f, 1f, 0.5f, 1f, 0.5f, 0f, 0f, 0.5f, 0f };
            GameObject camera = Parts.Child(game.transform, "MainCamera", new Vector3(0f, 1.7f, -3f));
            camera.AddComponent<MainCamera>().cam = camera.AddComponent<Camera>();
            camera.AddComponent<MainCameraMovement>();
            foreach (string sound in new[] { "SFXI Dmg Impact 1", "SFXI Dmg Impact 2", "SFXI Dmg Fire 1", "SFXI Torch Impact 2",
                                             "SFXI KickAttempt", "SFXI ScoutMaster Grab Swing 1", "SFXI Heal Hunger Normal" })
                Parts.Sound(sound);
        }

        // The HUD: the stamina bar, the item in hand, the notice that the gloom rises and the backpack wheel.
        static GUIManager Hud()
        {
            GameObject root = Root("GUIManager");
            root.AddComponent<RectTransform>().sizeDelta = new Vector2(1920f, 1080f);
            root.AddComponent<Canvas>();
            GUIManager gui = root.AddComponent<GUIManager>();
            gui.bar = Ui(root.transform, "StaminaBar", new Vector2(0f, -480f), new Vector2(600f, 40f)).gameObject.AddComponent<StaminaBar>();
            gui.bar.gameObject.AddComponent<Image>();
            RectTransform item = Ui(root.transform, "TemporaryItem", new Vector2(0f, -400f), new Vector2(80f, 80f));
            InventoryItemUI slot = item.gameObject.AddComponent<InventoryItemUI>();
            slot.icon = Ui(item, "Icon", Vector2.zero, new Vector2(64f, 64f)).gameObject.AddComponent<RawImage>();
            slot.nameText = Text(item, "Name", "", new Vector2(0f, 50f), Color.white);
            slot.fuelBar = Ui(item, "Fuel", new Vector2(0f, -45f), new Vector2(64f, 6f)).gameObject.AddComponent<Image>();
            gui.temporaryItem = slot;
            gui.gloomRises = Ui(root.transform, "GloomRises", new Vector2(0f, 300f), new Vector2(800f, 80f)).gameObject;
            Text(gui.gloomRises.transform, "Text", "THE GLOOM RISES", Vector2.zero, Color.white);
            gui.gloomRises.SetActive(false);
            // The backpack wheel: slice 0 wears the pack, the next four are its slots; two spare slices lie beside them.
            RectTransform wheel = Ui(root.transform, "BackpackWheel", Vector2.zero, new Vector2(600f, 600f));
            gui.backpackWheel = wheel.gameObject.AddComponent<BackpackWheel>();
            gui.backpackWheel.chosenItemText = Text(wheel, "ChosenItem", "", Vector2.zero, Color.white);
            var slices = new BackpackWheelSlice[7];
            for (int i = 0; i < slices.Length; i++)
            {
                RectTransform slice = Ui(wheel, "UI_BackpackSegment (" + (i + 1) + ")", Vector2.zero, new Vector2(300f, 300f));
                slices[i] = slice.gameObject.AddComponent<BackpackWheelSlice>();
                slices[i].image = Ui(slice, "Icon", new Vector2(0f, 200f), new Vector2(64f, 64f)).gameObject.AddComponent<RawImage>();
            }
            gui.backpackWheel.slices = new[] { slices[0], slices[1], slices[2], slices[3], slices[4] };
            wheel.gameObject.SetActive(false);
            return gui;
        }

        // The boarding pass: a card with the ascent roundel (gate, attempts and completions), the
        // ascent's title and description, the reward, the arrows and the start button, and the
        // custom run's options.
        static BoardingPass Pass(Transform canvas, AirportCheckInKiosk kiosk)
        {
            RectTransform root = Ui(canvas, "BoardingPass", Vector2.zero, new Vector2(1400f, 700f));
            RectTransform card = Ui(root, "Card", Vector2.zero, new Vector2(1400f, 700f));
            card.gameObject.AddComponent<Image>().color = new Color(0.95f, 0.93f, 0.85f);
            RectTransform header = Ui(card, "Header", new Vector2(0f, 300f), new Vector2(1400f, 100f));
            header.gameObject.AddComponent<Image>().color = new Color(0.2f, 0.4f, 0.8f);
            Text(header, "Title", "BOARDING PASS", Vector2.zero, Color.white);
            BoardingPass pass = root.gameObject.AddComponent<BoardingPass>();
            pass.kiosk = kiosk;
            // The player's name at the card's left, the roundel's columns to the right of it.
            pass.playerName = Text(card, "PlayerName", PhotonNetwork.LocalPlayer.NickName, new Vector2(-520f, 200f), Color.black);

            RectTransform roundel = Ui(card, "Ascent", new Vector2(-200f, 0f), new Vector2(600f, 400f));
            Text(roundel, "Gate", "ASCENT", new Vector2(-50f, 150f), Color.black);
            Text(roundel, "Gate (1)", "0", new Vector2(-50f, 110f), Color.black);
            Text(roundel, "From", "FROM:", new Vector2(100f, 150f), Color.black);
            Text(roundel, "From (1)", "AIRPORT", new Vector2(100f, 110f), Color.black);
            Text(roundel, "To", "TO:", new Vector2(250f, 150f), Color.black);
            Text(roundel, "To (1)", "SUMMIT", new Vector2(250f, 110f), Color.black);
            Ui(roundel, "DottedLine", new Vector2(280f, 0f), new Vector2(4f, 380f)).gameObject.AddComponent<Image>();
            RectTransform texts = Ui(roundel, "Description", new Vector2(0f, -60f), new Vector2(560f, 240f));
            pass.ascentTitle = Text(texts, "AscentTitle", "", new Vector2(0f, 90f), new Color(0.2f, 0.4f, 0.8f));
            pass.ascentDesc = Text(texts, "AscentDesc", "", new Vector2(0f, -20f), Color.black);
            pass.ascentDesc.fontSize = 24f;

            RectTransform reward = Ui(card, "Reward", new Vector2(350f, 0f), new Vector2(300f, 200f));
            pass.reward = reward.gameObject;
            Text(reward, "RewardLabel", "REWARD:", new Vector2(0f, 70f), Color.black);
            pass.rewardText = Text(reward, "RewardText", "", new Vector2(0f, 20f), Color.black);
            pass.rewardImage = Ui(reward, "RewardImage", new Vector2(0f, -50f), new Vector2(80f, 40f)).gameObject.AddComponent<Image>();

            pass.startGameButton = Button(card, "StartGame", new Vector2(450f, -250f), pass.StartGame);
            pass.incrementAscentButton = Button(card, "IncrementAscent", new Vector2(150f, -250f), pass.IncrementAscent);
            pass.decrementAscentButton = Button(card, "DecrementAscent", new Vector2(-550f, -250f), pass.DecrementAscent);

            RectTransform options = Ui(card, "CustomOptions", new Vector2(0f, -600f), new Vector2(1400f, 400f));
            CustomOptionsWindow window = options.gameObject.AddComponent<CustomOptionsWindow>();
            // The item switches in a column of their own: the mystical items' list under the others'.
            RectTransform items = Ui(options, "Items", Vector2.zero, new Vector2(500f, 400f));
            window.spawnPoolList = ItemList(items, "SpawnPoolList", new Vector2(0f, 100f), 200f);
            window.mysticalSpawnPoolList = ItemList(items, "MysticalSpawnPoolList", new Vector2(0f, -125f), 150f);
            RectTransform toggleRow = Ui(card, "ItemToggle", Vector2.zero, new Vector2(200f, 40f));
            toggleRow.gameObject.SetActive(false);
            CustomOptionItemToggle itemToggle = toggleRow.gameObject.AddComponent<CustomOptionItemToggle>();
            itemToggle.toggle = Toggle(toggleRow);
            itemToggle.text = Localized(Text(toggleRow, "Label", "", new Vector2(40f, 0f), Color.white), "");
            window.itemTogglePrefab = itemToggle;
            RectTransform gameplay = Ui(options, "Gameplay", new Vector2(-450f, 0f), new Vector2(400f, 400f));
            RunSettings.SETTINGTYPE[] rows = { RunSettings.SETTINGTYPE.AirportCheck, RunSettings.SETTINGTYPE.ClimbingStamina, RunSettings.SETTINGTYPE.SwitchMiniRunStart };
            for (int i = 0; i < rows.Length; i++) Multi(gameplay, rows[i], new Vector2(0f, 150f - 60f * i));
            RectTransform threats = Ui(options, "Threats", new Vector2(450f, 0f), new Vector2(400f, 400f));
            // The threats in columns: a grid filled top to bottom, rows as many as fit.
            GridLayoutGroup grid = threats.gameObject.AddComponent<GridLayoutGroup>();
            grid.startAxis = GridLayoutGroup.Axis.Vertical;
            grid.cellSize = new Vector2(200f, 50f);
            grid.spacing = new Vector2(0f, 5f);
            RunSettings.SETTINGTYPE[] kinds =
            {
                RunSettings.SETTINGTYPE.Sun, RunSettings.SETTINGTYPE.StormRain, RunSettings.SETTINGTYPE.StormSnow, RunSettings.SETTINGTYPE.StormWind,
                RunSettings.SETTINGTYPE.Tornado, RunSettings.SETTINGTYPE.Bees, RunSettings.SETTINGTYPE.Scorps, RunSettings.SETTINGTYPE.Snake,
                RunSettings.SETTINGTYPE.MtnGoats, RunSettings.SETTINGTYPE.Treacherous, RunSettings.SETTINGTYPE.BigEruption, RunSettings.SETTINGTYPE.Traps,
                RunSettings.SETTINGTYPE.Hazard_Mimic,
            };
            for (int i = 0; i < kinds.Length; i++)
            {
                RectTransform row = Ui(threats, "Option_" + kinds[i], new Vector2(0f, 180f - 30f * i), new Vector2(300f, 30f));
                CustomOptionToggle option = row.gameObject.AddComponent<CustomOptionToggle>();
                option.settingType = kinds[i];
                option.toggle = Toggle(row);
                option.sfxClick = Parts.Sound("SFXI UI Click");
                Localized(Text(row, "Label", kinds[i].ToString().ToUpperInvariant(), new Vector2(40f, 0f), Color.white), "THREAT_" + kinds[i].ToString().ToUpperInvariant());
            }
            pass.customOptionsWindow = window;
            root.gameObject.SetActive(true);
            return pass;
        }

        // A list of item switches, two to a row.
        static RectTransform ItemList(Transform parent, string name, Vector2 at, float height)
        {
            RectTransform list = Ui(parent, name, at, new Vector2(500f, height));
            GridLayoutGroup grid = list.gameObject.AddComponent<GridLayoutGroup>();
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 2;
            grid.cellSize = new Vector2(240f, 40f);
            grid.spacing = new Vector2(10f, 5f);
            return list;
        }

        // The passport: its name, a page of buttons for the looks, and the scout it dresses.
        static void Passport(Transform canvas)
        {
            RectTransform root = Ui(canvas, "Passport", Vector2.zero, new Vector2(1200f, 800f));
            Ui(root, "BG", new Vector2(0f, -200f), new Vector2(1200f, 400f)).gameObject.AddComponent<Image>();
            Ui(root, "BG (1)", new Vector2(0f, 200f), new Vector2(1200f, 400f)).gameObject.AddComponent<Image>();
            PassportManager manager = root.gameObject.AddComponent<PassportManager>();
            manager.nameText = Text(root, "Name", "SCOUT", new Vector2(0f, -20f), Color.black);
            var buttons = new PassportButton[8];
            for (int i = 0; i < buttons.Length; i++)
            {
                RectTransform button = Ui(root, "PassportButton (" + i + ")", new Vector2(-350f + 100f * i, -250f), new Vector2(90f, 90f));
                button.gameObject.AddComponent<Image>();
                buttons[i] = button.gameObject.AddComponent<PassportButton>();
                buttons[i].manager = manager;
            }
            manager.buttons = buttons;
            GameObject dummy = Parts.Child(root, "Dummy", new Vector3(400f, 0f, 0f));
            manager.dummy = dummy.AddComponent<PlayerCustomizationDummy>();
            GameObject scout = Object.Instantiate(Resources.Load<GameObject>("Character").transform.Find("Scout").gameObject, dummy.transform);
            scout.name = "Scout";
            manager.dummy.refs = scout.GetComponent<CustomizationRefs>();
            root.gameObject.SetActive(false);
        }

        // ---- a level ----

        static readonly (Segment segment, string name)[] Climb =
        {
            (Segment.Beach, "Beach_Segment"), (Segment.Tropics, "Jungle_Segment"), (Segment.Alpine, "Snow_Segment"),
            (Segment.Caldera, "Caldera_Segment"), (Segment.TheKiln, "Volcano_Segment"), (Segment.Peak, "Peak_Segment"),
        };

        // The map whose biomes the code names, one letter per slot: S; T or R; A or M; V (the volcano) or S (the Gloom).
        static void BuildLevel(string code)
        {
            Services();
            GUIManager gui = Hud();
            // The ascent line the HUD shows as the climb starts.
            AscentUI ascentLine = Ui(gui.transform, "AscentUI", new Vector2(0f, 450f), new Vector2(800f, 60f)).gameObject.AddComponent<AscentUI>();
            ascentLine.text = Text(ascentLine.transform, "Text", "", Vector2.zero, Color.white);
            // The end screen, shut until the run is won: a row of badges, and a new cosmetic's title and icon.
            RectTransform end = Ui(gui.transform, "EndScreen", Vector2.zero, new Vector2(1200f, 800f));
            EndScreen screen = end.gameObject.AddComponent<EndScreen>();
            screen.badgeParentTF = Ui(end, "Badges", new Vector2(0f, 200f), new Vector2(1000f, 120f));
            screen.badge = Ui(end, "Badge", Vector2.zero, new Vector2(100f, 100f)).gameObject.AddComponent<BadgeUI>();
            screen.badge.icon = screen.badge.gameObject.AddComponent<RawImage>();
            screen.badge.gameObject.SetActive(false);
            screen.cosmeticUnlockTitle = Text(end, "CosmeticUnlockTitle", "", new Vector2(0f, -100f), Color.white);
            screen.cosmeticUnlockIcon = Ui(end, "CosmeticUnlockIcon", new Vector2(0f, -200f), new Vector2(100f, 100f)).gameObject.AddComponent<RawImage>();
            end.gameObject.SetActive(false);
            GameObject sky = Root("Sky");
            DayNightManager day = sky.AddComponent<DayNightManager>();
            day.sun = Parts.Child(sky.transform, "Sun", Vector3.up * 500f).AddComponent<Light>();
            // The fog round the island, far out until it closes in, and what moves it.
            GameObject fog = Root("FogSphere");
            FogSphere sphere = fog.AddComponent<FogSphere>();
            sphere.rend = Parts.Look(fog.transform, "Sphere", "FogSphere", "M_FogSphere", Vector3.one, collider: false);
            sphere.currentSize = 5000f;
            OrbFogHandler orb = fog.AddComponent<OrbFogHandler>();
            orb.sphere = sphere;
            orb.origins = FogOrigins();

            GameObject map = Root("Map");
            map.AddComponent<MountainProgressHandler>();
            var segments = new MapHandler.MapSegment[Climb.Length];
            bool gloom = code.Length > 3 && code[3] == 'S';
            for (int i = 0; i < Climb.Length; i++)
            {
                Biome.BiomeType biome = BiomeOf(i, code);
                string name = i == 4 && gloom ? "Temple_Segment" : Climb[i].name;
                GameObject part = Parts.Child(map.transform, name, new Vector3(0f, Rise * i, Length * i));
                // The ground's own biome: under the volcano's fourth segment the caldera, under the Gloom's the Gloom, its floor a swamp.
                part.AddComponent<Biome>().biomeType = i == 3 ? (gloom ? Biome.BiomeType.Gloom : Biome.BiomeType.Caldera) : biome;
                GameObject ground = Parts.Child(part.transform, biome == Biome.BiomeType.Alpine ? "Cliff" : i == 3 && gloom ? "SwampGround" : "Terrain", new Vector3(0f, -1f, Length / 2f));
                ground.layer = LayerMask.NameToLayer("Terrain");
                ground.AddComponent<BoxCollider>().size = new Vector3(Width, 2f, Length);
                segments[i] = new MapHandler.MapSegment
                {
                    biome = biome,
                    segmentParent = part,
                    segmentCampfire = i < Climb.Length - 1 ? Campfire(part.transform) : null,
                    wallNext = i < Climb.Length - 1 ? Wall(part.transform) : null,
                    wallPrevious = i > 0 ? segments[i - 1].wallNext : null,
                };
                Furnish(part.transform, i, biome);
                Landmarks(part.transform, i, biome);
            }
            MapHandler handler = map.AddComponent<MapHandler>();
            handler.segments = segments;
            map.AddComponent<LevelStart>();
            Root("RunManager").AddComponent<RunManager>();
            // Where players who join late are made.
            GameObject spawner = Root("CharacterSpawner");
            spawner.AddComponent<PhotonView>();
            CharacterSpawner characters = spawner.AddComponent<CharacterSpawner>();
            characters.spawnPoint = new Vector3(0f, 0.1f, 5f);
            GameHandler.PlayersHaveLeftShore = false;
            MapHandler.LastSeenCampfireIsSafe = false;
            WakeUp();
            // The local scout is made new by the level's spawner, at its spawn point.
            characters.SpawnMyPlayerCharacter(SpawnFlavor.Start, true);
        }

        static Biome.BiomeType BiomeOf(int segment, string code)
        {
            char letter = segment < code.Length ? code[segment] : ' ';
            switch (segment)
            {
                case 0: return Biome.BiomeType.Shore;
                case 1: return letter == 'R' ? Biome.BiomeType.Roots : Biome.BiomeType.Tropics;
                case 2: return letter == 'M' ? Biome.BiomeType.Mesa : Biome.BiomeType.Alpine;
                case 3: return letter == 'S' ? Biome.BiomeType.Caldera : Biome.BiomeType.Volcano;
                case 4: return code.Length > 3 && code[3] == 'S' ? Biome.BiomeType.Kiln : Biome.BiomeType.Volcano;
                default: return Biome.BiomeType.Peak;
            }
        }

        // A segment's campfire, at its far end.
        static GameObject Campfire(Transform part)
        {
            GameObject root = Parts.Child(part, "Campfire", new Vector3(0f, 0f, Length - 20f));
            GameObject fire = Parts.Child(root.transform, "Campfire");
            fire.AddComponent<PhotonView>();
            Campfire campfire = fire.AddComponent<Campfire>();
            campfire.safeZone = Parts.Child(fire.transform, "SafeZone");
            // Its flames, which burn whoever stands in them while its safe zone is on.
            StatusEmitter flames = Parts.Child(campfire.safeZone.transform, "Flames").AddComponent<StatusEmitter>();
            flames.statusType = CharacterAfflictions.STATUSTYPE.Hot;
            flames.radius = 1f;
            fire.AddComponent<SphereCollider>().radius = 1f;
            return root;
        }

        // The fog wall between a segment and the next.
        static GameObject Wall(Transform part)
        {
            GameObject wall = Parts.Child(part, "FogWall", new Vector3(0f, 50f, Length));
            wall.AddComponent<BoxCollider>().size = new Vector3(Width, 120f, 1f);
            return wall;
        }

        // What lies in each segment: spawners, luggage and what its biome brings.
        static void Furnish(Transform part, int segment, Biome.BiomeType biome)
        {
            Luggage(part, "LuggageSmall", new Vector3(-20f, 0f, 60f), SpawnPool.Luggage_01, 1);
            Luggage(part, "LuggageBig", new Vector3(20f, 0f, 120f), SpawnPool.Luggage_02, 2);
            Luggage(part, "LuggageEpic", new Vector3(-10f, 0f, 200f), segment >= 2 ? SpawnPool.Luggage_03 : SpawnPool.Luggage_02, 3);
            Shrooms(part, new Vector3(15f, 0f, 40f));
            Shrooms(part, new Vector3(-25f, 0f, 160f));
            Shrooms(part, new Vector3(30f, 0f, 100f));
            Shrooms(part, new Vector3(-5f, 0f, 240f));
            Shrooms(part, new Vector3(-40f, 0f, 20f));
            Shrooms(part, new Vector3(40f, 0f, 130f));
            Shrooms(part, new Vector3(-35f, 0f, 220f));
            Shrooms(part, new Vector3(20f, 0f, 265f));
            switch (biome)
            {
                case Biome.BiomeType.Shore:
                    for (int i = 0; i < 4; i++) Parts.Child(part, "SpawnPoint (" + i + ")", new Vector3(-3f + 2f * i, 0f, 5f)).AddComponent<SpawnPoint>();
                    GameObject plane = Parts.Child(part, "crashed plane", new Vector3(8f, 0f, 12f));
                    Parts.Child(plane.transform, "BackpackSpawner").AddComponent<SingleItemSpawner>().prefab = GameItems.All["Backpack"].gameObject;
                    Bush(part, new Vector3(-15f, 0f, 30f), SpawnPool.BerryBushBeach);
                    Parts.Child(part, "Sea", new Vector3(60f, -1f, 150f)).AddComponent<WaterZone>().zoneBounds = new Bounds(new Vector3(60f, -1f, 150f), new Vector3(10f, 2f, 300f));
                    break;
                case Biome.BiomeType.Tropics:
                case Biome.BiomeType.Roots:
                    Bush(part, new Vector3(10f, 0f, 80f), SpawnPool.BerryBushJungle);
                    GameObject vine = Parts.Child(part, "BerryVine", new Vector3(-5f, 4f, 100f));
                    Spots(vine.AddComponent<BerryVine>(), SpawnPool.JungleVine, 2);
                    Transform trees = Parts.Child(part, "Trees").transform;
                    for (int i = 0; i < 3; i++)
                    {
                        GameObject tree = Parts.Child(trees, "GiantTree", new Vector3(-30f + 30f * i, 0f, 150f));
                        tree.layer = LayerMask.NameToLayer("Terrain");
                        tree.AddComponent<BoxCollider>().size = new Vector3(3f, 40f, 3f);
                        tree.GetComponent<BoxCollider>().center = new Vector3(0f, 20f, 0f);
                        // Four boughs up the trunk, one to each side, wide enough to rest on.
                        for (int b = 0; b < 4; b++)
                        {
                            GameObject bough = Parts.Child(tree.transform, "Branch", Quaternion.Euler(0f, 90f * b, 0f) * new Vector3(4f, 8f + 9f * b, 0f));
                            bough.layer = tree.layer;
                            bough.AddComponent<BoxCollider>().size = new Vector3(5f, 1f, 5f);
                        }
                    }
                    // The jungle floor's grass: a blade every metre along the middle of the segment.
                    GrassChunk grass = Parts.Child(part, "GrassChunk").AddComponent<GrassChunk>();
                    for (float x = -20f; x <= 20f; x += 1f)
                        for (float z = 30f; z <= 270f; z += 1f)
                            grass.GrassPoints.Add(new GrassChunk.GrassPoint { worldPos = part.position + new Vector3(x, 0f, z) });
                    Zone(part, "RainStorm", CharacterAfflictions.STATUSTYPE.Cold);
                    Waterfall(part, new Vector3(40f, 0f, 200f));
                    break;
                case Biome.BiomeType.Alpine:
                case Biome.BiomeType.Mesa:
                    Zone(part, biome == Biome.BiomeType.Alpine ? "SnowStorm" : "WindStorm", CharacterAfflictions.STATUSTYPE.Cold);
                    // The Alpine's climbers' suitcases, two spots each, along both sides of the trail.
                    if (biome == Biome.BiomeType.Alpine)
                        for (int i = 0; i < 12; i++) Luggage(part, "LuggageSmall (" + (i + 1) + ")", new Vector3(i % 2 == 0 ? -45f : 45f, 0f, 30f + 20f * i), SpawnPool.Luggage_01, 2);
                    if (biome == Biome.BiomeType.Mesa)
                    {
                        // The sun's box: the transform's place and scale.
                        GameObject sun = Parts.Child(part, "HotSun", Vector3.forward * Length / 2f);
                        sun.transform.localScale = new Vector3(Width, 200f, Length);
                        sun.AddComponent<HotSun>().bounds = new Bounds(sun.transform.position, sun.transform.localScale);
                    }
                    break;
                case Biome.BiomeType.Volcano when segment == 3:
                    // The lava river runs in its channel below the trail.
                    GameObject river = Parts.Child(part, "River", new Vector3(30f, -10f, 150f));
                    river.AddComponent<BoxCollider>().size = new Vector3(10f, 1f, 200f);
                    river.AddComponent<Lava>();
                    river.AddComponent<LavaRiver>();
                    Burns(river);
                    // Its own animation moves it up and down.
                    river.AddComponent<Animator>();
                    // High rocks over the lava, two of them with nests.
                    for (int i = 0; i < 6; i++) Rock(part, new Vector3(i % 2 == 0 ? -40f : 40f, 0f, 70f + 50f * (i / 2)), new Vector3(8f, 30f, 8f), i < 2);
                    break;
                case Biome.BiomeType.Caldera:
                    Parts.Child(part, "CattailSpawner", new Vector3(5f, 0f, 70f)).AddComponent<SingleItemSpawner>().prefab = GameItems.All["Glizzy_CattailVariant"].gameObject;
                    GameObject field = Parts.Child(part, "GloomField", new Vector3(0f, 0f, 150f));
                    field.AddComponent<Peak.StatusFieldGloom>().radius = 40f;
                    // The fog lies over the swamp, five metres deep.
                    BoxCollider fog = field.AddComponent<BoxCollider>();
                    fog.isTrigger = true;
                    fog.size = new Vector3(Width, 10f, Length);
                    // A hill out of the fog with two nests, and a banana vine.
                    Rock(part, new Vector3(0f, 0f, 200f), new Vector3(60f, 20f, 60f), false);
                    Nest(part, new Vector3(-20f, 20f, 185f));
                    Nest(part, new Vector3(20f, 20f, 215f));
                    GameObject bananas = Parts.Child(part, "BerryVine", new Vector3(-30f, 4f, 100f));
                    BerryVine bunches = bananas.AddComponent<BerryVine>();
                    bunches.spawns = bananas.AddComponent<SpawnList>();
                    bunches.spawns.items.Add(new SpawnList.SpawnEntry { prefab = GameItems.All["Berrynana Yellow"].gameObject, weight = 1 });
                    bunches.spawnMode = Spawner.SpawnMode.SpawnList;
                    bunches.baseSpawnChance = 0.2f;
                    Spots(bunches, SpawnPool.None, 2);
                    break;
                case Biome.BiomeType.Volcano:
                case Biome.BiomeType.Kiln:
                    LavaRising rising = Parts.Child(part, "RisingLava", new Vector3(0f, -10f, 150f)).AddComponent<LavaRising>();
                    rising.requiredSegment = Segment.TheKiln;
                    // The Citadel's rising walls are its own kind of rising field.
                    if (biome == Biome.BiomeType.Kiln) rising.risingFieldType = LavaRising.RisingFieldType.CITADEL;
                    else
                    {
                        // The Kiln's lava rises in real time from the segment's floor to its top.
                        rising.risingFieldType = LavaRising.RisingFieldType.Realtime;
                        rising.lava = Parts.Look(rising.transform, "Lava", "Lava", "M_Lava", new Vector3(Width, 1f, Length), collider: false).transform;
                        rising.topTransform = Parts.Child(rising.transform, "Top", Vector3.up * 90f).transform;
                        Burns(rising.lava.gameObject);
                        // And the volcano's own rising field, which rises over its travel time once its wait is over.
                        LavaRising volcano = Parts.Child(part, "VolcanoLava", new Vector3(0f, -10f, 150f)).AddComponent<LavaRising>();
                        volcano.requiredSegment = Segment.TheKiln;
                        (volcano.risingFieldType, volcano.initialWaitTime) = (LavaRising.RisingFieldType.Volcano, 45f);
                        // A stone on the Kiln's floor that turns those who touch it to stone.
                        GameObject stone = Parts.Child(part, "PetrifyingStone", new Vector3(30f, 1f, 150f));
                        stone.AddComponent<BoxCollider>();
                        stone.AddComponent<CollisionModifier>().applyPetrify = true;
                    }
                    // The Kiln's eruptions: a blast, kept as an inactive template under its spawner.
                    GameObject eruptions = Parts.Child(part, "EruptionSpawner", new Vector3(0f, 0f, 200f));
                    GameObject eruption = Parts.Child(eruptions.transform, "Eruption");
                    eruption.AddComponent<AOE>();
                    eruption.SetActive(false);
                    eruptions.AddComponent<EruptionSpawner>().eruption = eruption;
                    break;
                case Biome.BiomeType.Peak:
                    Parts.Child(part, "PeakHandler", new Vector3(0f, 20f, 150f)).AddComponent<PeakHandler>();
                    break;
            }
            Hazards(part, segment, biome);
        }

        // ---- the biomes' climbing aids, traps and creatures ----

        static void Hazards(Transform part, int segment, Biome.BiomeType biome)
        {
            switch (biome)
            {
                case Biome.BiomeType.Tropics:
                case Biome.BiomeType.Roots:
                    // A vine hangs from the middle tree's lowest bough down to a metre over the ground.
                    GameObject vine = Parts.Child(part, "JungleVine", new Vector3(7f, 0f, 150f));
                    vine.AddComponent<PhotonView>();
                    vine.AddComponent<JungleVine>();
                    for (int i = 0; i < 6; i++) Parts.Child(vine.transform, "Point (" + i + ")", Vector3.up * (1f + 1.5f * i));
                    if (biome != Biome.BiomeType.Roots) break;
                    // The Roots' bouncy mushroom, and a napberry's sleepy orb.
                    GameObject pad = Parts.Child(part, "Bounce", new Vector3(-15f, 0.5f, 120f));
                    pad.AddComponent<BoxCollider>().size = new Vector3(3f, 1f, 3f);
                    CollisionModifier bounce = pad.AddComponent<CollisionModifier>();
                    bounce.useBounceCoroutine = true;
                    bounce.staminaBackOnBounce = 0.3f;
                    Parts.Child(part, "SleepyOrb", new Vector3(25f, 1f, 70f)).AddComponent<OrbThatMakesYouSleepy>();
                    break;
                case Biome.BiomeType.Mesa:
                    // Where the Mesa's tornadoes rise, in a corner off the trail.
                    Parts.Child(part, "TornadoSpawner", new Vector3(50f, 0f, 20f)).AddComponent<TornadoSpawner>().tornadoPrefab = Resources.Load<GameObject>("Tornado").GetComponent<Tornado>();
                    break;
                case Biome.BiomeType.Caldera:
                    Gloom(part);
                    break;
                case Biome.BiomeType.Kiln:
                    Citadel(part);
                    break;
                case Biome.BiomeType.Volcano when segment == 4:
                    // A face of hot rock in the Kiln.
                    CollisionModifier hot = Rockface(part, "HotRock", new Vector3(20f, 10f, 100f), new Vector3(6f, 20f, 1f)).AddComponent<CollisionModifier>();
                    hot.statusType = CharacterAfflictions.STATUSTYPE.Hot;
                    hot.damage = 0.1f;
                    break;
            }
        }

        // The Gloom's ghosts, a spot safe from it, its ravens' perch, a worm come out early, and the Caldera's fire rising from under the swamp with its own fog.
        static void Gloom(Transform part)
        {
            // Ghosts come for the scouts below the fog's top and short of the far end.
            GameObject ghosts = Parts.Child(part, "GhostBallSpawner", new Vector3(0f, 10f, 150f));
            ghosts.AddComponent<PhotonView>();
            GhostBallSpawner spawner = ghosts.AddComponent<GhostBallSpawner>();
            spawner.maxHeightTransform = ghosts.transform;
            spawner.spawnMaxDepthTransform = Parts.Child(ghosts.transform, "MaxDepth", Vector3.forward * 130f).transform;
            spawner.ghostPrefab = GamePrefabs.Ghost;
            // A lit spot in the fog that keeps the Gloom off those in it.
            Parts.Child(part, "GloomSafeZone", new Vector3(-30f, 0f, 120f)).AddComponent<GloomSafeZone>();
            Parts.Child(part, "RavenPerch", new Vector3(20f, 8f, 70f)).AddComponent<Peak.Island.RavenPerch>().voiceThiefPrefab = GamePrefabs.Raven;
            Parts.Child(part, "EarlyWormSpawner", new Vector3(10f, 0f, 60f)).AddComponent<SingleItemSpawner>().prefab = GameItems.All["EarlyWorm"].gameObject;
            LavaRising fire = Parts.Child(part, "CalderaFire", new Vector3(0f, -30f, 150f)).AddComponent<LavaRising>();
            fire.risingFieldType = LavaRising.RisingFieldType.CalderaFire;
            fire.requiredSegment = Segment.Caldera;
            GameObject fog = Parts.Child(fire.transform, "GloomField");
            fog.AddComponent<Peak.StatusFieldGloom>().radius = 20f;
            fire.lava = fog.transform;
            fire.topTransform = Parts.Child(fire.transform, "Top", Vector3.up * 40f).transform;
        }

        // The Citadel's traps along its hall, and a wall with a ladder up it.
        static void Citadel(Transform part)
        {
            // The arrow trap shoots across the hall.
            GameObject arrows = Parts.Child(part, "ArrowTrap", new Vector3(-20f, 1.5f, 100f));
            arrows.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            arrows.AddComponent<PhotonView>();
            arrows.AddComponent<ArrowShooter>().lineRenderer = arrows.AddComponent<LineRenderer>();
            // A saw running to and fro that bites at first touch, and a tower's saw that bites by its timeout.
            Saw(part, "MovingSawBlade", new Vector3(-10f, 1f, 130f), 0.1f, 1f, 0f);
            Saw(part, "TowerSaw", new Vector3(10f, 1f, 130f), 0f, 0f, 2f);
            GameObject roller = Parts.Child(part, "SpikeRoller", new Vector3(0f, 1f, 160f));
            roller.AddComponent<BoxCollider>().size = new Vector3(6f, 1f, 1f);
            SpikeRoller spin = roller.AddComponent<SpikeRoller>();
            spin.rb = roller.AddComponent<Rigidbody>();
            spin.rb.isKinematic = true;
            spin.roller = new[] { Parts.Child(roller.transform, "Roller").transform };
            // The spike ball, a body moved by its swing, swings across the arrow trap's line.
            SwingingAxe ball = Parts.Child(part, "SpikeBall", new Vector3(0f, 7.5f, 100f)).AddComponent<SwingingAxe>();
            ball.gameObject.AddComponent<Rigidbody>().isKinematic = true;
            ball.spikeHead = Parts.Child(ball.transform, "SpikeHead", Vector3.down * 6f).transform;
            ball.spikeHead.gameObject.AddComponent<SphereCollider>();
            GameObject plate = Parts.Child(part, "SpikeTrap", new Vector3(-10f, 0f, 70f));
            plate.AddComponent<PhotonView>();
            plate.AddComponent<SpikeTrap>();
            BoxCollider step = plate.AddComponent<BoxCollider>();
            (step.isTrigger, step.size) = (true, new Vector3(2f, 0.2f, 2f));
            Rockface(part, "Wall", new Vector3(20f, 10f, 100f), new Vector3(12f, 20f, 1f));
            Rockface(part, "Ladder", new Vector3(23f, 10f, 99.4f), new Vector3(1f, 20f, 0.2f)).AddComponent<ClimbModifierSurface>().staminaUsageMultiplier = 0.3f;
        }

        // A lava surface: a scout touching it is burnt and bounced off, with stamina back as from any bounce.
        static void Burns(GameObject lava)
        {
            CollisionModifier surface = lava.AddComponent<CollisionModifier>();
            (surface.statusType, surface.damage, surface.staminaBackOnBounce) = (CharacterAfflictions.STATUSTYPE.Hot, 0.1f, 0.1f);
        }

        static void Saw(Transform part, string name, Vector3 at, float injury, float cooldown, float timeout)
        {
            GameObject blade = Parts.Child(part, name, at);
            blade.AddComponent<SphereCollider>().isTrigger = true;
            MovingSawBlade saw = blade.AddComponent<MovingSawBlade>();
            (saw.initialInjury, saw.initialInjuryCooldown, saw.timeout) = (injury, cooldown, timeout);
        }

        // A face of rock to climb, on the terrain's layer, its front toward the climb's start.
        static GameObject Rockface(Transform part, string name, Vector3 at, Vector3 size)
        {
            GameObject face = Parts.Child(part, name, at);
            face.layer = LayerMask.NameToLayer("Terrain");
            face.AddComponent<BoxCollider>().size = size;
            return face;
        }

        static void Luggage(Transform part, string name, Vector3 at, SpawnPool pool, int spots)
        {
            GameObject luggage = Parts.Child(part, name, at);
            luggage.AddComponent<PhotonView>();
            Luggage spawner = luggage.AddComponent<Luggage>();
            spawner.spawnOnStart = false;
            Spots(spawner, pool, spots);
            // The chest's body, with its lid on it.
            MeshRenderer body = Parts.Look(luggage.transform, "luggage", "Luggage_Body", "M_" + name, new Vector3(0.8f, 0.5f, 0.4f));
            Parts.Look(body.transform, "Lid", "Luggage_Lid", "M_" + name, new Vector3(0.8f, 0.1f, 0.4f), collider: false).transform.localPosition = Vector3.up * 0.3f;
        }

        // A rock of the mountain, standing on the ground; a nest on its top if asked.
        static void Rock(Transform part, Vector3 at, Vector3 size, bool nest)
        {
            GameObject rock = Parts.Child(part, "Rock", at + Vector3.up * size.y / 2f);
            rock.layer = LayerMask.NameToLayer("Terrain");
            rock.AddComponent<BoxCollider>().size = size;
            if (nest) Nest(part, at + Vector3.up * size.y);
        }

        // A bird's nest, where eggs are laid.
        static void Nest(Transform part, Vector3 at)
        {
            GameObject nest = Parts.Child(part, "BirdNest", at);
            nest.AddComponent<PhotonView>();
            Spots(nest.AddComponent<BerryBush>(), SpawnPool.BirdNest, 3);
        }

        // A waterfall: its stream down the cliff, and the splash at its foot.
        static void Waterfall(Transform part, Vector3 at)
        {
            GameObject stream = Parts.Child(part, "WaterfallStream", at + Vector3.up * 10f);
            CapsuleCollider flow = stream.AddComponent<CapsuleCollider>();
            flow.isTrigger = true;
            flow.radius = 1.5f;
            flow.height = 20f;
            stream.AddComponent<WaterfallTrigger>();
            GameObject splash = Parts.Child(part, "WaterfallSplash", at + Vector3.up * 2f);
            CapsuleCollider foot = splash.AddComponent<CapsuleCollider>();
            foot.isTrigger = true;
            foot.radius = 4f;
            foot.height = 4f;
            splash.AddComponent<WaterfallPusher>().sfx = splash.AddComponent<AudioSource>();
        }

        static void Bush(Transform part, Vector3 at, SpawnPool pool)
        {
            GameObject bush = Parts.Child(part, "BerryBush", at);
            bush.AddComponent<PhotonView>();
            Spots(bush.AddComponent<BerryBush>(), pool, 3);
        }

        // A patch of mushrooms on the ground.
        static void Shrooms(Transform part, Vector3 at)
        {
            GameObject patch = Parts.Child(part, "MushroomPatch", at);
            SpawnList list = patch.AddComponent<SpawnList>();
            list.items.Add(new SpawnList.SpawnEntry { prefab = GameItems.All["Mushroom Cluster"].gameObject, weight = 10 });
            list.items.Add(new SpawnList.SpawnEntry { prefab = GameItems.All["Mushroom Glow"].gameObject, weight = 2 });
            GroundPlaceSpawner spawner = patch.AddComponent<GroundPlaceSpawner>();
            spawner.spawnMode = Spawner.SpawnMode.SpawnList;
            spawner.spawns = list;
            Spots(spawner, SpawnPool.None, 2);
        }

        static void Spots(Spawner spawner, SpawnPool pool, int count)
        {
            spawner.spawnPool = pool;
            for (int i = 0; i < count; i++)
                spawner.spawnSpots.Add(Parts.Child(spawner.transform, "SpawnSpot (" + i + ")", new Vector3(0.5f * i, 0.6f, 0f)).transform);
        }

        static void Zone(Transform part, string name, CharacterAfflictions.STATUSTYPE status)
        {
            GameObject zone = Parts.Child(part, name, new Vector3(0f, 20f, Length / 2f));
            WindChillZone wind = zone.AddComponent<WindChillZone>();
            wind.windZoneBounds = new Bounds(part.position + new Vector3(0f, 20f, Length / 2f), new Vector3(Width, 60f, Length));
            wind.statusType = status;
            // The wind storm blows loose items along.
            wind.windMovesItems = name == "WindStorm";
        }

        // ---- what the plug-in finds in the level by name or type ----

        // The fog's origins, one a segment: round its far end, reaching back over it and the one below.
        static OrbFogHandler.FogSphereOrigin[] FogOrigins()
        {
            var origins = new OrbFogHandler.FogSphereOrigin[Climb.Length];
            for (int i = 0; i < origins.Length; i++)
                origins[i] = new OrbFogHandler.FogSphereOrigin { position = new Vector3(0f, Rise * i, Length * (i + 1) - 20f), size = 2f * Length };
            return origins;
        }

        // A revive statue and a mimic in each middle segment, the beach's clown chest; the Roots' Lookers, the Tropics' fly trap, the
        // Citadel's chests and the summit's hill.
        static void Landmarks(Transform part, int segment, Biome.BiomeType biome)
        {
            if (segment >= 1 && segment <= 4)
            {
                Statue(part, new Vector3(25f, 0f, 180f));
                Mimic(part, new Vector3(-25f, 0f, 240f));
            }
            // The beach's clown chest, in its far corner.
            if (segment == 0)
            {
                Luggage(part, "LuggageClown", new Vector3(-50f, 0f, 280f), SpawnPool.Luggage_01, 1);
                part.Find("LuggageClown").gameObject.tag = "ClownLuggage";
            }
            switch (biome)
            {
                case Biome.BiomeType.Roots:
                    Lookers(part, new Vector3(-45f, 0f, 90f), 8);
                    break;
                case Biome.BiomeType.Tropics:
                    FlyTrap(part, new Vector3(20f, 0f, 230f));
                    break;
                case Biome.BiomeType.Kiln:
                    for (int i = 0; i < 12; i++) Luggage(part, "LuggageBig (" + (i + 1) + ")", new Vector3(i % 2 == 0 ? -30f : 30f, 0f, 40f + 18f * i), SpawnPool.Luggage_02, 2);
                    break;
                case Biome.BiomeType.Peak:
                    Summit(part, new Vector3(0f, 0f, 250f));
                    break;
            }
        }

        // The revive statue: a chest of the ancients on the scout statue, seen and solid.
        static void Statue(Transform part, Vector3 at)
        {
            GameObject statue = Parts.Child(part, "scout statue", at);
            statue.AddComponent<PhotonView>();
            RespawnChest chest = statue.AddComponent<RespawnChest>();
            chest.spawnOnStart = false;
            Spots(chest, SpawnPool.Luggage_Ancient, 1);
            Parts.Look(statue.transform, "Statue", "ScoutStatue", "M_ScoutStatue", new Vector3(1f, 2.5f, 1f)).transform.localPosition = Vector3.up * 1.25f;
        }

        // The mimic: a chest of its own look (its lid one level deeper, under Lid/Mesh) and its gas, let out when opened.
        static void Mimic(Transform part, Vector3 at)
        {
            GameObject mimic = Parts.Child(part, "LuggageMimic", at);
            mimic.AddComponent<PhotonView>();
            Luggage chest = mimic.AddComponent<Luggage>();
            chest.spawnOnStart = false;
            MeshRenderer body = Parts.Look(mimic.transform, "luggage", "Mimic_Body", "M_Mimic", new Vector3(0.8f, 0.5f, 0.4f));
            Parts.Look(Parts.Child(body.transform, "Lid", Vector3.up * 0.3f).transform, "Mesh", "Mimic_Lid", "M_Mimic", new Vector3(0.8f, 0.1f, 0.4f), collider: false);
            GameObject gas = Parts.Child(mimic.transform, "MimicGas", Vector3.up * 0.5f);
            StatusField field = gas.AddComponent<StatusField>();
            field.statusType = CharacterAfflictions.STATUSTYPE.Poison;
            field.tickBased = true;
            gas.AddComponent<TrickLuggage>().statusField = field;
            gas.SetActive(false);
            chest.activateOnOpen = gas;
        }

        // A spot of Lookers in a row: each a pivot that turns to the onlooker, the guy on it with two eye cards,
        // and an animator whose IsActive shows him.
        static void Lookers(Transform part, Vector3 at, int count)
        {
            Transform spot = Parts.Child(part, "LookerSpot", at).transform;
            for (int i = 0; i < count; i++)
            {
                GameObject body = Parts.Child(spot, "Looker", Vector3.right * 2f * i);
                body.AddComponent<PhotonView>();
                Looker looker = body.AddComponent<Looker>();
                looker.anim = body.AddComponent<Animator>();
                looker.pivot = Parts.Child(body.transform, "Pivot", Vector3.up * 1.5f).transform;
                looker.guy = Parts.Child(looker.pivot, "Guy");
                for (int e = -1; e <= 1; e += 2)
                    Parts.Look(looker.guy.transform, "Eye Card", "EyeCard", "M_EyeCard", new Vector3(0.1f, 0.1f, 0.01f), collider: false).transform.localPosition = new Vector3(0.1f * e, 0f, 0.2f);
            }
        }

        // The Venus fly trap: its jaw (the trap's root) with the point it drags its catch to, and its animator.
        static void FlyTrap(Transform part, Vector3 at)
        {
            GameObject plant = Parts.Child(part, "VenusFlyTrap", at);
            plant.AddComponent<PhotonView>();
            plant.AddComponent<Animator>();
            VenusFlyTrap trap = plant.AddComponent<VenusFlyTrap>();
            trap.trapRoot = Parts.Child(plant.transform, "TrapRoot", Vector3.up * 0.5f).transform;
            trap.dragToPoint = Parts.Child(trap.trapRoot, "DragToPoint", Vector3.up * 0.5f).transform;
            // The pull weakens with the catch's squared distance, gone at 5 m.
            trap.forceCurve = AnimationCurve.Linear(0f, 1f, 25f, 0f);
        }

        // The summit's hill: its rocks, the raised top with the flare spawner and the end's sequence, and the scout statue.
        static void Summit(Transform part, Vector3 at)
        {
            Transform hill = Parts.Child(part, "Peak", at).transform;
            foreach ((string name, float y, Vector3 size) in new[] { ("Rock_Hill", 10f, new Vector3(60f, 20f, 60f)), ("Rock_Top", 25f, new Vector3(14f, 10f, 14f)) })
                Rockface(hill, name, Vector3.up * y, size);
            Parts.Child(hill, "EndgameFlareSpawner", Vector3.up * 30f).AddComponent<Peak.EndgameFlareSpawner>();
            Parts.Child(hill, "PeakSequence", Vector3.up * 30f).AddComponent<PeakSequence>();
            Parts.Child(hill, "ScoutStatue", new Vector3(15f, 20f, 15f)).AddComponent<Peak.ScoutStatue>();
        }

        // ---- the scout and the UI's parts ----

        // The local player's scout, made by the network as the game makes it.
        static Character Scout(Vector3 at)
        {
            GameObject scout = PhotonNetwork.Instantiate("Character", at, Quaternion.identity);
            if (scout == null) return null;
            scout.name = "Character [" + PhotonNetwork.LocalPlayer.NickName + "]";
            return scout.GetComponent<Character>();
        }

        static RectTransform Ui(Transform parent, string name, Vector2 at, Vector2 size)
        {
            GameObject ui = Parts.Child(parent, name);
            RectTransform rect = ui.AddComponent<RectTransform>();
            rect.sizeDelta = size;
            rect.anchoredPosition = at;
            return rect;
        }

        static readonly TMP_FontAsset font = new TMP_FontAsset { name = "DarumaDropOne-Regular SDF", material = Parts.Material("DarumaDropOne-Regular SDF Material"), atlasTexture = new Texture2D(64, 64) };

        static TextMeshProUGUI Text(Transform parent, string name, string text, Vector2 at, Color color)
        {
            TextMeshProUGUI label = Ui(parent, name, at, new Vector2(300f, 50f)).gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.font = font;
            label.color = color;
            return label;
        }

        static Button Button(Transform parent, string name, Vector2 at, UnityEngine.Events.UnityAction click)
        {
            RectTransform rect = Ui(parent, name, at, new Vector2(200f, 80f));
            Button button = rect.gameObject.AddComponent<Button>();
            button.image = rect.gameObject.AddComponent<Image>();
            button.targetGraphic = button.image;
            button.onClick.AddListener(click);
            rect.gameObject.AddComponent<NicksButtonSFX>().sfxClick = Parts.Sound("SFXI UI Click");
            return button;
        }

        // A row of the custom run's gameplay settings: its label, a button that steps the value, and a tooltip.
        static void Multi(Transform column, RunSettings.SETTINGTYPE setting, Vector2 at)
        {
            RectTransform row = Ui(column, "Option_" + setting, at, new Vector2(400f, 50f));
            CustomOptionMulti multi = row.gameObject.AddComponent<CustomOptionMulti>();
            multi.settingType = setting;
            multi.labels = new[] { "OFF", "ON" };
            multi.sfxClick = Parts.Sound("SFXI UI Click");
            multi.label = Localized(Text(row, "Label", setting.ToString().ToUpperInvariant(), new Vector2(-100f, 0f), Color.white), "SETTING_" + setting.ToString().ToUpperInvariant());
            multi.button = Button(row, "Button", new Vector2(120f, 0f), multi.OnClick);
            multi.buttonImage = multi.button.image;
            multi.buttonText = Localized(Text(multi.button.transform, "Text", "OFF", Vector2.zero, Color.black), "OFF");
            multi.tooltip = Ui(row, "Tooltip", new Vector2(0f, -40f), new Vector2(300f, 40f)).gameObject;
            multi.tooltip.SetActive(false);
        }

        static LocalizedText Localized(TMP_Text text, string index)
        {
            LocalizedText localized = text.gameObject.AddComponent<LocalizedText>();
            localized.tmp = text;
            localized.index = index;
            return localized;
        }

        static Toggle Toggle(RectTransform row)
        {
            Toggle toggle = row.gameObject.AddComponent<Toggle>();
            Image box = Ui(row, "Box", new Vector2(-120f, 0f), new Vector2(40f, 40f)).gameObject.AddComponent<Image>();
            toggle.targetGraphic = box;
            toggle.graphic = Ui(box.transform, "Check", Vector2.zero, new Vector2(30f, 30f)).gameObject.AddComponent<Image>();
            return toggle;
        }
    }

    // The level's start: once the map is set up, the host spawns the first segment's things.
    internal sealed class LevelStart : MonoBehaviour
    {
        private bool spawned;

        private void Update()
        {
            if (spawned || !MapHandler.ExistsAndInitialized) return;
            spawned = true;
            if (!PhotonNetwork.IsMasterClient) return;
            StandInGame.EnterSegment(0);
            // The Scoutmaster waits off the trail at the beach's end, unless his spawning is prevented.
            GameObject scoutmaster = Resources.Load<GameObject>("Character_Scoutmaster");
            if (!scoutmaster.GetComponent<Scoutmaster>().preventSpawning) PhotonNetwork.InstantiateRoomObject(scoutmaster.name, new Vector3(-50f, 0.1f, 250f), Quaternion.identity);
        }
    }
}
