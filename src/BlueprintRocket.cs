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
    /// Builds the flight rocket's look from a PlanBuild .blueprint file. The file is looked for
    /// under the name the settings give, in the PlanBuild folder of the BepInEx config; when there
    /// is none, a blueprint built into the plugin is read instead. The pieces are measured against
    /// the game's own prefabs, copied into an inactive build root with every script but the lights
    /// stripped off, scaled together to the wanted length, and an upside-down Eternal Pyre is put
    /// under them as the engine.
    /// </summary>
    public static class BlueprintRocket
    {
        /// <summary>The Eternal Pyre, put upside down under the body as the engine.</summary>
        public const string EnginePrefab = "piece_EternalPyre";

        private const string Folder = "PlanBuild";
        private const string Extension = ".blueprint";
        // The blueprint built into the plugin, read when no file by the wanted name is found.
        private const string BuiltInName = "WeaponsOfMassDestruction.default_rocket.blueprint";
        // The size setting at which a blueprint is shown at its real size.
        private const float RealSizeSetting = 6f;
        // Pieces beyond this many are not read; each one counts as a skipped line.
        private const int MaxParts = 400;
        private const float BaseTier = 0.5f;
        // Where the nozzle sits along the engine, as a fraction of the engine's height.
        private const float NozzleInsideEngine = 0.35f;

        private static Design s_design;
        private static string s_lastProblem;

        // ------------------------------------------------------------------ lengths

        /// <summary>The length in metres the blueprint says its rocket is, on the size setting, without building it.</summary>
        public static bool TryPlannedLength(float lengthSetting, out float length)
        {
            // Length is 0 whenever false is returned.
            length = 0f;
            try
            {
                if (!Wanted()) return false;
                Design design = Ready();
                if (design == null) return false;
                // The size setting is taken relative to real size. For example, if UsableLength
                // gives 12, the factor is 2 and a 5 m design plans as 10 m, then it is held to 0.5
                // to 50 m.
                float factor = RocketModel.UsableLength(lengthSetting) / RealSizeSetting;
                length = Mathf.Clamp(design.NaturalLength * factor, 0.5f, 50f);
                return true;
            }
            catch (Exception e)
            {
                Problem("the blueprint rocket's length could not be worked out: " +
                        e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        // ------------------------------------------------------------------ building

        /// <summary>
        /// Builds the rocket the blueprint describes, or returns null for any reason not to, in which
        /// case flight flies the built-in rocket. The build root stays inactive while the pieces are
        /// put in, is turned so the blueprint's Y axis lies along the rocket's Z axis, and is scaled
        /// by one ratio so the whole design fits the wanted length; the engine (the upside-down
        /// Eternal Pyre) goes under the lowest piece.
        /// </summary>
        public static RocketModel TryCreate(float length)
        {
            RocketModel model = null;
            try
            {
                if (!Wanted()) return null;
                Design design = Ready();
                ZNetScene scene = ZNetScene.instance;
                // The !(>) form also rejects a NaN length, not just a short one.
                if (design == null || scene == null || !(design.NaturalLength > 0.2f)) return null;

                // One ratio scales every axis, so proportions are kept. A 5 m design asked to be
                // 10 m long is shown at x2.
                float ratio = Mathf.Clamp(length, 0.5f, 50f) / design.NaturalLength;
                model = RocketModel.CreateEmpty(length);
                GameObject build = new GameObject("WMD_RocketBuild");
                // The root is inactive before any copy is added, so the copies join an inactive
                // hierarchy while their scripts are still on them.
                build.SetActive(false);
                build.transform.SetParent(model.Visual, false);
                // Turns the blueprint's Y axis onto the rocket's Z axis and puts the axis of its foot,
                // with the engine below it, at the origin.
                Quaternion turn = Quaternion.FromToRotation(Vector3.up, Vector3.forward);
                // The engine hangs below the lowest piece, so the rocket's foot is the engine's
                // lower end. For example, Bottom 0.4 with a 2 m engine gives -1.6, and without an
                // engine it is Bottom itself.
                float naturalBottom = design.Bottom - design.EngineHeight;
                build.transform.localRotation = turn;
                build.transform.localScale = Vector3.one * ratio;
                // This moves the root so that the blueprint point (Axis.x, naturalBottom, Axis.y),
                // after scaling and turning, lands on the model's origin. For example, with ratio
                // 2, a foot axis of (1, 2) and a naturalBottom of -3, the point (1, -3, 2) ends at
                // the origin.
                build.transform.localPosition = -(turn * (new Vector3(design.Axis.x, naturalBottom, design.Axis.y) * ratio));

                int placed = 0;
                int failed = 0;
                for (int index = 0; index < design.Parts.Count; index++)
                {
                    Part part = design.Parts[index];
                    if (Place(scene, build.transform, part.Prefab, part.Position, part.Rotation, part.Scale))
                        placed++;
                    else
                        failed++;
                }

                bool inverted = false;
                if (design.HasEngine)
                {
                    // A half-turn about X puts the pyre upside down under the body, on the axis of its foot.
                    Quaternion flip = Quaternion.Euler(180f, 0f, 0f);
                    Vector3 center = design.Engine.center;
                    // The pyre's own box centre and foot are cancelled here. Under the half-turn
                    // about X, y and z change sign but x does not, so the box centre lands on
                    // (Axis.x, Axis.y) and the box's top meets the design's lowest point at
                    // Bottom. Its lowest point then lies EngineHeight further down.
                    Vector3 spot = new Vector3(design.Axis.x - center.x, design.Bottom + design.Engine.min.y, design.Axis.y + center.z);
                    inverted = Place(scene, build.transform, EnginePrefab, spot, flip, Vector3.one);
                }

                // Only body pieces count here, so an engine alone does not make a rocket.
                if (placed == 0)
                {
                    Problem("none of the blueprint's " + design.Parts.Count +
                        " pieces could be copied: flying the built-in rocket");
                    // The empty model made above is destroyed so no bare rocket is left behind.
                    UnityEngine.Object.Destroy(model.gameObject);
                    return null;
                }

                // With an engine the nozzle sits a fraction of its height along the axis; without one, at the origin.
                model.Nozzle.localPosition = new Vector3(0f, 0f, inverted ? NozzleInsideEngine * design.EngineHeight * ratio : 0f);
                FxLocal.Activate(build);

                int renderers = build.GetComponentsInChildren<Renderer>(false).Length;
                model.MarkBuilt();
                WeaponsOfMassDestructionPlugin.Log.LogInfo(
                    "[Flight] rocket built from blueprint '" + design.Name + "' (" +
                    design.Summary + "): " + placed + " of " + design.Parts.Count + " pieces copied" +
                    (failed > 0 ? ", " + failed + " FAILED" : "") +
                    ", engine=" + (inverted ? EnginePrefab + " upside down" : "none") +
                    ", " + length.ToString("F1", CultureInfo.InvariantCulture) +
                    " m long (real size " + design.NaturalLength.ToString("F1", CultureInfo.InvariantCulture) +
                    " m, shown at x" + ratio.ToString("F2", CultureInfo.InvariantCulture) + "), " + renderers +
                    " renderers; file: " + design.Source);
                return model;
            }
            catch (Exception e)
            {
                Problem("the blueprint rocket could not be built (" + e.GetType().Name + ": " + e.Message +
                    "): flying the built-in rocket");
                // Cleanup is wrapped so a failure while destroying cannot escape past the fallback
                // to the built-in rocket.
                try { if (model != null) UnityEngine.Object.Destroy(model.gameObject); }
                catch (Exception) { }
                return null;
            }
        }

        /// <summary>Whether the settings ask for the blueprint rocket look.</summary>
        private static bool Wanted()
        {
            return Settings.RocketLook != null && Settings.RocketLook.Value == RocketStyle.Blueprint;
        }

        /// <summary>
        /// Puts one piece: its prefab spawned locally as a child of the build root, placed by the
        /// blueprint's numbers and scaled by the piece's scale. Its new model and its lit fire are
        /// shown, every script but the lights is stripped off, and a copy that still keeps scripts
        /// is destroyed instead; the levels of detail go last.
        /// </summary>
        internal static bool Place(ZNetScene scene, Transform build, string prefabName, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            GameObject prefab = scene.GetPrefab(prefabName);
            if (prefab == null)
            {
                return false;
            }
            GameObject copy = FxLocal.SpawnLocal(prefab, Vector3.zero, Quaternion.identity, build);
            if (copy == null)
            {
                return false;
            }
            copy.transform.localPosition = position;
            copy.transform.localRotation = rotation;
            // The blueprint's scale multiplies the prefab's own root scale instead of replacing
            // it, matching how TryBounds measured it.
            copy.transform.localScale = Vector3.Scale(prefab.transform.localScale, scale);

            WearNTear wear = copy.GetComponent<WearNTear>();
            if (wear != null)
            {
                // Only the new, undamaged model is shown.
                Show(wear.m_new, true);
                Show(wear.m_worn, false);
                Show(wear.m_broken, false);
                Show(wear.m_wet, false);
            }
            Fireplace fire = copy.GetComponent<Fireplace>();
            if (fire != null)
            {
                // The fire is shown lit and full, and the base-only marker is hidden.
                Show(fire.m_enabledObject, true);
                Show(fire.m_enabledObjectHigh, true);
                Show(fire.m_enabledObjectLow, false);
                Show(fire.m_fullObject, true);
                Show(fire.m_halfObject, false);
                Show(fire.m_emptyObject, false);
                Show(fire.m_playerBaseObject, false);
            }
            FxLocal.Strip(copy, FxLocal.Keep.Lights);
            if (FxLocal.ScriptsLeft(copy, FxLocal.Keep.Lights) > 0)
            {
                // The copy is hidden first because Destroy takes effect later; until then it must
                // not show with its scripts on.
                copy.SetActive(false);
                UnityEngine.Object.Destroy(copy);
                return false;
            }
            // Levels of detail are dropped only on a copy that is kept.
            FxLocal.DropLevelsOfDetail(copy);
            return true;
        }

        /// <summary>
        /// The same as the other Place, with the scripts to keep chosen by the caller and a callback
        /// run on the copy before it is stripped; the finished copy is handed back.
        /// </summary>
        internal static bool Place(ZNetScene scene, Transform build, string prefabName, Vector3 position, Quaternion rotation, Vector3 scale, FxLocal.Keep keep, Action<GameObject> beforeStrip, out GameObject copy)
        {
            copy = null;
            GameObject original = scene.GetPrefab(prefabName);
            if (original == null)
            {
                return false;
            }
            GameObject instance = FxLocal.SpawnLocal(original, Vector3.zero, Quaternion.identity, build);
            if (instance == null)
            {
                return false;
            }
            instance.transform.localPosition = position;
            instance.transform.localRotation = rotation;
            instance.transform.localScale = Vector3.Scale(original.transform.localScale, scale);

            WearNTear wear = instance.GetComponent<WearNTear>();
            if (wear != null)
            {
                Show(wear.m_new, true);
                Show(wear.m_worn, false);
                Show(wear.m_broken, false);
                Show(wear.m_wet, false);
            }
            Fireplace fire = instance.GetComponent<Fireplace>();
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

            // The callback runs before stripping, so it can still reach components that Strip
            // removes.
            if (beforeStrip != null)
            {
                beforeStrip(instance);
            }
            FxLocal.Strip(instance, keep);
            if (FxLocal.ScriptsLeft(instance, keep) > 0)
            {
                instance.SetActive(false);
                UnityEngine.Object.Destroy(instance);
                return false;
            }
            FxLocal.DropLevelsOfDetail(instance);
            copy = instance;
            return true;
        }

        private static void Show(GameObject part, bool shown)
        {
            // Objects are switched only when their state differs, and null models are passed over.
            if (part != null && part.activeSelf != shown)
            {
                part.SetActive(shown);
            }
        }

        // ------------------------------------------------------------------ the blueprint

        /// <summary>
        /// The loaded design, reloaded only when its name, file or date changes, and measured only
        /// once per scene: a null answer when there is nothing to build from.
        /// </summary>
        private static Design Ready()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return null;
            Design design = Load();
            if (design == null) return null;
            // Bounds come from the current scene's prefabs, so a design is measured again whenever
            // the ZNetScene instance is a different one.
            if (!ReferenceEquals(design.MeasuredIn, scene))
            {
                Measure(design, scene);
            }
            // An unusable design stays cached and is neither re-read nor re-measured until its
            // name, file or date or the scene changes. It simply yields null each time.
            return design.Usable ? design : null;
        }

        private static Design Load()
        {
            string wanted = Settings.RocketBlueprint != null ? Settings.RocketBlueprint.Value : "";
            // Only the file name of the setting is used, so folders in it are ignored and the file
            // is always looked for in the PlanBuild folders. The extension is removed in any
            // letter case.
            wanted = Path.GetFileName((wanted ?? "").Trim());
            if (wanted.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
            {
                wanted = wanted.Substring(0, wanted.Length - Extension.Length);
            }
            if (wanted.Length == 0) wanted = "wmd_rocket";

            DateTime stamp;
            string existing = FindFile(wanted, out stamp);
            // The source text is part of the cache key. The built-in blueprint always has the
            // default stamp, so it is read once until a file by that name appears.
            string source = existing ?? "built into the plugin";
            if (s_design != null && s_design.Name == wanted && s_design.Source == source && s_design.Stamp == stamp)
            {
                return s_design;
            }

            string text = existing != null
                ? File.ReadAllText(existing)
                : ReadBuiltIn(BuiltInName);
            if (text == null)
            {
                Problem("no blueprint '" + wanted + Extension + "' in " + Folder +
                    " and none built in: flying the built-in rocket");
                return null;
            }

            Design design = new Design { Name = wanted, Source = source, Stamp = stamp };
            Parse(text, design);
            // The design is cached even when it holds no pieces, so an empty file is not re-read
            // on every call.
            s_design = design;
            if (design.Parts.Count == 0)
            {
                Problem("blueprint '" + wanted + "' (" + source + ") holds no pieces: flying the built-in rocket");
            }
            return design;
        }

        internal static string FindFile(string name, out DateTime stamp)
        {
            stamp = default(DateTime);
            string found = null;
            foreach (string folder in new[]
                 {
                     Path.Combine(Paths.ConfigPath, Folder),
                     // BepInEx/config/PlanBuild under the game folder, for when the config path lies elsewhere.
                     Path.Combine(Path.Combine(Path.Combine(Paths.GameRootPath, "BepInEx"), "config"), Folder),
                 })
            {
                string file = Path.Combine(folder, name + Extension);
                if (!File.Exists(file)) continue;
                DateTime time = File.GetLastWriteTimeUtc(file);
                // When both folders hold the file, the one written last wins. On equal times, the
                // first folder keeps it.
                if (found == null || time > stamp)
                {
                    found = file;
                    stamp = time;
                }
            }
            return found;
        }

        /// <summary>Reads a text resource built into the plugin, or null when there is none by that name.</summary>
        internal static string ReadBuiltIn(string resource = "WeaponsOfMassDestruction.default_rocket.blueprint")
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(resource))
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

        /// <summary>
        /// One piece per line after the "#Pieces" marker: name;category;x;y;z;rx;ry;rz;rw, then
        /// optionally a scale in the eleventh to thirteenth fields. Without any "#Pieces" marker,
        /// the whole text is the pieces. Lines that cannot be read, and pieces beyond MaxParts,
        /// are counted as bad lines.
        /// </summary>
        private static void Parse(string text, Design design)
        {
            // Reading starts inside the pieces only when the text has no "#Pieces" marker at all.
            // Otherwise lines are skipped until the marker is reached.
            bool inPieces = text.IndexOf("#Pieces", StringComparison.OrdinalIgnoreCase) < 0;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                if (line[0] == '#')
                {
                    // Any other header line ends the pieces, so only lines under "#Pieces" headers
                    // are read.
                    inPieces = line.StartsWith("#Pieces", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!inPieces) continue;
                string[] parts = line.Split(';');
                float x, y, z, rx, ry, rz, rw;
                if (parts.Length < 9 || parts[0].Trim().Length == 0 ||
                    !Number(parts[2], out x) || !Number(parts[3], out y) || !Number(parts[4], out z) ||
                    !Number(parts[5], out rx) || !Number(parts[6], out ry) || !Number(parts[7], out rz) || !Number(parts[8], out rw))
                {
                    // Lines with fewer than nine fields, an empty name or any unreadable position
                    // or rotation number are skipped and counted.
                    design.BadLines++;
                    continue;
                }
                // A name that is not a prefab here is not a mistake: it is kept, and later left out
                // when the rocket is measured and built.
                float norm = Mathf.Sqrt(rx * rx + ry * ry + rz * rz + rw * rw);
                Quaternion rotation = norm > 0.0001f
                    ? new Quaternion(rx / norm, ry / norm, rz / norm, rw / norm)
                    : Quaternion.identity;
                Vector3 scale = Vector3.one;
                float sx, sy, sz;
                // The scale is used only when all three fields read as numbers above 0.001. A
                // short line, a bad field or a zero or negative value leaves the piece at scale
                // one.
                if (parts.Length >= 13 && Number(parts[10], out sx) && Number(parts[11], out sy) && Number(parts[12], out sz) && sx > 0.001f && sy > 0.001f && sz > 0.001f)
                {
                    scale = new Vector3(sx, sy, sz);
                }
                // This is checked only after the line has been read, so a line past the limit that
                // is also unreadable counts once, not twice.
                if (design.Parts.Count >= MaxParts)
                {
                    design.BadLines++;
                    continue;
                }
                design.Parts.Add(new Part
                {
                    Prefab = parts[0].Trim(),
                    Position = new Vector3(x, y, z),
                    Rotation = rotation,
                    Scale = scale,
                    Category = parts[1].Trim(),
                });
            }
        }

        /// <summary>The same reader the building path uses, on any text.</summary>
        internal static List<Part> ParseParts(string text, out int badLines)
        {
            // This is a throwaway design, so parsing here never touches the cached one.
            Design scratch = new Design();
            Parse(text ?? "", scratch);
            badLines = scratch.BadLines;
            return scratch.Parts;
        }

        private static bool Number(string text, out float value)
        {
            // NaN and infinities are rejected, because float.TryParse accepts them as valid
            // numbers.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                   !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>A blueprint as read, and its geometry once it has been measured in a scene.</summary>
        private sealed class Design
        {
            public string Name;
            public string Source;
            public DateTime Stamp;
            public int BadLines;
            public ZNetScene MeasuredIn;
            public readonly List<Part> Parts = new List<Part>();
            public string Summary = "";
            public bool Usable;
            public float Bottom;
            public float Top;
            public Vector2 Axis;
            public bool HasEngine;
            public Bounds Engine;
            public int Missing;

            public float EngineHeight { get { return HasEngine ? Engine.size.y : 0f; } }
            public float NaturalLength { get { return Top - Bottom + EngineHeight; } }
        }

        internal struct Part
        {
            public string Prefab;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
            public string Category;
        }

        private static readonly Dictionary<string, Bounds> s_bounds = new Dictionary<string, Bounds>();
        private static readonly HashSet<string> s_noBounds = new HashSet<string>();
        private static ZNetScene s_boundsOf;

        private static void Measure(Design design, ZNetScene scene)
        {
            design.MeasuredIn = scene;
            design.Usable = false;
            design.Missing = 0;
            BoundsOf(scene);

            int count = design.Parts.Count;
            float[] pieceBottom = new float[count];
            Vector4[] pieceXZ = new Vector4[count];
            bool[] counted = new bool[count];
            float bottom = float.PositiveInfinity;
            float top = float.NegativeInfinity;
            Dictionary<string, int> kinds = new Dictionary<string, int>();
            for (int index = 0; index < count; index++)
            {
                Part part = design.Parts[index];
                Bounds box;
                if (!TryBounds(scene, part.Prefab, out box))
                {
                    design.Missing++;
                    continue;
                }
                int seen;
                // This counts each kind of prefab for the summary. Only pieces the game knows are
                // counted.
                kinds[part.Prefab] = kinds.TryGetValue(part.Prefab, out seen) ? seen + 1 : 1;
                float low = float.PositiveInfinity;
                float high = float.NegativeInfinity;
                Vector4 flat = new Vector4(
                    float.PositiveInfinity, float.PositiveInfinity,
                    float.NegativeInfinity, float.NegativeInfinity);
                for (int corner = 0; corner < 8; corner++)
                {
                    // Rotate the piece's local corner and scale it into the design's world before measuring.
                    Vector3 point = part.Position + part.Rotation * Vector3.Scale(Corner(box, corner), part.Scale);
                    low = Mathf.Min(low, point.y);
                    high = Mathf.Max(high, point.y);
                    flat.x = Mathf.Min(flat.x, point.x);
                    flat.y = Mathf.Min(flat.y, point.z);
                    flat.z = Mathf.Max(flat.z, point.x);
                    flat.w = Mathf.Max(flat.w, point.z);
                }
                pieceBottom[index] = low;
                pieceXZ[index] = flat;
                counted[index] = true;
                bottom = Mathf.Min(bottom, low);
                top = Mathf.Max(top, high);
            }

            StringBuilder summary = new StringBuilder();
            foreach (KeyValuePair<string, int> kind in kinds)
            {
                if (summary.Length > 0) summary.Append(", ");
                summary.Append(kind.Value).Append(" x ").Append(kind.Key);
            }
            design.Summary = summary.Length > 0 ? summary.ToString() : "nothing the game knows";

            // Bottom is still infinite when no piece could be measured. The !(>) form also turns
            // away NaN and designs 0.2 m tall or less.
            if (float.IsInfinity(bottom) || !(top - bottom > 0.2f))
            {
                Problem("blueprint '" + design.Name + "' has nothing the game can show (" + design.Missing +
                    " of " + count + " pieces are not in this game): flying the built-in rocket");
                return;
            }

            Vector4 body = new Vector4(
                float.PositiveInfinity, float.PositiveInfinity,
                float.NegativeInfinity, float.NegativeInfinity);
            for (int index = 0; index < count; index++)
            {
                // Only pieces that start within 0.5 m of the lowest point count as the foot, so
                // the axis follows the base and not wider parts higher up. For example, with the
                // bottom at 0, a piece starting at 0.4 counts and one starting at 0.6 does not.
                if (!counted[index] || pieceBottom[index] > bottom + 0.5f) continue;
                body.x = Mathf.Min(body.x, pieceXZ[index].x);
                body.y = Mathf.Min(body.y, pieceXZ[index].y);
                body.z = Mathf.Max(body.z, pieceXZ[index].z);
                body.w = Mathf.Max(body.w, pieceXZ[index].w);
            }
            design.Bottom = bottom;
            design.Top = top;
            // The y of this Vector2 holds the world z centre of the foot, not a height.
            design.Axis = new Vector2((body.x + body.z) * 0.5f, (body.y + body.w) * 0.5f);

            // The engine is used only when the pyre has bounds and is over 0.2 m tall.
            design.HasEngine = TryBounds(scene, EnginePrefab, out design.Engine) && design.Engine.size.y > 0.2f;

            design.Usable = true;
            // The last problem is cleared so that the same message is logged again if it comes
            // back after this success.
            s_lastProblem = null;
            WeaponsOfMassDestructionPlugin.Log.LogInfo(
                "[Flight] blueprint rocket '" + design.Name + "' read: " + count + " pieces (" +
                design.Summary + ")" + (design.Missing > 0 ? ", " + design.Missing + " NOT in this game" : "") +
                (design.BadLines > 0 ? ", " + design.BadLines + " lines skipped" : "") +
                ", " + (top - bottom).ToString("F1", CultureInfo.InvariantCulture) + " m tall and " +
                (body.z - body.x).ToString("F1", CultureInfo.InvariantCulture) + " x " +
                (body.w - body.y).ToString("F1", CultureInfo.InvariantCulture) +
                " m at its foot, engine " + (design.HasEngine ? EnginePrefab + " (" + design.EngineHeight.ToString("F1", CultureInfo.InvariantCulture) + " m)" : "none (" + EnginePrefab + " not found)") +
                "; real length " + design.NaturalLength.ToString("F1", CultureInfo.InvariantCulture) +
                " m; file: " + design.Source);
        }

        // ------------------------------------------------------------------ bounds

        /// <summary>Forgets what was measured against another scene's prefabs.</summary>
        internal static void BoundsOf(ZNetScene scene)
        {
            // The caches are keyed by the scene instance. A new scene empties both the found and
            // the missing prefab sets.
            if (!ReferenceEquals(s_boundsOf, scene))
            {
                s_boundsOf = scene;
                s_bounds.Clear();
                s_noBounds.Clear();
            }
        }

        /// <summary>
        /// A prefab's bounds in its own root space, scaled by its root scale, from the bounds of
        /// its rendered meshes; WearNTear's worn, broken and wet models stand in the same place the
        /// new one does and are left out. Found and missing prefabs are both remembered.
        /// </summary>
        internal static bool TryBounds(ZNetScene scene, string prefabName, out Bounds bounds)
        {
            if (s_bounds.TryGetValue(prefabName, out bounds))
            {
                return true;
            }
            bounds = default(Bounds);
            // Prefabs known to have no bounds are remembered too, so a missing name is not looked
            // up again until the scene changes.
            if (s_noBounds.Contains(prefabName))
            {
                return false;
            }
            GameObject prefab = scene.GetPrefab(prefabName);
            bool any = false;
            if (prefab != null)
            {
                WearNTear wear = prefab.GetComponent<WearNTear>();
                Transform worn = wear != null && wear.m_worn != null ? wear.m_worn.transform : null;
                Transform broken = wear != null && wear.m_broken != null ? wear.m_broken.transform : null;
                Transform wet = wear != null && wear.m_wet != null ? wear.m_wet.transform : null;

                // This uses the inverse of the prefab root's whole transform, so the root's scale
                // is taken out here and put back by the Vector3.Scale below. The bounds then match
                // a copy whose root scale was set in Place.
                Matrix4x4 toRoot = prefab.transform.worldToLocalMatrix;
                Vector3 scale = prefab.transform.localScale;
                foreach (MeshFilter mesh in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    // A mesh with no renderer on its object is never drawn and is left out of the
                    // size.
                    if (mesh == null || mesh.sharedMesh == null || mesh.GetComponent<Renderer>() == null) continue;
                    Transform at = mesh.transform;
                    // Objects under the worn, broken or wet models are skipped, and so are the
                    // models' own roots.
                    if (Under(at, worn) || Under(at, broken) || Under(at, wet)) continue;
                    // Scaled by the prefab's own root scale, as a placed copy is.
                    Matrix4x4 fromHere = toRoot * at.localToWorldMatrix;
                    Bounds local = mesh.sharedMesh.bounds;
                    for (int corner = 0; corner < 8; corner++)
                    {
                        Vector3 point = Vector3.Scale(fromHere.MultiplyPoint3x4(Corner(local, corner)), scale);
                        if (!any)
                        {
                            // The first corner seeds the box. Starting from a default Bounds would
                            // pull the origin into every box.
                            bounds = new Bounds(point, Vector3.zero);
                            any = true;
                        }
                        else
                        {
                            bounds.Encapsulate(point);
                        }
                    }
                }
            }
            if (any)
            {
                s_bounds[prefabName] = bounds;
            }
            else
            {
                s_noBounds.Add(prefabName);
            }
            return any;
        }

        private static bool Under(Transform at, Transform ancestor)
        {
            return ancestor != null && (at == ancestor || at.IsChildOf(ancestor));
        }

        internal static Vector3 Corner(Bounds box, int corner)
        {
            // Bit 0 of the index picks x, bit 1 picks y and bit 2 picks z, low or high. For
            // example, 5 is (hi.x, lo.y, hi.z), and 0 to 7 cover all eight corners.
            Vector3 lo = box.min;
            Vector3 hi = box.max;
            return new Vector3(
                (corner & 1) == 0 ? lo.x : hi.x,
                (corner & 2) == 0 ? lo.y : hi.y,
                (corner & 4) == 0 ? lo.z : hi.z);
        }

        private static void Problem(string what)
        {
            // Only a message that differs from the last one is logged, so a problem repeated on
            // every call is written once.
            if (s_lastProblem == what) return;
            s_lastProblem = what;
            WeaponsOfMassDestructionPlugin.Log.LogWarning("[Flight] " + what);
        }
    }
}
