// Stand-in for the game's other prefabs that src/ loads or instantiates by name: "Character" (the
// scout the network makes for each player), "MushroomZombie", "Character_Scoutmaster", "Rope",
// "RopeAnchorForRopeShooter", "Tornado", "BeeSwarm", "BugfixOnYou" and the spore bursts; each in Resources under its name.
// Beside them the Gloom's ghost and raven, which its spawner and perches hold.
using Photon.Pun;
using UnityEngine;

namespace Game.Content
{
    internal static class GamePrefabs
    {
        internal static BeeSwarm Swarm;
        internal static Bugfix TickOnYou;
        internal static Peak.GhostBall Ghost;
        internal static Peak.Island.VoiceThief Raven;

        internal static void Build()
        {
            GameObject scout = Body("Character");
            Refs(scout.transform);
            // The player's scout is dressed from its player's data.
            scout.AddComponent<CharacterCustomization>();
            // Its footsteps, on the ground it walks.
            FootStepPlayer steps = Parts.Child(scout.transform, "Footsteps").AddComponent<FootStepPlayer>();
            steps.character = scout.GetComponent<Character>();
            steps.floorLayer = HelperFunctions.terrainMapMask;
            Back(scout);
            Resources.Register("Character", scout);

            GameObject zombie = Body("MushroomZombie");
            // A zombie is a bot: no player drives it.
            zombie.GetComponent<Character>().isBot = true;
            zombie.GetComponent<Character>().isZombie = true;
            zombie.AddComponent<MushroomZombie>().distanceToEnable = 40f;
            // Its body wears a scout's looks, dressed through its own customization.
            Refs(zombie.transform);
            zombie.AddComponent<CharacterCustomization>();
            Resources.Register("MushroomZombie", zombie);

            GameObject scoutmaster = Body("Character_Scoutmaster");
            // He is a bot too.
            scoutmaster.GetComponent<Character>().isBot = true;
            scoutmaster.GetComponent<Character>().isScoutmaster = true;
            scoutmaster.GetComponent<CharacterData>().isScoutmaster = true;
            scoutmaster.AddComponent<Scoutmaster>().mat = Parts.Material("M_ScoutmasterScreen");
            Resources.Register("Character_Scoutmaster", scoutmaster);

            // A rope as an anchor hangs it: a chain of segments down from its top.
            GameObject rope = Parts.Prefab("Rope");
            rope.AddComponent<PhotonView>();
            rope.AddComponent<Rope>();
            for (int i = 0; i < 4; i++) Parts.Child(rope.transform, "RopeSegment (" + i + ")", Vector3.down * i).AddComponent<RopeSegment>();
            Resources.Register("Rope", rope);

            // The rope cannon's shot: an anchor that hangs a rope from where it lands.
            GameObject shot = Parts.Prefab("RopeAnchorForRopeShooter");
            shot.AddComponent<PhotonView>();
            RopeAnchorWithRope anchor = shot.AddComponent<RopeAnchorWithRope>();
            anchor.anchor = shot.AddComponent<RopeAnchor>();
            anchor.ropePrefab = rope;
            Resources.Register("RopeAnchorForRopeShooter", shot);

            GameObject tornado = Parts.Prefab("Tornado");
            tornado.AddComponent<PhotonView>();
            tornado.AddComponent<Tornado>();
            Parts.Effect(tornado.transform, "VFX_Tornado");
            Resources.Register("Tornado", tornado);

            GameObject swarm = Parts.Prefab("BeeSwarm");
            swarm.AddComponent<PhotonView>();
            Swarm = swarm.AddComponent<BeeSwarm>();
            Parts.Effect(swarm.transform, "VFX_Bees");
            Resources.Register("BeeSwarm", swarm);

            GameObject tick = Parts.Prefab("BugfixOnYou");
            tick.AddComponent<PhotonView>();
            TickOnYou = tick.AddComponent<Bugfix>();
            Resources.Register("BugfixOnYou", tick);

            Spores("VFX_SporeExploExploEdibleSpawn", 8f);
            Spores("VFX_SporeExploExploEdibleSpawn_NoKnockback", 0f);
            Gloom();
        }

        // The Gloom's ghost, floating on its own, and the raven with its model under "View".
        static void Gloom()
        {
            GameObject ghost = Parts.Prefab("GhostBall");
            ghost.AddComponent<PhotonView>();
            Ghost = ghost.AddComponent<Peak.GhostBall>();
            Ghost.rig = ghost.AddComponent<Rigidbody>();
            Ghost.rig.useGravity = false;
            Ghost.flame = Parts.Effect(ghost.transform, "VFX_GhostFlame");
            Ghost.anim = ghost.AddComponent<Animator>();
            GameObject raven = Parts.Prefab("Raven");
            raven.AddComponent<PhotonView>();
            Raven = raven.AddComponent<Peak.Island.VoiceThief>();
            Parts.Look(Parts.Child(raven.transform, "View").transform, "Body", "Raven", "M_Raven", new Vector3(0.2f, 0.2f, 0.4f), collider: false);
        }

        // A scout's body as a prefab: the character's components, and a rig of body parts with its
        // ragdoll. Its Awake runs on each copy.
        internal static GameObject Body(string name)
        {
            GameObject body = Parts.Prefab(name);
            body.AddComponent<PhotonView>();
            body.AddComponent<CharacterData>();
            body.AddComponent<CharacterInput>();
            body.AddComponent<Player>();
            body.AddComponent<CharacterAfflictions>();
            body.AddComponent<CharacterMovement>();
            body.AddComponent<CharacterClimbing>();
            body.AddComponent<CharacterVineClimbing>();
            body.AddComponent<CharacterRopeHandling>();
            body.AddComponent<CharacterItems>();
            body.AddComponent<CharacterBackpackHandler>();
            body.AddComponent<CharacterGrabbing>();
            body.AddComponent<CharacterCarrying>();
            body.AddComponent<CharacterBalloons>();
            body.AddComponent<CharacterInteractible>();
            body.AddComponent<CharacterStats>();
            GameObject rig = Parts.Child(body.transform, "Rig");
            foreach (BodypartType type in System.Enum.GetValues(typeof(BodypartType)))
            {
                GameObject part = Parts.Child(rig.transform, type.ToString(),
                    Vector3.up * (type == BodypartType.Head ? 1.6f : type == BodypartType.Hip ? 0.9f
                        : type == BodypartType.Foot_L || type == BodypartType.Foot_R ? 0.1f : 1.2f));
                // A scout's body is on the characters' layer.
                part.layer = LayerMask.NameToLayer("Character");
                part.AddComponent<Rigidbody>();
                part.AddComponent<SphereCollider>();
                part.AddComponent<Bodypart>().partType = type;
            }
            rig.AddComponent<CharacterRagdoll>();
            Character character = body.AddComponent<Character>();
            // The cactus thorns (type 0) the body can get stuck in it, each a spine model on the torso.
            Transform torso = rig.transform.Find(BodypartType.Torso.ToString());
            for (int i = 0; i < 8; i++)
            {
                ThornOnMe thorn = Parts.Child(torso, "Thorn (" + i + ")").AddComponent<ThornOnMe>();
                thorn.character = character;
                Parts.Look(thorn.transform, "Spine", "Cactus spine", "M_Cactus", new Vector3(0.01f, 0.01f, 0.2f), collider: false);
                body.GetComponent<CharacterAfflictions>().physicalThorns.Add(thorn);
            }
            return body;
        }

        // The scout's looks: hats side by side under one parent, and a sash with a material per ascent.
        static void Refs(Transform scout)
        {
            Transform model = Parts.Child(scout, "Scout").transform;
            CustomizationRefs refs = model.gameObject.AddComponent<CustomizationRefs>();
            GameObject skin = Parts.Child(model, "Body");
            refs.mainRenderer = skin.AddComponent<SkinnedMeshRenderer>();
            refs.mainRenderer.sharedMesh = Parts.Triangle("Scout", new Vector3(0.5f, 1.6f, 0.3f));
            refs.mainRenderer.sharedMaterial = Parts.Material("M_Scout_Skin");
            // The skin's own colour and its opacity (a scout fading out draws less than fully).
            refs.mainRenderer.sharedMaterial.SetColor("_SkinColor", new Color(0.9f, 0.7f, 0.55f));
            refs.mainRenderer.sharedMaterial.SetFloat("_Opacity", 1f);
            Transform hats = Parts.Child(model, "Hats", Vector3.up * 1.8f).transform;
            string[] names = { "Hat_Astronaut", "Hat_Fairy", "Hat_Sprout" };
            refs.playerHats = new Renderer[names.Length];
            for (int i = 0; i < names.Length; i++) refs.playerHats[i] = Parts.Look(hats, names[i], names[i], "M_" + names[i], new Vector3(0.3f, 0.2f, 0.3f), collider: false);
            // Models the scout carries beside its hats, that no hat option shows.
            Parts.Look(hats, "SpaceHelmet Orange", "SpaceHelmet", "M_SpaceHelmet_Glass", new Vector3(0.4f, 0.4f, 0.4f), collider: false)
                .sharedMaterials = new[] { Parts.Material("M_SpaceHelmet_Glass"), Parts.Material("M_Suit_Orange") };
            Parts.Material("M_Suit_Orange").SetTexture("_MainTex", new Texture2D(8, 8) { name = "T_Suit_Orange" });
            Parts.Look(hats, "VRHeadset", "VRHeadset", "M_VRHeadset", new Vector3(0.3f, 0.15f, 0.2f), collider: false);
            refs.sashRenderer = Parts.Look(model, "Sash", "Sash", "M_Sash_Ascent0", new Vector3(0.5f, 0.1f, 0.35f), collider: false);
            // Its strap, then the ascent's sash in slot one.
            refs.sashRenderer.sharedMaterials = new[] { Parts.Material("M_Sash_Strap"), Parts.Material("M_Sash_Ascent0") };
            refs.sashAscentMaterials = new Material[10];
            for (int i = 0; i < refs.sashAscentMaterials.Length; i++) refs.sashAscentMaterials[i] = Parts.Material("M_Sash_Ascent" + i);
            // The spotted sash (8) and the galaxy sash (9) draw layers of their own textures.
            refs.sashAscentMaterials[8].SetTexture("_Texture1", new Texture2D(8, 8) { name = "T_Sash_Spots" });
            refs.sashAscentMaterials[8].SetTexture("_Texture3", new Texture2D(8, 8) { name = "T_Sash_Bar" });
            refs.sashAscentMaterials[9].SetTexture("_Texture1", new Texture2D(8, 8) { name = "T_Sash_Wisps" });
        }

        // The worn packs' models on the scout's back: the backpack's ("Cube", with anchors for six
        // stored items) and the jetpack's, which shows for any pack that is not a backpack.
        static void Back(GameObject scout)
        {
            CharacterBackpackHandler handler = scout.GetComponent<CharacterBackpackHandler>();
            handler.backpackVisuals = OnBack(scout, "BackpackOnBack", BackpackSlot.BackpackType.Backpack, "Cube", "M_Backpack", 6);
            handler.jetpackVisuals = OnBack(scout, "JetpackOnBack", BackpackSlot.BackpackType.Jetpack, "Jetpack_Held", "M_Jetpack", 0);
            handler.jetpackVisuals.slotCount = 0;
        }

        static BackpackOnBackVisuals OnBack(GameObject scout, string name, BackpackSlot.BackpackType type, string mesh, string material, int anchors)
        {
            GameObject root = Parts.Child(scout.transform, name, new Vector3(0f, 1.2f, -0.3f));
            BackpackOnBackVisuals visuals = root.AddComponent<BackpackOnBackVisuals>();
            visuals.character = scout.GetComponent<Character>();
            visuals.backpackType = type;
            visuals.view = Parts.Child(root.transform, "View");
            Transform model = Parts.Look(visuals.view.transform, mesh, mesh, material, new Vector3(0.5f, 0.6f, 0.3f), collider: false).transform;
            visuals.backpackSlots = new Transform[anchors];
            for (int i = 0; i < anchors; i++)
                visuals.backpackSlots[i] = Parts.Child(model, "Slot " + i, new Vector3(i % 2 == 0 ? -0.2f : 0.2f, 0.1f * (i / 2), -0.2f)).transform;
            visuals.InitRenderers();
            visuals.view.SetActive(false);
            return visuals;
        }

        // A burst of spores that hits the scouts around it.
        static void Spores(string name, float knockback)
        {
            GameObject burst = Parts.Prefab(name);
            Parts.Effect(burst.transform, "Spores");
            AOE aoe = burst.AddComponent<AOE>();
            aoe.knockback = knockback;
            burst.AddComponent<RemoveAfterSeconds>().seconds = 3f;
            Resources.Register(name, burst);
        }
    }
}
