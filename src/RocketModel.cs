using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
 
namespace WeaponsOfMassDestruction
{
    /// <summary>The rocket the trolls fire: a body lathed from a meridian profile, with a bell
    /// for the exhaust and four fins, painted in code and dressed in a vanilla material.</summary>
    public sealed class RocketModel : MonoBehaviour
    {
        public const string NozzleName = "nozzle";
 
        /// <summary>Clamps a requested length to 0.5..50 m; a length that is not finite gives 6 m.</summary>
        public static float UsableLength(float length)
        {
            // Mathf.Clamp would pass NaN through, since every comparison with NaN is false, so
            // non-finite values are caught first.
            if (float.IsNaN(length) || float.IsInfinity(length)) return 6f;
            return Mathf.Clamp(length, 0.5f, 50f);
        }
        // Profile is (radius, height) over the unit body, build axis up.
        private const float BodyRadius = 0.075f;
        /// <summary>
        /// All sizes are fractions of the length: a 6 m rocket has a 0.45 m body radius, a head
        /// starting 4.2 m up and fins reaching 1.14 m out.
        /// </summary>
        private const float BellRadius = 0.08f;
        private const float ThroatRadius = 0.045f;
        private const float BodyBase = 0.10f;   // nozzle lip
        private const float NoseBase = 0.70f;   // head starts here
        private const float FinSpan = 0.19f;
        private const float FinHalfThickness = 0.006f;
        private const int Segments = 24;
 
        private static Material s_source;
        /// <summary>
        /// Set together with s_source; read only by the build log.
        /// </summary>
        private static string s_sourceInfo;
        /// <summary>
        /// Static, so the missing-material warning is logged once per run, not per rocket.
        /// </summary>
        private static bool s_warnedNoMaterial;
 
        private Mesh m_mesh;
        private Material m_material;
        private Texture2D m_paint;
        private Texture2D m_flatNormal;
 
        /// <summary>The nozzle: its position is where the flame starts, its forward is the thrust.</summary>
        public Transform Nozzle { get; private set; }
 
        /// <summary>The node the body's mesh hangs on.</summary>
        public Transform Visual { get; private set; }
 
        /// <summary>The rocket's length in metres.</summary>
        public float Length { get; private set; }
 
        /// <summary>False if the body could not be built (no vanilla material to paint it with).</summary>
        public bool HasBody { get; private set; }
 
        /// <summary>The flame look to fly with; null when there is none.</summary>
        public PlumeLook Flame { get; private set; }
 
        /// <summary>How far the nozzle sits above the flame look's origin; never negative.</summary>
        public float NozzleAbovePad { get; private set; }
 
        /// <summary>A borrowed head, or null when none was set.</summary>
        public Transform Head { get; private set; }
 
        /// <summary>The body the head was borrowed with; null with no Head.</summary>
        public Transform Body { get; private set; }
 
        /// <summary>The members of a stack, each a child of this model's Visual. Null for a single rocket.</summary>
        public RocketModel[] Members { get; private set; }
 
        public Quaternion HeadPosed { get; private set; } = Quaternion.identity;
        public Vector3 HeadAhead { get; private set; } = Vector3.forward;
        public Vector3 HeadUp { get; private set; } = Vector3.up;
 
        /// <summary>Sets the head, its body and its pose; ignored unless both are given.</summary>
        internal void UseHead(Transform head, Transform body, Vector3 aheadInHead, Vector3 upInHead)
        {
            // Both or nothing, so Head and Body are null together.
            if (head == null || body == null) return;
            Head = head;
            Body = body;
            // The head's local rotation at this call; later turns of the head don't change it.
            HeadPosed = head.localRotation;
            HeadAhead = aheadInHead;
            HeadUp = upInHead;
        }
 
        /// <summary>The plain rocket. If the body cannot be built, the rocket flies without one.</summary>
        public static RocketModel Create(float length)
        {
            length = UsableLength(length);
            RocketModel model = CreateEmpty(length);
            try
            {
                // A throw leaves HasBody false, and the model is still returned.
                model.BuildBody(model.Visual.gameObject, length);
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning(string.Format(
                    "[Flight] rocket body could not be built, flying without one: {0}", e));
            }
            return model;
        }
 
        /// <summary>The length the next rocket will have: a troll's own rocket first, then a
        /// named model, else the configured length.</summary>
        public static float PlannedLength()
        {
            // With no setting bound, 6 m, the same length UsableLength gives a non-finite request.
            float asked = Settings.RocketLength != null ? Settings.RocketLength.Value : 6f;
            float built;
            if (TrollRocket.TryPlannedLength(asked, out built)) return built;
            if (BlueprintRocket.TryPlannedLength(asked, out built)) return built;
 
            return UsableLength(asked);
        }
        public static float PlannedLength(float scale)
        {
            float built = PlannedLength();
            if (!BigNuke.IsBig(scale)) return built;
            // Capped at the 50 m limit: 6 m becomes 18 m, 20 m becomes 50 m.
            return Mathf.Min(built * 3f, 50f);
        }
 
        /// <summary>The round with everything the troll asked for on it.</summary>
        public static RocketModel CreateStyled(float length)
        {
            RocketModel styled = TrollRocket.TryCreate(length);                 // a troll's own rocket
            if (styled == null) styled = BlueprintRocket.TryCreate(length);     // else a named model
 
            return styled != null ? styled : Create(length);
        }
        /// <summary>The length of a stack built from the planned length.</summary>
        public static float PlannedStackLength()
        {
            return TrollStackRules.StackLength(PlannedLength());
        }
 
        /// <summary>Four rockets in formation under one shell, their nozzles at the shell's pad.
        /// The shell takes its flame and head from the first member.</summary>
        public static RocketModel CreateStack(float trollLength)
        {
            trollLength = UsableLength(trollLength);
            float size = TrollStackRules.Metre(trollLength);
 
            // The shell's Length is the stack's; its Visual gets no mesh and only carries the
            // members.
            RocketModel outer = CreateEmpty(TrollStackRules.StackLength(trollLength));
            outer.gameObject.name = "WMD_Stack";
            RocketModel[] members = new RocketModel[4];
            bool everyBody = true;
            for (int i = 0; i < members.Length; i++)
            {
                RocketModel m = CreateStyled(trollLength);
                float dx, dy, dz, roll;
                TrollStackRules.Formation(i, size, out dx, out dy, out dz, out roll);
                // False keeps local values, so the formation offsets apply in the shell's body
                // space.
                m.transform.SetParent(outer.Visual, false);
                m.transform.localPosition = new Vector3(dx, dy, dz);
                m.transform.localRotation = Quaternion.AngleAxis(roll, Vector3.forward);
                if (i > 0 && m.Head != null)
                {
                    // Only the first member keeps the plain face view name.
                    Transform bowl = m.Head.Find("WMD_FaceView");
                    if (bowl != null) bowl.name = "WMD_FaceView_" + i;
                }
 
                // The shell counts as built only when every member has a body.
                everyBody &= m.HasBody;
                members[i] = m;
            }
 
            outer.Members = members;
            RocketModel bottom = members[0];
            outer.UseFlame(bottom.Flame, members[1].NozzleAbovePad);
            if (bottom.Head != null) outer.UseHead(bottom.Head, bottom.Body, bottom.HeadAhead, bottom.HeadUp);
            if (everyBody) outer.MarkBuilt();
 
            return outer;
        }
 
        /// <summary>The shell every build shares, with no mesh on it: a nozzle and an empty body node.</summary>
        internal static RocketModel CreateEmpty(float length)
        {
            GameObject go = new GameObject("WMD_Rocket");
            RocketModel model = go.AddComponent<RocketModel>();
            model.Length = length;
 
            // Pivot at the nozzle, facing back along the build axis.
            GameObject nozzle = new GameObject(NozzleName);
            nozzle.transform.SetParent(go.transform, false);
            nozzle.transform.localPosition = Vector3.zero;
            // The nozzle sits at the bell mouth (height 0) and faces -Z, back along the axis the
            // lathe builds up.
            nozzle.transform.localRotation = Quaternion.LookRotation(Vector3.back, Vector3.up);
            model.Nozzle = nozzle.transform;
 
            GameObject body = new GameObject("body");
            body.transform.SetParent(go.transform, false);
            model.Visual = body.transform;
 
            return model;
        }
 
        internal void MarkBuilt()                       { HasBody = true; }
        internal void UseFlame(PlumeLook look, float nozzleAbovePad)
        {
            Flame = look;
            // NaN, infinite or non-positive heights become 0, which keeps NozzleAbovePad never
            // negative.
            NozzleAbovePad = FxLocal.IsFinite(nozzleAbovePad) && nozzleAbovePad > 0f ? nozzleAbovePad : 0f;
        }
        /// <summary>
        /// Mesh, material and textures are made per rocket and are not freed with the GameObject;
        /// the borrowed source material is not destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            DestroyOwned(m_mesh);
            DestroyOwned(m_material);
            DestroyOwned(m_paint);
            DestroyOwned(m_flatNormal);
        }
        private static void DestroyOwned(UnityEngine.Object owned) { if (owned != null) UnityEngine.Object.Destroy(owned); }
 
        private void BuildBody(GameObject visual, float length)
        {
            Material source = FindSourceMaterial();
            if (source == null)
            {
                if (!s_warnedNoMaterial)
                {
                    s_warnedNoMaterial = true;
                    WeaponsOfMassDestructionPlugin.Log.LogWarning(
                        "[Flight] no vanilla material found to paint the rocket with (tried " + string.Join(", ", SourcePrefabs) +
                        " and the local player): the rocket flies without a body.");
                }
                // Returns with HasBody false; after the first, these misses are not logged.
                return;
            }
 
            m_mesh = BuildMesh(length);
            m_paint = BuildPaint();
            m_flatNormal = BuildFlatNormal();
 
            // A copy, so painting it leaves the shared vanilla material untouched; the copy is
            // this rocket's to destroy.
            m_material = new Material(source) { name = "WMD_Rocket" };
            m_material.mainTexture = m_paint;
            // Resets any tiling the source carried; the paint's V must map 0..1 onto the unit
            // body.
            m_material.mainTextureScale = Vector2.one;
            m_material.mainTextureOffset = Vector2.zero;
            SetColor(m_material, "_Color", Color.white);
            SetColor(m_material, "_EmissionColor", Color.black);
            // Replaces the source's normal map, which would otherwise be laid over the rocket's
            // own UVs.
            if (m_material.HasProperty("_BumpMap")) m_material.SetTexture("_BumpMap", m_flatNormal);
            // Only the Standard shader gets metallic and glossiness set.
            if (source.shader != null && source.shader.name == "Standard")
            {
                SetFloat(m_material, "_Metallic", BodyBase);
                SetFloat(m_material, "_Glossiness", 0.3f);
            }
 
            visual.AddComponent<MeshFilter>().sharedMesh = m_mesh;
            MeshRenderer renderer = visual.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = m_material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = true;
 
            HasBody = true;
 
            Bounds bounds = m_mesh.bounds;
            WeaponsOfMassDestructionPlugin.Log.LogInfo(string.Format(
                CultureInfo.InvariantCulture,
                "[Flight] rocket built: {0:F1} m long, {1} vertices, {2} triangles, bounds {3:F2} x {4:F2} x {5:F2} m, material {6}",
                length, m_mesh.vertexCount, m_mesh.triangles.Length / 3,
                bounds.size.x, bounds.size.y, bounds.size.z, s_sourceInfo));
        }
 
        private static void SetColor(Material material, string property, Color color)
        {
            if (material.HasProperty(property)) material.SetColor(property, color);
        }
 
        private static void SetFloat(Material material, string property, float value)
        {
            if (material.HasProperty(property)) material.SetFloat(property, value);
        }
 
        /// <summary>The vanilla material the rocket is painted with. Null when none could be found.</summary>
        internal static Material BorrowedMaterial() { return FindSourceMaterial(); }
 
        /// <summary>Found once and kept. Prefabs are tried in order and a Standard material wins;
        /// else the first usable one, else one off the local player.</summary>
        private static Material FindSourceMaterial()
        {
            // Unity's == treats a destroyed material as null, so a source destroyed with its scene
            // sends the search round again.
            if (s_source != null) return s_source;
 
            Material fallback = null;
            string fallbackFrom = null;
 
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                foreach (string name in SourcePrefabs)
                {
                    GameObject prefab = scene.GetPrefab(name);
                    if (prefab == null) continue;
                    MeshRenderer[] renderers = prefab.GetComponentsInChildren<MeshRenderer>(true);
                    foreach (MeshRenderer mr in renderers)
                    {
                        foreach (Material m in mr.sharedMaterials)
                        {
                            if (!IsUsable(m)) continue;
                            // A Standard material returns at once, even after a fallback was kept
                            // from an earlier prefab; the fallback is the first usable material
                            // across all prefabs.
                            if (m.shader.name == "Standard") return Remember(m, name);
                            if (fallback == null) { fallback = m; fallbackFrom = name; }
                        }
                    }
                }
            }
 
            // Any prefab's material beats the player's.
            if (fallback != null) return Remember(fallback, fallbackFrom);
 
            // No scene or no prefab to borrow from: try the local player's own renderers.
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                foreach (Renderer renderer in player.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer) continue;
                    foreach (Material m in renderer.sharedMaterials)
                        if (IsUsable(m)) return Remember(m, "the local player (" + renderer.name + ")");
                }
            }
 
            // Nothing is cached on failure, so a later call searches again, for example once the
            // scene has loaded.
            return null;
        }
 
        private static Material Remember(Material material, string from)
        {
            s_source = material;
            s_sourceInfo = material.name + " (shader " + material.shader.name + ") from " + from;
            return material;
        }
 
        private static bool IsUsable(Material material)
        {
            // Needs _MainTex to take the paint; a queue below GeometryLast keeps transparent and
            // overlay materials out, and shaders named with "Particle" are refused.
            return material != null && material.shader != null && material.HasProperty("_MainTex") &&
                   material.renderQueue < (int)UnityEngine.Rendering.RenderQueue.GeometryLast &&
                   material.shader.name.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) < 0;
        }
 
        // ---- paint ---------------------------------------------------------------------------
        /// <summary>The body's paint: repeats round the axis, clamped along it.</summary>
        private static Texture2D BuildPaint()
        {
            // U repeats because it wraps round the axis; V is clamped so the nozzle and nose rows
            // don't blend into each other.
            Texture2D texture = new Texture2D(128, 256, TextureFormat.RGBA32, true)
            {
                name = "WMD_RocketPaint",
                wrapModeU = TextureWrapMode.Repeat,
                wrapModeV = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                anisoLevel = 4
            };
            texture.SetPixels32(PaintPixels(128, 256));
            // Builds the mipmaps, then drops the CPU copy; the pixels can't be read or changed
            // afterwards.
            texture.Apply(true, true);
            return texture;
        }
        /// <summary>Rows run 0 (nozzle) to 1 (nose): soot at the lip, iron for the bell, hull with
        /// dark bands, a yellow-and-soot stripe, hull, red, then dark for the head.</summary>
        private static Color32[] PaintPixels(int width, int height)
        {
            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                // Samples the row's centre: row 0 of 256 is t ≈ 0.002, the top row ≈ 0.998.
                float t = (y + 0.5f) / height;
                for (int x = 0; x < width; x++)
                {
                    Color32 color;
                    // The body's V is its height, so BodyBase 0.10 ends the iron and NoseBase 0.70
                    // starts the dark head. The other lathes pick V inside these bands: the bell
                    // at 0.04 and up is iron, the base disc at 0.11 is dark, and the lip ring and
                    // dome at 0.01 are soot.
                    if (t < 0.035f) color = Soot;
                    else if (t < BodyBase) color = Iron;
                    else if (t < 0.125f) color = Dark;
                    else if (t < 0.30f) color = (x * 4 / width) % 2 == 0 ? Hull : Dark;
                    else if (t < 0.47f) color = Hull;
                    else if (t < 0.48f) color = Dark;
                    else if (t < 0.57f) color = ((x + y) / 16) % 2 == 0 ? Yellow : Soot;
                    else if (t < 0.58f) color = Dark;
                    else if (t < 0.675f) color = Hull;
                    else if (t < NoseBase) color = Red;
                    else color = Dark;
                    pixels[y * width + x] = color;
                }
            }
            return pixels;
        }
 
        /// <summary>A tiny flat normal map, so the normal map slot is never left empty.</summary>
        private static Texture2D BuildFlatNormal()
        {
            Color32[] pixels = new Color32[16];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(128, 128, 255, 255);
            // The last argument makes the texture linear, so the normal values are not
            // colour-converted.
            Texture2D texture = new Texture2D(4, 4, TextureFormat.RGBA32, false, true)
            {
                name = "WMD_RocketFlatNormal"
            };
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return texture;
        }
 
        // ---- geometry ------------------------------------------------------------------------
        private static Mesh BuildMesh(float length)
        {
            MeshData data = BuildMeshData(length);
 
            Mesh mesh = new Mesh { name = "WMD_Rocket" };
            mesh.SetVertices(data.Vertices);
            mesh.SetNormals(data.Normals);
            mesh.SetTangents(data.Tangents);
            mesh.SetUVs(0, data.Uvs);
            mesh.SetTriangles(data.Triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
 
        private static MeshData BuildMeshData(float length)
        {
            MeshData data = new MeshData();
 
            // Body: cylinder, then the nose.
            List<Vector2> body = new List<Vector2>
            {
                new Vector2(BodyRadius, BodyBase),
                new Vector2(BodyRadius, 0.40f),
                new Vector2(BodyRadius, NoseBase)
            };
            // Nine rings close the nose: the radius shrinks by 1 - t^1.6 while the height climbs
            // from 0.70 to 1.00. At t = 0.5 that is about 0.050 at 0.85; at t = 1 the radius is 0,
            // a point tip.
            for (int i = 1; i <= 9; i++)
            {
                float t = i / 9f;
                body.Add(new Vector2(BodyRadius * (1f - Mathf.Pow(t, 1.6f)), NoseBase + 0.30f * t));
            }
            Lathe(data, length, body, point => point.y);
 
            // The body's base, closed down to the throat.
            Lathe(data, length, new List<Vector2> { new Vector2(ThroatRadius, BodyBase), new Vector2(BodyRadius, BodyBase) }, _ => 0.11f);
 
            // Bell: its own lathe, from the mouth up to the throat.
            Lathe(data, length, new List<Vector2>
            {
                new Vector2(BellRadius, 0f),
                new Vector2(0.066f, 0.035f),
                new Vector2(0.054f, 0.065f),
                new Vector2(0.047f, 0.085f),
                new Vector2(ThroatRadius, BodyBase)
            }, point => Mathf.Max(0.04f, point.y));
            // The bell's rim: a flat ring at height 0 from 0.074 to the bell radius, facing down.
            Lathe(data, length, new List<Vector2> { new Vector2(0.074f, 0f), new Vector2(BellRadius, 0f) }, _ => 0.01f);
 
            // Inside the bell: a dome from the mouth up to the throat.
            Lathe(data, length, new List<Vector2> { new Vector2(0f, BodyRadius), new Vector2(0.03f, 0.068f), new Vector2(0.055f, ThroatRadius), new Vector2(0.074f, 0f) }, _ => 0.01f);
 
            // Four fins, each with its own faces and edges.
            for (int i = 0; i < 4; i++)
                Fin(data, length, (45f + 90f * i) * Mathf.Deg2Rad);
 
            return data;
        }
 
        /// <summary>Revolves a profile (x = radius, y = height, build axis up) around +Z.</summary>
        private static void Lathe(MeshData data, float length, List<Vector2> profile, Func<Vector2, float> textureV)
        {
            int first = data.Vertices.Count;
            // One vertex more than Segments per ring: the seam is doubled, so U runs 0 to 1 (s =
            // 24 lands where s = 0 does) and the paint wraps without a backwards UV span.
            int ring = Segments + 1;
            for (int r = 0; r < profile.Count; r++)
            {
                // Central difference between neighbours, one-sided at the ends; two equal
                // neighbouring points give a zero tangent and so a zero normal.
                Vector2 before = profile[Mathf.Max(r - 1, 0)];
                Vector2 after = profile[Mathf.Min(r + 1, profile.Count - 1)];
                Vector2 tangent = (after - before).normalized;
                // The normal is the profile tangent turned a quarter to its right, so point order
                // sets the facing: climbing (0,1) gives a purely outward normal, running outward
                // along a flat step (1,0) gives straight down, and a reversed profile faces
                // inward.
                float sin = tangent.y;  // radial component of the profile's outward normal
                float cos = -tangent.x; // axial component
                float v = textureV(profile[r]);
                for (int s = 0; s < ring; s++)
                {
                    float angle = 2f * Mathf.PI * s / Segments;
                    float cosA = Mathf.Cos(angle), sinA = Mathf.Sin(angle);
                    data.Add(new Vector3(profile[r].x * cosA, profile[r].x * sinA, profile[r].y) * length,
                             new Vector3(sin * cosA, sin * sinA, cos),
                             new Vector3(-sinA, cosA, 0f),
                             new Vector2((float)s / Segments, v));
                }
            }
            for (int r = 0; r < profile.Count - 1; r++)
                for (int s = 0; s < Segments; s++)
                {
                    // With 24 segments a ring holds 25 vertices, so ring r = 1, segment 0 starts
                    // at first + 25.
                    int p = first + r * ring + s;
                    data.Quad(p, p + 1, p + ring + 1, p + ring);
                }
        }
 
        /// <summary>One fin at an angle round the axis: a quadrilateral plate that runs from the
        /// hull down past the bell, spanning out to FinSpan, with its own faces and edges.</summary>
        private static void Fin(MeshData data, float length, float angle)
        {
            Vector3 radial = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
            Vector3 side = new Vector3(-radial.y, radial.x, 0f);
            Func<Vector2, float, Vector3> point = (at, offset) =>
                (radial * at.x + Vector3.forward * at.y + side * offset) * length;
 
            // The root lies inside BodyRadius (0.075), so along the hull it sinks into the body
            // and leaves no gap.
            float radius0 = 0.068f;
            Vector2[] outline =
            {
                new Vector2(radius0, 0.34f),
                new Vector2(FinSpan, 0.13f),
                new Vector2(FinSpan, 0.0f),
                new Vector2(radius0, BellRadius)
            };
 
            // Both faces.
            Vector3 normalTop = Vector3.forward;
            // Every fin vertex takes one UV; 0.86 lies above NoseBase, so fins sample the dark
            // head colour.
            Vector2 uv = new Vector2(0.5f, DarkV);
            // Used only to turn each edge normal away from the fin.
            Vector2 centre = new Vector2(
                (outline[0].x + outline[1].x + outline[2].x + outline[3].x) * 0.25f,
                (outline[0].y + outline[1].y + outline[2].y + outline[3].y) * 0.25f);
            // Each face gets its own vertices so its normals stay sharp; Triangle sets the winding
            // from them, so one outline order serves both sides.
            foreach (float sign in new[] { 1f, -1f })
            {
                int o = data.Vertices.Count;
                foreach (Vector2 v in outline)
                    data.Add(point(v, sign * FinHalfThickness), side * sign, normalTop, uv);
                data.Quad(o, o + 1, o + 2, o + 3);
            }
            // Edges.
            for (int i = 0; i < 3; i++)
            {
                Vector2 a = outline[i], b = outline[i + 1];
                Vector2 edge = (b - a).normalized;
                Vector2 out2 = new Vector2(edge.y, -edge.x);
                // The outline is convex, so a normal pointing away from the centre points out of
                // the fin.
                if (Vector2.Dot(out2, ((a + b) * 0.5f) - centre) < 0f) out2 = -out2;
                Vector3 edgeNormal = radial * out2.x + Vector3.forward * out2.y;
                int o = data.Vertices.Count;
                data.Add(point(a, FinHalfThickness), edgeNormal, side, uv);
                data.Add(point(b, FinHalfThickness), edgeNormal, side, uv);
                data.Add(point(b, -FinHalfThickness), edgeNormal, side, uv);
                data.Add(point(a, -FinHalfThickness), edgeNormal, side, uv);
                data.Quad(o, o + 1, o + 2, o + 3);
            }
        }
 
        private sealed class MeshData
        {
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<Vector3> Normals = new List<Vector3>();
            public readonly List<Vector4> Tangents = new List<Vector4>();
            public readonly List<Vector2> Uvs = new List<Vector2>();
            public readonly List<int> Triangles = new List<int>();
 
            public int Add(Vector3 position, Vector3 normal, Vector3 tangent, Vector2 uv)
            {
                Vertices.Add(position);
                Normals.Add(normal);
                // W = 1 is the bitangent sign for every vertex.
                Tangents.Add(new Vector4(tangent.x, tangent.y, tangent.z, 1f));
                Uvs.Add(uv);
                return Vertices.Count - 1;
            }
 
            public void Triangle(int a, int b, int c)
            {
                // Wind to the face the normals already point at, so the drawn side is always
                // the outward one.
                Vector3 n = Vector3.Cross(Vertices[b] - Vertices[a], Vertices[c] - Vertices[a]);
                // Drops zero-area triangles, such as those fanning into a ring of radius 0 at the
                // nose tip or the dome's apex, where every vertex of the ring sits on one point.
                if (n.sqrMagnitude < 1e-12f) return;
                if (Vector3.Dot(n, Normals[a] + Normals[b] + Normals[c]) < 0f)
                {
                    int swap = b; b = c; c = swap;
                }
                Triangles.Add(a);
                Triangles.Add(b);
                Triangles.Add(c);
            }
 
            public void Quad(int a, int b, int c, int d)
            {
                Triangle(a, b, c);
                Triangle(a, c, d);
            }
        }
 
        // Vanilla prefabs to borrow a material from, in order.
        private static readonly string[] SourcePrefabs =
        {
            "BombSiege", "StaffFireball", "BlackMetal", "projectile_meteor", "Cart", "Catapult"
        };
 
        private static readonly Color32 Hull = new Color32(224, 220, 206, 255);
        private static readonly Color32 Dark = new Color32(44, 44, 49, 255);
        private static readonly Color32 Soot = new Color32(30, 29, 29, 255);
        private static readonly Color32 Iron = new Color32(70, 68, 66, 255);
        private static readonly Color32 Red = new Color32(168, 34, 26, 255);
        private static readonly Color32 Yellow = new Color32(236, 184, 22, 255);
        /// <summary>
        /// Must stay at or above NoseBase (0.70) to land in the paint's dark head band.
        /// </summary>
        private const float DarkV = 0.86f;
    }
}
