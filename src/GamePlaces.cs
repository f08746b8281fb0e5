using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// The world's own list of wards (<c>PrivateArea.m_allAreas</c>) and of
    /// locations (<c>Location.s_allLocations</c>), kept, instead of a scan of
    /// the whole scene. Reflection here is deliberate: a game version that
    /// hides the field must fall back to the scan, not fail a call.
    /// </summary>
    internal static class GamePlaces
    {
        /// <summary>
        /// Binding is tried once per session; a failure is not retried, and the scans answer from
        /// then on.
        /// </summary>
        private static bool s_tried = false;
        private static FieldInfo s_areas;
        private static FieldInfo s_locations;

        private static void Bind()
        {
            s_tried = true;
            string lost = null;

            try
            {
                FieldInfo areas = typeof(PrivateArea).GetField(
                    "m_allAreas", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                if (areas != null && typeof(List<PrivateArea>).IsAssignableFrom(areas.FieldType))
                {
                    s_areas = areas;
                }
                else
                {
                    // The field is also refused when its type is not a List of PrivateArea, so a
                    // changed type falls back to the scan.
                    lost = "PrivateArea.m_allAreas";
                }

                FieldInfo allLocations = typeof(Location).GetField(
                    "s_allLocations", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                if (allLocations != null && typeof(List<Location>).IsAssignableFrom(allLocations.FieldType))
                {
                    s_locations = allLocations;
                }
                else
                {
                    // Both missing names go into one warning, joined by a comma.
                    lost = (lost == null ? "" : lost + ", ") + "Location.s_allLocations";
                }
            }
            catch (Exception e)
            {
                // A game version that hides the fields: the scans answer
                // instead.
                lost = "the lookup failed: " + e.GetType().Name + ": " + e.Message;
            }

            // The warning is written once per session, on the first call that binds.
            if (lost != null)
            {
                WeaponsOfMassDestructionPlugin.Log?.LogWarning(
                    "[Blast] the game's own list of wards or locations was not found (" + lost +
                    "): they are looked for in the whole scene instead (the same result, a few " +
                    "milliseconds more at the landing).");
            }
        }

        /// The game's list, or null when that list was not found.
        private static List<T> ListOf<T>(FieldInfo field) where T : class
        {
            if (!s_tried)
            {
                Bind();
            }

            if (field == null)
            {
                return null;
            }

            try
            {
                // A value that is not a List of T comes back as null, which sends the caller to
                // the scan.
                return field.GetValue(null) as List<T>;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The placed wards: the game's own list, or a scan of the scene.
        /// </summary>
        public static IReadOnlyList<PrivateArea> Wards()
        {
            if (!s_tried)
            {
                Bind();
            }

            IReadOnlyList<PrivateArea> list = ListOf<PrivateArea>(s_areas);
            // The scan returns a fresh array of the loaded objects, while the game's list is
            // returned as it is and must not be changed by the caller.
            return list
                   ?? UnityEngine.Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None);
        }

        /// <summary>
        /// The placed locations: the game's own list, or a scan of the scene.
        /// </summary>
        public static IReadOnlyList<Location> Locations()
        {
            if (!s_tried)
            {
                Bind();
            }

            IReadOnlyList<Location> list = ListOf<Location>(s_locations);
            return list
                   ?? UnityEngine.Object.FindObjectsByType<Location>(FindObjectsSortMode.None);
        }

        /// <summary>
        /// A value changed exactly when a location was placed or went away;
        /// 0 when the game's list was not found.
        /// </summary>
        public static int LocationStamp()
        {
            if (!s_tried)
            {
                Bind();
            }

            // Without the game's list there is no cheap way to tell, so 0 means "unknown" and
            // never comes from a found list.
            List<Location> all = ListOf<Location>(s_locations);
            if (all == null)
            {
                return 0;
            }

            unchecked
            {
                // Starting from the count makes two lists of different length differ even when
                // their entries are all null.
                int stamp = 17 + all.Count;
                for (int k = 0; k < all.Count; k++)
                {
                    Location location = all[k];
                    // Null entries are skipped, so they affect the stamp only through the count.
                    if (ReferenceEquals(location, null))
                    {
                        continue;
                    }

                    // Order matters: the same locations in another order give another stamp.
                    stamp = stamp * 31 + location.GetInstanceID();
                }

                // 0 is kept for "list not found", so a hash that happens to land on 0 is moved to
                // 1.
                return stamp == 0 ? 1 : stamp;
            }
        }

        /// <summary>
        /// What can affect who is shielded, in a number: the placed wards, and
        /// whether each one is enabled (<c>m_enabled</c> in its ZDO), its
        /// owner's faction, and its radius. 0 when the game's list was not
        /// found. Once per shot, never per candidate.
        /// </summary>
        public static int WardStamp()
        {
            if (!s_tried)
            {
                Bind();
            }

            List<PrivateArea> all = ListOf<PrivateArea>(s_areas);
            if (all == null)
            {
                return 0;
            }

            unchecked
            {
                int stamp = 17 + all.Count;
                for (int k = 0; k < all.Count; k++)
                {
                    PrivateArea area = all[k];
                    if (ReferenceEquals(area, null))
                    {
                        continue;
                    }

                    ZNetView view = area.GetComponent<ZNetView>();
                    // A ward with no valid network view counts as disabled.
                    bool enabled = view != null && view.IsValid() && view.GetZDO().GetBool(ZDOVars.s_enabled);
                    stamp = stamp * 31 + area.GetInstanceID();
                    // Enabled takes bit 0 and the faction the bits above it, so each pair
                    // (enabled, faction) adds a different amount.
                    stamp = stamp * 31 + (enabled ? 1 : 0) + 2 * (int)area.m_ownerFaction;
                    // The radius goes in through its float hash, so any change in radius, however
                    // small, changes the stamp.
                    stamp = stamp * 31 + area.m_radius.GetHashCode();
                }

                // As with locations, 0 stays reserved for "list not found".
                return stamp == 0 ? 1 : stamp;
            }
        }
    }
}
