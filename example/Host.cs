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
        public const float Land = 36f;
        public const float SeaFloor = 14f;

        private static readonly string[] Effects =
        {
            "fx_CinderFire_Burn", "fx_Lightning", "fx_dragon_land", "fx_fader_firebreath", "fx_fader_meteor_hit",
            "fx_fireball_staff_explosion", "fx_float_hitwater", "fx_goblinking_nova", "fx_leviathan_leave",
            "fx_leviathan_reaction", "fx_siegebomb_explosion", "fx_unstablelavarock_explosion", "lightningAOE",
            "vfx_Place_stone_wall_4x2", "vfx_RockDestroyed_large", "vfx_frozenking_death", "vfx_frozenking_final_death",
            "vfx_odin_despawn",
        };

        private static readonly string[] Sounds =
        {
            "sfx_MudHit", "sfx_StaffLightning_charge", "sfx_StaffLightning_fire", "sfx_blob_jump", "sfx_build_hammer_stone",
            "sfx_fader_death_explosion", "sfx_fader_firebreath_out", "sfx_fader_meteor_impact", "sfx_fader_spawn_meteor_impact",
            "sfx_firework_explode", "sfx_rock_destroyed", "sfx_staff_lightning_charge", "sfx_staff_lightning_fire",
            "sfx_staffthunderblood_thunder", "sfx_stonegolem_wakeup", "sfx_unstablerock_explosion", "sfx_troll_alerted",
            "sfx_troll_idle",
        };

        private readonly Dictionary<string, float> m_held = new Dictionary<string, float>();
        private readonly GameObject m_prefabs;

        public Player Player { get; private set; }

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
            EngineLoop.Reset();
            ZInput.Reset();
            Paths.ConfigPath = Path.Combine(folder, "config");
            Paths.GameRootPath = folder;
            Directory.CreateDirectory(Paths.ConfigPath);

            // BepInEx loads the plug-in before the world exists.
            new GameObject("BepInEx_Manager").AddComponent<WeaponsOfMassDestructionPlugin>();

            Host host = new Host();
            host.BuildGame();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            host.BuildScene();
            PrefabManager.RaisePrefabsRegistered();
            host.BuildWorld();
            host.Step(1f);
            return host;
        }

        // ----- the world -----

        private void BuildGame()
        {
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

            ObjectDB db = ObjectDB.instance;
            foreach (string name in new[] { "TrollHide", "Eitr", "SurtlingCore", "BlackCore", "Wood", "Stone", "Resin" })
            {
                db.AddItem(Item(name, 50));
            }
            db.AddItem(Staff());
        }

        private void BuildScene()
        {
            GameObject net = new GameObject("_NetScene");
            net.AddComponent<ZNet>();
            net.AddComponent<ZNetScene>();
            net.AddComponent<ZoneSystem>();
            WorldGenerator.instance.HeightFunction = Height;
            ZNetScene scene = ZNetScene.instance;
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
            foreach (string name in Sounds)
            {
                GameObject sound = Prefab(name);
                sound.AddComponent<AudioSource>();
                sound.AddComponent<ZSFX>();
                scene.AddPrefab(sound);
            }
            scene.AddPrefab(Troll());
            scene.AddPrefab(Creature("Boar", 20f));
            scene.AddPrefab(Tree("Beech1"));
            scene.AddPrefab(Rock("rock4_coast"));
            scene.AddPrefab(Wall("woodwall"));
            scene.AddPrefab(Ward("guard_stone"));
        }

        private void BuildWorld()
        {
            ZoneSystem.instance.LoadZonesAround(Vector3.zero, 3);
            for (int i = 0; i < 4; i++)
            {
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
                Quaternion turn = Quaternion.Euler(0f, side * 90f, 0f);
                GameObject wall = Spawn("woodwall", house + turn * new Vector3(0f, 1f, 2f));
                wall.transform.rotation = turn;
                wall.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, 77L);
            }
            ZDO ward = Spawn("guard_stone", house).GetComponent<ZNetView>().GetZDO();
            ward.Set(ZDOVars.s_creator, 77L);
            ward.Set(ZDOVars.s_enabled, true);

            GameObject body = new GameObject("Player");
            body.layer = LayerMask.NameToLayer("character");
            CapsuleCollider capsule = body.AddComponent<CapsuleCollider>();
            capsule.height = 1.8f;
            capsule.radius = 0.4f;
            capsule.center = new Vector3(0f, 0.9f, 0f);
            body.AddComponent<Rigidbody>().isKinematic = true;
            Player = body.AddComponent<Player>();
            Player.m_eye = new GameObject("eye").transform;
            Player.m_eye.SetParent(body.transform, false);
            Player.m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
            Player.TeleportTo(Ground(0f, 0f), Quaternion.identity, false);
        }

        /// <summary>Land at the spawn, falling off east of the shore to a sea floor well under the water.</summary>
        public static float Height(float x, float z)
        {
            float wave = 0.6f * Mathf.Sin(x * 0.05f) * Mathf.Cos(z * 0.04f);
            if (x <= Shore)
            {
                return Land + wave;
            }
            float down = Mathf.Clamp01((x - Shore) / 30f);
            return Mathf.Lerp(Land + wave, SeaFloor, down);
        }

        private static Vector3 Ground(float x, float z)
        {
            return new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z);
        }

        private static GameObject Spawn(string prefab, Vector3 at)
        {
            Vector3 spot = Ground(at.x, at.z) + Vector3.up * at.y;
            return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), spot, Quaternion.identity);
        }

        // ----- the vanilla prefabs -----

        private GameObject Prefab(string name)
        {
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(m_prefabs.transform, false);
            return prefab;
        }

        private GameObject Item(string name, int stack)
        {
            GameObject prefab = Prefab(name);
            prefab.layer = LayerMask.NameToLayer("item");
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
            prefab.AddComponent<Rigidbody>();
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData = new ItemDrop.ItemData();
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name.ToLowerInvariant(), m_maxStackSize = stack };
            drop.m_itemData.m_dropPrefab = prefab;
            return prefab;
        }

        private GameObject Staff()
        {
            GameObject staff = Item("StaffFireball", 1);
            ItemDrop.ItemData.SharedData shared = staff.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_stafffireball";
            shared.m_description = "$item_stafffireball_description";
            shared.m_useDurability = true;
            shared.m_attack = new Attack
            {
                m_attackType = Attack.AttackType.Projectile,
                m_attackAnimation = "staff_fireball",
                m_attackEitr = 35f,
                m_projectiles = 1,
                m_projectileBursts = 1,
            };
            shared.m_secondaryAttack = new Attack();
            return staff;
        }

        private GameObject Troll()
        {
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
            return troll;
        }

        private EffectList Effect(string name)
        {
            return new EffectList
            {
                m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ZNetScene.instance.GetPrefab(name), m_enabled = true } },
            };
        }

        private GameObject Creature(string name, float health)
        {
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
            GameObject rock = Prefab(name);
            rock.layer = LayerMask.NameToLayer("static_solid");
            rock.AddComponent<ZNetView>();
            rock.AddComponent<BoxCollider>().size = new Vector3(3f, 2f, 3f);
            Destructible stone = rock.AddComponent<Destructible>();
            stone.m_health = 150f;
            rock.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = Drops("Stone", 4);
            return rock;
        }

        private GameObject Wall(string name)
        {
            GameObject wall = Prefab(name);
            wall.layer = LayerMask.NameToLayer("piece");
            wall.AddComponent<ZNetView>();
            wall.AddComponent<BoxCollider>().size = new Vector3(4f, 2f, 0.3f);
            Piece piece = wall.AddComponent<Piece>();
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 2, m_recover = true } };
            wall.AddComponent<WearNTear>().m_health = 400f;
            return wall;
        }

        private GameObject Ward(string name)
        {
            GameObject ward = Wall(name);
            ward.GetComponent<BoxCollider>().size = new Vector3(0.5f, 1.5f, 0.5f);
            PrivateArea area = ward.AddComponent<PrivateArea>();
            area.m_radius = 10f;
            return ward;
        }

        private static DropTable Drops(string item, int most)
        {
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
            line = line.Trim();
            if (line.Length == 0)
            {
                return;
            }
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (line[0] == '/' ? "/" : words[0].ToLowerInvariant())
            {
                case "/":
                    Chat.instance.SendInput(line);
                    break;
                case "equip":
                    Equip(words.Length > 1 ? words[1] : "");
                    break;
                case "attack":
                    Player.StartAttack(null, false);
                    break;
                case "use":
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
                case "wait":
                    Step(Number(words, 1));
                    return;
                default:
                    global::Console.instance.TryRunCommand(line);
                    break;
            }
            Step(Frame);
        }

        /// <summary>Runs game frames for this many seconds of game time, letting go of held keys when their time is up.</summary>
        public void Step(float seconds)
        {
            for (float done = 0f; done < seconds - 1e-4f; done += Frame)
            {
                foreach (string key in new List<string>(m_held.Keys))
                {
                    if (m_held[key] <= Time.time)
                    {
                        m_held.Remove(key);
                        Set(key, false);
                    }
                }
                EngineLoop.Step(Frame);
            }
        }

        private void Equip(string name)
        {
            foreach (ItemDrop.ItemData item in Player.GetInventory().GetAllItems())
            {
                if (item.m_dropPrefab != null && item.m_dropPrefab.name == name)
                {
                    Player.EquipItem(item);
                    System.Console.WriteLine("Equipped " + name + ".");
                    return;
                }
            }
            System.Console.WriteLine("There is no " + name + " in the inventory.");
        }

        private void Look(float yaw, float pitch)
        {
            Quaternion turn = Quaternion.Euler(pitch, yaw, 0f);
            Player.SetLookDir(turn * Vector3.forward, 0f);
        }

        private void Press(string key)
        {
            Set(key, true);
            m_held[key] = Time.time + Frame * 0.5f;
        }

        private void Hold(string key, float seconds)
        {
            Set(key, true);
            m_held[key] = Time.time + seconds;
        }

        private void Click(float x, float z)
        {
            ZInput.pointerPosition = new Vector3(x, 0f, z);
            Step(Frame);
            Set("Mouse0", true);
            Step(Frame);
            Set("Mouse0", false);
        }

        private static void Set(string key, bool down)
        {
            if (key.StartsWith("Mouse", StringComparison.Ordinal) && int.TryParse(key.Substring(5), out int button))
            {
                ZInput.SetMouseButton(button, down);
            }
            else if (Enum.TryParse(key, out KeyCode code))
            {
                ZInput.SetKey(code, down);
            }
            else
            {
                ZInput.SetButton(key, down);
            }
        }

        private static float Number(string[] words, int index)
        {
            return words.Length > index && float.TryParse(words[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : 0f;
        }
    }
}
