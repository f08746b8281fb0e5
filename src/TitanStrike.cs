using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace WeaponsOfMassDestruction;

// The orbit's shots: the single troll, the troll gun and the beam. Each one is
// planned here, sent over the net with Net.SendLaunch and tracked until it has
// landed.
//
// Nothing here may throw into the game: every shot is wrapped in a catch.
internal static class TitanStrike
{
   // How long a shot still counts as in the air after its impact time.
   const double AfterImpact = 0.4d;
   /// <summary>
   /// The nudge added to a start time that would tie with or come before the previous one.
   /// </summary>
   const double TieStep = 0.0001d;

   // A shot not fired within this long of the one before gets no nudge on its
   // start time.
   const double TieWindow = 0.5d;

   static readonly List<Shot> s_shots = new();
   static readonly TitanBurst s_burst = new();
   static double s_lastStart = double.NegativeInfinity;
   static ZNet s_world;
   static bool s_saidFull;   // the "gun is full" message was already given

   internal static bool FireSingle(Player shooter, Vector3 butt, Vector3 buttOut, Vector3 target, long cluster, out string message)
   {
      // The burst is checked before anything is fired, so a refused shot never queues.
      int burst = SinglesMost;
      // If this check throws, the shot is still tried. With no world the check is skipped and
      // FireTroll refuses the shot.
      try
      {
         ZNet net = ZNet.instance;

         if ((UnityEngine.Object)net != (UnityEngine.Object)null)
         {
            Prune();

            double now = RocketFlight.NetSeconds(net);

            if (!s_burst.Room(now, burst))
            {
               message = burst == 1 ? "His troll is out: wait for it to explode." : "All " + burst.ToString() + " trolls are out: wait for them to explode.";

               WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Strike] single troll not fired: his burst of {burst} is out, the last of them explodes in {s_burst.Wait(now, burst):F1} s"));
               return false;
            }
         }
      }
      catch (Exception) { }

      bool fired = FireTroll(shooter, OrbitShot.Single, butt, target, cluster, Value(Settings.BlastRadius, 200f), 1f, false, "A troll drops from the sky!", out message);

      if (fired)
      {
         // Read after the shot was recorded in the burst, so it already counts this one.
         int left = SinglesLeft;

         message = left > 0 ? "A troll drops from the sky! " + left.ToString() + " more." : burst == 1 ? "A troll drops from the sky! Wait for it to explode." : "A troll drops from the sky! Now wait for them to explode.";
      }

      return fired;
   }

   // One gun shot: nothing stands in the way but the count of gun shots still in the air.
   internal static bool FireGun(Player shooter, Vector3 butt, Vector3 buttOut, Vector3 aim, long cluster, out string message)
   {
      int most = Value(Settings.TitanGunMost, 20);

      if (GunInAir >= most)
      {
         // Said once until a gun shot goes out again.
         message = s_saidFull ? null : "The troll gun is full: wait for some to land.";
         // Cleared only by a fired gun shot or a change of world.
         s_saidFull = true;
         return false;
      }

      bool fired = FireTroll(shooter, OrbitShot.Gun, butt, aim, cluster, Value(Settings.TitanGunRadius, 20f), 0.25f, true, null, out message);

      if (fired)
      {
         s_saidFull = false;
      }

      return fired;
   }

   // The launch both troll shots share. The one difference between them is the
   // blast, the troll's size and the faster drop of the gun.
   static bool FireTroll(Player shooter, OrbitShot shot, Vector3 pad, Vector3 target, long cluster, float blast, float trollSize, bool fast, string said, out string message)
   {
      message = null;

      try
      {
         // Ready also moves the tie clock on, so it runs only after the gun and beam checks have
         // passed.
         if (!Ready(out ZNet net, out double start))
         {
            message = "No world is running.";
            return false;
         }

         // Written as !(blast > 0) so a NaN blast is refused as well.
         if (!FxLocal.IsFinite(pad) || !FxLocal.IsFinite(target) || !(blast > 0f))
         {
            message = "That is not a usable spot.";
            return false;
         }

         target = Targeting.Ground(target, out string surface);

         // The drop comes over from where he is standing onto the target.
         Vector3 drop = target - pad;
         // Height is left out, so the distance is across the ground. Example: pad (0, 10, 0) and
         // target (30, 0, 40) give 50 m.
         drop.y = 0f;
         float distance = drop.magnitude;

         OrbitDrop.Plan(pad.y, target.y, distance, fast, out float apex, out float dropTime);

         LaunchOrder launch = new()
         {
            Pad = pad,
            Target = target,
            StartTime = start,
            PadHold = 0f,
            FlightTime = dropTime,
            Apex = apex,
            BlastRadius = blast,
            Shooter = shooter != null ? shooter.GetPlayerID() : 0L,

            Softness = 0.35f,
            CoastFlame = 0.35f,
            Scale = 1f,
            Trolls = 1f,
            Rise = 0f,
            Volley = cluster,

            Shot = shot,
            TrollSize = trollSize
         };

         Net.SendLaunch(launch);

         // Tracked until its impact time, so the counts know it is in the air.
         Track(shot, launch.ImpactTime);

         // Only single trolls belong to a burst; gun shots add nothing here.
         string spent = "";

         if (shot == OrbitShot.Single)
         {
            int most = SinglesMost;

            // The burst is charged with the start time that Ready may have nudged, not the raw
            // clock.
            s_burst.Fire(start, launch.ImpactTime, most);
            spent = Text($"; {s_burst.Fired(start)} of {most} of his burst gone");
         }

         message = said;

         WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Strike] {(shot == OrbitShot.Gun ? "troll gun" : "single troll")} out of his butt at {Vec(pad)} onto {Vec(target)} ({surface}), {distance:F0} m off and {pad.y - target.y:F0} m down: pops {apex:F0} m, falls for {dropTime:F1} s, blast {blast:F0} m, size x{trollSize:F2}, cluster {cluster:X}; in the air now: single {(SingleInAir ? "yes" : "no")}, gun {GunInAir}") + spent);

         return true;
      }
      catch (Exception e)
      {
         message = "The shot could not be fired.";
         WeaponsOfMassDestructionPlugin.Log.LogError($"[Strike] a {shot} shot failed: {e}");
         return false;
      }
   }

   internal static bool FireBeam(Player shooter, Vector3 mouth, Vector3 ground, long cluster, out LaunchOrder order, out string message)
   {
      order = default(LaunchOrder);
      message = null;

      try
      {
         if (BeamUnderWay)
         {
            message = "The beam is still firing.";
            return false;
         }

         if (!Ready(out ZNet net, out double start))
         {
            message = "No world is running.";
            return false;
         }

         if (!FxLocal.IsFinite(mouth) || !FxLocal.IsFinite(ground))
         {
            message = "That is not a usable spot.";
            return false;
         }

         ground = Targeting.Ground(ground, out string surface);

         float blast = Value(Settings.TitanBeamRadius, 200f);

         // Without far zones the blast is held to what is loaded around him.
         if (!FarZones.Available(out string farSeconds))
         {
            blast = Mathf.Min(blast, LaunchRules.LoadedRadius(Targeting.NearZones()));
         }

         float strikeSeconds = BeamRules.StrikeSeconds;
         BeamFx.ReadLength();

         order = new LaunchOrder
         {
            Pad = mouth, Target = ground,
            StartTime = start, PadHold = 0f, FlightTime = strikeSeconds, Apex = 0f,
            BlastRadius = blast,
            Shooter = shooter != null ? shooter.GetPlayerID() : 0L,
            Softness = 0.35f, CoastFlame = 0.35f, Scale = 1f, Trolls = 1f,
            Rise = 0f, Volley = cluster,
            Shot = OrbitShot.Beam,
            TrollSize = 0f
         };

         Net.SendLaunch(order);
         // The beam is busy until its charge is done plus AfterImpact, not until the flash, so
         // BeamUnderWay rests on BeamRules.ChargeDone.
         Track(OrbitShot.Beam, order.StartTime + BeamRules.ChargeDone);

         WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Strike] beam from his mouth at {Vec(mouth)} straight down onto {Vec(ground)} ({surface}), {mouth.y - ground.y:F0} m down: blast {blast:F0} m, the pit and broken plates, the flash in {strikeSeconds:F1} s, cluster {cluster:X}"));

         return true;
      }
      catch (Exception e)
      {
         message = "The beam could not be fired.";
         WeaponsOfMassDestructionPlugin.Log.LogError($"[Strike] the beam failed: {e}");
         return false;
      }
   }

   // In the air, and not yet landed.
   internal static int GunInAir => Count(OrbitShot.Gun);
   internal static bool SingleInAir => Count(OrbitShot.Single) > 0;

   internal static int SinglesMost => TitanBurst.Most(Value(Settings.TitanTrollsAtOnce, 3));
   internal static int SinglesLeft
   {
      get
      {
         int most = SinglesMost;

         try
         {
            ZNet net = ZNet.instance;

            // With no world, the whole burst is reported as free.
            if ((UnityEngine.Object)net == (UnityEngine.Object)null)
            {
               return most;
            }

            Prune();

            return s_burst.Left(RocketFlight.NetSeconds(net), most);
         }
         catch (Exception) { return most; }
      }
   }
   internal static bool BeamUnderWay => Count(OrbitShot.Beam) > 0;

   static int Count(OrbitShot kind)
   {
      Prune();

      int n = 0;

      for (int i = 0; i < s_shots.Count; i++)
      {
         if (s_shots[i].Kind == kind) n++;
      }

      return n;
   }

   static void Track(OrbitShot kind, double impactTime)
   {
      // Example: impact at 12.0 s counts as in the air until 12.4 s.
      s_shots.Add(new Shot { Kind = kind, Until = impactTime + AfterImpact });
   }

   // Drops the shots that have landed, and everything when the world changed.
   static void Prune()
   {
      ZNet net = ZNet.instance;

      // A new or vanished ZNet means another world, so every count, the burst, the tie clock and
      // the "full" message start over.
      if (!ReferenceEquals(net, s_world))
      {
         s_shots.Clear();
         s_burst.Clear();
         s_world = net;
         s_lastStart = double.NegativeInfinity;
         s_saidFull = false;
      }

      // With no world, nothing can be timed, so no shot is kept.
      if (net == null)
      {
         s_shots.Clear();
         return;
      }

      double now = RocketFlight.NetSeconds(net);

      // Runs backwards so RemoveAt does not skip the entry after a removed one.
      for (int i = s_shots.Count - 1; i >= 0; i--)
      {
         // A NaN end never compares as reached, so it is dropped here rather than counted forever.
         if (now >= s_shots[i].Until || double.IsNaN(s_shots[i].Until))
         {
            s_shots.RemoveAt(i);
         }
      }
   }

   // No two shots get the same start time.
   static bool Ready(out ZNet net, out double start)
   {
      net = ZNet.instance;
      start = 0d;

      if (net == null)
      {
         return false;
      }

      Prune();

      start = RocketFlight.NetSeconds(net);

      // A start not after the one before it was made later, and made later than asked.
      if (!(start > s_lastStart) && s_lastStart - start < TieWindow)
      {
         start = s_lastStart + TieStep;
      }

      s_lastStart = start;
      return true;
   }

   static float Value(ConfigEntry<float> entry, float fallback)
   {
      return entry == null ? fallback : entry.Value;
   }

   static int Value(ConfigEntry<int> entry, int fallback)
   {
      return entry == null ? fallback : entry.Value;
   }

   // Invariant culture, so the numbers in the log read the same everywhere.
   static string Text(FormattableString text)
   {
      // Without this, a comma could stand for the decimal point on some systems.
      return text.ToString(CultureInfo.InvariantCulture);
   }

   static string Vec(Vector3 v)
   {
      return string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", v.x, v.y, v.z);
   }

   sealed class Shot
   {
      public OrbitShot Kind;
      public double Until;
   }
}
