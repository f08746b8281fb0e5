/*
 * Lets a player board a troll submarine by hovering over it and pressing use, and plays
 * short-lived water effects on this client only. TrollSubHandle gives localized hover text and
 * passes a tap of the use key to Sub.Board. WaterFx's Splash and Deep each spawn effects through
 * Show and return a short label saying what played: a prefab name, "none" or "failed".
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    public sealed class TrollSubHandle : MonoBehaviour, Hoverable, Interactable
    {
        internal TrollSub Sub;
        public string GetHoverText()
        {
            // Before Localization exists, the raw text with its $KEY_Use token is shown instead.
            if (Localization.instance == null)
                return "Troll submarine\n[<color=yellow><b>$KEY_Use</b></color>] Climb in";
            return Localization.instance.Localize("Troll submarine\n[<color=yellow><b>$KEY_Use</b></color>] Climb in");
        }
        public string GetHoverName() => "Troll submarine";
        /// <summary>
        /// Falls back to 3 when no Sub is attached.
        /// </summary>
        public float GetHoverOffset() => Sub != null ? Sub.HoverReach : 3f;
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a tap boards; a held press does nothing, and false is returned either way.
            if (!hold && Sub != null) Sub.Board(user as Player);
            return false;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    internal static class WaterFx
    {
        private const string SplashName = "fx_float_hitwater";

        private const float Life = 10f;

        internal static string Splash(Vector3 at, float size)
        {
            try
            {
                // With no ZoneSystem, the point's own height is used as the water level. The
                // splash is never placed below the water: at.y -5 with water 30 places it at 30.
                float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : at.y;
                GameObject prefab = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(SplashName) : null;
                bool ok = Show(prefab, new Vector3(at.x, Mathf.Max(at.y, water), at.z), size);
                return ok ? SplashName : "none";
            }
            catch (Exception) { return "failed"; }
        }

        internal static string Deep(Vector3 at, float size)
        {
            try
            {
                GameObject prefab = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab("Leviathan") : null;
                var lev = prefab != null ? prefab.GetComponent<Leviathan>() : null;
                if (lev == null || lev.m_leaveEffects == null || lev.m_leaveEffects.m_effectPrefabs == null)
                    return Splash(at, 3f * size);
                int fired = 0;
                foreach (var eff in lev.m_leaveEffects.m_effectPrefabs)
                    if (eff != null && eff.m_enabled && eff.m_prefab != null && Show(eff.m_prefab, at, size)) fired++;
                return fired > 0 ? "the Leviathan's going under (" + fired + ")" : Splash(at, 3f * size);
            }
            catch (Exception) { return "failed"; }
        }

        private static bool Show(GameObject prefab, Vector3 at, float size)
        {
            GameObject fx = FxLocal.SpawnLocal(prefab, at, Quaternion.identity, null);
            if (fx == null) return false;
            FxLocal.Strip(fx, FxLocal.Keep.Sound);
            // Sizes within 0.01 of 1 skip scaling.
            if (Mathf.Abs(size - 1f) > 0.01f)
            {
                fx.transform.localScale = Vector3.one * size;
                // Child particle systems in Local scaling mode ignore the root's scale, so each is
                // scaled by size on its own.
                foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>(true))
                    if (ps.transform != fx.transform && ps.main.scalingMode == ParticleSystemScalingMode.Local)
                        ps.transform.localScale *= size;
            }
            // Each spawned effect is destroyed after Life seconds.
            UnityEngine.Object.Destroy(fx, Life);
            return true;
        }
    }
}
