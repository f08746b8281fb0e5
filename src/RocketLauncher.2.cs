namespace WeaponsOfMassDestruction
{
    using System;
    using BepInEx;
    using Jotunn.Managers;
    using Jotunn.Utils;
    using UnityEngine;

    /// <summary>
    /// Every peer must run this plugin at the same patch version, since all of them decode the same
    /// launch and delivery packets and work the blast out from the same numbers.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class WeaponsOfMassDestructionPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.bellarex.trollnuke";
        public const string PluginName = "Troll Nuke";
        public const string PluginVersion = "0.6.6";

        public static BepInEx.Logging.ManualLogSource? Log { get; private set; }

        private void Awake()
        {
            Log = Logger;
            // Settings must be bound before anything that reads a setting, so this line stays
            // first after the log.
            Settings.Bind(Config);   // before anything that reads a setting
            Content.AddLocalization();
            // Content registration waits for the game's own prefabs to exist, and OnDestroy
            // unhooks the same handler.
            PrefabManager.OnVanillaPrefabsAvailable += Content.Register;
            Net.Register();
            Commands.Register();

            // One Harmony instance under the plugin's GUID carries all three sets of patches.
            var harmony = new HarmonyLib.Harmony(PluginGUID);
            FarZones.Install(harmony);
            DeepGround.Install(harmony);
            Summon.Install(harmony);

            string game = global::Version.GetVersionString();
            Log.LogInfo($"Troll Nuke {PluginVersion} loaded. Game {game}; Unity {Application.unityVersion}.");
        }

        private void OnDestroy() => PrefabManager.OnVanillaPrefabsAvailable -= Content.Register;
    }

    // The two things that cross the wire: the launch and the troll's delivery.

    public static class Net
    {
        private const string LaunchRpc = "WMD_Launch";

        private static ZRoutedRpc? _registeredOn;   // the table this build's handler is in (see EnsureRegistered)
        /// <summary>
        /// Remembers the last accepted launch so a second arrival of the same order is dropped; it
        /// is cleared whenever a new world's route table is registered.
        /// </summary>
        private static LaunchOrder _lastOrder;
        private static bool _haveLastOrder;

        // The most a delivery may ask for: seconds on any of its times, metres on where he appears.
        private const float MostSummonSeconds = 120f;
        /// <summary>
        /// These ceilings bound a delivery from another peer, so a huge time or distance cannot
        /// keep a troll alive or moving for an unbounded spell.
        /// </summary>
        private const float MostSummonMetres = 5000f;

        // The second order—the troll coming down—and its own handler and memory.
        private const string SummonRpc = "WMD_Summon";
        private static ZRoutedRpc? _summonOn;
        private static SummonOrder _lastSummon;
        private static bool _haveLastSummon;

        public static void Register()
        {
            // Removing before adding keeps the handler from being attached twice if Register is
            // called more than once.
            PrefabManager.OnPrefabsRegistered -= OnWorldStarted;
            PrefabManager.OnPrefabsRegistered += OnWorldStarted;
        }

        public static void SendLaunch(LaunchOrder order)
        {
            try
            {
                ZRoutedRpc? router = ZRoutedRpc.instance;
                if (router is null || ZNet.instance == null)
                {
                    WeaponsOfMassDestructionPlugin.Log!.LogError("[Net] launch not sent: no world is running.");
                    return;
                }
                if (!EnsureRegistered())
                {
                    // The whole argument of this mod is that every player sees the rocket, but the
                    // alternative is showing nobody anything: show the pilot his own.
                    WeaponsOfMassDestructionPlugin.Log!.LogError(
                        "[Net] launch RPC is not registered; showing the rocket on this peer only.");
                    // Sender 0 marks a launch this peer gave to itself, and it still passes
                    // through the same checks and duplicate filter as a received one.
                    Receive(order, 0L);
                    return;
                }
                var package = new ZPackage();
                order.Write(package);
                // 0 = everyone, server included.
                router.InvokeRoutedRPC(ZRoutedRpc.Everybody, LaunchRpc, package);
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log!.LogError($"[Net] launch not sent: {e}");
            }
        }

        // The world has its routes now: hook in then, rather than trust Awake's timing.
        private static void OnWorldStarted()
        {
            EnsureRegistered();
            EnsureSummonRegistered();
        }

        // A world's route table belongs to the world that built it, so the handler is registered
        // against each new table rather than once per plugin lifetime.
        private static bool EnsureRegistered()
        {
            var router = ZRoutedRpc.instance;
            if (router is null)
            {
                // No world route to register against: don't claim success.
                return false;
            }
            // A new world brings a new ZRoutedRpc instance, so a reference mismatch means the
            // handler must be registered again.
            if (ReferenceEquals(router, _registeredOn)) return true;   // already in this world

            try
            {
                router.Register<ZPackage>(LaunchRpc, OnLaunch);
                _registeredOn = router;
                // Without this reset, a launch in the new world whose fields matched the last
                // order of the old world would be dropped as a repeat.
                _haveLastOrder = false;   // a new world knows no order, so it must accept the first it gets
                WeaponsOfMassDestructionPlugin.Log!.LogInfo("[Net] launch RPC registered for this world.");
                return true;
            }
            catch (ArgumentException)
            {
                // Registered in this world by someone first (ZRoutedRpc.Register throws rather than
                // replaces): the handler is there, which is what matters.
                _registeredOn = router;
                WeaponsOfMassDestructionPlugin.Log!.LogWarning(
                    "[Net] launch RPC was already in this world's table; keeping the existing handler.");
                return true;
            }
            catch (Exception e)
            {
                // A handler CANNOT be put into this world—the setup problem SendLaunch falls back
                // on. (A launch that arrives but fails HERE is the opposite case and takes the
                // opposite fallback: see OnLaunch.)
                WeaponsOfMassDestructionPlugin.Log!.LogError($"[Net] launch RPC could not be registered: {e}");
                return false;
            }
        }

        // Whatever comes off the wire, this must not throw.
        private static void OnLaunch(long sender, ZPackage package)
        {
            try
            {
                // Every exit from this handler is logged and returns, so a bad packet costs one
                // log line and never reaches the RPC loop as an exception.
                if (package is null)
                {
                    WeaponsOfMassDestructionPlugin.Log!.LogWarning($"[Net] empty launch order from {sender} dropped.");
                    return;
                }
                Receive(LaunchOrder.Read(package), sender);
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log!.LogError($"[Net] launch order from {sender} could not be handled: {e}");
            }
        }

        /// <summary>
        /// Both the networked path and the local fallback in SendLaunch come through here, so
        /// validation and duplicate filtering apply to both alike.
        /// </summary>
        private static void Receive(LaunchOrder order, long sender)
        {
            // Refuse what cannot be trusted before it can spend anything. Note this also defuses a
            // malicious or simply broken client, whose BlastRadius or FlightTime of 0 would otherwise
            // divide by zero inside every other player's game.
            if (!IsUsable(order))
            {
                WeaponsOfMassDestructionPlugin.Log!.LogWarning(FormattableString.Invariant(
                    $"[Net] launch order from {sender} dropped, not usable: pad={RocketLauncher.Show(order.Pad)} target={RocketLauncher.Show(order.Target)} start={order.StartTime:0.00} hold={order.PadHold:0.00} flight={order.FlightTime:0.00} apex={order.Apex:0.0} blast={order.BlastRadius:0.0} softness={order.Softness:0.00} coastFlame={order.CoastFlame:0.00}"));
                return;
            }

            // Once, per arrival. The same order can arrive twice in quick succession and show as
            // two rockets; comparing its start time, shooter, pad and target together drops only
            // what is the same launch seen twice.
            if (_haveLastOrder
                && order.StartTime == _lastOrder.StartTime
                && order.Shooter == _lastOrder.Shooter
                && order.Pad == _lastOrder.Pad
                && order.Target == _lastOrder.Target)
            {
                WeaponsOfMassDestructionPlugin.Log!.LogWarning(
                    $"[Net] the same launch order arrived twice from {sender}; the second one was dropped.");
                return;
            }
            // Only the latest order is remembered, so a repeat is caught only when it comes
            // straight after its first copy with no other launch between them.
            _lastOrder = order;
            _haveLastOrder = true;

            // The flight and the blast are started from the same order on every peer, so both use
            // the shared StartTime and not this peer's arrival time.
            var flight = RocketFlight.Begin(order);
            Blast.Schedule(order);

            // If no ZNet exists here, now is NaN and the timing figures in the log read NaN, but
            // nothing else depends on them.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : double.NaN;
            WeaponsOfMassDestructionPlugin.Log!.LogInfo(FormattableString.Invariant(
                $"[Net] launch order from {sender}: late={now - order.StartTime:0.00}s impact in {order.ImpactTime - now:0.00}s shown={(flight != null ? "yes" : "no")} inFlight={RocketFlight.InFlight}"));
        }

        /// <summary>
        /// Every float must be finite. PadHold may be zero, but FlightTime and BlastRadius must be
        /// positive, because later steps divide by them.
        /// </summary>
        private static bool IsUsable(LaunchOrder order) =>
            IsNumber(order.Pad.x) && IsNumber(order.Pad.y) && IsNumber(order.Pad.z)
            && IsNumber(order.Target.x) && IsNumber(order.Target.y) && IsNumber(order.Target.z)
            && !double.IsNaN(order.StartTime) && !double.IsInfinity(order.StartTime)
            && IsNumber(order.PadHold) && order.PadHold >= 0f
            && IsNumber(order.FlightTime) && order.FlightTime > 0f
            && IsNumber(order.Apex)
            && IsNumber(order.BlastRadius) && order.BlastRadius > 0f
            && IsNumber(order.Softness)
            && IsNumber(order.CoastFlame);

        /// <summary>
        /// float.IsInfinity covers both signs, so this accepts every finite value, negatives
        /// included.
        /// </summary>
        private static bool IsNumber(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        // ------------------------------------------------------------------
        // The troll arriving. The same shapes as the launch above—send everywhere, receive once,
        // refuse what cannot be trusted—over the second RPC, with its own handler and memory.
        // ------------------------------------------------------------------

        // Sent to every peer, server included.
        public static void SendSummon(SummonOrder order)
        {
            try
            {
                var router = ZRoutedRpc.instance;
                if (router is null || ZNet.instance == null)
                {
                    WeaponsOfMassDestructionPlugin.Log!.LogError("[Net] delivery not sent: no world is running.");
                    return;
                }
                if (!EnsureSummonRegistered())
                {
                    // Better the troll on this peer than on none.
                    WeaponsOfMassDestructionPlugin.Log!.LogError(
                        "[Net] delivery RPC is not registered; the troll comes on this peer only.");
                    ReceiveSummon(order, 0L);
                    return;
                }
                var package = new ZPackage();
                order.Write(package);
                router.InvokeRoutedRPC(ZRoutedRpc.Everybody, SummonRpc, package);
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log!.LogError($"[Net] delivery not sent: {e}");
            }
        }

        // Registering against the world's own table, exactly as the launch handler does: that
        // table is built with the world, so this is safe whenever it happens and a no-op later.
        private static bool EnsureSummonRegistered()
        {
            var router = ZRoutedRpc.instance;
            if (router is null) return false;
            if (ReferenceEquals(router, _summonOn)) return true;   // already in this world

            try
            {
                router.Register<ZPackage>(SummonRpc, OnSummon);
                _summonOn = router;
                // A new world starts with no remembered delivery, for the same reason as the
                // launch memory above.
                _haveLastSummon = false;
                WeaponsOfMassDestructionPlugin.Log!.LogInfo("[Net] delivery RPC registered for this world.");
                return true;
            }
            catch (ArgumentException)
            {
                _summonOn = router;
                WeaponsOfMassDestructionPlugin.Log!.LogWarning(
                    "[Net] delivery RPC was already in this world's table; keeping the existing handler.");
                return true;
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log!.LogError($"[Net] delivery RPC could not be registered: {e}");
                return false;
            }
        }

        private static void OnSummon(long sender, ZPackage package)
        {
            try
            {
                if (package is null)
                {
                    WeaponsOfMassDestructionPlugin.Log!.LogWarning($"[Net] empty delivery from {sender} dropped.");
                    return;
                }
                ReceiveSummon(SummonOrder.Read(package), sender);
            }
            catch (Exception e)
            {
                // Never throws: whatever comes off the wire.
                WeaponsOfMassDestructionPlugin.Log!.LogError($"[Net] delivery from {sender} could not be handled: {e}");
            }
        }

        /// <summary>
        /// Like Receive, both the RPC path and the local fallback with sender 0 are validated and
        /// filtered here.
        /// </summary>
        private static void ReceiveSummon(SummonOrder order, long sender)
        {
            // Refuse what cannot be trusted before it can spend anything.
            if (!IsUsable(order))
            {
                WeaponsOfMassDestructionPlugin.Log!.LogWarning(FormattableString.Invariant(
                    $"[Net] delivery from {sender} dropped, not usable: spot={RocketLauncher.Show(order.Spot)} heading={RocketLauncher.Show(order.Heading)} from={order.EntryDistance:0.0}m out {order.EntryHeight:0.0}m up start={order.StartTime:0.00} approach={order.Approach:0.00} turn={order.Turn:0.00} burn={order.Burn:0.00} stand={order.Stand:0.00}"));
                return;
            }

            // Once, per arrival—the same delivery can arrive twice in quick succession and put two
            // trolls on the same spot. Only what shares a start time AND a summoner AND a spot is
            // dropped.
            if (_haveLastSummon
                && order.StartTime == _lastSummon.StartTime
                && order.Summoner == _lastSummon.Summoner
                && order.Spot == _lastSummon.Spot)
            {
                WeaponsOfMassDestructionPlugin.Log!.LogWarning(
                    $"[Net] the same delivery arrived twice from {sender}; the second one was dropped.");
                return;
            }
            _lastSummon = order;
            _haveLastSummon = true;

            // TrollDelivery.Begin may return null; the log records that as "taken up=no".
            var delivery = TrollDelivery.Begin(order);

            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : double.NaN;
            WeaponsOfMassDestructionPlugin.Log!.LogInfo(FormattableString.Invariant(
                $"[Net] delivery from {sender}: he appears in {order.StartTime - now:0.00}s, lands in {order.TouchdownTime - now:0.00}s, taken up={(delivery != null ? "yes" : "no")}"));
        }

        // Every number must be finite and inside the ceilings above.
        private static bool IsUsable(SummonOrder order) =>
            IsNumber(order.Spot.x) && IsNumber(order.Spot.y) && IsNumber(order.Spot.z)
            && IsNumber(order.Heading.x) && IsNumber(order.Heading.y) && IsNumber(order.Heading.z)
            && IsNumber(order.SummonerAt.x) && IsNumber(order.SummonerAt.y) && IsNumber(order.SummonerAt.z)
            && !double.IsNaN(order.StartTime) && !double.IsInfinity(order.StartTime)
            && IsNumber(order.EntryDistance) && order.EntryDistance >= 0f && order.EntryDistance <= MostSummonMetres
            && IsNumber(order.EntryHeight) && order.EntryHeight > 0f && order.EntryHeight <= MostSummonMetres
            && IsNumber(order.Approach) && order.Approach > 0f && order.Approach <= MostSummonSeconds
            && IsNumber(order.Turn) && order.Turn > 0f && order.Turn <= MostSummonSeconds
            && IsNumber(order.Burn) && order.Burn > 0f && order.Burn <= MostSummonSeconds
            && IsNumber(order.Stand) && order.Stand >= 0f && order.Stand <= MostSummonSeconds;
    }
}
