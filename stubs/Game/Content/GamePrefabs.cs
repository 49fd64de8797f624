// Stand-in for the game's other prefabs that src/ loads or instantiates by name: "Character" (the
// scout the network makes for each player), "MushroomZombie", "Character_Scoutmaster", "Tornado",
// "BeeSwarm", "BugfixOnYou" and the spore bursts; each in Resources under its name.
using Photon.Pun;
using UnityEngine;

namespace Game.Content
{
    internal static class GamePrefabs
    {
        internal static BeeSwarm Swarm;
        internal static Bugfix TickOnYou;

        internal static void Build()
        {
            GameObject scout = Body("Character");
            Refs(scout.transform);
            Resources.Register("Character", scout);

            GameObject zombie = Body("MushroomZombie");
            zombie.GetComponent<Character>().isZombie = true;
            zombie.AddComponent<MushroomZombie>().distanceToEnable = 40f;
            Resources.Register("MushroomZombie", zombie);

            GameObject scoutmaster = Body("Character_Scoutmaster");
            scoutmaster.GetComponent<Character>().isScoutmaster = true;
            scoutmaster.AddComponent<Scoutmaster>().mat = Parts.Material("M_ScoutmasterScreen");
            Resources.Register("Character_Scoutmaster", scoutmaster);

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
        }

        // A scout's body as CharacterSpawner.CreateScout makes one, but as a prefab: the character's
        // components, and a rig of body parts with its ragdoll. Its Awake runs on each copy.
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
                    Vector3.up * (type == BodypartType.Head ? 1.6f : type == BodypartType.Hip ? 0.9f : 1.2f));
                part.AddComponent<Rigidbody>();
                part.AddComponent<SphereCollider>();
                part.AddComponent<Bodypart>().partType = type;
            }
            rig.AddComponent<CharacterRagdoll>();
            body.AddComponent<Character>();
            return body;
        }

        // The scout's looks: hats side by side under one parent, and a sash with a material per ascent.
        static void Refs(Transform scout)
        {
            Transform model = Parts.Child(scout, "Scout").transform;
            CustomizationRefs refs = model.gameObject.AddComponent<CustomizationRefs>();
            GameObject skin = Parts.Child(model, "Body");
            refs.mainRenderer = skin.AddComponent<SkinnedMeshRenderer>();
            refs.mainRenderer.sharedMesh = Parts.Box("Scout_Body", new Vector3(0.5f, 1.6f, 0.3f));
            refs.mainRenderer.sharedMaterial = Parts.Material("M_Scout_Skin");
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
            refs.sashAscentMaterials = new Material[10];
            for (int i = 0; i < refs.sashAscentMaterials.Length; i++) refs.sashAscentMaterials[i] = Parts.Material("M_Sash_Ascent" + i);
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
