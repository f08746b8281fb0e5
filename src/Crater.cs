/*
 * Plans, digs and undoes craters in the terrain records of the zones around a blast. Warm runs a
 * Looker ahead of the landing in small timed steps. Check then runs a fresh Looker that takes over
 * the ahead look's plan when Same finds nothing it read has changed, and returns a CraterTicket
 * holding the Survey. PlanMore can finish a spread plan over later frames. Dig turns the Survey
 * into one DigEdit per touched zone and commits them through TerrainCommitRun and CraterRebuilds;
 * each committed crater is kept in a short history that Undo puts back from snapshots, or
 * ResetWithin clears edits inside a disc instead.
 */
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;
using BepInEx.Logging;
using System;
using System.Diagnostics;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using static WeaponsOfMassDestruction.CraterProfile;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// The crater: it is checked first, where the blast will land, then dug
    /// into the terrain records of every zone in reach, saved, rebuilt and
    /// remembered so that it can be put back.
    /// </summary>
    public static class Crater
    {
        /// <summary>The vertex span of one zone.</summary>
        internal const int ZoneSpan = 64;

        /// <summary>No crater reaches farther than this.</summary>
        private const double MaxReach = 512.0d;

        /// <summary>How long a check's ticket stays good for a dig.</summary>
        private const float TicketSeconds = 150f;

        /// <summary>
        /// At most three committed craters are kept for Undo; Remember drops the oldest once a
        /// fourth is added.
        /// </summary>
        const int Remembered = 3;

        /// <summary>Slack over a static solid's true extent.</summary>
        const float StaticMargin = 1.5f;

        /// <summary>
        /// Colliders centred farther than this, on the flat, from their location are ignored, and a
        /// location footprint's radius is capped at it.
        /// </summary>
        private const float MaxStaticReach = 48f;
        /// <summary>
        /// A piece counts as undermined when the plan lowers any probe point under it by more than
        /// 0.1 m; smaller drops are tolerated.
        /// </summary>
        private const float UnderminedBy = 0.1f;
        /// <summary>
        /// Pieces up to 4 m beyond the crater's outer radius are still probed in Undermined.
        /// </summary>
        private const float PieceMargin = 4f;
        /// <summary>
        /// The number of cells one planning step advances; StaticFootprint also uses it as the size
        /// at which the footprint cache is emptied.
        /// </summary>
        private const int PlanSlice = 256;
        /// <summary>
        /// A spread Check hands the look back unfinished only when more than 8192 cells of its plan
        /// are still to be made; smaller remainders are finished at once.
        /// </summary>
        internal const int SpreadCells = 8192;
        /// <summary>
        /// A look ahead older than 60 s of real time is stale, and Ahead drops it instead of
        /// reusing it.
        /// </summary>
        private const float AheadSeconds = 60f;
        /// <summary>
        /// How long, in real seconds, a look ahead keeps retrying when only zones that would merely
        /// be painted are not ready; after that they are left out.
        /// </summary>
        private const float AheadPatience = 1.5f;
        /// <summary>
        /// The wait between two retries of a look ahead whose zones were not ready.
        /// </summary>
        private const float AheadLookEvery = 0.25f;

        /// <summary>
        /// Computed on first use in StaticFootprint; 0 means it has not been worked out yet.
        /// </summary>
        private static int s_staticMask;
        /// <summary>
        /// Counts committed craters this session; the count gives each crater its number in logs
        /// and in the undo history.
        /// </summary>
        private static int s_digs;

        /// <summary>
        /// More looks ahead at once than this are dropped, oldest first.
        /// </summary>
        const int MostAhead = 48;
        /// <summary>
        /// Keeps a failing look ahead to a single warning in the log however often Warm is called.
        /// </summary>
        static bool s_warmFailureLogged;

        /// <summary>Set to keep the "no crater" line out of the log.</summary>
        public static bool Hushed;

        /// <summary>
        /// The last failure line reported for a crater dig; Report sets it only for heads that
        /// begin with the crater prefix, so failed uncraters leave it alone.
        /// </summary>
        public static string LastLine { get; internal set; }

        /// <summary>
        /// Both switches are read-only and true here, so ward ground and location ground are always
        /// considered in AddWards and AddLocations.
        /// </summary>
        private static readonly bool LeaveWardGround = true;
        private static readonly bool LeaveLocationGround = true;
        /// <summary>
        /// The index is the reason code carried by CraterKeep.Reason and used for Survey.LeftAlone
        /// and Survey.Faded; KeptGround uses 0, 1, 2 and 4, and the arrays have five slots to
        /// match.
        /// </summary>
        private static readonly string[] ReasonNames = { "protected location", "ward", "location ground", "under water", "behind the blast shield" };
        /// <summary>
        /// Scratch list reused by every TerrainAccess.Scan call, so scans are not reentrant with
        /// one another.
        /// </summary>
        private static readonly List<ZDO> s_scratch = new List<ZDO>();
        private static readonly List<Piece> s_pieces = new List<Piece>();
        /// <summary>
        /// Footprints of locations keyed by Unity instance ID, together with the position they were
        /// measured at.
        /// </summary>
        private static readonly Dictionary<int, Footprint> s_footprints = new Dictionary<int, Footprint>();
        /// <summary>
        /// Committed craters in commit order, oldest first; UndoNow searches it from the newest.
        /// </summary>
        private static readonly List<DigRecord> s_history = new List<DigRecord>();
        /// <summary>
        /// Looks ahead in the order they were made; the oldest is at index 0 and is the first
        /// dropped when the list is full.
        /// </summary>
        private static readonly List<Looker> s_ahead = new List<Looker>();
        /// <summary>
        /// Scratch list for AddUnloaded, emptied after each use.
        /// </summary>
        private static readonly List<ProtectedDisc> s_unloaded = new List<ProtectedDisc>();

        /// <summary>
        /// Bowl craters are the default kind for callers that do not name one.
        /// </summary>
        public static bool Warm(Vector3 center, float blastRadius, float budgetMs)
        {
            return Warm(center, blastRadius, CraterKind.Bowl, budgetMs);
        }

        /// <summary>
        /// Looks ahead at a landing for at most the given time this frame;
        /// true once the look is done (or has given up).
        /// </summary>
        public static bool Warm(Vector3 center, float blastRadius, CraterKind kind, float budgetMs)
        {
            // Any exception empties every look ahead and makes Warm report done, so the caller
            // stops waiting and the full look happens at the landing instead.
            try
            {
                var started = Stopwatch.GetTimestamp();
                // The look is found without being taken, so repeated calls for the same landing
                // keep stepping one Looker; one whose ready zone has since lost its terrain is
                // thrown away and started over.
                var looker = Ahead(center, blastRadius, kind, false);
                if (looker == null || !looker.StillThere())
                {
                    if (looker != null)
                    {
                        s_ahead.Remove(looker);
                    }

                    looker = new Looker(center, blastRadius, kind, true, null);
                    // With 48 looks already held, the oldest is dropped to make room, so many
                    // landings at once cannot grow the list without bound.
                    if (s_ahead.Count >= MostAhead)
                    {
                        s_ahead.RemoveAt(0);
                    }

                    s_ahead.Add(looker);
                }

                if (looker.Done)
                {
                    return true;
                }

                // A look waiting for zones to load is not stepped before its NextLook time; false
                // tells the caller to ask again on a later frame.
                if (looker.Waiting && Time.realtimeSinceStartup < looker.NextLook)
                {
                    return false;
                }

                looker.Waiting = false;
                looker.Calls++;
                // At least one step runs per call, so even a budget of 0 ms advances the look by
                // one stage or one zone.
                do
                {
                    looker.Step();
                }
                while (!looker.Done && !looker.Waiting && Milliseconds(started) < budgetMs);

                // Time is summed over all calls so the dig's log can say how long the look ahead
                // took in total.
                looker.Milliseconds += Milliseconds(started);
                return looker.Done;
            }
            catch (Exception error)
            {
                s_ahead.Clear();
                if (!s_warmFailureLogged)
                {
                    s_warmFailureLogged = true;
                    WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Blast] crater: the look ahead failed and is done at the landing instead (said once): " + error);
                }

                return true;
            }
        }

        public static CraterTicket Check(Vector3 center, float blastRadius, out string note)
        {
            return Check(center, blastRadius, CraterKind.Bowl, out note);
        }

        public static CraterTicket Check(Vector3 center, float blastRadius, CraterKind kind, out string note)
        {
            return Check(center, blastRadius, kind, false, out note);
        }

        /// <summary>
        /// Checks whether a crater can be dug here; the ticket it gives is
        /// what the dig takes, null when the answer is no.
        /// </summary>
        public static CraterTicket Check(Vector3 center, float blastRadius, CraterKind kind, bool spread, out string note)
        {
            try
            {
                // LookNow takes the matching look ahead out of s_ahead, so each look ahead serves
                // one Check at most.
                var survey = LookNow(center, blastRadius, kind, spread, out var unfinished);
                if (survey.Refusal != null)
                {
                    note = survey.Refusal;
                    SayNone(survey);
                    return null;
                }

                // A spread look comes back with its plan still being made; the ticket carries it,
                // and PlanMore or Dig must finish it before anything is written.
                if (unfinished != null)
                {
                    // For example, a planner with 20000 cells of which 3000 are planned leaves
                    // 17000 vertices to be made in later frames.
                    var left = unfinished.Planner != null ? unfinished.Planner.Cells - unfinished.Planner.Planned : 0;
                    note = (survey.Shape.Kind == CraterKind.Terraces
                               ? TerracesText(survey.Shape)
                               : "lip " + Metres(survey.Shape.LipRadius) + " m, " + Metres(survey.Shape.Depth) + " m deep")
                           + "; " + left + " vertices of its plan to be made over the next frames (the look ahead: " + survey.AheadNote + ")";
                    return new CraterTicket(survey) { Unfinished = unfinished };
                }

                note = Planned(survey);
                return new CraterTicket(survey);
            }
            catch (Exception error)
            {
                // A failed check also empties the look aheads, as their state could be part of the
                // failure.
                s_ahead.Clear();
                note = "the check failed (" + error.GetType().Name + ": " + error.Message + ")";
                WeaponsOfMassDestructionPlugin.Log?.LogError("[Blast] crater check failed at " + FxLocal.Vec(center) + ": " + error);
                return null;
            }
        }

        /// <summary>
        /// Logs why no crater is dug unless Hushed is set. Start sets DepthSetting to 0 when
        /// CraterDepth is not a positive number, so a crater that is switched off is logged as
        /// info, and every other refusal as a warning.
        /// </summary>
        private static void SayNone(Survey survey)
        {
            if (Hushed)
            {
                return;
            }

            var line = "[Blast] crater none at " + FxLocal.Vec(survey.Center) + " R=" + FxLocal.Num(survey.BlastRadius, 1) + ": " + survey.Refusal;
            if (survey.DepthSetting > 0f)
            {
                WeaponsOfMassDestructionPlugin.Log?.LogWarning(line);
                return;
            }

            WeaponsOfMassDestructionPlugin.Log?.LogInfo(line);
        }

        /// <summary>
        /// A null ticket, a ticket without an unfinished look, and one whose look has finished all
        /// count as planned.
        /// </summary>
        public static bool Planned(CraterTicket ticket)
        {
            return ticket == null || ticket.Unfinished == null || ticket.Unfinished.Done;
        }

        /// <summary>Makes more of a ticket's plan within the given time; true once it is all made.</summary>
        public static bool PlanMore(CraterTicket ticket, float budgetMs, out float spentMs)
        {
            // A ticket that is already planned costs nothing: it returns true with no time spent.
            spentMs = 0f;
            if (Planned(ticket))
            {
                return true;
            }

            var started = Stopwatch.GetTimestamp();
            var looker = ticket.Unfinished;
            var survey = ticket.Survey;
            try
            {
                // A used ticket, a scene other than the one checked, or a closed world ends the
                // plan with a refusal rather than stepping it.
                if (ticket.Used || !ReferenceEquals(ticket.Scene, ZNetScene.instance) || !WorldIsOpen())
                {
                    looker.Abandon("the world is not the one that was checked");
                }
                else if (!looker.StillThere())
                {
                    looker.Abandon("a zone of its plan was unloaded before the plan was made");
                }
                else
                {
                    // Steps until the plan is done or the budget runs out; at least one step is
                    // always taken.
                    do
                    {
                        looker.Step();
                    }
                    while (!looker.Done && Milliseconds(started) < budgetMs);
                }
            }
            catch (Exception error)
            {
                looker.Abandon("its plan failed (" + error.GetType().Name + ": " + error.Message + ")");
                WeaponsOfMassDestructionPlugin.Log?.LogError("[Blast] crater plan failed at " + FxLocal.Vec(survey.Center) + ": " + error);
            }

            // The time is added to the survey for the dig's log and to FrameLedger for the frame's
            // budget.
            spentMs = Milliseconds(started);
            survey.AfterMs += spentMs;
            survey.AfterFrames++;
            FrameLedger.Add(spentMs);
            // A refusal met while the plan was finished is logged here once; EndSaid keeps DigNow
            // from logging it a second time.
            if (looker.Done && survey.Refusal != null && !ticket.EndSaid)
            {
                ticket.EndSaid = true;
                SayNone(survey);
            }

            return looker.Done;
        }

        public static bool Refused(CraterTicket ticket, out string note)
        {
            // Only a finished plan can give a refusal; while planning goes on the note is null and
            // the answer is false.
            note = ticket != null && Planned(ticket) ? ticket.Survey.Refusal : null;
            return note != null;
        }

        public static bool Dig(CraterTicket ticket, out string note)
        {
            try
            {
                // Wraps DigNow so that any exception becomes a false result with a note and an
                // error line, rather than escaping to the caller.
                return DigNow(ticket, out note);
            }
            catch (Exception error)
            {
                note = "the dig failed (" + error.GetType().Name + ": " + error.Message + ")";
                WeaponsOfMassDestructionPlugin.Log?.LogError("[Blast] crater dig failed: " + error);
                return false;
            }
        }

        public static bool Undo(Vector3 center, float radius, out string note)
        {
            try
            {
                // Wraps UndoNow the same way: an exception becomes a false result and a logged
                // error.
                return UndoNow(center, radius, out note);
            }
            catch (Exception error)
            {
                note = "it failed (" + error.GetType().Name + ": " + error.Message + ")";
                WeaponsOfMassDestructionPlugin.Log?.LogError("[Blast] uncrater failed at " + FxLocal.Vec(center) + ": " + error);
                return false;
            }
        }

        public static string Describe(Vector3 center, float blastRadius)
        {
            return Describe(center, blastRadius, CraterKind.Bowl);
        }

        /// <summary>What a crater here would be, in words.</summary>
        public static string Describe(Vector3 center, float blastRadius, CraterKind kind)
        {
            // Describe uses Look, a full fresh look with no look ahead, so it never takes a look
            // ahead away from a coming Check, and its undermined-piece checks run as they would at
            // a real check.
            try
            {
                var survey = Look(center, blastRadius, kind);
                var text = new StringBuilder(640);
                text.Append("crater: CraterDepth ").Append(FxLocal.Num(survey.DepthSetting, 1))
                    .Append(", CraterRadiusFactor ").Append(FxLocal.Num(survey.FactorSetting, 2))
                    .Append(", CraterUnderWater ").Append(Setting(survey.UnderWaterSetting))
                    .Append(", paint ").Append(survey.Paint);
                if (!survey.Shape.IsEmpty && survey.Shape.Kind == CraterKind.Terraces)
                {
                    text.Append(": ").Append(TerracesText(survey.Shape));
                }
                else if (!survey.Shape.IsEmpty)
                {
                    text.Append(": lip ").Append(Metres(survey.Shape.LipRadius)).Append(" m, ").Append(Metres(survey.Shape.Depth))
                        .Append(" m deep, rim +").Append(Metres(survey.Shape.RimHeight)).Append(" m, ground moved out to ")
                        .Append(Metres(survey.Shape.OuterRadius)).Append(" m, painted out to ")
                        .Append(Metres(CraterProfile.PaintRadius(in survey.Shape, survey.Paint))).Append(" m");
                    // The floor is reported by its diameter, and only when its radius is over half
                    // a metre.
                    if (survey.Shape.FloorRadius > 0.5)
                    {
                        text.Append(", a floor ").Append(Metres(2d * survey.Shape.FloorRadius)).Append(" m across");
                    }
                }

                if (survey.Zones.Count > 0)
                {
                    text.Append("\ncrater zones: ").Append(survey.Zones.Count).Append(" in reach:");
                    for (var index = 0; index < survey.Zones.Count; index++)
                    {
                        var facts = survey.Zones[index];
                        text.Append(index == 0 ? " " : "; ").Append(facts.Zone.ToString()).Append(' ');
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
                            // Per-zone heights and texels exist only after Tally has set the grid,
                            // so a refused look shows just the readiness.
                            if (survey.Grid != null)
                            {
                                text.Append(", ").Append(facts.Heights).Append(" heights + ").Append(facts.Paints).Append(" texels");
                            }
                        }
                    }
                }

                if (survey.HaveGround)
                {
                    // Positive means ground zero is above the water level; the absolute value is
                    // printed with the matching word.
                    var above = survey.Ground - survey.WaterLevel;
                    text.Append("\ncrater ground: ground zero ").Append(FxLocal.Num(Mathf.Abs(above), 1))
                        .Append(above >= 0f ? " m above" : " m under").Append(" the water; in reach: ")
                        .Append(survey.SacredInReach).Append(" protected location(s), ")
                        .Append(survey.WardsInReach).Append(" active ward(s), ")
                        .Append(survey.LocationsInReach).Append(" location(s) with parts that cannot be destroyed");
                    if (survey.Grid != null)
                    {
                        var masks = Masks(survey);
                        text.Append(masks.Length > 0 ? masks : "; nothing is left alone");
                    }
                }

                // The last line is either the refusal or the same one-line plan summary Check
                // gives as its note.
                text.Append(survey.Refusal != null ? "\ncrater: NOT dug here: " + survey.Refusal : "\ncrater: would be dug: " + Planned(survey));
                return text.ToString();
            }
            catch (Exception error)
            {
                return "crater: could not be worked out (" + error.GetType().Name + ": " + error.Message + ")";
            }
        }

        public static bool Busy => CraterRebuilds.Busy;

        public static bool Writing => CraterRebuilds.Writing;

        public static bool Pending(CraterTicket ticket)
        {
            // True while the rebuild driver still holds the job that Dig set on this ticket; false
            // for a null ticket or one that never reached the driver.
            return ticket != null && ticket.Job != null && CraterRebuilds.Holds(ticket.Job);
        }

        public static int Ended => CraterRebuilds.Ended;

        /// <summary>The look ahead made for this landing, if any; stale ones are dropped on the way.</summary>
        private static Looker Ahead(Vector3 center, float blastRadius, CraterKind kind, bool take)
        {
            // Walks from the newest look back; stale or null entries are removed on the way. With
            // take set, the match is removed too, so it is used only once.
            for (var index = s_ahead.Count - 1; index >= 0; index--)
            {
                var looker = s_ahead[index];
                if (looker == null || looker.Stale)
                {
                    s_ahead.RemoveAt(index);
                }
                else if (looker.IsFor(center, blastRadius, kind))
                {
                    if (take)
                    {
                        s_ahead.RemoveAt(index);
                    }

                    return looker;
                }
            }

            return null;
        }

        public static float GroundReach(float blastRadius)
        {
            return GroundReach(blastRadius, CraterKind.Bowl);
        }

        /// <summary>How far out a crater moves the ground, 0 when it would not be dug.</summary>
        public static float GroundReach(float blastRadius, CraterKind kind)
        {
            // Terraces use TerracesReach on the depth setting; other kinds build a shape at the
            // origin with seed 0. A reach over MaxReach gives 0, as Start would refuse such a
            // crater.
            try
            {
                if (kind == CraterKind.Terraces)
                {
                    var reach = CraterProfile.TerracesReach(blastRadius, Settings.CraterDepth != null ? Settings.CraterDepth.Value : 8f);
                    return reach > 0d && reach <= MaxReach ? (float)reach : 0f;
                }

                var shape = ShapeAt(0f, 0f, blastRadius, kind, 0);
                // Written as a negated comparison so that a NaN outer radius also gives 0.
                return shape.IsEmpty || !(shape.OuterRadius <= MaxReach) ? 0f : (float)shape.OuterRadius;
            }
            catch (Exception)
            {
                return 0f;
            }
        }

        private static CraterShape ShapeAt(float x, float z, float blastRadius, CraterKind kind, int seed)
        {
            // Missing setting entries fall back to a depth of 8 and a radius factor of 0.4, the
            // same defaults the Looker constructor uses.
            var depth = Settings.CraterDepth != null ? Settings.CraterDepth.Value : 8f;
            if (kind == CraterKind.Terraces)
            {
                return CraterProfile.MakeTerraces(x, z, blastRadius, depth, seed);
            }

            var factor = Settings.CraterRadiusFactor != null ? Settings.CraterRadiusFactor.Value : 0.4f;
            return CraterProfile.Make(x, z, blastRadius, factor, depth, CraterProfile.WantedRim(blastRadius, factor), seed);
        }

        public static float Reach(float blastRadius)
        {
            return Reach(blastRadius, CraterKind.Bowl);
        }

        /// <summary>How far out a crater changes anything, paint included, 0 when it would not be dug.</summary>
        public static float Reach(float blastRadius, CraterKind kind)
        {
            // Unlike GroundReach, this includes paint, through CraterProfile.Reach with the
            // current paint mode; for terraces the two are the same.
            try
            {
                if (kind == CraterKind.Terraces)
                {
                    return GroundReach(blastRadius, kind);
                }

                var shape = ShapeAt(0f, 0f, blastRadius, kind, 0);
                var reach = CraterProfile.Reach(in shape, PaintMode());
                // Zero, negative, NaN and too-large reaches all come out as 0.
                return reach > 0d && reach <= MaxReach ? (float)reach : 0f;
            }
            catch (Exception)
            {
                return 0f;
            }
        }

        private static bool WorldIsOpen()
        {
            return ZNetScene.instance != null && ZoneSystem.instance != null && ZDOMan.instance != null && ZNet.instance != null;
        }

        private static CraterPaintMode PaintMode()
        {
            // With no setting entry, and for any value other than Off and Dirt, both dirt and
            // burnt paint are used.
            return Settings.ScorchPaint == null ? CraterPaintMode.DirtAndBurnt : Settings.ScorchPaint.Value switch
            {
                ScorchMode.Off => CraterPaintMode.Off,
                ScorchMode.Dirt => CraterPaintMode.Dirt,
                _ => CraterPaintMode.DirtAndBurnt,
            };
        }

        private static StructureDamageMode StructureMode()
        {
            // With no setting entry, the structure mode is None, the strictest one in Tally's
            // checks.
            return Settings.StructureDamage == null ? StructureDamageMode.None : Settings.StructureDamage.Value;
        }

        /// <summary>
        /// Looks at the whole crater at once, from scratch.
        /// </summary>
        private static Survey Look(Vector3 center, float blastRadius, CraterKind kind)
        {
            // Steps a fresh look to its end in one go; no look ahead is consulted or consumed.
            var started = Stopwatch.GetTimestamp();
            var looker = new Looker(center, blastRadius, kind, false, null);
            while (!looker.Done)
            {
                looker.Step();
            }

            looker.Survey.Milliseconds = Milliseconds(started);
            return looker.Survey;
        }

        /// <summary>
        /// The same look, taking over the look ahead's plan when nothing it
        /// read has changed since. Handed back unfinished when it is to be
        /// spread and more of the plan is left than that.
        /// </summary>
        private static Survey LookNow(Vector3 center, float blastRadius, CraterKind kind)
        {
            return LookNow(center, blastRadius, kind, false, out _);
        }

        /// <summary>
        /// Runs a fresh look up to the planning stage, then decides whether the look ahead's plan
        /// can stand in for its own before any planning work is done.
        /// </summary>
        private static Survey LookNow(Vector3 center, float blastRadius, CraterKind kind, bool spread, out Looker unfinished)
        {
            unfinished = null;
            var started = Stopwatch.GetTimestamp();
            var ahead = Ahead(center, blastRadius, kind, true);
            var looker = new Looker(center, blastRadius, kind, false, ahead);
            // Relies on the stage numbers rising in order: every stage before Planning runs here,
            // whatever the look ahead did.
            while (!looker.Done && looker.Stage < Looker.Planning)
            {
                looker.Step();
            }

            var survey = looker.Survey;
            if (ahead != null)
            {
                survey.AheadMs = ahead.Milliseconds;
                survey.AheadCalls = ahead.Calls;
                // When the fresh look ended before planning, through a refusal, the look ahead had
                // nothing to offer.
                if (looker.Done)
                {
                    survey.AheadNote = "not needed";
                }
                else if (ahead.Planner == null)
                {
                    survey.AheadNote = ahead.Waiting
                        ? "not used: the zones were not ready in time"
                        : "not used: it had not come to the plan";
                }
                else if (Same(ahead, looker, out var differently))
                {
                    // For example, 2500 of 10000 cells planned gives 25 %; a planner with no cells
                    // counts as 100 %.
                    var done = ahead.Planner.Cells > 0 ? (int)(100L * ahead.Planner.Planned / ahead.Planner.Cells) : 100;
                    // The fresh look's own planner, built in KeptGround, is replaced; the keeps
                    // and their names are taken too, so the plan's mask indices still name the
                    // right places.
                    looker.TakePlanFrom(ahead);
                    survey.AheadNote = done >= 100
                        ? "used"
                        : "used, " + done + " % of the plan";
                }
                else
                {
                    survey.AheadNote = "not used: " + differently;
                }
            }

            // When spreading is asked for and enough of the plan is left, the look is handed back
            // at the planning stage and the caller finishes it over frames.
            if (spread && !looker.Done && looker.Stage == Looker.Planning
                && looker.Planner != null && looker.Planner.Cells - looker.Planner.Planned > SpreadCells)
            {
                survey.Milliseconds = Milliseconds(started);
                unfinished = looker;
                return survey;
            }

            // Otherwise the rest of the plan and the tally run now, in this call.
            while (!looker.Done)
            {
                looker.Step();
            }

            survey.Milliseconds = Milliseconds(started);
            return survey;
        }

        /// <summary>
        /// Said when two looks did not agree, one sentence naming the first
        /// disagreement.
        /// </summary>
        private static bool Same(Looker ahead, Looker now, out string difference)
        {
            var older = ahead.Survey;
            var latest = now.Survey;
            if (older.Shape.Kind != latest.Shape.Kind
                || older.Shape.OuterRadius != latest.Shape.OuterRadius
                || older.Shape.LipRadius != latest.Shape.LipRadius
                || older.Shape.Depth != latest.Shape.Depth
                || older.Shape.RimHeight != latest.Shape.RimHeight
                || older.Shape.Seed != latest.Shape.Seed
                || older.Shape.CenterX != latest.Shape.CenterX
                || older.Shape.CenterZ != latest.Shape.CenterZ
                || older.Paint != latest.Paint
                || older.WaterLevel != latest.WaterLevel
                || older.UnderWaterSetting != latest.UnderWaterSetting)
            {
                difference = "the crater's settings changed";
                return false;
            }

            if (older.Zones.Count != latest.Zones.Count)
            {
                difference = "the zones in reach changed";
                return false;
            }

            for (var index = 0; index < latest.Zones.Count; index++)
            {
                var current = latest.Zones[index];
                // Zone lists were compared by count only; each zone now must have been looked at
                // ahead under the same key.
                if (!ahead.ByZone.TryGetValue(current.Zone, out var before))
                {
                    difference = "zone " + current.Zone + " was not looked at ahead";
                    return false;
                }

                if (before.LeftOut != current.LeftOut)
                {
                    difference = "zone " + current.Zone + (current.LeftOut ? " is no longer ready" : " has become ready since");
                    return false;
                }

                // A left-out zone was never read for its terrain, so there is nothing more of it
                // to compare.
                if (current.LeftOut)
                {
                    continue;
                }

                // The heightmap object must be the very same one, at the same height; a reloaded
                // zone gives a new object.
                if (!ReferenceEquals(before.Map, current.Map) || before.MapHeight != current.MapHeight)
                {
                    difference = "zone " + current.Zone + " has other terrain than was read";
                    return false;
                }

                // Edit count and record data revision must both match; either one changes when
                // anything writes to the record.
                if (before.HasRecord != current.HasRecord || !ReferenceEquals(before.Record, current.Record)
                    || before.Operations != current.Operations || before.Revision != current.Revision)
                {
                    difference = "zone " + current.Zone + " was edited since it was read";
                    return false;
                }

                // Catches ground changes that bypass the record, through the 81-height sample from
                // SampleOf.
                if (before.Sample != current.Sample)
                {
                    difference = "the ground of zone " + current.Zone + " changed since it was read";
                    return false;
                }
            }

            // Keeps are compared as a multiset: each current keep must match a different earlier
            // one, in any order, on every field including the shelter wedge.
            var olderKeeps = ahead.Keeps;
            var nowKeeps = now.Keeps;
            if (olderKeeps.Count != nowKeeps.Count)
            {
                difference = "the ground that is left alone changed (" + olderKeeps.Count + " place(s) then, " + nowKeeps.Count + " now)";
                return false;
            }

            // With no keeps on either side the loop below never runs, so no array is needed.
            var matched = olderKeeps.Count == 0 ? null : new bool[olderKeeps.Count];
            for (var fresh = 0; fresh < nowKeeps.Count; fresh++)
            {
                var found = false;
                for (var old = 0; old < olderKeeps.Count; old++)
                {
                    if (!matched[old]
                        && olderKeeps[old].X == nowKeeps[fresh].X && olderKeeps[old].Z == nowKeeps[fresh].Z
                        && olderKeeps[old].Radius == nowKeeps[fresh].Radius && olderKeeps[old].Reason == nowKeeps[fresh].Reason
                        && olderKeeps[old].PaintToo == nowKeeps[fresh].PaintToo
                        && ShelterRules.Same(olderKeeps[old].Wedge, nowKeeps[fresh].Wedge))
                    {
                        matched[old] = found = true;
                        break;
                    }
                }

                if (!found)
                {
                    // KeepNames runs parallel to Keeps, so the same index names the keep that
                    // found no match.
                    difference = "the ground that is left alone changed (" + now.KeepNames[fresh] + ")";
                    return false;
                }
            }

            difference = null;
            return true;
        }

        /// <summary>
        /// What one zone is ready for, or why it is not.
        /// </summary>
        private static ZoneFacts LookAt(CraterZone zone)
        {
            var facts = new ZoneFacts { Zone = zone };
            if (!ZoneSystem.instance.IsZoneLoaded(TerrainAccess.ZoneId(zone)))
            {
                facts.Fault = "is not loaded";
                return facts;
            }

            facts.Map = TerrainAccess.FindMap(zone, out var why);
            if (facts.Map == null)
            {
                facts.Fault = why;
                return facts;
            }

            facts.MapHeight = facts.Map.transform.position.y;
            try
            {
                // These reads are only probes: terrain that is not built yet throws here, and the
                // zone is reported as not ready instead of failing the look.
                facts.Map.GetHeight(0, 0);
                facts.Map.GetPaintMask(0, 0);
                facts.Sample = SampleOf(facts.Map);
            }
            catch (Exception)
            {
                facts.Fault = "has terrain that is not built yet";
                return facts;
            }

            // Any record of the zone that has no object yet means the zone is still loading and is
            // not ready.
            var sector = TerrainAccess.Scan(zone, s_scratch);
            if (sector.Waiting > 0)
            {
                facts.Fault = "is still loading (" + sector.Waiting + " terrain or building record(s) without their object, first: " + sector.FirstWaiting + ")";
                return facts;
            }

            facts.Unloaded = sector.Unloaded;
            facts.UnloadedByPlayers = sector.UnloadedByPlayers;
            facts.FirstUnloaded = sector.FirstUnloaded;
            // More than one terrain record for a zone is treated as not ready.
            if (sector.Records > 1)
            {
                facts.Fault = "has " + sector.Records + " terrain records (the game has a duplicate to clean up)";
                return facts;
            }

            var compiler = TerrainComp.FindTerrainCompiler(facts.Map.transform.position);
            // No record in the zone while the game still finds a compiler at the map's position
            // means that record sits elsewhere, so the zone is not ready.
            if (sector.Records == 0)
            {
                if (compiler != null)
                {
                    facts.Fault = "has a terrain record that is not in its own zone";
                    return facts;
                }

                facts.State = "no terrain record yet (one is made at the dig)";
                return facts;
            }

            // The scanned record must be the very one the game finds for the map's position.
            if (sector.Record == null || compiler != sector.Record)
            {
                facts.Fault = "has a terrain record the game does not use for it";
                return facts;
            }

            if (!TerrainAccess.TryGetArrays(sector.Record, out _, out why))
            {
                facts.Fault = why;
                return facts;
            }

            var view = sector.Record.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                facts.Fault = "has a terrain record that is not valid";
                return facts;
            }

            // A record held by another player's game makes the zone not ready; Open only claims
            // records that pass this test.
            if (TerrainAccess.HeldByAnother(view))
            {
                facts.Fault = "has a terrain record that belongs to another player's game (craters in multiplayer come with a later version)";
                return facts;
            }

            facts.Record = sector.Record;
            facts.HasRecord = true;
            // Edit count and data revision are kept so that Same and RecordEdit.Ready can tell
            // whether the record changed since it was read.
            facts.Operations = TerrainAccess.Operations(sector.Record);
            facts.Revision = view.GetZDO().DataRevision;
            facts.State = view.IsOwner() ? "terrain record ours" : "terrain record free (claimed at the dig)";
            return facts;
        }

        /// <summary>
        /// A hash of heights spread across the zone, to tell whether its
        /// ground changed between two reads.
        /// </summary>
        private static int SampleOf(Heightmap map)
        {
            // Hashes 81 heights, every eighth vertex from 0 to 64 on both axes, starting from 17
            // and multiplying by 31 at each step; equal samples are taken to mean unchanged
            // ground.
            var sample = 17;
            for (var y = 0; y <= ZoneSpan; y += 8)
            {
                for (var x = 0; x <= ZoneSpan; x += 8)
                {
                    sample = sample * 31 + map.GetHeight(x, y).GetHashCode();
                }
            }

            return sample;
        }

        /// <summary>
        /// True unless some disc's centre or radius is not a finite number.
        /// </summary>
        private static bool Placed(List<ProtectedDisc> discs, out string unplaced)
        {
            // A disc with a NaN or infinite centre or radius cannot be kept out of the plan, so
            // KeptGround refuses the crater when one is found.
            for (var index = 0; index < discs.Count; index++)
            {
                if (!FxLocal.IsFinite(discs[index].Center.x) || !FxLocal.IsFinite(discs[index].Center.z) || !FxLocal.IsFinite(discs[index].Radius))
                {
                    unplaced = discs[index].Name ?? "unnamed";
                    return false;
                }
            }

            unplaced = null;
            return true;
        }

        /// <summary>
        /// Active player wards whose area reaches the crater.
        /// </summary>
        private static void AddWards(Vector3 center, float reach, List<ProtectedDisc> into, StructureDamageMode structures)
        {
            // Ward ground is not kept when StructureDamage is Everything.
            if (!LeaveWardGround || structures == StructureDamageMode.Everything)
            {
                return;
            }

            var wards = GamePlaces.Wards();
            for (var index = 0; index < wards.Count; index++)
            {
                var ward = wards[index];
                // Only wards owned by the player faction with a positive radius are kept, and only
                // while their record's enabled flag is set.
                if (ward == null || ward.m_ownerFaction != Character.Faction.Players || ward.m_radius <= 0f)
                {
                    continue;
                }

                var view = ward.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.GetZDO().GetBool(ZDOVars.s_enabled))
                {
                    continue;
                }

                var position = ward.transform.position;
                // A ward counts when its area reaches the crater: for example, a ward 30 m away
                // with a 10 m radius has its edge 20 m from the centre and is kept for any reach
                // of 20 m or more.
                if (Flat(position - center) - ward.m_radius <= reach)
                {
                    into.Add(new ProtectedDisc { Center = position, Radius = ward.m_radius, Name = "ward" });
                }
            }
        }

        /// <summary>Protected places and wards from the world's records that are not loaded around the blast: what is known is added (the same place twice is not).</summary>
        private static void AddUnloaded(Vector3 center, float reach, List<ProtectedDisc> sacred, List<ProtectedDisc> wards, StructureDamageMode structures)
        {
            s_unloaded.Clear();
            // Places from world records are merged into the lists from loaded objects, so a place
            // seen both ways is kept once.
            Protection.PlannedDiscs(center, reach, s_unloaded);
            Merge(s_unloaded, sacred);

            s_unloaded.Clear();
            if (LeaveWardGround && structures != StructureDamageMode.Everything)
            {
                RecordSweep.WardDiscs(center, reach, s_unloaded);
                Merge(s_unloaded, wards);
            }

            s_unloaded.Clear();
        }

        /// <summary>Adds the <paramref name="found"/> places that are not within a metre of one already held.</summary>
        private static void Merge(List<ProtectedDisc> found, List<ProtectedDisc> into)
        {
            // Two places whose centres lie within 1 m on the flat count as the same; entries added
            // during the loop are checked against later found ones too, so duplicates within found
            // are also merged.
            for (var index = 0; index < found.Count; index++)
            {
                var already = false;
                for (var held = 0; held < into.Count && !already; held++)
                {
                    already = Flat(found[index].Center - into[held].Center) < 1f;
                }

                if (!already)
                {
                    into.Add(found[index]);
                }
            }
        }

        /// <summary>
        /// Nearby locations the blast does not destroy, by the footprint of
        /// their static solids.
        /// </summary>
        private static void AddLocations(Vector3 center, float reach, List<ProtectedDisc> into, float blastRadius, CraterKind kind)
        {
            if (!LeaveLocationGround)
            {
                return;
            }

            var locations = GamePlaces.Locations();
            for (var index = 0; index < locations.Count; index++)
            {
                var location = locations[index];
                // A location up to 96 m beyond the reach is still examined, as its static solids
                // can reach far from its position.
                if (location == null || Flat(location.transform.position - center) > reach + 96f)
                {
                    continue;
                }

                // Locations the blast is judged to destroy are not kept.
                if (Protection.IsDoomed(location, center, blastRadius, kind))
                {
                    continue;
                }

                var disc = StaticFootprint(location);
                // A location is kept when the edge of its footprint reaches the crater, with the
                // same edge test as for wards.
                if (disc.Radius > 0f && Flat(disc.Center - center) - disc.Radius <= reach)
                {
                    into.Add(disc);
                }
            }
        }

        /// <summary>
        /// A location's footprint together with the position it was measured at, so a moved
        /// location is measured again.
        /// </summary>
        private struct Footprint
        {
            public Vector3 At;
            public ProtectedDisc Disc;
        }

        /// <summary>
        /// The disc around a location's static solids, remembered per
        /// location until it moves.
        /// </summary>
        private static ProtectedDisc StaticFootprint(Location location)
        {
            var key = location.GetInstanceID();
            var position = location.transform.position;
            // The cache holds only while the location's position is exactly the one measured.
            if (s_footprints.TryGetValue(key, out var remembered) && remembered.At == position)
            {
                return remembered.Disc;
            }

            var disc = default(ProtectedDisc);
            var name = Utils.GetPrefabName(location.gameObject);
            try
            {
                if (s_staticMask == 0)
                {
                    s_staticMask = LayerMask.GetMask("Default", "static_solid", "piece");
                }

                var colliders = location.GetComponentsInChildren<Collider>(false);
                var seen = false;
                var minX = 0f;
                var maxX = 0f;
                var minZ = 0f;
                var maxZ = 0f;
                for (var index = 0; index < colliders.Length; index++)
                {
                    var collider = colliders[index];
                    // Only enabled, solid colliders on the Default, static_solid or piece layers
                    // count; the layer's bit is tested against the mask.
                    if (collider == null || !collider.enabled || collider.isTrigger
                        || (1 << collider.gameObject.layer & s_staticMask) == 0)
                    {
                        continue;
                    }

                    var bounds = collider.bounds;
                    // Colliders inside dungeons and those with non-finite bounds are skipped.
                    if (Character.InInterior(bounds.center) || !FxLocal.IsFinite(bounds.center) || !FxLocal.IsFinite(bounds.extents))
                    {
                        continue;
                    }

                    var lowX = bounds.min.x;
                    var highX = bounds.max.x;
                    var lowZ = bounds.min.z;
                    var highZ = bounds.max.z;
                    // Colliders centred more than 48 m from the location are left out of its
                    // footprint.
                    if (Flat(bounds.center - position) > MaxStaticReach)
                    {
                        continue;
                    }

                    if (!seen)
                    {
                        minX = lowX;
                        maxX = highX;
                        minZ = lowZ;
                        maxZ = highZ;
                        seen = true;
                    }
                    else
                    {
                        if (lowX < minX)
                        {
                            minX = lowX;
                        }
                        if (highX > maxX)
                        {
                            maxX = highX;
                        }
                        if (lowZ < minZ)
                        {
                            minZ = lowZ;
                        }
                        if (highZ > maxZ)
                        {
                            maxZ = highZ;
                        }
                    }
                }

                // The disc is centred on the box around every counted collider and reaches its
                // corners plus 1.5 m, capped at 48 m: a 20 by 10 m box gives half sides 10 and 5,
                // a half diagonal of about 11.18 and a radius of about 12.68 m.
                if (seen)
                {
                    var halfX = 0.5f * (maxX - minX);
                    var halfZ = 0.5f * (maxZ - minZ);
                    disc = new ProtectedDisc
                    {
                        Center = new Vector3(0.5f * (minX + maxX), position.y, 0.5f * (minZ + maxZ)),
                        Radius = Mathf.Min(Mathf.Sqrt(halfX * halfX + halfZ * halfZ) + StaticMargin, MaxStaticReach),
                        Name = name,
                    };
                }
            }
            catch (Exception)
            {
                // When reading the colliders throws, the location's exterior radius, capped at 48
                // m, stands in; with no usable one the footprint is empty and the location is not
                // kept.
                var falls = location.m_exteriorRadius;
                disc = falls > 0f && FxLocal.IsFinite(falls)
                    ? new ProtectedDisc { Center = position, Radius = Mathf.Min(falls, MaxStaticReach), Name = name }
                    : default;
            }

            // Past 256 entries the whole cache is emptied rather than pruned, so it cannot grow
            // without bound.
            if (s_footprints.Count > PlanSlice)
            {
                s_footprints.Clear();
            }

            // Empty footprints are cached too, so a location without static solids is not measured
            // again until it moves.
            s_footprints[key] = new Footprint { At = position, Disc = disc };
            return disc;
        }

        /// <summary>
        /// How many building pieces stand where the crater would lower the
        /// ground, with the name of the first.
        /// </summary>
        private static int Undermined(Survey survey, CraterGrid grid, bool playerBuiltOnly, out string example)
        {
            example = null;
            var slack = (float)survey.Shape.OuterRadius + PieceMargin;
            s_pieces.Clear();
            // The search is 64 m wider than needed; the exact distance test below narrows it
            // again.
            Piece.GetAllPiecesInRadius(survey.Center, slack + 64f, s_pieces);
            var under = 0;
            for (var index = 0; index < s_pieces.Count; index++)
            {
                var piece = s_pieces[index];
                // With playerBuiltOnly set, pieces not placed by a player are ignored.
                if (piece == null || playerBuiltOnly && !piece.IsPlacedByPlayer())
                {
                    continue;
                }

                var position = piece.transform.position;
                if (Character.InInterior(position) || Flat(position - survey.Center) > slack)
                {
                    continue;
                }

                var pieceX = Mathf.RoundToInt(position.x);
                var pieceZ = Mathf.RoundToInt(position.z);
                var breaking = false;
                for (var dz = -2; dz <= 2 && !breaking; dz += 2)
                {
                    for (var dx = -2; dx <= 2; dx += 2)
                    {
                        var cell = grid.IndexOf(pieceX + dx, pieceZ + dz);
                        if (cell >= 0 && grid.Delta[cell] < -UnderminedBy)
                        {
                            breaking = true;
                            break;
                        }
                    }
                }

                if (breaking)
                {
                    under++;
                    // Only the first undermined piece is named; the rest are counted.
                    example ??= Utils.GetPrefabName(piece.gameObject);
                }
            }

            s_pieces.Clear();
            return under;
        }

        private static float Flat(Vector3 offset)
        {
            // Distance on the horizontal plane; height differences are ignored everywhere this is
            // used.
            offset.y = 0f;
            return offset.magnitude;
        }

        private static string Planned(Survey survey)
        {
            // The one-line summary Check returns as its note, shared with Describe's last line.
            return (survey.Shape.Kind == CraterKind.Terraces
                       ? TerracesText(survey.Shape) + ", "
                       : "lip " + Metres(survey.Shape.LipRadius) + " m, " + Metres(survey.Shape.Depth) + " m deep, ")
                   + survey.Vertices + " vertices (deepest " + FxLocal.Num(survey.Deepest, 2) + " m, highest +" + FxLocal.Num(survey.Highest, 2) + " m) in "
                   + survey.HeightZones + " zone(s), " + survey.Texels + " paint texels (" + survey.PaintZones + " more zone(s) get paint only)"
                   + Masks(survey) + LeftOut(survey);
        }

        /// <summary>The terraces' one line, for what is planned and what is dug.</summary>
        private static string TerracesText(CraterShape shape)
        {
            return "terraces: a pit " + Metres(shape.LipRadius) + " m in radius and " + Metres(shape.Depth)
                   + " m deep, " + (shape.Terraces?.Moving ?? 0) + " plates out to " + Metres(shape.OuterRadius)
                   + " m (lifted up to +" + Metres(shape.RimHeight) + " m)";
        }

        /// <summary>What the crater leaves alone, counted by reason.</summary>
        private static string Masks(Survey survey)
        {
            // Builds the text only for reasons with something left alone or faded; with none, the
            // result is the empty string, which callers test by its length.
            StringBuilder reason = null;
            for (var index = 0; index < ReasonNames.Length; index++)
            {
                if (survey.LeftAlone[index] + survey.Faded[index] == 0)
                {
                    continue;
                }

                reason = reason == null ? new StringBuilder("; left alone: ") : reason.Append(", ");
                reason.Append(survey.LeftAlone[index]).Append(' ').Append(ReasonNames[index])
                      .Append(" (+").Append(survey.Faded[index]).Append(" faded)");
            }

            if (reason == null)
            {
                return "";
            }

            if (survey.MaskedBy.Count > 0)
            {
                reason.Append(" [").Append(string.Join(", ", survey.MaskedBy)).Append(']');
            }

            return reason.ToString();
        }

        /// <summary>The zones at the edge that the paint leaves out.</summary>
        private static string LeftOut(Survey survey)
        {
            // Empty when no zone was left out, so it can always be appended.
            return survey.LeftOutZones == 0
                ? ""
                : "; " + survey.LeftOutZones + " zone(s) at the edge of the paint left out, "
                  + survey.Unpainted + " texels unpainted (first: " + survey.FirstLeftOut + ")";
        }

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

            // The ticket is spent before any check can fail, so a refused or failed dig cannot be
            // tried again with the same ticket.
            ticket.Used = true;
            var survey = ticket.Survey;
            var place = "at " + FxLocal.Vec(survey.Center) + " R=" + FxLocal.Num(survey.BlastRadius, 1);
            // An unfinished plan is finished here, in this frame, but only in the world it was
            // checked in; otherwise it stays unfinished and the checks below refuse the dig.
            if (!Planned(ticket) && WorldIsOpen() && ZNetScene.instance == ticket.Scene)
            {
                var started = Stopwatch.GetTimestamp();
                var looker = ticket.Unfinished;
                try
                {
                    if (!looker.StillThere())
                    {
                        looker.Abandon("a zone of its plan was unloaded before the plan was made");
                    }

                    while (!looker.Done)
                    {
                        looker.Step();
                    }
                }
                catch (Exception error)
                {
                    looker.Abandon("its plan failed (" + error.GetType().Name + ": " + error.Message + ")");
                }

                survey.AfterMs += Milliseconds(started);
                survey.AfterFrames++;
                survey.AfterAtDig = true;
            }

            // A plan that ended in a refusal stops the dig; its line is logged here unless
            // PlanMore has already logged it.
            if (ticket.Unfinished is { Done: true } && survey.Refusal != null)
            {
                if (!ticket.EndSaid)
                {
                    ticket.EndSaid = true;
                    SayNone(survey);
                }

                note = survey.Refusal;
                return false;
            }

            string missing = null;
            // The first unmet condition wins, so the note names one reason; each is logged as a
            // warning.
            if (!TerrainAccess.Ready(out var why))
            {
                missing = "switched off for this session: " + why;
            }
            else if (TerrainOp.m_forceDisableTerrainOps)
            {
                missing = "terrain changes are switched off in the game";
            }
            else if (!WorldIsOpen() || ZNetScene.instance != ticket.Scene)
            {
                missing = "the world is not the one that was checked";
            }
            else if (Time.time < ticket.MadeAt || Time.time - ticket.MadeAt > TicketSeconds)
            {
                missing = "the check is more than " + FxLocal.Num(TicketSeconds, 0) + " s old";
            }
            else if (survey.Grid == null || survey.Refusal != null)
            {
                missing = "the ticket holds no plan";
            }
            else if (Crater.Writing)
            {
                missing = "the last crater is still being written";
            }

            if (missing != null)
            {
                note = missing;
                WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Blast] crater NOT dug " + place + ": " + missing);
                return false;
            }

            // The quick save starts unproven unless QuickSave is false; the first slow save of the
            // run then proves or refutes it.
            var run = new WriteRun { QuickState = TerrainAccess.QuickSave != false ? WriteRun.QuickUnproven : WriteRun.QuickOff };
            var edits = new List<ITerrainEdit>();
            // Zones whose heights change are added first, then zones that only get paint; left-out
            // zones and zones with neither get no edit.
            for (var pass = 0; pass < 2; pass++)
            {
                for (var index = 0; index < survey.Zones.Count; index++)
                {
                    var facts = survey.Zones[index];
                    if (!facts.LeftOut && (pass == 0 ? facts.Heights > 0 : facts.Heights == 0 && facts.Paints > 0))
                    {
                        edits.Add(new DigEdit(survey, facts, run));
                    }
                }
            }

            var commit = new TerrainCommitRun(edits);
            var writeStarted = Stopwatch.GetTimestamp();
            // One step is taken at once; a commit already finished after that step is reported as
            // not dug, with its failure.
            commit.Step();
            if (commit.Finished)
            {
                var result_ = commit.Result;
                note = Failure(result_);
                Report("[Blast] crater NOT dug " + place + ": ", result_);
                return false;
            }

            var job = new CraterRebuilds.Job
            {
                Title = "crater",
                Pending = "[Blast] crater NOT dug " + place + ": ",
                Center = survey.Center,
                Reach = (float)survey.Reach,
                Wake = survey.HeightZones > 0 ? (float)survey.Shape.OuterRadius : 0f,
                Scene = ZNetScene.instance,
                Commit = commit,
                WriteMs = Milliseconds(writeStarted),
                WriteFrames = 1,
            };
            // The driver calls this when the commit ends; Dug reports a failed commit and returns
            // false, or records the crater.
            job.OnCommitted = (finished) =>
            {
                return Dug(finished, survey, edits, run, place);
            };
            var summary = (survey.Shape.Kind == CraterKind.Terraces
                              ? TerracesText(survey.Shape) + ", "
                              : "lip " + Metres(survey.Shape.LipRadius) + " m, " + Metres(survey.Shape.Depth) + " m deep, ")
                           + survey.HeightZones + "+" + survey.PaintZones + " zones, " + survey.Vertices + " vertices";

            // The job is set before it is handed over, so Pending can follow it from the first
            // frame.
            ticket.Job = job;
            if (CraterRebuilds.Add(job))
            {
                note = "crater under way: " + summary + "; its zones are prepared over the next frames, written and saved in one,"
                       + " then rebuilt one a frame";
                return true;
            }

            // When the driver does not take the job, the whole commit is run to its end here,
            // reported through the same callback, and rebuilt at once.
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
            note = "crater #" + s_digs + ": " + summary
                  + "; written and rebuilt in one frame (no driver to spread it with)";
            return true;
        }

        /// <summary>
        /// One committed crater, reported and remembered.
        /// </summary>
        private static bool Dug(CraterRebuilds.Job job, Survey survey, List<ITerrainEdit> edits, WriteRun run, string place)
        {
            // A commit that ended without being done is reported and nothing is remembered.
            var result = job.Commit.Result;
            if (!result.Done)
            {
                Report("[Blast] crater NOT dug " + place + ": ", result);
                return false;
            }

            s_digs++;
            // Only committed craters reach the history; s_digs is raised first, so the number
            // logged and the number remembered are the same.
            Remember(survey, edits, s_digs);
            var shape = survey.Shape;
            var masks = Masks(survey);
            // Head and Tail are the two halves of the crater's log line; the driver is handed them
            // to report when it has rebuilt the zones.
            job.Head = "[Blast] crater #" + s_digs + " " + place
                       + (shape.Kind == CraterKind.Terraces
                              ? " terraces pit=" + Metres(shape.LipRadius) + " depth=" + Metres(shape.Depth)
                                + " plates=" + (shape.Terraces?.Moving ?? 0) + " out=" + Metres(shape.OuterRadius)
                                + " lift=" + Metres(shape.RimHeight)
                              : " lip=" + Metres(shape.LipRadius) + " depth=" + Metres(shape.Depth)
                                + " rim=" + Metres(shape.RimHeight))
                       + " paint=" + survey.Paint + " seed=" + shape.Seed + ": zones written " + edits.Count + " of " + survey.Zones.Count + " in reach ("
                       + survey.HeightZones + " height, " + survey.PaintZones + " paint only), records made " + run.Created + ", claimed "
                       + run.Claimed + "; vertices changed " + run.Tally.Vertices + " (lowered " + run.Tally.Lowered + ", raised "
                       + run.Tally.Raised + ", stopped at the limit " + run.Tally.Limited + ", holes left " + run.Tally.Holes + "), deepest " + FxLocal.Num(run.Tally.Deepest, 2)
                       + " m, highest +" + FxLocal.Num(run.Tally.Highest, 2) + " m; paint texels " + survey.Texels + " (dirt " + survey.Dirt + ", burnt "
                       + survey.Burnt + ")" + (masks.Length > 0 ? masks : "; left alone: nothing") + "; check " + FxLocal.Num(survey.Milliseconds, 2)
                       + " ms, write " + FxLocal.Num(Milliseconds(run.WriteTicks, 0), 2) + " ms, save " + FxLocal.Num(Milliseconds(run.SaveTicks, 0), 2) + " ms";
            job.Tail = "; looked ahead " + FxLocal.Num(survey.AheadMs, 1) + " ms in " + survey.AheadCalls + " call(s) (" + survey.AheadNote
                       + "), prepared " + FxLocal.Num(Milliseconds(run.PrepareTicks, 0), 1) + " ms over " + job.WriteFrames
                       + " frame(s), written and saved in one frame of " + FxLocal.Num(job.CommitMs, 1) + " ms (quick save " + run.Quick + " of " + edits.Count + " zones)"
                       + (survey.LeftOutZones > 0 ? LeftOut(survey) : "")
                       + (run.Again > 0 ? "; " + run.Again + " zone(s) copied again at the write (edited by something else meanwhile)" : "")
                       + (survey.AfterFrames > 0 ? "; its plan was made " + (survey.AfterAtDig && survey.AfterFrames == 1
                                                                                  ? "at the dig"
                                                                                  : "over " + survey.AfterFrames + " frame(s) after the check"
                                                                                    + (survey.AfterAtDig ? ", the last of them the dig's" : "")) + " (" + FxLocal.Num(survey.AfterMs, 1) + " ms)" : "");
            job.Frame = Time.frameCount;
            // One slot per edit in commit order, heights zones first: the heightmap to rebuild,
            // whether only its paint changed, and a time slot set to -1.
            job.Maps = new Heightmap[edits.Count];
            job.PaintOnly = new bool[edits.Count];
            job.Milliseconds = new float[edits.Count];
            for (var index = 0; index < edits.Count; index++)
            {
                // Every edit of a dig is a DigEdit, so the cast holds.
                var edit = (RecordEdit)edits[index];
                job.Maps[index] = edit.Terrain;
                job.PaintOnly[index] = edit.PaintOnly;
                job.Milliseconds[index] = -1f;
            }

            return true;
        }

        private static string Failure(CommitResult result)
        {
            var line = result.Zone + " failed at the " + result.Stage + " (" + result.Failure + ")";
            // When a rollback failed too, the note names the zones that could not be put back;
            // otherwise it states that nothing was changed.
            return result.RollbackFailures > 0
                ? line + "; " + result.RollbackFailures + " ZONE(S) COULD NOT BE PUT BACK: " + result.RollbackNote
                : line + "; nothing was changed";
        }

        private static void Report(string head, CommitResult result)
        {
            var line = head + Failure(result);
            // Only crater lines go to LastLine; uncrater failures are logged without it.
            if (head.StartsWith("[Blast] crater", StringComparison.Ordinal))
            {
                LastLine = line;
            }

            // A failed rollback can leave zones out of step with one another, so it is logged as
            // an error with advice to restore the world.
            if (result.RollbackFailures > 0)
            {
                WeaponsOfMassDestructionPlugin.Log?.LogError(line + ". The ground may show a step where zones meet: restore the world from its backup.");
            }
            else
            {
                WeaponsOfMassDestructionPlugin.Log?.LogWarning(line);
            }
        }

        /// <summary>
        /// Hands the edited zones to the rebuild driver, or rebuilds them at
        /// once when it cannot take them.
        /// </summary>
        private static void Rebuild(string head, string title, List<ITerrainEdit> edits, Vector3 center, float reach, float wake)
        {
            // The job is marked committed from the start, as the edits were already committed by
            // TerrainCommit.Run before this is called.
            var job = new CraterRebuilds.Job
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
                Milliseconds = new float[edits.Count],
            };
            for (var index = 0; index < edits.Count; index++)
            {
                var edit = (RecordEdit)edits[index];
                job.Maps[index] = edit.Terrain;
                job.PaintOnly[index] = edit.PaintOnly;
                job.Milliseconds[index] = -1f;
            }

            // When the driver cannot take the job, its zones are rebuilt in this frame.
            if (!CraterRebuilds.Add(job))
            {
                CraterRebuilds.RunNow(job);
            }
        }

        // ---------------------------------------------------------------
        // Restoring. A crater is put back exactly, and only while each zone
        // is in the state the crater left it in: a snapshot of the arrays is
        // what goes back, in full, never a subtraction.
        // ---------------------------------------------------------------

        private static void Remember(Survey survey, List<ITerrainEdit> edits, int number)
        {
            // Each zone keeps its full snapshot from before the dig and its edit count after it;
            // RestoreEdit.Verify compares that count to tell whether the zone was edited since.
            var dig = new DigRecord
            {
                Number = number,
                Scene = ZNetScene.instance,
                Center = survey.Center,
                OuterRadius = (float)survey.Shape.OuterRadius,
                Reach = (float)survey.Reach,
                Zones = new ZoneMemory[edits.Count],
            };
            for (var index = 0; index < edits.Count; index++)
            {
                var edit = (RecordEdit)edits[index];
                dig.Zones[index] = new ZoneMemory
                {
                    Zone = edit.Id,
                    Before = edit.Before,
                    OperationsAfter = edit.OperationsAfter,
                    PaintOnly = edit.PaintOnly,
                };
            }

            s_history.Add(dig);
            // Trimming from the front keeps the newest three craters.
            while (s_history.Count > Remembered)
            {
                s_history.RemoveAt(0);
            }
        }

        /// <summary>
        /// Checks run in order and the first failure is the note. Only craters of the current scene
        /// are kept; the newest crater under the point is tried first, and if it cannot be put back
        /// exactly, and a radius was given, the disc is cleared instead.
        /// </summary>
        private static bool UndoNow(Vector3 center, float radius, out string note)
        {
            if (!FxLocal.IsFinite(center))
            {
                note = "the place is not a usable position";
                return false;
            }

            if (!TerrainAccess.Ready(out var why))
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

            if (Crater.Writing)
            {
                note = "a crater is still being written: try again in a moment";
                return false;
            }

            var scene = ZNetScene.instance;
            // Craters dug in another scene can never be put back, so they are dropped before
            // searching.
            s_history.RemoveAll((dig) => dig.Scene != scene);

            var wantRadius = FxLocal.IsFinite(radius) && radius > 0f;
            string reason = null;
            for (var index = s_history.Count - 1; index >= 0; index--)
            {
                var dig = s_history[index];
                // A crater matches when the point lies within its outer radius or within the given
                // radius, whichever is larger; with no radius, a crater with a 40 m outer radius
                // matches points up to 40 m from its centre.
                if (Flat(dig.Center - center) > Math.Max(wantRadius ? radius : 0f, dig.OuterRadius))
                {
                    continue;
                }

                // Each attempt gets a fresh run, so its counts and quick-save state start from
                // nothing.
                var run = NewRun();
                var edits = new List<ITerrainEdit>();
                for (var zone = 0; zone < dig.Zones.Length; zone++)
                {
                    edits.Add(new RestoreEdit(dig.Zones[zone], run));
                }

                var result = TerrainCommit.Run(edits);
                if (result.Done)
                {
                    // A crater put back is removed from the history so it cannot be put back
                    // twice.
                    s_history.RemoveAt(index);
                    Rebuild("[Blast] uncrater: crater #" + dig.Number + " at " + FxLocal.Vec(dig.Center)
                                + " put back exactly as the ground was before it: zones " + edits.Count + ", claimed " + run.Claimed
                                + "; write " + FxLocal.Num(Milliseconds(run.WriteTicks, 0), 2) + " ms, save " + FxLocal.Num(Milliseconds(run.SaveTicks, 0), 2) + " ms",
                            "uncrater", edits, dig.Center, dig.Reach, dig.OuterRadius);
                    note = "crater #" + dig.Number + " at " + FxLocal.Vec(dig.Center) + " undone: the ground and its paint in " + edits.Count
                           + " zone(s) are exactly as they were before it. Trees, rocks, buildings and whatever else the blast removed are not brought back.";
                    return true;
                }

                // A failed rollback stops everything: the zones may be in a mixed state, so no
                // reset is tried on top.
                if (result.RollbackFailures > 0)
                {
                    note = Failure(result);
                    Report("[Blast] uncrater of crater #" + dig.Number + " failed: ", result);
                    return false;
                }

                // Only the newest matching crater is tried; its reason is carried into the reset's
                // note.
                reason = "crater #" + dig.Number + " cannot be put back exactly (" + result.Zone + " " + result.Failure + ")";
                break;
            }

            // Without a usable radius there is no disc to clear, so the search result alone is the
            // answer.
            if (!wantRadius)
            {
                note = (reason ?? "no crater of this session lies under that point") + ", and no radius was given to clear";
                return false;
            }

            return ResetWithin(center, radius, reason, out note);
        }

        /// <summary>A run's shared knowledge, from its beginning.</summary>
        private static WriteRun NewRun()
        {
            return new WriteRun { QuickState = TerrainAccess.QuickSave != false ? WriteRun.QuickUnproven : WriteRun.QuickOff };
        }

        /// <summary>
        /// Removes every height and paint edit inside the disc, in every zone
        /// it touches, and rebuilds whatever was edited.
        /// </summary>
        private static bool ResetWithin(Vector3 center, float radius, string notExact, out string note)
        {
            var prefix = notExact != null ? notExact + "; " : "";
            // A radius over 512 m is refused before any zone is looked at, matching the limit for
            // craters.
            if (radius > MaxReach)
            {
                note = prefix + "a radius of " + FxLocal.Num(radius, 1) + " m is larger than anything that can be loaded";
                return false;
            }

            // Zones here is CraterProfile.Zones, through the static import.
            var zones = Zones(center.x, center.z, radius);
            var run = NewRun();
            var edits = new List<ITerrainEdit>();
            var heights = 0;
            var texels = 0;
            for (var zn = 0; zn < zones.Count; zn++)
            {
                var facts = LookAt(zones[zn]);
                // A single zone that is not ready refuses the whole reset, so no disc is ever
                // cleared only in part.
                if (facts.Fault != null)
                {
                    note = prefix + "zone " + facts.Zone + " " + facts.Fault;
                    return false;
                }

                // ResetDisc is run over the record's current arrays with its last argument false;
                // a zone gets a ResetEdit only when that returns non-zero, and the heights and
                // texels it reports are summed for the note. Zones without a record have nothing
                // to clear.
                if (facts.Record != null && TerrainAccess.TryGetArrays(facts.Record, out var arrays, out _)
                    && ResetDisc(facts.Zone, center.x, center.z, radius, arrays.Level, arrays.Smooth, arrays.ModifiedHeight, arrays.ModifiedPaint, out var resetHeights, out var resetTexels, false) != 0)
                {
                    heights += resetHeights;
                    texels += resetTexels;
                    edits.Add(new ResetEdit(facts, center, radius, run));
                }
            }

            if (edits.Count == 0)
            {
                note = prefix + "there is no terrain edit within " + FxLocal.Num(radius, 1) + " m of " + FxLocal.Vec(center)
                       + " (the ground is as the world made it)";
                return false;
            }

            var result = TerrainCommit.Run(edits);
            if (!result.Done)
            {
                note = prefix + Failure(result);
                Report("[Blast] uncrater at " + FxLocal.Vec(center) + " r=" + FxLocal.Num(radius, 1) + " failed: ", result);
                return false;
            }

            // A remembered crater that shares any zone with this reset can no longer be put back
            // exactly, so it is forgotten.
            s_history.RemoveAll((dig) => Shares(dig, edits));
            Rebuild("[Blast] uncrater at " + FxLocal.Vec(center) + " r=" + FxLocal.Num(radius, 1)
                        + ": every terrain edit inside cleared, zones " + edits.Count + " of " + zones.Count + " in reach, heights " + heights
                        + ", paint texels " + texels + " (stored entries, border copies included), claimed " + run.Claimed + "; write " + FxLocal.Num(Milliseconds(run.WriteTicks, 0), 2)
                        + " ms, save " + FxLocal.Num(Milliseconds(run.SaveTicks, 0), 2) + " ms", "uncrater",
                   edits, center, radius, heights > 0 ? radius : 0f);
            note = prefix + "the ground within " + FxLocal.Num(radius, 1) + " m of " + FxLocal.Vec(center) + " is back to what the world generated ("
                   + edits.Count + " zone(s), " + heights + " heights, " + texels + " paint texels). That also removes anything dug, levelled, raised or paved there before the crater."
                   + " Trees, rocks, buildings and whatever else a blast removed are not brought back.";
            return true;
        }

        private static bool Shares(DigRecord dig, List<ITerrainEdit> edits)
        {
            for (var zone = 0; zone < dig.Zones.Length; zone++)
            {
                for (var index = 0; index < edits.Count; index++)
                {
                    // Zones are compared by value through Equals.
                    if (((RecordEdit)edits[index]).Id.Equals(dig.Zones[zone].Zone))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static string Metres(double value)
        {
            // One decimal, through FxLocal.Num, for every length in notes and logs.
            return FxLocal.Num((float)value, 1);
        }

        private static string Setting(float value)
        {
            // At most two decimals in invariant culture: 10 gives "10" and 2.5 gives "2.5".
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        internal static float Milliseconds(long started)
        {
            return Milliseconds(Stopwatch.GetTimestamp(), started);
        }

        internal static float Milliseconds(long ticks, long from)
        {
            // Converts Stopwatch ticks to milliseconds: with a frequency of 10,000,000 per second,
            // 25,000 ticks give 2.5 ms.
            return (float)((ticks - from) * 1000d / Stopwatch.Frequency);
        }

        /// <summary>What one zone in reach was found to be.</summary>
        internal sealed class ZoneFacts
        {
            /// <summary>
            /// Fault is null for a ready zone. Moves marks a zone whose ground the crater moves;
            /// LeftOut marks a faulty zone that only gets paint and is skipped. Heights and Paints
            /// come from the grid in Tally; Map, MapHeight, Record, Operations, Revision and Sample
            /// are what Same compares.
            /// </summary>
            public CraterZone Zone;
            public Heightmap Map;
            public float MapHeight;
            public TerrainComp Record;
            public bool HasRecord;
            public string Fault;
            public string State;
            public int Heights;
            public int Paints;
            public bool Moves;
            public bool LeftOut;
            public int Unloaded;
            public int UnloadedByPlayers;
            public string FirstUnloaded;
            public int Operations;
            public int Sample;
            public uint Revision;
            /// <summary>
            /// Read once on first use by GameGround.TryPaint; PaintRead stays set even when the
            /// read gives null, so it is not tried again.
            /// </summary>
            public Color[] Paint;
            public bool PaintRead;
        }

        /// <summary>Everything a look found out about one crater.</summary>
        internal sealed class Survey
        {
            /// <summary>
            /// Filled by one Looker. The settings are captured when the look begins, the shape and
            /// reach in Start, the zones while zoning, the ground in GroundZero, the counts in
            /// Tally. Refusal is null unless the crater will not be dug; AfterMs, AfterFrames and
            /// AfterAtDig record planning done after the check.
            /// </summary>
            public Vector3 Center;
            public float BlastRadius;
            public CraterKind Kind;
            public float DepthSetting;
            public float FactorSetting;
            public float UnderWaterSetting;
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
            public int AfterFrames;
            public float AfterMs;
            public bool AfterAtDig;
            public readonly List<ZoneFacts> Zones = new List<ZoneFacts>();
            /// <summary>
            /// Indexed by the reason codes of ReasonNames: LeftAlone counts vertices kept, Faded
            /// those faded toward the crater.
            /// </summary>
            public readonly int[] LeftAlone = new int[5];
            public readonly int[] Faded = new int[5];
            public readonly List<string> MaskedBy = new List<string>();
            public string AheadNote = "none";
        }

        /// <summary>
        /// A look at one crater, done in steps: the zones in reach, the ground
        /// under ground zero, the ground that is left alone, the plan and its
        /// tally.
        /// </summary>
        internal sealed class Looker
        {
            /// <summary>
            /// Stages run in this order; each Step does one unit of work and Refuse jumps straight
            /// to Finished. LookNow depends on the numbers rising.
            /// </summary>
            public const int Starting = 0;
            public const int Zoning = 1;
            public const int Grounding = 2;
            public const int Keeping = 3;
            public const int Planning = 4;
            public const int Tallying = 5;
            public const int Finished = 6;

            public readonly Survey Survey;
            /// <summary>
            /// True for a look ahead: it waits for zones instead of refusing, and it skips the
            /// undermined-building checks.
            /// </summary>
            public readonly bool Ahead;
            public readonly ZNetScene Scene;
            public readonly StructureDamageMode Structures;
            public readonly float Born;
            public readonly Shelter Shelter;
            public CraterPlanner Planner;
            public int Stage;
            public int LocationStamp;
            public bool SacredRead;
            public bool Waiting;
            public float NextLook;
            public float Milliseconds;
            public int Calls;
            /// <summary>
            /// The look ahead this fresh look was made alongside; KeptGround reuses its protected
            /// places when the location stamp has not changed.
            /// </summary>
            private readonly Looker hint;
            private readonly GameGround ground;
            private List<CraterZone> zones;
            private HashSet<CraterZone> moving;
            private int cursor;
            /// <summary>
            /// Shared with ground, so GameGround reads exactly the zones this look has found.
            /// </summary>
            public readonly Dictionary<CraterZone, ZoneFacts> ByZone = new Dictionary<CraterZone, ZoneFacts>();
            public readonly List<ProtectedDisc> Sacred = new List<ProtectedDisc>();
            public readonly List<ProtectedDisc> Wards = new List<ProtectedDisc>();
            public readonly List<ProtectedDisc> Locations = new List<ProtectedDisc>();
            /// <summary>
            /// Keeps and KeepNames run in parallel: the same index is the same place. The planner's
            /// masks and Allowed's keeper index both index into KeepNames.
            /// </summary>
            public List<CraterKeep> Keeps = new List<CraterKeep>();
            public List<string> KeepNames = new List<string>();
            /// <summary>
            /// -1 until the first full zone pass of a look ahead ends; the patience for paint-only
            /// zones is counted from then.
            /// </summary>
            private float firstLook = -1f;

            public Looker(Vector3 center, float blastRadius, CraterKind kind, bool ahead, Looker hint)
            {
                Ahead = ahead;
                this.hint = hint;
                Scene = ZNetScene.instance;
                // The settings are captured here, once; IsFor later compares them with the current
                // settings.
                Structures = StructureMode();
                Born = Time.realtimeSinceStartup;
                Shelter = BlastShelters.For(center);
                ground = new GameGround(ByZone);
                Survey = new Survey
                {
                    Center = center,
                    BlastRadius = blastRadius,
                    Kind = kind,
                    DepthSetting = Settings.CraterDepth != null ? Settings.CraterDepth.Value : 8f,
                    FactorSetting = Settings.CraterRadiusFactor != null ? Settings.CraterRadiusFactor.Value : 0.4f,
                    UnderWaterSetting = UnderWaterSetting(),
                    Paint = PaintMode(),
                };
            }

            private static float UnderWaterSetting()
            {
                return Settings.CraterUnderWater == null ? 10f : Settings.CraterUnderWater.Value;
            }

            public bool Done => Stage == Finished;

            /// <summary>
            /// A realtime clock earlier than Born also makes the look stale.
            /// </summary>
            public bool Stale => Time.realtimeSinceStartup - Born > AheadSeconds || Time.realtimeSinceStartup < Born;

            public bool IsFor(Vector3 center, float blastRadius, CraterKind kind)
            {
                // Centre, radius and kind must match exactly. Depth matches when equal, or when
                // both mean off: a look whose depth Start set to 0 still fits a current depth of 0
                // or less, while a look made at 8 does not fit a current depth of 0.
                var depth = Settings.CraterDepth != null ? Settings.CraterDepth.Value : 8f;
                var factor = Settings.CraterRadiusFactor != null ? Settings.CraterRadiusFactor.Value : 0.4f;
                if (!ReferenceEquals(Scene, ZNetScene.instance) || Scene == null || Survey.Kind != kind
                    || Survey.Center.x != center.x || Survey.Center.y != center.y || Survey.Center.z != center.z
                    || Survey.BlastRadius != blastRadius)
                {
                    return false;
                }

                if (Survey.DepthSetting != depth && !(Survey.DepthSetting == 0f && !(depth > 0f)))
                {
                    return false;
                }

                return Survey.FactorSetting == factor && Survey.UnderWaterSetting == UnderWaterSetting()
                       && Survey.Paint == PaintMode() && Structures == StructureMode();
            }

            /// <summary>
            /// False when a ready zone's heightmap has been destroyed, which Unity's null
            /// comparison reports; zones with a fault were never relied on and are ignored.
            /// </summary>
            public bool StillThere()
            {
                foreach (var pair in ByZone)
                {
                    var facts = pair.Value;
                    if (facts.Fault == null && facts.Map == null)
                    {
                        return false;
                    }
                }

                return true;
            }

            public void TakePlanFrom(Looker ahead)
            {
                Planner = ahead.Planner;
                // The keeps belong with the plan, as its masks name them by index.
                Keeps = ahead.Keeps;
                KeepNames = ahead.KeepNames;
            }

            /// <summary>
            /// Ending with a refusal is final: Step does nothing once the stage is Finished.
            /// </summary>
            private void Refuse(string why)
            {
                Survey.Refusal = why;
                Stage = Finished;
            }

            public void Abandon(string why)
            {
                Refuse(why);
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
                        // Each step plans at most 256 cells; Advance reports when the whole plan
                        // is made.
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
            /// Checks the inputs and the session first, then makes the shape seeded from the place
            /// and radius, and lists the zones in reach of the paint and, separately, those whose
            /// ground moves.
            /// </summary>
            private void Start()
            {
                var survey = Survey;
                var center = survey.Center;
                if (!FxLocal.IsFinite(center) || !FxLocal.IsFinite(survey.BlastRadius) || !(survey.BlastRadius > 0f))
                {
                    Refuse("the place or the blast radius is not a usable number");
                    return;
                }

                if (!FxLocal.IsFinite(survey.DepthSetting) || !(survey.DepthSetting > 0f))
                {
                    // A depth that is not a positive number is stored as 0, which IsFor and
                    // SayNone both treat as switched off.
                    survey.DepthSetting = 0f;
                    Refuse("CraterDepth is 0");
                    return;
                }

                if (!TerrainAccess.Ready(out var why))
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

                // The seed comes from the centre and radius, so the same blast at the same spot
                // gives the same shape.
                var seed = CraterProfile.SeedFor(center.x, center.z, survey.BlastRadius);
                survey.Shape = survey.Kind == CraterKind.Terraces
                    ? CraterProfile.MakeTerraces(center.x, center.z, survey.BlastRadius, survey.DepthSetting, seed)
                    : CraterProfile.Make(center.x, center.z, survey.BlastRadius, survey.FactorSetting, survey.DepthSetting,
                        CraterProfile.WantedRim(survey.BlastRadius, survey.FactorSetting), seed);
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
                // Zones in reach include those that only get paint; the zones within the outer
                // radius are the ones whose ground moves.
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
            /// Looks at one zone per step, so a large crater's zones are spread over several steps.
            /// </summary>
            private void LookAtNextZone()
            {
                var survey = Survey;
                var facts = LookAt(zones[cursor]);
                facts.Moves = moving.Contains(facts.Zone);
                // A paint-only zone must also be held by FarZones when FarZones is available;
                // otherwise it could unload during the write and is treated as not ready.
                if (!facts.Moves && facts.Fault == null && FarZones.Available(out _) && !FarZones.Keeps(TerrainAccess.ZoneId(facts.Zone)))
                {
                    facts.Fault = "is not held for the blast (it could unload while the crater is written)";
                }

                survey.Zones.Add(facts);
                ByZone[facts.Zone] = facts;
                cursor++;
                if (cursor < zones.Count)
                {
                    return;
                }

                // After the last zone, faulty zones are counted as those whose ground moves and
                // those that would only be painted.
                var moved = 0;
                var painted = 0;
                string first = null;
                for (var index = 0; index < survey.Zones.Count; index++)
                {
                    var zone = survey.Zones[index];
                    if (zone.Fault == null)
                    {
                        continue;
                    }

                    if (zone.Moves)
                    {
                        moved++;
                        if (first == null)
                        {
                            first = "zone " + zone.Zone + " " + zone.Fault;
                        }
                    }
                    else
                    {
                        painted++;
                    }
                }

                if (Ahead)
                {
                    var now = Time.realtimeSinceStartup;
                    if (firstLook < 0f)
                    {
                        firstLook = now;
                    }

                    // A look ahead waits while any zone whose ground moves is not ready, and while
                    // paint-only zones are not ready within 1.5 s of its first full pass. It then
                    // starts the whole pass over, 0.25 s later: with a first pass at 10 s, it
                    // retries at 10.25 s and so on, and from 11.5 s on goes ahead with those paint
                    // zones left out.
                    if (moved > 0 || painted > 0 && now - firstLook < AheadPatience)
                    {
                        survey.Zones.Clear();
                        ByZone.Clear();
                        // The ground's cached zone would point at facts that were just cleared, so
                        // it is forgotten too.
                        ground.Forget();
                        cursor = 0;
                        Waiting = true;
                        NextLook = now + AheadLookEvery;
                        return;
                    }
                }
                else if (moved > 0)
                {
                    // A look at the landing refuses as soon as a zone whose ground moves is not
                    // ready, naming the first and counting the rest.
                    Refuse(first + (moved <= 1 ? "" : " (and " + (moved - 1) + " more of the " + zones.Count + " zones in reach)"));
                    return;
                }

                // Every remaining faulty zone is paint-only; it is left out and the paint simply
                // stops at its edge.
                for (var index = 0; index < survey.Zones.Count; index++)
                {
                    var zone = survey.Zones[index];
                    if (zone.Fault != null)
                    {
                        zone.LeftOut = true;
                        survey.LeftOutZones++;
                        if (survey.FirstLeftOut == null)
                        {
                            survey.FirstLeftOut = "zone " + zone.Zone + " " + zone.Fault;
                        }
                    }
                }

                Stage = Grounding;
            }

            private void GroundZero()
            {
                var survey = Survey;
                // Ground zero is read at the nearest vertex to the shape's centre; the height is
                // the map's local height plus the map's own height.
                var x = (int)Math.Round(survey.Shape.CenterX);
                var z = (int)Math.Round(survey.Shape.CenterZ);
                var facts = ground.Find(x, z, out var mapX, out var mapZ);
                if (facts == null)
                {
                    Refuse("the ground under ground zero could not be read");
                    return;
                }

                survey.Ground = facts.Map.GetHeight(mapX, mapZ) + facts.MapHeight;
                survey.HaveGround = true;
                // Terraces skip the under-water limit.
                if (survey.Kind != CraterKind.Terraces && CraterProfile.TooDeepUnderWater(survey.Ground, survey.WaterLevel, survey.UnderWaterSetting))
                {
                    Refuse("ground zero is " + FxLocal.Num(survey.WaterLevel - survey.Ground, 1) + " m under water (CraterUnderWater " + Setting(survey.UnderWaterSetting) + ")");
                    return;
                }

                Stage = Keeping;
            }

            private void KeptGround()
            {
                var survey = Survey;
                var center = survey.Center;
                // Protected places are gathered 6 m beyond the reach.
                var reach = (float)(survey.Reach + 6d);
                LocationStamp = GamePlaces.LocationStamp();
                // The look ahead's protected places are reused only when the location stamp is
                // non-zero and unchanged since it read them.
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
                AddLocations(center, reach, Locations, survey.BlastRadius, survey.Kind);
                // Places known only from world records are added only when the crater reaches
                // beyond the blast's live radius.
                if (survey.Shape.OuterRadius > BlastRules.LiveRadius(survey.BlastRadius))
                {
                    AddUnloaded(center, reach, Sacred, Wards, Structures);
                }

                survey.SacredInReach = Sacred.Count;
                survey.WardsInReach = Wards.Count;
                survey.LocationsInReach = Locations.Count;
                // The short-circuit stops at the first list with a non-finite disc, and unplaced
                // names that disc.
                if (!Placed(Sacred, out var unplaced) || !Placed(Wards, out unplaced) || !Placed(Locations, out unplaced))
                {
                    Refuse("a place whose ground must be left alone could not be placed (" + unplaced + ")");
                    return;
                }

                // Protected places and wards keep both ground and paint; location footprints keep
                // only the ground and may still be painted. The blast shield adds a wedge with
                // reason 4.
                Keep(Sacred, 0, true);
                Keep(Wards, 1, true);
                Keep(Locations, 2, false);
                if (Shelter.Exists)
                {
                    Keeps.Add(new CraterKeep { Wedge = Shelter, Reason = 4, PaintToo = true });
                    KeepNames.Add("the blast shield");
                }

                // When nothing may be changed at ground zero itself, the crater is refused, naming
                // the place that keeps it.
                if (CraterProfile.Allowed(Keeps, survey.Shape.CenterX, survey.Shape.CenterZ, out var keeper) <= 0d)
                {
                    Refuse("ground zero is on ground that is left alone (" + KeepNames[keeper] + ")");
                    return;
                }

                Planner = new CraterPlanner(in survey.Shape, survey.Paint, ground, Keeps, survey.WaterLevel, survey.UnderWaterSetting);
                if (Planner.Plan == null)
                {
                    Refuse("the crater could not be laid out");
                    return;
                }

                Stage = Planning;
            }

            private void Keep(List<ProtectedDisc> discs, int reason, bool paintToo)
            {
                for (var index = 0; index < discs.Count; index++)
                {
                    Keeps.Add(new CraterKeep
                    {
                        X = discs[index].Center.x,
                        Z = discs[index].Center.z,
                        Radius = discs[index].Radius,
                        Reason = reason,
                        PaintToo = paintToo,
                    });
                    KeepNames.Add(string.IsNullOrEmpty(discs[index].Name) ? ReasonNames[reason] : discs[index].Name);
                }
            }

            private void Tally()
            {
                var survey = Survey;
                var plan = Planner.Plan;
                // Vertices the plan assigns to no zone in reach refuse the crater rather than be
                // dropped.
                if (plan.Unknown > 0)
                {
                    Refuse(plan.Unknown + " vertices the crater would move belong to no zone in reach (this should not happen)");
                    return;
                }

                var grid = plan.Grid;
                survey.Vertices = plan.Vertices;
                survey.Lowered = plan.Lowered;
                survey.Raised = plan.Raised;
                survey.Deepest = plan.Deepest;
                survey.Highest = plan.Highest;
                survey.Texels = plan.Texels;
                survey.Dirt = plan.Dirt;
                survey.Burnt = plan.Burnt;
                survey.Unpainted = plan.Unpainted;
                for (var index = 0; index < ReasonNames.Length; index++)
                {
                    survey.LeftAlone[index] = plan.LeftAlone[index];
                    survey.Faded[index] = plan.Faded[index];
                }

                for (var index = 0; index < plan.MaskedBy.Count; index++)
                {
                    // Mask indices are turned into names, each name listed once.
                    var name = KeepNames[plan.MaskedBy[index]];
                    if (!survey.MaskedBy.Contains(name))
                    {
                        survey.MaskedBy.Add(name);
                    }
                }

                // Each zone is classed by what the grid changes in it; left-out zones count as
                // idle whatever the grid holds.
                for (var index = 0; index < survey.Zones.Count; index++)
                {
                    var facts = survey.Zones[index];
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

                // The grid is kept even on the refusal below, so Describe can still show each
                // zone's counts.
                survey.Grid = grid;
                if (survey.Vertices == 0)
                {
                    var masks = Masks(survey);
                    Refuse(masks.Length > 0 ? "all the ground it would move is left alone" + masks : "the blast is too small to move any ground");
                    return;
                }

                // Only with StructureDamage None or WorldOnly, and never for a look ahead: the
                // crater is refused when it would undermine a piece it spares, or when such pieces
                // stand in a zone whose ground moves and that is held only for its ground.
                // WorldOnly counts player-built pieces only.
                if (!Ahead && (Structures == StructureDamageMode.None || Structures == StructureDamageMode.WorldOnly))
                {
                    var under = Undermined(survey, grid, Structures == StructureDamageMode.WorldOnly, out var example);
                    if (under > 0)
                    {
                        Refuse("StructureDamage is " + Structures + " and " + under + " building piece(s) it spares stand where the ground would drop (first: " + example + ")");
                        return;
                    }

                    var held = 0;
                    string firstHeld = null;
                    for (var index = 0; index < survey.Zones.Count; index++)
                    {
                        var facts = survey.Zones[index];
                        var count = facts.LeftOut || facts.Heights <= 0
                            ? 0
                            : Structures == StructureDamageMode.WorldOnly ? facts.UnloadedByPlayers : facts.Unloaded;
                        if (count > 0)
                        {
                            held += count;
                            if (firstHeld == null)
                            {
                                firstHeld = facts.FirstUnloaded;
                            }
                        }
                    }

                    if (held > 0)
                    {
                        Refuse("StructureDamage is " + Structures + " and " + held + " building piece(s) it spares stand in zones of the crater that are held for their ground alone (first: " + firstHeld + ")");
                        return;
                    }
                }

                Stage = Finished;
            }
        }

        /// <summary>The game's ground, read through the zones a look found ready.</summary>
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
                // World vertex coordinates become the zone index and the vertex within that zone's
                // map, offset by HalfZone.
                var zoneX = CraterProfile.ZoneOf(worldX);
                var zoneZ = CraterProfile.ZoneOf(worldZ);
                x = worldX + HalfZone - zoneX * ZoneSpan;
                z = worldZ + HalfZone - zoneZ * ZoneSpan;
                if (zoneX != lastZoneX || zoneZ != lastZoneZ)
                {
                    lastZoneX = zoneX;
                    lastZoneZ = zoneZ;
                    // Only ready zones that are not left out are used; ReferenceEquals tests for a
                    // plain null reference, not a destroyed Unity object.
                    last = zones.TryGetValue(new CraterZone(zoneX, zoneZ), out var facts)
                           && facts.Fault == null && !facts.LeftOut && !ReferenceEquals(facts.Map, null)
                        ? facts
                        : null;
                }

                return last;
            }

            public bool TryGround(int worldX, int worldZ, out float height)
            {
                var facts = Find(worldX, worldZ, out var x, out var z);
                if (facts == null)
                {
                    height = 0f;
                    return false;
                }

                // The same height sum as at ground zero: local map height plus the map's own
                // height.
                height = facts.Map.GetHeight(x, z) + facts.MapHeight;
                return true;
            }

            public bool TryPaint(int worldX, int worldZ, out float r, out float g, out float b, out float a)
            {
                var facts = Find(worldX, worldZ, out var x, out var z);
                // A zone's paint is read from its heightmap on the first paint query and kept for
                // every later one.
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

                var color = facts.Paint[CraterProfile.Index(x, z)];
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

        /// <summary>What one commit's edits share and count.</summary>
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

        // Edits. Each edit checks that its zone is still changeable and takes
        // the terrain record, makes the record's new state, writes and saves
        // it, and can put the state from before back.

        /// <summary>One zone's terrain record, changed as one step of a commit.</summary>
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
            /// What this edit added to the run's counts at its last Prepare, so Ready can take
            /// exactly that back out before preparing again.
            /// </summary>
            private int mineEntries;
            private int mineVertices;
            private int mineLowered;
            private int mineRaised;
            private int mineLimited;
            private int mineHoles;

            public TerrainAccess.Snapshot Before { get; private set; }
            public int OperationsAfter { get; protected set; }
            public bool PaintOnly { get; protected set; }

            public abstract bool Verify(out string why);

            protected abstract TerrainAccess.Snapshot NewState();

            protected RecordEdit(CraterZone zone, WriteRun run)
            {
                Zone = zone;
                Run = run;
            }

            public CraterZone Id => Zone;

            public Heightmap Terrain => Map;

            public string Name => "zone " + Zone;

            /// <summary>
            /// Makes the record first if the zone had none, then claims it, counting a claim only
            /// when it was not ours before, and checks the claim took, the arrays can be read, and
            /// the game uses this record for the map.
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

                    // Creates is cleared once the record exists, so a second Open does not make
                    // another one.
                    Creates = false;
                    Run.Created++;
                }
                else if (Record == null)
                {
                    why = "its terrain record is gone";
                    return false;
                }

                view = Record.GetComponent<ZNetView>();
                var wasOurs = view != null && view.IsOwner();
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

            /// <summary>
            /// Throws, rather than returning a reason, when the zone was unloaded; the snapshot
            /// taken here is what NewState starts from and what Restore puts back.
            /// </summary>
            public void Remember()
            {
                if (Record == null || view == null || !view.IsValid())
                {
                    throw new InvalidOperationException("the zone was unloaded while the crater was prepared");
                }

                Before = TerrainAccess.Capture(Record, Arrays);
                revisionBefore = view.GetZDO().DataRevision;
            }

            /// <summary>Makes the zone's new state and counts what this zone added to the run.</summary>
            public bool Prepare(out string why)
            {
                // Each contribution is the difference of the run's counts before and after
                // NewState: with 500 vertices counted before and 820 after, this zone added 320.
                var started = Stopwatch.GetTimestamp();
                var tally = Run.Tally;
                var entries = Run.Entries;
                after = NewState();
                mineEntries = Run.Entries - entries;
                mineVertices = Run.Tally.Vertices - tally.Vertices;
                mineLowered = Run.Tally.Lowered - tally.Lowered;
                mineRaised = Run.Tally.Raised - tally.Raised;
                mineLimited = Run.Tally.Limited - tally.Limited;
                mineHoles = Run.Tally.Holes - tally.Holes;
                OperationsAfter = after.Operations;
                // Packed bytes are made only while the quick save may still be used in this run.
                if (Run.QuickState != WriteRun.QuickOff)
                {
                    packed = TerrainAccess.Pack(after);
                }

                Run.PrepareTicks += Stopwatch.GetTimestamp() - started;
                why = null;
                return true;
            }

            /// <summary>
            /// Checked just before writing: the zone must still be loaded, the record still the
            /// game's and still ours, and its arrays the same objects as at Open.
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

                if (!TerrainAccess.TryGetArrays(Record, out var now, out why))
                {
                    return false;
                }

                if (now.Level != Arrays.Level || now.Paint != Arrays.Paint || now.ModifiedHeight != Arrays.ModifiedHeight
                    || now.Smooth != Arrays.Smooth || now.ModifiedPaint != Arrays.ModifiedPaint)
                {
                    why = "its terrain record was set up anew while the crater was being prepared";
                    return false;
                }

                // When the record was written since Remember, this zone's counts are taken back
                // out, the snapshot is taken again and the new state rebuilt from it, all before
                // any write.
                if (TerrainAccess.Operations(Record) != Before.Operations || view.GetZDO().DataRevision != revisionBefore)
                {
                    // Something else wrote here while the crater was
                    // prepared: this zone's edits are recomputed on
                    // what is there now, still before any write.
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
                var started = Stopwatch.GetTimestamp();
                // Marked written before Put, so Restore puts the old state back even if Put throws
                // partway.
                written = true;
                TerrainAccess.Put(Record, Arrays, after);
                Run.WriteTicks += Stopwatch.GetTimestamp() - started;
            }

            /// <summary>
            /// Saves the record: with the packed bytes once the run has proven
            /// the quick save, else the game's own way, which on success
            /// checks whether the packed bytes match and proves or refutes the
            /// quick save by it.
            /// </summary>
            public bool Save(out string why)
            {
                var started = Stopwatch.GetTimestamp();
                bool saved;
                // The packed bytes are stored directly only after this run has proven the quick
                // save and this zone was written.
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
                        // The first slow save with packed bytes while the quick save is unproven
                        // checks whether the saved data matches them: a match lets later zones
                        // save quickly, a mismatch switches it off for the rest of the run and
                        // reports it.
                        if (packed != null && Run.QuickState == WriteRun.QuickUnproven)
                        {
                            if (TerrainAccess.SavedAs(view, packed, out var refuted))
                            {
                                Run.QuickState = WriteRun.QuickProven;
                            }
                            else
                            {
                                Run.QuickState = WriteRun.QuickOff;
                                TerrainAccess.QuickSaveRefuted(refuted);
                            }
                        }
                    }
                }

                Run.SaveTicks += Stopwatch.GetTimestamp() - started;
                return saved;
            }

            public void Restore()
            {
                // Only a zone that was written and has a snapshot is put back; the packed bytes
                // are dropped either way, as they describe the abandoned state.
                if (Before != null && written)
                {
                    TerrainAccess.Put(Record, Arrays, Before);
                }

                written = false;
                packed = null;
            }

            protected bool TerrainStillThere(out string why)
            {
                // The zone's map must still exist, still be this zone's map, and the zone must
                // still be loaded.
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

        /// <summary>The crater's change to one zone; its terrain record is created when the zone has none yet.</summary>
        private sealed class DigEdit : RecordEdit
        {
            private readonly Survey survey;
            private readonly ZoneFacts facts;

            public DigEdit(Survey survey, ZoneFacts facts, WriteRun run)
                : base(facts.Zone, run)
            {
                this.survey = survey;
                this.facts = facts;
                Map = facts.Map;
                Record = facts.Record;
                // A zone without a record at the check gets one made at Open; a zone whose heights
                // do not change is marked paint-only for the rebuild.
                Creates = !facts.HasRecord;
                PaintOnly = facts.Heights == 0;
            }

            public override bool Verify(out string why)
            {
                if (!TerrainStillThere(out why))
                {
                    return false;
                }

                var compiler = TerrainComp.FindTerrainCompiler(Map.transform.position);
                // A zone that had a record at the check must still have that same one, valid and
                // not held by another player's game.
                if (facts.HasRecord)
                {
                    if (Record == null || compiler != Record)
                    {
                        why = "has another terrain record than at the check";
                        return false;
                    }

                    var view = Record.GetComponent<ZNetView>();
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

                // A record that has appeared since the check is used instead of making one, as
                // long as it is valid and not held by another player's game.
                if (compiler != null)
                {
                    var view = compiler.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid())
                    {
                        why = "got a terrain record since the check that is not valid";
                        return false;
                    }

                    if (TerrainAccess.HeldByAnother(view))
                    {
                        why = "got a terrain record since the check that another player's game took";
                        return false;
                    }

                    Record = compiler;
                    Creates = false;
                    why = null;
                    return true;
                }

                // A record scanned in the zone but not yet the game's compiler is on its way in,
                // so the zone is refused rather than given a second record.
                if (TerrainAccess.Scan(Zone, s_scratch).Records > 0)
                {
                    why = "has a terrain record on its way in";
                    return false;
                }

                why = null;
                return true;
            }

            protected override TerrainAccess.Snapshot NewState()
            {
                // Starts from the snapshot taken at Remember, so the crater lands on what is there
                // at the write, not on what was read at the check.
                var state = TerrainAccess.Copy(Before);
                var grid = survey.Grid;
                Run.Entries += CraterProfile.ApplyHeights(grid, Zone, state.Level, state.Smooth, state.ModifiedHeight, ref Run.Tally);
                // When the edit count differs from the check's, the zone was edited since; paint
                // such an edit put down is faded toward the crater's colours by the cell's mask
                // rather than overwritten.
                var ledgered = !(Before.Operations == facts.Operations);
                if (facts.Paints > 0 && grid.ZoneRange(Zone, out var xLow, out var xHigh, out var zLow, out var zHigh))
                {
                    for (var z = zLow; z <= zHigh; z++)
                    {
                        for (var x = xLow; x <= xHigh; x++)
                        {
                            var cell = grid.CellOf(Zone, x, z);
                            if (!grid.Painted[cell])
                            {
                                continue;
                            }

                            var vertex = CraterProfile.Index(x, z);
                            if (ledgered && state.ModifiedPaint[vertex])
                            {
                                // Paint put here by an edit made since the
                                // check is faded toward the crater's colours
                                // rather than replaced.
                                var paint = state.Paint[vertex];
                                CraterProfile.Blend(paint.r, paint.g, paint.b, grid.Dirt[cell], grid.Burnt[cell], out var red, out var green, out var blue);
                                var mask = grid.Mask[cell];
                                state.Paint[vertex] = new Color(Fade(paint.r, red, mask), Fade(paint.g, green, mask),
                                    Fade(paint.b, blue, mask), paint.a);
                            }
                            else
                            {
                                // Otherwise the plan's colour for the cell replaces the texel.
                                state.Paint[vertex] = new Color(grid.Red[cell], grid.Green[cell], grid.Blue[cell], grid.Alpha[cell]);
                            }

                            state.ModifiedPaint[vertex] = true;
                        }
                    }
                }

                // The edit count rises by one; Remember stores the result as OperationsAfter, and
                // RestoreEdit.Verify needs it unchanged before putting the zone back.
                state.Operations = Before.Operations + 1;
                state.LastPoint = survey.Center;
                // The record's last point and radius are set to the crater's centre and full
                // reach.
                state.LastRadius = (float)survey.Reach;
                return state;
            }
        }

        /// <summary>One zone as it was before a crater.</summary>
        private sealed class ZoneMemory
        {
            /// <summary>
            /// The zone's snapshot from before the crater and its edit count right after it.
            /// </summary>
            public CraterZone Zone;
            public TerrainAccess.Snapshot Before;
            public int OperationsAfter;
            public bool PaintOnly;
        }

        /// <summary>One crater of this session, remembered so it can be put back.</summary>
        private sealed class DigRecord
        {
            /// <summary>
            /// Scene ties the crater to the world it was dug in; OuterRadius is how close a point
            /// must be to undo it, and Reach and OuterRadius size the rebuild afterwards.
            /// </summary>
            public int Number;
            public ZNetScene Scene;
            public Vector3 Center;
            public float OuterRadius;
            public float Reach;
            public ZoneMemory[] Zones;
        }

        /// <summary>Puts one zone back as it was before a crater, if nothing edited it since.</summary>
        private sealed class RestoreEdit : RecordEdit
        {
            private readonly ZoneMemory memory;

            public RestoreEdit(ZoneMemory memory, WriteRun run)
                : base(memory.Zone, run)
            {
                this.memory = memory;
                PaintOnly = memory.PaintOnly;
            }

            /// <summary>
            /// Looks the zone up afresh, as the crater's map and record may have been reloaded
            /// since; any edit after the crater, seen as a changed edit count, refuses the restore.
            /// </summary>
            public override bool Verify(out string why)
            {
                var facts = LookAt(Zone);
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
                var operations = TerrainAccess.Operations(Record);
                if (operations != memory.OperationsAfter)
                {
                    why = "was edited after that crater (edit count " + operations + ", " + memory.OperationsAfter + " when it was dug)";
                    return false;
                }

                why = null;
                return true;
            }

            protected override TerrainAccess.Snapshot NewState()
            {
                // The new state is the stored snapshot itself, whole: the zone goes back exactly
                // as it was before the crater.
                Run.Entries++;
                return memory.Before;
            }
        }

        /// <summary>Clears every terrain edit of one zone inside a disc.</summary>
        private sealed class ResetEdit : RecordEdit
        {
            private readonly Vector3 center;
            private readonly float radius;

            public ResetEdit(ZoneFacts facts, Vector3 center, float radius, WriteRun run)
                : base(facts.Zone, run)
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

                // The record seen when the reset was planned must still be the game's record for
                // the map.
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
                var state = TerrainAccess.Copy(Before);
                // Here ResetDisc runs on the copy with its last argument true; the zone is marked
                // paint-only when no heights were cleared, which the rebuild uses.
                Run.Entries += ResetDisc(Zone, center.x, center.z, radius, state.Level, state.Smooth, state.ModifiedHeight, state.ModifiedPaint, out var heights, out _, true);
                PaintOnly = heights == 0;
                state.Operations = Before.Operations + 1;
                state.LastPoint = center;
                state.LastRadius = radius;
                return state;
            }
        }
    }
}
