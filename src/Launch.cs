using System;
using System.Text;
using BepInEx;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// One planned nuke, as written to and read from a package.
    /// </summary>
    public struct SummonOrder
    {
        public Vector3 Spot;
        public Vector3 Heading;
        public float EntryDistance;   // where the rocket first appears along the heading
        public float EntryHeight;
        public double StartTime;      // approach begins
        public float Approach;        // seconds, level flight warning the area
        public float Turn;            // seconds, swinging from heading to vertical
        public float Burn;            // seconds, straight up and away
        public float Stand;           // seconds above the blast point waiting for the boom

        // Who launched it and where he was standing.
        public long Summoner;
        public Vector3 SummonerAt;

        // Size of the launch, and the troll rockets combined in this one.
        public float Scale;
        public float Trolls;

        /// <summary>
        /// Touchdown comes after the three flight phases. With StartTime 100, Approach 4, Turn 2
        /// and Burn 3 it is 109, and a Stand of 5 gives an EndTime of 114.
        /// </summary>
        public double TouchdownTime { get { return StartTime + Approach + Turn + Burn; } }
        public double EndTime { get { return TouchdownTime + Stand; } }

        /// <summary>Are several trolls combined in this order?</summary>
        public bool Stack { get { return Trolls >= 2f && !float.IsInfinity(Trolls); } }

        /// <summary>A big nuke by its scale, or a troll stack.</summary>
        public bool Big { get { return BigNuke.IsBig(Scale) || Stack; } }

        /// <summary>
        /// Field order here is the wire format. Read takes the fields back in exactly this order
        /// and with the same types, so a field added or moved must change both methods.
        /// </summary>
        public void Write(ZPackage pkg)
        {
            pkg.Write(Spot);
            pkg.Write(Heading);
            pkg.Write(EntryDistance);
            pkg.Write(EntryHeight);
            pkg.Write(StartTime);
            pkg.Write(Approach);
            pkg.Write(Turn);
            pkg.Write(Burn);
            pkg.Write(Stand);
            pkg.Write(Summoner);
            pkg.Write(SummonerAt);
            pkg.Write(Scale);
            pkg.Write(Trolls);
        }

        /// <summary>
        /// Mirror of Write: each read must match the type and position of the write it undoes.
        /// </summary>
        public static SummonOrder Read(ZPackage pkg)
        {
            return new SummonOrder
            {
                Spot = pkg.ReadVector3(),
                Heading = pkg.ReadVector3(),
                EntryDistance = pkg.ReadSingle(),
                EntryHeight = pkg.ReadSingle(),
                StartTime = pkg.ReadDouble(),
                Approach = pkg.ReadSingle(),
                Turn = pkg.ReadSingle(),
                Burn = pkg.ReadSingle(),
                Stand = pkg.ReadSingle(),
                Summoner = pkg.ReadLong(),
                SummonerAt = pkg.ReadVector3(),
                Scale = pkg.ReadSingle(),
                Trolls = pkg.ReadSingle()
            };
        }
    }

    /// <summary>
    /// Finding out where the player is pointing, and whether there is room to
    /// stand the rocket up.
    /// </summary>
    public static class Targeting
    {
        /// <summary>How far the crosshair looks.</summary>
        public const float AimRayLength = 1000f;

        // Layer masks, looked up lazily so the layers exist by the time they are read.
        private static int _solidMask;
        private static int _terrainMask;
        private static int _obstacleMask;
        private static int _skyMask;
        private static int _creatureMask;
        /// <summary>
        /// Each kind of failure is logged once per session; later ones fall back silently.
        /// </summary>
        private static bool _warnedCamera;
        private static bool _warnedWorldGen;
        private static bool _warnedSimulation;
        private static bool _warnedCreatures;

        /// <summary>
        /// Where a ray that hits nothing is walked along the generated terrain:
        /// from how far out, in what steps, and up to where.
        /// </summary>
        private const float FarAimStart = 20f;
        private const float FarAimStep = 4f;
        private const float FarAimReach = 1200f;

        /// <summary>While mounted, creature hits closer than this are ignored.</summary>
        private const float MountClearance = 10f;

        /// <summary>
        /// Tried in this order, in degrees, with positive to the right. The first entry is also the
        /// fallback when no spot has room.
        /// </summary>
        private static readonly float[] PadYaws = { 25f, 0f, -25f, 45f, -45f };
        /// <summary>
        /// One slot is enough because the checks only need to know whether anything is there and
        /// what the first thing was. It is shared by every check and emptied after each one.
        /// </summary>
        private static readonly Collider[] s_inTheWay = new Collider[1];

        private static int CreatureMask
        {
            get
            {
                // Zero marks a mask not yet looked up. If none of these layers exists, the lookup
                // gives zero again and is simply repeated on the next read.
                if (_creatureMask == 0)
                    _creatureMask = LayerMask.GetMask("character", "character_net", "character_ghost",
                        "character_noenv", "hitbox");
                return _creatureMask;
            }
        }

        private static int SolidMask
        {
            get
            {
                if (_solidMask == 0)
                    _solidMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
                return _solidMask;
            }
        }

        private static int TerrainMask
        {
            get
            {
                if (_terrainMask == 0)
                    _terrainMask = LayerMask.GetMask("terrain");
                return _terrainMask;
            }
        }

        private static int ObstacleMask
        {
            get
            {
                if (_obstacleMask == 0)
                    _obstacleMask = LayerMask.GetMask("Default", "static_solid", "piece");
                return _obstacleMask;
            }
        }

        private static int SkyMask
        {
            get
            {
                if (_skyMask == 0)
                    _skyMask = LayerMask.GetMask("Default", "static_solid", "piece", "viewblock");
                return _skyMask;
            }
        }

        /// <summary>Samples taken along the way from the pad to the impact.</summary>
        public const int GroundSampleCount = 49;

        /// <summary>
        /// The downward probe for the pad starts this far over the player's feet
        /// (or just over the terrain, if that is higher) and reaches this deep.
        /// </summary>
        private const float PadProbeHeight = 2.5f;
        private const float PadProbeDepth = 500f;

        /// <summary>
        /// How far straight up the rocket's track is checked for roofs, and how
        /// far above its nose the column must stay open.
        /// </summary>
        private const float SkyReach = 100f;
        private const float SkyNear = 25f;

        /// <summary>
        /// Water level used when the zone system cannot say.
        /// </summary>
        private const float FallbackWaterLevel = 30f;

        /// <summary>
        /// The world's water level, or the fallback when there is no zone system.
        /// </summary>
        public static float WaterLevel
        {
            get
            {
                return ZoneSystem.instance != null
                    ? ZoneSystem.instance.m_waterLevel
                    : FallbackWaterLevel;
            }
        }

        /// <summary>
        /// How many zones around a player are simulated, as synced by the server;
        /// 2 when it cannot be read.
        /// </summary>
        public static int NearZones()
        {
            // Without a network instance the default is returned without a warning; only a read
            // that throws is logged.
            try
            {
                if (ZNet.instance != null)
                {
                    SimulationDistance distance = ZNet.instance.GetSyncedSimulationDistance();
                    return distance.NearSimulationDistance;
                }
            }
            catch (Exception ex)
            {
                if (!_warnedSimulation)
                {
                    _warnedSimulation = true;
                    WeaponsOfMassDestructionPlugin.Log.LogWarning(
                        "[Launch] simulation distance could not be read, assuming 2 near zones: " + ex.Message);
                }
            }
            return 2;
        }

        /// <summary>Everything a hotkey needs to know about where the crosshair rests.</summary>
        public static Aim FindAim(Player player)
        {
            Vector3 feet = player.transform.position;
            Vector3 origin, direction;
            AimRay(player, out origin, out direction);

            Vector3 look = LookDirection(player, direction);
            Aim aim = new Aim
            {
                Look = look,
                Direction = look
            };

            RaycastHit surface;
            // Only solids and terrain. Creatures are looked for separately, so one on the ray can
            // win over the ground.
            bool hitSomething = Physics.Raycast(origin, direction, out surface,
                AimRayLength, SolidMask, QueryTriggerInteraction.Ignore);

            // A creature standing on the crosshair wins over the ground behind it.
            Character creature = CreatureOnRay(player, origin, direction,
                hitSomething ? surface.distance : AimRayLength);
            // The creature search stops at the solid hit, so a creature behind a wall or hill is
            // never chosen.
            if (creature != null)
                return AtCreature(aim, feet, creature);

            // Nothing solid lies within AimRayLength, so the generated terrain is walked instead.
            if (!hitSomething)
                return FarAim(aim, feet, origin, direction);

            Vector3 point = surface.point;

            // A ray coming down from above the water that ended below it is put
            // back on the water surface.
            float waterLevel = WaterLevel;
            // The downward check keeps the division well away from zero. With the origin at 40 m,
            // water at 30 and direction.y at -0.5, the point lands 20 m along the ray.
            if (point.y < waterLevel && origin.y > waterLevel && direction.y < -1e-4f)
                point = origin + direction * ((origin.y - waterLevel) / -direction.y);

            // Distance and Direction are horizontal only; the height difference to the point is
            // left out.
            Vector3 to = point - feet;
            to.y = 0f;
            float distance = to.magnitude;

            aim.Hit = true;
            aim.Point = point;
            aim.Distance = distance;
            // Within half a metre the flat direction is too short to trust, so the look stays as
            // Direction.
            if (distance > 0.5f)
                aim.Direction = to / distance;
            return aim;
        }

        /// <summary>
        /// The nearest living, untamed, non-player character on the ray, before
        /// what the ray hit.
        /// </summary>
        private static Character CreatureOnRay(Player player, Vector3 origin, Vector3 direction, float reach)
        {
            try
            {
                // A zero-length RaycastAll has nothing to find.
                if (reach <= 0f)
                    return null;

                // While mounted, hits close by are the mount.
                float minimum = player.IsAttached() ? MountClearance : 0f;

                // RaycastAll gives hits in no set order, so the nearest is tracked by distance
                // rather than taken first.
                RaycastHit[] hits = Physics.RaycastAll(origin, direction, reach,
                    CreatureMask, QueryTriggerInteraction.Ignore);
                Character best = null;
                float bestDistance = float.MaxValue;

                for (int i = 0; i < hits.Length; i++)
                {
                    Collider collider = hits[i].collider;
                    if (collider == null || hits[i].distance >= bestDistance || hits[i].distance < minimum)
                        continue;

                    // The hit may be a child collider or a hitbox, so the Character is looked up
                    // the parent chain.
                    Character character = collider.GetComponentInParent<Character>();
                    if (character == null || character == player || character.IsPlayer())
                        continue;
                    // The dead and the tamed under a crosshair are the ground behind
                    // them, not the thing anyone meant to launch at.
                    if (character.IsDead() || character.IsTamed())
                        continue;

                    best = character;
                    bestDistance = hits[i].distance;
                }

                return best;
            }
            catch (Exception ex)
            {
                // Launching at ground is the fallback; refusing because the creature
                // check was the buggy part would be the worse failure.
                if (!_warnedCreatures)
                {
                    _warnedCreatures = true;
                    WeaponsOfMassDestructionPlugin.Log.LogWarning(
                        "[Launch] creatures under the crosshair could not be looked for, aiming at the ground only: " + ex.Message);
                }
                return null;
            }
        }

        private static Aim AtCreature(Aim aim, Vector3 feet, Character creature)
        {
            // The creature's own position, not where the ray touched it.
            Vector3 point = creature.transform.position;
            Vector3 to = point - feet;
            to.y = 0f;
            float distance = to.magnitude;

            aim.Hit = true;
            aim.Point = point;
            aim.Distance = distance;
            if (distance > 0.5f)
                aim.Direction = to / distance;

            // When GetHoverName throws or gives an empty name, the GameObject name without the
            // instantiation suffix is used.
            string name = null;
            try { name = creature.GetHoverName(); }
            catch (Exception) { /* the prefab name below is good enough */ }

            aim.Creature = string.IsNullOrEmpty(name)
                ? creature.gameObject.name.Replace("(Clone)", "")
                : name;
            return aim;
        }

        /// <summary>
        /// What is under a crosshair resting on nothing: the ray is walked over the
        /// generated terrain (never below the water) until it passes under it, and
        /// the point is interpolated between the last two samples.
        /// </summary>
        private static Aim FarAim(Aim aim, Vector3 feet, Vector3 origin, Vector3 direction)
        {
            // Horizontal length of the ray direction. Dividing by it turns a horizontal distance t
            // into a distance along the ray.
            float flat = Mathf.Sqrt(direction.x * direction.x + direction.z * direction.z);
            // A near-vertical ray has almost no horizontal travel to walk, so no hit is reported.
            if (flat < 0.02f || WorldGenerator.instance == null)
                return aim;

            float waterLevel = WaterLevel;
            float above = float.NaN;

            // t is in horizontal metres from the origin: 20 to 1200 in 4 m steps, up to 296
            // samples. With flat at 0.8, t = 20 is 25 m along the ray.
            for (float t = FarAimStart; t <= FarAimReach; t += FarAimStep)
            {
                Vector3 sample = origin + direction * (t / flat);

                float height;
                // A generator failure ends the walk with no hit rather than guessing.
                if (!TryGeneratedHeight(sample, out height))
                    return aim;
                // Water counts as ground, so a ray over the sea stops on its surface.
                if (height < waterLevel)
                    height = waterLevel;

                float below = sample.y - height;
                // Still above ground, so the margin is kept for the interpolation.
                if (below > 0f)
                {
                    above = below;
                    continue;
                }

                // This is a linear crossing between the last sample above and this one: 2 m above
                // and then 2 m below steps back half a step, 2 m. When the first sample is already
                // at or under the ground, above is still NaN and no step back is made.
                float stepBack = above > 0f
                    ? FarAimStep * ((-below) / (above - below))
                    : 0f;
                Vector3 point = origin + direction * ((t - stepBack) / flat);

                Vector3 to = point - feet;
                to.y = 0f;
                float distance = to.magnitude;

                aim.Hit = true;
                aim.Point = point;
                aim.Distance = distance;
                if (distance > 0.5f)
                    aim.Direction = to / distance;
                return aim;
            }

            // No crossing within FarAimReach, so Hit stays false.
            return aim;
        }

        /// <summary>
        /// A point straight out in front of the player, along the flattened look.
        /// </summary>
        public static Aim Ahead(Player player, float distance)
        {
            Vector3 origin, direction, horizontal;
            AimRay(player, out origin, out direction);
            horizontal = LookDirection(player, direction);

            return new Aim
            {
                Hit = true,
                Look = horizontal,
                Direction = horizontal,
                Distance = distance,
                Point = player.transform.position + horizontal * distance
            };
        }

        /// <summary>
        /// Where a point stands: the terrain under it if there is any, otherwise
        /// the generated surface, and never below the water level.
        /// </summary>
        public static Vector3 Ground(Vector3 at, out string source)
        {
            float height;
            // Real terrain colliders are tried first, then the generator for unloaded ground. When
            // both fail, the point keeps its own height.
            if (TryTerrainHeight(at, out height))
            {
                source = "terrain";
            }
            else if (TryGeneratedHeight(at, out height))
            {
                source = "worldgen";
            }
            else
            {
                height = at.y;
                source = "unknown";
            }

            float waterLevel = WaterLevel;
            // Below the water the source becomes water even when terrain was found.
            if (height < waterLevel)
            {
                height = waterLevel;
                source = "water";
            }

            return new Vector3(at.x, height, at.z);
        }

        /// <summary>
        /// The ground from the pad out to the impact, as
        /// <see cref="GroundSampleCount"/> samples along the way, never below the
        /// water level. NaN where no height could be found; <paramref name="known"/>
        /// counts the others.
        /// </summary>
        public static float[] GroundSamples(Vector3 pad, Vector3 target, out int known)
        {
            float[] heights = new float[GroundSampleCount];
            float waterLevel = WaterLevel;
            known = 0;

            for (int i = 0; i < heights.Length; i++)
            {
                // t runs from 0 to 1 inclusive: the first sample is the pad and the last is the
                // target. So 49 samples make 48 equal gaps, 10 m apart over 480 m.
                float t = (float) i / (heights.Length - 1);
                // Y is unused, since both lookups work by x and z only.
                Vector3 at = new Vector3(
                    pad.x + (target.x - pad.x) * t,
                    0f,
                    pad.z + (target.z - pad.z) * t);

                float height;
                if (TryTerrainHeight(at, out height) || TryGeneratedHeight(at, out height))
                {
                    heights[i] = height < waterLevel ? waterLevel : height;
                    known++;
                }
                else
                {
                    heights[i] = float.NaN;
                }
            }

            return heights;
        }

        /// <summary>
        /// Where a nuke of scale 1 gets stood, out in front of the player.
        /// </summary>
        public static PadSpot Pad(Player player, Vector3 direction)
        {
            return Pad(player, direction, 1f);
        }

        /// <summary>
        /// Where an <paramref name="scale"/>-sized rocket's pad goes, at the spawn
        /// distance for that size and checked against that rocket's length.
        /// </summary>
        public static PadSpot Pad(Player player, Vector3 direction, float scale)
        {
            // Both the spawn distance and the length checked for room depend on the scale.
            bool big = BigNuke.IsBig(scale);
            return Pad(player, direction,
                BigNuke.Length(Settings.SpawnDistance.Value, big),
                RocketModel.PlannedLength(scale));
        }

        /// <summary>
        /// Where the pad goes, out along <paramref name="direction"/> at
        /// <paramref name="distance"/>, or swung to either side when that spot has
        /// no room for a rocket of <paramref name="length"/> or no open sky.
        /// </summary>
        public static PadSpot Pad(Player player, Vector3 direction, float distance, float length)
        {
            Vector3 feet = player.transform.position;
            // At least 1 m, so the footprint and capsules stay well formed for a zero or negative
            // length.
            length = Mathf.Max(1f, length);

            // Each yaw in turn, until a spot has both room and open sky.
            Vector3 right = new Vector3(direction.z, 0f, -direction.x);
            PadSpot fallback = default(PadSpot);
            PadSpot best = default(PadSpot);
            bool haveBest = false;
            // One short fragment per direction that was no good, built only once
            // the first one fails.
            StringBuilder why = null;

            for (int i = 0; i < PadYaws.Length; i++)
            {
                // Positive yaw turns toward right, which is perpendicular to direction only when
                // direction is flat. At 25 degrees, ahead is 0.906 of direction plus 0.423 of
                // right.
                float radians = PadYaws[i] * Mathf.Deg2Rad;
                Vector3 ahead = direction * Mathf.Cos(radians) + right * Mathf.Sin(radians);

                PadSpot candidate = new PadSpot { Yaw = PadYaws[i] };
                // The pad stands on the surface under the swung spot, probed relative to the
                // player's feet.
                candidate.Point = SurfaceUnder(feet + ahead * distance, feet.y, out candidate.Surface);

                string blocked;
                if (!HasRoom(candidate.Point, length, out blocked))
                {
                    candidate.Choice = "no room, " + blocked;
                }
                // The flight runs straight up the pad's own column, so anything
                // over it is in the way.
                else if (!HasOpenSky(candidate.Point, length, out blocked))
                {
                    candidate.Choice = "no open sky, " + blocked;
                    // Only the first spot with room is kept as best; later ones are not compared.
                    if (!haveBest)
                    {
                        best = candidate;
                        haveBest = true;
                    }
                }
                else
                {
                    candidate.Clear = true;
                    // A clear spot still carries the reasons the earlier spots failed.
                    candidate.Choice = why != null ? SideName(candidate.Yaw) + " (" + why + ")" : SideName(candidate.Yaw);
                    return candidate;
                }

                // Index 0 is the first yaw tried, 25 degrees right, not straight ahead.
                if (i == 0)
                    fallback = candidate;
                if (why == null)
                    why = new StringBuilder();
                if (why.Length > 0)
                    why.Append("; ");
                why.Append(SideName(candidate.Yaw)).Append(": ").Append(candidate.Choice);
            }

            // Nothing clear anywhere: the first spot with room but no open sky if
            // there was one, else the first spot tried.
            PadSpot spot = haveBest ? best : fallback;
            // The returned spot keeps Clear false.
            spot.Choice = SideName(spot.Yaw) + ", NO CLEAR SPOT FOUND (" +
                (why != null ? why.ToString() : "") + ")";
            return spot;
        }

        public static string SideName(float yaw)
        {
            // Half a degree either way reads as ahead. The invariant culture keeps the number free
            // of local formatting.
            if (yaw > 0.5f)
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "right {0:0} deg", yaw);
            if (yaw < -0.5f)
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "left {0:0} deg", -yaw);
            return "ahead";
        }

        /// <summary>
        /// The radius scales with length, floored at 0.4 m. A 10 m rocket gets 1.2 m plain or 2.05
        /// m as a troll, and a plain rocket under about 3.3 m gets the floor.
        /// </summary>
        private static float FootprintRadius(float length)
        {
            // The troll rocket is wider for its length than the plain one.
            return Mathf.Max(0.4f, length * (Settings.RocketLook != null && Settings.RocketLook.Value == RocketStyle.Troll
                ? 0.205f
                : 0.12f));
        }

        private static bool HasRoom(Vector3 pad, float length, out string inTheWay)
        {
            float radius = FootprintRadius(length);
            // Starting a little over the pad, so the ground it stands on is not
            // counted.
            Vector3 bottom = pad + Vector3.up * (radius + 0.3f);
            // The top sphere's centre sits one radius under the nose, so the capsule reaches
            // exactly the rocket's length. The floor keeps it above the bottom for short rockets.
            // For a 10 m plain rocket the centres are at 1.5 and 8.8 m.
            Vector3 top = pad + Vector3.up * Mathf.Max(radius + 0.4f, length - radius);

            Collider found;
            // The obstacle mask leaves out terrain, so a slope under the pad does not count
            // against room.
            if (IsEmpty(bottom, top, radius, ObstacleMask, out found))
            {
                inTheWay = null;
                return true;
            }

            inTheWay = Describe(found);
            return false;
        }

        private static bool HasOpenSky(Vector3 pad, float length, out string overhead)
        {
            float radius = FootprintRadius(length);
            float top = Mathf.Max(radius + 0.4f, length - radius);
            // At least 100 m, and always 25 m past the nose of a long rocket.
            float reach = Mathf.Max(SkyReach, length + SkyNear);

            // Straight down over the whole footprint, from high above to the top
            // of the rocket's body.
            RaycastHit ray;
            // The cast ends where the body's top sphere sits, leaving the body's own space to
            // HasRoom. For a 10 m plain rocket it runs down 91.2 m.
            if (Physics.SphereCast(pad + Vector3.up * reach, radius, Vector3.down,
                out ray, reach - top, SkyMask, QueryTriggerInteraction.Ignore))
            {
                overhead = Describe(ray.collider) + string.Format(System.Globalization.CultureInfo.InvariantCulture, " overhead, its top {0:0} m up",
                    ray.point.y - pad.y);
                return false;
            }

            // Anything the cast started inside of: the column from the top of the
            // rocket's body up past its nose.
            Vector3 rocketBottom = pad + Vector3.up * top;
            // This covers up to SkyNear past the nose. A sphere cast does not report colliders it
            // starts inside, and this overlap catches them. For a 10 m plain rocket the capsule
            // reaches 35 m.
            Vector3 rocketTop = pad + Vector3.up * (length + SkyNear - radius);
            Collider found;
            if (!IsEmpty(rocketBottom, rocketTop, radius, SkyMask, out found))
            {
                overhead = Describe(found) + " overhead";
                return false;
            }

            overhead = null;
            return true;
        }

        private static bool IsEmpty(Vector3 bottom, Vector3 top, float radius, int mask, out Collider found)
        {
            // With a one-slot buffer the count is at most 1; it only tells empty from not empty.
            int count = Physics.OverlapCapsuleNonAlloc(bottom, top, radius, s_inTheWay, mask, QueryTriggerInteraction.Ignore);
            found = count > 0 ? s_inTheWay[0] : null;
            // Cleared so the shared slot holds no collider between calls.
            s_inTheWay[0] = null;
            return count <= 0;
        }

        /// <summary>The prefab's name and the collider's layer, for the log.</summary>
        private static string Describe(Collider collider)
        {
            if (collider == null)
                return "something";

            ZNetView view = collider.GetComponentInParent<ZNetView>();
            string name = view != null ? view.gameObject.name : collider.transform.root.name;
            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            // Only a suffix after a real name is cut; a name that starts with the suffix is kept
            // whole.
            if (clone > 0)
                name = name.Substring(0, clone);
            return name + " (" + LayerMask.LayerToName(collider.gameObject.layer) + ")";
        }

        /// <summary>
        /// The surface under a point: whatever solid the downward probe finds,
        /// else the terrain, else the generated height, else the player's own
        /// height, and never below the water level.
        /// </summary>
        private static Vector3 SurfaceUnder(Vector3 at, float feetHeight, out string surface)
        {
            float terrain;
            bool haveTerrain = TryTerrainHeight(at, out terrain);
            // The probe starts 2.5 m over the player's feet, or 0.5 m over the terrain here when
            // that is higher, so a spot uphill is still probed from above its ground.
            float probeFrom = feetHeight + PadProbeHeight;
            if (haveTerrain && terrain + 0.5f > probeFrom)
                probeFrom = terrain + 0.5f;

            float height;
            RaycastHit hit;
            // The probe also sees pieces and static solids, so a pad on a floor or rock stands on
            // it rather than on the terrain below.
            if (TrySurfaceBelow(new Vector3(at.x, probeFrom, at.z), out hit))
            {
                height = hit.point.y;
                surface = LayerMask.LayerToName(hit.collider.gameObject.layer);
            }
            else if (haveTerrain)
            {
                height = terrain;
                surface = "terrain";
            }
            else if (TryGeneratedHeight(at, out height))
            {
                surface = "worldgen";
            }
            else
            {
                // Last resort: the player's own height.
                height = feetHeight;
                surface = "player height";
            }

            float waterLevel = WaterLevel;
            if (height < waterLevel)
            {
                height = waterLevel;
                surface = "water";
            }

            return new Vector3(at.x, height, at.z);
        }

        /// <summary>
        /// The crosshair's ray: along the camera, starting level with the player's
        /// eye so nothing between camera and player is hit. Without a camera, the
        /// player's own look.
        /// </summary>
        private static void AimRay(Player player, out Vector3 origin, out Vector3 direction)
        {
            Transform eye = player.m_eye;
            Vector3 eyeAt = eye != null ? eye.position : player.transform.position + Vector3.up * 1.6f;

            GameCamera camera = GameCamera.instance;
            if (camera != null)
            {
                Transform view = camera.transform;
                direction = view.forward;
                // The origin is moved forward along the view to the point level with the eye. A
                // camera 4 m behind the player starts its ray 4 m further on, and the origin is
                // never moved backwards.
                origin = view.position + direction * Mathf.Max(0f, Vector3.Dot(eyeAt - view.position, direction));
                return;
            }

            if (!_warnedCamera)
            {
                _warnedCamera = true;
                WeaponsOfMassDestructionPlugin.Log.LogWarning(
                    "[Launch] no game camera, aiming along the player's own look direction.");
            }
            direction = eye != null ? eye.forward : player.transform.forward;
            origin = eyeAt;
        }

        /// <summary>The look flattened onto the ground, falling back to the player's facing.</summary>
        private static Vector3 LookDirection(Player player, Vector3 direction)
        {
            Vector3 flat = Flatten(direction);
            // Looking straight up or down leaves nothing to flatten, so the facing is used, then
            // world forward.
            if (flat == Vector3.zero)
                flat = Flatten(player.transform.forward);
            return flat != Vector3.zero ? flat : Vector3.forward;
        }

        private static Vector3 Flatten(Vector3 direction)
        {
            direction.y = 0f;
            float length = direction.magnitude;
            // A horizontal length under 0.01 counts as no horizontal direction at all.
            return length > 0.01f ? direction / length : Vector3.zero;
        }

        private static bool TryTerrainHeight(Vector3 at, out float height)
        {
            RaycastHit hit;
            // The ray starts at 6000 m and reaches 10000 m down, so terrain anywhere between 6000
            // and -4000 m is found. Only the terrain layer is checked.
            if (Physics.Raycast(new Vector3(at.x, 6000f, at.z), Vector3.down, out hit,
                10000f, TerrainMask, QueryTriggerInteraction.Ignore))
            {
                height = hit.point.y;
                return true;
            }

            height = 0f;
            return false;
        }

        private static bool TryGeneratedHeight(Vector3 at, out float height)
        {
            height = 0f;
            try
            {
                WorldGenerator generator = WorldGenerator.instance;
                if (generator == null)
                    return false;

                height = generator.GetHeight(at.x, at.z);
                // NaN or infinite heights count as failure.
                return !float.IsNaN(height) && !float.IsInfinity(height);
            }
            catch (Exception ex)
            {
                if (!_warnedWorldGen)
                {
                    _warnedWorldGen = true;
                    WeaponsOfMassDestructionPlugin.Log.LogWarning(
                        "[Launch] world generator height failed: " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// The first solid surface straight down that is not a loose physics
        /// object; those are stepped through, a few times at most.
        /// </summary>
        private static bool TrySurfaceBelow(Vector3 from, out RaycastHit surface)
        {
            float left = PadProbeDepth;
            // At most 8 casts, and never more than PadProbeDepth in total.
            for (int i = 0; i < 8 && left > 0f; i++)
            {
                RaycastHit hit;
                if (!Physics.Raycast(from, Vector3.down, out hit, left, SolidMask, QueryTriggerInteraction.Ignore))
                    break;

                // Anything with a Rigidbody is loose and is stepped through.
                if (hit.collider != null && hit.collider.attachedRigidbody == null)
                {
                    surface = hit;
                    return true;
                }

                // The next cast starts 5 cm under the hit point. A ray starting inside a collider
                // does not report it, so the loose object is not hit again.
                float step = hit.distance + 0.05f;
                from += Vector3.down * step;
                left -= step;
            }

            surface = default(RaycastHit);
            return false;
        }
    }
}
