using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// The rocket's hull, built from geometry at runtime.
    ///
    /// The structure is a surface of revolution about the thrust axis (local +Z):
    /// bell, throat, boat-tail into the nozzle block, cylinder and nose cone,
    /// with four flat fins at 45, 135, 225 and 315 degrees. It is painted with a
    /// generated texture on a clone of a vanilla material.
    /// </summary>
    public sealed class RocketModel : MonoBehaviour
    {
        /// <summary>Child of the rocket root where the thrust is born; every particle system lives here.</summary>
        public const string NozzleName = "nozzle";

        // All sizes are fractions of the total length.
        private const float BodyRadius = 0.075f;
        private const float BellRadius = 0.080f;
        private const float ThroatRadius = 0.045f;
        private const float BodyBase = 0.100f;   // the hull ends here and the nozzle block begins
        private const float NoseBase = 0.700f;   // the nose cone begins here and runs to the apex
        private const float FinSpan = 0.19f;      // tip radius
        private const float FinHalfThickness = 0.006f;
        private const int Segments = 24;

        private static readonly string[] SourcePrefabs = { "BombSiege", "StaffFireball", "BlackMetal", "projectile_meteor", "Cart", "Catapult" };

        // Paint colours.
        private static readonly Color32 Hull = new Color32(224, 220, 206, 255);
        private static readonly Color32 Dark = new Color32(44, 44, 49, 255);
        private static readonly Color32 Soot = new Color32(30, 29, 29, 255);
        private static readonly Color32 Iron = new Color32(70, 68, 66, 255);
        private static readonly Color32 Red = new Color32(168, 34, 26, 255);
        private static readonly Color32 Yellow = new Color32(236, 184, 22, 255);
        // V coordinate of the fins in the paint: the dark nose band.
        private const float DarkV = 0.86f;

        private static Material s_source;
        private static string s_sourceInfo;
        private static bool s_warnedNoMaterial;
        private Mesh m_mesh;
        private Material m_material;
        private Texture2D m_paint;
        private Texture2D m_flatNormal;

        /// <summary>The transform the engine systems share; children of the rocket.</summary>
        public Transform Nozzle { get; private set; }
        /// <summary>The body transform that carries the hull.</summary>
        public Transform Visual { get; private set; }
        /// <summary>The length the model was built for, in metres.</summary>
        public float Length { get; private set; }
        /// <summary>False while the model could not find a material to paint it with.</summary>
        public bool HasBody { get; private set; }
        /// <summary>The plume that goes with this hull.</summary>
        public PlumeLook Flame { get; private set; }
        /// <summary>Height of the flame origin over the ground at touchdown.</summary>
        public float NozzleAbovePad { get; private set; }
        /// <summary>On styled bodies: the seeker transform. Null on the plain body.</summary>
        public Transform Head { get; private set; }
        /// <summary>On styled bodies: the airframe the head is posed against. Null on the plain body.</summary>
        public Transform Body { get; private set; }
        /// <summary>The head's local rotation as it was posed.</summary>
        public Quaternion HeadPosed { get; private set; } = Quaternion.identity;
        /// <summary>The head's forward direction, in head space.</summary>
        public Vector3 HeadAhead { get; private set; } = Vector3.forward;
        /// <summary>The head's up direction, in head space.</summary>
        public Vector3 HeadUp { get; private set; } = Vector3.up;

        /// <summary>The length actually built for a requested length: clamped to 0.5 .. 50 m, 6 m for non-finite input.</summary>
        public static float UsableLength(float length)
        {
            // NaN passes Mathf.Max/Min unchanged, which would ride a NaN length into the flight; guard it here so every declared length is safe.
            if (float.IsNaN(length) || float.IsInfinity(length)) { return 6f; }
            return Mathf.Clamp(length, 0.5f, 50f);
        }

        /// <summary>
        /// Builds the plain rocket along local +Z over the thrust axis, nozzle at the origin.
        /// </summary>
        public static RocketModel Create(float length)
        {
            // Clamped before CreateEmpty so that Length, the mesh scale and the logged size all
            // agree.
            length = UsableLength(length);
            var model = CreateEmpty(length);
            // On failure the model is still returned, with a bare root, nozzle and body and
            // HasBody left false, so callers must check HasBody rather than null.
            try { model.BuildBody(model.Visual.gameObject, length); }
            catch (Exception error)
            {
                // The model is cosmetic: a failure here must not take the flight with it.
                WeaponsOfMassDestructionPlugin.Log.LogWarning($"[Flight] rocket body could not be built, flying without one: {error}");
            }
            return model;
        }

        /// <summary>The length the next styled rocket will be built at.</summary>
        public static float PlannedLength()
        {
            // The fallback order here has to match CreateStyled (troll, then blueprint, then
            // plain), or the planned length would differ from the length of the body that is
            // actually built.
            float requested = Settings.RocketLength != null ? Settings.RocketLength.Value : 6f;
            if (TrollRocket.TryPlannedLength(requested, out float planned)) return planned;
            if (BlueprintRocket.TryPlannedLength(requested, out float planned2)) return planned2;
            return UsableLength(requested);
        }

        /// <summary>One body for the rocket: a troll-styled one if available, else a blueprint one, else the plain hull.</summary>
        public static RocketModel CreateStyled(float length)
        {
            // Each styled builder returns null when it cannot build, which hands the choice on to
            // the next one.
            var styled = TrollRocket.TryCreate(length);
            if (styled == null) styled = BlueprintRocket.TryCreate(length);
            return styled != null ? styled : Create(length);
        }

        /// <summary>The structure with nothing on it: the root, the nozzle socket (nozzle at the origin) and an empty body to hang the skin on. Exists so a styled body can host its own hull.</summary>
        internal static RocketModel CreateEmpty(float length)
        {
            var root = new GameObject("WMD_Rocket");
            var model = root.AddComponent<RocketModel>();
            model.Length = length;
            var nozzle = new GameObject(NozzleName);
            nozzle.transform.SetParent(root.transform, false);
            nozzle.transform.localPosition = Vector3.zero;
            // Exhaust points out of the nozzle's +Z.
            nozzle.transform.localRotation = Quaternion.LookRotation(Vector3.back);
            model.Nozzle = nozzle.transform;
            var visual = new GameObject("body");
            visual.transform.SetParent(root.transform, false);
            model.Visual = visual.transform;
            return model;
        }

        /// <summary>Lets a styled body that built its own hull report it.</summary>
        internal void MarkBuilt() { HasBody = true; }

        /// <summary>Hands the rocket the plume that was built for this hull. nozzleAbovePad is the height of the flame origin over the ground at touchdown.</summary>
        internal void UseFlame(PlumeLook look, float nozzleAbovePad)
        {
            Flame = look;
            // A non-finite or non-positive height is stored as 0, so readers never see NaN or a
            // negative height.
            NozzleAbovePad = FxLocal.IsFinite(nozzleAbovePad) && nozzleAbovePad > 0f ? nozzleAbovePad : 0f;
        }

        /// <summary>Registers a styled body's seeker head and the airframe it is posed against, with the head's own forward and up directions.</summary>
        internal void UseHead(Transform head, Transform body, Vector3 aheadInHead, Vector3 upInHead)
        {
            // If either transform is null the call does nothing, and the defaults stay in place:
            // null Head and Body, identity pose, forward and up.
            if (head == null || body == null) return;
            Head = head;
            Body = body;
            HeadPosed = head.localRotation;
            HeadAhead = aheadInHead;
            HeadUp = upInHead;
        }

        /// <summary>
        /// Only objects this instance created are destroyed. The shared s_source is left alone
        /// because it belongs to a vanilla prefab and is reused by later rockets.
        /// </summary>
        private void OnDestroy()
        {
            DestroyOwned(m_mesh);
            DestroyOwned(m_material);
            DestroyOwned(m_paint);
            DestroyOwned(m_flatNormal);
        }

        private static void DestroyOwned(UnityEngine.Object owned)
        {
            if (owned != null) UnityEngine.Object.Destroy(owned);
        }

        /// <summary>
        /// Clones a vanilla material, gives it the generated paint and a flat normal map, and hangs the mesh on the body.
        /// </summary>
        private void BuildBody(GameObject visual, float length)
        {
            Material source = FindSourceMaterial();
            if (source == null)
            {
                // The warning is written once per process, however many rockets are built without
                // a body.
                if (!s_warnedNoMaterial)
                {
                    s_warnedNoMaterial = true;
                    WeaponsOfMassDestructionPlugin.Log.LogWarning("[Flight] no vanilla material found to paint the rocket with (tried " + string.Join(", ", SourcePrefabs) + " and the local player): the rocket flies without a body.");
                }
                // Leaving here keeps HasBody false and creates none of the mesh or textures, so
                // OnDestroy has nothing to release.
                return;
            }

            m_mesh = BuildMesh(length);
            m_paint = BuildPaint();
            m_flatNormal = BuildFlatNormal();

            // The vanilla material is cloned so that setting the paint and colours never changes
            // the shared prefab material.
            m_material = new Material(source);
            m_material.name = "WMD_Rocket";
            m_material.mainTexture = m_paint;
            m_material.mainTextureScale = Vector2.one;
            m_material.mainTextureOffset = Vector2.zero;
            // White multiply: the vanilla colour tint would take the white away.
            SetColor(m_material, "_Color", Color.white);
            SetColor(m_material, "_EmissionColor", Color.black);
            // The flat map replaces the source's own bump map, which would otherwise lay the
            // vanilla surface detail over the rocket.
            if (m_material.HasProperty("_BumpMap")) m_material.SetTexture("_BumpMap", m_flatNormal);
            // Keyed off the shader, not the material name.
            if (source.shader != null && source.shader.name == "Standard")
            {
                SetFloat(m_material, "_Metallic", BodyBase);
                SetFloat(m_material, "_Glossiness", 0.30f);
            }

            visual.AddComponent<MeshFilter>().sharedMesh = m_mesh;
            var renderer = visual.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = m_material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = true;
            HasBody = true;

            var bounds = m_mesh.bounds;
            WeaponsOfMassDestructionPlugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture, "[Flight] rocket built: {0:F1} m long, {1} vertices, {2} triangles, bounds {3:F2} x {4:F2} x {5:F2} m, material {6}",
                length, m_mesh.vertexCount, m_mesh.triangles.Length / 3, bounds.size.x, bounds.size.y, bounds.size.z, s_sourceInfo));
        }

        private static void SetColor(Material material, string property, Color color)
        {
            if (material.HasProperty(property)) material.SetColor(property, color);
        }

        private static void SetFloat(Material material, string property, float value)
        {
            if (material.HasProperty(property)) material.SetFloat(property, value);
        }

        /// <summary>
        /// Searches the known prefabs first, preferring the Standard shader; the last resort samples the local player's renderers.
        /// </summary>
        private static Material FindSourceMaterial()
        {
            // Unity's null check also treats a destroyed material as null, so a source that has
            // been unloaded starts a fresh search.
            if (s_source != null) return s_source;

            Material deferred = null;
            string deferredFrom = null;
            var scene = ZNetScene.instance;
            if (scene != null)
            {
                foreach (string name in SourcePrefabs)
                {
                    var prefab = scene.GetPrefab(name);
                    if (prefab == null) continue;
                    // Passing true includes inactive children, because parts of a prefab can be
                    // switched off at rest.
                    foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        foreach (var material in renderer.sharedMaterials)
                        {
                            if (!IsUsable(material)) continue;
                            if (material.shader.name == "Standard") return Remember(material, name);
                            // A usable non-Standard material is kept as the fallback (the first one in SourcePrefabs order), but the search goes on: a later prefab may still offer Standard.
                            if (deferred == null) { deferred = material; deferredFrom = name; }
                        }
                    }
                }
            }

            if (deferred != null) return Remember(deferred, deferredFrom);

            var player = Player.m_localPlayer;
            if (player != null)
            {
                foreach (var renderer in player.GetComponentsInChildren<Renderer>(true))
                {
                    // Particle, trail and line materials are skipped because they are not surface
                    // materials that could carry the hull.
                    if (renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer) continue;
                    foreach (var material in renderer.sharedMaterials)
                    {
                        // Only reached when no listed prefab gave a usable material. The first
                        // usable player material is taken, whatever its shader.
                        if (IsUsable(material)) return Remember(material, "the local player (" + renderer.name + ")");
                    }
                }
            }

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
            return material != null
                && material.shader != null
                // _MainTex too: a shader with no main map has nothing to replace with the generated paint.
                && material.HasProperty("_MainTex")
                && material.renderQueue < 2500
                && material.shader.name.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// The hull paint: soot and iron on the nozzle block, a striped lower band, a yellow-and-black ring, a red band and a dark nose.
        /// </summary>
        private static Texture2D BuildPaint()
        {
            const int width = 128;
            const int height = 256;
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, true);
            tex.name = "WMD_RocketPaint";
            // U repeats because it wraps around the hull, where the seam column at u=1 meets u=0.
            // V clamps so the nose and base rows do not bleed into each other.
            tex.wrapModeU = TextureWrapMode.Repeat;
            tex.wrapModeV = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 4;
            tex.SetPixels32(PaintPixels(width, height));
            // The first true builds the mipmaps. The second makes the texture unreadable and frees
            // its CPU copy, so it cannot be repainted after this.
            tex.Apply(true, true);
            return tex;
        }

        private static Color32[] PaintPixels(int width, int height)
        {
            var pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                // Each row is sampled at its centre. For example, row 0 of 256 gives v≈0.00195.
                float v = (y + 0.5f) / height;
                for (int x = 0; x < width; x++)
                {
                    Color32 c;
                    if (v < 0.035f) { c = Soot; }
                    else if (v < BodyBase) { c = Iron; }
                    else if (v < 0.125f) { c = Dark; }
                    else if (v < 0.300f) { c = ((x * 4) / width) % 2 == 0 ? Hull : Dark; }
                    else if (v < 0.470f) { c = Hull; }
                    // Striped ring and the dark seams around it.
                    else if (v < 0.48f) { c = Dark; }
                    else if (v < 0.57f) { c = (((x + y) / 16) % 2 == 0) ? Yellow : Soot; }
                    else if (v < 0.58f) { c = Dark; }
                    else if (v < 0.675f) { c = Hull; }
                    // Red band and the dark nose.
                    else if (v < NoseBase) { c = Red; }
                    else { c = Dark; }
                    pixels[y * width + x] = c;
                }
            }
            return pixels;
        }

        /// <summary>
        /// A 4x4 tangent-space normal map pointing straight out, so the source material's normal map adds no detail.
        /// </summary>
        private static Texture2D BuildFlatNormal()
        {
            var pixels = new Color32[16];
            // (128,128,255) encodes the tangent-space normal (0,0,1), which points straight out of
            // the surface.
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(128, 128, 255, 255);
            // The final true marks the texture as linear, so the normal values are not
            // gamma-converted.
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false, true);
            tex.name = "WMD_RocketFlatNormal";
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// Lathe body plus four fins, scaled to the given length.
        /// </summary>
        private static Mesh BuildMesh(float length)
        {
            var data = BuildMeshData(length);

            var mesh = new Mesh();
            mesh.name = "WMD_Rocket";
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
            var data = new MeshData();

            // Cylinder up to the nose, then a nose cone tapering to the apex.
            var nose = new List<Vector2>
            {
                new Vector2(BodyRadius, BodyBase),
                new Vector2(BodyRadius, 0.4f),
                new Vector2(BodyRadius, NoseBase)
            };
            for (int i = 1; i <= 9; i++)
            {
                // The apex is reached at i=9, where t=1 gives r=0 at y=NoseBase+0.30=1.0, the full
                // length.
                float t = i / 9f;
                // Radius falls off smoothly to zero at the apex.
                float r = BodyRadius * (1f - Mathf.Pow(t, 1.6f));
                nose.Add(new Vector2(r, NoseBase + 0.30f * t));
            }
            // Here V is the axial fraction itself, so the paint bands line up with the hull
            // positions, such as the red band ending where the nose cone begins.
            Lathe(data, length, nose, p => p.y);
            // The flat step from the throat out to the body radius is painted at v=0.110, inside
            // the dark band between 0.100 and 0.125.
            Lathe(data, length, new List<Vector2>
            {
                new Vector2(ThroatRadius, BodyBase),
                new Vector2(BodyRadius, BodyBase)
            }, _ => 0.110f);
            // V follows y on the nozzle block but never drops below 0.040, so the outer bell shows
            // iron and not the soot at the rim.
            Lathe(data, length, new List<Vector2>
            {
                new Vector2(BellRadius, 0.000f),
                new Vector2(0.066f, 0.035f),
                new Vector2(0.054f, 0.065f),
                new Vector2(0.047f, 0.085f),
                new Vector2(ThroatRadius, BodyBase)
            }, p => Mathf.Max(0.040f, p.y));
            // This thin lip ring closes the gap between the inner bell's outer edge at 0.074 and
            // the outer rim at 0.080. It is painted soot, like the inner bell.
            Lathe(data, length, new List<Vector2> { new Vector2(0.074f, 0f), new Vector2(BellRadius, 0f) }, _ => 0.010f);
            // The inner bell runs from a point on the axis up inside the nozzle out to the lip.
            // Triangle fixes its winding from these normals.
            Lathe(data, length, new List<Vector2> { new Vector2(0f, BodyRadius), new Vector2(0.030f, 0.068f), new Vector2(0.055f, ThroatRadius), new Vector2(0.074f, 0f) }, _ => 0.010f);

            // Four fins, on the diagonals.
            for (int i = 0; i < 4; i++) Fin(data, length, (45f + 90f * i) * Mathf.Deg2Rad);

            return data;
        }

        /// <summary>
        /// Surface of revolution over a profile given in local X = radius and Y = axial-distance fractions. Normals come from the meridian tangents, and tangents carry the azimuthal direction for the normal map.
        /// </summary>
        private static void Lathe(MeshData data, float length, List<Vector2> profile, Func<Vector2, float> textureV)
        {
            int start = data.Vertices.Count;
            // Each ring holds Segments+1 vertices. The duplicate at angle 2π takes u=1 rather than
            // 0, so the texture does not run backwards across the seam.
            int ring = Segments + 1;
            for (int i = 0; i < profile.Count; i++)
            {
                var point = profile[i];
                // At each end the neighbour is clamped to the point itself, so the end tangents
                // are one-sided differences.
                var before = profile[Mathf.Max(i - 1, 0)];
                var after = profile[Mathf.Min(i + 1, profile.Count - 1)];
                // Tangent of the meridian, as (dr, dy): the outward normal is then (dy, -dr), already unit.
                var tangent = (after - before).normalized;
                float nr = tangent.y;
                float ny = -tangent.x;
                float v = textureV(point);
                for (int s = 0; s < ring; s++)
                {
                    // With 24 segments the step is 15 degrees.
                    float angle = 2f * Mathf.PI * s / Segments;
                    float cos = Mathf.Cos(angle);
                    float sin = Mathf.Sin(angle);
                    data.Add(new Vector3(point.x * cos, point.x * sin, point.y) * length,
                        new Vector3(nr * cos, nr * sin, ny),
                        new Vector3(-sin, cos, 0f),
                        new Vector2(s / (float)Segments, v));
                }
            }

            for (int i = 0; i < profile.Count - 1; i++)
            {
                for (int s = 0; s < Segments; s++)
                {
                    int a = start + i * ring + s;
                    // On the nose the apex ring has radius 0, so half of each last-band quad
                    // collapses and is dropped in Triangle.
                    data.Quad(a, a + 1, a + ring + 1, a + ring);
                }
            }
        }

        /// <summary>
        /// A flat fin: two mirrored faces and three edge strips; the root edge lies against the hull.
        /// </summary>
        private static void Fin(MeshData data, float length, float angle)
        {
            var radial = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
            var side = new Vector3(-radial.y, radial.x, 0f);

            // Fin-local (radial, axial) -> world, scaled to the model length.
            Vector3 Point(Vector2 bv, float offset) => (radial * bv.x + Vector3.forward * bv.y + side * offset) * length;

            // The root nodes sit at radius 0.068, inside the body radius of 0.075, so the fin
            // roots sink into the hull and leave no visible gap.
            var profile = new[]
            {
                new Vector2(0.068f, 0.34f),
                new Vector2(FinSpan, 0.13f),
                new Vector2(FinSpan, 0f),
                new Vector2(0.068f, 0.080f)
            };
            var centroid = (profile[0] + profile[1] + profile[2] + profile[3]) * 0.25f;
            // Every fin vertex shares one UV, so the whole fin takes the single dark colour found
            // at v=0.86 in the nose band.
            var uv = new Vector2(0.5f, DarkV);

            foreach (float mirror in new[] { 1f, -1f })
            {
                int first = data.Vertices.Count;
                foreach (var node in profile)
                    data.Add(Point(node, mirror * FinHalfThickness), side * mirror, Vector3.forward, uv);
                data.Quad(first, first + 1, first + 2, first + 3);
            }

            // The loop covers three edges: leading, tip and trailing. The closing root edge lies
            // inside the hull and gets no strip.
            for (int e = 0; e < profile.Length - 1; e++)
            {
                var from = profile[e];
                var to = profile[e + 1];
                var d = (to - from).normalized;
                var outward = new Vector2(d.y, -d.x);
                // The edge normal is flipped whenever it points toward the fin's centroid, so
                // every strip faces outward whatever order the profile runs in.
                if (Vector2.Dot(outward, (from + to) * 0.5f - centroid) < 0f) outward = -outward;
                var normal = radial * outward.x + Vector3.forward * outward.y;
                int first = data.Vertices.Count;
                data.Add(Point(from, FinHalfThickness), normal, side, uv);
                data.Add(Point(to, FinHalfThickness), normal, side, uv);
                data.Add(Point(to, -FinHalfThickness), normal, side, uv);
                data.Add(Point(from, -FinHalfThickness), normal, side, uv);
                data.Quad(first, first + 1, first + 2, first + 3);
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
                // w=1 sets the bitangent sign, which the normal map relies on for its handedness.
                Tangents.Add(new Vector4(tangent.x, tangent.y, tangent.z, 1f));
                Uvs.Add(uv);
                return Vertices.Count - 1;
            }

            /// <summary>Adds a triangle wound to face along its vertex normals; degenerate triangles are skipped.</summary>
            public void Triangle(int a, int b, int c)
            {
                var cross = Vector3.Cross(Vertices[b] - Vertices[a], Vertices[c] - Vertices[a]);
                // A near-zero cross product means the triangle has no area, such as apex triangles
                // or quads with two equal points, and it is dropped.
                if (cross.sqrMagnitude < 1e-12f) return;
                // The winding is chosen from the summed vertex normals, so callers can pass quad
                // corners in either order.
                if (Vector3.Dot(cross, Normals[a] + Normals[b] + Normals[c]) < 0f)
                {
                    int swap = b;
                    b = c;
                    c = swap;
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
    }
}
