/*
 * Stands a blueprint-built wall up on this peer as a picture near a blast: it rises before the
 * blast and sinks after the shock wave has passed. Load reads and caches the chosen blueprint, and
 * MeasureDesign works out its long axis, width, depth, height and lean. Ready joins the two,
 * measuring again whenever the ZNetScene or the loaded Design changes. Measure reports that size,
 * or a fallback, for what an order shelters, while Begin copies the pieces under an anchor and
 * hands the timing to BlastShieldPicture, which moves the anchor each frame and destroys it when
 * done.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    // ---- the blast shield ---------------------------------------------------
    // A blueprint picked for it is stood up between the drop and whatever it
    // shelters, turned to face the drop. Its size is read from the blueprint.

    internal static class BlastShield
    {
        internal const float Ahead = 4f;

        // Below this the bend is too small to count.
        private const float BentFrom = 0.05f;
        /// <summary>
        /// Seconds the shield takes to come out of the ground, counted from the order's start time.
        /// </summary>
        private const float RiseSeconds = 2.2f;
        private const float SinkSeconds = 3.5f;
        /// <summary>
        /// Seconds the shield keeps standing after the shock wave reaches the shelter, before it
        /// starts to sink.
        /// </summary>
        private const float StandsAfterWave = 10f;
        /// <summary>
        /// Real seconds, not network seconds: a picture older than this is destroyed whatever the
        /// network clock says.
        /// </summary>
        internal const float MaxLife = 300f;
        /// <summary>
        /// Pieces past this count are cut off in Load and counted as bad lines.
        /// </summary>
        private const int MaxParts = 600;
        /// <summary>
        /// The shield's base may drop at most this far below the order's spot to reach lower ground
        /// under its ends.
        /// </summary>
        private const float MostSunk = 3f;
        /// <summary>
        /// Used when no usable blueprint can be measured, so the shield is taken as 12 m wide and 1
        /// m deep.
        /// </summary>
        private const float FallbackHalfWidth = 6f;
        private const float FallbackDepth = 1f;
        private const string BuiltInName = "WeaponsOfMassDestruction.default_shield.blueprint";
        private const string DefaultFile = "wmd_shield";
        private const string Extension = ".blueprint";

        /// <summary>
        /// Cached design, reused while the blueprint's name, source and file stamp stay the same.
        /// </summary>
        private static Design s_design;
        /// <summary>
        /// Last warning logged, so the same problem is not logged twice in a row; cleared once a
        /// design measures as usable.
        /// </summary>
        private static string s_lastProblem;

        /// <summary>
        /// Gives the size of the shield for what the order shelters; the half width is capped at 40
        /// m even for a wider blueprint.
        /// </summary>
        internal static void Measure(out float halfWidth, out float depth, out string note)
        {
            try {
                Design design = Ready();
                if (design != null) {
                    halfWidth = Mathf.Min(design.HalfWidth, 40f);
                    depth = design.Depth;
                    note = Text($"'{design.Name}' ({design.Parts.Count} pieces, {design.HalfWidth * 2f:F1} m wide, {design.Depth:F1} m deep, {design.Height:F1} m tall; {design.Source})");
                    return;
                }
            }
            catch (Exception e) {
                Problem("the blast shield could not be measured (" + e.GetType().Name + ": " + e.Message + ")");
            }
            // Reached when there is no usable design or measuring threw.
            halfWidth = FallbackHalfWidth; depth = FallbackDepth;
            note = Text($"not measured here: taken as {FallbackHalfWidth * 2f:F0} m wide");
        }

        /// <summary>
        /// Builds the picture for one order on this peer. Every failure only logs and returns, so
        /// the shelter itself never depends on the picture.
        /// </summary>
        internal static void Begin(LaunchOrder order)
        {
            try {
                // Written as !(x > 0) so a NaN half width also stops here; dedicated servers show
                // nothing.
                if (!(order.ShieldHalfWidth > 0f) || !order.Shelter.Exists) return;
                ZNet net = ZNet.instance;
                ZNetScene scene = ZNetScene.instance;
                if (net == null || scene == null || net.IsDedicated()) return;
                double now = RocketFlight.NetSeconds(net);
                Shelter shelter = order.Shelter;
                float blastSpeed = Settings.ShockSpeed != null ? Mathf.Max(1f, Settings.ShockSpeed.Value) : ShockFront.DefaultSpeed;
                // The shield stands until the shock wave has reached the shelter's distance, plus
                // StandsAfterWave. With impact at 100 s and a wave arrival of 4 s, sinkAt is 114 s
                // and the shield is gone at 117.5 s.
                double sinkAt = order.ImpactTime + ShockFront.Arrival((float)shelter.Distance, order.BlastRadius, blastSpeed) + StandsAfterWave;
                // Skip orders whose picture would already have sunk, or that start more than 30 s
                // from now.
                if (now > sinkAt + SinkSeconds || order.StartTime - now > 30.0) return;

                Design design = Ready();
                if (design == null) {
                    WeaponsOfMassDestructionPlugin.Log.LogWarning("[Shield] no picture of the blast shield on this peer (" + (s_lastProblem ?? "its build could not be read") + "). What it shelters is not affected.");
                    return;
                }

                // The shield is turned to face opposite the shelter's axis.
                Vector3 spotward = new Vector3((float)-shelter.AxisX, 0f, (float)-shelter.AxisZ);
                float turn = Settings.ShieldTurn != null ? Settings.ShieldTurn.Value : 0f;
                Vector3 builtForward = new Vector3(design.Across.x, 0f, design.Across.y);
                // The built side is at right angles to the blueprint's long axis; flipping it when
                // the bulge is negative makes it always point toward the side its pieces lean to.
                Vector3 builtSide = new Vector3(-builtForward.z, 0f, builtForward.x);
                if (design.Bulge <= -BentFrom) builtSide = -builtSide;
                // Read right to left: the inverse look rotation brings the built side onto
                // forward, the configured turn spins it about the vertical, and the first look
                // rotation points forward along spotward.
                Quaternion turned = Quaternion.LookRotation(spotward, Vector3.up) * Quaternion.AngleAxis(turn, Vector3.up)
                                    * Quaternion.Inverse(Quaternion.LookRotation(builtSide, Vector3.up));

                Vector3 at = order.ShieldAt;
                // Its ends rest on the ground.
                Vector3 end = turned * builtForward;
                float floor = at.y;
                for (int side = -1; side <= 1; side += 2) {
                    string seen;
                    Vector3 point = Targeting.Ground(at + end * (side * design.HalfWidth), out seen);
                    // Ends whose ground is unknown or not finite are ignored, and only ground
                    // lower than the spot can pull the base down.
                    if (seen != "unknown" && FxLocal.IsFinite(point.y) && point.y < floor) floor = point.y;
                }
                // Example: the spot is at 10 m and the ends find ground at 8.5 m and 12 m, so the
                // base goes to 8.5 m. Ground at 5 m would be held to 7 m by MostSunk.
                at.y = Mathf.Max(floor, order.ShieldAt.y - MostSunk);

                GameObject anchor = new GameObject("WMD_BlastShield");
                anchor.transform.SetPositionAndRotation(at, turned);
                GameObject build = new GameObject("WMD_ShieldBuild");
                // Kept inactive while pieces are added, and activated only after the picture has
                // moved it fully underground.
                build.SetActive(false);
                build.transform.SetParent(anchor.transform, false);
                // Shifts the blueprint so the centre of its box sits on the anchor and its lowest
                // corner is at the anchor's height.
                build.transform.localPosition = -new Vector3(design.Middle.x, design.Bottom, design.Middle.y);

                int raised = 0, failed = 0;
                for (int i = 0; i < design.Parts.Count; i++) {
                    BlueprintRocket.Part part = design.Parts[i];
                    if (BlueprintRocket.Place(scene, build.transform, part.Prefab, part.Position, part.Rotation, part.Scale)) raised++;
                    else failed++;
                }
                if (raised == 0) {
                    UnityEngine.Object.Destroy(anchor);
                    WeaponsOfMassDestructionPlugin.Log.LogWarning("[Shield] none of the blast shield's " + design.Parts.Count + " pieces could be copied: no picture of it on this peer. What it shelters is not affected.");
                    return;
                }

                // The rise starts at the order's start time.
                anchor.AddComponent<BlastShieldPicture>().Set(build, at, design.Height, order.StartTime, sinkAt, RiseSeconds, SinkSeconds);
                FxLocal.Activate(build);
                WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Shield] blast shield '{design.Name}' at {FxLocal.Vec(at)}, {shelter.Distance:F0} m from ground zero: {raised} of {design.Parts.Count} pieces") + (failed > 0 ? ", " + failed + " FAILED" : "") + Text($", {design.HalfWidth * 2f:F1} m wide, {design.Depth:F1} m deep and {design.Height:F1} m tall (the order shelters {order.ShieldHalfWidth * 2f:F1} m), turned {turn:F0} deg; it rises over {RiseSeconds:F1} s, stands until {sinkAt - order.ImpactTime:F1} s after the flash and sinks over {SinkSeconds:F1} s; file: {design.Source}"));
            }
            catch (Exception e) {
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Shield] the blast shield could not be shown on this peer (" + e.GetType().Name + ": " + e.Message + "). What it shelters is not affected.");
            }
        }

        /// <summary>
        /// Returns the loaded design only after it has been measured in the current scene and found
        /// usable; otherwise it returns null.
        /// </summary>
        private static Design Ready()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return null;
            Design design = Load();
            if (design == null) return null;
            // A new scene instance may know different prefabs, so bounds are measured again.
            if (!ReferenceEquals(design.MeasuredIn, scene)) MeasureDesign(design, scene);
            return design.Usable ? design : null;
        }

        private static Design Load()
        {
            string name = Settings.ShieldBlueprint != null ? Settings.ShieldBlueprint.Value : "";
            // Only the file name is kept, trimmed and without the extension; an empty name falls
            // back to DefaultFile.
            name = Path.GetFileName((name ?? "").Trim());
            if (name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - Extension.Length);
            if (name.Length == 0) name = DefaultFile;

            DateTime stamp;
            string file = BlueprintRocket.FindFile(name, out stamp);
            string source = file != null ? file : "built into the plugin";
            // The file stamp is part of the cache key, so an edited file on disk is read again.
            if (s_design != null && s_design.Name == name && s_design.Source == source && s_design.Stamp == stamp) return s_design;

            // With no file found, the text built into the plugin is read instead.
            string text = file != null ? File.ReadAllText(file) : BlueprintRocket.ReadBuiltIn(BuiltInName);
            if (text == null) {
                Problem("no blueprint '" + name + ".blueprint' in PlanBuild and none built in");
                return null;
            }
            int bad;
            List<BlueprintRocket.Part> parts = BlueprintRocket.ParseParts(text, out bad);
            if (parts.Count > MaxParts) { bad += parts.Count - MaxParts; parts.RemoveRange(MaxParts, parts.Count - MaxParts); }

            Design design = new Design { Name = name, Source = source, Stamp = stamp, Parts = parts, BadLines = bad };
            // Cached even when empty, so an empty blueprint is not read again; measuring it then
            // reports the problem and leaves it unusable.
            s_design = design;
            if (parts.Count == 0) Problem("blueprint '" + name + "' (" + source + ") holds no pieces");
            return design;
        }

        /// <summary>
        /// Each piece's prefab bounds give eight corners in blueprint space, and all the sizes are
        /// taken from that cloud of corners. Pieces the scene does not know are counted as missing.
        /// </summary>
        private static void MeasureDesign(Design design, ZNetScene scene)
        {
            design.MeasuredIn = scene;
            design.Usable = false;
            design.Missing = 0;
            BlueprintRocket.BoundsOf(scene);

            List<Vector3> corners = new List<Vector3>(design.Parts.Count * 8);
            Dictionary<string, int> summary = new Dictionary<string, int>();
            for (int i = 0; i < design.Parts.Count; i++) {
                BlueprintRocket.Part part = design.Parts[i];
                Bounds bounds;
                if (!BlueprintRocket.TryBounds(scene, part.Prefab, out bounds)) { design.Missing++; continue; }
                int were; summary[part.Prefab] = summary.TryGetValue(part.Prefab, out were) ? were + 1 : 1;
                for (int c = 0; c < 8; c++) corners.Add(part.Position + part.Rotation * Vector3.Scale(BlueprintRocket.Corner(bounds, c), part.Scale));
            }
            List<string> train = new List<string>();
            foreach (KeyValuePair<string, int> one in summary) train.Add(one.Value + " x " + one.Key);
            design.Summary = train.Count > 0 ? string.Join(", ", train.ToArray()) : "nothing the game knows";
            // With no known pieces the design stays unusable, since Usable was cleared above.
            if (corners.Count == 0) {
                Problem("blueprint '" + design.Name + "' has nothing the game can show (" + design.Missing + " of " + design.Parts.Count + " pieces are not in this game)");
                return;
            }

            // The mean of the corners' x and z gives the middle; their y values give the bottom
            // and top.
            double middleX = 0.0, middleY = 0.0;
            float lowest = float.PositiveInfinity, highest = float.NegativeInfinity;
            for (int i = 0; i < corners.Count; i++) { middleX += corners[i].x; middleY += corners[i].z; lowest = Mathf.Min(lowest, corners[i].y); highest = Mathf.Max(highest, corners[i].y); }
            middleX /= corners.Count; middleY /= corners.Count;

            double xx = 0.0, xy = 0.0, yy = 0.0;
            for (int i = 0; i < corners.Count; i++) {
                double x = corners[i].x - middleX, y = corners[i].z - middleY;
                xx += x * x; xy += x * y; yy += y * y;
            }
            // Angle of the long axis from the spread of the corners. Example: corners along the
            // line x = z give xx = yy and xy > 0, so atan2 gives 90 deg and turn is 45 deg, making
            // across (0.707, 0.707).
            double turn = 0.5 * Math.Atan2(2.0 * xy, xx - yy);
            Vector2 across = new Vector2((float)Math.Cos(turn), (float)Math.Sin(turn));
            Vector2 side = new Vector2(-across.y, across.x);

            // Box of the corners in the turned frame: along the long axis and across it.
            float along0 = float.PositiveInfinity, along1 = float.NegativeInfinity, across0 = float.PositiveInfinity, across1 = float.NegativeInfinity;
            for (int i = 0; i < corners.Count; i++) {
                float x = corners[i].x * across.x + corners[i].z * across.y, y = corners[i].x * side.x + corners[i].z * side.y;
                along0 = Mathf.Min(along0, x); along1 = Mathf.Max(along1, x); across0 = Mathf.Min(across0, y); across1 = Mathf.Max(across1, y);
            }
            float lineAlong = 0.5f * (along0 + along1), lineAcross = 0.5f * (across0 + across1);
            // How far the mean of the corners lies from the middle of the box across the long
            // axis. A straight wall gives about zero; a U shape gives a larger value, with the
            // sign showing which side the pieces lean to.
            design.Bulge = (float)(middleX * side.x + middleY * side.y) - lineAcross;
            design.Across = across;
            design.Middle = across * lineAlong + side * lineAcross;
            design.HalfWidth = 0.5f * (along1 - along0);
            design.Depth = across1 - across0;
            design.Bottom = lowest; design.Top = highest;

            // Written with negations so NaN sizes also count as too small. The shield must be at
            // least 1 m wide and more than 0.2 m tall.
            if (!(design.HalfWidth >= 0.5f) || !(design.Height > 0.2f)) {
                Problem("blueprint '" + design.Name + "' is too small to be a shield (" + FxLocal.Num(design.HalfWidth * 2f, 1) + " m wide, " + FxLocal.Num(design.Height, 1) + " m tall)");
                return;
            }
            design.Usable = true;
            s_lastProblem = null;
            WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Shield] blast shield '{design.Name}' read: {design.Parts.Count} pieces ({design.Summary})") + (design.Missing > 0 ? ", " + design.Missing + " NOT in this game" : "") + (design.BadLines > 0 ? ", " + design.BadLines + " lines skipped" : "") + Text($", {design.HalfWidth * 2f:F1} m wide, {design.Depth:F1} m deep, {design.Height:F1} m tall") + (Mathf.Abs(design.Bulge) >= BentFrom ? Text($", bent like a U (its pieces {Mathf.Abs(design.Bulge):F2} m to one side of its middle): its open side is put toward whoever fires") : ", straight") + "; file: " + design.Source);
        }

        /// <summary>
        /// Warns once for each new problem; callers then fall back to the plain wall's size.
        /// </summary>
        private static void Problem(string what)
        {
            if (s_lastProblem == what) return;
            s_lastProblem = what;
            WeaponsOfMassDestructionPlugin.Log.LogWarning("[Shield] " + what + ": the plain wall's size is used for what it shelters.");
        }

        /// <summary>
        /// Formats with the invariant culture, so numbers always use a decimal point whatever the
        /// machine's locale.
        /// </summary>
        private static string Text(FormattableString text)
        {
            return text.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A blueprint and its measurements. Middle, Across and Bulge are in blueprint space, where
        /// x and z map to the Vector2's x and y.
        /// </summary>
        internal sealed class Design
        {
            public string Name, Source;
            public DateTime Stamp;
            public List<BlueprintRocket.Part> Parts;
            public int BadLines, Missing;
            public ZNetScene MeasuredIn;
            public bool Usable;
            public Vector2 Middle;
            public Vector2 Across;
            public float HalfWidth, Depth, Bottom, Top, Bulge;
            public string Summary = "";

            public float Height { get { return Top - Bottom; } }
        }
    }

    public sealed class BlastShieldPicture : MonoBehaviour
    {
        private GameObject m_build;
        private Vector3 m_at;
        private float m_height, m_rise, m_sink, m_madeAt;
        private double m_riseAt, m_sinkAt;
        private bool m_broke, m_sank, m_failed;

        /// <summary>
        /// Stores the timing and puts the shield fully underground at once. Height and durations
        /// are held to small minimums, so the divisions in Update stay finite.
        /// </summary>
        internal void Set(GameObject build, Vector3 at, float height, double riseAt, double sinkAt, float riseSeconds, float sinkSeconds)
        {
            m_build = build; m_at = at; m_height = Mathf.Max(0.5f, height); m_riseAt = riseAt; m_sinkAt = sinkAt; m_rise = Mathf.Max(0.1f, riseSeconds); m_sink = Mathf.Max(0.1f, sinkSeconds);
            m_madeAt = Time.realtimeSinceStartup;
            Place(0f);
        }

        private void Update()
        {
            if (m_failed) return;
            try {
                ZNet net = ZNet.instance;
                // Removes itself once the network or scene is gone, or once MaxLife real seconds
                // have passed.
                if (net == null || ZNetScene.instance == null || Time.realtimeSinceStartup - m_madeAt > BlastShield.MaxLife) { UnityEngine.Object.Destroy(gameObject); return; }
                double now = RocketFlight.NetSeconds(net);
                if (now >= m_sinkAt + m_sink) { UnityEngine.Object.Destroy(gameObject); return; }
                float up;
                string were, saw;
                if (now < m_sinkAt) {
                    // Before riseAt this clamps to 0, so the shield waits underground; the ground
                    // burst fires once, at the first frame at or after riseAt.
                    up = Mathf.Clamp01((float)((now - m_riseAt) / m_rise));
                    if (!m_broke && now >= m_riseAt) { m_broke = true; RocketFlight.GroundBurst(m_at, m_height, out were, out saw); }
                }
                else {
                    up = 1f - Mathf.Clamp01((float)((now - m_sinkAt) / m_sink));
                    // Fires once, at the first frame of sinking. The two out arguments are passed
                    // in the other order than for the rise.
                    if (!m_sank) { m_sank = true; RocketFlight.GroundBurst(m_at, m_height, out saw, out were); }
                }
                // Smoothstep: 3u² − 2u³ eases the start and end. For example, u = 0.5 stays 0.5
                // and u = 0.25 becomes about 0.16.
                Place(up * up * (3f - 2f * up));
            }
            catch (Exception e) {
                m_failed = true;
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Shield] the blast shield's picture failed and was removed (" + e.GetType().Name + ": " + e.Message + ").");
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        private void Place(float up)
        {
            // At up = 0 the anchor sits height plus 0.3 m below its spot, so the top of the shield
            // is 0.3 m underground.
            transform.position = m_at + Vector3.down * ((1f - up) * (m_height + 0.3f));
        }
    }
}
