/*
 * Builds a titan's interior from a blueprint and then drives its sliding stair. TryBuild tries the
 * player's own 'wmd_titan' file first and falls back to the text built into the plugin. Build
 * parses the parts and places copies under an inactive root parented to the titan. Along the way
 * it sorts them into invisible walls, lamps, a stowed-ramp marker, numbered stair sections, seats
 * and everything else, and grows the interior's bounds from their colliders. The finished
 * component keeps the stair sections and a path of positions and turns. Setting Ramp moves each
 * section along that path through Apply and At. FitStair lengthens or shortens the stair from the
 * stock copies kept at build time, then poses it again at the current ramp value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    internal sealed class TitanInside : MonoBehaviour
    {
        /// <summary>
        /// Name looked up among the player's blueprint files by BlueprintRocket.FindFile.
        /// </summary>
        internal const string BlueprintName = "wmd_titan";
        /// <summary>
        /// Resource name handed to BlueprintRocket.ReadBuiltIn when the player's file is absent or
        /// unusable.
        /// </summary>
        internal const string BuiltInName = "WeaponsOfMassDestruction.default_titan.blueprint";

        /// <summary>
        /// A part is taken as one of WMD's own pieces when either its prefab matches one of these
        /// names or its category matches the word tested in Build.
        /// </summary>
        internal const string WallPrefab = "WMD_Wall";
        internal const string StowedPrefab = "WMD_RampStowed";
        internal const string LampPrefab = "WMD_Light";

        /// <summary>
        /// Caps the range of both the blueprint's lamps and every light kept on copied pieces, and
        /// is quoted in the summary.
        /// </summary>
        internal const float MaxLightRange = 6f;

        /// <summary>
        /// Flags handed to BlueprintRocket.Place for every copied piece: its lights and colliders
        /// are what the interior relies on afterwards.
        /// </summary>
        const FxLocal.Keep KeepWalkable = FxLocal.Keep.Lights | FxLocal.Keep.Colliders;

        const float SeatHandleMargin = 0.05f;
        /// <summary>
        /// Added above the top of the highest floor so the interior's bounds leave standing room.
        /// </summary>
        const float PlayerHeight = 1.85f;
        /// <summary>
        /// Used when the chosen chair names no attach animation of its own.
        /// </summary>
        const string DefaultSeatAnimation = "attach_throne";

        static readonly Color LampColour = new Color(1f, 0.72f, 0.45f, 1f);

        /// <summary>
        /// m_path and m_turns always hold one entry more than m_sections: entry 0 is the stowed
        /// pose and entry i + 1 is section i's own place.
        /// </summary>
        Transform[] m_sections = new Transform[0];
        Vector3[] m_path = new Vector3[0];
        Quaternion[] m_turns = new Quaternion[0];
        /// <summary>
        /// -1 means no ramp has been applied yet; Clamp01 never yields it, so the next set of Ramp
        /// always moves the sections.
        /// </summary>
        float m_ramp = -1f;

        /// <summary>
        /// The stair exactly as built from the blueprint. FitStair always rebuilds from these and
        /// never changes them; m_extra holds clones made beyond them, which are kept and only
        /// deactivated when not needed.
        /// </summary>
        Transform[] m_built = new Transform[0];
        Vector3[] m_builtPath = new Vector3[0];
        Quaternion[] m_builtTurns = new Quaternion[0];
        readonly List<Transform> m_extra = new List<Transform>();

        /// <summary>
        /// One copied piece holding a Chair with an attach point; Marked is true when the
        /// blueprint's category was 'seat'.
        /// </summary>
        sealed class SeatFound
        {
            public GameObject Copy;
            public Transform Attach;
            public string Animation;
            public bool Marked;
        }

        /// <summary>
        /// A stair piece with the number taken from its 'ramp:N' category, used to put the sections
        /// in order.
        /// </summary>
        struct Section
        {
            public int Index;
            public Transform Copy;
            public Vector3 Position;
            public Quaternion Rotation;
        }

        // ---- build -------------------------------------------------------------

        // His inside, from a blueprint: the player's 'wmd_titan' if it can be
        // used, else the one built into the plugin. Nothing it cannot, says why.
        internal static TitanInside TryBuild(Transform titanRoot, out string problem)
        {
            // Only one blueprint source is used in the end. A failure of the player's file is
            // carried into the built-in attempt's summary or problem text.
            problem = null;

            try
            {
                if (titanRoot == null) { problem = "there is no titan to build his inside in"; return null; }

                ZNetScene scene = ZNetScene.instance;
                if (scene == null) { problem = "no world is loaded"; return null; }

                string refused = null;

                DateTime when;
                string shared = BlueprintRocket.FindFile(BlueprintName, out when);
                if (shared != null)
                {
                    string why;
                    // A file that exists but cannot be built is not final: its reason is kept in
                    // refused and the built-in text is tried next.
                    TitanInside built = Build(titanRoot, scene, File.ReadAllText(shared), "file " + shared, out why);
                    if (built != null) { return built; }
                    refused = "the player's '" + BlueprintName + "' could not be used (" + why + ")";
                }

                string text = BlueprintRocket.ReadBuiltIn(BuiltInName);
                if (text == null)
                {
                    // Both reasons are joined so the caller sees why each source failed.
                    problem = (refused != null ? refused + "; " : "") + "the inside built into the plugin is not there";
                    return null;
                }

                string reason;
                TitanInside again = Build(titanRoot, scene, text, "built into the plugin", out reason);
                if (again == null)
                {
                    problem = (refused != null ? refused + "; " : "") + reason;
                    return null;
                }

                // A successful fallback still reports why the player's file was passed over.
                if (refused != null) { again.Summary = refused + ": the built-in one instead; " + again.Summary; }
                return again;
            }
            catch (Exception ex)
            {
                // Any exception ends in null with its type and message as the problem, never in a
                // throw to the caller.
                problem = "his inside could not be built (" + ex.GetType().Name + ": " + ex.Message + ")";
                return null;
            }
        }

        static TitanInside Build(Transform titanRoot, ZNetScene scene, string text, string source, out string problem)
        {
            problem = null;

            int skipped;
            // The skipped line count is only reported in the summary.
            List<BlueprintRocket.Part> parts = BlueprintRocket.ParseParts(text, out skipped);
            // Nothing has been created yet at this point, so there is nothing to clean up.
            if (parts.Count == 0) { problem = "its blueprint holds no pieces"; return null; }

            GameObject sandbox = new GameObject("WMD_TitanInside");
            // The root stays inactive while every piece is placed, so the copies do not run Awake
            // or OnEnable until FxLocal.Activate at the end.
            sandbox.SetActive(false);

            try
            {
                // The "piece" layer, or 10 when no layer has that name.
                int layer = Layer("piece", 10);
                sandbox.layer = layer;

                // The root is scaled back to neutral against him: the pieces
                // carry their own scale.
                sandbox.transform.SetParent(titanRoot, false);
                sandbox.transform.localPosition = Vector3.zero;
                sandbox.transform.localRotation = Quaternion.identity;
                Vector3 rootScale = titanRoot.lossyScale;
                // Undo inverts each axis so the root ends up at world scale near 1: a titan of
                // lossyScale (2, 2, 2) gives a local scale of (0.5, 0.5, 0.5). A zero or
                // non-finite axis is left at 1.
                sandbox.transform.localScale = new Vector3(Undo(rootScale.x), Undo(rootScale.y), Undo(rootScale.z));

                TitanInside made = sandbox.AddComponent<TitanInside>();

                List<Section> sections = new List<Section>();
                List<SeatFound> seats = new List<SeatFound>();
                // Counts of pieces per kind, only for the summary.
                var kinds = new Dictionary<string, int>();

                bool stowedFound = false;
                Vector3 stowedPosition = Vector3.zero;
                Quaternion stowedRotation = Quaternion.identity;
                int built = 0, failed = 0, walls = 0, lamps = 0, lights = 0;
                var notCopied = new List<string>();

                bool boundsFound = false, floorFound = false;
                Bounds bounds = default(Bounds);
                float floor = float.NegativeInfinity;

                for (int i = 0; i < parts.Count; i++)
                {
                    BlueprintRocket.Part part = parts[i];
                    // Categories are compared trimmed and lower-cased, so " Seat " and "seat"
                    // match alike.
                    string category = (part.Category ?? "").Trim().ToLowerInvariant();

                    // Walls and lamps are WMD's own: there is no Valheim prefab
                    // for them.
                    if (part.Prefab == WallPrefab || category == "wall")
                    {
                        // Walls widen the bounds but never count as floor.
                        Collider made1 = MakeWall(sandbox.transform, part, layer);
                        walls++;
                        Grow(ref bounds, ref boundsFound, made1, sandbox.transform);
                        continue;
                    }
                    // Lamps take no part in the bounds.
                    if (part.Prefab == LampPrefab || category == "lamp") { MakeLamp(sandbox.transform, part, layer); lamps++; continue; }

                    // The stowed marker is where the ramp waits; without it his
                    // place is the first section's.
                    if (part.Prefab == StowedPrefab || category == "ramp_stowed")
                    {
                        stowedFound = true;
                        stowedPosition = part.Position;
                        stowedRotation = part.Rotation;
                        continue;
                    }

                    // Worked out before Place because the callback below captures it.
                    bool marked = category == "seat";
                    SeatFound seat = null;
                    GameObject copy;
                    // The callback runs on the new copy and records a seat when the copy holds a
                    // Chair with an attach point. A failed placement is only counted.
                    if (!BlueprintRocket.Place(scene, sandbox.transform, part.Prefab, part.Position, part.Rotation, part.Scale,
                        KeepWalkable, delegate(GameObject g)
                        {
                            Chair chair = g.GetComponentInChildren<Chair>(true);
                            if (chair != null && chair.m_attachPoint != null)
                            {
                                seat = new SeatFound { Copy = g, Attach = chair.m_attachPoint, Animation = chair.m_attachAnimation, Marked = marked };
                            }
                        }, out copy))
                    {
                        failed++;
                        // At most four distinct prefab names are kept, to keep the messages short.
                        if (notCopied.Count < 4 && !notCopied.Contains(part.Prefab)) { notCopied.Add(part.Prefab); }
                        continue;
                    }

                    built++;
                    lights += KeepShort(copy);

                    // "ramp:3" becomes the kind "stair", an empty category "other", and any other
                    // category counts as itself.
                    string kind = category.StartsWith("ramp:", StringComparison.Ordinal) ? "stair" : category.Length > 0 ? category : "other";
                    int count;
                    kinds[kind] = kinds.TryGetValue(kind, out count) ? count + 1 : 1;

                    if (seat != null) { seats.Add(seat); }

                    if (kind == "stair")
                    {
                        int index;
                        string line2 = category.Substring(5);
                        // "ramp:3" gives index 3. "ramp:x" gives 1000 plus the number of sections
                        // so far, so unnumbered sections follow the numbered ones in the order
                        // they were met.
                        index = int.TryParse(line2, NumberStyles.Integer, CultureInfo.InvariantCulture, out index) ? index : 1000 + sections.Count;
                        sections.Add(new Section { Index = index, Copy = copy.transform, Position = part.Position, Rotation = part.Rotation });
                        // Stair sections move, so they stay out of the bounds.
                        continue;
                    }

                    // The inside's bounds: every shown collider of the piece, and
                    // the top of the floor pieces.
                    Collider[] found = copy.GetComponentsInChildren<Collider>(true);
                    for (int j = 0; j < found.Length; j++)
                    {
                        // Activity is checked only up to the copy's root, because every object
                        // under the inactive sandbox is inactive in the hierarchy.
                        if (found[j] == null || !Shown(found[j].transform, copy.transform)) { continue; }

                        Grow(ref bounds, ref boundsFound, found[j], sandbox.transform);

                        if (kind == "floor")
                        {
                            floorFound = true;
                            // The floor line is the highest collider top among the floor pieces.
                            float y = LocalBounds(found[j], sandbox.transform).max.y;
                            floor = Mathf.Max(floor, y);
                        }
                    }
                }

                SeatFound throne = null;
                // The first seat marked 'seat' wins, else the first piece found with a Chair.
                for (int i = 0; i < seats.Count && throne == null; i++) { if (seats[i].Marked) { throne = seats[i]; } }
                if (throne == null && seats.Count > 0) { throne = seats[0]; }
                if (throne == null)
                {
                    // Without a seat the interior cannot be used, so the whole root is destroyed
                    // and the placement failures are reported too.
                    problem = "it has no seat (a piece marked 'seat', or any piece with a Chair)" + (failed > 0 ? "; " + failed + " piece(s) could not be copied (" + string.Join(", ", notCopied.ToArray()) + ")" : "");
                    UnityEngine.Object.Destroy(sandbox);
                    return null;
                }

                made.Seat = throne.Attach;
                made.SeatAnimation = string.IsNullOrEmpty(throne.Animation) ? DefaultSeatAnimation : throne.Animation;
                made.SeatCollider = MakeSeatHandle(throne.Copy, throne.Attach);

                // List.Sort is not stable, so sections sharing a number may come out in either
                // order.
                sections.Sort(delegate(Section a, Section b) { return a.Index.CompareTo(b.Index); });

                int count1 = sections.Count;
                made.m_sections = new Transform[count1];
                made.m_path = new Vector3[count1 + 1];
                made.m_turns = new Quaternion[count1 + 1];
                for (int i = 0; i < count1; i++)
                {
                    made.m_sections[i] = sections[i].Copy;
                    made.m_path[i + 1] = sections[i].Position;
                    made.m_turns[i + 1] = sections[i].Rotation;
                }
                if (count1 > 0)
                {
                    // Point 0 is the stowed marker's pose, or else the first section's own place,
                    // which leaves the first segment with no length.
                    made.m_path[0] = stowedFound ? stowedPosition : sections[0].Position;
                    made.m_turns[0] = stowedFound ? stowedRotation : sections[0].Rotation;
                }
                else { made.m_path = new Vector3[0]; made.m_turns = new Quaternion[0]; }

                // Copies of the arrays, so FitStair can rebuild from the blueprint's stair however
                // often it is called.
                made.m_built = (Transform[])made.m_sections.Clone();
                made.m_builtPath = (Vector3[])made.m_path.Clone();
                made.m_builtTurns = (Quaternion[])made.m_turns.Clone();

                // Without any bounds the inside is a cube about the seat; with a
                // floor it reaches a player's height above the floor's top.
                if (!boundsFound)
                {
                    // Without any collider the interior is a 2 m cube centred on the seat, in the
                    // root's space.
                    bounds = new Bounds(sandbox.transform.InverseTransformPoint(made.Seat.position), Vector3.one * 2f);
                }
                // A floor whose top is at y 0.2 stretches the bounds up to at least y 2.05.
                if (floorFound) { bounds.Encapsulate(new Vector3(bounds.center.x, floor + PlayerHeight, bounds.center.z)); }
                made.Inside = bounds;
                made.Pieces = built;

                // A kinematic body without gravity.
                Rigidbody shell = sandbox.AddComponent<Rigidbody>();
                shell.isKinematic = true;
                shell.useGravity = false;

                // m_ramp is still -1, so this always runs Apply and poses every section for ramp 0
                // before the root becomes active.
                made.Ramp = 0f;
                FxLocal.Activate(sandbox);

                // The far end reported is the last section's own place after sorting.
                Vector3 end = count1 > 0 ? sections[count1 - 1].Position : Vector3.zero;
                made.Summary = string.Format(CultureInfo.InvariantCulture,
                    "inside '{0}' ({1}): {2} of {3} pieces ({4}){5}{6}, {7} invisible wall(s), floor(s) and ceiling(s); the seat {8} ('{9}') at {10}; the stair {11} section(s){12}, out to {13}; inside x {14:F1}..{15:F1}, y {16:F1}..{17:F1}, z {18:F1}..{19:F1}; {20} lamp(s) and {21} light(s) of the pieces, none further than {22:F0} m, no shadows",
                    BlueprintName, source, built, built + failed, Kinds(kinds),
                    failed > 0 ? ", " + failed + " NOT copied (" + string.Join(", ", notCopied.ToArray()) + ")" : "",
                    skipped > 0 ? ", " + skipped + " line(s) skipped" : "",
                    walls,
                    NameOf(throne.Copy), made.SeatAnimation, FxLocal.Vec(sandbox.transform.InverseTransformPoint(made.Seat.position)),
                    count1, count1 == 0 ? " (none: it does not slide)" : stowedFound ? ", waiting at " + FxLocal.Vec(stowedPosition) : ", waiting at the top section's place",
                    FxLocal.Vec(end),
                    bounds.min.x, bounds.max.x, bounds.min.y, bounds.max.y, bounds.min.z, bounds.max.z,
                    lamps, lights, MaxLightRange);

                return made;
            }
            catch (Exception ex)
            {
                // A half-built root is destroyed so nothing is left attached to the titan.
                problem = "it could not be built (" + ex.GetType().Name + ": " + ex.Message + ")";
                UnityEngine.Object.Destroy(sandbox);
                return null;
            }
        }

        // 'WMD_Wall' is no Valheim prefab: its own box collider, no renderer.
        static Collider MakeWall(Transform root, BlueprintRocket.Part part, int layer)
        {
            GameObject wall = new GameObject("WMD_TitanWall") { layer = layer };
            wall.transform.SetParent(root, false);
            wall.transform.localPosition = part.Position;
            wall.transform.localRotation = part.Rotation;
            wall.transform.localScale = Vector3.one;

            BoxCollider box = wall.AddComponent<BoxCollider>();
            // The part's scale becomes the box size, kept positive and at least 0.01: a scale of
            // (4, -3, 0) gives (4, 3, 0.01). The transform stays at scale 1 and no renderer is
            // added.
            box.size = new Vector3(Mathf.Max(0.01f, Mathf.Abs(part.Scale.x)), Mathf.Max(0.01f, Mathf.Abs(part.Scale.y)), Mathf.Max(0.01f, Mathf.Abs(part.Scale.z)));

            return box;
        }

        // A light the titan carries with him (the blueprint's 'WMD_Light': its
        // position, its range in x, its intensity in y), a warm tone, no
        // shadows.
        static Light MakeLamp(Transform root, BlueprintRocket.Part part, int layer)
        {
            GameObject lamp = new GameObject("WMD_TitanLamp") { layer = layer };
            lamp.transform.SetParent(root, false);
            lamp.transform.localPosition = part.Position;
            lamp.transform.localRotation = Quaternion.identity;
            lamp.transform.localScale = Vector3.one;

            Light light = lamp.AddComponent<Light>();
            light.type = LightType.Point;
            // A scale of (10, 2) gives range 6 and intensity 2. A non-finite x gives the full 6 m,
            // and a non-finite y gives intensity 1, capped at 8.
            light.range = Mathf.Clamp(FxLocal.IsFinite(part.Scale.x) ? part.Scale.x : MaxLightRange, 0.5f, MaxLightRange);
            light.intensity = Mathf.Clamp(FxLocal.IsFinite(part.Scale.y) ? part.Scale.y : 1f, 0f, MaxLampIntensity);
            light.color = LampColour;
            light.shadows = LightShadows.None;
            light.renderMode = LightRenderMode.Auto;

            return light;
        }

        // A copied piece keeps its own lights: 6 m of light at most and no
        // shadows.
        const float MaxLampIntensity = 8f;

        /// <summary>
        /// Counts every Light under the copy, inactive ones included, and returns 0 for a null
        /// copy. Ranges above 6 m are cut, shorter ones are left alone.
        /// </summary>
        static int KeepShort(GameObject copy)
        {
            Light[] lights = copy != null ? copy.GetComponentsInChildren<Light>(true) : new Light[0];
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i] == null) { continue; }
                lights[i].shadows = LightShadows.None;
                lights[i].range = Mathf.Min(lights[i].range, MaxLightRange);
            }
            return lights.Length;
        }

        // The seat handle: a box round the throne's shown, solid colliders in
        // its own frame (a player-sized box above the seat if it has none), on
        // the non-solid piece layer.
        static Collider MakeSeatHandle(GameObject throne, Transform attach)
        {
            Transform frame = throne.transform;
            bool any = false;
            Bounds whole = default(Bounds);
            Collider[] colliders = throne.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider c = colliders[i];
                // Triggers and colliders under an inactive object are left out.
                if (c == null || c.isTrigger || !Shown(c.transform, frame)) { continue; }

                Bounds bounds = LocalBounds(c, frame);
                // A collider of unknown shape comes back as a zero-size point and is skipped.
                if (bounds.size == Vector3.zero) { continue; }

                if (!any) { whole = bounds; any = true; }
                else { whole.Encapsulate(bounds); }
            }

            if (!any)
            {
                Vector3 local = frame.InverseTransformPoint(attach.position);
                // The fallback box is 1 × 1.8 × 1 with its bottom at the attach point.
                whole = new Bounds(local + new Vector3(0f, 0.9f, 0f), new Vector3(1f, 1.8f, 1f));
            }

            // The "piece_nonsolid" layer, or 16 when no layer has that name.
            GameObject handle = new GameObject("WMD_TitanSeatHandle") { layer = Layer("piece_nonsolid", 16) };
            // Parented to the throne copy, so the handle moves with it.
            handle.transform.SetParent(frame, false);
            handle.transform.localPosition = whole.center;
            handle.transform.localRotation = Quaternion.identity;
            handle.transform.localScale = Vector3.one;

            BoxCollider box = handle.AddComponent<BoxCollider>();
            // 0.1 added to each size, which is 0.05 of margin on every side.
            box.size = whole.size + Vector3.one * 0.1f;

            return box;
        }

        static float Undo(float scale)
        {
            // The negated test also catches NaN, whose comparisons are all false.
            if (!(Mathf.Abs(scale) > 0.0001f) || !FxLocal.IsFinite(scale)) { return 1f; }
            return 1f / scale;
        }

        static int Layer(string name, int fallback)
        {
            int layer = LayerMask.NameToLayer(name);
            return layer < 0 ? fallback : layer;
        }

        // Whether a transform and its parents up to `top` are all active.
        static bool Shown(Transform at, Transform top)
        {
            // activeSelf is read rather than activeInHierarchy, so the answer ignores the inactive
            // sandbox above top. Reaching the scene root without meeting top also counts as shown.
            for (Transform t = at; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf) { return false; }
                if (t == top) { return true; }
            }
            return true;
        }

        // A collider's box in the frame's space; a point where the shape is
        // unknown.
        static Bounds LocalBounds(Collider collider, Transform frame)
        {
            Vector3 center, size;

            BoxCollider box = collider as BoxCollider;
            MeshCollider mesh = collider as MeshCollider;
            SphereCollider sphere = collider as SphereCollider;
            CapsuleCollider capsule = collider as CapsuleCollider;

            if (box != null)
            {
                center = box.center;
                size = box.size;
            }
            else if (mesh != null && mesh.sharedMesh != null)
            {
                center = mesh.sharedMesh.bounds.center;
                size = mesh.sharedMesh.bounds.size;
            }
            else if (sphere != null)
            {
                center = sphere.center;
                size = Vector3.one * (2f * sphere.radius);
            }
            else if (capsule != null)
            {
                center = capsule.center;
                size = new Vector3(2f * capsule.radius, 2f * capsule.radius, 2f * capsule.radius);
                // The capsule's long axis gets the height, but never less than the diameter:
                // radius 0.5, height 3 and direction 1 give (1, 3, 1).
                size[Mathf.Clamp(capsule.direction, 0, 2)] = Mathf.Max(capsule.height, 2f * capsule.radius);
            }
            else
            {
                // An unhandled collider type, or a mesh collider without a mesh, yields only its
                // position.
                return new Bounds(frame.InverseTransformPoint(collider.transform.position), Vector3.zero);
            }

            // Maps the collider's local space straight into the frame's space, including every
            // rotation and scale between them.
            Matrix4x4 toFrame = frame.worldToLocalMatrix * collider.transform.localToWorldMatrix;
            Bounds result = new Bounds(toFrame.MultiplyPoint3x4(center), Vector3.zero);
            Bounds local = new Bounds(center, size);
            // All eight corners are mapped, so a rotated box still ends up inside the axis-aligned
            // result.
            for (int i = 0; i < 8; i++)
            {
                result.Encapsulate(toFrame.MultiplyPoint3x4(BlueprintRocket.Corner(local, i)));
            }
            return result;
        }

        static void Grow(ref Bounds bounds, ref bool any, Collider collider, Transform frame)
        {
            Bounds local = LocalBounds(collider, frame);
            // The first collider replaces the default Bounds, so the frame's origin is not pulled
            // in by accident.
            if (!any) { bounds = local; any = true; return; }
            bounds.Encapsulate(local);
        }

        static string Kinds(Dictionary<string, int> kinds)
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, int> kind in kinds)
            {
                // Gives text such as "3 floor, 2 stair", in the dictionary's enumeration order.
                lines.Add(kind.Value.ToString() + " " + kind.Key);
            }
            return lines.Count > 0 ? string.Join(", ", lines.ToArray()) : "none";
        }

        static string NameOf(GameObject copy)
        {
            string name = copy != null ? copy.name : "?";
            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            // Drops the "(Clone)" suffix Unity adds. A name that begins with it is returned
            // unchanged.
            return clone > 0 ? name.Substring(0, clone) : name;
        }

        // ---- driven at runtime -------------------------------------------------

        // How far the stair is out, 0 = in, 1 = out (clamped); setting it moves
        // the sections.
        internal float Ramp
        {
            // Reads 0 before any ramp has been applied.
            get { return m_ramp < 0f ? 0f : m_ramp; }
            set
            {
                // NaN counts as 0 and other values are clamped, so 1.4 becomes 1. An unchanged
                // value moves nothing.
                float ramp = float.IsNaN(value) ? 0f : Mathf.Clamp01(value);
                if (ramp == m_ramp) { return; }

                m_ramp = ramp;
                Apply(ramp);
            }
        }

        internal string SeatAnimation { get; private set; } = DefaultSeatAnimation;
        internal Transform Seat { get; private set; }
        internal Collider SeatCollider { get; private set; }
        internal Bounds Inside { get; private set; }
        internal string Summary { get; private set; } = "";
        internal int Pieces { get; private set; }

        // His sections slide: position and turn along the path from where he
        // waits to each section's own place.
        void Apply(float ramp)
        {
            int count = m_sections.Length;
            float distance = 0f;
            for (int i = 0; i < count; i++)
            {
                // The distance is cumulative: section i sits at the sum of SectionOut for sections
                // 0 to i. A null section still adds its share.
                distance += TitanRules.SectionOut(ramp, i, count);

                Transform section = m_sections[i];
                if (section == null) { continue; }

                Vector3 position;
                Quaternion turn;
                At(distance, out position, out turn);
                section.localPosition = position;
                section.localRotation = turn;
            }
        }

        // Where along the path `proud` sections are out: 0 = the stowed pose,
        // between two points blended.
        void At(float proud, out Vector3 position, out Quaternion rotation)
        {
            // With 4 path points there are 3 segments. A proud of 1.25 blends 0.25 of the way from
            // point 1 to point 2. A proud of 3 or more lands on segment 2 at blend 1, the last
            // point.
            int segments = m_path.Length - 1;
            if (segments <= 0)
            {
                // An empty path gives the origin, and a single point gives that point.
                position = segments == 0 ? m_path[0] : Vector3.zero;
                rotation = segments == 0 ? m_turns[0] : Quaternion.identity;
                return;
            }

            float at = Mathf.Clamp(proud, 0f, segments);
            int segment = Mathf.Min((int)at, segments - 1);
            float blend = at - segment;

            position = Vector3.Lerp(m_path[segment], m_path[segment + 1], blend);
            rotation = Quaternion.Slerp(m_turns[segment], m_turns[segment + 1], blend);
        }

        // Fit his stair to `count` sections (24 at most): each missing section
        // is a copy of the blueprint's last one, carried on along its last seam.
        internal int FitStair(int count)
        {
            int inside = m_built.Length;
            // Without a built stair, or when asked for fewer than one section, the stair is left
            // as it is.
            if (inside == 0 || count < 1) { return m_sections.Length; }

            count = Mathf.Min(count, TitanRules.MostStairPieces);

            // The axis is the last seam of the stock stair, else one down and
            // two along.
            Transform last = m_built[inside - 1];
            // The step between the last two stock places: places (0, 2, 4) and (0, 1.5, 5) give
            // the axis (0, -0.5, 1). The fallback is used when the stair has only one stock
            // section.
            Vector3 axis = inside >= 2 ? m_builtPath[inside] - m_builtPath[inside - 1] : new Vector3(0f, -1f, 2f);

            // Clones are only ever added, never destroyed. A null last section stops the loop,
            // which can leave the stair shorter than asked.
            while (inside + m_extra.Count < count && last != null)
            {
                // Each clone copies the last stock section under the same parent, pose included.
                // It is posed afresh once the ramp is applied again below.
                GameObject make = UnityEngine.Object.Instantiate(last.gameObject, last.parent, false);
                make.name = last.gameObject.name;
                m_extra.Add(make.transform);
            }

            int total = Mathf.Min(count, inside + m_extra.Count);

            m_sections = new Transform[total];
            m_path = new Vector3[total + 1];
            m_turns = new Quaternion[total + 1];

            m_path[0] = m_builtPath[0];
            m_turns[0] = m_builtTurns[0];

            for (int i = 0; i < total; i++)
            {
                bool stock = i < inside;
                m_sections[i] = stock ? m_built[i] : m_extra[i - inside];

                // The k-th extra section sits k axis steps beyond the last stock place and takes
                // the last stock turn.
                m_path[i + 1] = stock ? m_builtPath[i + 1] : m_builtPath[inside] + axis * (i - inside + 1);
                m_turns[i + 1] = stock ? m_builtTurns[i + 1] : m_builtTurns[inside];
            }

            // Sections beyond the new count are hidden rather than removed, so a later longer fit
            // can show them again.
            for (int i = 0; i < inside; i++) { if (m_built[i] != null) { m_built[i].gameObject.SetActive(i < total); } }
            for (int i = 0; i < m_extra.Count; i++) { if (m_extra[i] != null) { m_extra[i].gameObject.SetActive(inside + i < total); } }

            float ramp = Ramp;
            // Forgetting the current ramp makes the setter apply it again on the new path even
            // though the value is unchanged.
            m_ramp = -1f;
            Ramp = ramp;

            if (total != inside)
            {
                // Every call that ends with a count different from the blueprint's appends another
                // clause to the summary.
                Summary += string.Format(CultureInfo.InvariantCulture, "; the stair fitted to the ground at his spot: {0} section(s), its foot {1:F1} m ahead and {2:F1} m from his soles' height", total, TitanRules.StairFootForward(total), TitanRules.StairFootHeight(total));
            }

            return total;
        }
    }
}
