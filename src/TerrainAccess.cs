/*
 * Reads and writes a zone's terrain record (TerrainComp) by reflection: the member lookup runs
 * once, and any missing or retyped member switches the whole crater off for the session. Ready
 * must report success before the array, snapshot, stamp and save helpers are used, because they
 * dereference the bound fields and the Save delegate. A snapshot taken with Capture can be copied,
 * put back in place, or packed into bytes. The packed bytes reach the record's ZDO in one of two
 * ways: Store writes them directly when QuickSave holds, and Save runs the game's own Save(bool),
 * whose output SavedAs can compare byte for byte against the pack. Scan separately counts a zone's
 * objects and terrain records on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    // =====================================================================================
    // THE CRATER - THE GAME'S OWN TERRAIN RECORD
    // -------------------------------------------------------------------------------------
    // TerrainComp keeps, per zone, which points were levelled or painted and by how much.
    // This class finds its members by name, reads and writes its arrays, and saves the
    // record either through the game's own Save(bool) or as pre-packed bytes that are
    // compared against the game's own save.
    // =====================================================================================
    internal static class TerrainAccess
    {
        /// <summary>
        /// Reaches private and public instance members alike, since the game's record fields are
        /// looked up by name whatever their visibility.
        /// </summary>
        private const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private const int PackVersion = 1;
        /// <summary>
        /// Worked from Pack's layout: 24 header bytes, 4 for the height count, 4225 × 9 for heights
        /// (flag, level, smooth), 4 for the paint count and 4225 × 17 for paint (flag, four
        /// floats), giving 28 + 38025 + 4 + 71825 = 109882.
        /// </summary>
        private const int MostPacked = 109882;   // the packed record with every point modified and painted

        /// <summary>
        /// Set at the start of Bind, so the lookup runs at most once per session even when it
        /// fails.
        /// </summary>
        private static bool s_tried;
        private static string s_failure;              // first thing found missing, when one was
        private static FieldInfo s_modifiedHeight;
        private static FieldInfo s_levelDelta;
        private static FieldInfo s_smoothDelta;
        private static FieldInfo s_modifiedPaint;
        private static FieldInfo s_paintMask;
        private static FieldInfo s_operations;
        private static FieldInfo s_lastOpPoint;
        private static FieldInfo s_lastOpRadius;
        /// <summary>
        /// Bound to TerrainComp.Save(bool), either as a direct delegate or as a reflection
        /// fallback; it stays null whenever any member is missing.
        /// </summary>
        private static Action<TerrainComp, bool> s_save;

        // The quick save's marker, bound after the record itself.
        private static FieldInfo s_lastDataRevision;
        /// <summary>
        /// Non-null means the quick save is off: either its marker was not bound, or
        /// QuickSaveRefuted recorded a packing mismatch.
        /// </summary>
        private static string s_quickFailure;

        /// <summary>
        /// Binds on first call; afterwards it only reports the stored result, so a failure cannot
        /// be retried within the session.
        /// </summary>
        public static bool Ready(out string why)
        {
            if (!s_tried) Bind();
            why = s_failure;
            return s_failure == null;
        }

        // Every member used here is declared on TerrainComp itself and found by name; a
        // changed record switches the crater off for the session.
        private static void Bind()
        {
            // Set before any lookup, so an exception part way through still leaves a single
            // recorded attempt.
            s_tried = true;
            List<string> missing = new List<string>();

            try
            {
                s_modifiedHeight = Field("m_modifiedHeight", typeof(bool[]), missing);
                s_levelDelta = Field("m_levelDelta", typeof(float[]), missing);
                s_smoothDelta = Field("m_smoothDelta", typeof(float[]), missing);
                s_modifiedPaint = Field("m_modifiedPaint", typeof(bool[]), missing);
                s_paintMask = Field("m_paintMask", typeof(Color[]), missing);
                s_operations = Field("m_operations", typeof(int), missing);
                s_lastOpPoint = Field("m_lastOpPoint", typeof(Vector3), missing);
                s_lastOpRadius = Field("m_lastOpRadius", typeof(float), missing);

                // ---- THE WRITE: TerrainComp.Save(bool) ----
                MethodInfo save = typeof(TerrainComp).GetMethod("Save", AnyInstance, null, new[] { typeof(bool) }, null);
                // Requires an instance Save taking exactly one bool and returning void, because
                // the delegate type below assumes that signature.
                if (save == null || save.ReturnType != typeof(void)) missing.Add("TerrainComp.Save(bool)");
                else
                {
                    // The reflection fallback passes the flag boxed in an object array, calling
                    // the same method more slowly.
                    try { s_save = (Action<TerrainComp, bool>)Delegate.CreateDelegate(typeof(Action<TerrainComp, bool>), save); }
                    catch (Exception) { s_save = (r, paintOnly) => save.Invoke(r, new object[] { paintOnly }); } // not a delegate, same answer
                }
            }
            catch (Exception ex)
            {
                missing.Add("the lookup itself failed: " + ex.GetType().Name + ": " + ex.Message);
            }

            // The quick-save marker is looked up only once the record itself has been fully bound,
            // so its own failure never disables the crater.
            if (missing.Count == 0)
            {
                BindQuickSave();
                WeaponsOfMassDestructionPlugin.Log?.LogInfo("[Blast] crater: the game's terrain record is as expected (9 members bound); the quick save " + (s_quickFailure == null ? "can be used (it is proved against the game's own save in every write)" : "is off: " + s_quickFailure));
                return; // ready
            }
            // Clears any delegate bound before a later member was found missing, so Save cannot
            // run against a partly bound record.
            s_save = null;
            s_failure = "the game's terrain record has changed (not found: " + string.Join(", ", missing.ToArray()) + ")";
            WeaponsOfMassDestructionPlugin.Log?.LogError("[Blast] crater switched off for this session: " + s_failure + ". No ground will be moved or painted; the rest of the blast is not affected.");
        }

        // The quick save's own marker: the record's last data revision.
        private static void BindQuickSave()
        {
            try
            {
                // The marker must be a uint because Store writes ZDO.DataRevision into it.
                FieldInfo revision = typeof(TerrainComp).GetField("m_lastDataRevision", AnyInstance);
                if (revision == null) s_quickFailure = "TerrainComp.m_lastDataRevision was not found (every zone is saved the game's own way: slower, the same result)";
                else if (revision.FieldType != typeof(uint)) s_quickFailure = "TerrainComp.m_lastDataRevision is a " + revision.FieldType.Name + ", not a UInt32 (every zone is saved the game's own way: slower, the same result)";
                else s_lastDataRevision = revision;
            }
            catch (Exception ex)
            {
                s_quickFailure = "the lookup of TerrainComp.m_lastDataRevision failed: " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        /// <summary>
        /// True only after a successful Bind with the revision field found and no packing mismatch
        /// reported; it checks s_tried rather than calling Bind.
        /// </summary>
        public static bool QuickSave => s_tried && s_failure == null && s_lastDataRevision != null && s_quickFailure == null;

        /// <summary>
        /// Appends one human-readable entry to missing per absent or wrongly typed field and
        /// returns null for it, so every problem is collected before Bind decides.
        /// </summary>
        private static FieldInfo Field(string name, Type type, List<string> missing)
        {
            FieldInfo field = typeof(TerrainComp).GetField(name, AnyInstance);
            if (field == null) { missing.Add("TerrainComp." + name + " (" + type.Name + ")"); return null; }       // absent: the game changed
            if (field.FieldType != type) { missing.Add("TerrainComp." + name + " (it is a " + field.FieldType.Name + ", not a " + type.Name + ")"); return null; }
            return field;
        }

        // =================================================================================
        // ZONES
        // =================================================================================
        public static Vector2s ZoneId(CraterZone zone)
        {
            // Zone coordinates map directly onto the game's sector id used by FindSectorObjects.
            return new Vector2s(zone.X, zone.Z);
        }

        public static Vector3 ZoneCentre(CraterZone zone)
        {
            // Zones are 64 units wide, so zone (2, -3) is centred at (128, 0, -192); the height is
            // left at 0 because only x and z are checked.
            return new Vector3(zone.X * 64f, 0f, zone.Z * 64f);
        }

        // The zone's own generated ground.
        public static Heightmap FindMap(CraterZone zone, out string why)
        {
            // Looks the map up at the zone centre, then rejects any map that is not exactly this
            // zone's full-detail one.
            Heightmap map = Heightmap.FindHeightmap(ZoneCentre(zone));
            if (map == null) { why = "has no terrain (not loaded)"; return null; }
            return IsZoneMap(map, zone, out why) ? map : null;
        }

        public static bool IsZoneMap(Heightmap map, CraterZone zone, out string why)
        {
            if (map == null) { why = "has lost its terrain (the zone was unloaded)"; return false; }
            // Only a full-detail 64-wide map at scale 1 has the 65 × 65 = 4225 points that every
            // array check here expects.
            if (map.IsDistantLod || map.m_width != 64 || map.m_scale != 1f)
            { why = "has terrain of an unexpected kind (width " + map.m_width + ", scale " + FxLocal.Num(map.m_scale, 2) + ")"; return false; }
            Vector3 at = map.transform.position, centre = ZoneCentre(zone);
            // Exact float equality holds because ZoneCentre yields whole multiples of 64 and the
            // map must sit precisely there; y is ignored.
            if (at.x != centre.x || at.z != centre.z) { why = "has terrain that is not centred on the zone (at " + FxLocal.Vec(at) + ")"; return false; }
            why = null;
            return true;
        }

        // =================================================================================
        // THE SECTOR, read on the main thread
        //
        // One query for every object the game has in the zone, kind decided per prefab
        // (cached). `Records` counts the zone's terrain records; `Record` is one the game
        // holds an instance of; `Waiting` counts relevant objects with no instance yet.
        // =================================================================================
        public static Sector Scan(CraterZone zone, List<ZDO> scratch)
        {
            // Returned by value, so the caller owns the counts and the one record found.
            Sector sector = new Sector();
            ZNetScene scene = ZNetScene.instance;
            ZDOMan man = ZDOMan.instance;
            // The caller's list is reused as scratch and left empty on return, with nothing kept
            // between calls.
            scratch.Clear();
            // A zero simulation distance limits the query to this one sector.
            man.FindSectorObjects(ZoneId(zone), new SimulationDistance(0, 0, false), scratch, null);
            // Outside the zones the game keeps near, and not held for the blast, objects are not
            // built: a piece there is not loaded rather than still loading.
            bool kept = FarZones.Keeps(ZoneId(zone));
            for (int i = 0; i < scratch.Count; i++)
            {
                ZDO zdo = scratch[i];
                // Null or invalid ZDOs are skipped before the prefab cache is consulted.
                if (zdo == null || !zdo.IsValid()) continue;
                byte kind = KindOf(scene, zdo.GetPrefab());
                if (kind == KindNone) continue;
                ZNetView view = scene.FindInstance(zdo);
                // Every terrain-record ZDO adds to Records, but Record holds the component of the
                // last one that has a live instance.
                if (kind == KindTerrainRecord) { sector.Records++; if (view != null) sector.Record = view.GetComponent<TerrainComp>(); }
                // An unloaded building piece counts as Unloaded only where the zone is not kept;
                // in a kept zone it, like a terrain record with no instance, counts as Waiting
                // instead.
                if (view == null && kind == KindMatters && !kept)
                {
                    sector.Unloaded++;
                    // A non-zero creator id marks the piece as built by a player.
                    if (zdo.GetLong(ZDOVars.s_creator, 0L) != 0L) sector.UnloadedByPlayers++;
                    if (sector.FirstUnloaded == null) { GameObject prefab = scene.GetPrefab(zdo.GetPrefab()); sector.FirstUnloaded = prefab != null ? prefab.name : "?"; }
                }
                else if (view == null)
                {
                    sector.Waiting++; // no instance yet
                    if (sector.FirstWaiting == null) { GameObject prefab = scene.GetPrefab(zdo.GetPrefab()); sector.FirstWaiting = prefab != null ? prefab.name : "?"; }
                }
            }
            // Cleared again so the scratch list holds no ZDO references after the scan.
            scratch.Clear();
            return sector;
        }

        // Per scene, because a prefab hash is the scene's: a new scene clears the cache.
        private static readonly Dictionary<int, byte> s_kinds = new Dictionary<int, byte>();
        private static ZNetScene s_kindsScene;
        /// <summary>
        /// Zero doubles as the answer for unknown prefabs, so those are cached too and not looked
        /// up again.
        /// </summary>
        private const byte KindNone = 0, KindMatters = 1, KindTerrainRecord = 2;

        private static byte KindOf(ZNetScene scene, int prefabHash)
        {
            // Switching scenes empties the cache before any lookup.
            if (s_kindsScene != scene) { s_kinds.Clear(); s_kindsScene = scene; }
            if (s_kinds.TryGetValue(prefabHash, out byte kind)) return kind;
            // Hash 0 is treated as no prefab without asking the scene.
            GameObject prefab = prefabHash != 0 ? scene.GetPrefab(prefabHash) : null;
            if (prefab == null) kind = KindNone; // unknown prefab
            else
            {
                TerrainComp record = prefab.GetComponent<TerrainComp>();
                // A terrain record takes precedence over any other component the prefab may carry.
                if (record != null) kind = KindTerrainRecord;
                else
                {
                    // A prefab matters if it is a piece, can wear and tear, or carries a terrain
                    // modifier anywhere below it, inactive children included.
                    kind = prefab.GetComponent<Piece>() != null || prefab.GetComponent<WearNTear>() != null || prefab.GetComponentInChildren<TerrainModifier>(true) != null ? KindMatters : KindNone;
                }
            }
            s_kinds[prefabHash] = kind;
            return kind;
        }

        // =================================================================================
        // THE TOOLS: GET A RECORD, HOLD IT, READ ITS ARRAYS
        // =================================================================================
        public static TerrainComp Create(Heightmap map, out string why)
        {
            // Returns whatever the heightmap yields; only a null result is reported as a failure.
            TerrainComp created = map.GetAndCreateTerrainCompiler();
            if (created == null) { why = "the game made no terrain record for it"; return null; }
            why = null;
            return created;
        }

        public static bool HeldByAnother(ZNetView view)
        {
            // True only when the view is valid, has an owner and that owner is not this game; an
            // unowned record is not held by another.
            return view != null && view.IsValid() && view.HasOwner() && !view.IsOwner();
        }

        public static bool Claim(ZNetView view, out string why)
        {
            if (view == null || !view.IsValid()) { why = "its terrain record is gone"; return false; }
            if (view.IsOwner()) { why = null; return true; }
            if (view.HasOwner()) { why = "its terrain record belongs to another player's game"; return false; }
            // Reached only when the record has no owner; the check that follows confirms the claim
            // actually took effect.
            view.ClaimOwnership(); // nobody's
            if (!view.IsOwner()) { why = "its terrain record could not be claimed"; return false; }
            why = null;
            return true;
        }

        /// <summary>
        /// Holds references to the record's own live arrays, not copies, so writes through it
        /// change the record directly.
        /// </summary>
        internal struct Arrays
        {
            public bool[] ModifiedHeight;
            public float[] Level, Smooth;
            public bool[] ModifiedPaint;
            public Color[] Paint;
        }

        public static bool TryGetArrays(TerrainComp record, out Arrays arrays, out string why)
        {
            arrays = new Arrays();
            if (record == null) { why = "its terrain record is gone"; return false; }
            // Each field is read with `as`, so a null or wrongly typed value becomes null and
            // fails the check below instead of throwing.
            arrays.ModifiedHeight = s_modifiedHeight.GetValue(record) as bool[];
            arrays.Level = s_levelDelta.GetValue(record) as float[];
            arrays.Smooth = s_smoothDelta.GetValue(record) as float[];
            arrays.ModifiedPaint = s_modifiedPaint.GetValue(record) as bool[];
            arrays.Paint = s_paintMask.GetValue(record) as Color[];
            if (arrays.ModifiedHeight == null || arrays.Level == null || arrays.Smooth == null || arrays.ModifiedPaint == null || arrays.Paint == null)
            { why = "its terrain record was never set up by the game"; return false; }
            // All five arrays must hold 65 × 65 = 4225 entries, the point count of a 64-wide zone.
            if (arrays.ModifiedHeight.Length != 4225
                || arrays.Level.Length != 4225
                || arrays.Smooth.Length != 4225
                || arrays.ModifiedPaint.Length != 4225
                || arrays.Paint.Length != 4225)
            { why = "its terrain record holds " + arrays.Level.Length + " heights and " + arrays.Paint.Length + " paint texels, not " + 4225; return false; }
            why = null;
            return true;
        }

        public static int Operations(TerrainComp record)
        {
            // Unboxes the record's operation count; it needs a bound field and a non-null record.
            return (int)s_operations.GetValue(record);
        }

        // =================================================================================
        // SNAPSHOTS: stamp, capture, copy and put back a whole record
        // =================================================================================
        public static void Stamp(TerrainComp record, int operations, Vector3 point, float radius)
        {
            // Overwrites the operation count and last-operation point and radius together, so they
            // always describe one consistent state.
            s_operations.SetValue(record, operations);
            s_lastOpPoint.SetValue(record, point);
            s_lastOpRadius.SetValue(record, radius);
        }

        public static Snapshot Capture(TerrainComp record, in Arrays arrays)
        {
            // Clones every array, and since all element types are values, the snapshot stays
            // unchanged when the record is later edited.
            return new Snapshot
            {
                ModifiedHeight = (bool[])arrays.ModifiedHeight.Clone(),
                Level = (float[])arrays.Level.Clone(),
                Smooth = (float[])arrays.Smooth.Clone(),
                ModifiedPaint = (bool[])arrays.ModifiedPaint.Clone(),
                Paint = (Color[])arrays.Paint.Clone(),
                Operations = (int)s_operations.GetValue(record),
                LastPoint = (Vector3)s_lastOpPoint.GetValue(record),
                LastRadius = (float)s_lastOpRadius.GetValue(record),
            };
        }

        /// <summary>
        /// A fresh, independent set of arrays, so the copy can be edited without touching the
        /// source snapshot.
        /// </summary>
        public static Snapshot Copy(Snapshot source)
        {
            return new Snapshot
            {
                ModifiedHeight = (bool[])source.ModifiedHeight.Clone(),
                Level = (float[])source.Level.Clone(),
                Smooth = (float[])source.Smooth.Clone(),
                ModifiedPaint = (bool[])source.ModifiedPaint.Clone(),
                Paint = (Color[])source.Paint.Clone(),
                Operations = source.Operations,
                LastPoint = source.LastPoint,
                LastRadius = source.LastRadius,
            };
        }

        public static void Put(TerrainComp record, in Arrays arrays, Snapshot snapshot)
        {
            // Copies into the record's existing arrays instead of replacing them, so the record
            // keeps its own array instances; each snapshot array must hold at least 4225 entries.
            int n = 4225;
            Array.Copy(snapshot.ModifiedHeight, arrays.ModifiedHeight, n);
            Array.Copy(snapshot.Level, arrays.Level, n);
            Array.Copy(snapshot.Smooth, arrays.Smooth, n);
            Array.Copy(snapshot.ModifiedPaint, arrays.ModifiedPaint, n);
            Array.Copy(snapshot.Paint, arrays.Paint, n);
            // The stamp is restored after the arrays, putting the record's operation count and
            // last point back to their captured values.
            Stamp(record, snapshot.Operations, snapshot.LastPoint, snapshot.LastRadius);
        }

        // =================================================================================
        // THE PAINT, TOO: the heightmap's current paint mask, when it has the expected size
        // =================================================================================
        public static Color[] PaintPixels(Heightmap map)
        {
            // Accepts only a 65 × 65 mask, matching the record's 4225 paint points, and otherwise
            // returns null.
            Texture2D texture = map != null ? map.GetPaintMask() : null;
            if (texture == null || texture.width != 65 || texture.height != 65) return null;
            Color[] pixels = texture.GetPixels();
            return pixels != null && pixels.Length == 4225 ? pixels : null;
        }

        // =================================================================================
        // WRITING A RECORD THE WAY THE GAME DOES ITS OWN
        //
        // Pack lays a snapshot out as version, operations, last point and radius, then every
        // height point (flag, level, smooth) and every paint point (flag, colour), and
        // compresses it. Store puts those bytes into the record's ZDO; SavedAs compares what
        // the game itself saved against the packed bytes.
        // =================================================================================
        private static readonly byte[] s_packBuffer = new byte[MostPacked];

        /// <summary>
        /// Every field is written little-endian in a fixed order, with one flag byte per point and
        /// values only for flagged points, so an untouched record packs to 24 + 4 + 4225 + 4 + 4225
        /// = 8482 bytes.
        /// </summary>
        public static Packed Pack(Snapshot state)
        {
            // The shared buffer is sized for the largest possible record, which is why the used
            // part is copied out before returning.
            byte[] buffer = s_packBuffer;
            int at = 0;
            at = Write(buffer, at, PackVersion);
            at = Write(buffer, at, state.Operations);
            at = Write(buffer, at, state.LastPoint.x);
            at = Write(buffer, at, state.LastPoint.y);
            at = Write(buffer, at, state.LastPoint.z);
            at = Write(buffer, at, state.LastRadius);
            bool[] height = state.ModifiedHeight;
            float[] level = state.Level, smooth = state.Smooth;
            // Each array is preceded by its length, which is 4225 for any record that passed
            // TryGetArrays.
            at = Write(buffer, at, height.Length);
            for (int i = 0; i < height.Length; i++)          // every point: level before smooth
            {
                // An unmodified point costs one zero byte; a modified one costs 1 + 4 + 4 = 9
                // bytes.
                if (height[i]) { buffer[at++] = 1; at = Write(buffer, at, level[i]); at = Write(buffer, at, smooth[i]); }
                else buffer[at++] = 0;
            }
            bool[] paint = state.ModifiedPaint;
            Color[] mask = state.Paint;
            at = Write(buffer, at, paint.Length);
            for (int i = 0; i < paint.Length; i++)
            {
                // A painted point costs 1 + 4 × 4 = 17 bytes, with the channels in r, g, b, a
                // order.
                if (paint[i]) { buffer[at++] = 1; Color c = mask[i]; at = Write(buffer, at, c.r); at = Write(buffer, at, c.g); at = Write(buffer, at, c.b); at = Write(buffer, at, c.a); }
                else buffer[at++] = 0;
            }
            // Plain is trimmed to the bytes actually written, and Bytes is its compressed form.
            byte[] plain = new byte[at];
            Buffer.BlockCopy(buffer, 0, plain, 0, at);
            return new Packed { Plain = plain, Bytes = Utils.Compress(plain) };
        }

        /// <summary>
        /// Writes four bytes, least significant first, and returns the next write position; 4225
        /// (0x1081), for example, becomes 81 10 00 00.
        /// </summary>
        private static int Write(byte[] buffer, int at, int value)
        {
            unchecked
            {
                // unchecked keeps the byte casts from throwing in a checked build, and the shift
                // plus cast keeps only the wanted byte.
                buffer[at] = (byte)value; buffer[at + 1] = (byte)(value >> 8); buffer[at + 2] = (byte)(value >> 16); buffer[at + 3] = (byte)(value >> 24);
            }
            return at + 4;
        }

        // A float's bits, little-endian.
        private static int Write(byte[] buffer, int at, float value)
        {
            // Reinterprets the float's IEEE bits without conversion, so 1f becomes 0x3F800000 and
            // is written as 00 00 80 3F.
            FloatBits bits = default;
            bits.Value = value;
            uint raw = bits.Bits;
            unchecked
            {
                buffer[at] = (byte)raw; buffer[at + 1] = (byte)(raw >> 8); buffer[at + 2] = (byte)(raw >> 16); buffer[at + 3] = (byte)(raw >> 24);
            }
            return at + 4;
        }

        /// <summary>
        /// Both fields share offset 0, so writing Value and reading Bits yields the same four bytes
        /// viewed as an integer.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct FloatBits
        {
            [FieldOffset(0)] public float Value;
            [FieldOffset(0)] public uint Bits;
        }

        public static bool Store(TerrainComp record, ZNetView view, Packed packed, out string why)
        {
            // Store requires a live view this game owns, packed bytes, and a bound revision
            // marker.
            if (record == null || view == null || !view.IsValid()) { why = "its terrain record is gone"; return false; }
            if (!view.IsOwner()) { why = "its terrain record is not ours to save"; return false; }
            if (packed == null || packed.Bytes == null || s_lastDataRevision == null) { why = "there is nothing packed to store"; return false; }
            ZDO zdo = view.GetZDO();
            // Success is judged by the ZDO's data revision moving, since Set itself reports
            // nothing.
            uint before = zdo.DataRevision;
            zdo.Set(ZDOVars.s_TCData, packed.Bytes);
            // An unchanged revision means the bytes were not accepted, and the marker is left
            // untouched.
            if (zdo.DataRevision == before) { why = "the record's data did not take the bytes"; return false; }
            s_lastDataRevision.SetValue(record, zdo.DataRevision);   // the record now counts these bytes as its own last save
            why = null;
            return true;
        }

        // The game's own save, compared to the byte with this mod's own pack.
        public static bool SavedAs(ZNetView view, Packed packed, out string difference)
        {
            // Reads the record's stored terrain bytes only from a valid view; otherwise the
            // comparison fails at once.
            byte[] saved = view != null && view.IsValid() ? view.GetZDO().GetByteArray(ZDOVars.s_TCData, null) : null;
            if (saved == null || packed == null || packed.Plain == null) { difference = "the game stored nothing to compare with"; return false; }
            // The game's compressed bytes are decompressed and compared against Plain, so
            // compression details cannot cause a mismatch.
            byte[] compared = Utils.Decompress(saved);
            if (compared == null || compared.Length != packed.Plain.Length) { difference = "the game packed " + (compared != null ? compared.Length : 0) + " bytes, this mod " + packed.Plain.Length; return false; }
            // Reports the index of the first differing byte; matching lengths were already
            // required.
            for (int i = 0; i < compared.Length; i++)
                if (compared[i] != packed.Plain[i]) { difference = "the first of " + compared.Length + " bytes to differ is number " + i; return false; }
            difference = null;
            return true;
        }

        // A game whose packing disagrees switches the quick save off for the session.
        public static void QuickSaveRefuted(string difference)
        {
            // Only the first disagreement is kept and logged, and the quick save stays off for the
            // rest of the session.
            if (s_quickFailure != null) return;
            s_quickFailure = "it does not pack a terrain record the way this game does (" + difference + ")";
            WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Blast] crater: the quick save is off for this session: " + s_quickFailure + ". Every zone is saved the game's own way from now on: the same result, with a longer frame at the write.");
        }

        public static bool Save(TerrainComp record, ZNetView view, out string why)
        {
            if (record == null || view == null || !view.IsValid()) { why = "its terrain record is gone"; return false; }
            if (!view.IsOwner()) { why = "its terrain record is not ours to save"; return false; }
            ZDO zdo = view.GetZDO();
            // As in Store, success is detected by the ZDO's data revision changing across the
            // call.
            uint before = zdo.DataRevision;
            // Needs a successful Bind, because s_save is null otherwise.
            s_save.Invoke(record, false); // paintOnly stays false for terrain changes
            if (zdo.DataRevision == before) { why = "the game did not take the save"; return false; }
            why = null;
            return true;
        }

        /// <summary>
        /// An independent copy of a record's five arrays plus its operation count and
        /// last-operation point and radius, the same state Put and Pack consume.
        /// </summary>
        internal sealed class Snapshot
        {
            public bool[] ModifiedHeight;
            public float[] Level, Smooth;
            public bool[] ModifiedPaint;
            public Color[] Paint;
            public int Operations;
            public Vector3 LastPoint;
            public float LastRadius;
        }

        /// <summary>
        /// Keeps both forms so SavedAs can compare the raw layout while Store writes the compressed
        /// one.
        /// </summary>
        internal sealed class Packed
        {
            public byte[] Plain;   // the raw bytes (compared against the game's own save)
            public byte[] Bytes;   // the compressed record bytes
        }

        internal struct Sector
        {
            /// <summary>
            /// Waiting counts relevant objects with no instance outside the Unloaded case; Records
            /// counts terrain-record ZDOs whether or not they are loaded.
            /// </summary>
            public int Waiting, Records;
            public string FirstWaiting;
            /// <summary>
            /// Null when no terrain record in the zone has a live instance.
            /// </summary>
            public TerrainComp Record;

            /// <summary>
            /// Building pieces in the zone whose objects are not loaded, those of them built by
            /// players, and the name of the first.
            /// </summary>
            public int Unloaded, UnloadedByPlayers;
            public string FirstUnloaded;
        }
    }
}
