/*
 * Plans, digs and undoes terrain craters around a blast point by working on the zone heightmaps
 * and terrain records of the world. A Looker runs a survey in stages: it checks the inputs, reads
 * every zone in reach, reads ground zero, gathers the ground to leave alone, plans in slices and
 * then tallies. Warm can run that survey ahead in timed slices, and Check finishes it, reusing the
 * ahead plan only when Same finds nothing changed. Check wraps the finished survey in a one-use
 * ticket, and Dig turns the ticket into per-zone DigEdits, commits them through a TerrainCommitRun
 * and hands the rebuild to CraterRebuilds. The last few digs are kept as snapshots, so Undo can
 * restore one exactly or else clear every terrain edit within a radius.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    public static class Crater
    {
        /// <summary>
        /// Largest crater or reset radius, in metres, that is handled at all; GroundReach, Reach,
        /// Start and ResetWithin give 0 or refuse beyond it.
        /// </summary>
        private const double MaxReach = 400.0;
        /// <summary>
        /// A ticket from Check can be dug for this many seconds of Time.time; DigNow refuses it
        /// after that.
        /// </summary>
        private const float TicketSeconds = 60f;
        /// <summary>
        /// How many past digs the history keeps for exact undo; Remember drops the oldest beyond
        /// this count.
        /// </summary>
        private const int Remembered = 3;

        /// <summary>
        /// Metres added to the half-diagonal of a location's collider bounds, so the kept disc
        /// covers the corners of that box with some spare.
        /// </summary>
        private const float StaticMargin = 1.5f;
        /// <summary>
        /// Caps a location footprint's radius, and is also the horizontal distance from the
        /// location beyond which a collider is not counted as part of it.
        /// </summary>
        private const float MaxStaticReach = 48f;

        private const float UnderminedBy = 0.1f;     // m: more than this under a spared building, and the crater took its footing
        private const float PieceMargin = 4f;        // m: a building can stick out this far past the crater's reach

        /// <summary>
        /// Plan cells advanced per Step in the Planning stage, which keeps one Step bounded; it is
        /// also the entry count at which the footprint cache is emptied.
        /// </summary>
        private const int PlanSlice = 256;
        /// <summary>
        /// A look ahead older than this many real seconds is Stale: Warm replaces it and LookNow
        /// discards it.
        /// </summary>
        private const float AheadSeconds = 60f;
        /// <summary>
        /// Real seconds a look ahead keeps retrying when only paint-margin zones are not ready;
        /// after that it goes on and leaves those zones out.
        /// </summary>
        private const float AheadPatience = 1.5f;
        /// <summary>
        /// Real seconds between zone passes while a look ahead waits for zones to load.
        /// </summary>
        private const float AheadLookEvery = 0.25f;

        /// <summary>
        /// With LeaveWardGround false AddWards adds nothing, and with LeaveLocationGround false
        /// AddLocations adds nothing.
        /// </summary>
        private static readonly bool LeaveWardGround = true;
        private static readonly bool LeaveLocationGround = true;
        /// <summary>
        /// Names for keep reasons 0 to 3, indexed by CraterKeep.Reason and by the LeftAlone and
        /// Faded counters; Keep uses 0, 1 and 2, and index 3 only shows up through the plan's
        /// counters.
        /// </summary>
        private static readonly string[] ReasonNames = new[] { "protected location", "ward", "location ground", "under water" };
        /// <summary>
        /// Reused list handed to TerrainAccess.Scan by LookAt and DigEdit.Verify, so a zone scan
        /// does not allocate a new list.
        /// </summary>
        private static readonly List<ZDO> s_scratch = new List<ZDO>();
        /// <summary>
        /// Reused list for Piece.GetAllPiecesInRadius in Undermined, cleared before and after each
        /// use.
        /// </summary>
        private static readonly List<Piece> s_pieces = new List<Piece>();
        /// <summary>
        /// Layer mask for location colliders, built on first use in StaticFootprint; 0 means it has
        /// not been built yet.
        /// </summary>
        private static int s_staticMask;
        /// <summary>
        /// Location footprints by Unity instance ID; an entry holds only while the location stays
        /// at the position it was computed at.
        /// </summary>
        private static readonly Dictionary<int, Footprint> s_footprints = new Dictionary<int, Footprint>();
        /// <summary>
        /// Recent digs, oldest first, for exact undo; UndoNow drops entries that belong to another
        /// scene.
        /// </summary>
        private static readonly List<DigRecord> s_history = new List<DigRecord>();
        /// <summary>
        /// Successful digs this session; each crater takes the next number for its log lines and
        /// history entry.
        /// </summary>
        private static int s_digs;
        /// <summary>
        /// The look ahead that Warm is building. LookNow takes and clears it, so it is used at most
        /// once, and it is also cleared when Warm or Check throws.
        /// </summary>
        private static Looker s_ahead;
        /// <summary>
        /// Keeps Warm's failure warning to a single log line per session.
        /// </summary>
        private static bool s_warmFailureLogged;

        /// <summary>
        /// Last crater failure line from Report; only heads that begin "[Blast] crater" set it, so
        /// uncrater failures leave it unchanged.
        /// </summary>
        public static string LastLine { get; internal set; }

        /// <summary>
        /// Looks ahead of a blast that is on its way, within a budget of milliseconds per call.
        /// True once the look is done (or failed, in which case the landing does it all).
        /// </summary>
        public static bool Warm(Vector3 center, float blastRadius, float budgetMs)
        {
            try
            {
                // Start of the time budget. The do-while below always runs at least one step, so a
                // call can overrun a tiny budget by one step.
                long started = Stopwatch.GetTimestamp();
                Looker looker = s_ahead;
                // A fresh looker replaces the old one when there is none, when it was started for
                // another place, radius, setting or scene, when it is older than AheadSeconds, or
                // when a zone map it read has been destroyed. The new looker is marked as ahead,
                // so unready zones make it wait instead of refuse.
                if (looker == null || !looker.IsFor(center, blastRadius) || looker.Stale || !looker.StillThere())
                {
                    s_ahead = looker = new Looker(center, blastRadius, true, null);
                }
                if (looker.Done)
                {
                    return true;
                }
                // While the looker waits for zones, calls before NextLook do nothing and report
                // not done.
                if (looker.Waiting && Time.realtimeSinceStartup < looker.NextLook)
                {
                    return false;
                }
                looker.Waiting = false;
                looker.Calls++;
                // Steps until the survey finishes, starts waiting or spends the budget. Example:
                // with a 2 ms budget and steps of 0.8 ms, three steps run, since the checks after
                // the first two read 0.8 and 1.6 ms and only the third reads 2.4 ms.
                do
                {
                    looker.Step();
                } while (!looker.Done && !looker.Waiting && Milliseconds(started) < budgetMs);
                // Time is added up across calls so LookNow can report the whole cost of the look
                // ahead.
                looker.Milliseconds += Milliseconds(started);
                return looker.Done;
            }
            catch (Exception e)
            {
                // On any exception the look ahead is dropped and true is returned, so the caller
                // stops warming and Check does the whole survey at the landing.
                s_ahead = null;
                if (!s_warmFailureLogged)
                {
                    s_warmFailureLogged = true;
                    WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Blast] crater: the look ahead failed and is done at the landing instead (said once): " + e);
                }
                return true;
            }
        }

        /// <summary>
        /// Runs the landing survey and, unless it is refused, returns a one-use ticket holding it
        /// with a summary in note; otherwise returns null with the reason, including when the
        /// survey throws.
        /// </summary>
        public static CraterTicket Check(Vector3 center, float blastRadius, out string note)
        {
            try
            {
                Survey survey = LookNow(center, blastRadius);
                if (survey.Refusal != null)
                {
                    note = survey.Refusal;
                    string line = "[Blast] crater none at " + FxLocal.Vec(center) + " R=" + FxLocal.Num(blastRadius, 1) + ": " + survey.Refusal;
                    // Start forces DepthSetting to 0 when CraterDepth is off or not a positive
                    // number, so that refusal is logged as info while other refusals are logged as
                    // warnings.
                    if (survey.DepthSetting > 0f)
                    {
                        WeaponsOfMassDestructionPlugin.Log?.LogWarning(line);
                    }
                    else
                    {
                        WeaponsOfMassDestructionPlugin.Log?.LogInfo(line);
                    }
                    return null;
                }
                // The ticket carries the finished survey with its planned grid; DigNow checks the
                // world again before anything is written.
                note = Planned(survey);
                return new CraterTicket(survey);
            }
            catch (Exception e)
            {
                // A check that throws also drops any pending look ahead, so it is not offered
                // again.
                s_ahead = null;
                note = "the check failed (" + e.GetType().Name + ": " + e.Message + ")";
                WeaponsOfMassDestructionPlugin.Log?.LogError("[Blast] crater check failed at " + FxLocal.Vec(center) + ": " + e);
                return null;
            }
        }

        public static bool Dig(CraterTicket ticket, out string note)
        {
            try
            {
                // DigNow does the work; any exception becomes false with the exception's type and
                // message in the note.
                return DigNow(ticket, out note);
            }
            catch (Exception e)
            {
                note = "the dig failed (" + e.GetType().Name + ": " + e.Message + ")";
                WeaponsOfMassDestructionPlugin.Log?.LogError("[Blast] crater dig failed: " + e);
                return false;
            }
        }

        /// <summary>
        /// Undoes the crater under a point or clears a radius through UndoNow; exceptions become
        /// false with a note and an error line.
        /// </summary>
        public static bool Undo(Vector3 center, float radius, out string note)
        {
            try
            {
                return UndoNow(center, radius, out note);
            }
            catch (Exception e)
            {
                note = "it failed (" + e.GetType().Name + ": " + e.Message + ")";
                WeaponsOfMassDestructionPlugin.Log?.LogError("[Blast] uncrater failed at " + FxLocal.Vec(center) + ": " + e);
                return false;
            }
        }

        public static string Describe(Vector3 center, float blastRadius)
        {
            try
            {
                // Runs a full survey at once through Look, without touching the pending look
                // ahead, and reports it as text; nothing is dug.
                Survey survey = Look(center, blastRadius);
                StringBuilder text = new StringBuilder(640);
                text.Append("crater: CraterDepth ").Append(FxLocal.Num(survey.DepthSetting, 1))
                    .Append(", CraterRadiusFactor ").Append(FxLocal.Num(survey.FactorSetting, 2))
                    .Append(", paint ").Append(survey.Paint);
                if (!survey.Shape.IsEmpty)
                {
                    text.Append(": lip ").Append(Metres(survey.Shape.LipRadius))
                        .Append(" m, ").Append(Metres(survey.Shape.Depth))
                        .Append(" m deep, rim +").Append(Metres(survey.Shape.RimHeight))
                        .Append(" m, ground moved out to ").Append(Metres(survey.Shape.OuterRadius))
                        .Append(" m, painted out to ").Append(Metres(CraterProfile.PaintRadius(in survey.Shape, survey.Paint))).Append(" m");
                    // A floor is mentioned only when its radius exceeds half a metre, and it is
                    // printed as a diameter: a floor radius of 3.2 reads as 6.4 m across.
                    if (survey.Shape.FloorRadius > 0.5)
                    {
                        text.Append(", a floor ").Append(Metres(2.0 * survey.Shape.FloorRadius)).Append(" m across");
                    }
                }
                if (survey.Zones.Count > 0)
                {
                    text.Append("\ncrater zones: ").Append(survey.Zones.Count).Append(" in reach:");
                    for (int i = 0; i < survey.Zones.Count; i++)
                    {
                        ZoneFacts facts = survey.Zones[i];
                        text.Append(i == 0 ? " " : "; ").Append(facts.Zone.ToString()).Append(' ');
                        // A fault on a LeftOut zone means the crater goes on without that zone. A
                        // fault without LeftOut means the survey refused because of it, since a
                        // refusal on a moving zone comes before any zone is marked.
                        if (facts.Fault != null)
                        {
                            text.Append("NOT READY, ").Append(facts.Fault);
                            if (facts.LeftOut)
                            {
                                text.Append(" (it would only be painted: left out)");
                            }
                        }
                        else
                        {
                            text.Append("ready, ").Append(facts.State);
                            // Heights and texel counts exist only after Tally, which is also the
                            // step that sets Grid.
                            if (survey.Grid != null)
                            {
                                text.Append(", ").Append(facts.Heights).Append(" heights + ").Append(facts.Paints).Append(" texels");
                            }
                        }
                    }
                }
                if (survey.HaveGround)
                {
                    // Positive means ground zero is above the water: ground 28.5 with water at 30
                    // gives -1.5, printed as 1.5 m under.
                    float aboveWater = survey.Ground - survey.WaterLevel;
                    text.Append("\ncrater ground: ground zero ").Append(FxLocal.Num(Mathf.Abs(aboveWater), 1))
                        .Append(aboveWater >= 0f ? " m above" : " m under")
                        .Append(" the water; in reach: ").Append(survey.SacredInReach)
                        .Append(" protected location(s), ").Append(survey.WardsInReach)
                        .Append(" active ward(s), ").Append(survey.LocationsInReach)
                        .Append(" location(s) with parts that cannot be destroyed");
                    // The left-alone counts come from the plan, so they are shown only once the
                    // plan was tallied.
                    if (survey.Grid != null)
                    {
                        string masks = Masks(survey);
                        text.Append(masks.Length > 0 ? masks : "; nothing is left alone");
                    }
                }
                // Planned is only meaningful for a survey that was not refused.
                text.Append(survey.Refusal != null ? "\ncrater: NOT dug here: " + survey.Refusal : "\ncrater: would be dug: " + Planned(survey));
                return text.ToString();
            }
            catch (Exception e)
            {
                return "crater: could not be worked out (" + e.GetType().Name + ": " + e.Message + ")";
            }
        }

        public static bool Busy
        {
            // Passes CraterRebuilds.Busy through unchanged.
            get { return CraterRebuilds.Busy; }
        }

        /// <summary>
        /// Horizontal radius of moved ground for a blast of this radius under the current settings,
        /// from a shape at the origin with seed 0. It is 0 when nothing would be dug, when the
        /// radius exceeds MaxReach, when it is NaN (the negated comparison catches that) or when
        /// anything throws. Unbound settings fall back to depth 8 and factor 0.4.
        /// </summary>
        public static float GroundReach(float blastRadius)
        {
            try
            {
                float depth = Settings.CraterDepth != null ? Settings.CraterDepth.Value : 8f;
                float factor = Settings.CraterRadiusFactor != null ? Settings.CraterRadiusFactor.Value : 0.4f;
                CraterShape shape = CraterProfile.Make(0f, 0f, blastRadius, factor, depth, CraterProfile.WantedRim(blastRadius, factor), 0);
                return shape.IsEmpty || !(shape.OuterRadius <= MaxReach) ? 0f : (float)shape.OuterRadius;
            }
            catch (Exception)
            {
                return 0f;
            }
        }

        /// <summary>
        /// Like GroundReach, but includes the paint margin for the current scorch mode, so it is
        /// the full distance the crater can touch; anything outside (0, MaxReach] gives 0.
        /// </summary>
        public static float Reach(float blastRadius)
        {
            try
            {
                float depth = Settings.CraterDepth != null ? Settings.CraterDepth.Value : 8f;
                float factor = Settings.CraterRadiusFactor != null ? Settings.CraterRadiusFactor.Value : 0.4f;
                CraterShape shape = CraterProfile.Make(0f, 0f, blastRadius, factor, depth, CraterProfile.WantedRim(blastRadius, factor), 0);
                double reach = CraterProfile.Reach(in shape, PaintMode());
                return reach > 0.0 && reach <= MaxReach ? (float)reach : 0f;
            }
            catch (Exception)
            {
                return 0f;
            }
        }

        /// <summary>
        /// True only when all four game singletons exist; each survey, dig and undo checks it
        /// before touching zones.
        /// </summary>
        private static bool WorldIsOpen()
        {
            return ZNetScene.instance != null && ZoneSystem.instance != null && ZDOMan.instance != null && ZNet.instance != null;
        }

        /// <summary>
        /// Maps the scorch setting to a paint mode; an unbound setting and any value other than Off
        /// or Dirt give DirtAndBurnt.
        /// </summary>
        private static CraterPaintMode PaintMode()
        {
            if (Settings.ScorchPaint == null)
            {
                return CraterPaintMode.DirtAndBurnt;
            }
            switch (Settings.ScorchPaint.Value)
            {
                case ScorchMode.Off:
                    return CraterPaintMode.Off;
                case ScorchMode.Dirt:
                    return CraterPaintMode.Dirt;
                default:
                    return CraterPaintMode.DirtAndBurnt;
            }
        }

        /// <summary>
        /// An unbound StructureDamage setting counts as None, under which Tally checks every
        /// building piece for undermining.
        /// </summary>
        private static StructureDamageMode StructureMode()
        {
            if (Settings.StructureDamage == null)
            {
                return StructureDamageMode.None;
            }
            return Settings.StructureDamage.Value;
        }

        /// <summary>
        /// Runs a fresh survey to the end in one call and ignores any look ahead; only Describe
        /// uses it.
        /// </summary>
        private static Survey Look(Vector3 center, float blastRadius)
        {
            long started = Stopwatch.GetTimestamp();
            Looker looker = new Looker(center, blastRadius, false, null);
            while (!looker.Done)
            {
                looker.Step();
            }
            looker.Survey.Milliseconds = Milliseconds(started);
            return looker.Survey;
        }

        /// <summary>
        /// Runs the survey for a landing. The pending look ahead is taken and cleared first; it
        /// lends its protected discs as a hint and, if still valid, its plan. The current looker
        /// always redoes the stages up to Planning itself, so Same can compare two readings of the
        /// world before the ahead plan is trusted.
        /// </summary>
        private static Survey LookNow(Vector3 center, float blastRadius)
        {
            long started = Stopwatch.GetTimestamp();
            Looker ahead = s_ahead;
            s_ahead = null;
            if (ahead != null && (!ahead.IsFor(center, blastRadius) || ahead.Stale))
            {
                ahead = null;
            }
            Looker now = new Looker(center, blastRadius, false, ahead);
            // Stops at the Planning stage or at an earlier refusal; at that point the planner
            // exists but has not advanced.
            while (!now.Done && now.Stage < Looker.Planning)
            {
                now.Step();
            }
            Survey survey = now.Survey;
            if (ahead != null)
            {
                survey.AheadMs = ahead.Milliseconds;
                survey.AheadCalls = ahead.Calls;
                string difference;
                // Done can only mean a refusal here, because the loop above stops at Planning,
                // which comes before Finished.
                if (now.Done)
                {
                    survey.AheadNote = "not needed";
                }
                else if (ahead.Planner == null)
                {
                    // Without a planner the look ahead never got past reading zones and keeps: it
                    // was either waiting for zones or had not been stepped that far.
                    survey.AheadNote = ahead.Waiting ? "not used: the zones were not ready in time" : "not used: it had not come to the plan";
                }
                else if (Same(ahead, now, out difference))
                {
                    // Share of the plan already advanced ahead, worked out in 64 bits so large
                    // cell counts cannot overflow: 3,000 planned of 12,000 cells gives 25 %. A
                    // plan with no cells counts as 100 %.
                    int percent = ahead.Planner.Cells > 0 ? (int)(100L * ahead.Planner.Planned / ahead.Planner.Cells) : 100;
                    // Adopts the ahead planner with its progress and the keeps it was built on, so
                    // the loop below only finishes the remaining slices and the tally.
                    now.TakePlanFrom(ahead);
                    survey.AheadNote = percent >= 100 ? "used" : "used, " + percent.ToString() + " % of the plan";
                }
                else
                {
                    survey.AheadNote = "not used: " + difference;
                }
            }
            // Finishes planning and tallying; because this looker is not ahead, the tally also
            // runs the undermining check.
            while (!now.Done)
            {
                now.Step();
            }
            survey.Milliseconds = Milliseconds(started);
            return survey;
        }

        /// <summary>
        /// Decides whether a look ahead still matches what the current look read. Shape, paint mode
        /// and water level must match exactly. Each zone must have been read ahead with the same
        /// ready status and, when ready, the same heightmap object, map height, record, edit count,
        /// data revision and height sample. The kept discs must match as a multiset. The first
        /// difference found is returned as a sentence for the log.
        /// </summary>
        private static bool Same(Looker ahead, Looker now, out string difference)
        {
            Survey then = ahead.Survey;
            Survey current = now.Survey;
            if (then.Shape.LipRadius != current.Shape.LipRadius || then.Shape.Depth != current.Shape.Depth
                || then.Shape.RimHeight != current.Shape.RimHeight || then.Shape.Seed != current.Shape.Seed
                || then.Shape.CenterX != current.Shape.CenterX || then.Shape.CenterZ != current.Shape.CenterZ
                || then.Paint != current.Paint || then.WaterLevel != current.WaterLevel)
            {
                difference = "the crater's settings changed";
                return false;
            }
            if (then.Zones.Count != current.Zones.Count)
            {
                difference = "the zones in reach changed";
                return false;
            }
            for (int i = 0; i < current.Zones.Count; i++)
            {
                ZoneFacts facts = current.Zones[i];
                ZoneFacts earlier;
                // Zones are matched by key through ByZone, not by their order in the list.
                if (!ahead.ByZone.TryGetValue(facts.Zone, out earlier))
                {
                    difference = "zone " + facts.Zone.ToString() + " was not looked at ahead";
                    return false;
                }
                if (earlier.LeftOut != facts.LeftOut)
                {
                    difference = "zone " + facts.Zone.ToString() + (facts.LeftOut ? " is no longer ready" : " has become ready since");
                    return false;
                }
                // Left-out zones get no edit, so their terrain is not compared.
                if (!facts.LeftOut)
                {
                    if (!ReferenceEquals(earlier.Map, facts.Map) || earlier.MapHeight != facts.MapHeight)
                    {
                        difference = "zone " + facts.Zone.ToString() + " has other terrain than was read";
                        return false;
                    }
                    if (earlier.HasRecord != facts.HasRecord || !ReferenceEquals(earlier.Record, facts.Record)
                        || earlier.Operations != facts.Operations || earlier.Revision != facts.Revision)
                    {
                        difference = "zone " + facts.Zone.ToString() + " was edited since it was read";
                        return false;
                    }
                    if (earlier.Sample != facts.Sample)
                    {
                        difference = "the ground of zone " + facts.Zone.ToString() + " changed since it was read";
                        return false;
                    }
                }
            }
            List<CraterKeep> keptThen = ahead.Keeps;
            List<CraterKeep> keptNow = now.Keeps;
            if (keptThen.Count != keptNow.Count)
            {
                difference = "the ground that is left alone changed (" + keptThen.Count.ToString() + " place(s) then, " + keptNow.Count.ToString() + " now)";
                return false;
            }
            // Each earlier keep can pair with at most one current keep. Example: earlier {A, A}
            // against now {A, B} pairs the first A, then finds no partner for B.
            bool[] matched = keptThen.Count > 0 ? new bool[keptThen.Count] : null;
            for (int i = 0; i < keptNow.Count; i++)
            {
                bool found = false;
                for (int j = 0; j < keptThen.Count && !found; j++)
                {
                    if (!matched[j] && keptThen[j].X == keptNow[i].X && keptThen[j].Z == keptNow[i].Z
                        && keptThen[j].Radius == keptNow[i].Radius && keptThen[j].Reason == keptNow[i].Reason
                        && keptThen[j].PaintToo == keptNow[i].PaintToo)
                    {
                        matched[j] = true;
                        found = true;
                    }
                }
                if (!found)
                {
                    // KeepNames runs parallel to Keeps, so index i names the current disc that
                    // found no partner.
                    difference = "the ground that is left alone changed (" + now.KeepNames[i] + ")";
                    return false;
                }
            }
            difference = null;
            return true;
        }

        /// <summary>
        /// Reads one zone and records either a Fault sentence or the facts that the plan and the
        /// write rely on. The checks run in order: loaded, heightmap found, heights and paint
        /// readable, no terrain or building record still waiting for its object, at most one
        /// terrain record, the record found is the one the game uses, its arrays readable, its view
        /// valid and not held by another player's game. A zone with no record yet counts as ready,
        /// and DigEdit creates the record.
        /// </summary>
        private static ZoneFacts LookAt(CraterZone zone)
        {
            ZoneFacts facts = new ZoneFacts { Zone = zone };
            if (!ZoneSystem.instance.IsZoneLoaded(TerrainAccess.ZoneId(zone)))
            {
                facts.Fault = "is not loaded";
                return facts;
            }
            string why;
            facts.Map = TerrainAccess.FindMap(zone, out why);
            if (facts.Map == null)
            {
                facts.Fault = why;
                return facts;
            }
            facts.MapHeight = facts.Map.transform.position.y;
            try
            {
                // Reading one height and one paint value throws while the heightmap is not built,
                // and the catch turns that into the fault; the sample hash is taken inside the
                // same guard.
                facts.Map.GetHeight(0, 0);
                facts.Map.GetPaintMask(0, 0);
                facts.Sample = SampleOf(facts.Map);
            }
            catch (Exception)
            {
                facts.Fault = "has terrain that is not built yet";
                return facts;
            }
            TerrainAccess.Sector sector = TerrainAccess.Scan(zone, s_scratch);
            if (sector.Waiting > 0)
            {
                facts.Fault = "is still loading (" + sector.Waiting.ToString() + " terrain or building record(s) without their object, first: " + sector.FirstWaiting + ")";
                return facts;
            }
            if (sector.Records > 1)
            {
                facts.Fault = "has " + sector.Records.ToString() + " terrain records (the game has a duplicate to clean up)";
                return facts;
            }
            // The record the game finds for this map's position, compared below with what the scan
            // found in the zone itself.
            TerrainComp used = TerrainComp.FindTerrainCompiler(facts.Map.transform.position);
            if (sector.Records == 0)
            {
                // No record in the zone while the game still finds one for this map means the
                // record in use lies outside the zone.
                if (used != null)
                {
                    facts.Fault = "has a terrain record that is not in its own zone";
                    return facts;
                }
                facts.State = "no terrain record yet (one is made at the dig)";
                return facts;
            }
            if (sector.Record == null || used != sector.Record)
            {
                facts.Fault = "has a terrain record the game does not use for it";
                return facts;
            }
            TerrainAccess.Arrays arrays;
            if (!TerrainAccess.TryGetArrays(sector.Record, out arrays, out why))
            {
                facts.Fault = why;
                return facts;
            }
            ZNetView view = sector.Record.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                facts.Fault = "has a terrain record that is not valid";
                return facts;
            }
            if (TerrainAccess.HeldByAnother(view))
            {
                facts.Fault = "has a terrain record that belongs to another player's game (craters in multiplayer come with a later version)";
                return facts;
            }
            facts.Record = sector.Record;
            facts.HasRecord = true;
            // The record, edit count and data revision are kept so that Same and DigEdit.Verify
            // can tell whether the zone changed after this read.
            facts.Operations = TerrainAccess.Operations(sector.Record);
            facts.Revision = view.GetZDO().DataRevision;
            facts.State = view.IsOwner() ? "terrain record ours" : "terrain record free (claimed at the dig)";
            return facts;
        }

        /// <summary>
        /// Cheap fingerprint of a heightmap: a 9 by 9 grid of heights at every 8th vertex from 0 to
        /// 64, folded into a hash with the usual 17/31 scheme, where int overflow simply wraps.
        /// Same uses it as a further check after the record counters.
        /// </summary>
        private static int SampleOf(Heightmap map)
        {
            int hash = 17;
            for (int z = 0; z <= 64; z += 8)
            {
                for (int x = 0; x <= 64; x += 8)
                {
                    hash = hash * 31 + map.GetHeight(x, z).GetHashCode();
                }
            }
            return hash;
        }

        /// <summary>
        /// Refuses the first disc whose x, z or radius is not finite and returns its name, or
        /// unnamed, for the refusal. The y value is not checked because CraterKeep holds only X, Z
        /// and Radius.
        /// </summary>
        private static bool Placed(List<ProtectedDisc> discs, out string unplaced)
        {
            for (int i = 0; i < discs.Count; i++)
            {
                if (!FxLocal.IsFinite(discs[i].Center.x) || !FxLocal.IsFinite(discs[i].Center.z) || !FxLocal.IsFinite(discs[i].Radius))
                {
                    unplaced = discs[i].Name ?? "unnamed";
                    return false;
                }
            }
            unplaced = null;
            return true;
        }

        /// <summary>
        /// Adds one disc for each enabled, player-owned ward with a positive radius whose area
        /// comes within reach of the centre. Nothing is added when StructureDamage is Everything.
        /// Example: a ward of radius 32 standing 60 m away counts once reach is at least 28.
        /// </summary>
        private static void AddWards(Vector3 center, float reach, List<ProtectedDisc> into, StructureDamageMode structures)
        {
            if (!LeaveWardGround || structures == StructureDamageMode.Everything)
            {
                return;
            }
            IReadOnlyList<PrivateArea> wards = GamePlaces.Wards();
            for (int i = 0; i < wards.Count; i++)
            {
                PrivateArea ward = wards[i];
                if (ward == null || ward.m_ownerFaction != Character.Faction.Players || !(ward.m_radius > 0f))
                {
                    continue;
                }
                ZNetView view = ward.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.GetZDO().GetBool(ZDOVars.s_enabled, false))
                {
                    continue;
                }
                Vector3 position = ward.transform.position;
                // Distance from the centre to the nearest edge of the ward disc, compared with
                // reach.
                if (Flat(position - center) - ward.m_radius <= reach)
                {
                    into.Add(new ProtectedDisc { Center = position, Radius = ward.m_radius, Name = "ward" });
                }
            }
        }

        /// <summary>
        /// Adds footprint discs of nearby locations. It skips any location that Protection.IsDoomed
        /// reports for this blast, and any whose position lies more than 96 m beyond reach, before
        /// building the dearer footprint.
        /// </summary>
        private static void AddLocations(Vector3 center, float reach, List<ProtectedDisc> into, float blastRadius)
        {
            if (!LeaveLocationGround)
            {
                return;
            }
            IReadOnlyList<Location> locations = GamePlaces.Locations();
            for (int i = 0; i < locations.Count; i++)
            {
                Location location = locations[i];
                if (location == null || Flat(location.transform.position - center) > reach + 96f || Protection.IsDoomed(location, center, blastRadius))
                {
                    continue;
                }
                ProtectedDisc disc = StaticFootprint(location);
                // Empty footprints with radius 0 are never kept, and the edge test is the same as
                // for wards.
                if (disc.Radius > 0f && Flat(disc.Center - center) - disc.Radius <= reach)
                {
                    into.Add(disc);
                }
            }
        }

        /// <summary>
        /// Builds a flat disc around a location's enabled, non-trigger colliders on the Default,
        /// static_solid and piece layers. Colliders inside dungeons, with non-finite bounds or more
        /// than MaxStaticReach from the location are skipped. The disc is centred on the union of
        /// their horizontal bounds: x from 10 to 16 and z from 0 to 8 give half-extents 3 and 4, a
        /// half-diagonal of 5 and a radius of 6.5. Results are cached per instance.
        /// </summary>
        private static ProtectedDisc StaticFootprint(Location location)
        {
            int id = location.GetInstanceID();
            Vector3 position = location.transform.position;
            Footprint cached;
            // A cached disc is reused only while Unity's Vector3 equality, which allows a tiny
            // tolerance, finds the location where it was.
            if (s_footprints.TryGetValue(id, out cached) && cached.At == position)
            {
                return cached.Disc;
            }
            ProtectedDisc disc = default(ProtectedDisc);
            string name = Utils.GetPrefabName(location.gameObject);
            try
            {
                if (s_staticMask == 0)
                {
                    s_staticMask = LayerMask.GetMask(new[] { "Default", "static_solid", "piece" });
                }
                // The false argument means colliders on inactive children are not gathered.
                Collider[] colliders = location.GetComponentsInChildren<Collider>(false);
                bool found = false;
                float minX = 0f;
                float maxX = 0f;
                float minZ = 0f;
                float maxZ = 0f;
                for (int i = 0; i < colliders.Length; i++)
                {
                    Collider collider = colliders[i];
                    if (collider == null || !collider.enabled || collider.isTrigger || ((1 << collider.gameObject.layer) & s_staticMask) == 0)
                    {
                        continue;
                    }
                    Bounds bounds = collider.bounds;
                    if (Character.InInterior(bounds.center) || !FxLocal.IsFinite(bounds.center) || !FxLocal.IsFinite(bounds.extents)
                        || Flat(bounds.center - position) > MaxStaticReach)
                    {
                        continue;
                    }
                    if (!found)
                    {
                        minX = bounds.min.x;
                        maxX = bounds.max.x;
                        minZ = bounds.min.z;
                        maxZ = bounds.max.z;
                        found = true;
                    }
                    else
                    {
                        if (bounds.min.x < minX) minX = bounds.min.x;
                        if (bounds.max.x > maxX) maxX = bounds.max.x;
                        if (bounds.min.z < minZ) minZ = bounds.min.z;
                        if (bounds.max.z > maxZ) maxZ = bounds.max.z;
                    }
                }
                // With no qualifying collider the default disc of radius 0 stays; it is cached
                // like any other and AddLocations ignores it.
                if (found)
                {
                    float halfX = 0.5f * (maxX - minX);
                    float halfZ = 0.5f * (maxZ - minZ);
                    disc = new ProtectedDisc
                    {
                        Center = new Vector3(0.5f * (minX + maxX), position.y, 0.5f * (minZ + maxZ)),
                        Radius = Mathf.Min(Mathf.Sqrt(halfX * halfX + halfZ * halfZ) + StaticMargin, MaxStaticReach),
                        Name = name
                    };
                }
            }
            catch (Exception)
            {
                // If reading colliders throws, the location's exterior radius around its position
                // is used, capped the same way; a non-positive or non-finite value gives an empty
                // disc.
                float exterior = location.m_exteriorRadius;
                disc = exterior > 0f && FxLocal.IsFinite(exterior)
                    ? new ProtectedDisc { Center = position, Radius = Mathf.Min(exterior, MaxStaticReach), Name = name }
                    : default(ProtectedDisc);
            }
            // Once the cache holds more than PlanSlice entries it is emptied whole rather than
            // trimmed.
            if (s_footprints.Count > PlanSlice)
            {
                s_footprints.Clear();
            }
            s_footprints[id] = new Footprint { At = position, Disc = disc };
            return disc;
        }

        /// <summary>
        /// Counts building pieces standing where the plan lowers ground. Pieces inside dungeons, or
        /// more than OuterRadius plus PieceMargin away horizontally, are skipped, and with
        /// playerBuiltOnly only player-placed pieces count. A piece is undermined when any of the
        /// nine grid cells at offsets -2, 0 and +2 m around its rounded position drops by more than
        /// UnderminedBy. The first such piece's prefab name comes back as the example.
        /// </summary>
        private static int Undermined(Survey survey, CraterGrid grid, bool playerBuiltOnly, out string example)
        {
            example = null;
            float reach = (float)survey.Shape.OuterRadius + PieceMargin;
            s_pieces.Clear();
            // The search radius is 64 m wider than reach, and the exact horizontal distance filter
            // comes below.
            Piece.GetAllPiecesInRadius(survey.Center, reach + 64f, s_pieces);
            int count = 0;
            for (int i = 0; i < s_pieces.Count; i++)
            {
                Piece piece = s_pieces[i];
                if (piece == null || (playerBuiltOnly && !piece.IsPlacedByPlayer()))
                {
                    continue;
                }
                Vector3 position = piece.transform.position;
                if (Character.InInterior(position) || Flat(position - survey.Center) > reach)
                {
                    continue;
                }
                // Example: a piece at x 10.4 and z -3.6 is tested at cells x 8, 10, 12 and z -6,
                // -4, -2; cells off the grid, where IndexOf is below 0, are ignored.
                int x = Mathf.RoundToInt(position.x);
                int z = Mathf.RoundToInt(position.z);
                bool undermined = false;
                for (int dz = -2; dz <= 2 && !undermined; dz += 2)
                {
                    for (int dx = -2; dx <= 2; dx += 2)
                    {
                        int cell = grid.IndexOf(x + dx, z + dz);
                        if (cell >= 0 && grid.Delta[cell] < -UnderminedBy)
                        {
                            undermined = true;
                            break;
                        }
                    }
                }
                if (undermined)
                {
                    count++;
                    if (example == null)
                    {
                        example = Utils.GetPrefabName(piece.gameObject);
                    }
                }
            }
            s_pieces.Clear();
            return count;
        }

        /// <summary>
        /// Horizontal distance: the vertical part of the offset is dropped before taking the
        /// length.
        /// </summary>
        private static float Flat(Vector3 offset)
        {
            offset.y = 0f;
            return offset.magnitude;
        }

        /// <summary>
        /// One-line summary of a planned crater for notes, with the left-alone and left-out parts
        /// appended when there are any.
        /// </summary>
        private static string Planned(Survey survey)
        {
            return "lip " + Metres(survey.Shape.LipRadius) + " m, " + Metres(survey.Shape.Depth) + " m deep, "
                + survey.Vertices.ToString() + " vertices (deepest " + FxLocal.Num(survey.Deepest, 2) + " m, highest +"
                + FxLocal.Num(survey.Highest, 2) + " m) in " + survey.HeightZones.ToString() + " zone(s), "
                + survey.Texels.ToString() + " paint texels (" + survey.PaintZones.ToString() + " more zone(s) get paint only)"
                + Masks(survey) + LeftOut(survey);
        }

        /// <summary>
        /// Lists, in reason order, each keep reason that left ground alone or faded it, then the
        /// names of the keeps that masked ground. It returns an empty string when no reason has a
        /// count, even if names exist.
        /// </summary>
        private static string Masks(Survey survey)
        {
            StringBuilder text = null;
            for (int reason = 0; reason < 4; reason++)
            {
                if (survey.LeftAlone[reason] + survey.Faded[reason] != 0)
                {
                    text = text == null ? new StringBuilder("; left alone: ") : text.Append(", ");
                    text.Append(survey.LeftAlone[reason]).Append(' ').Append(ReasonNames[reason])
                        .Append(" (+").Append(survey.Faded[reason]).Append(" faded)");
                }
            }
            if (text == null)
            {
                return "";
            }
            if (survey.MaskedBy.Count > 0)
            {
                text.Append(" [").Append(string.Join(", ", survey.MaskedBy)).Append(']');
            }
            return text.ToString();
        }

        /// <summary>
        /// Empty unless some zones at the paint edge were left out.
        /// </summary>
        private static string LeftOut(Survey survey)
        {
            if (survey.LeftOutZones != 0)
            {
                return "; " + survey.LeftOutZones.ToString() + " zone(s) at the edge of the paint left out, "
                    + survey.Unpainted.ToString() + " texels unpainted (first: " + survey.FirstLeftOut + ")";
            }
            return "";
        }

        /// <summary>
        /// Turns a ticket into a crater. The ticket is marked used before any check, so a refused
        /// ticket cannot be tried again. The world is checked again: session switch, game switch,
        /// same scene, ticket age, a plan present and no crater being written. Then one edit is
        /// made for each zone that gets writes, and the commit starts.
        /// </summary>
        private static bool DigNow(CraterTicket ticket, out string note)
        {
            if (ticket == null)
            {
                note = "there is no ticket (the check said no)";
                return false;
            }
            if (ticket.Used)
            {
                note = "this ticket was already used";
                return false;
            }
            ticket.Used = true;
            Survey survey = ticket.Survey;
            string place = "at " + FxLocal.Vec(survey.Center) + " R=" + FxLocal.Num(survey.BlastRadius, 1);
            string refusal = null;
            string why;
            if (!TerrainAccess.Ready(out why))
            {
                refusal = "switched off for this session: " + why;
            }
            else if (TerrainOp.m_forceDisableTerrainOps)
            {
                refusal = "terrain changes are switched off in the game";
            }
            else if (!WorldIsOpen() || ZNetScene.instance != ticket.Scene)
            {
                refusal = "the world is not the one that was checked";
            }
            else if (Time.time < ticket.MadeAt || Time.time - ticket.MadeAt > TicketSeconds)
            {
                refusal = "the check is more than " + FxLocal.Num(TicketSeconds, 0) + " s old";
            }
            else if (survey.Grid == null || survey.Refusal != null)
            {
                refusal = "the ticket holds no plan";
            }
            else if (CraterRebuilds.Writing)
            {
                refusal = "the last crater is still being written";
            }
            if (refusal != null)
            {
                note = refusal;
                WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Blast] crater NOT dug " + place + ": " + refusal);
                return false;
            }
            WriteRun run = NewRun();
            List<ITerrainEdit> edits = new List<ITerrainEdit>();
            // Two passes put every zone with height changes before the paint-only zones; left-out
            // zones and zones with nothing planned get no edit.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < survey.Zones.Count; i++)
                {
                    ZoneFacts facts = survey.Zones[i];
                    if (facts.LeftOut)
                    {
                        continue;
                    }
                    if (pass == 0 ? facts.Heights > 0 : facts.Heights == 0 && facts.Paints > 0)
                    {
                        edits.Add(new DigEdit(survey, facts, run));
                    }
                }
            }
            TerrainCommitRun commit = new TerrainCommitRun(edits);
            long started = Stopwatch.GetTimestamp();
            // The first step runs at once. A run that is already finished after it is reported
            // here as a failure, and no job is made.
            commit.Step();
            if (commit.Finished)
            {
                CommitResult result = commit.Result;
                note = Failure(result);
                Report("[Blast] crater NOT dug " + place + ": ", result);
                return false;
            }
            // Wake is the moved-ground radius only when some zone changes heights, and 0 when only
            // paint changes.
            CraterRebuilds.Job job = new CraterRebuilds.Job
            {
                Title = "crater",
                Pending = "[Blast] crater NOT dug " + place + ": ",
                Center = survey.Center,
                Reach = (float)survey.Reach,
                Wake = survey.HeightZones > 0 ? (float)survey.Shape.OuterRadius : 0f,
                Scene = ZNetScene.instance,
                Commit = commit,
                WriteMs = Milliseconds(started),
                WriteFrames = 1
            };
            // Dug runs when the commit has ended and checks result.Done itself; its false answer
            // means the crater was not dug.
            job.OnCommitted = finished => Dug(finished, survey, edits, run, place);
            string summary = "lip " + Metres(survey.Shape.LipRadius) + " m, " + Metres(survey.Shape.Depth) + " m deep, "
                + survey.HeightZones.ToString() + "+" + survey.PaintZones.ToString() + " zones, " + survey.Vertices.ToString() + " vertices";
            // When CraterRebuilds takes the job, this call returns and the commit goes on in later
            // frames.
            if (CraterRebuilds.Add(job))
            {
                note = "crater under way: " + summary + "; its zones are prepared over the next frames, written and saved in one, then rebuilt one a frame";
                return true;
            }
            // Without a driver the commit is stepped to its end in this frame, handled as the job
            // would be, and rebuilt at once; by then Dug has already counted this crater in s_digs
            // for the note.
            while (!commit.Step())
            {
            }
            job.Committed = true;
            if (!job.OnCommitted(job))
            {
                note = Failure(commit.Result);
                return false;
            }
            CraterRebuilds.RunNow(job);
            note = "crater #" + s_digs.ToString() + ": " + summary + "; written and rebuilt in one frame (no driver to spread it with)";
            return true;
        }

        /// <summary>
        /// Commit callback. On success it numbers the crater, remembers its snapshots for undo,
        /// writes the job's log head and tail, and fills in one map, one paint-only flag and -1 ms
        /// for each edit. On failure it only reports.
        /// </summary>
        private static bool Dug(CraterRebuilds.Job job, Survey survey, List<ITerrainEdit> edits, WriteRun run, string place)
        {
            CommitResult result = job.Commit.Result;
            if (!result.Done)
            {
                Report("[Blast] crater NOT dug " + place + ": ", result);
                return false;
            }
            s_digs++;
            Remember(survey, edits, s_digs);
            CraterShape shape = survey.Shape;
            string masks = Masks(survey);
            job.Head = "[Blast] crater #" + s_digs.ToString() + " " + place
                + " lip=" + Metres(shape.LipRadius) + " depth=" + Metres(shape.Depth) + " rim=" + Metres(shape.RimHeight)
                + " paint=" + survey.Paint.ToString() + " seed=" + shape.Seed.ToString()
                + ": zones written " + edits.Count.ToString() + " of " + survey.Zones.Count.ToString() + " in reach ("
                + survey.HeightZones.ToString() + " height, " + survey.PaintZones.ToString() + " paint only), records made "
                + run.Created.ToString() + ", claimed " + run.Claimed.ToString()
                + "; vertices changed " + run.Tally.Vertices.ToString() + " (lowered " + run.Tally.Lowered.ToString()
                + ", raised " + run.Tally.Raised.ToString() + ", stopped at the limit " + run.Tally.Limited.ToString()
                + ", holes left " + run.Tally.Holes.ToString() + "), deepest " + FxLocal.Num(run.Tally.Deepest, 2)
                + " m, highest +" + FxLocal.Num(run.Tally.Highest, 2) + " m; paint texels " + survey.Texels.ToString()
                + " (dirt " + survey.Dirt.ToString() + ", burnt " + survey.Burnt.ToString() + ")"
                + (masks.Length > 0 ? masks : "; left alone: nothing")
                + "; check " + FxLocal.Num(survey.Milliseconds, 2) + " ms, write " + FxLocal.Num(Milliseconds(run.WriteTicks, 0L), 2)
                + " ms, save " + FxLocal.Num(Milliseconds(run.SaveTicks, 0L), 2) + " ms";
            job.Tail = "; looked ahead " + FxLocal.Num(survey.AheadMs, 1) + " ms in " + survey.AheadCalls.ToString()
                + " call(s) (" + survey.AheadNote + "), prepared " + FxLocal.Num(Milliseconds(run.PrepareTicks, 0L), 1)
                + " ms over " + job.WriteFrames.ToString() + " frame(s), written and saved in one frame of "
                + FxLocal.Num(job.CommitMs, 1) + " ms (quick save " + run.Quick.ToString() + " of " + edits.Count.ToString() + " zones)"
                + (survey.LeftOutZones > 0 ? LeftOut(survey) : "")
                + (run.Again > 0 ? "; " + run.Again.ToString() + " zone(s) copied again at the write (edited by something else meanwhile)" : "");
            job.Frame = Time.frameCount;
            job.Maps = new Heightmap[edits.Count];
            job.PaintOnly = new bool[edits.Count];
            job.Milliseconds = new float[edits.Count];
            for (int i = 0; i < edits.Count; i++)
            {
                // Each edit from DigNow is a DigEdit, so the cast to RecordEdit holds.
                RecordEdit edit = (RecordEdit)edits[i];
                job.Maps[i] = edit.Terrain;
                job.PaintOnly[i] = edit.PaintOnly;
                job.Milliseconds[i] = -1f;
            }
            return true;
        }

        /// <summary>
        /// The result text says that nothing was changed only when no zone failed to be put back.
        /// </summary>
        private static string Failure(CommitResult result)
        {
            string text = result.Zone + " failed at the " + result.Stage + " (" + result.Failure + ")";
            if (result.RollbackFailures > 0)
            {
                return text + "; " + result.RollbackFailures.ToString() + " ZONE(S) COULD NOT BE PUT BACK: " + result.RollbackNote;
            }
            return text + "; nothing was changed";
        }

        /// <summary>
        /// Logs a commit failure. Rollback failures make it an error with a restore hint; otherwise
        /// it is a warning.
        /// </summary>
        private static void Report(string head, CommitResult result)
        {
            string line = head + Failure(result);
            if (head.StartsWith("[Blast] crater", StringComparison.Ordinal))
            {
                LastLine = line;
            }
            if (result.RollbackFailures > 0)
            {
                WeaponsOfMassDestructionPlugin.Log?.LogError(line + ". The ground may show a step where zones meet: restore the world from its backup.");
                return;
            }
            WeaponsOfMassDestructionPlugin.Log?.LogWarning(line);
        }

        /// <summary>
        /// Queues a rebuild for edits that are already committed, as after an undo or reset, or
        /// rebuilds at once when CraterRebuilds does not take the job.
        /// </summary>
        private static void Rebuild(string head, string title, List<ITerrainEdit> edits, Vector3 center, float reach, float wake)
        {
            CraterRebuilds.Job job = new CraterRebuilds.Job
            {
                Title = title,
                Head = head,
                Center = center,
                Reach = reach,
                Wake = wake,
                Scene = ZNetScene.instance,
                Frame = Time.frameCount,
                Committed = true,
                Maps = new Heightmap[edits.Count],
                PaintOnly = new bool[edits.Count],
                Milliseconds = new float[edits.Count]
            };
            for (int i = 0; i < edits.Count; i++)
            {
                RecordEdit edit = (RecordEdit)edits[i];
                job.Maps[i] = edit.Terrain;
                job.PaintOnly[i] = edit.PaintOnly;
                job.Milliseconds[i] = -1f;
            }
            if (!CraterRebuilds.Add(job))
            {
                CraterRebuilds.RunNow(job);
            }
        }

        /// <summary>
        /// Stores, for each written zone, the snapshot taken just before the write and the edit
        /// count after it; RestoreEdit later requires that count to be unchanged. Only the last
        /// Remembered digs stay.
        /// </summary>
        private static void Remember(Survey survey, List<ITerrainEdit> edits, int number)
        {
            DigRecord record = new DigRecord
            {
                Number = number,
                Scene = ZNetScene.instance,
                Center = survey.Center,
                OuterRadius = (float)survey.Shape.OuterRadius,
                Reach = (float)survey.Reach,
                Zones = new ZoneMemory[edits.Count]
            };
            for (int i = 0; i < edits.Count; i++)
            {
                RecordEdit edit = (RecordEdit)edits[i];
                record.Zones[i] = new ZoneMemory { Zone = edit.Id, Before = edit.Before, OperationsAfter = edit.OperationsAfter, PaintOnly = edit.PaintOnly };
            }
            s_history.Add(record);
            while (s_history.Count > Remembered)
            {
                s_history.RemoveAt(0);
            }
        }

        /// <summary>
        /// Undoes a crater near a point. Digs from other scenes are forgotten first. The newest
        /// remembered dig whose centre lies within the larger of the given radius and its own
        /// moved-ground radius is restored from its snapshots. If that dig cannot be put back
        /// exactly, a positive radius falls back to clearing every terrain edit in that disc.
        /// </summary>
        private static bool UndoNow(Vector3 center, float radius, out string note)
        {
            if (!FxLocal.IsFinite(center))
            {
                note = "the place is not a usable position";
                return false;
            }
            string why;
            if (!TerrainAccess.Ready(out why))
            {
                note = "the crater is switched off for this session: " + why;
                return false;
            }
            if (TerrainOp.m_forceDisableTerrainOps)
            {
                note = "terrain changes are switched off in the game";
                return false;
            }
            if (!WorldIsOpen())
            {
                note = "no world is loaded";
                return false;
            }
            if (CraterRebuilds.Writing)
            {
                note = "a crater is still being written: try again in a moment";
                return false;
            }
            ZNetScene scene = ZNetScene.instance;
            s_history.RemoveAll(dig => dig.Scene != scene);
            bool hasRadius = FxLocal.IsFinite(radius) && radius > 0f;
            string notExact = null;
            for (int i = s_history.Count - 1; i >= 0; i--)
            {
                DigRecord dig = s_history[i];
                // Example: with no radius, a dig with OuterRadius 20 counts for a point 15 m from
                // its centre but not for one 25 m away; a radius of 30 takes both.
                if (Flat(dig.Center - center) > Mathf.Max(hasRadius ? radius : 0f, dig.OuterRadius))
                {
                    continue;
                }
                WriteRun run = NewRun();
                List<ITerrainEdit> edits = new List<ITerrainEdit>();
                for (int z = 0; z < dig.Zones.Length; z++)
                {
                    edits.Add(new RestoreEdit(dig.Zones[z], run));
                }
                // TerrainCommit.Run does the whole commit in this call; each RestoreEdit first
                // checks that its zone still has the edit count it had right after the dig.
                CommitResult result = TerrainCommit.Run(edits);
                if (result.Done)
                {
                    s_history.RemoveAt(i);
                    Rebuild("[Blast] uncrater: crater #" + dig.Number.ToString() + " at " + FxLocal.Vec(dig.Center)
                        + " put back exactly as the ground was before it: zones " + edits.Count.ToString() + ", claimed " + run.Claimed.ToString()
                        + "; write " + FxLocal.Num(Milliseconds(run.WriteTicks, 0L), 2) + " ms, save " + FxLocal.Num(Milliseconds(run.SaveTicks, 0L), 2) + " ms",
                        "uncrater", edits, dig.Center, dig.Reach, dig.OuterRadius);
                    note = "crater #" + dig.Number.ToString() + " at " + FxLocal.Vec(dig.Center) + " undone: the ground and its paint in "
                        + edits.Count.ToString() + " zone(s) are exactly as they were before it. Trees, rocks, buildings and whatever else the blast removed are not brought back.";
                    return true;
                }
                // A failed restore that could not be rolled back ends here, with no reset on top
                // of it.
                if (result.RollbackFailures > 0)
                {
                    note = Failure(result);
                    Report("[Blast] uncrater of crater #" + dig.Number.ToString() + " failed: ", result);
                    return false;
                }
                // Only the newest matching dig is tried, so an older crater under the same point
                // is not restored past it.
                notExact = "crater #" + dig.Number.ToString() + " cannot be put back exactly (" + result.Zone + " " + result.Failure + ")";
                break;
            }
            if (!hasRadius)
            {
                note = (notExact ?? "no crater of this session lies under that point") + ", and no radius was given to clear";
                return false;
            }
            return ResetWithin(center, radius, notExact, out note);
        }

        /// <summary>
        /// Quick saving starts unproven unless TerrainAccess.QuickSave is exactly false; the first
        /// full save in the run then proves or refutes it.
        /// </summary>
        private static WriteRun NewRun()
        {
            return new WriteRun { QuickState = TerrainAccess.QuickSave != false ? WriteRun.QuickUnproven : WriteRun.QuickOff };
        }

        /// <summary>
        /// Clears every stored terrain edit within radius of the centre back to generated ground.
        /// All zones in the disc are read first, and any zone fault stops the reset before anything
        /// is written. A dry ResetDisc pass, with its last argument false, counts what each record
        /// holds inside the disc, and only zones with something to clear get a ResetEdit.
        /// </summary>
        private static bool ResetWithin(Vector3 center, float radius, string notExact, out string note)
        {
            string prefix = notExact != null ? notExact + "; " : "";
            if (radius > MaxReach)
            {
                note = prefix + "a radius of " + FxLocal.Num(radius, 1) + " m is larger than anything that can be loaded";
                return false;
            }
            List<CraterZone> zones = CraterProfile.Zones(center.x, center.z, radius);
            WriteRun run = NewRun();
            List<ITerrainEdit> edits = new List<ITerrainEdit>();
            int heights = 0;
            int texels = 0;
            for (int i = 0; i < zones.Count; i++)
            {
                ZoneFacts facts = LookAt(zones[i]);
                if (facts.Fault != null)
                {
                    note = prefix + "zone " + facts.Zone.ToString() + " " + facts.Fault;
                    return false;
                }
                TerrainAccess.Arrays arrays;
                string why;
                int zoneHeights, zoneTexels;
                if (facts.Record != null && TerrainAccess.TryGetArrays(facts.Record, out arrays, out why)
                    && CraterProfile.ResetDisc(facts.Zone, center.x, center.z, radius, arrays.Level, arrays.Smooth, arrays.ModifiedHeight, arrays.ModifiedPaint, out zoneHeights, out zoneTexels, false) != 0)
                {
                    heights += zoneHeights;
                    texels += zoneTexels;
                    edits.Add(new ResetEdit(facts, center, radius, run));
                }
            }
            if (edits.Count == 0)
            {
                note = prefix + "there is no terrain edit within " + FxLocal.Num(radius, 1) + " m of " + FxLocal.Vec(center) + " (the ground is as the world made it)";
                return false;
            }
            CommitResult result = TerrainCommit.Run(edits);
            if (!result.Done)
            {
                note = prefix + Failure(result);
                Report("[Blast] uncrater at " + FxLocal.Vec(center) + " r=" + FxLocal.Num(radius, 1) + " failed: ", result);
                return false;
            }
            // Remembered digs that share a zone with the reset are forgotten, so a later undo does
            // not pick them.
            s_history.RemoveAll(dig => Shares(dig, edits));
            Rebuild("[Blast] uncrater at " + FxLocal.Vec(center) + " r=" + FxLocal.Num(radius, 1) + ": every terrain edit inside cleared, zones "
                + edits.Count.ToString() + " of " + zones.Count.ToString() + " in reach, heights " + heights.ToString() + ", paint texels "
                + texels.ToString() + " (stored entries, border copies included), claimed " + run.Claimed.ToString()
                + "; write " + FxLocal.Num(Milliseconds(run.WriteTicks, 0L), 2) + " ms, save " + FxLocal.Num(Milliseconds(run.SaveTicks, 0L), 2) + " ms",
                "uncrater", edits, center, radius, heights > 0 ? radius : 0f);
            note = prefix + "the ground within " + FxLocal.Num(radius, 1) + " m of " + FxLocal.Vec(center) + " is back to what the world generated ("
                + edits.Count.ToString() + " zone(s), " + heights.ToString() + " heights, " + texels.ToString()
                + " paint texels). That also removes anything dug, levelled, raised or paved there before the crater. Trees, rocks, buildings and whatever else a blast removed are not brought back.";
            return true;
        }

        /// <summary>
        /// True when any zone the dig wrote is among the edited zones.
        /// </summary>
        private static bool Shares(DigRecord dig, List<ITerrainEdit> edits)
        {
            for (int i = 0; i < dig.Zones.Length; i++)
            {
                for (int j = 0; j < edits.Count; j++)
                {
                    if (((RecordEdit)edits[j]).Id.Equals(dig.Zones[i].Zone))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Formats metres with one decimal through FxLocal.Num.
        /// </summary>
        private static string Metres(double value)
        {
            return FxLocal.Num((float)value, 1);
        }

        internal static float Milliseconds(long started)
        {
            return Milliseconds(Stopwatch.GetTimestamp(), started);
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds: 25,000 ticks at a frequency of 10,000,000 per
        /// second is 2.5 ms.
        /// </summary>
        internal static float Milliseconds(long ticks, long from)
        {
            return (float)((ticks - from) * 1000.0 / Stopwatch.Frequency);
        }

        /// <summary>
        /// What one survey read from a zone: either a Fault, or its map, record and the counters
        /// used to spot later changes. After Tally it also holds how many heights and paint texels
        /// the plan writes there. GameGround reads the paint pixels only when they are first
        /// needed.
        /// </summary>
        internal sealed class ZoneFacts
        {
            public CraterZone Zone;
            public Heightmap Map;
            public float MapHeight;
            public TerrainComp Record;
            public bool HasRecord;
            public string Fault;
            public string State;
            public int Heights;
            public int Paints;
            /// <summary>
            /// Set when the zone lies within the moved-ground radius; a fault there refuses or
            /// delays the crater, while elsewhere it only leaves the zone out.
            /// </summary>
            public bool Moves;
            /// <summary>
            /// Set on a faulty zone the crater goes on without; such a zone gets no edit, and its
            /// counts are zeroed in Tally.
            /// </summary>
            public bool LeftOut;
            public int Operations;
            public int Sample;
            public uint Revision;
            public Color[] Paint;
            /// <summary>
            /// Marks that paint was fetched once, even if the result was null, so it is not fetched
            /// again.
            /// </summary>
            public bool PaintRead;
        }

        /// <summary>
        /// One survey's results, filled stage by stage. A set Refusal means no crater, and Grid is
        /// set only once Tally has run.
        /// </summary>
        internal sealed class Survey
        {
            public Vector3 Center;
            public float BlastRadius;
            public float DepthSetting;
            public float FactorSetting;
            public CraterPaintMode Paint;
            public CraterShape Shape;
            public double Reach;
            public string Refusal;
            public CraterGrid Grid;
            public float WaterLevel;
            public float Ground;
            public bool HaveGround;
            public int Vertices;
            public int Lowered;
            public int Raised;
            public float Deepest;
            public float Highest;
            public int Texels;
            public int Dirt;
            public int Burnt;
            public int WardsInReach;
            public int LocationsInReach;
            public int SacredInReach;
            public int HeightZones;
            public int PaintZones;
            public int IdleZones;
            public int LeftOutZones;
            public int Unpainted;
            public string FirstLeftOut;
            public float Milliseconds;
            public float AheadMs;
            public int AheadCalls;
            public readonly List<ZoneFacts> Zones = new List<ZoneFacts>();
            /// <summary>
            /// Counts for keep reasons 0 to 3, copied from the plan in Tally.
            /// </summary>
            public readonly int[] LeftAlone = new int[4];
            public readonly int[] Faded = new int[4];
            public readonly List<string> MaskedBy = new List<string>();
            /// <summary>
            /// Stays none unless LookNow had a look ahead to weigh.
            /// </summary>
            public string AheadNote = "none";
        }

        /// <summary>
        /// Survey state machine. Each Step does one bounded piece of work for the current stage, so
        /// Warm can spread the survey over frames. Stages advance in the order of the constants
        /// below, and Refuse jumps straight to Finished. A looker marked Ahead waits for unready
        /// zones instead of refusing, and skips the undermining check.
        /// </summary>
        private sealed class Looker
        {
            public const int Starting = 0;
            public const int Zoning = 1;
            public const int Grounding = 2;
            public const int Keeping = 3;
            public const int Planning = 4;
            public const int Tallying = 5;
            public const int Finished = 6;

            public readonly Survey Survey;
            public readonly bool Ahead;
            public readonly ZNetScene Scene;
            public readonly StructureDamageMode Structures;
            public readonly float Born;
            public CraterPlanner Planner;
            public int Stage;
            /// <summary>
            /// GamePlaces location stamp taken when the protected discs were read; a hint with the
            /// same nonzero stamp lends its discs.
            /// </summary>
            public int LocationStamp;
            public bool SacredRead;
            /// <summary>
            /// Waiting means the zone pass found unready zones and restarts no earlier than
            /// NextLook.
            /// </summary>
            public bool Waiting;
            public float NextLook;
            public float Milliseconds;
            public int Calls;
            /// <summary>
            /// Earlier look ahead whose protected discs may be reused in KeptGround.
            /// </summary>
            private readonly Looker hint;
            /// <summary>
            /// ICraterWorld view over ByZone that is handed to the planner; it shares the
            /// dictionary, so clearing ByZone goes together with ground.Forget.
            /// </summary>
            private readonly GameGround ground;
            private List<CraterZone> zones;
            private HashSet<CraterZone> moving;
            private int cursor;
            /// <summary>
            /// Zone facts by key, filled during Zoning and read by GameGround, StillThere and Same.
            /// </summary>
            public readonly Dictionary<CraterZone, ZoneFacts> ByZone = new Dictionary<CraterZone, ZoneFacts>();
            public readonly List<ProtectedDisc> Sacred = new List<ProtectedDisc>();
            public readonly List<ProtectedDisc> Wards = new List<ProtectedDisc>();
            public readonly List<ProtectedDisc> Locations = new List<ProtectedDisc>();
            /// <summary>
            /// Keeps and KeepNames run in parallel, and TakePlanFrom replaces both together.
            /// </summary>
            public List<CraterKeep> Keeps = new List<CraterKeep>();
            public List<string> KeepNames = new List<string>();
            /// <summary>
            /// Real time of a look ahead's first complete zone pass, negative until then;
            /// AheadPatience counts from it.
            /// </summary>
            private float firstLook = -1f;

            public Looker(Vector3 center, float blastRadius, bool ahead, Looker hint)
            {
                Ahead = ahead;
                this.hint = hint;
                Scene = ZNetScene.instance;
                Structures = StructureMode();
                Born = Time.realtimeSinceStartup;
                ground = new GameGround(ByZone);
                Survey = new Survey
                {
                    Center = center,
                    BlastRadius = blastRadius,
                    DepthSetting = Settings.CraterDepth != null ? Settings.CraterDepth.Value : 8f,
                    FactorSetting = Settings.CraterRadiusFactor != null ? Settings.CraterRadiusFactor.Value : 0.4f,
                    Paint = PaintMode()
                };
            }

            public bool Done
            {
                get { return Stage == Finished; }
            }

            /// <summary>
            /// Also stale when real time reads earlier than Born, so an earlier reading does not
            /// make an old look seem fresh.
            /// </summary>
            public bool Stale
            {
                get { return Time.realtimeSinceStartup - Born > AheadSeconds || Time.realtimeSinceStartup < Born; }
            }

            /// <summary>
            /// True when this looker was started for exactly this centre and radius in the current
            /// scene, with the current depth, factor, paint and structure settings. A survey whose
            /// depth was forced to 0 matches any current depth that is not positive, NaN included.
            /// </summary>
            public bool IsFor(Vector3 center, float blastRadius)
            {
                float depth = Settings.CraterDepth != null ? Settings.CraterDepth.Value : 8f;
                float factor = Settings.CraterRadiusFactor != null ? Settings.CraterRadiusFactor.Value : 0.4f;
                if (ReferenceEquals(Scene, ZNetScene.instance) && Scene != null
                    && Survey.Center.x == center.x && Survey.Center.y == center.y && Survey.Center.z == center.z
                    && Survey.BlastRadius == blastRadius)
                {
                    if (Survey.DepthSetting == depth || (Survey.DepthSetting == 0f && !(depth > 0f)))
                    {
                        if (Survey.FactorSetting == factor && Survey.Paint == PaintMode())
                        {
                            return Structures == StructureMode();
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// False once any zone read without a fault has a heightmap that Unity's overloaded
            /// null test reports as destroyed, as after the zone unloads.
            /// </summary>
            public bool StillThere()
            {
                foreach (KeyValuePair<CraterZone, ZoneFacts> entry in ByZone)
                {
                    ZoneFacts facts = entry.Value;
                    if (facts.Fault == null && facts.Map == null)
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Adopts the ahead planner together with its progress and the keeps it was built on;
            /// the planner is shared, not copied.
            /// </summary>
            public void TakePlanFrom(Looker ahead)
            {
                Planner = ahead.Planner;
                Keeps = ahead.Keeps;
                KeepNames = ahead.KeepNames;
            }

            /// <summary>
            /// Ends the survey at once, with the reason stored as Survey.Refusal.
            /// </summary>
            private void Refuse(string why)
            {
                Survey.Refusal = why;
                Stage = Finished;
            }

            public void Step()
            {
                switch (Stage)
                {
                    case Starting:
                        Start();
                        return;
                    case Zoning:
                        LookAtNextZone();
                        return;
                    case Grounding:
                        GroundZero();
                        return;
                    case Keeping:
                        KeptGround();
                        return;
                    case Planning:
                        // Advances at most PlanSlice cells per Step, and a true answer from
                        // Advance moves on to the tally.
                        if (Planner.Advance(PlanSlice))
                        {
                            Stage = Tallying;
                        }
                        return;
                    case Tallying:
                        Tally();
                        return;
                    default:
                        return;
                }
            }

            /// <summary>
            /// Checks the inputs and the game state, builds the crater shape with a seed from
            /// centre and radius, and lists the zones in reach. Zones within the outer radius form
            /// the moving set, and the other zones are in reach only through the paint margin.
            /// </summary>
            private void Start()
            {
                Survey survey = Survey;
                Vector3 center = survey.Center;
                if (!FxLocal.IsFinite(center) || !FxLocal.IsFinite(survey.BlastRadius) || !(survey.BlastRadius > 0f))
                {
                    Refuse("the place or the blast radius is not a usable number");
                    return;
                }
                if (!FxLocal.IsFinite(survey.DepthSetting) || !(survey.DepthSetting > 0f))
                {
                    // Forcing 0 lets Check log this refusal as info and lets IsFor match any
                    // non-positive depth later.
                    survey.DepthSetting = 0f;
                    Refuse("CraterDepth is 0");
                    return;
                }
                string why;
                if (!TerrainAccess.Ready(out why))
                {
                    Refuse("switched off for this session: " + why);
                    return;
                }
                if (TerrainOp.m_forceDisableTerrainOps)
                {
                    Refuse("terrain changes are switched off in the game");
                    return;
                }
                if (!WorldIsOpen())
                {
                    Refuse("no world is loaded");
                    return;
                }
                if (Character.InInterior(center))
                {
                    Refuse("ground zero is inside a dungeon");
                    return;
                }
                if (CraterRebuilds.Writing)
                {
                    Refuse("the last crater is still being written");
                    return;
                }
                survey.Shape = CraterProfile.Make(center.x, center.z, survey.BlastRadius, survey.FactorSetting, survey.DepthSetting,
                    CraterProfile.WantedRim(survey.BlastRadius, survey.FactorSetting), CraterProfile.SeedFor(center.x, center.z, survey.BlastRadius));
                if (survey.Shape.IsEmpty)
                {
                    Refuse("the blast is too small to dig");
                    return;
                }
                survey.Reach = CraterProfile.Reach(in survey.Shape, survey.Paint);
                if (survey.Reach > MaxReach)
                {
                    Refuse("a crater reaching " + Metres(survey.Reach) + " m is larger than anything that can be loaded");
                    return;
                }
                survey.WaterLevel = ZoneSystem.instance.m_waterLevel;
                // Reach includes the paint margin, so this list can be longer than the moving set
                // built next.
                zones = CraterProfile.Zones(survey.Shape.CenterX, survey.Shape.CenterZ, survey.Reach);
                if (zones.Count == 0)
                {
                    Refuse("there is no ground in reach");
                    return;
                }
                moving = new HashSet<CraterZone>(CraterProfile.Zones(survey.Shape.CenterX, survey.Shape.CenterZ, survey.Shape.OuterRadius));
                cursor = 0;
                Stage = Zoning;
            }

            /// <summary>
            /// Reads one zone per Step and, after the last one, sorts the faults. A look ahead
            /// restarts the whole pass if a moving zone is not ready, or if a paint-margin zone is
            /// still not ready within AheadPatience of its first complete pass, and it waits
            /// AheadLookEvery between passes. The landing look refuses on any moving fault.
            /// Otherwise the remaining faulty zones are marked LeftOut.
            /// </summary>
            private void LookAtNextZone()
            {
                Survey survey = Survey;
                ZoneFacts next = LookAt(zones[cursor]);
                next.Moves = moving.Contains(next.Zone);
                survey.Zones.Add(next);
                ByZone[next.Zone] = next;
                cursor++;
                if (cursor < zones.Count)
                {
                    return;
                }
                int movingFaults = 0;
                int paintFaults = 0;
                string firstFault = null;
                for (int i = 0; i < survey.Zones.Count; i++)
                {
                    ZoneFacts facts = survey.Zones[i];
                    if (facts.Fault == null)
                    {
                        continue;
                    }
                    if (facts.Moves)
                    {
                        movingFaults++;
                        if (firstFault == null)
                        {
                            firstFault = "zone " + facts.Zone.ToString() + " " + facts.Fault;
                        }
                    }
                    else
                    {
                        paintFaults++;
                    }
                }
                if (Ahead)
                {
                    float now = Time.realtimeSinceStartup;
                    if (firstLook < 0f)
                    {
                        firstLook = now;
                    }
                    if (movingFaults > 0 || (paintFaults > 0 && now - firstLook < AheadPatience))
                    {
                        // All facts are dropped and read again on the next pass, and the ground
                        // cache is reset with them.
                        survey.Zones.Clear();
                        ByZone.Clear();
                        ground.Forget();
                        cursor = 0;
                        Waiting = true;
                        NextLook = now + AheadLookEvery;
                        return;
                    }
                }
                else if (movingFaults > 0)
                {
                    // Example: 3 moving zones not ready among 12 zones in reach read as the first
                    // zone's fault followed by the words "and 2 more of the 12 zones in reach".
                    Refuse(firstFault + (movingFaults <= 1 ? "" : " (and " + (movingFaults - 1).ToString() + " more of the " + zones.Count.ToString() + " zones in reach)"));
                    return;
                }
                for (int i = 0; i < survey.Zones.Count; i++)
                {
                    ZoneFacts facts = survey.Zones[i];
                    if (facts.Fault != null)
                    {
                        facts.LeftOut = true;
                        survey.LeftOutZones++;
                        if (survey.FirstLeftOut == null)
                        {
                            survey.FirstLeftOut = "zone " + facts.Zone.ToString() + " " + facts.Fault;
                        }
                    }
                }
                Stage = Grounding;
            }

            /// <summary>
            /// Reads the height at the vertex nearest the shape's centre, map height included. A
            /// centre in a faulty or left-out zone refuses, as does one deeper under water than
            /// TooDeepUnderWater allows.
            /// </summary>
            private void GroundZero()
            {
                Survey survey = Survey;
                int worldX = (int)Math.Round(survey.Shape.CenterX);
                int worldZ = (int)Math.Round(survey.Shape.CenterZ);
                int x, z;
                ZoneFacts facts = ground.Find(worldX, worldZ, out x, out z);
                if (facts == null)
                {
                    Refuse("the ground under ground zero could not be read");
                    return;
                }
                survey.Ground = facts.Map.GetHeight(x, z) + facts.MapHeight;
                survey.HaveGround = true;
                if (CraterProfile.TooDeepUnderWater(survey.Ground, survey.WaterLevel))
                {
                    Refuse("ground zero is " + FxLocal.Num(survey.WaterLevel - survey.Ground, 1) + " m under water");
                    return;
                }
                Stage = Keeping;
            }

            /// <summary>
            /// Gathers the ground to leave alone: protected discs, active wards and location
            /// footprints, all within reach plus 6 m. The protected discs come from the hint when
            /// the location stamp is unchanged and nonzero. A disc that cannot be placed, or a
            /// centre on kept ground, refuses; otherwise the planner is built over the zone facts
            /// and the keeps.
            /// </summary>
            private void KeptGround()
            {
                Survey survey = Survey;
                Vector3 center = survey.Center;
                float reach = (float)(survey.Reach + 6.0);
                LocationStamp = GamePlaces.LocationStamp();
                if (hint != null && hint.SacredRead && LocationStamp != 0 && LocationStamp == hint.LocationStamp)
                {
                    Sacred.AddRange(hint.Sacred);
                }
                else
                {
                    Protection.ProtectedDiscs(center, reach, Sacred);
                }
                SacredRead = true;
                AddWards(center, reach, Wards, Structures);
                AddLocations(center, reach, Locations, survey.BlastRadius);
                survey.SacredInReach = Sacred.Count;
                survey.WardsInReach = Wards.Count;
                survey.LocationsInReach = Locations.Count;
                string unplaced;
                if (!Placed(Sacred, out unplaced) || !Placed(Wards, out unplaced) || !Placed(Locations, out unplaced))
                {
                    Refuse("a place whose ground must be left alone could not be placed (" + unplaced + ")");
                    return;
                }
                // Reasons 0 and 1 get PaintToo true; location ground, reason 2, gets PaintToo
                // false.
                Keep(Sacred, 0, true);
                Keep(Wards, 1, true);
                Keep(Locations, 2, false);
                int keeper;
                // Allowed at or below 0 at the centre means ground zero itself is kept; keeper
                // indexes the keep whose name goes into the refusal.
                if (CraterProfile.Allowed(Keeps, survey.Shape.CenterX, survey.Shape.CenterZ, out keeper) <= 0.0)
                {
                    Refuse("ground zero is on ground that is left alone (" + KeepNames[keeper] + ")");
                    return;
                }
                Planner = new CraterPlanner(in survey.Shape, survey.Paint, ground, Keeps, survey.WaterLevel);
                if (Planner.Plan == null)
                {
                    Refuse("the crater could not be laid out");
                    return;
                }
                Stage = Planning;
            }

            /// <summary>
            /// Appends one CraterKeep and one name per disc; a disc without a name is named after
            /// its reason.
            /// </summary>
            private void Keep(List<ProtectedDisc> discs, int reason, bool paintToo)
            {
                for (int i = 0; i < discs.Count; i++)
                {
                    Keeps.Add(new CraterKeep { X = discs[i].Center.x, Z = discs[i].Center.z, Radius = discs[i].Radius, Reason = reason, PaintToo = paintToo });
                    KeepNames.Add(string.IsNullOrEmpty(discs[i].Name) ? ReasonNames[reason] : discs[i].Name);
                }
            }

            /// <summary>
            /// Copies the plan's counters into the survey, names the keeps that masked ground (each
            /// name once), and counts each zone as height, paint-only or idle; left-out zones count
            /// as idle with no writes. Zero vertices refuses. Only the landing look then refuses if
            /// StructureDamage None or WorldOnly would leave a spared piece on dropping ground.
            /// </summary>
            private void Tally()
            {
                Survey survey = Survey;
                CraterPlan plan = Planner.Plan;
                if (plan.Unknown > 0)
                {
                    // A vertex outside every zone in reach refuses the crater rather than being
                    // written somewhere unchecked.
                    Refuse(plan.Unknown.ToString() + " vertices the crater would move belong to no zone in reach (this should not happen)");
                    return;
                }
                CraterGrid grid = plan.Grid;
                survey.Vertices = plan.Vertices;
                survey.Lowered = plan.Lowered;
                survey.Raised = plan.Raised;
                survey.Deepest = plan.Deepest;
                survey.Highest = plan.Highest;
                survey.Texels = plan.Texels;
                survey.Dirt = plan.Dirt;
                survey.Burnt = plan.Burnt;
                survey.Unpainted = plan.Unpainted;
                for (int reason = 0; reason < 4; reason++)
                {
                    survey.LeftAlone[reason] = plan.LeftAlone[reason];
                    survey.Faded[reason] = plan.Faded[reason];
                }
                for (int i = 0; i < plan.MaskedBy.Count; i++)
                {
                    string name = KeepNames[plan.MaskedBy[i]];
                    if (!survey.MaskedBy.Contains(name))
                    {
                        survey.MaskedBy.Add(name);
                    }
                }
                for (int i = 0; i < survey.Zones.Count; i++)
                {
                    ZoneFacts facts = survey.Zones[i];
                    if (facts.LeftOut)
                    {
                        facts.Heights = 0;
                        facts.Paints = 0;
                        survey.IdleZones++;
                        continue;
                    }
                    grid.Touches(facts.Zone, out facts.Heights, out facts.Paints);
                    if (facts.Heights > 0)
                    {
                        survey.HeightZones++;
                    }
                    else if (facts.Paints > 0)
                    {
                        survey.PaintZones++;
                    }
                    else
                    {
                        survey.IdleZones++;
                    }
                }
                // Grid is set before the zero-vertex refusal, so Describe can still print per-zone
                // counts for a refused survey.
                survey.Grid = grid;
                if (survey.Vertices == 0)
                {
                    string masks = Masks(survey);
                    Refuse(masks.Length > 0 ? "all the ground it would move is left alone" + masks : "the blast is too small to move any ground");
                    return;
                }
                if (!Ahead && (Structures == StructureDamageMode.None || Structures == StructureDamageMode.WorldOnly))
                {
                    string example;
                    int undermined = Undermined(survey, grid, Structures == StructureDamageMode.WorldOnly, out example);
                    if (undermined > 0)
                    {
                        Refuse("StructureDamage is " + Structures.ToString() + " and " + undermined.ToString() + " building piece(s) it spares stand where the ground would drop (first: " + example + ")");
                        return;
                    }
                }
                Stage = Finished;
            }
        }

        /// <summary>
        /// ICraterWorld for the planner over the looker's zone facts. It maps world vertices to
        /// zone-local ones and answers height and paint only for zones that have no fault, are not
        /// left out and have a map. The zone of the last lookup is cached, so repeated lookups in
        /// one zone skip the dictionary.
        /// </summary>
        private sealed class GameGround : ICraterWorld
        {
            private readonly Dictionary<CraterZone, ZoneFacts> zones;
            private ZoneFacts last;
            private int lastZoneX = int.MinValue;
            private int lastZoneZ = int.MinValue;

            public GameGround(Dictionary<CraterZone, ZoneFacts> zones)
            {
                this.zones = zones;
            }

            public void Forget()
            {
                last = null;
                lastZoneX = int.MinValue;
                lastZoneZ = int.MinValue;
            }

            public ZoneFacts Find(int worldX, int worldZ, out int x, out int z)
            {
                // Example: if ZoneOf gives 1 for worldX 70, the local x is 70 + 32 - 64 = 38.
                int zoneX = CraterProfile.ZoneOf(worldX);
                int zoneZ = CraterProfile.ZoneOf(worldZ);
                x = worldX + 32 - zoneX * 64;
                z = worldZ + 32 - zoneZ * 64;
                if (zoneX != lastZoneX || zoneZ != lastZoneZ)
                {
                    lastZoneX = zoneX;
                    lastZoneZ = zoneZ;
                    ZoneFacts facts;
                    // The map test here compares references only.
                    last = zones.TryGetValue(new CraterZone(zoneX, zoneZ), out facts) && facts.Fault == null && !facts.LeftOut && !ReferenceEquals(facts.Map, null) ? facts : null;
                }
                return last;
            }

            public bool TryGround(int worldX, int worldZ, out float height)
            {
                int x, z;
                ZoneFacts facts = Find(worldX, worldZ, out x, out z);
                if (facts == null)
                {
                    height = 0f;
                    return false;
                }
                height = facts.Map.GetHeight(x, z) + facts.MapHeight;
                return true;
            }

            public bool TryPaint(int worldX, int worldZ, out float r, out float g, out float b, out float a)
            {
                int x, z;
                ZoneFacts facts = Find(worldX, worldZ, out x, out z);
                // Paint is fetched once per zone on first need; a null result is remembered, and
                // every later paint lookup in that zone then fails.
                if (facts != null && !facts.PaintRead)
                {
                    facts.PaintRead = true;
                    facts.Paint = TerrainAccess.PaintPixels(facts.Map);
                }
                if (facts == null || facts.Paint == null)
                {
                    r = g = b = a = 0f;
                    return false;
                }
                Color color = facts.Paint[CraterProfile.Index(x, z)];
                r = color.r;
                g = color.g;
                b = color.b;
                a = color.a;
                return true;
            }

            public bool IsDeepNorth(int worldX, int worldZ)
            {
                return WorldGenerator.IsDeepnorth(worldX, worldZ);
            }
        }

        /// <summary>
        /// Counters and timers shared by all edits in one commit, plus the quick-save state. Off
        /// skips packing; Unproven uses full saves until one is checked against the packed form;
        /// Proven stores the packed form directly.
        /// </summary>
        private sealed class WriteRun
        {
            public const int QuickOff = 0;
            public const int QuickUnproven = 1;
            public const int QuickProven = 2;
            public CraterTally Tally;
            public int Entries;
            public int Created;
            public int Claimed;
            public int Quick;
            public int Slow;
            public int QuickState;
            public long PrepareTicks;
            public long WriteTicks;
            public long SaveTicks;
            public int Again;
        }

        /// <summary>
        /// One zone's terrain record edit inside a commit. Open creates or claims the record and
        /// reads its arrays. Remember snapshots the record, and Prepare builds the new state
        /// through NewState, so Remember must come first. Ready checks the record again just before
        /// the write and prepares again if the record was edited in between. Write puts the new
        /// state in, Save stores it, and Restore puts the snapshot back if the edit was written.
        /// </summary>
        private abstract class RecordEdit : ITerrainEdit
        {
            protected readonly CraterZone Zone;
            protected readonly WriteRun Run;
            protected Heightmap Map;
            protected TerrainComp Record;
            protected TerrainAccess.Arrays Arrays;
            protected bool Creates;
            private ZNetView view;
            private uint revisionBefore;
            private TerrainAccess.Snapshot after;
            private TerrainAccess.Packed packed;
            private bool written;
            /// <summary>
            /// This edit's share of the run counters from its last Prepare, kept so Ready can
            /// subtract it before preparing again.
            /// </summary>
            private int mineEntries;
            private int mineVertices;
            private int mineLowered;
            private int mineRaised;
            private int mineLimited;
            private int mineHoles;
            public TerrainAccess.Snapshot Before;
            public int OperationsAfter;
            public bool PaintOnly;

            public abstract bool Verify(out string why);

            protected abstract TerrainAccess.Snapshot NewState();

            protected RecordEdit(CraterZone zone, WriteRun run)
            {
                Zone = zone;
                Run = run;
            }

            public CraterZone Id
            {
                get { return Zone; }
            }

            public Heightmap Terrain
            {
                get { return Map; }
            }

            public string Name
            {
                get { return "zone " + Zone.ToString(); }
            }

            /// <summary>
            /// A creating edit makes the record once and is then treated like an existing one. A
            /// claim is counted only when the view was not ours before; afterwards the record must
            /// be owned, and must still be the one the game uses for this map.
            /// </summary>
            public bool Open(out string why)
            {
                if (Creates)
                {
                    Record = TerrainAccess.Create(Map, out why);
                    if (Record == null)
                    {
                        return false;
                    }
                    Creates = false;
                    Run.Created++;
                }
                else if (Record == null)
                {
                    why = "its terrain record is gone";
                    return false;
                }
                view = Record.GetComponent<ZNetView>();
                bool wasOurs = view != null && view.IsOwner();
                if (!TerrainAccess.Claim(view, out why))
                {
                    return false;
                }
                if (!wasOurs)
                {
                    Run.Claimed++;
                }
                if (!Record.IsOwner())
                {
                    why = "its terrain record is not ours after the claim";
                    return false;
                }
                if (!TerrainAccess.TryGetArrays(Record, out Arrays, out why))
                {
                    return false;
                }
                if (TerrainComp.FindTerrainCompiler(Map.transform.position) != Record)
                {
                    why = "the game does not use this terrain record for the zone";
                    return false;
                }
                why = null;
                return true;
            }

            public void Remember()
            {
                // Snapshot from before any write; the new state and any restore both start from
                // it.
                Before = TerrainAccess.Capture(Record, in Arrays);
                revisionBefore = view.GetZDO().DataRevision;
            }

            public bool Prepare(out string why)
            {
                long started = Stopwatch.GetTimestamp();
                // Run counters before NewState; the differences afterwards are this edit's share.
                CraterTally tallyBefore = Run.Tally;
                int entriesBefore = Run.Entries;
                after = NewState();
                mineEntries = Run.Entries - entriesBefore;
                mineVertices = Run.Tally.Vertices - tallyBefore.Vertices;
                mineLowered = Run.Tally.Lowered - tallyBefore.Lowered;
                mineRaised = Run.Tally.Raised - tallyBefore.Raised;
                mineLimited = Run.Tally.Limited - tallyBefore.Limited;
                mineHoles = Run.Tally.Holes - tallyBefore.Holes;
                OperationsAfter = after.Operations;
                if (Run.QuickState != WriteRun.QuickOff)
                {
                    // The packed form is made only while quick save may still be used.
                    packed = TerrainAccess.Pack(after);
                }
                Run.PrepareTicks += Stopwatch.GetTimestamp() - started;
                why = null;
                return true;
            }

            /// <summary>
            /// Last check before the write: record and prepared state present, terrain still
            /// loaded, record still in use, claim renewed, and the same arrays in place.
            /// </summary>
            public bool Ready(out string why)
            {
                if (Record == null || after == null)
                {
                    why = "its terrain record is gone";
                    return false;
                }
                if (!TerrainStillThere(out why))
                {
                    return false;
                }
                if (TerrainComp.FindTerrainCompiler(Map.transform.position) != Record)
                {
                    why = "the game no longer uses this terrain record for the zone";
                    return false;
                }
                if (!TerrainAccess.Claim(view, out why))
                {
                    return false;
                }
                TerrainAccess.Arrays current;
                if (!TerrainAccess.TryGetArrays(Record, out current, out why))
                {
                    return false;
                }
                // The same array objects must still be in place; new arrays mean the record was
                // set up again, and the prepared state was built against the old ones.
                if (current.Level != Arrays.Level || current.Paint != Arrays.Paint || current.ModifiedHeight != Arrays.ModifiedHeight
                    || current.Smooth != Arrays.Smooth || current.ModifiedPaint != Arrays.ModifiedPaint)
                {
                    why = "its terrain record was set up anew while the crater was being prepared";
                    return false;
                }
                // The record changed after Remember: this edit's counts are taken back out, the
                // record is snapshotted again and the state prepared from it, and Again counts the
                // redo.
                if (TerrainAccess.Operations(Record) != Before.Operations || view.GetZDO().DataRevision != revisionBefore)
                {
                    Run.Entries -= mineEntries;
                    Run.Tally.Vertices -= mineVertices;
                    Run.Tally.Lowered -= mineLowered;
                    Run.Tally.Raised -= mineRaised;
                    Run.Tally.Limited -= mineLimited;
                    Run.Tally.Holes -= mineHoles;
                    Remember();
                    if (!Prepare(out why))
                    {
                        return false;
                    }
                    Run.Again++;
                }
                why = null;
                return true;
            }

            public void Write()
            {
                long started = Stopwatch.GetTimestamp();
                // Set before Put, so Restore also puts the snapshot back after a Put that throws
                // partway.
                written = true;
                TerrainAccess.Put(Record, in Arrays, after);
                Run.WriteTicks += Stopwatch.GetTimestamp() - started;
            }

            public bool Save(out string why)
            {
                long started = Stopwatch.GetTimestamp();
                bool saved;
                // The packed form is stored directly only after a full save in this run has proved
                // it matches. Otherwise a full save runs, and the first full save after a write
                // with a pack decides the quick-save state for the rest of the run.
                if (written && packed != null && Run.QuickState == WriteRun.QuickProven)
                {
                    saved = TerrainAccess.Store(Record, view, packed, out why);
                    if (saved)
                    {
                        Run.Quick++;
                    }
                }
                else
                {
                    saved = TerrainAccess.Save(Record, view, out why);
                    if (saved && written)
                    {
                        Run.Slow++;
                        if (packed != null && Run.QuickState == WriteRun.QuickUnproven)
                        {
                            string mismatch;
                            if (TerrainAccess.SavedAs(view, packed, out mismatch))
                            {
                                Run.QuickState = WriteRun.QuickProven;
                            }
                            else
                            {
                                Run.QuickState = WriteRun.QuickOff;
                                TerrainAccess.QuickSaveRefuted(mismatch);
                            }
                        }
                    }
                }
                Run.SaveTicks += Stopwatch.GetTimestamp() - started;
                return saved;
            }

            public void Restore()
            {
                // Only a written edit is put back; the pack is dropped so it cannot be stored
                // afterwards.
                if (Before != null && written)
                {
                    TerrainAccess.Put(Record, in Arrays, Before);
                }
                written = false;
                packed = null;
            }

            /// <summary>
            /// The map must still exist by Unity's null test, still belong to this zone, and the
            /// zone must still be loaded; why completes a sentence that begins with "zone" and the
            /// zone's name.
            /// </summary>
            protected bool TerrainStillThere(out string why)
            {
                if (Map == null)
                {
                    why = "has lost its terrain (the zone was unloaded)";
                    return false;
                }
                if (!TerrainAccess.IsZoneMap(Map, Zone, out why))
                {
                    return false;
                }
                if (!ZoneSystem.instance.IsZoneLoaded(TerrainAccess.ZoneId(Zone)))
                {
                    why = "is no longer loaded";
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Writes the planned crater into one zone from the survey's grid. Verify requires the
        /// record seen at the check to be still in use, valid and not held by another player's
        /// game; a zone that had no record must still have none, neither in use nor in the scan.
        /// </summary>
        private sealed class DigEdit : RecordEdit
        {
            private readonly Survey survey;
            private readonly ZoneFacts facts;

            public DigEdit(Survey survey, ZoneFacts facts, WriteRun run) : base(facts.Zone, run)
            {
                this.survey = survey;
                this.facts = facts;
                Map = facts.Map;
                Record = facts.Record;
                Creates = !facts.HasRecord;
                PaintOnly = facts.Heights == 0;
            }

            public override bool Verify(out string why)
            {
                if (!TerrainStillThere(out why))
                {
                    return false;
                }
                TerrainComp used = TerrainComp.FindTerrainCompiler(Map.transform.position);
                if (facts.HasRecord)
                {
                    if (Record == null || used != Record)
                    {
                        why = "has another terrain record than at the check";
                        return false;
                    }
                    ZNetView view = Record.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid())
                    {
                        why = "has a terrain record that is no longer valid";
                        return false;
                    }
                    if (TerrainAccess.HeldByAnother(view))
                    {
                        why = "has a terrain record that another player's game took";
                        return false;
                    }
                    why = null;
                    return true;
                }
                if (used != null)
                {
                    why = "got a terrain record since the check";
                    return false;
                }
                if (TerrainAccess.Scan(Zone, s_scratch).Records > 0)
                {
                    why = "has a terrain record on its way in";
                    return false;
                }
                why = null;
                return true;
            }

            /// <summary>
            /// Starts from a copy of the snapshot, applies the zone's planned heights and adds
            /// their counts to the run, copies each painted cell's colour and marks it modified,
            /// and raises the edit count by one. Prepare exposes that count as OperationsAfter,
            /// which Remember keeps for undo.
            /// </summary>
            protected override TerrainAccess.Snapshot NewState()
            {
                TerrainAccess.Snapshot state = TerrainAccess.Copy(Before);
                CraterGrid grid = survey.Grid;
                Run.Entries += CraterProfile.ApplyHeights(grid, Zone, state.Level, state.Smooth, state.ModifiedHeight, ref Run.Tally);
                int minX, maxX, minZ, maxZ;
                // Paint is copied only within the zone's range on the grid, and only for cells the
                // plan painted.
                if (facts.Paints > 0 && grid.ZoneRange(Zone, out minX, out maxX, out minZ, out maxZ))
                {
                    for (int z = minZ; z <= maxZ; z++)
                    {
                        for (int x = minX; x <= maxX; x++)
                        {
                            int cell = grid.CellOf(Zone, x, z);
                            if (grid.Painted[cell])
                            {
                                int index = CraterProfile.Index(x, z);
                                state.Paint[index] = new Color(grid.Red[cell], grid.Green[cell], grid.Blue[cell], grid.Alpha[cell]);
                                state.ModifiedPaint[index] = true;
                            }
                        }
                    }
                }
                state.Operations = Before.Operations + 1;
                state.LastPoint = survey.Center;
                state.LastRadius = (float)survey.Reach;
                return state;
            }
        }

        /// <summary>
        /// Per-zone undo data: the snapshot from before the dig and the edit count right after it.
        /// </summary>
        private sealed class ZoneMemory
        {
            public CraterZone Zone;
            public TerrainAccess.Snapshot Before;
            public int OperationsAfter;
            public bool PaintOnly;
        }

        private sealed class DigRecord
        {
            public int Number;
            public ZNetScene Scene;
            public Vector3 Center;
            public float OuterRadius;
            public float Reach;
            public ZoneMemory[] Zones;
        }

        /// <summary>
        /// Puts one zone back to a remembered snapshot. Verify reads the zone again as a survey
        /// would, takes its current map and record, and refuses if the record's edit count differs
        /// from the count right after the dig, that is, if anything edited the zone since.
        /// </summary>
        private sealed class RestoreEdit : RecordEdit
        {
            private readonly ZoneMemory memory;

            public RestoreEdit(ZoneMemory memory, WriteRun run) : base(memory.Zone, run)
            {
                this.memory = memory;
                PaintOnly = memory.PaintOnly;
            }

            public override bool Verify(out string why)
            {
                ZoneFacts facts = LookAt(Zone);
                if (facts.Fault != null)
                {
                    why = facts.Fault;
                    return false;
                }
                if (facts.Record == null)
                {
                    why = "has no terrain record any more";
                    return false;
                }
                Map = facts.Map;
                Record = facts.Record;
                int operations = TerrainAccess.Operations(Record);
                if (operations != memory.OperationsAfter)
                {
                    why = "was edited after that crater (edit count " + operations.ToString() + ", " + memory.OperationsAfter.ToString() + " when it was dug)";
                    return false;
                }
                why = null;
                return true;
            }

            protected override TerrainAccess.Snapshot NewState()
            {
                // The stored snapshot is written as it is, and the run counts one entry for each
                // zone.
                Run.Entries++;
                return memory.Before;
            }
        }

        /// <summary>
        /// Clears a disc of stored edits in one zone back to generated ground. Map and record come
        /// from the facts ResetWithin read, and Verify only requires that they are still the ones
        /// in use.
        /// </summary>
        private sealed class ResetEdit : RecordEdit
        {
            private readonly Vector3 center;
            private readonly float radius;

            public ResetEdit(ZoneFacts facts, Vector3 center, float radius, WriteRun run) : base(facts.Zone, run)
            {
                this.center = center;
                this.radius = radius;
                Map = facts.Map;
                Record = facts.Record;
            }

            public override bool Verify(out string why)
            {
                if (!TerrainStillThere(out why))
                {
                    return false;
                }
                if (Record == null || TerrainComp.FindTerrainCompiler(Map.transform.position) != Record)
                {
                    why = "has lost its terrain record";
                    return false;
                }
                why = null;
                return true;
            }

            protected override TerrainAccess.Snapshot NewState()
            {
                TerrainAccess.Snapshot state = TerrainAccess.Copy(Before);
                int heights, texels;
                // Applying pass, with the last argument true; a zone where only paint was cleared
                // is marked PaintOnly, which goes into the rebuild job.
                Run.Entries += CraterProfile.ResetDisc(Zone, center.x, center.z, radius, state.Level, state.Smooth, state.ModifiedHeight, state.ModifiedPaint, out heights, out texels, true);
                PaintOnly = heights == 0;
                state.Operations = Before.Operations + 1;
                state.LastPoint = center;
                state.LastRadius = radius;
                return state;
            }
        }

        /// <summary>
        /// Cache entry: a footprint disc together with the location position it was computed at.
        /// </summary>
        private struct Footprint
        {
            public Vector3 At;
            public ProtectedDisc Disc;
        }
    }
}
