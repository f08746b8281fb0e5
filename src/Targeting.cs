using System;
using System.Text;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    public static class Targeting
    {
        // ------------------------------------------------------------------
        // The rocket launches where you are aiming, including up mountains.
        // Aiming resolves against the world's own collision instead of
        // inventing a height: where the crosshair strikes a solid surface
        // that is what is hit, where it points out at sea it hits the water,
        // where it points past the loaded world it hits the terrain the world
        // generator has built but that zone has not streamed in yet.
        // ------------------------------------------------------------------

        /// <summary>
        /// Length of the aim ray, in metres. Comfortably longer than anything
        /// the game renders, so a crosshair over a ridge miles away still hits.
        /// </summary>
        public const float AimRayLength = 1000f;

        // Walking along the look against the generated ground or the sea,
        // when the ray meets nothing solid.
        private const float FarAimStart = 20f;
        private const float FarAimStep = 4f;
        private const float FarAimReach = 1200f;

        /// <summary>How many ground heights the flight profile can sample.</summary>
        public const int GroundSampleCount = 49;

        // Probing down onto a solid surface, and the depths it gives up at.
        private const float PadProbeHeight = 2.5f;
        private const float PadProbeDepth = 500f;

        // How high the sky must be free for a launch to start there, and how
        // far above the rocket's nose it is checked.
        private const float SkyReach = 100f;
        private const float SkyNear = 25f;

        // Height the ocean sits at when nothing exposes it, matching
        // ZoneSystem.m_waterLevel in an untouched world.
        private const float FallbackWaterLevel = 30f;

        private static int _solidMask;   // terrain + walls + floors + pieces + rock
        private static int _terrainMask; // terrain only
        private static int _obstacleMask; // what stands in the way at the pad
        private static int _skyMask;      // what a launch must rise clear of
        private static int _creatureMask; // creatures under the crosshair

        // Each failure of a read this class cannot do without is warned about
        // once rather than every launch.
        private static bool _warnedCamera;
        private static bool _warnedWorldGen;
        private static bool _warnedSimulation;
        private static bool _warnedCreatures;

        // How far along the aim ray a mounted player's creature search starts.
        private const float MountClearance = 10f;

        /// <summary>The layers creatures are on, for the crosshair to find them.</summary>
        private static int CreatureMask
        {
            get
            {
                // Zero means not yet computed; layer masks are read on first use, once the game
                // has named its layers.
                if (_creatureMask == 0)
                {
                    _creatureMask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv", "hitbox");
                }
                return _creatureMask;
            }
        }

        /// <summary>What the crosshair strikes: enough that a built structure stops the aim from going through it.</summary>
        private static int SolidMask
        {
            get
            {
                if (_solidMask == 0)
                {
                    _solidMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
                }
                return _solidMask;
            }
        }

        /// <summary>The ground alone, which is how a height under a point is found.</summary>
        private static int TerrainMask
        {
            get
            {
                if (_terrainMask == 0)
                {
                    _terrainMask = LayerMask.GetMask("terrain");
                }
                return _terrainMask;
            }
        }

        /// <summary>What can stand in the way at the pad, not the ground the rocket stands on.</summary>
        private static int ObstacleMask
        {
            get
            {
                if (_obstacleMask == 0)
                {
                    _obstacleMask = LayerMask.GetMask("Default", "static_solid", "piece");
                }
                return _obstacleMask;
            }
        }

        /// <summary>Every kind of roof and mast a rocket could fly into on the way up.</summary>
        private static int SkyMask
        {
            get
            {
                if (_skyMask == 0)
                {
                    _skyMask = LayerMask.GetMask("Default", "static_solid", "piece", "viewblock");
                }
                return _skyMask;
            }
        }

        /// <summary>Height of the sea surface; flat ground this low is under water.</summary>
        public static float WaterLevel
        {
            get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : FallbackWaterLevel; }
        }

        /// <summary>How many zones out around a player a launch reaches: what the server is allowed to simulate for every client.</summary>
        public static int NearZones()
        {
            try
            {
                if (ZNet.instance != null)
                {
                    // Any exception here falls through to the default of 2 near zones.
                    return ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance;
                }
            }
            catch (Exception ex)
            {
                if (!_warnedSimulation)
                {
                    _warnedSimulation = true;
                    WeaponsOfMassDestructionPlugin.Log.LogWarning("[Launch] simulation distance could not be read, assuming 2 near zones: " + ex.Message);
                }
            }
            // Two zones is used when there is no network instance as well as when the read fails.
            return 2;
        }

        // ------------------------------------------------------------------
        // Where the crosshair is pointed.
        // ------------------------------------------------------------------

        /// <summary>
        /// Where the crosshair is pointed, resolved against the world's own
        /// collision. Where that ray strikes the ground, the rocket is aimed
        /// at that ground point including any height above the feet; where it
        /// strikes the sea, at the sea. Where it strikes nothing, the look is
        /// walked against the generated ground.
        ///
        /// A creature hit along the way comes back with Aim.Creature set and
        /// the point where it stands.
        /// </summary>
        public static Aim FindAim(Player player)
        {
            Vector3 feet = player.transform.position;
            Vector3 origin;
            Vector3 ray;
            AimRay(player, out origin, out ray);
            Vector3 look = LookDirection(player, ray);

            Aim aim = new Aim { Look = look, Direction = look };

            // Both things are looked for, and whichever the ray meets first is
            // what the rocket is aimed at.
            bool groundHit = Physics.Raycast(origin, ray, out RaycastHit hit, AimRayLength, SolidMask, QueryTriggerInteraction.Ignore);
            // Creatures are searched only up to the solid hit, so a creature behind a wall or hill
            // is never chosen over the wall.
            Character creature = CreatureOnRay(player, origin, ray, groundHit ? hit.distance : AimRayLength);
            // A creature on the ray wins over ground, even beyond nothing solid at all.
            if (creature != null)
            {
                return AtCreature(aim, feet, creature);
            }

            if (!groundHit)
            {
                return FarAim(aim, feet, origin, ray);
            }

            Vector3 point = hit.point;
            float water = WaterLevel;

            // Where the strike is under water, the ray meets the sea first
            // rather than the bottom.
            if (point.y < water && origin.y > water && ray.y < -0.0001f)
            {
                // The strike is under water and the ray comes down into it:
                // the point is where the crosshair enters the sea.
                point = origin + ray * ((origin.y - water) / -ray.y);
            }

            Vector3 toPoint = point - feet;
            toPoint.y = 0f;
            float distance = toPoint.magnitude;

            aim.Hit = true;
            aim.Point = point;
            aim.Distance = distance;
            // Under half a metre away, the horizontal offset is too short to give a meaningful
            // bearing, so the flat look direction stays as the aim direction.
            if (distance > 0.5f)
            {
                aim.Direction = toPoint / distance;
            }
            return aim;
        }

        /// <summary>
        /// The nearest living creature on the aim ray within
        /// [reach], or null where the rocket should go for the ground it struck.
        ///
        /// Players, the player's own character, dead creatures and tamed
        /// creatures are passed over.
        /// </summary>
        private static Character CreatureOnRay(Player player, Vector3 origin, Vector3 direction, float reach)
        {
            try
            {
                // Written as a negation so a NaN reach also returns null, as no cast is made then.
                if (!(reach > 0f))
                {
                    return null;
                }

                // Mounted, the start of the aim ray is close to the creature
                // being ridden: anything nearer than the clearance is ignored.
                float clearance = player.IsAttached() ? MountClearance : 0f;

                RaycastHit[] hits = Physics.RaycastAll(origin, direction, reach, CreatureMask, QueryTriggerInteraction.Ignore);
                Character found = null;
                float best = float.MaxValue;
                for (int i = 0; i < hits.Length; i++)
                {
                    Collider collider = hits[i].collider;
                    // Hits are not sorted by RaycastAll, so skipping those no nearer than the best
                    // so far keeps the nearest valid one.
                    if (collider == null || hits[i].distance >= best || hits[i].distance < clearance)
                    {
                        continue;
                    }

                    // The collider may sit on a child such as a hitbox, so the Character is looked
                    // up through the parents.
                    Character candidate = collider.GetComponentInParent<Character>();
                    if (candidate == null || candidate == player || candidate.IsPlayer() || candidate.IsDead() || candidate.IsTamed())
                    {
                        continue;
                    }

                    found = candidate;
                    best = hits[i].distance;
                }

                return found;
            }
            catch (Exception ex)
            {
                if (!_warnedCreatures)
                {
                    _warnedCreatures = true;
                    WeaponsOfMassDestructionPlugin.Log.LogWarning("[Launch] creatures under the crosshair could not be looked for, aiming at the ground only: " + ex.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// Aims at a creature under the crosshair: the point handed back is
        /// where it stands, and the aim carries its name.
        /// </summary>
        private static Aim AtCreature(Aim aim, Vector3 feet, Character creature)
        {
            Vector3 creaturePosition = creature.transform.position;
            Vector3 toPoint = creaturePosition - feet;
            toPoint.y = 0f;
            float distance = toPoint.magnitude;

            aim.Hit = true;
            aim.Point = creaturePosition;
            aim.Distance = distance;
            if (distance > 0.5f)
            {
                aim.Direction = toPoint / distance;
            }

            string named = null;
            try
            {
                named = creature.GetHoverName();
            }
            catch (Exception)
            {
                // The display name is a bonus; the object's name serves otherwise.
            }

            // Instantiated objects carry "(Clone)" in their name; it is stripped so the name reads
            // as the prefab's.
            aim.Creature = string.IsNullOrEmpty(named)
                ? creature.gameObject.name.Replace("(Clone)", "")
                : named;
            return aim;
        }

        /// <summary>
        /// Where the ray meets the generated ground or the sea, where the
        /// world has no collider to stop it first: out past loaded zones
        /// nothing is represented that the ray can hit.
        /// </summary>
        private static Aim FarAim(Aim aim, Vector3 feet, Vector3 origin, Vector3 direction)
        {
            // Horizontal length of the look; below 0.02 the division above it would stretch a step
            // out of all proportion, so the walk is not attempted.
            float flat = Mathf.Sqrt(direction.x * direction.x + direction.z * direction.z);
            if (flat < 0.02f || WorldGenerator.instance == null)
            {
                // Hit stays false, which is how the caller learns that no point was found.
                return aim; // looking (nearly) straight up or down: the caller falls back
            }

            float water = WaterLevel;
            float previousAboveTheSea = float.NaN;
            // Steps start 20 m out and reach 1200 m, which is at most (1200 - 20) / 4 + 1 = 296
            // world generator reads per aim.
            for (float distance = FarAimStart; distance <= FarAimReach; distance += FarAimStep)
            {
                // Distance counts horizontal metres, so dividing by the flat part of the direction
                // makes each step advance FarAimStep over the ground whatever the pitch. Example:
                // pitched so flat is 0.5, 20 m out lies 40 m along the ray.
                Vector3 at = origin + direction * (distance / flat);
                if (!TryGeneratedHeight(at, out float terrain))
                {
                    return aim; // the world generator has no opinion: fall back
                }

                // The sea surface counts as ground here, so a look out over open water lands on
                // the water rather than the sea floor.
                if (terrain < water)
                {
                    terrain = water; // under the sea
                }

                float above = at.y - terrain;
                if (above > 0f)
                {
                    previousAboveTheSea = above;
                    continue;
                }

                // Linear interpolation between the last step above the surface and this one finds
                // the crossing. Example: 3 m above at the previous step and 1 m below now gives 4
                // * (1 / (3 + 1)) = 1 m back from this distance. With no earlier step above, the
                // crossing is taken at this step itself.
                float metres = previousAboveTheSea > 0f
                    ? FarAimStep * (-above / (previousAboveTheSea - above))
                    : 0f;
                Vector3 point = origin + direction * ((distance - metres) / flat);
                Vector3 toPoint = point - feet;
                toPoint.y = 0f;
                float total = toPoint.magnitude;

                aim.Hit = true;
                aim.Point = point;
                aim.Distance = total;
                if (total > 0.5f)
                {
                    aim.Direction = toPoint / total;
                }
                return aim;
            }

            return aim; // nothing under the look within reach: fall back
        }

        /// <summary>A point the given distance ahead of the player along the flat look direction.</summary>
        public static Aim Ahead(Player player, float distance)
        {
            AimRay(player, out _, out Vector3 ray);
            Vector3 look = LookDirection(player, ray);
            Vector3 feet = player.transform.position;
            return new Aim
            {
                Hit = true,
                Look = look,
                Direction = look,
                Distance = distance,
                Point = feet + look * distance
            };
        }

        // ------------------------------------------------------------------
        // Ground under a horizontal point.
        // ------------------------------------------------------------------

        /// <summary>
        /// Height of the ground under a point, for the flight profile.
        /// Outside the loaded world the ground is the world generator's;
        /// under the sea it is the sea surface.
        /// </summary>
        public static Vector3 Ground(Vector3 at, out string source)
        {
            float height;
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
                // With no ground known, the point's own height is kept, and the source reported as
                // unknown.
                height = at.y;
                source = "unknown";
            }

            float water = WaterLevel;
            if (height < water)
            {
                height = water;
                source = "water";
            }

            return new Vector3(at.x, height, at.z);
        }

        /// <summary>Heights of the ground from <paramref name="pad"/> to <paramref name="target"/>, sampled across the whole distance.</summary>
        public static float[] GroundSamples(Vector3 pad, Vector3 target, out int known)
        {
            float[] samples = new float[GroundSampleCount];
            float water = WaterLevel;
            known = 0;

            for (int i = 0; i < samples.Length; i++)
            {
                // Fractions run from 0 at the pad to 1 at the target inclusive: with 49 samples
                // they are 1/48 apart.
                float fraction = i / (float)(samples.Length - 1);
                Vector3 at = new Vector3(
                    pad.x + (target.x - pad.x) * fraction,
                    0f,
                    pad.z + (target.z - pad.z) * fraction);

                float height;
                if (TryTerrainHeight(at, out height) || TryGeneratedHeight(at, out height))
                {
                    // Samples under the sea are raised to it, matching Ground.
                    samples[i] = height < water ? water : height;
                    known++;
                }
                else
                {
                    // NaN marks a sample with no known height; known counts only the others, so
                    // callers can tell how much of the path is real.
                    samples[i] = float.NaN;
                }
            }

            return samples;
        }

        // ------------------------------------------------------------------
        // Where the rocket stands.
        // ------------------------------------------------------------------

        /// <summary>
        /// Where the rocket stands, checked: the spawn distance away from the
        /// player, turned by each of a few angles around the direction to the
        /// target in turn.
        ///
        /// A spot needs room around the rocket's footprint and a sky the
        /// rocket can rise through. A spot that fails either is abandoned in
        /// favour of the next one around. If none is clear, the first spot
        /// with room (or else the first spot) is used.
        ///
        /// <see cref="PadSpot.Choice"/> is the account of what was tried and
        /// why each was abandoned, and what was settled on.
        /// </summary>
        public static PadSpot Pad(Player player, Vector3 direction)
        {
            Vector3 feet = player.transform.position;
            float scale = Settings.SpawnDistance.Value;
            // At least 1 m, so footprint and probe heights stay positive even if the planned
            // length is tiny or zero.
            float length = Mathf.Max(1f, RocketModel.PlannedLength());
            // Right-hand perpendicular to the direction in the horizontal plane, so positive yaws
            // turn the spot to the right.
            Vector3 right = new Vector3(direction.z, 0f, -direction.x);

            PadSpot first = default;
            PadSpot firstWithClearRoom = default;
            bool haveFirstWithClearRoom = false;
            StringBuilder tried = null;

            for (int i = 0; i < PadYaws.Length; i++)
            {
                float angle = PadYaws[i] * Mathf.Deg2Rad;
                // Rotates the direction by the yaw; the direction is assumed flat and unit length,
                // or the spot ends up nearer or farther than the spawn distance.
                Vector3 offset = direction * Mathf.Cos(angle) + right * Mathf.Sin(angle);
                PadSpot spot = new PadSpot { Yaw = PadYaws[i] };
                // Probing starts from the player's feet height, so the spot is judged relative to
                // where the player stands.
                spot.Point = SurfaceUnder(feet + offset * scale, feet.y, out spot.Surface);

                string rejection;
                if (!HasRoom(spot.Point, length, out rejection))
                {
                    rejection = "no room, " + rejection;
                }
                else if (!HasOpenSky(spot.Point, length, out rejection))
                {
                    rejection = "no open sky, " + rejection;
                    // Only the first spot with room but a blocked sky is kept as a fallback,
                    // preferred over the first spot tried.
                    if (!haveFirstWithClearRoom)
                    {
                        firstWithClearRoom = spot;
                        haveFirstWithClearRoom = true;
                    }
                }
                else
                {
                    spot.Clear = true;
                    // tried is null only when the very first spot is clear; otherwise the reasons
                    // for the earlier spots are appended.
                    spot.Choice = (tried != null ? SideName(spot.Yaw) + " (" + tried + ")" : SideName(spot.Yaw));
                    return spot;
                }

                // The first yaw is remembered whatever failed, as the last resort when nothing has
                // room.
                if (i == 0)
                {
                    first = spot;
                }

                if (tried == null)
                {
                    tried = new StringBuilder();
                }
                if (tried.Length > 0)
                {
                    tried.Append("; ");
                }
                tried.Append(SideName(spot.Yaw)).Append(": ").Append(rejection);
            }

            // Reached only when every yaw failed, so tried is never null here.
            PadSpot used = haveFirstWithClearRoom ? firstWithClearRoom : first;
            used.Choice = SideName(used.Yaw) + ", NO CLEAR SPOT FOUND (" + tried + ")";
            return used;
        }

        /// <summary>Which way a spot turns away from straight towards the target.</summary>
        public static string SideName(float yaw)
        {
            // Yaws within half a degree of zero count as straight ahead.
            if (yaw > 0.5f)
            {
                return FormattableString.Invariant($"right {yaw:0} deg");
            }
            return yaw < -0.5f ? FormattableString.Invariant($"left {-yaw:0} deg") : "ahead";
        }

        /// <summary>
        /// How close anything may be to the rocket's axis and still count as
        /// in the way.
        /// </summary>
        private static float FootprintRadius(float length)
        {
            // The troll rocket is wider for its length than the plain one.
            return Mathf.Max(0.4f, length * (Settings.RocketLook != null && Settings.RocketLook.Value == RocketStyle.Troll ? 0.205f : 0.12f));
        }

        /// <summary>
        /// Anything solid where the rocket would stand: a wall, a fence or a
        /// crate, around the rocket's own radius.
        ///
        /// The probe starts clear of the ground the rocket stands on and
        /// ends short of its nose.
        /// </summary>
        private static bool HasRoom(Vector3 pad, float length, out string inTheWay)
        {
            float footprint = FootprintRadius(length);

            // From just above the ground the rocket stands on, up to its nose.
            Vector3 bottom = pad + Vector3.up * (footprint + 0.3f);
            // For a short rocket the top falls back to just above the bottom, so the capsule never
            // inverts.
            Vector3 top = pad + Vector3.up * Mathf.Max(footprint + 0.4f, length - footprint);

            if (IsEmpty(bottom, top, footprint, ObstacleMask, out Collider found))
            {
                inTheWay = null;
                return true;
            }

            inTheWay = Describe(found);
            return false;
        }

        /// <summary>
        /// Nothing a rocket could fly into between its nose and the sky above
        /// it: a mast, a roof, a branch hanging over the clearing.
        ///
        /// First a sweep down from a fixed reach to the rocket's nose, so the
        /// overhead is named by how far up it is; then a capsule just above
        /// the nose, which catches anything the sweep started inside of.
        /// </summary>
        private static bool HasOpenSky(Vector3 pad, float length, out string overhead)
        {
            float footprint = FootprintRadius(length);
            float bottomLift = Mathf.Max(footprint + 0.4f, length - footprint);
            // The sweep starts at least 100 m up, and at least 25 m above the nose for a long
            // rocket.
            float reach = Mathf.Max(SkyReach, length + SkyNear);

            // The continuous sweep first, so an overhead is named by how far up
            // it is.
            if (Physics.SphereCast(
                    pad + Vector3.up * reach,
                    footprint,
                    Vector3.down,
                    out RaycastHit above,
                    reach - bottomLift,
                    SkyMask,
                    QueryTriggerInteraction.Ignore))
            {
                // Reports the height of the struck point above the pad, not the sweep's own
                // distance.
                overhead = Describe(above.collider) + FormattableString.Invariant($" overhead, its top {above.point.y - pad.y:0} m up");
                return false;
            }

            Vector3 bottom = pad + Vector3.up * bottomLift;
            Vector3 top = pad + Vector3.up * (length + SkyNear - footprint);
            if (!IsEmpty(bottom, top, footprint, SkyMask, out Collider found))
            {
                overhead = Describe(found) + " overhead";
                return false;
            }

            overhead = null;
            return true;
        }

        /// <summary>
        /// One shared slot: only whether something overlaps matters, and the first found is named.
        /// Being static, it assumes calls on one thread.
        /// </summary>
        private static readonly Collider[] s_inTheWay = new Collider[1];

        /// <summary>Turns tried in order: a little to the right first, then straight, left, and wider either side.</summary>
        private static readonly float[] PadYaws = { 25f, 0f, -25f, 45f, -45f };

        private static bool IsEmpty(Vector3 bottom, Vector3 top, float radius, int mask, out Collider found)
        {
            int count = Physics.OverlapCapsuleNonAlloc(bottom, top, radius, s_inTheWay, mask, QueryTriggerInteraction.Ignore);
            found = count > 0 ? s_inTheWay[0] : null;
            // The slot is cleared so it keeps no collider alive between calls.
            s_inTheWay[0] = null;
            return count <= 0;
        }

        private static string Describe(Collider collider)
        {
            if (collider == null)
            {
                return "something";
            }

            ZNetView view = collider.GetComponentInParent<ZNetView>();
            // Networked objects are named by their network view's object, so a part of a building
            // names the building; others use their root.
            string name = view != null ? view.gameObject.name : collider.transform.root.name;
            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            // Greater than zero, so a name that is only "(Clone)" is kept whole rather than
            // emptied.
            if (clone > 0)
            {
                name = name.Substring(0, clone);
            }
            return name + " (" + LayerMask.LayerToName(collider.gameObject.layer) + ")";
        }

        /// <summary>
        /// Ground below <paramref name="at"/> when it is reachable from above,
        /// otherwise the terrain itself, otherwise the generated ground,
        /// otherwise level with the player; never below the sea surface.
        /// <paramref name="surface"/> names what is underfoot.
        /// </summary>
        private static Vector3 SurfaceUnder(Vector3 at, float feetHeight, out string surface)
        {
            bool hasTerrain = TryTerrainHeight(at, out float terrain);

            // Start just above whichever is higher, so a table is stood on and
            // not passed through.
            float start = feetHeight + PadProbeHeight;
            // The start is the higher of 2.5 m above the feet and 0.5 m above the terrain, so a
            // spot on a rise above the player is still probed from above it.
            if (hasTerrain && terrain + 0.5f > start)
            {
                start = terrain + 0.5f;
            }

            float height;
            if (TrySurfaceBelow(new Vector3(at.x, start, at.z), out RaycastHit hit))
            {
                height = hit.point.y;
                surface = LayerMask.LayerToName(hit.collider.gameObject.layer);
            }
            else if (hasTerrain)
            {
                height = terrain;
                surface = "terrain";
            }
            // The world generator's height, where a zone has never streamed in
            // around here.
            else if (TryGeneratedHeight(at, out height))
            {
                surface = "worldgen";
            }
            else
            {
                // With nothing known at all, the rocket stands level with the player.
                height = feetHeight;
                surface = "player height";
            }

            float water = WaterLevel;
            if (height < water)
            {
                height = water;
                surface = "water";
            }

            return new Vector3(at.x, height, at.z);
        }

        // ------------------------------------------------------------------
        // Plumbing
        // ------------------------------------------------------------------

        /// <summary>Where a look through the crosshair runs, and in which direction.</summary>
        private static void AimRay(Player player, out Vector3 origin, out Vector3 direction)
        {
            Transform eye = player.m_eye;
            // Without an eye transform, 1.6 m above the feet stands in for head height.
            Vector3 bodyOrigin = eye != null ? eye.position : player.transform.position + Vector3.up * 1.6f;

            GameCamera gameCamera = GameCamera.instance;
            if (gameCamera != null)
            {
                Transform cam = gameCamera.transform;
                direction = cam.forward;

                // The ray starts on the camera's line at the eye's plane, so a
                // third-person camera behind the player does not stop on a
                // wall behind them. The start is never behind the camera.
                origin = cam.position + direction * Mathf.Max(0f, Vector3.Dot(bodyOrigin - cam.position, direction));
            }
            else
            {
                // No camera component yet, e.g. very early in the lifecycle.
                if (!_warnedCamera)
                {
                    _warnedCamera = true;
                    WeaponsOfMassDestructionPlugin.Log.LogWarning("[Launch] no game camera, aiming along the player's own look direction.");
                }
                direction = eye != null ? eye.forward : player.transform.forward;
                origin = bodyOrigin;
            }
        }

        /// <summary>
        /// A forward bearing in the horizontal plane. A level camera gives it
        /// straight away; a tilted one has to be flattened, and a ray pointed
        /// straight up or down has nothing worth flattening, so the player's
        /// own facing is used for that.
        /// </summary>
        private static Vector3 LookDirection(Player player, Vector3 direction)
        {
            Vector3 flat = Flatten(direction);
            // A look within about 0.01 of vertical flattens to zero, so the body's facing is used,
            // and failing that world forward.
            if (flat == Vector3.zero)
            {
                flat = Flatten(player.transform.forward);
            }
            return flat != Vector3.zero ? flat : Vector3.forward;
        }

        private static Vector3 Flatten(Vector3 direction)
        {
            direction.y = 0f;
            float magnitude = direction.magnitude;
            return magnitude > 0.01f ? direction / magnitude : Vector3.zero;
        }

        /// <summary>Height of the loaded terrain mesh under a point, if any is loaded there.</summary>
        private static bool TryTerrainHeight(Vector3 at, out float height)
        {
            // Cast from 6000 m down across 10000 m, so any terrain between -4000 m and 6000 m is
            // found.
            if (Physics.Raycast(new Vector3(at.x, 6000f, at.z), Vector3.down, out RaycastHit hit, 10000f, TerrainMask, QueryTriggerInteraction.Ignore))
            {
                height = hit.point.y;
                return true;
            }

            height = 0f;
            return false;
        }

        /// <summary>
        /// The ground wherever it has been generated but not streamed in,
        /// read from the world generator for any coordinate.
        /// </summary>
        private static bool TryGeneratedHeight(Vector3 at, out float height)
        {
            height = 0f;

            try
            {
                WorldGenerator terrain = WorldGenerator.instance;
                if (terrain == null)
                {
                    return false;
                }

                height = terrain.GetHeight(at.x, at.z);
                // A NaN or infinite height counts as no height.
                return !float.IsNaN(height) && !float.IsInfinity(height);
            }
            catch (Exception ex)
            {
                if (!_warnedWorldGen)
                {
                    _warnedWorldGen = true;
                    WeaponsOfMassDestructionPlugin.Log.LogWarning("[Launch] world generator height failed: " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// First solid thing found by a downward cast, continuing past
        /// colliders that belong to a rigidbody.
        /// </summary>
        private static bool TrySurfaceBelow(Vector3 from, out RaycastHit surface)
        {
            float remaining = PadProbeDepth;
            // At most 8 casts, and the remaining depth shrinks each time, so the search ends
            // within 500 m below the start.
            for (int i = 0; i < 8 && remaining > 0f; i++)
            {
                if (!Physics.Raycast(from, Vector3.down, out RaycastHit hit, remaining, SolidMask, QueryTriggerInteraction.Ignore))
                {
                    break;
                }

                // Colliders with a rigidbody, such as loose items or carts, move, so they are
                // passed through and the ground beneath is looked for.
                if (hit.collider != null && hit.collider.attachedRigidbody == null)
                {
                    surface = hit;
                    return true;
                }

                // Restarting 5 cm below the hit keeps the next cast from striking the same
                // collider again.
                float step = hit.distance + 0.05f;
                from += Vector3.down * step;
                remaining -= step;
            }

            surface = default;
            return false;
        }
    }
}
