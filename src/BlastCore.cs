using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// The blast at the end of a launch. A launch order arrives on every peer; each peer schedules
    /// the blast for the order's impact time and carries it from frame to frame on one
    /// <see cref="BlastRunner"/>. While the rocket flies, the scan and the crater's look ahead are
    /// made a little each frame. At impact the looks go off (Impact and the mushroom cloud), and,
    /// where the ground and objects it reaches are loaded, the sweep (BlastSweep), the crater
    /// (Crater, dug once the fireball has burnt out), the far records (RecordSweep, on the host,
    /// beyond what is loaded) and the places it takes (Protection). The local player is hit when
    /// the shock reaches them, unless something shelters them. The parts decide for themselves what
    /// they are spared and what belongs to this peer.
    /// </summary>
    public static class Blast
    {
        /// <summary>A rocket arms once it has covered this share of its blast radius from its pad.</summary>
        private const float ArmingShare = 0.05f;

        /// <summary>How long a blast whose far zones are held waits at impact for them to be ready, seconds.</summary>
        private const float AreaWaitSeconds = 20f;

        /// <summary>How many orders are remembered to tell a repeat from a new one.</summary>
        private const int RememberedOrders = 64;

        /// <summary>The game's zone size, metres.</summary>
        private const float ZoneSize = 64f;

        // The fireball's own numbers, as Impact draws it, so the cloud rises out of it.
        private const float FireballStart = 0.12f;
        private const float RiseHeight = 2.28f;
        private const float RiseSeconds = 8f;
        private const float RiseDelay = 0.6f;
        private const float ViewerRoom = 1.3f;
        private const float MaxLook = 400f;

        /// <summary>One blast, from its scheduling to its end.</summary>
        private sealed class Entry
        {
            public BlastPlan Plan;
            public int Number;
            public string Source;
            public ZNetScene Scene;
            public bool Held;
            public bool SweepWarm;
            public bool CraterWarm;
            public bool Flashed;
            public bool WorldDecided;
            public bool CraterDone;
            public bool PlayerDone;
            public bool Over;
            public int Started;
            public BlastSweep Sweep;
            public CraterTicket Ticket;
            public readonly List<string> Notes = new List<string>();

            public bool Wants(BlastParts part) { return (Plan.Parts & part) != 0; }

            public string Text { get { return string.Join("; ", Notes.ToArray()); } }
        }

        private static readonly List<Entry> s_entries = new List<Entry>();
        private static readonly List<long> s_seen = new List<long>();
        private static BlastRunner s_runner;
        private static int s_count;

        /// <summary>
        /// Asked about every player the blast would hit; a player it holds is spared. Installed by
        /// the troll submarine and the Troll Titan, each keeping the test before it.
        /// </summary>
        public static Func<Player, bool> Sheltered;

        /// <summary>The line of the last blast on this peer, or null before the first.</summary>
        public static string LastLine { get; private set; }

        /// <summary>Blasts scheduled on this peer that have not gone off yet.</summary>
        public static int Pending
        {
            get
            {
                int count = 0;
                for (int i = 0; i < s_entries.Count; i++)
                {
                    if (!s_entries[i].Flashed && !s_entries[i].Over) count++;
                }
                return count;
            }
        }

        /// <summary>
        /// True while the last blast is still being applied: a blast that went off and has not
        /// ended, a sweep still running, or a crater still being written.
        /// </summary>
        public static bool SweepRunning
        {
            get
            {
                for (int i = 0; i < s_entries.Count; i++)
                {
                    Entry entry = s_entries[i];
                    if (entry.Flashed && !entry.Over && entry.Wants(BlastParts.Sweep | BlastParts.Crater)) return true;
                }
                return BlastSweep.Running || Crater.Writing;
            }
        }

        // ------------------------------------------------------------------ scheduling

        /// <summary>
        /// Schedules the blast of a launch order for its impact time, at its target, with its
        /// radius. A dud, which never armed, is not scheduled, and neither is a repeat of an order
        /// already taken. A stack is four blasts, one at each of its spots.
        /// </summary>
        public static void Schedule(LaunchOrder order)
        {
            try
            {
                long id = BlastRules.OrderId(order.StartTime, order.Shooter, order.Target.x, order.Target.y, order.Target.z);
                if (s_seen.Contains(id))
                {
                    Log(false, string.Format(CultureInfo.InvariantCulture,
                        "[Blast] the order {0:X} was already scheduled; the repeat is dropped.", id));
                    return;
                }
                Remember(id);

                float flown = Flown(order);
                if (!Arms(flown, order.BlastRadius))
                {
                    Log(false, string.Format(CultureInfo.InvariantCulture,
                        "[Blast] dud at {0}: {1:0.0} m from its pad, and a blast of {2:0.#} m arms only past {3:0.0} m. Nothing goes off.",
                        FxLocal.Vec(order.Target), flown, order.BlastRadius, ArmingDistance(order.BlastRadius)));
                    return;
                }

                // The Titan's beam draws its own explosion; it leaves the pit and broken plates.
                bool beam = order.Shot == OrbitShot.Beam;
                BlastParts parts = beam ? BlastParts.Sweep | BlastParts.Crater : BlastParts.All;
                CraterKind kind = beam ? CraterKind.Terraces : CraterKind.Bowl;
                string source = beam ? "the Titan's beam" : order.Shot != OrbitShot.None ? "a troll from orbit" : order.Stack ? "the stack" : "a rocket";
                int trolls = order.Stack ? TrollStackRules.Count : 1;
                for (int k = 0; k < trolls; k++)
                {
                    LaunchOrder one = order.Stack ? order.ForTroll(k) : order;
                    long oneId = k == 0 ? id : BlastRules.OrderId(one.StartTime, one.Shooter, one.Target.x, one.Target.y, one.Target.z);
                    if (k > 0) Remember(oneId);
                    var plan = new BlastPlan
                    {
                        Center = one.Target,
                        Radius = one.BlastRadius,
                        ShockSpeed = ShockSpeed(),
                        ImpactTime = one.ImpactTime,
                        Id = oneId,
                        Shooter = one.Shooter,
                        Parts = parts,
                        CraterKind = kind,
                    };
                    Add(plan, one.Shelter, trolls > 1 ? source + ", troll " + (k + 1) + " of " + trolls : source);
                }
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log?.LogError("[Blast] the blast could not be scheduled: " + e);
            }
        }

        // A blast joins the list: its shelter is noted for the parts that ask, and its far zones
        // are held on the host.
        private static void Add(BlastPlan plan, Shelter shelter, string source)
        {
            var entry = new Entry { Plan = plan, Number = ++s_count, Source = source, Scene = ZNetScene.instance };
            BlastShelters.Note(plan.Center, shelter);

            string far = "";
            if (entry.Wants(BlastParts.Sweep | BlastParts.Crater) && FarZones.Available(out _))
            {
                entry.Held = FarZones.Begin(plan.Id, plan.Center, AreaReach(plan.Radius, plan.CraterKind) + FarZones.Margin, out string note);
                far = "; far zones: " + (entry.Held ? note : "not held (" + note + ")");
            }

            s_entries.Add(entry);
            EnsureRunner();

            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : plan.ImpactTime;
            Log(false, string.Format(CultureInfo.InvariantCulture,
                "[Blast] #{0} scheduled ({1}): R={2:0.#} m at {3} in {4:0.00} s, {5}, crater {6}, id {7:X}{8}{9}",
                entry.Number, source, plan.Radius, FxLocal.Vec(plan.Center), plan.ImpactTime - now, PartsName(plan.Parts),
                plan.CraterKind, plan.Id, shelter.Exists ? "; behind the blast shield is spared" : "", far));
        }

        private static void Remember(long id)
        {
            if (s_seen.Count >= RememberedOrders) s_seen.RemoveAt(0);
            s_seen.Add(id);
        }

        // How far the rocket covers from its pad: flat for a rocket from the ground, as the
        // launcher plans it; a troll from orbit falls most of his way.
        private static float Flown(LaunchOrder order)
        {
            Vector3 way = order.Target - order.Pad;
            if (order.Shot == OrbitShot.None) way.y = 0f;
            return way.magnitude;
        }

        private static void EnsureRunner()
        {
            if (s_runner != null) return;
            var host = new GameObject("WMD_Blast");
            host.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(host);
            s_runner = host.AddComponent<BlastRunner>();
        }

        // ------------------------------------------------------------------ the frame loop

        /// <summary>Carries every scheduled and running blast one frame further.</summary>
        public static void Tick(BlastRunner runner)
        {
            if (!ReferenceEquals(runner, s_runner))
            {
                if (runner != null) Object.Destroy(runner.gameObject);
                return;
            }
            if (s_entries.Count == 0) return;

            ZNet net = ZNet.instance;
            if (net == null || ZNetScene.instance == null)
            {
                Drop("the world closed");
                return;
            }

            double now = net.GetTimeSeconds();
            for (int i = 0; i < s_entries.Count; i++)
            {
                Entry entry = s_entries[i];
                if (entry.Over) continue;
                try
                {
                    if (entry.Scene != ZNetScene.instance)
                    {
                        entry.Over = true;
                        continue;
                    }
                    Step(entry, now);
                }
                catch (Exception e)
                {
                    entry.Over = true;
                    WeaponsOfMassDestructionPlugin.Log?.LogError("[Blast] #" + entry.Number + " failed and was stopped: " + e);
                }
            }
            s_entries.RemoveAll(entry => entry.Over);
        }

        /// <summary>The runner is gone: the blasts it carried go with it.</summary>
        public static void RunnerGone(BlastRunner runner)
        {
            if (!ReferenceEquals(runner, s_runner)) return;
            s_runner = null;
            Drop("the runner that carried them was destroyed");
        }

        private static void Drop(string why)
        {
            if (s_entries.Count > 0)
            {
                Log(true, "[Blast] " + s_entries.Count + " blast(s) dropped: " + why + ".");
            }
            s_entries.Clear();
            BlastShelters.Clear();
        }

        private static void Step(Entry entry, double now)
        {
            if (!entry.Flashed)
            {
                if (now < entry.Plan.ImpactTime)
                {
                    Warm(entry);
                    return;
                }
                Flash(entry);
            }

            if (!entry.WorldDecided) World(entry, now);
            if (entry.WorldDecided) FollowCrater(entry);
            Hit(entry, now);

            if (entry.WorldDecided && entry.CraterDone && entry.PlayerDone && !(entry.Sweep != null && entry.Sweep.IsRunning))
            {
                Finish(entry, now);
            }
        }

        // The scan and the crater's look ahead, a little each frame while the rocket flies, once
        // the area is there to be read.
        private static void Warm(Entry entry)
        {
            bool sweep = entry.Wants(BlastParts.Sweep) && !entry.SweepWarm;
            bool crater = entry.Wants(BlastParts.Crater) && !entry.CraterWarm;
            if (!sweep && !crater) return;
            if (!AreaLoaded(entry.Plan.Center, entry.Plan.Radius, entry.Plan.CraterKind)) return;

            // Each is charged to the frame before the next asks what is left of it.
            if (sweep)
            {
                long started = BlastPerf.Start();
                entry.SweepWarm = BlastSweep.Warm(entry.Plan, FrameLedger.RestOfBudget());
                FrameLedger.Add(Milliseconds(started));
            }
            if (crater)
            {
                long started = BlastPerf.Start();
                entry.CraterWarm = Crater.Warm(entry.Plan.Center, entry.Plan.Radius, entry.Plan.CraterKind, FrameLedger.RestOfBudget());
                FrameLedger.Add(Milliseconds(started));
            }
        }

        // The moment of impact: the looks.
        private static void Flash(Entry entry)
        {
            entry.Flashed = true;
            BlastPerf.Begin(string.Format(CultureInfo.InvariantCulture, "blast #{0} R={1:0.#}", entry.Number, entry.Plan.Radius));
            if (!entry.Wants(BlastParts.Looks))
            {
                entry.Notes.Add("looks: not part of it");
                return;
            }
            Impact.Detonate(entry.Plan.Center, entry.Plan.Radius);
            entry.Notes.Add("looks: the fireball, the mushroom cloud " + Cloud(entry.Plan.Center, entry.Plan.Radius));
            entry.Started++;
        }

        // The parts that change the world, once the area they reach is loaded. A blast whose far
        // zones are held waits for them a while; anywhere else it is an explosion only.
        private static void World(Entry entry, double now)
        {
            if (!entry.Wants(BlastParts.Sweep | BlastParts.Crater))
            {
                entry.WorldDecided = true;
                entry.CraterDone = true;
                return;
            }

            if (!AreaLoaded(entry.Plan.Center, entry.Plan.Radius, entry.Plan.CraterKind))
            {
                if (entry.Held && now - entry.Plan.ImpactTime < AreaWaitSeconds) return;
                entry.WorldDecided = true;
                entry.CraterDone = true;
                entry.Notes.Add(entry.Held
                    ? "the held area was not ready " + FxLocal.Num(AreaWaitSeconds, 0) + " s after impact: explosion only"
                    : "the area it reaches is not loaded here: explosion only");
                return;
            }

            Begin(entry, true);
        }

        // Starts the sweep, the crater's check, the far records and the places it takes.
        private static void Begin(Entry entry, bool spread)
        {
            entry.WorldDecided = true;
            BlastPlan plan = entry.Plan;

            entry.CraterDone = true;
            if (entry.Wants(BlastParts.Crater))
            {
                long started = BlastPerf.Start();
                entry.Ticket = Crater.Check(plan.Center, plan.Radius, plan.CraterKind, spread, out string note);
                BlastPerf.Note("crater check", started);
                entry.CraterDone = entry.Ticket == null;
                entry.Notes.Add("crater: " + (entry.Ticket == null ? "none, " : "") + note);
            }

            if (entry.Wants(BlastParts.Sweep))
            {
                entry.Notes.Add("places taken: " + Protection.RemoveDoomed(plan.Center, plan.Radius, plan.CraterKind));
                Action cleared = null;
                if (entry.Ticket != null) cleared = () => Dig(entry);
                entry.Sweep = BlastSweep.Run(plan, cleared);
                if (entry.Sweep != null)
                {
                    entry.Started++;
                    entry.Notes.Add("sweep: under way");
                }
                else
                {
                    entry.Notes.Add("sweep: not started");
                }

                if (plan.Radius > BlastRules.LiveLimit)
                {
                    bool records = RecordSweep.Start(plan.Center, plan.Radius, plan.Id, plan.CraterKind, out string why);
                    entry.Notes.Add("records beyond " + FxLocal.Num(BlastRules.LiveLimit, 0) + " m: " + (records ? "being wiped, " + why : "not wiped (" + why + ")"));
                }
            }

            if (entry.Ticket != null)
            {
                entry.Started++;
                if (entry.Sweep == null && Crater.Planned(entry.Ticket)) Dig(entry);
            }
        }

        // The crater's plan is made over the frames after the check, and it is dug once the
        // fireball has burnt out: by the sweep's call, or as soon as the plan is made when there
        // is no sweep to call.
        private static void FollowCrater(Entry entry)
        {
            if (entry.CraterDone || entry.Ticket == null) return;
            if (!Crater.Planned(entry.Ticket))
            {
                Crater.PlanMore(entry.Ticket, FrameLedger.RestOfBudget(), out _);
                return;
            }
            if (entry.Sweep == null || !entry.Sweep.IsRunning) Dig(entry);
        }

        private static void Dig(Entry entry)
        {
            if (entry.CraterDone) return;
            entry.CraterDone = true;
            if (entry.Ticket == null) return;
            bool dug = Crater.Dig(entry.Ticket, out string note);
            entry.Notes.Add(dug ? "dug: " + note : "crater NOT dug: " + note);
            if (!dug) entry.Started--;
        }

        // The local player, when the shock reaches them. Every peer hits only its own player.
        private static void Hit(Entry entry, double now)
        {
            if (entry.PlayerDone) return;
            Player player = Player.m_localPlayer;
            if (!entry.Wants(BlastParts.Sweep) || player == null)
            {
                entry.PlayerDone = true;
                return;
            }

            BlastPlan plan = entry.Plan;
            Vector3 at = player.transform.position;
            float distance = Protection.Flat(at, plan.Center);
            float push = BlastRules.PushRadius(plan.Radius);
            float front = ShockFront.Radius((float)(now - plan.ImpactTime), plan.Radius, plan.ShockSpeed);
            if (distance > front)
            {
                // Out of reach once the front has passed the push ring without reaching them.
                if (front > push)
                {
                    entry.PlayerDone = true;
                    entry.Notes.Add("you: out of reach");
                }
                return;
            }

            entry.PlayerDone = true;
            entry.Notes.Add("you: " + PlayerFate(player, plan, true));
        }

        private static void Finish(Entry entry, double now)
        {
            entry.Over = true;
            if (entry.Held) FarZones.Settle(entry.Plan.Id, Settings.KeepBlastSite != null ? Settings.KeepBlastSite.Value : 120f);
            string line = Line(entry) + string.Format(CultureInfo.InvariantCulture, "; over {0:0.0} s after impact", now - entry.Plan.ImpactTime);
            LastLine = line;
            Log(false, line);
        }

        private static string Line(Entry entry)
        {
            BlastPlan plan = entry.Plan;
            return string.Format(CultureInfo.InvariantCulture, "[Blast] #{0} ({1}) at {2} R={3:0.#} id={4:X}, {5}: ",
                entry.Number, entry.Source, FxLocal.Vec(plan.Center), plan.Radius, plan.Id, PartsName(plan.Parts)) + entry.Text;
        }

        // ------------------------------------------------------------------ at once

        /// <summary>
        /// The chosen parts of a blast, at once, with no rocket: the looks, the sweep, the crater, or
        /// all of them. False with the reason when nothing could be started.
        /// </summary>
        public static bool TryNow(Vector3 point, float radius, BlastParts parts, out string how)
        {
            try
            {
                parts &= BlastParts.All;
                if (parts == BlastParts.None) { how = "no part of the blast was chosen"; return false; }
                if (!FxLocal.IsFinite(point)) { how = "the point is not a position"; return false; }
                if (!(radius > 0f) || float.IsInfinity(radius)) { how = "the radius is not a usable number"; return false; }
                ZNet net = ZNet.instance;
                if (net == null || ZNetScene.instance == null) { how = "no world is running"; return false; }
                bool world = (parts & (BlastParts.Sweep | BlastParts.Crater)) != BlastParts.None;
                if (world && SweepRunning) { how = "the last blast is still being applied"; return false; }

                Player player = Player.m_localPlayer;
                double now = net.GetTimeSeconds();
                long shooter = player != null ? player.GetPlayerID() : 0L;
                var plan = new BlastPlan
                {
                    Center = point,
                    Radius = radius,
                    ShockSpeed = ShockSpeed(),
                    ImpactTime = now,
                    Id = BlastRules.OrderId(now, shooter, point.x, point.y, point.z),
                    Shooter = shooter,
                    Parts = parts,
                    CraterKind = CraterKind.Bowl,
                };
                var entry = new Entry { Plan = plan, Number = ++s_count, Source = "at once", Scene = ZNetScene.instance };
                // No shield stands for a blast made at once.
                BlastShelters.Note(point, default(Shelter));
                Flash(entry);
                if (world) Begin(entry, false);
                else World(entry, now);

                s_entries.Add(entry);
                EnsureRunner();

                how = entry.Text;
                LastLine = Line(entry);
                Log(false, LastLine);
                return entry.Started > 0;
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log?.LogError("[Blast] the blast at once failed: " + e);
                how = "it failed: " + e.GetType().Name + ": " + e.Message;
                return false;
            }
        }

        /// <summary>The parts in words: looks, sweep, crater joined by +, or all, or none.</summary>
        public static string PartsName(BlastParts parts)
        {
            parts &= BlastParts.All;
            if (parts == BlastParts.All) return "all";
            if (parts == BlastParts.None) return "none";
            var names = new List<string>(3);
            if ((parts & BlastParts.Looks) != 0) names.Add("looks");
            if ((parts & BlastParts.Sweep) != 0) names.Add("sweep");
            if ((parts & BlastParts.Crater) != 0) names.Add("crater");
            return string.Join("+", names.ToArray());
        }

        // ------------------------------------------------------------------ words

        /// <summary>What a blast of this radius here would do, beside the scan and the crater. Changes nothing.</summary>
        public static string Describe(Vector3 center, float radius)
        {
            try
            {
                if (!(radius > 0f) || float.IsInfinity(radius)) return "blast: the radius is not a usable number.";
                CultureInfo C = CultureInfo.InvariantCulture;
                float speed = ShockSpeed();
                float reach = AreaReach(radius, CraterKind.Bowl);
                string text = string.Format(C,
                    "blast: R={0:0.#} m, fireball to {1:0.#} m, damage to {0:0.#} m, push to {2:0.#} m; the shock reaches {0:0.#} m after {3:0.0} s at {4:0.#} m/s; it arms past {5:0.#} m of flight; ",
                    radius, BlastRules.VaporiseRadius(radius), BlastRules.PushRadius(radius),
                    ShockFront.Arrival(radius, radius, speed), speed, ArmingDistance(radius));

                if (AreaLoaded(center, radius))
                {
                    text += string.Format(C, "the ground and objects it reaches (out to {0:0} m) are loaded", reach);
                }
                else
                {
                    text += string.Format(C, "the ground and objects it reaches (out to {0:0} m) are NOT all loaded: ", reach)
                        + (FarZones.Available(out string why) ? "a launch holds them for it" : "explosion only (" + why + ")");
                }

                if (radius > BlastRules.LiveLimit)
                {
                    text += "; beyond " + FxLocal.Num(BlastRules.LiveLimit, 0) + " m its records "
                        + (RecordSweep.Applies(radius, out string records) ? "are wiped" : "are not wiped (" + records + ")");
                }

                text += "; places it takes: " + Protection.DoomedNames(center, radius, CraterKind.Bowl);

                Player player = Player.m_localPlayer;
                if (player != null)
                {
                    long shooter = player.GetPlayerID();
                    var plan = new BlastPlan { Center = center, Radius = radius, ShockSpeed = speed, Shooter = shooter, Parts = BlastParts.All };
                    text += "; you: " + PlayerFate(player, plan, false);
                }
                return text + ".";
            }
            catch (Exception e)
            {
                return "blast: could not be worked out (" + e.GetType().Name + ": " + e.Message + ")";
            }
        }

        /// <summary>One line on the blasts of this peer, for the dump.</summary>
        public static string Status()
        {
            CultureInfo C = CultureInfo.InvariantCulture;
            int pending = 0;
            int going = 0;
            Entry next = null;
            for (int i = 0; i < s_entries.Count; i++)
            {
                Entry entry = s_entries[i];
                if (entry.Over) continue;
                if (entry.Flashed) { going++; continue; }
                pending++;
                if (next == null || entry.Plan.ImpactTime < next.Plan.ImpactTime) next = entry;
            }

            string soon = "";
            if (next != null)
            {
                double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : next.Plan.ImpactTime;
                soon = string.Format(C, " (the next, #{0}, in {1:0.0} s at {2}, R={3:0.#} m{4})",
                    next.Number, next.Plan.ImpactTime - now, FxLocal.Vec(next.Plan.Center), next.Plan.Radius,
                    next.Held ? ", its far zones held" : "");
            }

            return string.Format(C, "blast: {0} to come{1}, {2} going off; sweep {3}, crater {4}, records {5}, places {6}; {7} blast(s) this session; sheltered test {8}; a rocket arms past {9:0.##} of its radius",
                pending, soon, going,
                BlastSweep.Running ? "running" : "idle",
                Crater.Writing ? "being written" : Crater.Busy ? "being rebuilt" : "idle",
                RecordSweep.Running ? "being wiped" : "idle",
                Protection.PlacesPending ? "being taken" : "idle",
                s_count, Sheltered != null ? "installed" : "none", ArmingShare);
        }

        // ------------------------------------------------------------------ arming and the area

        /// <summary>The distance from its pad past which a rocket of this blast radius arms.</summary>
        public static float ArmingDistance(float radius)
        {
            return radius > 0f && !float.IsInfinity(radius) ? ArmingShare * radius : 0f;
        }

        /// <summary>True when a rocket that covers this distance from its pad arms.</summary>
        public static bool Arms(float distance, float radius)
        {
            return distance >= ArmingDistance(radius);
        }

        /// <summary>Whether the ground and objects a blast of this radius reaches here are loaded.</summary>
        public static bool AreaLoaded(Vector3 center, float radius)
        {
            return AreaLoaded(center, radius, CraterKind.Bowl);
        }

        private static bool AreaLoaded(Vector3 center, float radius, CraterKind kind)
        {
            if (!FxLocal.IsFinite(center) || !(radius > 0f)) return false;
            return FarZones.Ready(center, AreaReach(radius, kind), out _, out _, out _);
        }

        /// <summary>
        /// Whether a blast at the target fits inside the zones the game keeps near a player standing
        /// at the feet.
        /// </summary>
        public static bool AreaHolds(Vector3 target, float blast, Vector3 feet)
        {
            ZoneSystem system = ZoneSystem.instance;
            ZNet net = ZNet.instance;
            if (system == null || net == null || !FxLocal.IsFinite(target) || !FxLocal.IsFinite(feet)) return false;

            Vector2s reference = ZoneSystem.GetZone(feet);
            SimulationDistance distance = net.GetSyncedSimulationDistance();
            float reach = AreaReach(blast, CraterKind.Bowl);
            int minX = ZoneIndex(target.x - reach), maxX = ZoneIndex(target.x + reach);
            int minZ = ZoneIndex(target.z - reach), maxZ = ZoneIndex(target.z + reach);
            for (int iz = minZ; iz <= maxZ; iz++)
            {
                for (int ix = minX; ix <= maxX; ix++)
                {
                    if (!Touches(target, reach, ix, iz)) continue;
                    if (!InNearArea(system, reference, distance, new Vector2s(ix, iz))) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A range at which a blast of this radius always fits in the zones kept near the player,
        /// wherever in their zone they stand and whichever way they aim; 0 when none does.
        /// </summary>
        public static float SureRange(float blast)
        {
            int near;
            bool classic;
            ZNet net = ZNet.instance;
            if (net != null)
            {
                SimulationDistance distance = net.GetSyncedSimulationDistance();
                near = distance.NearSimulationDistance;
                classic = distance.IsClassic;
            }
            else
            {
                near = Targeting.NearZones();
                classic = false;
            }

            // The nearest any zone outside the near area comes to the player's own zone.
            near = Math.Max(0, near);
            float certain = float.MaxValue;
            for (int dz = -near - 1; dz <= near + 1; dz++)
            {
                for (int dx = -near - 1; dx <= near + 1; dx++)
                {
                    if (Near(near, classic, dx, dz)) continue;
                    float gapX = Math.Max(0, Math.Abs(dx) - 1);
                    float gapZ = Math.Max(0, Math.Abs(dz) - 1);
                    certain = Mathf.Min(certain, ZoneSize * Mathf.Sqrt(gapX * gapX + gapZ * gapZ));
                }
            }

            // Half a metre short, so the disc only ever touches zones inside.
            float range = certain - AreaReach(blast, CraterKind.Bowl) - 0.5f;
            return range > 0f ? range : 0f;
        }

        /// <summary>
        /// The game's rule for the zones kept near a reference zone: a square of the near
        /// simulation distance around it in the classic mode, otherwise a disc, the zones whose
        /// middles lie within that many zones and a half.
        /// </summary>
        public static bool InNearArea(ZoneSystem system, Vector2s reference, SimulationDistance distance, Vector2s zone)
        {
            if (system == null) return false;
            return Near(Math.Max(0, distance.NearSimulationDistance), distance.IsClassic, zone.x - reference.x, zone.y - reference.y);
        }

        private static bool Near(int near, bool classic, int dx, int dz)
        {
            dx = Math.Abs(dx);
            dz = Math.Abs(dz);
            if (classic) return dx <= near && dz <= near;
            // In whole zones, dx² + dz² < (near + ½)² is the same as dx² + dz² <= near² + near.
            return dx * dx + dz * dz <= near * near + near;
        }

        // How far out the blast needs the world loaded: what moves, and the ground the crater
        // changes and a little past it.
        private static float AreaReach(float radius, CraterKind kind)
        {
            return BlastRules.GroundRadius(radius, Crater.GroundReach(radius, kind));
        }

        private static int ZoneIndex(float coordinate)
        {
            return Mathf.FloorToInt((coordinate + ZoneSize / 2f) / ZoneSize);
        }

        // Whether a disc reaches into a zone: its nearest point of the zone's square is within the
        // radius.
        private static bool Touches(Vector3 center, float radius, int ix, int iz)
        {
            float half = ZoneSize / 2f;
            float x = Mathf.Clamp(center.x, ix * ZoneSize - half, ix * ZoneSize + half);
            float z = Mathf.Clamp(center.z, iz * ZoneSize - half, iz * ZoneSize + half);
            float dx = x - center.x;
            float dz = z - center.z;
            return dx * dx + dz * dz <= radius * radius;
        }

        // ------------------------------------------------------------------ the player

        // What the blast does to this player, standing where they stand now; applied only when
        // asked to. The shooter is always subject to PlayerDamage; another player also by
        // HurtOtherPlayers.
        private static string PlayerFate(Player player, BlastPlan plan, bool apply)
        {
            CultureInfo C = CultureInfo.InvariantCulture;
            Vector3 at = player.transform.position;
            float distance = Protection.Flat(at, plan.Center);
            string where = string.Format(C, "{0:0.0} m from ground zero", distance);

            if (at.y > 3000f || player.InInterior()) return where + ", spared (inside a dungeon)";
            if (Mathf.Abs(at.y - plan.Center.y) > 1.5f * plan.Radius) return where + ", out of reach (too far above or below)";
            BlastSettings settings = BlastSettings.Read(plan.Radius, plan.CraterKind);
            BlastBand band = BlastRules.BandAt(plan.Radius, distance, settings.Clear);
            if (band == BlastBand.None) return where + ", out of reach";
            if (player.IsDead()) return where + ", already dead";

            bool held = false;
            try { held = Sheltered != null && Sheltered(player); }
            catch (Exception e) { WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Blast] the sheltered test failed: " + e.Message); }
            if (held) return where + ", spared (sheltered)";
            if (BlastShelters.Covers(plan.Center, at)) return where + ", spared (behind the blast shield)";

            if (player.GetPlayerID() != plan.Shooter)
            {
                HurtPlayersMode others = Settings.HurtOtherPlayers != null ? Settings.HurtOtherPlayers.Value : HurtPlayersMode.PvpOnly;
                if (others == HurtPlayersMode.Never) return where + ", spared (HurtOtherPlayers is Never)";
                if (others == HurtPlayersMode.PvpOnly && !player.IsPVPEnabled()) return where + ", spared (PvP is off and HurtOtherPlayers is PvpOnly)";
            }

            PlayerDamageMode mode = Settings.PlayerDamage != null ? Settings.PlayerDamage.Value : PlayerDamageMode.Full;
            float damage = band == BlastBand.Vaporise ? settings.CreatureDamage
                : band == BlastBand.Damage ? BlastRules.CreatureDamage(plan.Radius, distance, settings.CreatureDamage) : 0f;
            if (mode == PlayerDamageMode.None) damage = 0f;
            else if (mode == PlayerDamageMode.NeverKill) damage = Mathf.Min(damage, Mathf.Max(0f, player.GetHealth() - 1f));

            Vector3 outward = at - plan.Center;
            outward.y = 0f;
            outward = outward.sqrMagnitude > 0.0001f ? outward.normalized : player.transform.forward;
            float force = BlastRules.PushForce(player.GetMass(), BlastRules.ThrowSpeed(plan.Radius, distance));

            if (damage > 0f)
            {
                if (apply)
                {
                    var hit = new HitData();
                    hit.m_damage.m_damage = damage;
                    hit.m_dir = outward;
                    hit.m_point = player.GetCenterPoint();
                    hit.m_pushForce = force;
                    hit.m_hitType = HitData.HitType.Impact;
                    hit.m_dodgeable = false;
                    hit.m_blockable = false;
                    hit.m_ranged = true;
                    hit.m_attacker = ZDOID.None;
                    player.Damage(hit);
                }
                return where + string.Format(C, ", {0} {1:0} damage before armour (PlayerDamage {2})", apply ? "hit for" : "would take", damage, mode);
            }

            if (apply)
            {
                player.Stagger(outward);
                player.ApplyPushback(outward, force);
            }
            return where + (apply ? ", shoved" : ", would be shoved") + " (PlayerDamage " + mode + ")";
        }

        // ------------------------------------------------------------------ small things

        // The mushroom cloud over the fireball, sized and timed as Impact sizes the fireball, so it
        // rises out of it.
        private static string Cloud(Vector3 point, float blastRadius)
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return "none (no display on this peer)";
            float source = FxLocal.IsFinite(blastRadius) && blastRadius > 0f ? Mathf.Clamp(blastRadius, 5f, 2000f) : 40f;
            float radius = Mathf.Min(source, 200f);
            float look = radius * Setting(Settings.ExplosionSize, 0.25f, 6f);
            // Held back as the fireball is, for a viewer standing close.
            if (look > radius && FxLocal.TryGetListener(out Vector3 ear))
            {
                look = Mathf.Min(look, Mathf.Max(radius, ViewerRoom * Vector3.Distance(ear, point)));
            }
            look = Mathf.Clamp(look, 5f, MaxLook);
            float tau = Mathf.Sqrt(look / 40f);
            float height = Setting(Settings.ExplosionHeight, 0.25f, 4f);
            MushroomCloud.TryBegin(point, look, tau, FireballStart * look, RiseHeight * look * height, RiseSeconds, RiseDelay, out string note);
            return note;
        }

        private static float Setting(BepInEx.Configuration.ConfigEntry<float> entry, float least, float most)
        {
            float raw = entry != null ? entry.Value : 1f;
            return Mathf.Clamp(FxLocal.IsFinite(raw) ? raw : 1f, least, most);
        }

        private static float ShockSpeed()
        {
            return Settings.ShockSpeed != null ? Settings.ShockSpeed.Value : ShockFront.DefaultSpeed;
        }

        private static float Milliseconds(long started)
        {
            return (float)((System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
        }

        private static void Log(bool warning, string line)
        {
            if (warning) WeaponsOfMassDestructionPlugin.Log?.LogWarning(line);
            else WeaponsOfMassDestructionPlugin.Log?.LogInfo(line);
        }
    }
}
