/*
 * Builds two staff items, the Rocket Staff and the Big Rocket Staff, and the launcher prefab each
 * one fires, and hands them to Jotunn. Both staves are cloned from the vanilla StaffFireball with
 * their item data deep enough copied to be edited on their own. Register returns at once after it
 * succeeds or fails, and until the source prefab can be found it only logs once and returns. When
 * the Rocket Staff passes every check, Register goes on to the big staff and then to the troll
 * figures, and it hooks the eitr setting so later changes reach the prefabs and carried staves.
 * LaunchOrder is the record of one launch, written to and read from a ZPackage in one fixed field
 * order.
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
    /// <summary>
    /// Builds and registers the Rocket Staff, the Big Rocket Staff and their launchers. Both staves are copies of the
    /// vanilla StaffFireball whose attack fires a single launcher prefab.
    /// </summary>
    public static class Content
    {
        /// <summary>The prefab name of the Rocket Staff.</summary>
        public const string StaffName = "WMD_RocketStaff";

        /// <summary>The prefab name of the Big Rocket Staff.</summary>
        public const string BigStaffName = "WMD_BigRocketStaff";

        /// <summary>The prefab name of the Rocket Launcher.</summary>
        public const string LauncherName = "WMD_RocketLauncher";

        /// <summary>The prefab name of the Big Rocket Launcher.</summary>
        public const string BigLauncherName = "WMD_BigRocketLauncher";

        /// <summary>The vanilla item the staves are cloned from.</summary>
        private const string SourceStaff = "StaffFireball";

        /// <summary>
        /// The same tokens, without the leading "$", are the keys AddLocalization translates.
        /// IsStaff and IsBig also compare against them when an item has no drop prefab.
        /// </summary>
        private const string NameToken = "$wmd_rocketstaff";
        private const string DescriptionToken = "$wmd_rocketstaff_description";
        private const string BigNameToken = "$wmd_bigrocketstaff";
        private const string BigDescriptionToken = "$wmd_bigrocketstaff_description";

        /// <summary>
        /// Passed only to StaffTroll.Attach for the big staff, together with TrollStackRules.Count.
        /// The Rocket Staff's figure uses the overload without it.
        /// </summary>
        private const float StackFigureTimes = 1.4f;

        /// <summary>
        /// The built prefabs. _staff and _launcher are set while Register is still checking, so
        /// IsReady also requires _ready. _bigStaff and _bigLauncher are set only after every
        /// big-staff check passes, and they are cleared again on failure.
        /// </summary>
        private static GameObject _staff;
        private static GameObject _launcher;
        private static GameObject _bigStaff;
        private static GameObject _bigLauncher;
        /// <summary>
        /// The inactive parent that keeps the launcher prefabs out of the live scene. It is created
        /// on first use by Holder.
        /// </summary>
        private static Transform _holder;
        /// <summary>
        /// _ready and _failed are each set at most once, and either one makes every later Register
        /// call return at once, so a failed registration is not retried this session.
        /// </summary>
        private static bool _ready;
        private static bool _failed;
        private static bool _localized;
        /// <summary>
        /// Limits the "not available yet" warning to the first call that finds no StaffFireball.
        /// </summary>
        private static bool _waitingLogged;
        /// <summary>
        /// Set once the Rocket Staff's figure has been attached or given up on. Describe uses it to
        /// tell "not yet" from "never".
        /// </summary>
        private static bool _figureSettled;

        /// <summary>True once both prefabs exist and the staff has been handed to Jotunn.</summary>
        public static bool IsReady => _ready && _staff != null && _launcher != null;

        /// <summary>True once the big troll's staff exists as well.</summary>
        public static bool BigReady => IsReady && _bigStaff != null;

        /// <summary>The prefab name for a staff: the big one or not.</summary>
        public static string NameOf(bool big) => big ? BigStaffName : StaffName;

        /// <summary>True for the big troll's staff.</summary>
        public static bool IsBig(ItemDrop.ItemData item)
        {
            // The prefab name wins whenever there is a drop prefab. An item whose drop prefab is
            // some other object is not the big staff, even if its name token matches.
            if (item == null) return false;
            if (item.m_dropPrefab != null) return item.m_dropPrefab.name == BigStaffName;
            return item.m_shared != null && item.m_shared.m_name == BigNameToken;
        }

        /// <summary>True for either staff, by its prefab or, when its prefab reference has been dropped, by its name token.</summary>
        public static bool IsStaff(ItemDrop.ItemData item)
        {
            // Same rule as IsBig: a drop prefab decides by name, and the name token is only
            // consulted when the drop prefab is null.
            if (item == null) return false;
            if (item.m_dropPrefab != null) return item.m_dropPrefab.name == StaffName || item.m_dropPrefab.name == BigStaffName;
            return item.m_shared != null && (item.m_shared.m_name == NameToken || item.m_shared.m_name == BigNameToken);
        }

        /// <summary>
        /// The English names, descriptions and tooltip texts. Done once.
        /// </summary>
        public static void AddLocalization()
        {
            // The flag is set before the attempt, so a translation that throws is not tried again
            // on a later call.
            if (_localized) return;
            _localized = true;
            try
            {
                CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
                // AddTranslation takes the language by ref, so it needs a local variable rather
                // than a literal.
                string english = "English";
                localization.AddTranslation(ref english, new Dictionary<string, string>
                {
                    ["wmd_rocketstaff"] = "Rocket Staff",
                    ["wmd_rocketstaff_description"] = "Calls in a rocket that lands where you point. This destroys everything around where it lands, you included. Do not fire it at your own base.",
                    ["wmd_bigrocketstaff"] = "Big Rocket Staff",
                    ["wmd_bigrocketstaff_description"] = "Calls in a stack of four trolls. They fly very high, split apart and land together, each with its own blast. A shield rises in front of you when you fire. Stay behind it.",
                    ["wmd_tooltip_blast"] = "Blast radius",
                    ["wmd_tooltip_range"] = "Lands this far away",
                    ["wmd_tooltip_noroom"] = "Cannot launch: the blast is too big for the loaded area",
                });
            }
            catch (Exception ex)
            {
                WeaponsOfMassDestructionPlugin.Log.LogError("[Content] localization failed, the staff will show raw tokens: " + ex);
            }
        }

        /// <summary>
        /// Builds and registers the staff and its launcher. Safe to call every time the game offers its prefabs: until
        /// StaffFireball is around this waits, and once it is, it does its work exactly once.
        /// </summary>
        public static void Register()
        {
            // Makes repeated calls cheap: nothing is rebuilt once the staff is registered or has
            // failed.
            if (_ready || _failed) return;
            GameObject fireball;
            try
            {
                // A lookup that throws is treated the same as a prefab that is not there yet: log,
                // then wait for the next call.
                fireball = PrefabManager.Instance.GetPrefab(SourceStaff);
            }
            catch (Exception ex)
            {
                fireball = null;
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Content] looking up " + SourceStaff + " failed: " + ex.Message);
            }
            if (fireball == null)
            {
                if (!_waitingLogged)
                {
                    _waitingLogged = true;
                    WeaponsOfMassDestructionPlugin.Log.LogWarning("[Content] the vanilla " + SourceStaff + " prefab is not available yet; trying again the next time the game offers its prefabs.");
                }
                return;
            }
            try
            {
                PrefabManager prefabs = PrefabManager.Instance;
                ItemDrop fireballItem = fireball.GetComponent<ItemDrop>();
                // Any missing link in the chain from prefab to item data to attack makes this
                // null, and the throw below marks registration as failed.
                ItemDrop.ItemData.SharedData fireballData = fireballItem != null && fireballItem.m_itemData != null ? fireballItem.m_itemData.m_shared : null;
                if (fireballData == null || fireballData.m_attack == null)
                {
                    throw new InvalidOperationException(SourceStaff + " has no item data or no attack.");
                }
                // Snapshot of four vanilla values, compared again after the clone is built to
                // prove the build did not write through to StaffFireball.
                string sourceName = fireballData.m_name;
                GameObject sourceProjectile = fireballData.m_attack.m_attackProjectile;
                float sourceEitr = fireballData.m_attack.m_attackEitr;
                bool sourceDurability = fireballData.m_useDurability;

                // The launcher is built first because BuildStaff wires it into the staff's attack
                // as the projectile.
                _launcher = BuildLauncher(prefabs, LauncherName, false);
                _staff = BuildStaff(prefabs, fireball, _launcher, StaffName, NameToken, DescriptionToken);
                ItemDrop.ItemData.SharedData staffData = _staff.GetComponent<ItemDrop>().m_itemData.m_shared;
                // CheckLauncher also inspects _staff, so it has to run after _staff is assigned.
                CheckLauncher();
                // Reference checks: any shared item data, primary attack or secondary attack would
                // mean edits to the staff also change the vanilla Fireball. BuildStaff replaces
                // all three with fresh objects.
                if (staffData == fireballData || staffData.m_attack == fireballData.m_attack || staffData.m_secondaryAttack == fireballData.m_secondaryAttack)
                {
                    throw new InvalidOperationException("The Rocket Staff still shares item data with " + SourceStaff + ".");
                }
                if (fireballData.m_name != sourceName || fireballData.m_attack.m_attackProjectile != sourceProjectile || fireballData.m_attack.m_attackEitr != sourceEitr || fireballData.m_useDurability != sourceDurability)
                {
                    throw new InvalidOperationException("Building the Rocket Staff changed the vanilla " + SourceStaff + ".");
                }
                // ConfigureAttack sets these values; this checks that they held on the registered
                // object.
                if (staffData.m_attack.m_attackProjectile != _launcher || staffData.m_attack.m_projectiles != 1 || staffData.m_attack.m_projectileBursts != 1)
                {
                    throw new InvalidOperationException("The Rocket Staff does not fire exactly one launcher.");
                }
                // WithRecipe falls back to an item without a recipe, so only Jotunn's own
                // rejection stops registration here.
                if (!ItemManager.Instance.AddItem(WithRecipe(_staff)))
                {
                    throw new InvalidOperationException("Jotunn rejected the Rocket Staff item (see its warning above).");
                }
                // If Jotunn resolves the name to another object, the item is withdrawn again
                // before the failure is raised. That leaves _failed set and no Rocket Staff this
                // session.
                if (prefabs.GetPrefab(StaffName) != _staff)
                {
                    ItemManager.Instance.RemoveItem(StaffName);
                    throw new InvalidOperationException("Jotunn returns a different object for " + StaffName + ".");
                }
                // Only a warning, because the staff's attack holds the launcher object directly
                // and does not look it up by name.
                if (prefabs.GetPrefab(LauncherName) != _launcher)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogWarning("[Content] " + LauncherName + " is not registered by name; the staff still holds it directly.");
                }
                // Reached at most once, because _ready is set right after it and blocks any later
                // pass, so the handler is never added twice.
                Settings.EitrCost.SettingChanged += (_, __) => ApplyEitrCost();
                _ready = true;
                Attack attack = staffData.m_attack;
                WeaponsOfMassDestructionPlugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Content] registered {StaffName} (clone of {SourceStaff}: animation={attack.m_attackAnimation}, chain={attack.m_attackChainLevels}, eitr={attack.m_attackEitr:0.#}, durability off) and {LauncherName} (no ZNetView, no renderer, no collider)."));
            }
            catch (Exception ex)
            {
                _failed = true;
                WeaponsOfMassDestructionPlugin.Log.LogError("[Content] registration failed, there is no Rocket Staff this session: " + ex);
            }
            // Runs outside the try. Both callees catch their own exceptions, so a big-staff or
            // figure failure cannot undo the Rocket Staff's registration.
            if (_ready)
            {
                RegisterBig(fireball);
                AddFigure();
            }
        }

        /// <summary>
        /// Builds and registers the big troll's staff and its big launcher. The staff has no recipe. A failure here
        /// leaves the Rocket Staff as it is.
        /// </summary>
        private static void RegisterBig(GameObject source)
        {
            try
            {
                PrefabManager prefabs = PrefabManager.Instance;
                // Built with big set to true. The check below confirms the flag stuck and that the
                // launcher is active itself but inactive through its parent.
                GameObject launcher = BuildLauncher(prefabs, BigLauncherName, true);
                RocketLauncher rocket = launcher.GetComponent<RocketLauncher>();
                if (rocket == null || !rocket.Big || launcher.GetComponent<ZNetView>() != null || !launcher.activeSelf || launcher.activeInHierarchy)
                {
                    throw new InvalidOperationException("its launcher prefab is not the inert, big launcher it has to be");
                }
                // Cloned from the same vanilla source as the Rocket Staff, not from the Rocket
                // Staff, so it gets its own copies of the item data.
                GameObject bigStaff = BuildStaff(prefabs, source, launcher, BigStaffName, BigNameToken, BigDescriptionToken);
                ItemDrop.ItemData.SharedData shared = bigStaff.GetComponent<ItemDrop>().m_itemData.m_shared;
                ItemDrop.ItemData.SharedData rocketShared = _staff.GetComponent<ItemDrop>().m_itemData.m_shared;
                // Besides the vanilla checks done in Register, the big staff must not share item
                // data or its attack with the Rocket Staff.
                if (shared == rocketShared || shared.m_attack == rocketShared.m_attack)
                {
                    throw new InvalidOperationException("it shares item data with the Rocket Staff");
                }
                if (shared.m_attack.m_attackProjectile != launcher || shared.m_attack.m_projectiles != 1 || shared.m_attack.m_projectileBursts != 1)
                {
                    throw new InvalidOperationException("it does not fire exactly one launcher");
                }
                if (bigStaff.activeInHierarchy)
                {
                    throw new InvalidOperationException("its prefab is a live scene object");
                }
                // Registered with no ItemConfig, so it has no recipe.
                if (!ItemManager.Instance.AddItem(new CustomItem(bigStaff, false)))
                {
                    throw new InvalidOperationException("Jotunn rejected the item (see its warning above)");
                }
                if (prefabs.GetPrefab(BigStaffName) != bigStaff)
                {
                    ItemManager.Instance.RemoveItem(BigStaffName);
                    throw new InvalidOperationException("Jotunn returns a different object for " + BigStaffName);
                }
                // The fields are filled only after every check passes, and the catch clears them,
                // so a non-null _bigStaff always means a registered big staff.
                _bigStaff = bigStaff;
                _bigLauncher = launcher;
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Content] registered " + BigStaffName + " (the big troll's staff: the same staff, no recipe; it is had by its own shout) and " + BigLauncherName + ".");
            }
            catch (Exception ex)
            {
                _bigStaff = null;
                _bigLauncher = null;
                WeaponsOfMassDestructionPlugin.Log.LogError("[Content] the big troll's staff could not be registered, so the big troll cannot be called this session (the Rocket Staff is not affected): " + ex);
            }
        }

        /// <summary>
        /// Puts a troll on the head of each staff. When the troll is not loaded yet at the main menu, this tries again
        /// once the first world's prefabs are registered. A staff left without its troll still works.
        /// </summary>
        private static void AddFigure()
        {
            try
            {
                // Unsubscribes first on every call, including calls raised by the event itself. It
                // re-subscribes only in the waiting branch, so the handler is never queued more
                // than once.
                PrefabManager.OnPrefabsRegistered -= AddFigure;
                // The big staff's figure is only tried further down, so it waits on the same retry
                // as the Rocket Staff's.
                if (_figureSettled || _staff == null) return;
                bool done = StaffTroll.Attach(_staff, out string message);
                // Waits only when the troll is missing and no world scene exists yet. Any other
                // failure is final and only logged as a warning.
                if (!done && StaffTroll.TrollMissing && ZNetScene.instance == null)
                {
                    PrefabManager.OnPrefabsRegistered += AddFigure;
                    WeaponsOfMassDestructionPlugin.Log.LogInfo("[Content] the troll for the staff's head is not loaded at the main menu; he is put on when the first world's prefabs are in.");
                    return;
                }
                _figureSettled = true;
                if (done) WeaponsOfMassDestructionPlugin.Log.LogInfo("[Content] " + message);
                else WeaponsOfMassDestructionPlugin.Log.LogWarning("[Content] " + message);
                // The big figure is tried once, on the same pass that settles the Rocket Staff's.
                // Its result is only logged and changes no state.
                if (_bigStaff != null)
                {
                    if (StaffTroll.Attach(_bigStaff, StackFigureTimes, TrollStackRules.Count, out string bigMessage)) WeaponsOfMassDestructionPlugin.Log.LogInfo("[Content] the big staff: " + bigMessage);
                    else WeaponsOfMassDestructionPlugin.Log.LogWarning("[Content] the big staff: " + bigMessage);
                }
            }
            catch (Exception ex)
            {
                // Marked settled so Describe reports a missing troll rather than one still
                // pending.
                _figureSettled = true;
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Content] no troll on the staff's head (" + ex.GetType().Name + ": " + ex.Message + "): the staff is as it was");
            }
        }

        /// <summary>For the `wmd_status` command: where the staff got to.</summary>
        internal static string Describe()
        {
            // Order matters: a failed registration leaves IsReady false too, so it must be checked
            // first to be reported as a failure.
            if (_failed) return "registration FAILED (see the [Content] error in the log)";
            if (!IsReady) return "not registered yet";
            // Checks by reference that ObjectDB holds this exact staff object and not just some
            // item with the same name.
            string inDb = ObjectDB.instance == null ? "no ObjectDB" : ObjectDB.instance.GetItemPrefab(StaffName) == _staff ? "staff in ObjectDB" : "staff MISSING from ObjectDB";
            // Only the staff's absence counts as missing. The launcher may not be in ZNetScene,
            // because the staff fires the object it holds.
            string inScene = ZNetScene.instance == null ? "no ZNetScene" : (ZNetScene.instance.GetPrefab(StaffName) == _staff ? "staff in ZNetScene" : "staff MISSING from ZNetScene") + (ZNetScene.instance.GetPrefab(LauncherName) == _launcher ? ", launcher in ZNetScene" : ", launcher not in ZNetScene (harmless)");
            ItemDrop item = _staff.GetComponent<ItemDrop>();
            Attack firing = item != null ? item.m_itemData.m_shared.m_attack : null;
            string pointing = firing != null && firing.m_attackProjectile == _launcher ? "staff fires the launcher" : "staff does NOT point at the launcher";
            // Three states: the figure is present, the attempt is settled without it, or AddFigure
            // is still waiting for the first world.
            string figure = StaffTroll.Stands(_staff) ? "troll on the staff's head"
                : _figureSettled ? "NO troll on the staff's head (see the [Content] warning)"
                : "troll not on the staff's head yet";
            // The big-staff part reports ObjectDB presence, its figure, and whether its launcher
            // object still carries a RocketLauncher.
            string big = _bigStaff == null
                ? "the big staff is NOT registered (see the [Content] error)"
                : "the big staff " + (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(BigStaffName) == _bigStaff ? "in ObjectDB" : "not in ObjectDB") + (StaffTroll.Stands(_bigStaff) ? ", with its troll" : ", WITHOUT its troll") + (_bigLauncher != null && _bigLauncher.GetComponent<RocketLauncher>() != null ? "" : ", its launcher is GONE");
            return "registered; " + inDb + "; " + inScene + "; " + pointing + "; " + figure + "; " + big;
        }

        /// <summary>
        /// The recipe, at the Galdr table. When it cannot be made, the staff is registered without one.
        /// </summary>
        private static CustomItem WithRecipe(GameObject staff)
        {
            try
            {
                // Each requirement is item, amount, amount per level and recover: 10 TrollHide, 20
                // Eitr, 10 SurtlingCore and 1 BlackCore, refunded when the staff is deconstructed,
                // with no extra cost per level.
                return new CustomItem(staff, false, new ItemConfig
                {
                    CraftingStation = CraftingStations.GaldrTable,
                    MinStationLevel = 1,
                    Requirements = new RequirementConfig[] { new RequirementConfig("TrollHide", 10, 0, true), new RequirementConfig("Eitr", 20, 0, true), new RequirementConfig("SurtlingCore", 10, 0, true), new RequirementConfig("BlackCore", 1, 0, true) }
                });
            }
            catch (Exception ex)
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Content] the recipe could not be made, the staff only comes from wmd_give this session: " + ex.Message);
                // Same staff without an ItemConfig, so registration can go on.
                return new CustomItem(staff, false);
            }
        }

        /// <summary>
        /// The launcher is an empty prefab with only a <see cref="RocketLauncher"/> on it, kept under an inactive parent.
        /// </summary>
        private static GameObject BuildLauncher(PrefabManager prefabs, string name, bool big)
        {
            // The new object is active itself, but under the inactive holder it never becomes
            // active in the scene, which CheckLauncher and RegisterBig both require.
            GameObject launcher = new GameObject(name);
            launcher.transform.SetParent(Holder(), false);
            launcher.AddComponent<RocketLauncher>().Big = big;
            // Registered by name with Jotunn. Register only warns if that lookup later returns a
            // different object.
            prefabs.AddPrefab(new CustomPrefab(launcher, false));
            return launcher;
        }

        private static GameObject BuildStaff(PrefabManager prefabs, GameObject source, GameObject launcher, string name, string nameToken, string descriptionToken)
        {
            // A null result is turned into an exception, so the caller's catch marks the
            // registration as failed.
            GameObject staff = prefabs.CreateClonedPrefab(name, source);
            if (staff == null)
            {
                throw new InvalidOperationException("Jotunn could not clone " + SourceStaff + " (see its warning above).");
            }
            ItemDrop item = staff.GetComponent<ItemDrop>();
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
            {
                throw new InvalidOperationException("The cloned staff has no item data.");
            }
            // The ItemDrop's item data is replaced by its own clone before anything on it is
            // changed.
            item.m_itemData = item.m_itemData.Clone();
            ItemDrop.ItemData data = item.m_itemData;
            // The game's clone does not go down to the shared data, so the copy and the vanilla Fireball would reference the same arrays.
            data.m_shared = CopyShared(data.m_shared);
            // The drop prefab points at the clone, so IsStaff and IsBig recognise the dropped and
            // carried item by this prefab's name.
            data.m_dropPrefab = staff;
            ItemDrop.ItemData.SharedData shared = data.m_shared;
            // The attack is cloned, or created when the source has none, so ConfigureAttack edits
            // an object that is not the vanilla one.
            shared.m_attack = shared.m_attack != null ? shared.m_attack.Clone() : new Attack();
            // A fresh, empty secondary attack: the Fireball's is not carried over.
            shared.m_secondaryAttack = new Attack();
            shared.m_name = nameToken;
            shared.m_description = descriptionToken;
            shared.m_ammoType = "";
            // No durability, no upgrades and no damage of its own.
            shared.m_useDurability = false;
            shared.m_maxQuality = 1;
            shared.m_damages = default(HitData.DamageTypes);
            shared.m_damagesPerLevel = default(HitData.DamageTypes);
            shared.m_attackForce = 0f;
            shared.m_attackStatusEffect = null;
            shared.m_spawnOnHit = null;
            shared.m_spawnOnHitTerrain = null;
            shared.m_projectileToolTip = true;
            // Must come after the attack is cloned above, or these settings would land on the
            // vanilla Fireball's attack.
            ConfigureAttack(shared.m_attack, launcher);
            DroppedStaff.Hang(staff);
            return staff;
        }

        private static void ConfigureAttack(Attack attack, GameObject launcher)
        {
            // Throws before anything is changed. A source without an animation fails the whole
            // staff instead of leaving one that cannot fire.
            if (string.IsNullOrEmpty(attack.m_attackAnimation))
            {
                throw new InvalidOperationException(SourceStaff + " has no attack animation; the staff could never fire.");
            }
            // Exactly one projectile in one burst with no interval, which is what Register and
            // RegisterBig check afterwards.
            attack.m_attackType = Attack.AttackType.Projectile;
            attack.m_attackProjectile = launcher;
            attack.m_projectiles = 1;
            attack.m_projectileBursts = 1;
            attack.m_burstInterval = 0f;
            attack.m_perBurstResourceUsage = false;
            attack.m_destroyPreviousProjectile = false;
            attack.m_loopingAttack = false;

            // Clears the spawn, reload, draw and charge behaviour the Fireball attack may carry,
            // so a cast is a single plain shot.
            attack.m_spawnOnTrigger = null;
            attack.m_spawnOnHit = null;
            attack.m_spawnOnHitChance = 0f;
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

            // A negative config value is clamped, for example -5 becomes 0. ApplyEitrCost uses the
            // same clamp when the setting changes.
            attack.m_attackEitr = Mathf.Max(0f, Settings.EitrCost.Value);
            // Eitr is the only cost. Stamina, health and adrenaline costs, self-damage and item
            // consumption are all zeroed.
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

            // No spread and no random velocity, so the launcher leaves along the aim with no
            // scatter.
            attack.m_projectileAccuracy = 0f;
            attack.m_projectileAccuracyMin = 0f;
            attack.m_randomVelocity = false;
            attack.m_skillAccuracy = false;
            attack.m_circularProjectileLaunch = false;
            attack.m_distributeProjectilesAroundCircle = false;
            attack.m_useCharacterFacing = false;
            attack.m_useCharacterFacingYAim = false;
            attack.m_launchAngle = 0f;
            // The game's flag that keeps the attack from being used in dungeons.
            attack.m_cantUseInDungeon = true;
        }

        /// <summary>
        /// Jotunn's <c>CreateClonedPrefab</c> clones the item but reuses the source staff's <c>ItemData.SharedData</c>, so
        /// everything configured on it — attack, name, description, durability, damage — would otherwise be shared with
        /// the vanilla Fireball. Clone it per staff before changing anything.
        /// </summary>
        private static ItemDrop.ItemData.SharedData CopyShared(ItemDrop.ItemData.SharedData shared)
        {
            // object.MemberwiseClone is protected, so it is reached through reflection. It gives a
            // shallow copy: value fields become independent, while any reference field not
            // reassigned in BuildStaff still points at the source's object.
            MethodInfo clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
            if (clone == null)
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Content] MemberwiseClone not found; relying on Unity's own copy of the staff's item data.");
                // Returning the same instance makes Register's reference check on the item data
                // throw, so the fallback leads to a failed registration rather than a changed
                // Fireball.
                return shared;
            }
            return (ItemDrop.ItemData.SharedData)clone.Invoke(shared, null);
        }

        private static void CheckLauncher()
        {
            // The first IProjectile component on the prefab must be the RocketLauncher.
            if (!(_launcher.GetComponent<IProjectile>() is RocketLauncher))
            {
                throw new InvalidOperationException("The launcher prefab has no RocketLauncher on it.");
            }
            // Children are searched too, including inactive ones, so no renderer or collider can
            // be hiding under the launcher.
            if (_launcher.GetComponent<ZNetView>() != null || _launcher.GetComponentsInChildren<Renderer>(true).Length > 0 || _launcher.GetComponentsInChildren<Collider>(true).Length > 0)
            {
                throw new InvalidOperationException("The launcher prefab must have no ZNetView, renderer or collider.");
            }
            // Active itself, inactive through its parent, and it must have a parent at all.
            if (!_launcher.activeSelf || _launcher.activeInHierarchy || _launcher.transform.parent == null)
            {
                throw new InvalidOperationException("The launcher prefab must be an active object under an inactive parent.");
            }
            // A staff prefab that is active in the scene fails registration.
            if (_staff.activeInHierarchy)
            {
                throw new InvalidOperationException("The staff prefab is a live scene object.");
            }
        }

        private static Transform Holder()
        {
            if (_holder == null)
            {
                // Created lazily the first time a launcher is built. It is deactivated before any
                // child is added and survives scene loads, so both launchers stay parented and
                // inert.
                GameObject holder = new GameObject("WMD_Prefabs");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                _holder = holder.transform;
            }
            return _holder;
        }

        /// <summary>Applied to the prefab and to every copy already held, so the config's entry changes the next cast, not the next world.</summary>
        private static void ApplyEitrCost()
        {
            try
            {
                // Clamped as in ConfigureAttack.
                float cost = Mathf.Max(0f, Settings.EitrCost.Value);
                int onHands = 0;
                if (_staff != null)
                {
                    ItemDrop item = _staff.GetComponent<ItemDrop>();
                    // Each prefab's item data is updated separately, because the two staves hold
                    // separate attacks.
                    if (item != null) SetCost(item.m_itemData, cost);
                }
                if (_bigStaff != null)
                {
                    ItemDrop item = _bigStaff.GetComponent<ItemDrop>();
                    if (item != null) SetCost(item.m_itemData, cost);
                }
                Player player = Player.m_localPlayer;
                if (player != null)
                {
                    // Only the local player's inventory is walked. Staves elsewhere, for example
                    // in chests or on the ground, are not touched here.
                    foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                    {
                        // Counts every staff whose attack was reached. Two items that share one
                        // attack object are each counted.
                        if (IsStaff(item) && SetCost(item, cost)) onHands++;
                    }
                }
                WeaponsOfMassDestructionPlugin.Log.LogInfo(FormattableString.Invariant($"[Content] eitr cost is now {cost:0.#} (prefab and {onHands} carried staff(s))."));
            }
            catch (Exception ex)
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Content] could not apply the new eitr cost: " + ex.Message);
            }
        }

        private static bool SetCost(ItemDrop.ItemData item, float cost)
        {
            // A null item, null shared data or null attack all give false without throwing.
            Attack attack = item?.m_shared?.m_attack;
            if (attack == null) return false;
            attack.m_attackEitr = cost;
            return true;
        }
    }

    /// <summary>
    /// One launch, as written to and read from a package.
    /// </summary>
    public struct LaunchOrder
    {
        public Vector3 Pad;

        /// <summary>The point fired at; for a stack, where its first shot lands (see <see cref="SpotOf"/>).</summary>
        public Vector3 Target;

        /// <summary>
        /// Used with PadHold and FlightTime to give ImpactTime: a start of 100 with a hold of 2 and
        /// a flight of 8 lands at 110.
        /// </summary>
        public double StartTime;

        public float PadHold;

        public float FlightTime;

        public float Apex;

        public float BlastRadius;

        public long Shooter;

        public float Softness;
        public float CoastFlame;
        public float Scale;
        public Vector3 ShieldAt;
        public float ShieldHalfWidth;
        public float ShieldDepth;

        /// <summary>How many rockets. 2 or more is a stack.</summary>
        public float Trolls;

        /// <summary>
        /// Used only by SpotOf for stack shots 1 to 3. ForTroll zeroes them on the single shot it
        /// returns.
        /// </summary>
        public Vector3 Spot1;
        public Vector3 Spot2;
        public Vector3 Spot3;

        public float Rise;

        public long Volley;

        public long Rider;

        /// <summary>
        /// Sent over the wire as its int value. Read casts the int back without checking it against
        /// the enum's values.
        /// </summary>
        public OrbitShot Shot;

        /// <summary>
        /// Read through TrollSizeOrOne: 0, negative values, infinity and NaN all become 1, because
        /// NaN fails the "&gt; 0" test.
        /// </summary>
        public float TrollSize;

        /// <summary><see cref="TrollSize"/>, or 1 when it is not positive or is infinite.</summary>
        public float TrollSizeOrOne => TrollSize > 0f && !float.IsInfinity(TrollSize) ? TrollSize : 1f;

        /// <summary>When it lands: the start, plus the hold, plus the flight.</summary>
        public double ImpactTime => StartTime + PadHold + FlightTime;

        /// <summary>True when <see cref="Scale"/> is a big one.</summary>
        public bool Big => BigNuke.IsBig(Scale);

        /// <summary>True for a stack: 2 or more rockets.</summary>
        public bool Stack => Trolls >= 2f && !float.IsInfinity(Trolls);

        /// <summary>Where stack shot <paramref name="k"/> lands: 1 to 3 have their own spot, any other is <see cref="Target"/>.</summary>
        public Vector3 SpotOf(int k)
        {
            // Any other k, including 0, negative values and anything above 3, falls through to
            // Target.
            switch (k)
            {
                case 3: return Spot3;
                case 2: return Spot2;
                case 1: return Spot1;
            }
            return Target;
        }

        /// <summary>
        /// This launch as the single shot <paramref name="k"/> of its stack: its own spot, and its flight lengthened by
        /// <see cref="TrollStackRules.ExtraSeconds"/>.
        /// </summary>
        public LaunchOrder ForTroll(int k)
        {
            // A copy of this struct. With Trolls set to 1 and the spots cleared, the result is
            // never a Stack and only ever lands on its own target.
            LaunchOrder one = this;
            one.Target = SpotOf(k);
            // For example, a flight of 8 seconds as shot 2 becomes 8 plus
            // TrollStackRules.ExtraSeconds(2).
            one.FlightTime = FlightTime + TrollStackRules.ExtraSeconds(k);
            one.Trolls = 1f;
            one.Spot1 = one.Spot2 = one.Spot3 = Vector3.zero;
            return one;
        }

        /// <summary>The shelter of this launch; the default when there is no shield.</summary>
        public Shelter Shelter
        {
            get
            {
                // Written as "not greater than zero", so a NaN half-width also gives no shield.
                if (!(ShieldHalfWidth > 0f)) return default(Shelter);
                return ShelterRules.Make(Target.x, Target.z, ShieldAt.x, ShieldAt.z, ShieldHalfWidth, ShieldDepth);
            }
        }

        /// <summary>
        /// Writes 23 fields. Read must take the same types in exactly this order, or every field
        /// after the first mismatch is misread.
        /// </summary>
        public void Write(ZPackage pkg)
        {
            pkg.Write(Pad);
            pkg.Write(Target);
            pkg.Write(StartTime);
            pkg.Write(PadHold);
            pkg.Write(FlightTime);
            pkg.Write(Apex);
            pkg.Write(BlastRadius);
            pkg.Write(Shooter);
            pkg.Write(Softness);
            pkg.Write(CoastFlame);
            pkg.Write(Scale);
            pkg.Write(ShieldAt);
            pkg.Write(ShieldHalfWidth);
            pkg.Write(ShieldDepth);
            pkg.Write(Trolls);
            pkg.Write(Spot1);
            pkg.Write(Spot2);
            pkg.Write(Spot3);
            pkg.Write(Rise);
            pkg.Write(Volley);
            pkg.Write(Rider);
            // Written as an int, and Read expects ReadInt at this position.
            pkg.Write((int)Shot);
            pkg.Write(TrollSize);
        }

        /// <summary>
        /// C# runs object initializers in source order, which is what makes each read land on the
        /// field written at the same position.
        /// </summary>
        public static LaunchOrder Read(ZPackage pkg) => new LaunchOrder
        {
            Pad = pkg.ReadVector3(),
            Target = pkg.ReadVector3(),
            StartTime = pkg.ReadDouble(),
            PadHold = pkg.ReadSingle(),
            FlightTime = pkg.ReadSingle(),
            Apex = pkg.ReadSingle(),
            BlastRadius = pkg.ReadSingle(),
            Shooter = pkg.ReadLong(),
            Softness = pkg.ReadSingle(),
            CoastFlame = pkg.ReadSingle(),
            Scale = pkg.ReadSingle(),
            ShieldAt = pkg.ReadVector3(),
            ShieldHalfWidth = pkg.ReadSingle(),
            ShieldDepth = pkg.ReadSingle(),
            Trolls = pkg.ReadSingle(),
            Spot1 = pkg.ReadVector3(),
            Spot2 = pkg.ReadVector3(),
            Spot3 = pkg.ReadVector3(),
            Rise = pkg.ReadSingle(),
            Volley = pkg.ReadLong(),
            Rider = pkg.ReadLong(),
            Shot = (OrbitShot)pkg.ReadInt(),
            TrollSize = pkg.ReadSingle()
        };
    }
}
