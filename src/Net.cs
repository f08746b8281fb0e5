/*
 * Carries two kinds of order between peers over the game's routed RPC table: rocket or beam
 * launches, and troll deliveries. Register hooks world start so that both handlers are registered
 * before any order arrives. SendLaunch and SendSummon write the order into a ZPackage and
 * broadcast it. OnLaunch and OnSummon read it back and hand it to Receive or ReceiveSummon, which
 * check every field, drop a repeat of the last accepted order and start the effects. The shared
 * static state is, for each kind, the table instance its handler sits on and the last order
 * accepted.
 */
using System;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    // The wire. Two orders travel on it: the launch of a shot and the delivery of a troll.
    // Both are routed RPCs sent to target 0, so the server passes them on to every peer,
    // the sender included. Every peer needs a handler registered under the same name.
    public static class Net
    {
        /// <summary>
        /// Handlers are looked up by this exact string, so every peer must register and invoke the
        /// same value.
        /// </summary>
        private const string LaunchRpc = "WMD_Launch";
        /// <summary>
        /// Compared by reference in EnsureRegistered. A different instance means a fresh table that
        /// still lacks the handler.
        /// </summary>
        private static ZRoutedRpc _registeredOn;

        // The last order accepted, so that a second copy of the same order is dropped.
        private static LaunchOrder _lastOrder;
        /// <summary>
        /// False until the first order is accepted, so the default _lastOrder is never compared. A
        /// fresh registration sets it back to false.
        /// </summary>
        private static bool _haveLastOrder;

        private const string SummonRpc = "WMD_Summon";

        // The longest a delivery may take in any of its phases, and the farthest it may reach.
        private const float MostSummonSeconds = 120f;
        /// <summary>
        /// Upper bounds used in IsUsable(SummonOrder): metres for EntryDistance and EntryHeight,
        /// seconds for Approach, Turn, Burn and Stand.
        /// </summary>
        private const float MostSummonMetres = 5000f;

        /// <summary>
        /// These three mirror _registeredOn, _lastOrder and _haveLastOrder for deliveries, so the
        /// two handlers track their tables and repeats independently.
        /// </summary>
        private static ZRoutedRpc _summonOn;
        private static SummonOrder _lastSummon;
        private static bool _haveLastSummon;

        /// <summary>
        /// Removing before adding leaves exactly one subscription, so calling Register twice does
        /// not run OnWorldStarted twice per event.
        /// </summary>
        public static void Register()
        {
            PrefabManager.OnPrefabsRegistered -= OnWorldStarted;
            PrefabManager.OnPrefabsRegistered += OnWorldStarted;
        }

        /// <summary>
        /// Send one shot to everyone in the world, this peer included.
        /// </summary>
        public static void SendLaunch(LaunchOrder order)
        {
            try
            {
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                if (rpc == null || ZNet.instance == null)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogError("[Net] launch not sent: no world is running.");
                    return;
                }

                // On failure the order goes through Receive with sender 0, so it is still checked
                // and deduplicated, but only this peer sees it.
                if (!EnsureRegistered())
                {
                    // Say so rather than vanish, and show the shot here at least.
                    WeaponsOfMassDestructionPlugin.Log.LogError("[Net] launch RPC is not registered; showing the rocket on this peer only.");
                    Receive(order, 0L);
                    return;
                }

                // The receiver rebuilds the order with LaunchOrder.Read from this package, so
                // Write and Read must keep the same field order.
                ZPackage package = new ZPackage();
                order.Write(package);
                // Target 0 asks the server to route it to everyone, including this peer.
                rpc.InvokeRoutedRPC(0L, LaunchRpc, package);
            }
            catch (Exception e)
            {
                // Any failure while sending is logged and swallowed, and the shot then appears on
                // no peer.
                WeaponsOfMassDestructionPlugin.Log.LogError("[Net] launch not sent: " + e);
            }
        }

        /// <summary>
        /// Registering both handlers when prefabs are registered lets this peer handle orders from
        /// others even if it never sends one itself.
        /// </summary>
        private static void OnWorldStarted()
        {
            EnsureRegistered();
            EnsureSummonRegistered();
        }

        /// <summary>
        /// Make sure the current routed RPC table knows the launch. The table is rebuilt for
        /// every world, so this remembers which instance it registered on and registers again
        /// whenever that instance changes.
        /// </summary>
        private static bool EnsureRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return false;
            if (rpc == _registeredOn) return true;

            try
            {
                rpc.Register<ZPackage>(LaunchRpc, OnLaunch);
                _registeredOn = rpc;
                // The new table belongs to a new world, so the remembered order is forgotten and
                // cannot suppress the first order that arrives there.
                _haveLastOrder = false;
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Net] launch RPC registered for this world.");
                return true;
            }
            catch (ArgumentException)
            {
                // The handler is already in this world's table.
                _registeredOn = rpc;
                // In this branch the repeat state is kept, unlike a fresh registration.
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Net] launch RPC was already in this world's table; keeping the existing handler.");
                return true;
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log.LogError("[Net] launch RPC could not be registered: " + e);
                return false;
            }
        }

        private static void OnLaunch(long sender, ZPackage package)
        {
            try
            {
                if (package == null)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogWarning("[Net] empty launch order from " + sender + " dropped.");
                    return;
                }
                // A package that fails to read throws here and is logged by the catch below, so
                // nothing escapes into the RPC dispatch.
                Receive(LaunchOrder.Read(package), sender);
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log.LogError("[Net] launch order from " + sender + " could not be handled: " + e);
            }
        }

        private static void Receive(LaunchOrder order, long sender)
        {
            // A client never trusts what arrived. An order that is not usable is dropped,
            // and so is a repeat.
            if (!IsUsable(order))
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning(FormattableString.Invariant(
                    $"[Net] launch order from {sender} dropped, not usable: pad={RocketLauncher.Show(order.Pad)} target={RocketLauncher.Show(order.Target)} start={order.StartTime:0.00} hold={order.PadHold:0.00} flight={order.FlightTime:0.00} apex={order.Apex:0.0} blast={order.BlastRadius:0.0} softness={order.Softness:0.00} coastFlame={order.CoastFlame:0.00}"));
                return;
            }

            // Only StartTime, Shooter, Pad and Target are compared, and only the latest order is
            // remembered. So orders A, B, A are all accepted, while A, A drops the second copy.
            if (_haveLastOrder && order.StartTime == _lastOrder.StartTime &&
                order.Shooter == _lastOrder.Shooter && order.Pad == _lastOrder.Pad && order.Target == _lastOrder.Target)
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Net] the same launch order arrived twice from " + sender + "; the second one was dropped.");
                return;
            }
            // The order is recorded before any effect starts. If an effect throws, the order still
            // counts as seen and a resend of it is dropped.
            _lastOrder = order;
            _haveLastOrder = true;

            RocketFlight flight = null;
            // A beam skips RocketFlight, so flight stays null. Blast and BlastShield are started
            // for every shot kind.
            if (order.Shot == OrbitShot.Beam) BeamFx.Begin(order);
            else flight = RocketFlight.Begin(order);
            Blast.Schedule(order);
            BlastShield.Begin(order);

            // With no ZNet, now is NaN and the timings in the log read NaN instead of throwing.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : double.NaN;
            WeaponsOfMassDestructionPlugin.Log.LogInfo(FormattableString.Invariant(
                $"[Net] launch order from {sender}: late={now - order.StartTime:0.00}s impact in {order.ImpactTime - now:0.00}s shown={(order.Shot == OrbitShot.Beam ? "the beam (no rocket)" : flight != null ? "yes" : "no")} inFlight={RocketFlight.InFlight}"));
        }

        /// <summary>Rejects an order a peer cannot use.</summary>
        private static bool IsUsable(LaunchOrder order)
        {
            // Every float must be finite. On top of that: PadHold ≥ 0, FlightTime > 0, BlastRadius
            // > 0, ShieldHalfWidth ≥ 0, Rise in 0 to 20, TrollSize ≥ 0, and Shot in 0 to 3. Any
            // value other than Beam would reach the rocket branch in Receive. Apex, Softness,
            // CoastFlame, Scale, ShieldDepth and Trolls may have any sign. For example, FlightTime
            // 0 or Rise 25 rejects the whole order.
            return IsNumber(order.Pad.x) && IsNumber(order.Pad.y) && IsNumber(order.Pad.z) &&
                   IsNumber(order.Target.x) && IsNumber(order.Target.y) && IsNumber(order.Target.z) &&
                   !double.IsNaN(order.StartTime) && !double.IsInfinity(order.StartTime) &&
                   IsNumber(order.PadHold) && order.PadHold >= 0f &&
                   IsNumber(order.FlightTime) && order.FlightTime > 0f &&
                   IsNumber(order.Apex) &&
                   IsNumber(order.BlastRadius) && order.BlastRadius > 0f &&
                   IsNumber(order.Softness) &&
                   IsNumber(order.CoastFlame) &&
                   IsNumber(order.Scale) &&
                   IsNumber(order.ShieldAt.x) && IsNumber(order.ShieldAt.y) && IsNumber(order.ShieldAt.z) &&
                   IsNumber(order.ShieldHalfWidth) && order.ShieldHalfWidth >= 0f &&
                   IsNumber(order.ShieldDepth) &&
                   IsNumber(order.Trolls) &&
                   // Stacking is optional, so these are only checked when it is in play.
                   (!order.Stack || (IsPoint(order.Spot1) && IsPoint(order.Spot2) && IsPoint(order.Spot3))) &&
                   IsNumber(order.Rise) && order.Rise >= 0f && order.Rise <= 20f &&
                   (int)order.Shot >= 0 && (int)order.Shot <= 3 &&
                   IsNumber(order.TrollSize) && order.TrollSize >= 0f;
        }

        private static bool IsPoint(Vector3 point)
        {
            return IsNumber(point.x) && IsNumber(point.y) && IsNumber(point.z);
        }

        /// <summary>
        /// Rejects NaN and both infinities. Every float bound in the two IsUsable methods is
        /// checked only after this passes.
        /// </summary>
        private static bool IsNumber(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Send one delivery to everyone in the world, this peer included.
        /// </summary>
        public static void SendSummon(SummonOrder order)
        {
            try
            {
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                if (rpc == null || ZNet.instance == null)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogError("[Net] delivery not sent: no world is running.");
                    return;
                }

                // As with launches, a failed registration still shows the delivery here, through
                // ReceiveSummon with sender 0.
                if (!EnsureSummonRegistered())
                {
                    // Show it here alone rather than not at all.
                    WeaponsOfMassDestructionPlugin.Log.LogError("[Net] delivery RPC is not registered; the troll comes on this peer only.");
                    ReceiveSummon(order, 0L);
                    return;
                }

                ZPackage package = new ZPackage();
                order.Write(package);
                // Target 0 asks the server to route it to everyone, including this peer.
                rpc.InvokeRoutedRPC(0L, SummonRpc, package);
            }
            catch (Exception e)
            {
                // A failure here is logged and swallowed, and no peer gets the delivery.
                WeaponsOfMassDestructionPlugin.Log.LogError("[Net] delivery not sent: " + e);
            }
        }

        /// <summary>
        /// Same scheme as EnsureRegistered, but with its own instance and repeat state, so the
        /// launch and delivery handlers each follow their table.
        /// </summary>
        private static bool EnsureSummonRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return false;
            if (rpc == _summonOn) return true;

            try
            {
                rpc.Register<ZPackage>(SummonRpc, OnSummon);
                _summonOn = rpc;
                _haveLastSummon = false;
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Net] delivery RPC registered for this world.");
                return true;
            }
            catch (ArgumentException)
            {
                _summonOn = rpc;
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Net] delivery RPC was already in this world's table; keeping the existing handler.");
                return true;
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log.LogError("[Net] delivery RPC could not be registered: " + e);
                return false;
            }
        }

        private static void OnSummon(long sender, ZPackage package)
        {
            try
            {
                if (package == null)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogWarning("[Net] empty delivery from " + sender + " dropped.");
                    return;
                }
                ReceiveSummon(SummonOrder.Read(package), sender);
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log.LogError("[Net] delivery from " + sender + " could not be handled: " + e);
            }
        }

        private static void ReceiveSummon(SummonOrder order, long sender)
        {
            // A client never trusts what arrived.
            if (!IsUsable(order))
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning(FormattableString.Invariant(
                    $"[Net] delivery from {sender} dropped, not usable: spot={RocketLauncher.Show(order.Spot)} heading={RocketLauncher.Show(order.Heading)} from={order.EntryDistance:0.0}m out {order.EntryHeight:0.0}m up start={order.StartTime:0.00} approach={order.Approach:0.00} turn={order.Turn:0.00} burn={order.Burn:0.00} stand={order.Stand:0.00}"));
                return;
            }

            // Repeats are recognised by StartTime, Summoner and Spot, and only against the most
            // recent delivery accepted.
            if (_haveLastSummon && order.StartTime == _lastSummon.StartTime &&
                order.Summoner == _lastSummon.Summoner && order.Spot == _lastSummon.Spot)
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Net] the same delivery arrived twice from " + sender + "; the second one was dropped.");
                return;
            }
            _lastSummon = order;
            _haveLastSummon = true;

            // Begin may return null. The order is still recorded as the last one, and the log
            // shows taken up=no.
            TrollDelivery delivery = TrollDelivery.Begin(order);
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : double.NaN;
            WeaponsOfMassDestructionPlugin.Log.LogInfo(FormattableString.Invariant(
                $"[Net] delivery from {sender}: he appears in {order.StartTime - now:0.00}s, lands in {order.TouchdownTime - now:0.00}s, taken up={(delivery != null ? "yes" : "no")}"));
        }

        /// <summary>Rejects a request a peer cannot honour.</summary>
        private static bool IsUsable(SummonOrder order)
        {
            // Positions must be finite. Distances must lie in 0 to 5000 m, with EntryHeight above
            // 0. Approach, Turn and Burn must lie above 0 and at most 120 s, while Stand may be 0.
            // So an Approach of 0 or 130 s rejects the delivery, and Scale and Trolls need only be
            // finite.
            return IsNumber(order.Spot.x) && IsNumber(order.Spot.y) && IsNumber(order.Spot.z) &&
                   IsNumber(order.Heading.x) && IsNumber(order.Heading.y) && IsNumber(order.Heading.z) &&
                   IsNumber(order.SummonerAt.x) && IsNumber(order.SummonerAt.y) && IsNumber(order.SummonerAt.z) &&
                   !double.IsNaN(order.StartTime) && !double.IsInfinity(order.StartTime) &&
                   IsNumber(order.EntryDistance) && order.EntryDistance >= 0f && order.EntryDistance <= MostSummonMetres &&
                   IsNumber(order.EntryHeight) && order.EntryHeight > 0f && order.EntryHeight <= MostSummonMetres &&
                   IsNumber(order.Approach) && order.Approach > 0f && order.Approach <= MostSummonSeconds &&
                   IsNumber(order.Turn) && order.Turn > 0f && order.Turn <= MostSummonSeconds &&
                   IsNumber(order.Burn) && order.Burn > 0f && order.Burn <= MostSummonSeconds &&
                   IsNumber(order.Stand) && order.Stand >= 0f && order.Stand <= MostSummonSeconds &&
                   IsNumber(order.Scale) && IsNumber(order.Trolls);
        }
    }
}
