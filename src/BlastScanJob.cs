/*
 * Reads the networked objects around a planned blast a slice at a time, ahead of the flash, into
 * one BlastScanResult that the blast later uses. A phase machine drives the work. Places gathers
 * protected discs, wards and their stamps, and Listing takes the views. Reading goes through them
 * 48 at a time, then Resting waits, looking again every half second. Looking again either restarts
 * when the protected places have changed or lists again and reads only new objects. After Close,
 * the findings must come from a listing made on the flash frame or from one more look. Ending then
 * orders the targets, times their arrival and decides the fate of trees. Callers drive the job
 * with Advance and a millisecond budget, and use Stale and IsFor to decide whether the findings
 * still fit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    // Reading what is in the world, a little every frame, ahead of the flash;
    // the blast takes what was found when the flash lands.
    internal sealed class BlastScanJob
    {
        /// <summary>
        /// Phase values held in m_phase. Only Step, Close and Advance change it.
        /// </summary>
        const int Places = 0;
        const int Listing = 1;
        const int Reading = 2;
        const int Resting = 3;
        const int LookingAgain = 4;
        const int ReadingNew = 5;
        const int Ending = 6;
        const int Finished = 7;

        /// <summary>
        /// Objects read per Step, so the time budget is checked at least every 48 reads.
        /// </summary>
        const int Chunk = 48;
        /// <summary>
        /// A job older than this, or one whose clock has gone backwards, is Stale.
        /// </summary>
        const float AheadSeconds = 60f;
        const float LookAgainEvery = 0.5f;
        /// <summary>
        /// After Close, changed places can restart the scan at most twice. After that, the lists
        /// are read again without checking the places.
        /// </summary>
        const int MostRestarts = 2;

        /// <summary>
        /// Filled in place and cleared in place by Restart, never replaced, so a caller holding it
        /// sees the latest findings.
        /// </summary>
        public readonly BlastScanResult Result;
        readonly List<ZNetView> m_views = new List<ZNetView>();
        readonly ZNetScene m_scene;
        readonly Vector3 m_center;
        readonly Shelter m_shelter;
        readonly float m_radius;
        /// <summary>
        /// Push radius plus an 8 m margin, also kept squared for cheap distance checks.
        /// </summary>
        readonly float m_reach;
        readonly float m_reachSqr;
        /// <summary>
        /// Objects more than 1.5 × radius above or below the centre are left out.
        /// </summary>
        readonly float m_vertical;
        readonly float m_born;
        readonly int m_fallenTrees;
        readonly bool m_wardsCount;
        /// <summary>
        /// Not readonly because it is passed by ref to Protection.Judge.
        /// </summary>
        BlastSettings m_settings;
        int m_phase;
        int m_next;
        /// <summary>
        /// The frame of the latest listing, or -1 before any.
        /// </summary>
        int m_listedIn = -1;
        int m_wardStamp;
        int m_locationStamp;
        int m_restarts;
        bool m_closing;
        /// <summary>
        /// Set once reading continues after the flash; objects read from then on are counted in
        /// ReadLate.
        /// </summary>
        bool m_late;
        /// <summary>
        /// Set once a listing has been made since Close, so that the next finished pass ends the
        /// scan.
        /// </summary>
        bool m_lookedAtClose;
        float m_speed;
        float m_restedAt;

        BlastScanJob(ZNetScene scene, Vector3 center, float radius, BlastSettings settings, int fallenTrees)
        {
            m_scene = scene;
            m_center = center;
            m_shelter = BlastShelters.For(center);
            m_radius = radius;
            m_settings = settings;
            m_fallenTrees = fallenTrees;
            m_born = Time.realtimeSinceStartup;
            m_reach = BlastRules.PushRadius(radius) + 8f;
            m_reachSqr = m_reach * m_reach;
            m_vertical = 1.5f * radius;
            m_wardsCount = Protection.WardsCount(settings.Structures);
            Result = new BlastScanResult { Center = center, Radius = radius, Settings = settings, FallenTreeBudget = fallenTrees };
        }

        /// <summary>
        /// Returns null with a reason instead of a job. The !(radius &gt; 0f) test also rejects a
        /// NaN radius, since NaN &gt; 0 is false.
        /// </summary>
        public static BlastScanJob Begin(Vector3 center, float radius, BlastSettings settings, int fallenTrees, out string problem)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || ZNet.instance == null || ZDOMan.instance == null) { problem = "no world is loaded"; return null; }
            if (!IsNumber(center.x) || !IsNumber(center.y) || !IsNumber(center.z) || !(radius > 0f) || float.IsInfinity(radius))
            {
                problem = "the place or the radius is not a usable number";
                return null;
            }
            // Dungeons sit high above the surface of the world.
            if (center.y > 3000f) { problem = "ground zero is inside a dungeon"; return null; }

            problem = null;
            return new BlastScanJob(scene, center, radius, settings, fallenTrees);
        }

        public bool Done { get { return m_phase == Finished; } }
        public bool Rested { get { return m_phase == Resting; } }
        public bool Stale { get { float now = Time.realtimeSinceStartup; return now - m_born > AheadSeconds || now < m_born; } }

        public string Progress
        {
            get
            {
                switch (m_phase)
                {
                    case Places: return "it had not begun to read";
                    case Listing: return "it had collected the protected places";
                    case Reading: case ReadingNew: return "it had read " + m_next + " of " + m_views.Count + " objects";
                    case Finished: return "it was made";
                    default: return "it had read everything there was when it was made ahead";
                }
            }
        }

        // Whether the findings were made for this very blast.
        public bool IsFor(Vector3 center, float radius, ref BlastSettings settings, int fallenTrees)
        {
            return ReferenceEquals(m_scene, ZNetScene.instance) &&
                   m_center.x == center.x && m_center.y == center.y && m_center.z == center.z && m_radius == radius && m_fallenTrees == fallenTrees &&
                   m_settings.ObjectDamage == settings.ObjectDamage && m_settings.CreatureDamage == settings.CreatureDamage &&
                   m_settings.Structures == settings.Structures && m_settings.Drops == settings.Drops &&
                   m_settings.SpareTamed == settings.SpareTamed && m_settings.Clear == settings.Clear;
        }

        public void Close(float speed)
        {
            m_speed = speed;
            Result.Speed = speed;
            // A later Close only updates the speed.
            if (m_closing) { return; }
            m_closing = true;

            // A settled count is used as it is only when it was listed on this
            // very frame; otherwise the lists are looked at once more.
            if (m_phase == Resting)
            {
                if (m_listedIn == Time.frameCount) { m_phase = Ending; }
                else { m_late = true; m_lookedAtClose = true; m_phase = LookingAgain; }
            }
        }

        // Works for no longer than the budget allows, and says whether it is
        // done for now.
        public bool Advance(double budgetMs)
        {
            // True means there is nothing more to do for now.
            if (m_phase == Finished) { return true; }

            if (m_phase == Resting && !m_closing)
            {
                // A settled count is looked at again no more often than LookAgainEvery.
                float now = Time.realtimeSinceStartup;
                // If the clock has gone backwards (now < m_restedAt), the job looks again at once.
                if (now >= m_restedAt && now - m_restedAt < LookAgainEvery) { return true; }
                m_phase = LookingAgain;
            }

            long started = Stopwatch.GetTimestamp();
            double spent;
            // At least one Step runs even with a budget of zero. With a 2 ms budget, chunks of 48
            // are read until 2 ms have passed.
            do
            {
                Step();
                spent = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
                if (m_phase == Finished || (m_phase == Resting && !m_closing)) { break; }   // Resting is the end of one sitting, not the scan
            } while (spent < budgetMs);
            Result.Milliseconds += spent;
            // Time spent ahead of the flash is also totalled apart, together with the number of
            // sittings.
            if (!m_closing) { Result.AheadMs += spent; Result.AheadCalls++; }
            return m_phase == Finished || (m_phase == Resting && !m_closing);
        }

        void Step()
        {
            switch (m_phase)
            {
                case Places:
                    CollectPlaces();
                    m_phase = Listing;
                    break;

                case Listing:
                    // A new listing is made, and the frame it was made on is recorded.
                    BlastScan.ForgetPrefabsOfAnotherWorld(m_scene);
                    Result.FromTable = BlastScan.Views(m_views);
                    m_listedIn = Time.frameCount;
                    m_next = 0;
                    m_phase = Reading;
                    break;

                case Reading:
                case ReadingNew:
                {
                    // For example, with 100 views and m_next at 96, this reads the last 4 and then
                    // the list counts as done.
                    int end = Math.Min(m_views.Count, m_next + Chunk);
                    while (m_next < end) { ReadOne(m_views[m_next]); m_next++; }
                    if (m_next < m_views.Count) { break; }

                    // When a pass is done: before Close, the job rests from now. After Close, it
                    // ends if the listing is from this frame or came after Close. Otherwise it
                    // lists once more.
                    m_views.Clear();
                    m_next = 0;
                    if (!m_closing)
                    {
                        m_phase = Resting;
                        m_restedAt = Time.realtimeSinceStartup;
                    }
                    else if (m_listedIn == Time.frameCount || m_lookedAtClose)
                    {
                        m_phase = Ending;
                    }
                    else
                    {
                        m_late = true;
                        m_lookedAtClose = true;
                        m_phase = LookingAgain;
                    }
                    break;
                }

                case LookingAgain:
                    // When the protected places have changed, the scan starts over;
                    // otherwise the lists are asked again and what they name is read.
                    if (!m_closing || m_restarts < MostRestarts)
                    {
                        // Before Close, the argument is true: when the stamps cannot be trusted,
                        // the places are taken as unchanged. After Close, that case is settled by
                        // comparing the places again.
                        if (!SamePlaces(!m_closing)) { Restart(); break; }
                    }
                    // Objects already read are skipped through Seen in ReadOne, so only new ones
                    // add findings.
                    BlastScan.Views(m_views);
                    m_listedIn = Time.frameCount;
                    m_next = 0;
                    m_phase = ReadingNew;
                    break;

                case Ending:
                    End();
                    m_phase = Finished;
                    break;
            }
        }

        void CollectPlaces()
        {
            // Stamps are taken after collecting, so they describe what was collected.
            float reach = BlastRules.PushRadius(m_radius);
            Protection.ProtectedDiscs(m_center, reach + 8f, Result.Sacred);
            if (m_wardsCount) { Protection.CollectWards(Result.Wards); }
            m_wardStamp = GamePlaces.WardStamp();
            m_locationStamp = GamePlaces.LocationStamp();
        }

        // True when nothing the scan found a place by has changed: no ward has
        // been raised or taken away, and no protected place has changed.
        bool SamePlaces(bool byListsOnly)
        {
            int wardStamp = GamePlaces.WardStamp();
            int locationStamp = GamePlaces.LocationStamp();
            // The stamps are used only when all four are nonzero. Equal stamps then mean no
            // change, and the ward stamp is ignored when wards do not count.
            bool stamped = wardStamp != 0 && locationStamp != 0 && m_wardStamp != 0 && m_locationStamp != 0;
            if (stamped && (!m_wardsCount || wardStamp == m_wardStamp) && locationStamp == m_locationStamp) { return true; }
            if (!stamped && byListsOnly) { return true; }

            // Scratch lists shared by all jobs, emptied both before and after use.
            List<ProtectedDisc> sacred = s_sacredNow;
            List<Ward> wards = s_wardsNow;
            sacred.Clear();
            wards.Clear();
            try
            {
                Protection.ProtectedDiscs(m_center, m_reach, sacred);
                if (m_wardsCount) { Protection.CollectWards(wards); }
                if (!SameSacred(sacred, Result.Sacred) || !SameWardsInReach(wards, Result.Wards)) { return false; }
                // On a match, the newer stamps are adopted, so the next check can be settled by
                // stamps alone.
                m_wardStamp = wardStamp;
                m_locationStamp = locationStamp;
                return true;
            }
            finally { sacred.Clear(); wards.Clear(); }
        }

        /// <summary>
        /// The counts must match, and every current disc must have an exact equal in centre and
        /// radius somewhere in the earlier list, in any order.
        /// </summary>
        static bool SameSacred(List<ProtectedDisc> now, List<ProtectedDisc> then)
        {
            if (now.Count != then.Count) { return false; }
            for (int i = 0; i < now.Count; i++)
            {
                bool found = false;
                for (int j = 0; j < then.Count && !found; j++) { found = then[j].Center == now[i].Center && then[j].Radius == now[i].Radius; }
                if (!found) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Only wards whose edge lies within reach are compared, counted on both sides and matched
        /// by exact position and radius.
        /// </summary>
        bool SameWardsInReach(List<Ward> now, List<Ward> then)
        {
            int thenCount = 0;
            for (int i = 0; i < then.Count; i++) { if (InReach(then[i])) { thenCount++; } }
            int nowCount = 0;
            for (int i = 0; i < now.Count; i++)
            {
                if (!InReach(now[i])) { continue; }
                nowCount++;
                bool found = false;
                for (int j = 0; j < then.Count && !found; j++) { found = then[j].Position == now[i].Position && then[j].Radius == now[i].Radius; }
                if (!found) { return false; }
            }
            return nowCount == thenCount;
        }

        /// <summary>
        /// A ward 10 m in radius, 60 m away on the flat with a reach of 50, gives 60 − 10 = 50 ≤
        /// 50, so it is in reach.
        /// </summary>
        bool InReach(Ward ward) { return Protection.Flat(ward.Position, m_center) - ward.Radius <= m_reach; }

        void Restart()
        {
            // Restarts after the flash are counted, so that the scan settles in the end.
            if (m_closing) { m_restarts++; }
            // The next finished pass must again earn its end through a fresh listing.
            m_lookedAtClose = false;

            BlastScanResult r = Result;
            r.Targets.Clear();
            r.Seen.Clear();
            r.Wards.Clear();
            r.Sacred.Clear();
            Array.Clear(r.Counts, 0, r.Counts.Length);
            Array.Clear(r.Spared, 0, r.Spared.Length);
            r.NeverNames.Clear();
            r.Scanned = 0;
            r.NoOwner = 0;
            r.BeyondActiveArea = 0;
            r.SparedBuiltBeyond = 0;
            r.ReadLate = 0;
            m_views.Clear();
            m_late = false;
            m_phase = Places;
        }

        void ReadOne(ZNetView view)
        {
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo == null || !zdo.IsValid()) { return; }

            BlastScanResult r = Result;
            // An object is counted and read once per scan, however many listings name it.
            if (!r.Seen.Add(zdo.m_uid)) { return; }
            r.Scanned++;

            Vector3 at = m_center;
            Vector3 p = zdo.GetPosition();
            // A quick rejection by the ZDO position with 8 m of vertical slack. The exact check
            // below uses the netview's transform.
            if (p.y > 3000f || Mathf.Abs(p.y - at.y) > m_vertical + 8f || Protection.FlatSqr(p, at) > m_reachSqr) { return; }

            int prefab = zdo.GetPrefab();
            if (prefab == 0) { return; }
            PrefabInfo info = BlastScan.Info(prefab, view);
            if (info.Kind == BlastKind.None) { return; }

            if (view == null || !view.IsValid()) { return; }
            if (m_late) { r.ReadLate++; }

            // Where it stands, from the netview, and which band that puts it in.
            Vector3 now = view.transform.position;
            if (now.y > 3000f || Mathf.Abs(now.y - at.y) > m_vertical) { return; }
            float distance = Protection.Flat(now, at);
            BlastBand band = BlastRules.BandAt(m_radius, distance, m_settings.Clear);
            bool concerns = BlastScan.Concerns(info.Kind, band);
            // In the Push band, pieces, and objects with a piece part that are not items, are
            // thrown even when the band does not otherwise concern them.
            bool thrown = band == BlastBand.Push && (info.Kind == BlastKind.Piece || (info.HasPiece && info.Kind != BlastKind.Item));

            if (!concerns && !thrown) { return; }

            // Wards and sheltered places are asked about where the object is now.
            bool warded = m_wardsCount && Protection.InsideWard(r.Wards, now);
            bool sacred = Protection.InsideDisc(r.Sacred, now) || (m_shelter.Exists && ShelterRules.Covers(m_shelter, now.x, now.z));
            SpareReason spared = Protection.Judge(info, view, warded, sacred, ref m_settings);

            if (!concerns)
            {
                // It would only have been pushed; a spared building there is counted apart.
                if (spared != SpareReason.None) { r.SparedBuiltBeyond++; }
                return;
            }

            if (spared != SpareReason.None)
            {
                if (spared == SpareReason.Never)
                {
                    // Objects never touched for being a player are left out of every count.
                    if (info.Never == "player") { return; }
                    // Counted by the given reason when there is one, otherwise by the prefab's
                    // name.
                    string name = info.Never != null ? info.Never : info.Name;
                    int count;
                    r.NeverNames.TryGetValue(name, out count);
                    r.NeverNames[name] = count + 1;
                }
                // Spared is indexed by the reason's value.
                r.Spared[(int)spared]++;
                return;
            }

            // Counts by kind and band.
            r.Counts[(int)info.Kind, (int)band]++;
            if (!zdo.HasOwner()) { r.NoOwner++; }
            if (m_scene.OutsideActiveArea(now)) { r.BeyondActiveArea++; }

            r.Targets.Add(new BlastTarget
            {
                View = view,
                Uid = zdo.m_uid,
                Info = info,
                Band = band,
                Distance = distance,
                WouldFall = info.Kind == BlastKind.Tree && band == BlastBand.Damage &&
                            Recipes.TreeWouldFall(view, zdo, m_radius, distance, m_settings.ObjectDamage)
            });
        }

        void End()
        {
            BlastScanResult r = Result;
            List<BlastTarget> targets = r.Targets;
            // Sorted nearest first, so the count in fellen follows distance.
            targets.Sort(BlastScan.NearestFirst);

            // The fallen-tree budget goes to the nearest trees; the rest burn.
            int felling = 0;
            for (int i = 0; i < targets.Count; i++) { if (targets[i].WouldFall) { felling++; } }
            int fellen = 0;
            for (int i = 0; i < targets.Count; i++)
            {
                BlastTarget t = targets[i];
                // Vaporised objects are hit at once. The rest get an arrival from their distance,
                // the radius and the speed given at Close.
                t.Arrival = t.Band == BlastBand.Vaporise ? 0f : ShockFront.Arrival(t.Distance, m_radius, m_speed);
                // Each falling tree passes its order among the fallers, the number of fallers and
                // the budget to BlastRules.TreeFalls, which decides whether it burns.
                if (t.WouldFall) { t.Burns = !BlastRules.TreeFalls(fellen++, felling, m_fallenTrees); }
                targets[i] = t;
            }

            r.TreesThatWouldFall = felling;
            r.TreesToBurn = BlastRules.TreesBurnt(felling, m_fallenTrees);
        }

        static readonly List<ProtectedDisc> s_sacredNow = new List<ProtectedDisc>();
        static readonly List<Ward> s_wardsNow = new List<Ward>();

        static bool IsNumber(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }

}
