// Stand-in for the game's item prefabs: each a plain GameObject with the parts src/ reads from it
// (its Item, look, hands, loot data, actions), in the item database and under "0_Items/<name>".
using System.Collections.Generic;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using STATUS = CharacterAfflictions.STATUSTYPE;

namespace Game.Content
{
    internal static class GameItems
    {
        internal const string Folder = "0_Items/";

        static ushort nextId = 1;

        // Every game item, by prefab name.
        internal static readonly Dictionary<string, Item> All = new Dictionary<string, Item>();

        internal static void Build()
        {
            const SpawnPool Berries = SpawnPool.BerryBushBeach | SpawnPool.BerryBushJungle;
            const SpawnPool Luggage = SpawnPool.Luggage_01 | SpawnPool.Luggage_02 | SpawnPool.Luggage_03;

            // Wild food.
            Item red = Food("Apple Berry Red", "Red Crispberry", Berries, 0.1f, "Apple Berry");
            red.UIData.hasColorBlindIcon = true;
            Parts.Child(red.transform, "Colorblind").AddComponent<ColorblindVariant>();
            Food("Apple Berry Yellow", "Yellow Crispberry", Berries, 0.1f, "Apple Berry");
            Food("Clusterberry Red", "Red Clusterberry", SpawnPool.JungleVine, 0.15f);
            Status(Food("Clusterberry_UNUSED", "Green Clusterberry", SpawnPool.None, 0.15f), STATUS.Poison, -0.5f);
            Food("Berrynana Yellow", "Yellow Berrynana", SpawnPool.JungleVine, 0.2f);
            Food("Mushroom Cluster", "Cluster Shroom", SpawnPool.None, 0.05f);
            Item glow = Food("Mushroom Glow", "Glow Shroom", SpawnPool.None, 0.05f);
            GameObject light = Parts.Prefab("PointLight_Glowing");
            light.AddComponent<Light>();
            Apply(glow, new Affliction_Glowing { totalTime = 60f, pointLightPref = light });
            Status(Food("Kingberry Green", "Green Kingberry", Berries, 0.1f), STATUS.Poison, 0.2f);
            Status(Food("Napberry", "Napberry", Berries, 0.05f), STATUS.Drowsy, 0.3f);
            Status(Food("Scorchberry", "Scorchberry", Berries, 0.05f), STATUS.Hot, 0.2f);
            Status(Food("Shroomberry_Red", "Shroomberry", Berries, 0.05f), STATUS.Spores, 0.1f);
            Food("Glizzy_CattailVariant", "Cattail Dog", SpawnPool.None, 0.3f);
            Food("Egg", "Egg", SpawnPool.None, 0.1f);
            // The egg a bird lays in its nest.
            Food("NestEgg", "Egg", SpawnPool.BirdNest, 0.1f);
            Item mallow = Food("Marshmallow", "Marshmallow", SpawnPool.None, 0.1f);
            mallow.gameObject.AddComponent<ItemUseFeedback>().sfxUsed = Parts.Sound("SFXI Heal Hunger Normal");

            // Packed food and drink.
            Item lollipop = Food("Lollipop", "Big Lollipop", Luggage, 0.05f, material: "M_Lollipop");
            Apply(lollipop, new Affliction_InfiniteStamina(15f)
            {
                climbDelay = 1f,
                drowsyAffliction = new Affliction_AdjustDrowsyOverTime(0.05f, 10f),
            });
            EnergyDrink(Luggage);
            Item cookies = Food("ScoutCookies", "Scout Cookies", Luggage, 0.15f);
            Use<Action_GiveExtraStamina>(cookies).amount = 0.1f;
            Item vanilla = Food("ScoutCookies_Vanilla", "Vanilla Cookies", SpawnPool.None, 0.15f);
            Object.DestroyImmediate(vanilla.GetComponent<ItemCooking>());
            Use<Action_GiveExtraStamina>(vanilla).amount = 0.1f;
            Make<Item>("Heat Pack", "Heat Pack", SpawnPool.Luggage_01 | SpawnPool.Luggage_03, Rarity.Uncommon);
            Apply(Make<Item>("Sunscreen", "Sunscreen", SpawnPool.None), new Affliction_Sunscreen { totalTime = 120f });
            Status(Food("FortifiedMilk", "Fortified Milk", SpawnPool.Luggage_01 | SpawnPool.Luggage_03, 0.1f), STATUS.Cold, -0.2f);
            Make<Item>("PortableStovetopItem", "Portable Stove", SpawnPool.Luggage_01 | SpawnPool.Luggage_03, Rarity.Rare);

            // Cures.
            Status(Make<Item>("FirstAidKit", "First-Aid Kit", SpawnPool.Medic | Luggage, Rarity.Uncommon), STATUS.Injury, -0.5f);
            // The Cure-All clears every status, then runs a status change of no amount of its own.
            Item cureAll = Make<Item>("Cure-All", "Cure-All", SpawnPool.Luggage_03 | SpawnPool.Luggage_Ancient | SpawnPool.Medic, Rarity.Rare);
            Use<Action_ClearAllStatus>(cureAll);
            Status(cureAll, STATUS.Injury, 0f);
            Status(Make<Item>("MedicinalRoot", "Medicinal Root", SpawnPool.None), STATUS.Injury, -0.2f);

            // Light and fire.
            Lamp("Lantern", "Lantern", SpawnPool.Luggage_02 | SpawnPool.Luggage_03, Rarity.Uncommon, STATUS.Cold);
            Lamp("Lantern_Faerie", "Faerie Lantern", SpawnPool.Luggage_03 | SpawnPool.Luggage_Ancient, Rarity.Rare, STATUS.Injury);
            Lamp("Torch", "Torch", SpawnPool.None, Rarity.Uncommon, STATUS.Cold);
            Item stick = Make<Item>("FireWood", "Stick", SpawnPool.None, look: "ShitStick", size: new Vector3(0.05f, 0.05f, 0.8f));
            stick.defaultPos = new Vector3(0.3f, -0.2f, 0.6f);
            Item coconut = Make<Item>("Item_Coconut", "Coconut", SpawnPool.Coast, Rarity.Common, "Coconut", "M_Coconut");
            coconut.gameObject.AddComponent<Breakable>();
            coconut.gameObject.AddComponent<Bonkable>();
            Item stone = Make<Item>("Stone", "Stone", SpawnPool.None, Rarity.Common, "Rock_Round (3)", "M_Rock", new Vector3(0.25f, 0.2f, 0.25f));
            stone.carryWeight = 2;
            stone.mass = 3f;
            stone.transform.Find("Hand_L").localPosition = new Vector3(-0.15f, 0.05f, 0f);
            stone.transform.Find("Hand_R").localPosition = new Vector3(0.15f, 0.05f, 0f);

            // Tools and gear.
            Backpacks();
            Chalk();
            Pitons();
            Item compass = Make<Item>("Warp Compass", "Warp Compass", SpawnPool.None, Rarity.Rare);
            Use<Action_WarpToRandomPlayer>(compass);
            Use<Action_ReduceUses>(compass);
            Make<Item>("Parasol", "Parasol", SpawnPool.Luggage_02, Rarity.Uncommon).gameObject.AddComponent<Parasol>();
            RootsParasol();
            Item glider = Make<Item>("Glider", "Glider", SpawnPool.Luggage_Mystical, Rarity.Epic);
            glider.gliderHold = true;
            glider.gameObject.AddComponent<Glider>();
            // The rope cannon, the chain launcher and the rescue claw, each aimed along its holder's look.
            Make<Item>("RopeShooter", "Rope Cannon", SpawnPool.None, Rarity.Rare).gameObject.AddComponent<RopeShooter>();
            Make<Item>("ChainShooter", "Chain Launcher", SpawnPool.None, Rarity.Rare).gameObject.AddComponent<VineShooter>();
            Make<Item>("RescueHook", "Rescue Claw", SpawnPool.None, Rarity.Rare).gameObject.AddComponent<RescueHook>();
            Item parachute = Make<Item>("Parachute", "Auto-Parachute", SpawnPool.None, Rarity.Rare);
            parachute.gameObject.tag = "Parachute";
            parachute.gameObject.AddComponent<Parachute>();
            parachute.gameObject.AddComponent<Animator>();
            Parts.Look(parachute.transform, "PChute", "Parachute_Pack", "M_Parachute", new Vector3(0.4f, 0.5f, 0.2f));

            // Things with a story.
            Item balloon = Make<Item>("Balloon", "Balloon", SpawnPool.Luggage_01);
            balloon.itemTags = Item.ItemTags.Pocketable;
            // Used, a balloon is tied on where it is, and lifts.
            GameObject tied = Parts.Prefab("TiedBalloon");
            tied.AddComponent<PhotonView>();
            tied.AddComponent<Rigidbody>();
            tied.AddComponent<TiedBalloon>();
            Spawns(balloon, tied);
            Make<Item>("BalloonBunch", "Balloon Bunch", SpawnPool.Luggage_02, Rarity.Uncommon);
            Make<Item>("AncientIdol", "Ancient Idol", SpawnPool.Luggage_Ancient, Rarity.Legendary).itemTags = Item.ItemTags.Mystical;
            Item skull = Make<Item>("Cursed Skull", "Cursed Skull", SpawnPool.Luggage_Mystical, Rarity.Epic);
            skull.itemTags = Item.ItemTags.Mystical;
            // Used, it clears the statuses of every scout near it.
            Use<Action_ApplyMassAffliction>(skull).affliction = new Affliction_ClearAllStatus();
            // The dagger: used on a scout, it sacrifices them for its reward.
            Item dagger = Make<Item>("RitualDagger", "Ritual Dagger", SpawnPool.None, Rarity.Legendary);
            dagger.gameObject.AddComponent<Action_SacrificeFriend>();
            dagger.gameObject.AddComponent<RitualDaggerFeedBehavior>();
            BingBong();
            Creatures();
            TunedItems();
            LeaveBehind();
            Blasting();
            // The healing blowgun: its dart goes to the scout looked at.
            Use<Action_RaycastDart>(Make<Item>("HealingDart", "Blowgun", SpawnPool.None, Rarity.Rare));
        }

        // ---- the plain parts of every item ----

        // An item prefab: the Item (or a kind of it) with its network view, body, look, hands and loot data.
        internal static T Make<T>(string prefab, string itemName, SpawnPool pools, Rarity rarity = Rarity.Common,
            string look = "Mesh", string material = null, Vector3? size = null) where T : Item
        {
            GameObject root = Parts.Prefab(prefab);
            root.AddComponent<PhotonView>();
            root.AddComponent<Rigidbody>();
            T item = root.AddComponent<T>();
            item.UIData.itemName = itemName;
            item.UIData.icon = new Texture2D(8, 8) { name = prefab + "_Icon" };
            item.mainRenderer = Parts.Look(root.transform, look, look, material ?? "M_" + prefab.Replace(' ', '_'), size ?? new Vector3(0.2f, 0.2f, 0.2f));
            Parts.Child(root.transform, "Hand_L", new Vector3(-0.12f, 0f, 0f));
            Parts.Child(root.transform, "Hand_R", new Vector3(0.12f, 0f, 0f));
            LootData loot = root.AddComponent<LootData>();
            loot.spawnLocations = pools;
            loot.Rarity = rarity;
            item.colliders = root.GetComponentsInChildren<Collider>(true);
            Register(item);
            return item;
        }

        // Gives the item a new id in the item database and makes it loadable as "0_Items/<name>".
        static void Register(Item item)
        {
            ItemDatabase database = ItemDatabase.Instance;
            item.itemID = nextId++;
            database.itemLookup[item.itemID] = item;
            database.Objects.Add(item);
            All[item.gameObject.name] = item;
            Resources.Register(Folder + item.gameObject.name, item.gameObject);
        }

        // Food: eaten for hunger, cookable.
        static Item Food(string prefab, string itemName, SpawnPool pools, float hunger, string look = "Mesh", string material = null)
        {
            Item food = Make<Item>(prefab, itemName, pools, Rarity.Common, look, material);
            Use<Action_RestoreHunger>(food).restorationAmount = hunger;
            ItemCooking cooking = food.gameObject.AddComponent<ItemCooking>();
            cooking.item = food;
            cooking.renderers = new Renderer[] { food.mainRenderer };
            return food;
        }

        // An action the item runs for its user when the use's cast finishes.
        static T Use<T>(Item item) where T : ItemAction
        {
            T action = item.gameObject.AddComponent<T>();
            action.OnCastFinished = true;
            return action;
        }

        static void Apply(Item item, Affliction affliction)
        {
            Use<Action_ApplyAffliction>(item).affliction = affliction;
        }

        static Item Status(Item item, STATUS status, float amount)
        {
            Use<Action_ModifyStatus>(item).Set(status, amount);
            return item;
        }

        static Action_ModifyStatus Set(this Action_ModifyStatus action, STATUS status, float amount)
        {
            action.statusType = status;
            action.changeAmount = amount;
            return action;
        }

        // A lamp: its flame, and the field that eases a status around it (switched off, as on an unlit lamp).
        static void Lamp(string prefab, string itemName, SpawnPool pools, Rarity rarity, STATUS eases)
        {
            Item lamp = Make<Item>(prefab, itemName, pools, rarity);
            lamp.gameObject.AddComponent<Lantern>();
            Parts.Effect(lamp.transform, "VFX_Flame");
            GameObject field = Parts.Child(lamp.transform, "StatusField");
            StatusField easing = field.AddComponent<StatusField>();
            easing.statusType = eases;
            easing.statusAmountPerSecond = -0.05f;
            field.SetActive(false);
        }

        // ---- the items src/ copies or rebuilds, with the parts it looks for ----

        // Two speed boosts, a cooling, cooking that swaps the boosts, its can, its burst and its sip.
        static void EnergyDrink(SpawnPool pools)
        {
            Item drink = Food("Energy Drink", "Energy Drink", pools, 0.02f, material: "M_EnergyDrink");
            GameObject root = drink.gameObject;
            Action_ApplyAffliction fresh = Use<Action_ApplyAffliction>(drink);
            fresh.affliction = new Affliction_FasterBoi { totalTime = 15f, moveSpeedMod = 0.5f, climbSpeedMod = 1.5f, drowsyOnEnd = 0.3f, climbDelay = 1f };
            Action_ApplyAffliction cooked = Use<Action_ApplyAffliction>(drink);
            cooked.affliction = new Affliction_FasterBoi { totalTime = 25f, moveSpeedMod = 0.5f, climbSpeedMod = 1.5f, drowsyOnEnd = 0.3f, climbDelay = 1f };
            cooked.enabled = false;
            Status(drink, STATUS.Hot, -0.1f);
            ItemCooking cooking = root.GetComponent<ItemCooking>();
            cooking.additionalCookingBehaviors = new AdditionalCookingBehavior[]
            {
                new CookingBehavior_EnableScripts { scriptsToEnable = new MonoBehaviour[] { cooked }, cookedAmountToTrigger = 1, onlyOnce = true },
                new CookingBehavior_DisableScripts { scriptsToDisable = new MonoBehaviour[] { fresh }, cookedAmountToTrigger = 1, onlyOnce = true },
            };
            ParticleSystem burst = Parts.Effect(null, "VFX_EnergyDrinkBurst");
            burst.gameObject.AddComponent<RemoveAfterSeconds>().seconds = 2f;
            Spawns(drink, burst.gameObject);
            root.AddComponent<ItemUseFeedback>().sfxUsed = Parts.Sound("SFXI Drink Energy");
        }

        // The Backpack, the Jetpack (the parachute's donor) and their models, kinds named as under "0_Items/".
        static void Backpacks()
        {
            Backpack pack = Make<Backpack>("Backpack", "Backpack", SpawnPool.Luggage_02, Rarity.Rare);
            Dress(pack, "Backpack_Ground", "Cube", "M_Backpack");
            BackpackVisuals visuals = pack.gameObject.AddComponent<ItemBackpackVisuals>();
            var anchors = new Transform[6];
            for (int i = 0; i < anchors.Length; i++)
                anchors[i] = Parts.Child(pack.heldMesh.transform, "Slot " + i, new Vector3(i % 2 == 0 ? -0.2f : 0.2f, 0.1f * (i / 2), -0.2f)).transform;
            visuals.backpackSlots = anchors;
            // The smoke it gives off while it cooks.
            pack.gameObject.AddComponent<ItemParticles>().smoke = Parts.Effect(pack.transform, "VFX_Smoke");

            Backpack jetpack = Make<Backpack>("Jetpack", "Jetpack", SpawnPool.Luggage_Mystical, Rarity.Epic);
            jetpack.backpackType = BackpackSlot.BackpackType.Jetpack;
            jetpack.slotCount = 0;
            Dress(jetpack, "Jetpack_Ground", "Jetpack_Held", "M_Jetpack");
            jetpack.gameObject.AddComponent<JetpackItem>();
            jetpack.gameObject.AddComponent<ItemImpactSFX>();
            Parts.Effect(jetpack.transform, "VFX_JetFlame");
        }

        // A backpack's two models: lying on the ground, and held or worn.
        static void Dress(Backpack pack, string groundMesh, string heldMesh, string material)
        {
            Object.DestroyImmediate(pack.mainRenderer.gameObject);
            pack.groundMesh = Parts.Look(pack.transform, groundMesh, groundMesh, material, new Vector3(0.5f, 0.3f, 0.6f)).gameObject;
            pack.heldMesh = Parts.Look(pack.transform, heldMesh, heldMesh, material, new Vector3(0.5f, 0.6f, 0.3f)).gameObject;
            pack.heldMesh.SetActive(false);
            pack.mainRenderer = pack.groundMesh.GetComponent<Renderer>();
            pack.colliders = pack.GetComponentsInChildren<Collider>(true);
        }

        // The chalk bag, cut from the game: a "Cube" model, and a dust cloud it puffs when used.
        static void Chalk()
        {
            Item chalk = Make<Item>("ClimbingChalk", "Chalk", SpawnPool.None, Rarity.Uncommon, "Cube", "M_ClimbingChalk", new Vector3(0.15f, 0.2f, 0.15f));
            GameObject cloud = Parts.Prefab("VFX_ChalkPuff");
            ParticleSystem puff = Parts.Effect(cloud.transform, "Puff");
            ParticleSystem.EmissionModule emission = puff.emission;
            emission.burstCount = 1;
            emission.SetBurst(0, new ParticleSystem.Burst { time = 0f, count = 30f });
            Parts.Effect(cloud.transform, "Sparkle");
            cloud.AddComponent<RemoveAfterSeconds>().seconds = 3f;
            Spawns(chalk, cloud);
        }

        // The roots' parasol: its canopy a model of its own, it browns when cooked, and it spawns where the parasol does.
        static void RootsParasol()
        {
            Item parasol = Make<Item>("Parasol_Roots Variant", "Parasol", SpawnPool.Luggage_02, Rarity.Uncommon);
            parasol.gameObject.AddComponent<Parasol>();
            GameObject canopy = Parts.Child(parasol.transform, "Canopy", Vector3.up * 0.8f);
            canopy.AddComponent<MeshFilter>().sharedMesh = Parts.Triangle("Canopy", new Vector3(1f, 0.3f, 1f));
            MeshRenderer cloth = canopy.AddComponent<MeshRenderer>();
            cloth.sharedMaterial = Parts.Material("M_Parasol_Roots");
            ItemCooking cooking = parasol.gameObject.AddComponent<ItemCooking>();
            cooking.item = parasol;
            cooking.renderers = new Renderer[] { parasol.mainRenderer, cloth };
        }

        // The piton and what it becomes once hammered in; the Alps' cracking one lies under "0_Items/".
        static void Pitons()
        {
            GameObject hammered = Piton("ClimbingSpikeHammered", "M_Piton");
            GameObject cracking = Piton("ClimbingSpikeHammered_Shitty", "M_Piton_Rusty");
            cracking.AddComponent<ShittyPiton>();
            Resources.Register(Folder + hammered.name, hammered);
            Resources.Register(Folder + cracking.name, cracking);
            Make<Item>("ClimbingSpike", "Piton", SpawnPool.Luggage_01 | SpawnPool.Luggage_02, Rarity.Uncommon)
                .gameObject.AddComponent<ClimbingSpikeComponent>().hammeredVersionPrefab = hammered;
        }

        static GameObject Piton(string name, string material)
        {
            GameObject piton = Parts.Prefab(name);
            piton.AddComponent<PhotonView>();
            // Hammered in, it is a handle a scout holds on to.
            piton.AddComponent<ClimbHandle>();
            Transform spike = Parts.Child(piton.transform, "ClimbingSpike").transform;
            Parts.Look(spike, "Ring", "Piton_Ring", material, new Vector3(0.1f, 0.1f, 0.02f));
            Parts.Look(spike, "Spike", "Piton_Spike", material, new Vector3(0.03f, 0.03f, 0.3f));
            return piton;
        }

        // The talking doll: pocketable, with its answers.
        static void BingBong()
        {
            Item doll = Make<Item>("BingBong", "Bing Bong", SpawnPool.None, Rarity.Legendary);
            doll.itemTags = Item.ItemTags.Pocketable;
            Action_AskBingBong ask = doll.gameObject.AddComponent<Action_AskBingBong>();
            ask.source = doll.gameObject.AddComponent<AudioSource>();
            ask.responses = new[]
            {
                new Action_AskBingBong.BingBongResponse { sfx = Parts.Sound("SFXI BingBong Yes") },
                new Action_AskBingBong.BingBongResponse { sfx = Parts.Sound("SFXI BingBong No") },
            };
        }

        // Items that leave something in the world: the stove set down, the anti-zooka's bubble, the remedy
        // fungus's healing puff where it bursts (it heals half an injury over its life).
        static void LeaveBehind()
        {
            GameObject stove = Parts.Prefab("PortableStovetop");
            stove.AddComponent<PhotonView>();
            Campfire fire = stove.AddComponent<Campfire>();
            (fire.nameOverride, fire.burnsFor, fire.Lit) = ("NAME_PORTABLE STOVE", 120f, true);
            // Its safe zone is off until the lit stove wakes and refreshes it.
            fire.safeZone = Parts.Child(stove.transform, "SafeZone");
            fire.safeZone.SetActive(false);
            Spawns(All["PortableStovetopItem"], stove);
            GameObject bubble = Parts.Prefab("AntiSphere_Projectile");
            bubble.AddComponent<SphereCollider>().isTrigger = true;
            bubble.AddComponent<Peak.AntiSphere>();
            bubble.AddComponent<GrowOverTime>().endScale = 12f;
            Spawns(Make<Item>("AntiZooka", "Anti-Zooka", SpawnPool.None, Rarity.Epic), bubble);
            GameObject puff = Parts.Prefab("HealingPuffShroomSpawn");
            GameObject cloud = Parts.Effect(puff.transform, "Cloud").gameObject;
            cloud.AddComponent<Peak.StatusFieldBase>().radius = 3f;
            StatusField heal = cloud.AddComponent<StatusField>();
            (heal.statusType, heal.statusAmountPerSecond, heal.radius) = (STATUS.Injury, -0.5f / 15f, 3f);
            cloud.AddComponent<RemoveAfterSeconds>().seconds = 15f;
            Make<Item>("HealingPuffShroom", "Remedy Fungus", SpawnPool.None, Rarity.Uncommon).gameObject.AddComponent<ShelfShroom>().instantiateOnBreak = puff;
        }

        // The dynamite: cooked, it blows up, its blast pushing and cooking what is near.
        static void Blasting()
        {
            GameObject blast = Parts.Prefab("VFX_Explosion");
            blast.AddComponent<AOE>();
            blast.AddComponent<RemoveAfterSeconds>().seconds = 3f;
            Item dynamite = Make<Item>("Dynamite", "Dynamite", SpawnPool.None, Rarity.Rare);
            dynamite.gameObject.AddComponent<Dynamite>().explosionPrefab = blast;
            ItemCooking cooking = dynamite.gameObject.AddComponent<ItemCooking>();
            (cooking.item, cooking.explosionPrefab) = (dynamite, blast);
            cooking.additionalCookingBehaviors = new AdditionalCookingBehavior[] { new CookingBehavior_Explode() };
        }

        // Used, the item sets the thing down where it is.
        static void Spawns(Item item, GameObject thing) => Use<Action_Spawn>(item).objectToSpawn = thing;

        // Items that are creatures: the scorpion (a mob in hand), the beehive and the tick.
        static void Creatures()
        {
            MobItem scorpionItem = Make<MobItem>("Scorpion", "Scorpion", SpawnPool.None, Rarity.Rare);
            GameObject scorpion = scorpionItem.gameObject;
            Use<Action_RestoreHunger>(scorpionItem).restorationAmount = 0.1f;
            ItemCooking cooking = scorpion.AddComponent<ItemCooking>();
            cooking.item = scorpionItem;
            Scorpion mob = scorpion.AddComponent<Scorpion>();
            mob._mobItem = scorpionItem;
            mob.rig = scorpion.GetComponent<Rigidbody>();
            scorpion.GetComponent<PhotonView>().ObservedComponents = new List<Component> { mob };
            // The model: its body, its sounds and the effects its animation plays.
            Object.DestroyImmediate(scorpionItem.mainRenderer.gameObject);
            Transform model = Parts.Child(scorpion.transform, "Scorpion").transform;
            mob.mesh = model;
            scorpionItem.mainRenderer = Parts.Look(model, "Body", "Scorpion_Body", "M_Scorpion", new Vector3(0.3f, 0.1f, 0.4f), collider: false);
            Parts.Child(model, "SFX").AddComponent<AudioSource>();
            model.gameObject.AddComponent<AnimationVFX>().vfx = new[] { Parts.Effect(model, "VFX_Star"), Parts.Effect(model, "VFX_Dart") };
            Parts.Child(scorpion.transform, "Collider").AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.15f, 0.4f);
            scorpionItem.colliders = scorpion.GetComponentsInChildren<Collider>(true);
            scorpion.AddComponent<BugPhobia>().defaultGameObjects = new[] { model.gameObject };
            scorpion.AddComponent<DisableBasedOnRunSettings>();

            Item hive = Make<Item>("Beehive", "Beehive", SpawnPool.None, Rarity.Uncommon);
            hive.gameObject.AddComponent<Beehive>().beeSwarmPrefab = GamePrefabs.Swarm;

            Item tick = Make<Item>("Bugfix", "Tick", SpawnPool.None);
            Use<Action_RestoreHunger>(tick).restorationAmount = 0.05f;
            GamePrefabs.TickOnYou.bugItem = tick;
        }

        // ---- the items whose values the plug-in tunes ----

        static void TunedItems()
        {
            // Food and fungi.
            Food("Mandrake", "Mandrake", SpawnPool.None, 0.1f).gameObject.AddComponent<Mandrake>();
            Action_InflictPoison poison = Use<Action_InflictPoison>(Food("Mushroom Button", "Button Shroom", SpawnPool.None, 0.05f));
            (poison.delay, poison.inflictionTime, poison.poisonPerSecond) = (1f, 6f, 0.25f);
            Status(Food("EarlyWorm", "Early Worm", SpawnPool.None, 0.05f), STATUS.Drowsy, -0.4f).gameObject.AddComponent<Peak.EarlyWorm>();
            Make<Item>("ShelfShroom", "Shelf Shroom", SpawnPool.None);
            Make<Item>("CloudFungus", "Cloud Fungus", SpawnPool.None);
            Make<Item>("WarpFungus", "Warp Fungus", SpawnPool.None).gameObject.AddComponent<WarpOnThrow>();
            // A shroomberry's effect is its kind's entry in the MushroomManager's table.
            Use<Action_RandomMushroomEffect>(All["Shroomberry_Red"]);

            // The heat pack warms for a while; fortified milk makes its drinker invincible.
            Apply(All["Heat Pack"], new Affliction_AdjustColdOverTime { totalTime = 60f, statusPerSecond = -0.01f });
            Apply(All["FortifiedMilk"], new Affliction_Invincibility { totalTime = 15f, isFromMilk = true });

            // Things thrown.
            Item snowball = Make<Item>("Snowball", "Snowball", SpawnPool.None);
            snowball.gameObject.AddComponent<Snowball>();
            snowball.gameObject.AddComponent<Bonkable>();
            Make<Item>("CactusBall", "Cactus Ball", SpawnPool.None).gameObject.AddComponent<CactusBall>();
            // The magic bean, which plants a vine to climb where it lands.
            GameObject vine = Parts.Prefab("MagicBeanVine");
            vine.layer = LayerMask.NameToLayer("Terrain");
            vine.AddComponent<BoxCollider>();
            Make<Item>("MagicBean", "Magic Bean", SpawnPool.None, Rarity.Rare).gameObject.AddComponent<MagicBean>().plantPrefab = vine.AddComponent<MagicBeanVine>();

            // Tools: the bugle, the rope spool (a use pays all its rope out) and the cannon's scroll, which builds the cannon.
            Use<Action_CallScoutmaster>(Make<Item>("Bugle", "Bugle", SpawnPool.None));
            Item spoolItem = Make<Item>("RopeSpool", "Rope Spool", SpawnPool.None);
            RopeSpool spool = spoolItem.gameObject.AddComponent<RopeSpool>();
            spoolItem.usingTimePrimary = spool.ropeStartFuel / spool.segmentsPerSecond;
            GameObject cannon = Parts.Prefab("ScoutCannon");
            cannon.AddComponent<PhotonView>();
            cannon.AddComponent<ScoutCannon>();
            Parts.Look(cannon.transform, "Tube", "ScoutCannon_Tube", "M_ScoutCannon", new Vector3(1f, 1f, 2f), collider: false);
            Resources.Register(cannon.name, cannon);
            Use<Action_ConstructableScoutCannonScroll>(Make<Item>("ScoutCannonItem", "Scout Cannon", SpawnPool.None)).constructedPrefab = cannon;

            // The gems and the amulet, each paid for in petrification.
            Use<Peak.Action_SuperJumpAmulet>(Make<Item>("Gem_Initiative", "Scout's Initiative", SpawnPool.None)).affliction = new Affliction_MassSuperJump();
            Peak.Action_HealingGem heal = Use<Peak.Action_HealingGem>(Make<Item>("Gem_Tenacity", "Scout's Tenacity", SpawnPool.None));
            heal.healingAffliction = new Affliction_HealOverTime { totalTime = 10f, maxHealing = 0.6f };
            heal.invincibilityAffliction = new Affliction_Invincibility { totalTime = 10f };
            Use<Peak.Action_CloneSelectedItem>(Make<Item>("Gem_Generosity", "Scout's Generosity", SpawnPool.None));
            Item ambition = Make<Item>("Amulet_Ambition", "Scout's Ambition", SpawnPool.None);
            ambition.gameObject.AddComponent<AmuletBase>();
            Apply(ambition, new Affliction_RadiateInfiniteStam { totalTime = 10f });
            Status(ambition, STATUS.InfiniteStamina, 0.25f);
        }
    }
}
