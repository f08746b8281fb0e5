using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// The rocket built from a blueprint file in PlanBuild's text format. The file's pieces are copied from the
    /// game's prefabs, scaled to the rocket's length and placed under the rocket's visual, with the middle of the
    /// design's foot on the rocket's axis.
    /// </summary>
    public static class BlueprintRocket
    {
        /// <summary>The engine the file does not name: one stands at the bottom, upside down, to give the flame the
        /// mouth of a motor.</summary>
        public const string EnginePrefab = "piece_EternalPyre";

        private const string Folder = "PlanBuild";
        private const string Extension = ".blueprint";
        /// <summary>The blueprint built into the plugin, used when PlanBuild's folders hold none.</summary>
        private const string BuiltInName = "WeaponsOfMassDestruction.default_rocket.blueprint";

        /// <summary>The length setting at which the rocket is exactly as long as the blueprint itself.</summary>
        private const float RealSizeSetting = 6f;
        private const int MaxParts = 400;

        /// <summary>How far above the lowest piece a piece may start and still count as part of the foot that
        /// centres the rocket.</summary>
        private const float BaseTier = 0.5f;

        /// <summary>How far into the engine, as a share of its height, the nozzle sits.</summary>
        private const float NozzleInsideEngine = 0.35f;

        private sealed class Design
        {
            public readonly List<Part> Parts = new List<Part>();
            public string Name;
            public string Source;
            public DateTime Stamp;
            public int BadLines;

            /// <summary>Which ZNetScene the bounds below were measured from: a new scene means measuring again.</summary>
            public ZNetScene MeasuredIn;
            public bool Usable;

            /// <summary>Vertical extent of every piece the game knows, after its own scale.</summary>
            public float Bottom;
            public float Top;

            /// <summary>Horizontal middle of the pieces sitting at the bottom, so the rocket stands on its axis
            /// whatever way round the file centres its own build.</summary>
            public Vector2 Axis;
            public bool HasEngine;
            public Bounds Engine;

            /// <summary>Pieces the game does not know.</summary>
            public int Missing;
            /// <summary>
            /// Zero when there is no engine, so NaturalLength is then only the pieces' height.
            /// </summary>
            public float EngineHeight => HasEngine ? Engine.size.y : 0f;
            /// <summary>
            /// For example, Top 5, Bottom -1 and an engine 2 m tall give 8 m.
            /// </summary>
            public float NaturalLength => (Top - Bottom) + EngineHeight;
            public string Summary = "";
        }

        private struct Part
        {
            public string Prefab;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
        }

        private static readonly Dictionary<string, Bounds> s_bounds = new Dictionary<string, Bounds>();
        private static readonly HashSet<string> s_noBounds = new HashSet<string>();

        private static Design s_design;
        private static ZNetScene s_boundsOf;
        private static string s_lastProblem;

        /// <summary>The length the blueprint rocket will have for a length setting. False when the blueprint is
        /// not what the rocket is about to be.</summary>
        public static bool TryPlannedLength(float lengthSetting, out float length)
        {
            length = 0f;
            try
            {
                // When another look is chosen the file is never read or measured.
                if (!Wanted())
                {
                    return false;
                }

                Design design = Ready();
                if (design == null)
                {
                    return false;
                }

                // Ratio of the usable length to the length setting at which the rocket is real
                // size. If UsableLength gives 12, real is 2, and a blueprint 4 m long becomes 8 m.
                // The result is held between 0.5 m and 50 m, the same range TryCreate clamps to.
                float real = RocketModel.UsableLength(lengthSetting) / RealSizeSetting;
                length = Mathf.Clamp(design.NaturalLength * real, 0.5f, 50f);
                return true;
            }
            catch (Exception ex)
            {
                Problem("the blueprint rocket's length could not be worked out: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The blueprint's pieces as a rocket model's visual, already scaled and sat at their own spots, or null when
        /// the blueprint is not what the rocket is about to be (nothing the game recognised, or a blueprint that
        /// will not measure).
        /// The pieces are built under one inactive holder, which is activated once when every piece is in place.
        /// </summary>
        public static RocketModel TryCreate(float length)
        {
            RocketModel model = null;
            try
            {
                if (!Wanted())
                {
                    return null;
                }

                Design design = Ready();
                ZNetScene scene = ZNetScene.instance;
                // Written as !(x > 0.2f) so a NaN length is turned away as well as a short one.
                if (design == null || scene == null || !(design.NaturalLength > 0.2f))
                {
                    return null;
                }

                // The blueprint is scaled so its whole length, engine included, is the rocket's length.
                float scale = Mathf.Clamp(length, 0.5f, 50f) / design.NaturalLength;

                model = RocketModel.CreateEmpty(length);
                GameObject build = new GameObject("WMD_RocketBuild");
                // The holder is inactive before any piece is spawned under it. Pieces stay
                // inactive until FxLocal.Activate, so their scripts are stripped before anything
                // on them is enabled.
                build.SetActive(false);
                build.transform.SetParent(model.Visual, false);

                // The file stands along +Y and the rocket runs along +Z: the build is turned onto that axis and
                // shifted so the middle of its foot, below the engine, sits at the visual's origin.
                Quaternion toGame = Quaternion.FromToRotation(Vector3.up, Vector3.forward);
                // The engine hangs below the lowest piece, so the rocket's true foot is
                // EngineHeight below Bottom. With Bottom -1 and an engine 2 m tall, the footing is
                // at -3.
                float buriedFooting = design.Bottom - design.EngineHeight;
                build.transform.localRotation = toGame;
                build.transform.localScale = Vector3.one * scale;
                // The offset is worked out in the file's frame, turned, scaled and then negated.
                // This puts the point (Axis.x, footing, Axis.y) at the visual's origin.
                build.transform.localPosition = -(toGame * (new Vector3(design.Axis.x, buriedFooting, design.Axis.y) * scale));

                int placed = 0;
                int failed = 0;
                for (int i = 0; i < design.Parts.Count; i++)
                {
                    Part part = design.Parts[i];
                    if (Place(scene, build.transform, part.Prefab, part.Position, part.Rotation, part.Scale))
                    {
                        placed++;
                    }
                    else
                    {
                        failed++;
                    }
                }

                bool hasEngine = false;
                if (design.HasEngine)
                {
                    Quaternion upsideDown = Quaternion.Euler(180f, 0f, 0f);
                    Vector3 engineCentre = design.Engine.center;
                    // A 180° turn about X keeps x and negates y and z, so this pivot puts the
                    // engine's centre on the axis. Its top meets Bottom, and its bottom reaches
                    // Bottom minus its height. For example, with Bottom 0 and an engine from y=0.2
                    // to 2.2, the pivot sits at 0.2 and the flipped engine spans -2 to 0.
                    Vector3 floor = new Vector3(design.Axis.x - engineCentre.x, design.Bottom + design.Engine.min.y, design.Axis.y + engineCentre.z);
                    hasEngine = Place(scene, build.transform, EnginePrefab, floor, upsideDown, Vector3.one);
                }

                // Only blueprint pieces are counted here. An engine placed on its own does not
                // keep the model.
                if (placed == 0)
                {
                    Problem("none of the blueprint's " + design.Parts.Count + " pieces could be copied: flying the built-in rocket");
                    // The empty model is destroyed so the caller gets null and nothing is left
                    // behind.
                    UnityEngine.Object.Destroy(model.gameObject);
                    return null;
                }

                // The nozzle sits a share of the engine's height into it. For example, 0.35 × 2 m
                // × 1.5 gives 1.05 m. With no engine it stays at the foot.
                model.Nozzle.localPosition = new Vector3(0f, 0f, hasEngine ? NozzleInsideEngine * design.EngineHeight * scale : 0f);

                // The build is activated once, after every piece has been stripped.
                FxLocal.Activate(build);
                int renderers = build.GetComponentsInChildren<Renderer>(false).Length;
                model.MarkBuilt();

                WeaponsOfMassDestructionPlugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                    "[Flight] rocket built from blueprint '{0}' ({1}): {2} of {3} pieces copied{4}, engine={5}, {6:F1} m long (real size {7:F1} m, shown at x{8:F2})",
                    design.Name, design.Summary, placed, design.Parts.Count, failed > 0 ? ", " + failed + " FAILED" : "",
                    hasEngine ? "piece_EternalPyre upside down" : "none", length, design.NaturalLength, scale)
                    + ", " + renderers + " renderers; file: " + design.Source);
                return model;
            }
            catch (Exception ex)
            {
                Problem("the blueprint rocket could not be built (" + ex.GetType().Name + ": " + ex.Message + "): flying the built-in rocket");
                // Any error while destroying is swallowed so the caller still gets null.
                try
                {
                    if (model != null)
                    {
                        UnityEngine.Object.Destroy(model.gameObject);
                    }
                }
                catch (Exception)
                {
                }

                return null;
            }
        }

        private static bool Wanted()
        {
            // With no setting bound, the blueprint rocket is never wanted.
            return Settings.RocketLook != null && Settings.RocketLook.Value == RocketStyle.Blueprint;
        }

        private static bool Place(ZNetScene scene, Transform build, string prefabName, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            GameObject prefab = scene.GetPrefab(prefabName);
            if (prefab == null)
            {
                return false;
            }

            GameObject piece = FxLocal.SpawnLocal(prefab, Vector3.zero, Quaternion.identity, build);
            if (piece == null)
            {
                return false;
            }

            piece.transform.localPosition = position;
            piece.transform.localRotation = rotation;
            // The part's own scale multiplies the prefab's scale. It does not replace it.
            piece.transform.localScale = Vector3.Scale(prefab.transform.localScale, scale);

            // Only the intact state of a destructible piece is shown.
            WearNTear wear = piece.GetComponent<WearNTear>();
            if (wear != null)
            {
                Show(wear.m_new, true);
                Show(wear.m_worn, false);
                Show(wear.m_broken, false);
                Show(wear.m_wet, false);
            }

            // A fireplace is shown lit and full.
            Fireplace fire = piece.GetComponent<Fireplace>();
            if (fire != null)
            {
                Show(fire.m_enabledObject, true);
                Show(fire.m_enabledObjectHigh, true);
                Show(fire.m_enabledObjectLow, false);
                Show(fire.m_fullObject, true);
                Show(fire.m_halfObject, false);
                Show(fire.m_emptyObject, false);
                Show(fire.m_playerBaseObject, false);
            }

            // The prefab's scripts are stripped, lights kept; a piece that still holds scripts is dropped.
            FxLocal.Strip(piece, FxLocal.Keep.Lights);
            // A piece that still holds scripts after stripping is destroyed and counted as failed.
            // Only lights may remain.
            if (FxLocal.ScriptsLeft(piece, FxLocal.Keep.Lights) > 0)
            {
                piece.SetActive(false);
                UnityEngine.Object.Destroy(piece);
                return false;
            }

            FxLocal.DropLevelsOfDetail(piece);
            return true;
        }

        private static void Show(GameObject part, bool shown)
        {
            if (part != null && part.activeSelf != shown)
            {
                part.SetActive(shown);
            }
        }

        /// <summary>
        /// The blueprint, read and measured for the current scene, or null when there is no usable one.
        /// </summary>
        private static Design Ready()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return null;
            }

            Design design = Load();
            if (design == null)
            {
                return null;
            }

            // Measuring again for each new scene keeps the cached bounds from referring to a scene
            // that has gone.
            if (design.MeasuredIn != scene)
            {
                Measure(design, scene);
            }

            return design.Usable ? design : null;
        }

        private static Design Load()
        {
            string name = Settings.RocketBlueprint != null ? Settings.RocketBlueprint.Value : "";
            // Only the file-name part of the setting is kept, so any folders written into it are
            // ignored. An empty or null setting falls back to wmd_rocket.
            name = Path.GetFileName((name ?? "").Trim());
            if (name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - Extension.Length);
            }
            if (name.Length == 0)
            {
                name = "wmd_rocket";
            }

            DateTime stamp;
            string path = FindFile(name, out stamp);
            string source = path ?? "built into the plugin";
            // The cached design is reused only while the name, source and write time all match.
            // The built-in copy has a default stamp, so it is read once.
            if (s_design != null && s_design.Name == name && s_design.Source == source && s_design.Stamp == stamp)
            {
                return s_design;
            }

            string text = path != null ? File.ReadAllText(path) : ReadBuiltIn();
            if (text == null)
            {
                Problem("no blueprint '" + name + Extension + "' in PlanBuild and none built in: flying the built-in rocket");
                return null;
            }

            Design design = new Design();
            design.Name = name;
            design.Source = source;
            design.Stamp = stamp;
            Parse(text, design);
            // A design with no pieces is still cached. Measure then finds no bottom and marks it
            // unusable, so the same file is not parsed again on every call.
            s_design = design;
            if (design.Parts.Count == 0)
            {
                Problem("blueprint '" + name + "' (" + source + ") holds no pieces: flying the built-in rocket");
            }

            return design;
        }

        /// <summary>PlanBuild's folder under BepInEx's config path and under the game's own BepInEx/config folder.
        /// The newest copy wins when both have one.</summary>
        private static string FindFile(string name, out DateTime stamp)
        {
            stamp = default(DateTime);
            string best = null;
            foreach (string folder in new[] { Path.Combine(Paths.ConfigPath, Folder), Path.Combine(Path.Combine(Path.Combine(Paths.GameRootPath, "BepInEx"), "config"), Folder) })
            {
                string candidate = Path.Combine(folder, name + Extension);
                if (!File.Exists(candidate))
                {
                    continue;
                }

                DateTime time = File.GetLastWriteTimeUtc(candidate);
                // The newest write time wins. On a tie the first folder, BepInEx's config path, is
                // kept.
                if (best == null || time > stamp)
                {
                    best = candidate;
                    stamp = time;
                }
            }

            return best;
        }

        private static string ReadBuiltIn()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(BuiltInName))
            {
                if (stream == null)
                {
                    return null;
                }

                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private static void Parse(string text, Design design)
        {
            // Without a #Pieces header every line is a piece; with one, only the lines under it are.
            bool wanting = text.IndexOf("#Pieces", StringComparison.OrdinalIgnoreCase) < 0;
            // Splitting on '\n' alone is enough, since Trim removes a trailing '\r'.
            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                if (line[0] == '#')
                {
                    wanting = line.StartsWith("#Pieces", StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                if (!wanting)
                {
                    continue;
                }

                string[] fields = line.Split(';');
                float x, y, z, qx, qy, qz, qw;
                // Fields are name;?;x;y;z;qx;qy;qz;qw, with field 1 never read. A line with fewer
                // than nine fields, an empty name or a bad number counts as a bad line.
                if (fields.Length < 9 || fields[0].Trim().Length == 0 ||
                    !Number(fields[2], out x) || !Number(fields[3], out y) || !Number(fields[4], out z) ||
                    !Number(fields[5], out qx) || !Number(fields[6], out qy) || !Number(fields[7], out qz) || !Number(fields[8], out qw))
                {
                    design.BadLines++;
                    continue;
                }

                // The rotation is normalised because the file's numbers may not be unit length. A
                // near-zero rotation becomes identity.
                float magnitude = Mathf.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
                Quaternion rotation = magnitude > 0.0001f
                    ? new Quaternion(qx / magnitude, qy / magnitude, qz / magnitude, qw / magnitude)
                    : Quaternion.identity;

                // PlanBuild's optional XScale;YScale;ZScale.
                Vector3 scale = Vector3.one;
                // Scale is used only when all three of fields 10–12 parse and are above 0.001.
                // Otherwise the piece keeps scale one.
                if (fields.Length >= 13 && Number(fields[10], out float sx) && Number(fields[11], out float sy) && Number(fields[12], out float sz) &&
                    sx > 0.001f && sy > 0.001f && sz > 0.001f)
                {
                    scale = new Vector3(sx, sy, sz);
                }

                // Lines past MaxParts are counted as skipped, not kept.
                if (design.Parts.Count >= MaxParts)
                {
                    design.BadLines++;
                    continue;
                }

                Part part = new Part();
                part.Prefab = fields[0].Trim();
                part.Position = new Vector3(x, y, z);
                part.Rotation = rotation;
                part.Scale = scale;
                design.Parts.Add(part);
            }
        }

        /// <summary>A finite number written with a decimal point whatever the current culture, as PlanBuild
        /// writes it.</summary>
        private static bool Number(string text, out float value)
        {
            // NaN and infinity are refused, so every position and rotation value is finite.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Works out, once per blueprint per scene, the vertical extent of every piece the game knows and the
        /// horizontal middle of the pieces that sit at the design's foot.
        ///
        /// Only the prefabs' mesh bounds are read: nothing is instantiated, activated or disabled here.
        /// </summary>
        private static void Measure(Design design, ZNetScene scene)
        {
            // MeasuredIn is set first, so a design that fails to measure is not measured again in
            // the same scene.
            design.MeasuredIn = scene;
            design.Usable = false;
            design.Missing = 0;
            // Cached bounds belong to one ZNetScene. A new scene clears both caches.
            if (s_boundsOf != scene)
            {
                s_boundsOf = scene;
                s_bounds.Clear();
                s_noBounds.Clear();
            }

            int n = design.Parts.Count;
            float[] lowest = new float[n];
            Vector4[] box = new Vector4[n];
            bool[] known = new bool[n];
            float bottom = float.PositiveInfinity;
            float top = float.NegativeInfinity;
            Dictionary<string, int> names = new Dictionary<string, int>();
            for (int index = 0; index < n; index++)
            {
                Part part = design.Parts[index];
                Bounds local;
                if (!TryBounds(scene, part.Prefab, out local))
                {
                    design.Missing++;
                    continue;
                }

                // Only pieces the game knows are counted in the summary.
                names[part.Prefab] = names.TryGetValue(part.Prefab, out int seen) ? seen + 1 : 1;
                float low = float.PositiveInfinity;
                float high = float.NegativeInfinity;
                Vector4 footprint = new Vector4(float.PositiveInfinity, float.PositiveInfinity, float.NegativeInfinity, float.NegativeInfinity);
                for (int corner = 0; corner < 8; corner++)
                {
                    // The prefab's box is scaled, turned and moved to each of its eight corners.
                    // Their extremes bound the piece in the file's frame.
                    Vector3 world = part.Position + part.Rotation * Vector3.Scale(Corner(local, corner), part.Scale);
                    low = Mathf.Min(low, world.y);
                    high = Mathf.Max(high, world.y);
                    footprint.x = Mathf.Min(footprint.x, world.x);
                    footprint.y = Mathf.Min(footprint.y, world.z);
                    footprint.z = Mathf.Max(footprint.z, world.x);
                    footprint.w = Mathf.Max(footprint.w, world.z);
                }

                lowest[index] = low;
                box[index] = footprint;
                known[index] = true;
                bottom = Mathf.Min(bottom, low);
                top = Mathf.Max(top, high);
            }

            StringBuilder kinds = new StringBuilder();
            foreach (KeyValuePair<string, int> kind in names)
            {
                if (kinds.Length > 0)
                {
                    kinds.Append(", ");
                }

                kinds.Append(kind.Value).Append(" x ").Append(kind.Key);
            }

            design.Summary = kinds.Length > 0 ? kinds.ToString() : "nothing the game knows";
            // An infinite bottom means no piece was known. A design under 0.2 m tall is also
            // refused.
            if (float.IsInfinity(bottom) || !(top - bottom > 0.2f))
            {
                Problem("blueprint '" + design.Name + "' has nothing the game can show (" + design.Missing + " of " + n + " pieces are not in this game): flying the built-in rocket");
                return;
            }

            Vector4 frame = new Vector4(float.PositiveInfinity, float.PositiveInfinity, float.NegativeInfinity, float.NegativeInfinity);
            for (int index = 0; index < n; index++)
            {
                // The foot is every known piece whose lowest point is within BaseTier of the
                // bottom. With a bottom of 0, a piece starting at 0.4 counts and one at 0.6 does
                // not.
                if (!known[index] || lowest[index] > bottom + BaseTier)
                {
                    continue;
                }

                frame.x = Mathf.Min(frame.x, box[index].x);
                frame.y = Mathf.Min(frame.y, box[index].y);
                frame.z = Mathf.Max(frame.z, box[index].z);
                frame.w = Mathf.Max(frame.w, box[index].w);
            }

            design.Bottom = bottom;
            design.Top = top;
            // The axis is the middle of the foot's combined x/z footprint. For example, x from -2
            // to 4 gives an axis x of 1.
            design.Axis = new Vector2((frame.x + frame.z) * 0.5f, (frame.y + frame.w) * 0.5f);
            // The engine is used only if its prefab is known and stands taller than 0.2 m.
            design.HasEngine = TryBounds(scene, EnginePrefab, out design.Engine) && design.Engine.size.y > 0.2f;
            design.Usable = true;
            // Clearing the last warning lets the same warning be logged again after a success.
            s_lastProblem = null;

            WeaponsOfMassDestructionPlugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "[Flight] blueprint rocket '{0}' read: {1} pieces ({2}){3}{4}, {5:F1} m tall and {6:F1} x {7:F1} m at its foot, engine {8}; real length {9:F1} m; file: {10}",
                design.Name, n, design.Summary,
                design.Missing > 0 ? ", " + design.Missing + " NOT in this game" : "",
                design.BadLines > 0 ? ", " + design.BadLines + " lines skipped" : "",
                top - bottom, frame.z - frame.x, frame.w - frame.y,
                design.HasEngine ? string.Format(CultureInfo.InvariantCulture, "{0} ({1:F1} m)", EnginePrefab, design.EngineHeight) : "none (piece_EternalPyre not found)",
                design.NaturalLength, design.Source));
        }

        /// <summary>
        /// Bounds of a prefab's intact meshes in its local frame, with its own scale applied. Both
        /// hits and misses are cached per scene.
        /// </summary>
        private static bool TryBounds(ZNetScene scene, string prefabName, out Bounds bounds)
        {
            if (s_bounds.TryGetValue(prefabName, out bounds))
            {
                return true;
            }

            bounds = default(Bounds);
            if (s_noBounds.Contains(prefabName))
            {
                return false;
            }

            GameObject asset = scene.GetPrefab(prefabName);
            bool found = false;
            if (asset != null)
            {
                // The worn, broken and wet variants are left out: only the intact piece is ever shown.
                WearNTear wear = asset.GetComponent<WearNTear>();
                Transform worn = wear != null && wear.m_worn != null ? wear.m_worn.transform : null;
                Transform wreck = wear != null && wear.m_broken != null ? wear.m_broken.transform : null;
                Transform damp = wear != null && wear.m_wet != null ? wear.m_wet.transform : null;

                // Each mesh is mapped into the prefab's own local frame.
                Matrix4x4 perAsset = asset.transform.worldToLocalMatrix;
                Vector3 resize = asset.transform.localScale;
                foreach (MeshFilter filter in asset.GetComponentsInChildren<MeshFilter>(true))
                {
                    // A mesh with no Renderer is never seen, so it does not widen the bounds.
                    if (filter == null || filter.sharedMesh == null || filter.GetComponent<Renderer>() == null)
                    {
                        continue;
                    }

                    Transform at = filter.transform;
                    if (Under(at, worn) || Under(at, wreck) || Under(at, damp))
                    {
                        continue;
                    }

                    Matrix4x4 matrix = perAsset * at.localToWorldMatrix;
                    Bounds box = filter.sharedMesh.bounds;
                    for (int corner = 0; corner < 8; corner++)
                    {
                        // worldToLocalMatrix removes the asset's own scale. It is put back here so
                        // the bounds match a spawned piece, whose scale starts from the prefab's.
                        Vector3 point = Vector3.Scale(matrix.MultiplyPoint3x4(Corner(box, corner)), resize);
                        if (!found)
                        {
                            // The first corner starts the box, so an empty default Bounds at the
                            // origin is never merged in.
                            bounds = new Bounds(point, Vector3.zero);
                            found = true;
                        }
                        else
                        {
                            bounds.Encapsulate(point);
                        }
                    }
                }
            }

            if (found)
            {
                s_bounds[prefabName] = bounds;
            }
            else
            {
                // A prefab with no meshes, or one the scene lacks, is remembered so it is not
                // searched again.
                s_noBounds.Add(prefabName);
            }

            return found;
        }

        private static bool Under(Transform at, Transform ancestor)
        {
            return ancestor != null && (at == ancestor || at.IsChildOf(ancestor));
        }

        /// <summary>
        /// Bit 0 picks x, bit 1 picks y and bit 2 picks z from max instead of min. Corners 0–7
        /// cover all eight.
        /// </summary>
        private static Vector3 Corner(Bounds box, int corner)
        {
            Vector3 low = box.min;
            Vector3 high = box.max;
            return new Vector3(
                (corner & 1) == 0 ? low.x : high.x,
                (corner & 2) == 0 ? low.y : high.y,
                (corner & 4) == 0 ? low.z : high.z);
        }

        private static void Problem(string what)
        {
            // Only a repeat of the most recent message is dropped. Two problems that alternate are
            // each logged every time.
            if (s_lastProblem == what)
            {
                return;
            }

            s_lastProblem = what;
            WeaponsOfMassDestructionPlugin.Log.LogWarning("[Flight] " + what);
        }
    }
}
