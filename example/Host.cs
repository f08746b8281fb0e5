/*
 * Builds a small game world in-process, loads the plug-in into it and then plays a player's input
 * lines against it on a fixed clock of 0.05-second frames. Start sets the order: the plug-in
 * object comes first, then the object database, Jotunn's vanilla-prefabs event, the network scene
 * with every named prefab, Jotunn's prefabs-registered event, the placed world and player, and one
 * second of frames. Every template made by Prefab hangs under the single m_prefabs parent, and
 * Spawn copies templates into the world by name through ZNetScene. After Start, Do turns each text
 * line into a chat line, a hand action, an input key or a console command, then advances frames.
 * Keys pressed or held are kept in m_held with the time they are released, and Step checks that
 * map before every frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WeaponsOfMassDestruction.Example
{
    /// <summary>
    /// The host's part, as BepInEx and the game do it for a player: the stand-in world with the
    /// vanilla prefabs the plug-in looks up, the plug-in loaded on a GameObject, Jotunn's events
    /// in the game's order, and the player's hands, driven frame by frame on the game clock.
    /// </summary>
    public sealed class Host
    {
        /// <summary>One game frame, in seconds.</summary>
        public const float Frame = 0.05f;

        /// <summary>The sea begins this far east of the spawn; its floor lies at <see cref="SeaFloor"/>.</summary>
        public const float Shore = 90f;
        /// <summary>
        /// Ground height everywhere west of Shore, before Height adds its small wave of at most 0.6
        /// up or down.
        /// </summary>
        public const float Land = 36f;
        /// <summary>
        /// Reached 30 units past Shore, so from x = 120 eastward the ground lies 22 units below
        /// Land.
        /// </summary>
        public const float SeaFloor = 14f;

        /// <summary>
        /// Each name is registered in BuildScene as an empty prefab, so lookups by these names find
        /// something; Part later adds the children that some of them need.
        /// </summary>
        private static readonly string[] Effects =
        {
            "fx_CinderFire_Burn", "fx_Lightning", "fx_dragon_land", "fx_fader_firebreath", "fx_fader_meteor_hit",
            "fx_fireball_staff_explosion", "fx_float_hitwater", "fx_goblinking_nova", "fx_leviathan_leave",
            "fx_leviathan_reaction", "fx_siegebomb_explosion", "fx_unstablelavarock_explosion", "lightningAOE",
            "vfx_Place_stone_wall_4x2", "vfx_RockDestroyed_large", "vfx_frozenking_death", "vfx_frozenking_final_death",
            "vfx_odin_despawn",
        };

        /// <summary>
        /// Each name becomes a registered prefab carrying an AudioSource and a ZSFX, with no clips
        /// set; Troll's effects point at two of them.
        /// </summary>
        private static readonly string[] Sounds =
        {
            "sfx_MudHit", "sfx_StaffLightning_charge", "sfx_StaffLightning_fire", "sfx_blob_jump", "sfx_build_hammer_stone",
            "sfx_fader_death_explosion", "sfx_fader_firebreath_out", "sfx_fader_meteor_impact", "sfx_fader_spawn_meteor_impact",
            "sfx_firework_explode", "sfx_rock_destroyed", "sfx_staff_lightning_charge", "sfx_staff_lightning_fire",
            "sfx_staffthunderblood_thunder", "sfx_stonegolem_wakeup", "sfx_unstablerock_explosion", "sfx_troll_alerted",
            "sfx_troll_idle",
        };

        /// <summary>
        /// Key name to the Time.time at which Step lets it go; Press and Hold write entries, Step
        /// removes them when due, and a second press of the same key just moves its time.
        /// </summary>
        private readonly Dictionary<string, float> m_held = new Dictionary<string, float>();
        /// <summary>
        /// Parent of every template Prefab makes; the constructor sets it inactive and flags it as
        /// a prefab asset, which keeps templates apart from the objects Spawn places.
        /// </summary>
        private readonly GameObject m_prefabs;
        /// <summary>
        /// Last hover text seen; ShowHover prints only when a non-empty text differs from it.
        /// </summary>
        private string m_hover = "";

        /// <summary>
        /// Null until BuildWorld adds the Player component to a hand-built body, which Start always
        /// runs before returning.
        /// </summary>
        public Player Player { get; private set; }

        /// <summary>
        /// Private, so Start is the only way to get a host, and every host is built in Start's
        /// order.
        /// </summary>
        private Host()
        {
            m_prefabs = new GameObject("Prefabs");
            m_prefabs.SetActive(false);
            m_prefabs.isPrefabAsset = true;
        }

        /// <summary>
        /// Builds the world, loads the plug-in with its config under <paramref name="folder"/>,
        /// raises Jotunn's events and puts the local player on the ground at the spawn.
        /// </summary>
        public static Host Start(string folder)
        {
            // Clears the engine loop and input state before anything else, so nothing left over
            // from an earlier host carries into this one.
            EngineLoop.Reset();
            ZInput.Reset();
            // The config folder must exist before the plug-in is added on the next step, since its
            // config lives under it.
            Paths.ConfigPath = Path.Combine(folder, "config");
            Paths.GameRootPath = folder;
            Directory.CreateDirectory(Paths.ConfigPath);

            // BepInEx loads the plug-in before the world exists.
            new GameObject("BepInEx_Manager").AddComponent<WeaponsOfMassDestructionPlugin>();

            // BuildGame must run before the vanilla-prefabs event so ObjectDB already holds the
            // items, BuildScene needs ObjectDB's items to register, and BuildWorld needs the
            // registered prefabs to spawn.
            Host host = new Host();
            host.BuildGame();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            host.BuildScene();
            PrefabManager.RaisePrefabsRegistered();
            host.BuildWorld();
            // One second of frames at 0.05 s each is twenty frames, which lets the plug-in and the
            // world settle before the first input line.
            host.Step(1f);
            return host;
        }

        // ----- the world -----

        private void BuildGame()
        {
            // The game-wide components all share this one object.
            GameObject main = new GameObject("_GameMain");
            main.AddComponent<Game>();
            main.AddComponent<ObjectDB>();
            main.AddComponent<MessageHud>();
            main.AddComponent<Minimap>();
            main.AddComponent<Chat>();
            main.AddComponent<global::Console>();
            main.AddComponent<GameCamera>();
            main.AddComponent<EnvMan>();
            main.AddComponent<AudioMan>();
            main.AddComponent<DamageText>();
            main.AddComponent<ClutterSystem>();
            main.AddComponent<UnifiedPopup>();
            main.AddComponent<Menu>();
            Camera.main = new GameObject("Main Camera").AddComponent<Camera>();
            // A player's game draws on a graphics device.
            SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Direct3D11;

            // Every material stacks to 50, and they are all added before the staff; Wall's
            // resource cost later looks up "Wood" here, so BuildGame must come before BuildScene.
            ObjectDB db = ObjectDB.instance;
            foreach (string name in new[] { "TrollHide", "Eitr", "SurtlingCore", "BlackCore", "Wood", "Stone", "Resin" })
            {
                db.AddItem(Item(name, 50));
            }
            db.AddItem(Staff());
        }

        private void BuildScene()
        {
            // The network scene holds every prefab by name; Spawn, Part and Effect all look
            // prefabs up here.
            GameObject net = new GameObject("_NetScene");
            net.AddComponent<ZNet>();
            net.AddComponent<ZNetScene>();
            net.AddComponent<ZoneSystem>();
            // All ground heights, including those read by Ground and Spawn, come from Height.
            WorldGenerator.instance.HeightFunction = Height;
            ZNetScene scene = ZNetScene.instance;
            // Each ObjectDB item is registered here too, so ZNetScene finds items by the same
            // names ObjectDB uses.
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                scene.AddPrefab(item);
            }
            GameObject projectile = Prefab("staff_fireball_projectile");
            projectile.AddComponent<ZNetView>();
            scene.AddPrefab(projectile);
            foreach (string name in Effects)
            {
                scene.AddPrefab(Prefab(name));
            }
            // What the rocket's plume borrows from them: the breath's jet (a cone with colour
            // streams), the fire's 'Big Smoke', the frost king's whistle and the leviathan's rumble.
            ParticleSystem.CustomDataModule colours = Part(scene, "fx_fader_firebreath", "jet").AddComponent<ParticleSystem>().customData;
            colours.enabled = true;
            colours.SetMode(ParticleSystemCustomData.Custom1, ParticleSystemCustomDataMode.Color);
            // The renderer below goes on this same 'Big Smoke' child, because Part returns the
            // existing child the second time instead of making another.
            Part(scene, "fx_CinderFire_Burn", "Big Smoke").AddComponent<ParticleSystem>();
            // The blast's smoke column and ring are drawn with that smoke; its mushroom cloud with
            // the Ghost's smoke, which has no fog.
            Part(scene, "fx_CinderFire_Burn", "Big Smoke").AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Particle"));
            // The Ghost is registered on its own, not among Effects, because its 'smoke' child
            // needs a ParticleSystem and a renderer.
            scene.AddPrefab(Prefab("Ghost"));
            GameObject ghostSmoke = Part(scene, "Ghost", "smoke");
            ghostSmoke.AddComponent<ParticleSystem>();
            ghostSmoke.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Particle"));
            // These two child sounds get one clip each, 2 seconds long, unlike the Sounds prefabs
            // below, which get a ZSFX with no clips.
            foreach (GameObject sound in new[] { Part(scene, "vfx_frozenking_death", "misc/sfx_expl"), Part(scene, "fx_leviathan_reaction", "SFX_rumble") })
            {
                sound.AddComponent<AudioSource>();
                sound.AddComponent<ZSFX>().m_audioClips = new[] { new AudioClip { length = 2f } };
            }
            foreach (string name in Sounds)
            {
                GameObject sound = Prefab(name);
                sound.AddComponent<AudioSource>();
                sound.AddComponent<ZSFX>();
                scene.AddPrefab(sound);
            }
            // Effect looks up 'sfx_troll_alerted' and 'sfx_troll_idle' in ZNetScene while the
            // troll is built, so the Sounds loop above must run first.
            scene.AddPrefab(Troll());
            scene.AddPrefab(Bathtub());
            scene.AddPrefab(Creature("Boar", 20f));
            scene.AddPrefab(Tree("Beech1"));
            scene.AddPrefab(Rock("rock4_coast"));
            // Both walls are 4 wide and 2 high, centred on their origin; only their thickness
            // differs, 0.3 against 0.5.
            scene.AddPrefab(Wall("woodwall", new Vector3(4f, 2f, 0.3f), Vector3.zero));
            scene.AddPrefab(Wall("Piece_grausten_wall_4x2", new Vector3(4f, 2f, 0.5f), Vector3.zero));
            scene.AddPrefab(Ward("guard_stone"));
            scene.AddPrefab(Floor("wood_floor"));
            scene.AddPrefab(Throne("piece_throne01"));
        }

        private void BuildWorld()
        {
            // Zones around the origin are loaded before any Spawn, since Spawn places each object
            // at the ground height read from the zone system.
            ZoneSystem.instance.LoadZonesAround(Vector3.zero, 3);
            for (int i = 0; i < 4; i++)
            {
                // Four trees in a row at x = -30, -24, -18 and -12, all at z = 25.
                Spawn("Beech1", new Vector3(-30f + 6f * i, 0f, 25f));
            }
            Spawn("rock4_coast", new Vector3(-20f, 0f, -20f));
            Spawn("rock4_coast", new Vector3(25f, 0f, 30f));
            Spawn("Boar", new Vector3(15f, 0f, -25f));
            Spawn("Boar", new Vector3(-40f, 0f, 10f));

            // A small house of four walls, with a ward in it that is not the player's.
            Vector3 house = new Vector3(-40f, 0f, -40f);
            for (int side = 0; side < 4; side++)
            {
                // Turning (0, 1, 2) by 0, 90, 180 and 270 degrees puts a wall 2 units north, east,
                // south and west of the centre; the 4-wide walls close a 4 by 4 square, and the y
                // of 1 lifts each 2-high wall to span the ground up to 2.
                Quaternion turn = Quaternion.Euler(0f, side * 90f, 0f);
                GameObject wall = Spawn("woodwall", house + turn * new Vector3(0f, 1f, 2f));
                wall.transform.rotation = turn;
                // The same creator id, 77, goes on every wall, roof half and the ward, so the
                // whole house has one owner.
                wall.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, 77L);
            }
            // Its roof: two more walls laid flat on top, so one standing in the house is indoors.
            for (int half = -1; half <= 1; half += 2)
            {
                // Turned 90 degrees about x, each 4 by 2 wall lies 4 wide, 2 deep and 0.3 thick;
                // halves centred at z = -0.9 and 0.9 cover z from -1.9 to 1.9, at 2.0 to 2.3 high,
                // resting on the walls' top at 2.
                GameObject roof = Spawn("woodwall", house + new Vector3(0f, 2.15f, 0.9f * half));
                roof.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                roof.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, 77L);
            }
            // The ward stands at the house's centre, so its radius of 10 from Ward covers the
            // whole house.
            ZDO ward = Spawn("guard_stone", house).GetComponent<ZNetView>().GetZDO();
            ward.Set(ZDOVars.s_creator, 77L);
            ward.Set(ZDOVars.s_enabled, true);

            // The player is built by hand on the character layer, not from a prefab; the capsule,
            // 1.8 high and centred at 0.9, has its bottom at the body's origin.
            GameObject body = new GameObject("Player");
            body.layer = LayerMask.NameToLayer("character");
            CapsuleCollider capsule = body.AddComponent<CapsuleCollider>();
            capsule.height = 1.8f;
            capsule.radius = 0.4f;
            capsule.center = new Vector3(0f, 0.9f, 0f);
            // Kinematic, so the rigidbody does not move the body on its own.
            body.AddComponent<Rigidbody>().isKinematic = true;
            Player = body.AddComponent<Player>();
            // The eye sits 1.6 above the feet, inside the capsule near its top.
            Player.m_eye = new GameObject("eye").transform;
            Player.m_eye.SetParent(body.transform, false);
            Player.m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
            // Put on the ground at the origin, which Height places at about Land.
            Player.TeleportTo(Ground(0f, 0f), Quaternion.identity, false);
        }

        /// <summary>Land at the spawn, falling off east of the shore to a sea floor well under the water.</summary>
        public static float Height(float x, float z)
        {
            // The wave is added on land and blended out past the shore; for example at x = 0 and z
            // = 0 it is 0.6 × sin 0 × cos 0 = 0, so the spawn's ground is exactly Land.
            float wave = 0.6f * Mathf.Sin(x * 0.05f) * Mathf.Cos(z * 0.04f);
            if (x <= Shore)
            {
                return Land + wave;
            }
            // Example: at x = 105, down = 15 / 30 = 0.5, so the height is halfway between about 36
            // and 14, near 25; from x = 120 on, down stays 1 and the height is SeaFloor.
            float down = Mathf.Clamp01((x - Shore) / 30f);
            return Mathf.Lerp(Land + wave, SeaFloor, down);
        }

        /// <summary>
        /// Reads the zone system, so it only gives useful heights after BuildScene set the height
        /// function and zones are loaded.
        /// </summary>
        private static Vector3 Ground(float x, float z)
        {
            return new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z);
        }

        private static GameObject Spawn(string prefab, Vector3 at)
        {
            // at.y is a lift above the ground at that x and z, not an absolute height; the house
            // walls use it to stand 1 above the ground.
            Vector3 spot = Ground(at.x, at.z) + Vector3.up * at.y;
            return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), spot, Quaternion.identity);
        }

        // ----- the vanilla prefabs -----

        private GameObject Prefab(string name)
        {
            // Every template is made inside m_prefabs, keeping its local transform, so Spawn's
            // copies come from objects kept out of the live scene.
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(m_prefabs.transform, false);
            return prefab;
        }

        /// <summary>A child of a registered prefab at this path (each step made when missing).</summary>
        private static GameObject Part(ZNetScene scene, string prefab, string path)
        {
            // Walks the path one name at a time, e.g. "misc/sfx_expl" finds or makes 'misc', then
            // 'sfx_expl' under it; asking twice returns the same child.
            Transform at = scene.GetPrefab(prefab).transform;
            foreach (string name in path.Split('/'))
            {
                Transform next = at.Find(name);
                if (next == null)
                {
                    next = new GameObject(name).transform;
                    next.SetParent(at, false);
                }
                at = next;
            }
            return at.gameObject;
        }

        private GameObject Item(string name, int stack)
        {
            GameObject prefab = Prefab(name);
            // An item is a small 0.3 cube with a rigidbody on the item layer; its shared name is
            // "$item_" plus the lower-cased prefab name, so Wood becomes $item_wood.
            prefab.layer = LayerMask.NameToLayer("item");
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
            prefab.AddComponent<Rigidbody>();
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData = new ItemDrop.ItemData();
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name.ToLowerInvariant(), m_maxStackSize = stack };
            // The drop prefab points back at this template, which is what Carried matches on when
            // looking an item up by prefab name.
            drop.m_itemData.m_dropPrefab = prefab;
            return prefab;
        }

        private GameObject Staff()
        {
            // Built on Item with a stack of 1, then given the staff's description, durability and
            // attacks.
            GameObject staff = Item("StaffFireball", 1);
            ItemDrop.ItemData.SharedData shared = staff.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_stafffireball";
            shared.m_description = "$item_stafffireball_description";
            shared.m_useDurability = true;
            // One projectile attack costing 35 eitr, firing a single projectile in a single burst;
            // the secondary attack is an empty Attack.
            shared.m_attack = new Attack
            {
                m_attackType = Attack.AttackType.Projectile,
                m_attackAnimation = "staff_fireball",
                m_attackEitr = 35f,
                m_projectiles = 1,
                m_projectileBursts = 1,
            };
            shared.m_secondaryAttack = new Attack();
            // The staff's model sits on its 'attach' child, as the game's staff has it.
            new GameObject("attach").transform.SetParent(staff.transform, false);
            return staff;
        }

        private GameObject Troll()
        {
            // The troll's capsule is 5 high with radius 1.2, centred at 2.5 so its bottom is at
            // the origin; it has 600 health.
            GameObject troll = Prefab("Troll");
            troll.layer = LayerMask.NameToLayer("character");
            troll.AddComponent<ZNetView>();
            CapsuleCollider body = troll.AddComponent<CapsuleCollider>();
            body.height = 5f;
            body.radius = 1.2f;
            body.center = new Vector3(0f, 2.5f, 0f);
            troll.AddComponent<Humanoid>().m_health = 600f;
            MonsterAI ai = troll.AddComponent<MonsterAI>();
            ai.m_alertedEffects = Effect("sfx_troll_alerted");
            ai.m_idleSound = Effect("sfx_troll_idle");
            // TrollVisual must run first, since TrollSkin finds the 'Visual' child and its 'Body'
            // that TrollVisual makes.
            TrollVisual(troll.transform);
            TrollSkin(troll.transform.Find("Visual"));
            return troll;
        }

        /// <summary>The hot tub, for its bubbles under '_Enabled/bubbles'.</summary>
        private GameObject Bathtub()
        {
            // Only the '_Enabled/bubbles' child carries anything: a particle system and its
            // renderer.
            GameObject tub = Prefab("piece_bathtub");
            tub.AddComponent<ZNetView>();
            Transform enabled = new GameObject("_Enabled").transform;
            enabled.SetParent(tub.transform, false);
            GameObject bubbles = new GameObject("bubbles");
            bubbles.transform.SetParent(enabled, false);
            bubbles.AddComponent<ParticleSystem>();
            bubbles.AddComponent<ParticleSystemRenderer>();
            return tub;
        }

        /// <summary>The troll's picture: a 'Visual' child with his skeleton and a skinned mesh, standing, facing +Z.</summary>
        private static void TrollVisual(Transform troll)
        {
            // Each bone's position is an offset from the root of the whole hierarchy, not from its
            // parent bone, so the numbers read as heights above the troll's feet, e.g. the head at
            // 4.4.
            Transform visual = Bone(troll, "Visual", Vector3.zero);
            Transform hips = Bone(visual, "Hips", new Vector3(0f, 2.2f, 0f));
            Transform spine0 = Bone(hips, "Spine0", new Vector3(0f, 2.4f, 0f));
            Transform spine1 = Bone(spine0, "Spine1", new Vector3(0f, 2.9f, 0f));
            Transform spine2 = Bone(spine1, "Spine2", new Vector3(0f, 3.5f, 0f));
            Transform neck = Bone(spine2, "Neck", new Vector3(0f, 4.1f, 0.1f));
            Transform head = Bone(neck, "Head", new Vector3(0f, 4.4f, 0.2f));
            Bone(head, "L.Ear", new Vector3(-0.4f, 4.8f, 0.2f));
            Bone(head, "R.Ear", new Vector3(0.4f, 4.8f, 0.2f));
            Bone(head, "Nose", new Vector3(0f, 4.7f, 0.7f));
            Bone(head, "Jaw", new Vector3(0f, 4.5f, 0.2f));
            Bone(head, "LeftEye", new Vector3(-0.15f, 4.85f, 0.55f));
            Bone(head, "RightEye", new Vector3(0.15f, 4.85f, 0.55f));
            foreach (string side in new[] { "Left", "Right" })
            {
                // Left maps to x = -1, so the left hand sits at x = -2.3 and the right hand at
                // 2.3.
                float x = side == "Left" ? -1f : 1f;
                Transform bone = Bone(spine2, side + "Shoulder", new Vector3(0.3f * x, 3.9f, 0f));
                bone = Bone(bone, side + "Arm", new Vector3(0.8f * x, 3.9f, 0f));
                bone = Bone(bone, side + "ForeArm", new Vector3(1.6f * x, 3.9f, 0f));
                bone = Bone(bone, side + "Hand", new Vector3(2.3f * x, 3.9f, 0f));
                bone = Bone(bone, side + "HandMiddle1", new Vector3(2.5f * x, 3.9f, 0f));
                bone = Bone(bone, side + "HandMiddle2", new Vector3(2.65f * x, 3.9f, 0f));
                Bone(bone, side + "HandMiddle3", new Vector3(2.8f * x, 3.9f, 0f));
            }
            // The 'Body' child gets an empty mesh here, rooted at the hips; TrollSkin fills in its
            // vertices, weights and bind poses.
            SkinnedMeshRenderer skin = Bone(visual, "Body", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = new Mesh { name = "troll" };
            skin.rootBone = hips;
        }

        /// <summary>
        /// Sets the world position after parenting, so 'at' counts from the root, as explained in
        /// TrollVisual.
        /// </summary>
        private static Transform Bone(Transform parent, string name, Vector3 at)
        {
            Transform bone = new GameObject(name).transform;
            bone.SetParent(parent, false);
            bone.position = parent.root.position + at;
            return bone;
        }

        /// <summary>
        /// His skin on that skeleton: boxes for legs, belly, chest, head, eyes and arms, each vertex
        /// on one bone, with the bind poses of the standing troll (the Troll Titan cuts its belly).
        /// </summary>
        private static void TrollSkin(Transform visual)
        {
            // Box adds eight corners weighted to one bone plus twelve triangles, and reuses a
            // bone's index when that bone already has a box.
            SkinnedMeshRenderer skin = visual.Find("Body").GetComponent<SkinnedMeshRenderer>();
            List<Transform> bones = new List<Transform>();
            List<Vector3> points = new List<Vector3>();
            List<BoneWeight> weights = new List<BoneWeight>();
            List<int> triangles = new List<int>();
            Transform[] all = visual.GetComponentsInChildren<Transform>(true);
            // A linear search over every transform under Visual; it gives null for a name that is
            // not there.
            Transform Named(string name) => Array.Find(all, t => t.name == name);
            void Box(string bone, Vector3 low, Vector3 high)
            {
                Transform on = Named(bone);
                int index = bones.IndexOf(on);
                if (index < 0)
                {
                    index = bones.Count;
                    bones.Add(on);
                }
                int first = points.Count;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 1, 2 and 4 of the corner number choose high x, y and z; e.g. corner 5
                    // (bits 1 and 4) is (high.x, low.y, high.z), the same order BoxTriangles
                    // expects.
                    points.Add(new Vector3((corner & 1) != 0 ? high.x : low.x, (corner & 2) != 0 ? high.y : low.y, (corner & 4) != 0 ? high.z : low.z));
                    weights.Add(new BoneWeight { boneIndex0 = index, weight0 = 1f });
                }
                triangles.AddRange(BoxTriangles(first));
            }
            // Two legs from 0 to 1.3 high, split by a 0.2 gap at x = 0; the belly spans 1.3 to 2.9
            // on the hips, and the chest spans 2.9 to 4.1 on Spine2.
            Box("Hips", new Vector3(-0.65f, 0f, -0.35f), new Vector3(-0.1f, 1.3f, 0.3f));
            Box("Hips", new Vector3(0.1f, 0f, -0.35f), new Vector3(0.65f, 1.3f, 0.3f));
            Box("Hips", new Vector3(-0.8f, 1.3f, -0.5f), new Vector3(0.8f, 2.9f, 0.65f));
            Box("Spine2", new Vector3(-0.8f, 2.9f, -0.5f), new Vector3(0.8f, 4.1f, 0.5f));
            Box("Head", new Vector3(-0.45f, 4.45f, -0.2f), new Vector3(0.45f, 5.2f, 0.6f));
            Box("Jaw", new Vector3(-0.4f, 4.2f, -0.1f), new Vector3(0.4f, 4.45f, 0.55f));
            foreach (string side in new[] { "Left", "Right" })
            {
                Vector3 eye = Named(side + "Eye").position;
                // Each eye is a cube 0.12 on a side around the eye bone.
                Box(side + "Eye", eye - Vector3.one * 0.06f, eye + Vector3.one * 0.06f);
                string[] arm = { side + "Arm", side + "ForeArm", side + "Hand", side + "HandMiddle3" };
                // Three boxes per arm, each on the bone it starts from and padded by 0.2; e.g. the
                // left Arm box spans x from -1.8 to -0.6, y from 3.7 to 4.1 and z from -0.2 to
                // 0.2.
                for (int i = 0; i + 1 < arm.Length; i++)
                {
                    Vector3 from = Named(arm[i]).position;
                    Vector3 to = Named(arm[i + 1]).position;
                    Box(arm[i], Vector3.Min(from, to) - Vector3.one * 0.2f, Vector3.Max(from, to) + Vector3.one * 0.2f);
                }
            }
            Matrix4x4[] bind = new Matrix4x4[bones.Count];
            for (int i = 0; i < bones.Count; i++)
            {
                // Each bind pose maps a point in the Body's space into that bone's space as the
                // troll stands now, so the skin rests where it was built.
                bind[i] = bones[i].worldToLocalMatrix * skin.transform.localToWorldMatrix;
            }
            Mesh mesh = skin.sharedMesh;
            // Vertices go in before the triangles, which index them.
            mesh.vertices = points.ToArray();
            mesh.boneWeights = weights.ToArray();
            mesh.bindposes = bind;
            mesh.triangles = triangles.ToArray();
            skin.bones = bones.ToArray();
        }

        /// <summary>
        /// The twelve triangles of a box whose eight corners start at <paramref name="first"/>, corner
        /// bits 1, 2, 4 for high x, y, z: each face as two triangles wound clockwise seen from
        /// outside (Unity's front face).
        /// </summary>
        private static int[] BoxTriangles(int first)
        {
            // Six faces of four corner indices each; the first, 0, 2, 3, 1, is the low-z face, and
            // with first = 8 it yields triangles (8, 10, 11) and (8, 11, 9).
            int[] faces = { 0, 2, 3, 1, 4, 5, 7, 6, 0, 4, 6, 2, 1, 3, 7, 5, 0, 1, 5, 4, 2, 6, 7, 3 };
            List<int> triangles = new List<int>();
            for (int face = 0; face < 24; face += 4)
            {
                triangles.AddRange(new[] { first + faces[face], first + faces[face + 1], first + faces[face + 2] });
                triangles.AddRange(new[] { first + faces[face], first + faces[face + 2], first + faces[face + 3] });
            }
            return triangles.ToArray();
        }

        private EffectList Effect(string name)
        {
            // One enabled effect entry, holding whatever ZNetScene returns for that name at build
            // time.
            return new EffectList
            {
                m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ZNetScene.instance.GetPrefab(name), m_enabled = true } },
            };
        }

        private GameObject Creature(string name, float health)
        {
            // A 1-high capsule centred at 0.5, so it stands on its origin, with the given health
            // (20 for the boar).
            GameObject creature = Prefab(name);
            creature.layer = LayerMask.NameToLayer("character");
            creature.AddComponent<ZNetView>();
            CapsuleCollider body = creature.AddComponent<CapsuleCollider>();
            body.height = 1f;
            body.radius = 0.5f;
            body.center = new Vector3(0f, 0.5f, 0f);
            creature.AddComponent<Character>().m_health = health;
            return creature;
        }

        private GameObject Tree(string name)
        {
            // A 10-high trunk of radius 0.5 standing on its origin, with 200 health; when
            // destroyed it drops 1 to 5 Wood.
            GameObject tree = Prefab(name);
            tree.layer = LayerMask.NameToLayer("static_solid");
            tree.AddComponent<ZNetView>();
            CapsuleCollider trunk = tree.AddComponent<CapsuleCollider>();
            trunk.height = 10f;
            trunk.radius = 0.5f;
            trunk.center = new Vector3(0f, 5f, 0f);
            TreeBase wood = tree.AddComponent<TreeBase>();
            wood.m_health = 200f;
            wood.m_dropWhenDestroyed = Drops("Wood", 5);
            return tree;
        }

        private GameObject Rock(string name)
        {
            // A 3 by 2 by 3 box centred on its origin, with 150 health; when destroyed it drops 1
            // to 4 Stone.
            GameObject rock = Prefab(name);
            rock.layer = LayerMask.NameToLayer("static_solid");
            rock.AddComponent<ZNetView>();
            rock.AddComponent<BoxCollider>().size = new Vector3(3f, 2f, 3f);
            Destructible stone = rock.AddComponent<Destructible>();
            stone.m_health = 150f;
            rock.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = Drops("Stone", 4);
            return rock;
        }

        /// <summary>A build piece: a solid box of this size, drawn as the game's pieces are by a mesh of the same box.</summary>
        private GameObject Wall(string name, Vector3 size, Vector3 center)
        {
            // Pieces cost 2 Wood, recovered on removal, and have 400 health; the Wood lookup
            // depends on BuildGame having filled ObjectDB.
            GameObject wall = Prefab(name);
            wall.layer = LayerMask.NameToLayer("piece");
            wall.AddComponent<ZNetView>();
            BoxCollider box = wall.AddComponent<BoxCollider>();
            box.size = size;
            box.center = center;
            Mesh mesh = new Mesh { name = name };
            Vector3[] corners = new Vector3[8];
            for (int corner = 0; corner < 8; corner++)
            {
                // Uses the same corner bit order as TrollSkin's boxes, so BoxTriangles(0) fits
                // these eight corners; corner 7 is center + size/2.
                corners[corner] = center + Vector3.Scale(size * 0.5f, new Vector3((corner & 1) != 0 ? 1f : -1f, (corner & 2) != 0 ? 1f : -1f, (corner & 4) != 0 ? 1f : -1f));
            }
            mesh.vertices = corners;
            mesh.triangles = BoxTriangles(0);
            wall.AddComponent<MeshFilter>().sharedMesh = mesh;
            wall.AddComponent<MeshRenderer>();
            Piece piece = wall.AddComponent<Piece>();
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 2, m_recover = true } };
            wall.AddComponent<WearNTear>().m_health = 400f;
            return wall;
        }

        private GameObject Ward(string name)
        {
            // A 0.5 by 1.5 by 0.5 piece with Wall's cost and health, plus a private area of radius
            // 10.
            GameObject ward = Wall(name, new Vector3(0.5f, 1.5f, 0.5f), Vector3.zero);
            PrivateArea area = ward.AddComponent<PrivateArea>();
            area.m_radius = 10f;
            return ward;
        }

        private GameObject Floor(string name)
        {
            // 2 by 0.2 by 2, centred 0.1 down, so its top face lies at the piece's origin.
            return Wall(name, new Vector3(2f, 0.2f, 2f), new Vector3(0f, -0.1f, 0f));
        }

        /// <summary>A seat to sit on: a Chair with its attach point on the seat, facing +Z.</summary>
        private GameObject Throne(string name)
        {
            // The box is 1.2 by 2 by 1, centred at (0, 1, -0.1), so it stands on its origin; the
            // piece has no resource cost, and the seat's attach point is 0.5 above the origin.
            GameObject throne = Prefab(name);
            throne.layer = LayerMask.NameToLayer("piece");
            throne.AddComponent<ZNetView>();
            BoxCollider box = throne.AddComponent<BoxCollider>();
            box.size = new Vector3(1.2f, 2f, 1f);
            box.center = new Vector3(0f, 1f, -0.1f);
            throne.AddComponent<Piece>();
            Chair chair = throne.AddComponent<Chair>();
            chair.m_attachAnimation = "attach_throne";
            chair.m_attachPoint = new GameObject("attach").transform;
            chair.m_attachPoint.SetParent(throne.transform, false);
            chair.m_attachPoint.localPosition = new Vector3(0f, 0.5f, 0f);
            return throne;
        }

        private static DropTable Drops(string item, int most)
        {
            // Always drops: between 1 and 'most' drops, each a stack of exactly 1 of the single
            // item.
            DropTable table = new DropTable { m_dropMin = 1, m_dropMax = most, m_dropChance = 1f };
            table.m_drops.Add(new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab(item), m_stackMin = 1, m_stackMax = 1, m_weight = 1f });
            return table;
        }

        // ----- the player's hands -----

        /// <summary>
        /// Plays one line as the player would: a chat line, the hands, or the F5 console.
        /// </summary>
        public void Do(string line)
        {
            // Blank lines do nothing and run no frame; any other line advances one frame, except
            // 'wait', and then prints any new hover text.
            line = line.Trim();
            if (line.Length == 0)
            {
                return;
            }
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            float seconds = Frame;
            // A line starting with '/' goes to chat as a whole; otherwise the first word, in any
            // case, picks the action, e.g. "Key W 2" holds W for 2 seconds, and an unknown word
            // sends the line to the console.
            switch (line[0] == '/' ? "/" : words[0].ToLowerInvariant())
            {
                case "/":
                    Chat.instance.SendInput(line);
                    break;
                case "equip":
                    Equip(words.Length > 1 ? words[1] : "");
                    break;
                case "attack":
                    // Starts the attack straight on the player, with no input key involved.
                    Player.StartAttack(null, false);
                    break;
                case "use":
                    // Press keeps the key down only until the clock has moved half a frame, so it
                    // is let go at the start of the next frame.
                    Press("Use");
                    break;
                case "look":
                    Look(Number(words, 1), Number(words, 2));
                    break;
                case "key":
                    Hold(words.Length > 1 ? words[1] : "", Number(words, 2));
                    break;
                case "click":
                    Click(Number(words, 1), Number(words, 2));
                    break;
                case "answer":
                    (UnifiedPopup.Current as YesNoPopup)?.Answer(words.Length > 1 && words[1] == "yes");
                    break;
                case "drop":
                    Drop(words.Length > 1 ? words[1] : "");
                    break;
                case "tooltip":
                    Tooltip(words.Length > 1 ? words[1] : "");
                    break;
                case "wait":
                    // A missing or unreadable number gives 0, and Step(0) runs no frame at all.
                    seconds = Number(words, 1);
                    break;
                default:
                    global::Console.instance.TryRunCommand(line);
                    break;
            }
            // The action's own frames, as for a click, come before this step.
            Step(seconds);
            ShowHover();
        }

        /// <summary>Leaves the game as the menu does (Game.Logout) and prints the logout point the profile saved.</summary>
        public void Leave()
        {
            // The logout point is read from the profile after Logout, and printed to one decimal
            // place with invariant formatting.
            Game.instance.Logout();
            Vector3 point = Game.instance.GetPlayerProfile().LogoutPoint;
            System.Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "Left the game. Logout point: ({0:0.0}, {1:0.0}, {2:0.0})", point.x, point.y, point.z));
        }

        /// <summary>Runs game frames for this many seconds of game time, letting go of held keys when their time is up.</summary>
        public void Step(float seconds)
        {
            // Frames run until the total reaches the requested time; e.g. 0.12 runs 3 frames, or
            // 0.15 s. The 1e-4 margin keeps float drift from adding a 21st frame to 1 second.
            for (float done = 0f; done < seconds - 1e-4f; done += Frame)
            {
                // The keys are copied first, because removing from a dictionary while looping over
                // it throws.
                foreach (string key in new List<string>(m_held.Keys))
                {
                    // Release is checked before each frame, so a key is still down for every frame
                    // that starts before its time.
                    if (m_held[key] <= Time.time)
                    {
                        m_held.Remove(key);
                        Set(key, false);
                    }
                }
                EngineLoop.Step(Frame);
            }
        }

        /// <summary>The carried item of that prefab name, or null with the player told so.</summary>
        private ItemDrop.ItemData Carried(string name)
        {
            // The first carried item whose drop prefab has exactly this name, compared
            // case-sensitively.
            foreach (ItemDrop.ItemData item in Player.GetInventory().GetAllItems())
            {
                if (item.m_dropPrefab != null && item.m_dropPrefab.name == name)
                {
                    return item;
                }
            }
            System.Console.WriteLine("There is no " + name + " in the inventory.");
            return null;
        }

        private void Equip(string name)
        {
            ItemDrop.ItemData item = Carried(name);
            if (item != null)
            {
                Player.EquipItem(item);
                System.Console.WriteLine("Equipped " + name + ".");
            }
        }

        private void Drop(string name)
        {
            ItemDrop.ItemData item = Carried(name);
            // Drops one of the stack, and prints only when DropItem reports success.
            if (item != null && Player.DropItem(Player.GetInventory(), item, 1))
            {
                System.Console.WriteLine("Dropped " + name + ".");
            }
        }

        /// <summary>The inventory's tooltip: the item's name over its tooltip text, localized.</summary>
        private void Tooltip(string name)
        {
            ItemDrop.ItemData item = Carried(name);
            if (item != null)
            {
                // Name and tooltip are joined by a newline and localized together, as one text.
                System.Console.WriteLine(Localization.instance.Localize(item.m_shared.m_name + "\n" + item.GetTooltip()));
            }
        }

        /// <summary>The HUD's hover text: what the crosshair rests on, when it is Hoverable, printed when it changes.</summary>
        private void ShowHover()
        {
            // Looks for a Hoverable on the hovered object or its parents.
            GameObject hover = Player.GetHoverObject();
            Hoverable hoverable = hover != null ? hover.transform.GetComponentInParent<Hoverable>() : null;
            string text = hoverable != null ? Localization.instance.Localize(hoverable.GetHoverText()) : "";
            if (text.Length > 0 && text != m_hover)
            {
                System.Console.WriteLine("[hover] " + text);
            }
            // Stored even when empty, so the same text prints again after the crosshair leaves it
            // and comes back.
            m_hover = text;
        }

        private void Look(float yaw, float pitch)
        {
            // Yaw turns about the vertical axis and pitch about x; yaw 90 looks toward +X, east
            // toward the sea, and a positive pitch tilts the look downward.
            Quaternion turn = Quaternion.Euler(pitch, yaw, 0f);
            Player.SetLookDir(turn * Vector3.forward, 0f);
        }

        private void Press(string key)
        {
            Set(key, true);
            // Half a frame ahead: the frame that follows still sees the key down, and the next
            // check after the clock moves lets it go.
            m_held[key] = Time.time + Frame * 0.5f;
        }

        private void Hold(string key, float seconds)
        {
            Set(key, true);
            // E.g. "key W 2" keeps W down for about 40 frames of Step before it is let go.
            m_held[key] = Time.time + seconds;
        }

        private void Click(float x, float z)
        {
            // The pointer gets x and z with y set to 0, and one frame runs before the button goes
            // down.
            ZInput.pointerPosition = new Vector3(x, 0f, z);
            Step(Frame);
            Set("Mouse0", true);
            Step(Frame);
            // The button goes up without a frame of its own; Do's step after the action is the
            // first frame that sees it released.
            Set("Mouse0", false);
        }

        private static void Set(string key, bool down)
        {
            // "Mouse1" goes to mouse button 1; a name with nothing readable after "Mouse" falls
            // through to the checks below.
            if (key.StartsWith("Mouse", StringComparison.Ordinal) && int.TryParse(key.Substring(5), out int button))
            {
                ZInput.SetMouseButton(button, down);
            }
            else if (Enum.TryParse(key, out KeyCode code))
            {
                // Enum.TryParse also accepts a plain number here, so "42" counts as the key code
                // with that value.
                ZInput.SetKey(code, down);
            }
            else
            {
                // Any name that is neither a mouse button nor a key code is set as a named button.
                ZInput.SetButton(key, down);
            }
        }

        private static float Number(string[] words, int index)
        {
            // Reads with invariant culture, so "1.5" always uses a dot; a missing or unreadable
            // word gives 0.
            return words.Length > index && float.TryParse(words[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : 0f;
        }
    }
}
