/*
 * Builds and registers the Rocket Staff item and the launcher prefab it fires, using Jotunn's
 * prefab, item and localization managers. Register clones the game's fireball staff and gives the
 * clone its own item data, with an attack that points at the launcher. It then checks that the
 * vanilla staff was left unchanged and adds the item with a Galdr table recipe. Static flags
 * record progress, so later calls return at once after success or failure, and the troll figure
 * may be attached on a later prefab event. Describe reports this state, and a change to the eitr
 * setting is pushed to the prefab and to the staffs the local player carries.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    public static class Content
    {
        /// <summary>
        /// Prefab names used to register both objects; Register and Describe look them up again by
        /// these names to confirm the registered objects are the ones built here.
        /// </summary>
        public const string StaffName = "WMD_RocketStaff";
        public const string LauncherName = "WMD_RocketLauncher";

        // The base game's fireball staff, which the Rocket Staff is cloned from.
        private const string SourceStaff = "StaffFireball";
        /// <summary>
        /// Tokens written into the staff's shared data. ApplyEitrCost also uses NameToken to
        /// recognise carried staffs.
        /// </summary>
        private const string NameToken = "$wmd_rocketstaff";
        private const string DescriptionToken = "$wmd_rocketstaff_description";

        private static GameObject _staff;
        private static GameObject _launcher;
        private static Transform _holder;
        /// <summary>
        /// _ready is set only after every check in Register has passed. _failed is set by any
        /// exception there and stops all later Register calls for the session.
        /// </summary>
        private static bool _ready;
        private static bool _failed;
        private static bool _localized;
        /// <summary>
        /// _waitingLogged keeps the missing-source warning to one log line. _figureSettled marks
        /// AddFigure as finished, either by success or by a failure it will not retry.
        /// </summary>
        private static bool _waitingLogged;
        private static bool _figureSettled;

        // Whether both prefabs have been built and registered.
        public static bool IsReady => _ready && _staff != null && _launcher != null;

        public static void AddLocalization()
        {
            if (_localized)
            {
                return;
            }

            // The flag is set before the translation is tried, so a failed attempt is not repeated
            // on later calls.
            _localized = true;
            try
            {
                CustomLocalization c = LocalizationManager.Instance.GetLocalization();
                string english = "English";
                c.AddTranslation(ref english, new Dictionary<string, string>
                {
                    { "wmd_rocketstaff", "Rocket Staff" },
                    { "wmd_rocketstaff_description", "Calls in a rocket that lands where you point. This destroys everything around where it lands, you included. Do not fire it at your own base." },
                    { "wmd_tooltip_blast", "Blast radius" },
                    { "wmd_tooltip_range", "Lands this far away" },
                    { "wmd_tooltip_noroom", "Cannot launch: the blast is too big for the loaded area" }
                });
            }
            catch (Exception ex)
            {
                WeaponsOfMassDestructionPlugin.Log.LogError("[Content] localization failed, the staff will show raw tokens: " + ex);
            }
        }

        // The vanilla staff's prefab is looked up by name. If it is not available yet, the
        // next call tries again; the wait is logged once.
        public static void Register()
        {
            // Once registration has succeeded or failed, this returns immediately, so it can be
            // called on every prefab event without building anything twice.
            if (_ready || _failed)
            {
                return;
            }

            GameObject source;
            try
            {
                // A lookup that throws is handled like a missing prefab. It is retried on the next
                // call and does not mark registration as failed.
                source = PrefabManager.Instance.GetPrefab(SourceStaff);
            }
            catch (Exception ex)
            {
                source = null;
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Content] looking up StaffFireball failed: " + ex.Message);
            }
            if (source == null)
            {
                if (!_waitingLogged)
                {
                    _waitingLogged = true;
                    WeaponsOfMassDestructionPlugin.Log.LogWarning("[Content] the vanilla StaffFireball prefab is not available yet; trying again the next time the game offers its prefabs.");
                }

                return;
            }
            try
            {
                PrefabManager prefabs = PrefabManager.Instance;
                ItemDrop sourceDrop = source.GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData original = sourceDrop != null && sourceDrop.m_itemData != null ? sourceDrop.m_itemData.m_shared : null;
                // Without the source's shared data or primary attack there is nothing to clone.
                // Throwing sends this to the catch, which fails registration for the session.
                if (original == null || original.m_attack == null)
                {
                    throw new InvalidOperationException("StaffFireball has no item data or no attack.");
                }

                // Snapshot of the source, to check afterwards that building the staff left it unchanged.
                string sourceName = original.m_name;
                GameObject sourceProjectile = original.m_attack.m_attackProjectile;
                float sourceEitr = original.m_attack.m_attackEitr;
                bool sourceDurability = original.m_useDurability;

                // The launcher is built first because BuildStaff points the staff's attack at it.
                _launcher = BuildLauncher(prefabs);
                _staff = BuildStaff(prefabs, source, _launcher);

                // The staff must own its item data and attacks and leave the vanilla staff untouched.
                ItemDrop.ItemData.SharedData own = _staff.GetComponent<ItemDrop>().m_itemData.m_shared;
                // CheckLauncher throws if either prefab breaks its structural rules. Every throw
                // in this block lands in the catch and sets _failed.
                CheckLauncher();
                // These are reference comparisons. If the shared data or attack had not been
                // copied, the staff's data would be the same object as the fireball staff's, and
                // edits would reach every fireball staff.
                if (own == original || own.m_attack == original.m_attack || own.m_secondaryAttack == original.m_secondaryAttack)
                {
                    throw new InvalidOperationException("The Rocket Staff still shares item data with StaffFireball.");
                }
                // Compares the four snapshotted fields. For example, an eitr cost written into a
                // still-shared attack would show up here as a changed m_attackEitr.
                if (original.m_name != sourceName
                    || original.m_attack.m_attackProjectile != sourceProjectile
                    || original.m_attack.m_attackEitr != sourceEitr
                    || original.m_useDurability != sourceDurability)
                {
                    throw new InvalidOperationException("Building the Rocket Staff changed the vanilla StaffFireball.");
                }
                // These three values are exactly what ConfigureAttack set, so a mismatch means the
                // staff's attack object is not the one that was configured.
                if (own.m_attack.m_attackProjectile != _launcher || own.m_attack.m_projectiles != 1 || own.m_attack.m_projectileBursts != 1)
                {
                    throw new InvalidOperationException("The Rocket Staff does not fire exactly one launcher.");
                }

                // AddItem reports rejection through its return value, which is turned into an
                // exception here so that it fails registration.
                if (!ItemManager.Instance.AddItem(WithRecipe(_staff)))
                {
                    throw new InvalidOperationException("Jotunn rejected the Rocket Staff item (see its warning above).");
                }
                // If another object is returned under the staff's name, the item just added is
                // removed before failing, so no half-registered staff remains.
                if (prefabs.GetPrefab(StaffName) != _staff)
                {
                    ItemManager.Instance.RemoveItem(StaffName);
                    throw new InvalidOperationException("Jotunn returns a different object for " + StaffName + ".");
                }
                // A launcher missing by name only produces a warning, because the staff's attack
                // holds the object reference itself.
                if (prefabs.GetPrefab(LauncherName) != _launcher)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogWarning("[Content] " + LauncherName + " is not registered by name; the staff still holds it directly.");
                }

                // This subscription happens at most once: after this point either _ready or
                // _failed becomes true, and both stop later calls.
                Settings.EitrCost.SettingChanged += (_, _) => ApplyEitrCost();
                _ready = true;
                Attack a = own.m_attack;
                WeaponsOfMassDestructionPlugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Content] registered {StaffName} (clone of {SourceStaff}: animation={a.m_attackAnimation}, chain={a.m_attackChainLevels}, eitr={a.m_attackEitr:0.#}, durability off) and {LauncherName} (no ZNetView, no renderer, no collider)."));
            }
            catch (Exception ex)
            {
                _failed = true;
                WeaponsOfMassDestructionPlugin.Log.LogError("[Content] registration failed, there is no Rocket Staff this session: " + ex);
            }

            if (_ready)
            {
                AddFigure();
            }
        }

        // Puts the troll on the staff's head. If the troll is not loaded yet (at the main
        // menu), this runs again on the next prefab registration. Called after registering
        // so a failure here cannot lose the staff.
        private static void AddFigure()
        {
            try
            {
                // Unsubscribing first is harmless when not subscribed and keeps at most one
                // subscription. The handler is re-added below only for the retry case.
                PrefabManager.OnPrefabsRegistered -= AddFigure;
                if (_figureSettled || _staff == null)
                {
                    return;
                }

                bool done = StaffTroll.Attach(_staff, out string detail);
                // Retried only when the troll itself is missing and no ZNetScene exists yet; any
                // other failure is final.
                if (!done && StaffTroll.TrollMissing && ZNetScene.instance == null)
                {
                    PrefabManager.OnPrefabsRegistered += AddFigure;
                    WeaponsOfMassDestructionPlugin.Log.LogInfo("[Content] the troll for the staff's head is not loaded at the main menu; he is put on when the first world's prefabs are in.");
                    return;
                }

                // From here on the figure is settled. Later prefab events no longer reach this
                // method, and Describe reports a missing troll as the warning case.
                _figureSettled = true;
                if (done)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogInfo("[Content] " + detail);
                }
                else
                {
                    WeaponsOfMassDestructionPlugin.Log.LogWarning("[Content] " + detail);
                }
            }
            catch (Exception ex)
            {
                _figureSettled = true;
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Content] no troll on the staff's head (" + ex.GetType().Name + ": " + ex.Message + "): the staff is as it was");
            }
        }

        // A one-line report of the registration state.
        internal static string Describe()
        {
            // Checks run in order: failed, then not ready, then the live state. A fully working
            // staff in a world gives "registered; staff in ObjectDB; staff in ZNetScene, launcher
            // in ZNetScene; staff fires the launcher; troll on the staff's head".
            if (_failed)
            {
                return "registration FAILED (see the [Content] error in the log)";
            }
            if (!IsReady)
            {
                return "not registered yet";
            }

            // Each lookup compares by reference, so an entry under the staff's name that is a
            // different object counts as missing.
            string objectDb = ObjectDB.instance == null ? "no ObjectDB" : (ObjectDB.instance.GetItemPrefab(StaffName) == _staff ? "staff in ObjectDB" : "staff MISSING from ObjectDB");
            string scene = ZNetScene.instance == null ? "no ZNetScene" : ((ZNetScene.instance.GetPrefab(StaffName) == _staff ? "staff in ZNetScene" : "staff MISSING from ZNetScene") + (ZNetScene.instance.GetPrefab(LauncherName) == _launcher ? ", launcher in ZNetScene" : ", launcher not in ZNetScene (harmless)"));
            ItemDrop drop = _staff.GetComponent<ItemDrop>();
            Attack attack = drop != null ? drop.m_itemData.m_shared.m_attack : null;
            string fires = attack != null && attack.m_attackProjectile == _launcher ? "staff fires the launcher" : "staff does NOT point at the launcher";
            string figure = StaffTroll.Stands(_staff) ? "troll on the staff's head" : (_figureSettled ? "NO troll on the staff's head (see the [Content] warning)" : "troll not on the staff's head yet");
            return "registered; " + objectDb + "; " + scene + "; " + fires + "; " + figure;
        }

        // The staff as an item with its Galdr table recipe; without a recipe if that cannot be made.
        private static CustomItem WithRecipe(GameObject staff)
        {
            try
            {
                // Each requirement gives the item, the amount, zero extra per quality level, and
                // recovery on deconstruction. For example, the staff costs 10 TrollHide and 1
                // BlackCore.
                return new CustomItem(staff, false, new ItemConfig
                {
                    CraftingStation = CraftingStations.GaldrTable,
                    MinStationLevel = 1,
                    Requirements = new[]
                    {
                        new RequirementConfig("TrollHide", 10, 0, true),
                        new RequirementConfig("Eitr", 20, 0, true),
                        new RequirementConfig("SurtlingCore", 10, 0, true),
                        new RequirementConfig("BlackCore", 1, 0, true)
                    }
                });
            }
            catch (Exception ex)
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Content] the recipe could not be made, the staff only comes from wmd_give this session: " + ex.Message);
                // The fallback registers the same prefab with no crafting configuration at all.
                return new CustomItem(staff, false);
            }
        }

        private static GameObject BuildLauncher(PrefabManager prefabs)
        {
            // The launcher is parented under the inactive holder, so it is inactive in the
            // hierarchy while keeping activeSelf true, which is the state CheckLauncher demands.
            // It carries only RocketLauncher and is registered so it can be found by LauncherName.
            GameObject launcher = new GameObject(LauncherName);
            launcher.transform.SetParent(Holder(), false);
            launcher.AddComponent<RocketLauncher>();
            prefabs.AddPrefab(new CustomPrefab(launcher, false));
            return launcher;
        }

        private static GameObject BuildStaff(PrefabManager prefabs, GameObject source, GameObject launcher)
        {
            // A null clone is turned into an exception so that Register fails for the session.
            GameObject staff = prefabs.CreateClonedPrefab(StaffName, source);
            if (staff == null)
            {
                throw new InvalidOperationException("Jotunn could not clone StaffFireball (see its warning above).");
            }
            ItemDrop drop = staff.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                throw new InvalidOperationException("The cloned staff has no item data.");
            }

            // Data is copied one layer at a time. Clone gives a new ItemData, and CopyShared gives
            // a new SharedData whose reference fields still point at the source's objects until
            // they are replaced below.
            drop.m_itemData = drop.m_itemData.Clone();
            drop.m_itemData.m_shared = CopyShared(drop.m_itemData.m_shared);
            // Dropping the staff creates this prefab rather than the fireball staff.
            drop.m_itemData.m_dropPrefab = staff;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_attack = shared.m_attack != null ? shared.m_attack.Clone() : new Attack();
            // A fresh, empty secondary attack replaces the source's, which after the shallow copy
            // would still be shared with the vanilla staff.
            shared.m_secondaryAttack = new Attack();
            shared.m_name = NameToken;
            shared.m_description = DescriptionToken;
            // With an empty ammo type, durability off and a single quality level, the staff needs
            // no ammo, never wears out and has one quality level.
            shared.m_ammoType = "";
            shared.m_useDurability = false;
            shared.m_maxQuality = 1;
            // New damage objects and cleared hit settings mean the staff carries over no damage,
            // force, status effect or on-hit spawn from the fireball staff.
            shared.m_damages = new HitData.DamageTypes();
            shared.m_damagesPerLevel = new HitData.DamageTypes();
            shared.m_attackForce = 0f;
            shared.m_attackStatusEffect = null;
            shared.m_spawnOnHit = null;
            shared.m_spawnOnHitTerrain = null;
            shared.m_projectileToolTip = true;
            ConfigureAttack(shared.m_attack, launcher);
            DroppedStaff.Hang(staff);
            return staff;
        }

        private static void ConfigureAttack(Attack attack, GameObject launcher)
        {
            // The clone keeps the source's animation and chain settings and replaces only the
            // projectile, costs and side effects. Without an animation the attack could not play.
            if (string.IsNullOrEmpty(attack.m_attackAnimation))
            {
                throw new InvalidOperationException("StaffFireball has no attack animation; the staff could never fire.");
            }

            // One projectile in one burst, with no interval, is what Register checks after
            // building.
            attack.m_attackType = Attack.AttackType.Projectile;
            attack.m_attackProjectile = launcher;
            attack.m_projectiles = 1;
            attack.m_projectileBursts = 1;
            attack.m_burstInterval = 0f;
            attack.m_perBurstResourceUsage = false;
            attack.m_destroyPreviousProjectile = false;
            attack.m_loopingAttack = false;

            attack.m_spawnOnTrigger = null;
            attack.m_spawnOnHit = null;
            attack.m_spawnOnHitChance = 0f;

            // Reload, bow draw and charge are all disabled, so the attack fires without any
            // wind-up.
            attack.m_requiresReload = false;
            attack.m_reloadStaminaDrain = 0f;
            attack.m_reloadEitrDrain = 0f;
            attack.m_blockReloadTime = 0f;
            attack.m_bowDraw = false;
            attack.m_drawDurationMin = 0f;
            attack.m_drawStaminaDrain = 0f;
            attack.m_drawEitrDrain = 0f;
            attack.m_drawAnimationState = "";
            attack.m_chargeAnimationBool = "";

            // Negative setting values are clamped to zero: -5 becomes 0, and 40 stays 40. Every
            // other cost below is zeroed, so eitr is the only price of a shot.
            attack.m_attackEitr = Mathf.Max(0f, Settings.EitrCost.Value);
            attack.m_attackStamina = 0f;
            attack.m_attackHealth = 0f;
            attack.m_attackHealthPercentage = 0f;
            attack.m_attackHealthReturnHit = 0f;
            attack.m_attackEitrAdd = 0f;
            attack.m_attackUseAdrenaline = 0f;

            attack.m_consumeItem = false;
            attack.m_attackKillsSelf = false;
            attack.m_selfDamage = 0;
            attack.m_recoilPushback = 0f;
            attack.m_toggleFlying = false;
            attack.m_attach = false;
            attack.m_harvest = false;

            // Spread, random velocity and circular launch are all zeroed, so the single launcher
            // is not scattered from the aim.
            attack.m_projectileAccuracy = 0f;
            attack.m_projectileAccuracyMin = 0f;
            attack.m_randomVelocity = false;
            attack.m_skillAccuracy = false;
            attack.m_circularProjectileLaunch = false;
            attack.m_distributeProjectilesAroundCircle = false;
            attack.m_useCharacterFacing = false;
            attack.m_useCharacterFacingYAim = false;
            attack.m_launchAngle = 0f;
            attack.m_cantUseInDungeon = true;
        }

        // A shallow copy of the shared item data, so the clone no longer shares it with the
        // vanilla staff.
        private static ItemDrop.ItemData.SharedData CopyShared(ItemDrop.ItemData.SharedData shared)
        {
            // MemberwiseClone is protected on object, so it is reached through reflection. Its
            // result shares every reference-typed field, which is why BuildStaff replaces the
            // attacks afterwards.
            MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);
            if (memberwise == null)
            {
                WeaponsOfMassDestruction.WeaponsOfMassDestructionPlugin.Log.LogWarning("[Content] MemberwiseClone not found; relying on Unity's own copy of the staff's item data.");
                // Returning the original instance leaves any remaining sharing to be caught by the
                // identity check in Register.
                return shared;
            }

            return (ItemDrop.ItemData.SharedData)memberwise.Invoke(shared, null);
        }

        private static void CheckLauncher()
        {
            // GetComponent with the interface type returns the first component that implements
            // IProjectile, and that component must be the RocketLauncher.
            if (_launcher.GetComponent<IProjectile>() is not RocketLauncher)
            {
                throw new InvalidOperationException("The launcher prefab has no RocketLauncher on it.");
            }
            // Inactive children are included in the search, since the whole prefab sits under the
            // inactive holder.
            if (_launcher.GetComponent<ZNetView>() != null || _launcher.GetComponentsInChildren<Renderer>(true).Length > 0 || _launcher.GetComponentsInChildren<Collider>(true).Length > 0)
            {
                throw new InvalidOperationException("The launcher prefab must have no ZNetView, renderer or collider.");
            }
            // activeSelf must be true so that copies made from the prefab start active.
            // activeInHierarchy must be false so the prefab itself stays dormant under its parent.
            if (!_launcher.activeSelf || _launcher.activeInHierarchy || _launcher.transform.parent == null)
            {
                throw new InvalidOperationException("The launcher prefab must be an active object under an inactive parent.");
            }
            if (_staff.activeInHierarchy)
            {
                throw new InvalidOperationException("The staff prefab is a live scene object.");
            }
        }

        private static Transform Holder()
        {
            // The holder is created once and reused. It is inactive so nothing under it runs, and
            // DontDestroyOnLoad keeps it across scene changes.
            if (_holder == null)
            {
                GameObject holder = new GameObject("WMD_Prefabs");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                _holder = holder.transform;
            }

            return _holder;
        }

        // Pushes a changed eitr cost to the staff prefab and to the staffs the local player carries.
        private static void ApplyEitrCost()
        {
            try
            {
                // The prefab is updated so staffs created later get the new cost. Only the local
                // player's inventory is scanned, and a staff is counted only when SetCost wrote to
                // it; for example, two carried staffs log "prefab and 2 carried staff(s)".
                float cost = Mathf.Max(0f, Settings.EitrCost.Value);
                int carried = 0;
                if (_staff != null)
                {
                    ItemDrop prefabDrop = _staff.GetComponent<ItemDrop>();
                    if (prefabDrop != null)
                    {
                        SetCost(prefabDrop.m_itemData, cost);
                    }
                }

                Player player = Player.m_localPlayer;
                if (player != null)
                {
                    foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                    {
                        if (item != null && item.m_shared != null && item.m_shared.m_name == NameToken && SetCost(item, cost))
                        {
                            carried++;
                        }
                    }
                }

                WeaponsOfMassDestructionPlugin.Log.LogInfo(FormattableString.Invariant($"[Content] eitr cost is now {cost:0.#} (prefab and {carried} carried staff(s))."));
            }
            catch (Exception ex)
            {
                // Any error is only logged, and the new setting value stays unapplied until the
                // next change.
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Content] could not apply the new eitr cost: " + ex.Message);
            }
        }

        private static bool SetCost(ItemDrop.ItemData item, float cost)
        {
            // A null item, null shared data or null attack returns false without writing, so
            // ApplyEitrCost does not count that item.
            Attack attack = item?.m_shared?.m_attack;
            if (attack == null)
            {
                return false;
            }

            attack.m_attackEitr = cost;
            return true;
        }
    }
}
