/*
 * Listens for this player's own chat lines through a Harmony postfix on Chat.SendText and, when a
 * line matches the configured phrase, leaves the attempt to a short-lived SummonAsk object.
 * TryBegin gathers facts about the player, the world and, when the rules ask for it, the spot
 * ahead into a SummonFacts. SummonRules then decides and words the answer. On approval it plans a
 * way in that stays clear of sampled ground, fills a SummonOrder and hands it to Net.SendSummon.
 * The wait between summons is a UTC tick count kept in the player's custom data under one key:
 * Remember writes it, SinceLast reads it and ForgetLast removes it. Install must run before any
 * line can be heard.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    // A typed chat phrase asks for a rocket: it is checked, a spot ahead of the player is picked,
    // a way in over the ground is planned and the order goes out to every client.
    public static class Summon
    {
        // A little after it is asked for, so "he answers" and the rocket arriving are different
        // moments.
        private const double StartDelay = 1.2;

        // A spot less than this above the sea counts as over water.
        private const float MinAboveWater = 1f;

        // How far above the ground the way in must stay, on top of half the rocket's length.
        private const float WayInMargin = 5f;

        /// <summary>
        /// Key in Player.m_customData that holds the UTC tick count of the last counted summon,
        /// stored as an invariant-culture integer string.
        /// </summary>
        private const string LastKey = "wmd_summon_last";

        /// <summary>
        /// Keeps Install from patching a second time when it is called again.
        /// </summary>
        private static bool s_installed;
        /// <summary>
        /// Makes the hook's failure warning appear once per session, however many chat lines fail.
        /// </summary>
        private static bool s_warnedHook;

        // Whether the shout hook got into the game, and if not, why.
        public static bool Hears { get; private set; }
        /// <summary>
        /// Stays null while the hook is in. It is set to a short reason when the method is missing
        /// or patching threw, and Status shows it.
        /// </summary>
        public static string? Fault { get; private set; }

        // Called once from the plugin, guarded again here anyway.
        internal static void Install(Harmony harmony)
        {
            if (s_installed) return;
            // Set before the attempt, so a failed patch is not retried on a later call either.
            s_installed = true;
            try
            {
                // Looks the method up by its exact parameter list, so an overload with other
                // parameters is never patched.
                MethodInfo send = typeof(Chat).GetMethod("SendText",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, new Type[] { typeof(Talker.Type), typeof(string) }, null);
                if (send == null)
                {
                    Fault = "Chat.SendText(Talker.Type, string) was not found in this game version";
                }
                else
                {
                    // The postfix is found by name, and Harmony binds its type and text parameters
                    // to the patched method's arguments of the same names.
                    harmony.Patch(send, postfix: new HarmonyMethod(typeof(Summon).GetMethod(
                        nameof(AfterSendText), BindingFlags.Static | BindingFlags.NonPublic)));
                    // Hears turns true only after Patch returned without throwing.
                    Hears = true;
                }
            }
            catch (Exception e)
            {
                Fault = "setting up failed: " + e.GetType().Name + ": " + e.Message;
            }

            if (Hears)
                WeaponsOfMassDestructionPlugin.Log?.LogInfo("[Summon] ready: a shout of the phrase is heard (1 patch: a postfix on Chat.SendText, the one way this player's own chat lines take).");
            else
                WeaponsOfMassDestructionPlugin.Log?.LogError("[Summon] the shout cannot be heard this session: " + Fault +
                    ". The staff still comes from its recipe, wmd_give and wmd_summon.");
        }

        // Runs after every typed line this player sends. A postfix: the line goes out exactly as
        // before, this only notices it.
        private static void AfterSendText(Talker.Type type, string text)
        {
            try
            {
                // A missing phrase setting or a line that does not match ends here quietly, before
                // any game state is read.
                if (Settings.SummonPhrase == null || !SummonRules.Matches(text, Settings.SummonPhrase.Value))
                    return;
                if (Player.m_localPlayer == null) return;
                // Whether the line was a shout is carried along, because it is one of the facts
                // the rules weigh.
                SummonAsk.Leave(type == Talker.Type.Shout);
            }
            catch (Exception e)
            {
                // Every exception is swallowed so the chat line is unaffected, and only the first
                // one is logged.
                if (s_warnedHook) return;
                s_warnedHook = true;
                WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Summon] a chat line could not be listened to (" + e.GetType().Name + ": " + e.Message + "). Said once.");
            }
        }

        // Asks for one. Returns true when the order went out; the message says what happens either way.
        internal static bool TryBegin(Player player, bool shouted, bool skipCooldown, string source, out string message)
        {
            // Default message for the null-player case; each later return sets its own.
            message = "There is no player to answer.";
            try
            {
                if (player == null)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogInfo("[Summon] not answered (" + source + "): no local player.");
                    return false;
                }
                SummonFacts facts = default(SummonFacts);
                // A missing setting counts as enabled.
                facts.Enabled = (Settings.SummonEnabled == null) || Settings.SummonEnabled.Value;
                facts.Shouted = shouted;
                // All three networking singletons must exist; the approval path also reads ZNet's
                // time.
                facts.WorldRunning = ZNet.instance != null && ZNetScene.instance != null && ZRoutedRpc.instance != null;
                // The staff counts as known only when content is ready and ObjectDB has the prefab
                // registered.
                facts.StaffKnown = Content.IsReady && ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab("WMD_RocketStaff") != null;
                facts.CarriesStaff = Carries(player);
                facts.Indoors = player.InInterior();
                long playerId = player.GetPlayerID();
                // These counts are kept in locals so the refusal log prints the same numbers the
                // decision saw.
                int underWay = TrollDelivery.UnderWay(playerId);
                int inFlight = RocketFlight.InFlight;
                int pending = Blast.Pending;
                facts.DeliveryUnderWay = underWay > 0;
                // A blast still to come counts the same as a rocket in flight for this fact.
                facts.RocketInTheAir = inFlight > 0 || pending > 0;
                // NaN when no time is stored or it does not parse; the refusal log prints that as
                // "never".
                facts.SecondsSinceLast = SinceLast(player);
                // Without the setting the cooldown is one minute.
                facts.CooldownMinutes = Settings.SummonCooldown != null ? Settings.SummonCooldown.Value : 1f;
                facts.SkipCooldown = skipCooldown;

                // These defaults stand when the rules need no spot, and the refusal log then says
                // the spot was not looked for.
                Vector3 view = Vector3.forward;
                PadSpot pad = default(PadSpot);
                string biome = "not asked";
                // Targeting runs only when the rules ask for a spot, given the facts gathered so
                // far.
                if (SummonRules.AsksForSpot(facts))
                {
                    view = Targeting.Ahead(player, 1f).Look;
                    pad = Targeting.Pad(player, view);
                    facts.SpotLookedFor = true;
                    facts.SpotClear = pad.Clear;
                    // Water counts when the surface reports water or the point lies less than one
                    // metre above the water level. For example, with water at 30 a point at 30.6
                    // counts and one at 31.2 does not.
                    facts.SpotOverWater = pad.Surface == "water" || pad.Point.y < Targeting.WaterLevel + MinAboveWater;
                    // Without a world generator the biome is 0, which is not Ocean, so SpotInOcean
                    // stays false.
                    Heightmap.Biome biomeHere = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(pad.Point) : (Heightmap.Biome)0;
                    facts.SpotInOcean = biomeHere == Heightmap.Biome.Ocean;
                    biome = biomeHere.ToString();
                }

                SummonDecision decision = SummonRules.Decide(facts);
                message = SummonRules.Message(decision);
                // On refusal the player sees the message, and every fact plus the spot is logged
                // for diagnosis.
                if (!decision.Allowed)
                {
                    Tell(player, message);
                    WeaponsOfMassDestructionPlugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                        "[Summon] not answered ({0}, {1}): enabled={2} shouted={3} staff known={4} carries one={5} " +
                        "indoors={6} deliveries under way={7} rockets in flight={8} blasts to come={9} " +
                        "since last={10} cooldown={11:0.##} min (wait {12:F0} s)",
                        source, SummonRules.Tag(decision.Refusal), facts.Enabled, facts.Shouted, facts.StaffKnown,
                        facts.CarriesStaff, facts.Indoors, underWay, inFlight, pending,
                        double.IsNaN(facts.SecondsSinceLast) ? "never" : facts.SecondsSinceLast.ToString("F0", CultureInfo.InvariantCulture) + " s",
                        facts.CooldownMinutes, decision.WaitSeconds) +
                        (facts.SpotLookedFor
                            ? string.Format(CultureInfo.InvariantCulture, " spot={0} on {1}, {2}, biome {3}, water at {4:F1}",
                                RocketLauncher.Show(pad.Point), pad.Surface, pad.Choice, biome, Targeting.WaterLevel)
                            : " spot=not looked for"));
                    return false;
                }

                // Half the rocket's planned length. The path ends at spot.y plus half, and the
                // ground must stay half plus WayInMargin below it.
                float half = RocketModel.PlannedLength() * 0.5f;
                WayIn wayIn = PlanWayIn(pad.Point, view, half);
                SummonOrder order = new SummonOrder();
                order.Spot = pad.Point;
                order.Heading = wayIn.Heading;
                // The distance and phase times here are the same numbers PlanWayIn checks its
                // LandingPath with. If one set changes, the other must change too, or the checked
                // path is not the one flown.
                order.EntryDistance = 160f;
                order.EntryHeight = wayIn.Height;
                // Start is on ZNet's clock, 1.2 s from now. Touchdown then comes 1.2+3.3+1.8+3.2 =
                // 9.5 s after this call, and the end 1.5 s later, at 11 s.
                order.StartTime = ZNet.instance.GetTimeSeconds() + StartDelay;
                order.Approach = 3.3f;
                order.Turn = 1.8f;
                order.Burn = 3.2f;
                order.Stand = 1.5f;
                order.Summoner = playerId;
                order.SummonerAt = ((Component)player).transform.position;
                Net.SendSummon(order);
                // A call with skipCooldown stores no time, so it neither starts nor resets the
                // wait.
                if (!skipCooldown) Remember(player);

                Tell(player, message);
                // The logged times are offsets from now, the same sums that SummonOrder's
                // TouchdownTime and EndTime make.
                WeaponsOfMassDestructionPlugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                    "[Summon] answered ({0}): spot={1} on {2}, {3}, biome {4}; way in: " +
                    "{5}, heading ({6:F2}, {7:F2}), from {8:F0} m out and {9:F0} m up, ground known at {10} of {11} points; " +
                    "he appears in {12:F1} s, lands in {13:F1} s, is gone in {14:F1} s; player={15}; cooldown {16:0.##} min {17}; deliveries under way={18}",
                    source, RocketLauncher.Show(pad.Point), pad.Surface, pad.Choice, biome,
                    wayIn.How, wayIn.Heading.x, wayIn.Heading.z, order.EntryDistance, order.EntryHeight, wayIn.Known, wayIn.Asked,
                    StartDelay, StartDelay + order.Approach + order.Turn + order.Burn,
                    StartDelay + order.Approach + order.Turn + order.Burn + order.Stand,
                    RocketLauncher.Show(((Component)player).transform.position), facts.CooldownMinutes,
                    skipCooldown ? "not started (console)" : "started", TrollDelivery.UnderWay(playerId)));
                return true;
            }
            catch (Exception e)
            {
                // Any failure during the attempt returns false with this message, and the whole
                // exception goes to the log.
                message = "The Allfather does not answer: something went wrong (see the log).";
                WeaponsOfMassDestructionPlugin.Log.LogError("[Summon] the attempt (" + source + ") failed: " + e);
                return false;
            }
        }

        // Takes the wait before the next summon off again.
        internal static void ForgetLast(Player player)
        {
            try
            {
                // A null player falls back to the local player.
                if (player == null) player = Player.m_localPlayer;
                // Remove returns false when the key is absent, so the line is logged only when a
                // wait really existed.
                if (player != null && player.m_customData != null &&
                    player.m_customData.Remove(LastKey))
                    WeaponsOfMassDestructionPlugin.Log.LogInfo("[Summon] the wait before the next delivery was taken off again: this one left no staff.");
            }
            catch (Exception) { }
        }

        // One line on the summon's settings and state.
        internal static string Status()
        {
            try
            {
                // This default phrase is used only for display when the setting is missing.
                string phrase = Settings.SummonPhrase != null ? Settings.SummonPhrase.Value : "Forgive me Allfather for I have sinned";
                float cooldown = Settings.SummonCooldown != null ? Settings.SummonCooldown.Value : 1f;
                Player player = Player.m_localPlayer;
                string state = player == null ? "no player" :
                    "carries a staff=" + (Carries(player) ? "yes" : "no") +
                    ", wait left=" + SummonRules.CooldownLeft(SinceLast(player), cooldown).ToString("F0", CultureInfo.InvariantCulture) + " s";
                return string.Format(CultureInfo.InvariantCulture, "summon: shout {0}; Enabled={1} Phrase=\"{2}\" (compared as {3}) CooldownMinutes={4:0.##}; deliveries under way={5}; {6}",
                    Hears ? "heard" : "NOT heard (" + Fault + ")",
                    (Settings.SummonEnabled == null) || Settings.SummonEnabled.Value, phrase, SummonRules.Letters(phrase), cooldown,
                    TrollDelivery.UnderWay(0L), state);
            }
            catch (Exception e)
            {
                return "summon: could not be described (" + e.GetType().Name + ": " + e.Message + ")";
            }
        }

        /// <summary>
        /// True when any inventory item's drop prefab is named WMD_RocketStaff; null items and null
        /// prefabs are skipped.
        /// </summary>
        private static bool Carries(Player player)
        {
            Inventory? inventory = player.GetInventory();
            if (inventory == null) return false;
            var items = inventory.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item != null && item.m_dropPrefab != null && ((UnityEngine.Object)item.m_dropPrefab).name == "WMD_RocketStaff")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Seconds from the stored tick count to now, both in UTC. For example, a value stored 90 s
        /// ago gives 90. With no custom data, no key or unparsable text the result is NaN.
        /// </summary>
        private static double SinceLast(Player player)
        {
            string last;
            long ticks;
            if (player.m_customData != null && player.m_customData.TryGetValue(LastKey, out last) &&
                long.TryParse(last, NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks))
                return (DateTime.UtcNow.Ticks - ticks) / (double)TimeSpan.TicksPerSecond;
            return double.NaN;
        }

        /// <summary>
        /// Without custom data nothing is stored, so SinceLast keeps reporting NaN.
        /// </summary>
        private static void Remember(Player player)
        {
            if (player.m_customData != null)
                player.m_customData[LastKey] = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
        }

        // Tries each entry height and each bearing in turn and takes the first way in whose line
        // stays clear of the ground; the first one tried, raised, when none does.
        private static WayIn PlanWayIn(Vector3 spot, Vector3 look, float half)
        {
            WayIn wayIn = default(WayIn);
            // The heading points from the entry toward the spot. With bearing 0, the entry lies
            // 160 m further along the horizontal look, ahead of the player.
            Vector3 back = new Vector3(-look.x, 0f, -look.z);
            // A look straight up or down has no horizontal part, so Vector3.back is used instead.
            back = back.sqrMagnitude > 1e-06f ? back.normalized : Vector3.back;
            // side is back turned a quarter about the vertical. For example, back (0,0,-1) gives
            // side (-1,0,0).
            Vector3 side = new Vector3(back.z, 0f, -back.x);
            for (int h = 0; h < EntryHeights.Length; h++)
            {
                // One path per entry height, with the same distance and phase times TryBegin puts
                // into the order.
                LandingPath path = new LandingPath(160f, EntryHeights[h], spot.y + half, 3.3f, 1.8f, 3.2f, 1.5f);
                for (int i = 0; i < Bearings.Length; i++)
                {
                    float angle = Bearings[i] * Mathf.Deg2Rad;
                    // For 35 degrees the heading is 0.82 of back plus 0.57 of side; for 180 it is
                    // the reverse of back.
                    Vector3 heading = back * Mathf.Cos(angle) + side * Mathf.Sin(angle);
                    int known;
                    // Ground is sampled along the straight line from the entry point, 160 m back
                    // along the heading, to the spot.
                    float[] ground = Targeting.GroundSamples(spot - heading * 160f, spot, out known);
                    // The very first try is kept as the fallback, but with the last and highest
                    // entry height.
                    if (h == 0 && i == 0)
                    {
                        wayIn.Heading = heading;
                        wayIn.Height = EntryHeights[EntryHeights.Length - 1];
                        wayIn.Known = known;
                        wayIn.Asked = ground.Length;
                    }
                    // The path must keep half the rocket's length plus WayInMargin above every
                    // sample, measured from the spot's height.
                    if (path.Clears(ground, spot.y, half + WayInMargin))
                    {
                        wayIn.Heading = heading;
                        wayIn.Height = EntryHeights[h];
                        wayIn.Known = known;
                        wayIn.Asked = ground.Length;
                        wayIn.How = "from the sky " + FromWhere(Bearings[i]) + (h > 0 ? ", from higher up" : "") +
                            (h == 0 && i == 0 ? "" : " (the ground stood in the way of the ways tried before it)");
                        return wayIn;
                    }
                }
            }
            // Reached only when every height and bearing failed; Heading, Height and the counts
            // are the fallback stored on the first try.
            wayIn.How = "from the sky straight ahead and from higher up, NO WAY IN CLEARS THE GROUND (he may pass through a hill)";
            return wayIn;
        }

        private static string FromWhere(float bearing)
        {
            // Within half a degree counts as straight ahead, and beyond 179.5 as behind. Any other
            // bearing is named by its size and side, so -35 reads "35 deg to the left".
            if (Mathf.Abs(bearing) < 0.5f) return "straight ahead";
            if (Mathf.Abs(bearing) > 179.5f) return "behind the summoner";
            return Ls($"{Mathf.Abs(bearing):0} deg to the {(bearing > 0f ? "right" : "left")} of straight ahead");
        }

        private static void Tell(Player player, string text)
        {
            try { player.Message(MessageHud.MessageType.Center, text); }
            catch (Exception e) { WeaponsOfMassDestructionPlugin.Log.LogWarning("[Summon] could not show the message \"" + text + "\": " + e.Message); }
        }

        /// <summary>
        /// Invariant culture keeps the log text the same whatever the machine's locale.
        /// </summary>
        private static string Ls(FormattableString text)
        {
            return text.ToString(CultureInfo.InvariantCulture);
        }

        // Bearings in degrees from straight ahead, tried in this order.
        private static readonly float[] Bearings = new float[] { 0f, 35f, -35f, 70f, -70f, 180f };
        /// <summary>
        /// Entry heights in metres, tried lowest first; the last one is also the fallback height.
        /// </summary>
        private static readonly float[] EntryHeights = new float[] { 130f, 220f };

        /// <summary>
        /// Result of PlanWayIn; it fills the order's heading and height and the answered log line.
        /// </summary>
        private struct WayIn
        {
            public Vector3 Heading;
            public float Height;
            public string How;
            public int Known;     // points whose ground was really known
            /// <summary>
            /// How many ground samples were asked for along the line.
            /// </summary>
            public int Asked;
        }
    }

    // Runs the summon one frame later, off the chat call's path.
    internal sealed class SummonAsk : MonoBehaviour
    {
        private bool m_shouted;
        internal static void Leave(bool shouted)
        {
            // The flag is set just after AddComponent, which is still in time because Unity calls
            // Start later, not inside AddComponent.
            new GameObject("WMD_SummonAsk").AddComponent<SummonAsk>().m_shouted = shouted;
        }
        private void Start()
        {
            // finally destroys the object whether TryBegin returns or throws. The out message is
            // dropped because TryBegin already shows it on screen when it refuses or answers.
            try { string _; Summon.TryBegin(Player.m_localPlayer, m_shouted, false, m_shouted ? "shout" : "said, not shouted", out _); }
            finally { Destroy(gameObject); }
        }
    }
}
