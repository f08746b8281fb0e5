/*
 * Turns a line of chat, or a console request, into a summon order sent over the network. The chat
 * postfix matches the line against the configured phrases, then leaves a SummonAsk object whose
 * Start calls TryBegin, or the submarine's or titan's own, outside the chat call. TryBegin gathers
 * every fact into a SummonFacts and lets SummonRules decide. It looks for a landing spot only when
 * the rules ask, plans a way in that clears the ground, and sends a SummonOrder. Its cooldown is
 * kept as UTC ticks in the player's custom data under one key, which TryBegin, ForgetLast and
 * Status all read or change.
 */
using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// Speaking the troll down. The player says the configured phrase in chat and the
    /// troll comes for them; the console command <c>wmd_summon</c> asks through the same
    /// <see cref="TryBegin(Player, bool, bool, string, out string)"/>, with the same
    /// cooldown and the same refusals.
    ///
    /// <para>
    /// The chat reading is one postfix on <c>Chat.SendText(Talker.Type, string)</c>, which
    /// only the local player's own lines pass through. A line of type <c>Shout</c> counts
    /// as shouted; every other type counts as said.
    /// </para>
    /// </summary>
    public static class Summon
    {
        /// <summary>
        /// Seconds between the order and his appearance: added to the server time for StartTime and
        /// counted in the logged landing and leaving times.
        /// </summary>
        const double StartDelay = 1.2;
        // A spot less than this above the water level counts as over water.
        const float MinAboveWater = 1f;
        // Headroom the way in keeps above the ground, on top of half the rocket's length.
        const float WayInMargin = 5f;
        // Straight ahead, then a little either side: the way in is looked for, not assumed.
        static readonly float[] Bearings = { 0f, 35f, -35f, 70f, -70f, 180f };
        // The ordinary entry height, then a higher one when the ground is in the way.
        static readonly float[] EntryHeights = { 130f, 220f };
        /// <summary>
        /// Set before the attempt, so a failed install is not tried again this session.
        /// </summary>
        static bool s_installed;
        /// <summary>
        /// Keeps the chat-hook warning to one per session, however many lines fail.
        /// </summary>
        static bool s_warnedHook;

        /// <summary>
        /// Key in the player's m_customData under which the UTC ticks of the last answered summon
        /// are kept as an invariant integer string. Remember writes it, SinceLast reads it,
        /// ForgetLast removes it.
        /// </summary>
        const string LastKey = "wmd_summon_last";

        /// <summary>Whether the shout can be heard. Read by Status().</summary>
        public static bool Hears { get; private set; }

        /// <summary>
        /// Why the shout cannot be heard. It stays null while Hears is true, and it is shown by
        /// Status and by the install log.
        /// </summary>
        public static string Fault { get; private set; }

        /// <summary>
        /// Installs the chat reading, once. If the game's <c>SendText(Talker.Type, string)</c>
        /// cannot be found the mod still loads and says why in the log; the console
        /// commands are unaffected.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            // Only the first call patches. Later calls return even if the first one failed.
            if (s_installed) return;
            s_installed = true;
            try
            {
                // Asks for an instance method, public or not, with exactly these parameter types.
                // A different signature gives null rather than an exception.
                var original = typeof(Chat).GetMethod("SendText",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new Type[] { typeof(Talker.Type), typeof(string) }, null);
                if (original == null)
                {
                    Fault = "Chat.SendText(Talker.Type, string) was not found in this game version";
                }
                else
                {
                    // Harmony fills the postfix's parameters from the patched method's arguments
                    // by name, so renaming type or text in AfterSendText can stop them binding.
                    harmony.Patch(original, postfix: new HarmonyMethod(typeof(Summon).GetMethod(
                        "AfterSendText", BindingFlags.Static | BindingFlags.NonPublic)));
                    // Set only once Patch has returned without throwing, so Hears means the
                    // postfix is really in place.
                    Hears = true;
                }
            }
            catch (Exception e)
            {
                // Any failure while looking up or patching lands here. Hears stays false, so the
                // error branch below is logged.
                Fault = "setting up failed: " + e.GetType().Name + ": " + e.Message;
            }

            if (Hears)
            {
                WeaponsOfMassDestructionPlugin.Log?.LogInfo("[Summon] ready: a shout of the phrase is" +
                    " heard (1 patch: a postfix on Chat.SendText, the one way this player's own chat" +
                    " lines take).");
            }
            else
            {
                WeaponsOfMassDestructionPlugin.Log?.LogError("[Summon] the shout cannot be heard this" +
                    " session: " + Fault + ". The staff still comes from its recipe, wmd_give and wmd_summon.");
            }
        }

        /// <summary>
        /// Runs after each line the local player sends. Every exception is swallowed, so a fault
        /// here never breaks the chat itself.
        /// </summary>
        private static void AfterSendText(Talker.Type type, string text)
        {
            try
            {
                // The settings are not bound yet, so no phrase can be compared.
                if (Settings.SummonPhrase == null) return;
                var phrase = Settings.SummonPhrase.Value;
                var big = Settings.BigPhrase?.Value;
                // A kind's enabled setting that is still null counts as on, the same as an unset
                // SummonEnabled in TryBegin.
                var kind = SummonRules.Asked(text, phrase, big,
                    Settings.BigEnabled == null || Settings.BigEnabled.Value,
                    Settings.SubPhrase?.Value, Settings.SubEnabled == null || Settings.SubEnabled.Value,
                    Settings.TitanPhrase?.Value, Settings.TitanEnabled == null || Settings.TitanEnabled.Value);
                if (kind == SummonKind.None || Player.m_localPlayer == null) return;
                // Defers the request to a component's Start, so TryBegin runs outside the chat
                // call. Shout is the only type that counts as shouted.
                SummonAsk.Leave(type == Talker.Type.Shout, kind);
            }
            catch (Exception e)
            {
                if (!s_warnedHook)
                {
                    s_warnedHook = true;
                    WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Summon] a chat line could not be" +
                        " listened to (" + e.GetType().Name + ": " + e.Message + "). Said once.");
                }
            }
        }

        /// <summary>
        /// Asks the troll to come for this player with the ordinary staff. Every refusal is
        /// shown to the player and logged with the reason.
        /// </summary>
        internal static bool TryBegin(Player player, bool shouted, bool skipCooldown, string source,
                                       out string message)
        {
            // The ordinary staff: big is false.
            return TryBegin(player, shouted, skipCooldown, source, false, out message);
        }

        /// <summary>
        /// Asks for the ordinary staff, or for the bigger one. For the bigger one the spot
        /// is looked for with the stack's own length and the flight is wider and slower.
        /// </summary>
        internal static bool TryBegin(Player player, bool shouted, bool skipCooldown, string source,
                                       bool big, out string message)
        {
            // Preset so the out parameter already holds a reason if the player is null.
            message = "There is no player to answer.";
            try
            {
                if (player == null)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogInfo(
                        "[Summon] not answered (" + source + "): no local player.");
                    return false;
                }

                // Decide receives only these facts, so anything that should refuse a summon has to
                // be recorded here first.
                var facts = new SummonFacts();
                // An unbound setting counts as enabled.
                facts.Enabled = Settings.SummonEnabled == null || Settings.SummonEnabled.Value;
                facts.Shouted = shouted;
                facts.WorldRunning = ZNet.instance != null && ZNetScene.instance != null
                                     && ZRoutedRpc.instance != null;
                // The staff counts as known only when its content is registered and ObjectDB can
                // produce its prefab.
                facts.StaffKnown = (big ? Content.BigReady : Content.IsReady)
                                   && ObjectDB.instance != null
                                   && ObjectDB.instance.GetItemPrefab(Content.NameOf(big)) != null;
                facts.CarriesStaff = Carries(player, big);
                // The bigger stack is planned with its own length.
                float plannedLength = big ? RocketModel.PlannedStackLength() : RocketModel.PlannedLength();
                if (big) source = source + ", the stack of four";
                facts.Indoors = player.InInterior();
                long callerId = player.GetPlayerID();
                int underWay = TrollDelivery.UnderWay(callerId);
                int inFlight = RocketFlight.InFlight;
                int pending = Blast.Pending;
                facts.DeliveryUnderWay = underWay > 0;
                facts.RocketInTheAir = inFlight > 0 || pending > 0;
                // NaN when there is no record yet, and the rules decide what that means.
                facts.SecondsSinceLast = SinceLast(player);
                // Falls back to one minute if the setting is not bound.
                facts.CooldownMinutes = Settings.SummonCooldown != null ? Settings.SummonCooldown.Value : 1f;
                facts.SkipCooldown = skipCooldown;

                var spot = default(PadSpot);
                Vector3 look = Vector3.forward;
                string biomeWas = "not asked";
                // The spot is searched for only when the rules still need it, so the earlier
                // refusals cost no search.
                if (SummonRules.AsksForSpot(facts))
                {
                    look = Targeting.Ahead(player, Settings.SpawnDistance.Value).Look;
                    spot = big
                        ? Targeting.Pad(player, look, TrollStackRules.Wider(Settings.SpawnDistance.Value), plannedLength)
                        : Targeting.Pad(player, look);
                    facts.SpotLookedFor = true;
                    facts.SpotClear = spot.Clear;
                    // Over water if the surface is reported as water or the point lies less than 1
                    // m above the water level. For example, with water at 30 a point at 30.6 is
                    // below 31, so it counts as over water.
                    facts.SpotOverWater = spot.Surface == "water" || spot.Point.y < Targeting.WaterLevel + MinAboveWater;
                    // Without a world generator the biome keeps its default value, and the log
                    // shows that value.
                    var biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(spot.Point) : default;
                    facts.SpotInOcean = biome == Heightmap.Biome.Ocean;
                    biomeWas = biome.ToString();
                }

                // Message gives the text for both outcomes, so the same text is shown on a refusal
                // and on success.
                var decision = SummonRules.Decide(facts);
                message = SummonRules.Message(decision);
                // A refusal is shown to the player and logged with every fact that went into the
                // decision.
                if (!decision.Allowed)
                {
                    Tell(player, message);
                    WeaponsOfMassDestructionPlugin.Log.LogInfo(
                        "[Summon] not answered (" + source + ", " + SummonRules.Tag(decision.Refusal)
                        + "): enabled=" + facts.Enabled + " shouted=" + shouted + " staff known=" + facts.StaffKnown
                        + " carries one=" + facts.CarriesStaff + " indoors=" + facts.Indoors
                        + " deliveries under way=" + underWay + " rockets in flight=" + inFlight
                        + " blasts to come=" + pending + " since last="
                        + (double.IsNaN(facts.SecondsSinceLast) ? "never" : facts.SecondsSinceLast.ToString("F0", CultureInfo.InvariantCulture) + " s")
                        + " cooldown=" + facts.CooldownMinutes.ToString("0.##", CultureInfo.InvariantCulture)
                        + " min (wait " + decision.WaitSeconds.ToString("F0", CultureInfo.InvariantCulture) + " s)"
                        + (facts.SpotLookedFor
                           ? " spot=" + RocketLauncher.Show(spot.Point) + " on " + spot.Surface + ", " + spot.Choice
                             + ", biome " + biomeWas + ", water at " + Targeting.WaterLevel.ToString("F1", CultureInfo.InvariantCulture)
                           : " spot=not looked for"));
                    return false;
                }

                // Both delays and both heights are stretched for the bigger stack.
                float half = plannedLength * 0.5f;
                // half lifts the landing height to spot.y + half, so the path is checked for his
                // middle rather than his base.
                var way = PlanWayIn(spot.Point, look, half, big);

                var order = new SummonOrder();
                order.Spot = spot.Point;
                order.Heading = way.Heading;
                // The entry distance and the four timings are the same values PlanWayIn planned
                // with, so the flown path matches the one checked against the ground.
                order.EntryDistance = Wider(160f, big);
                order.EntryHeight = way.Height;
                // Server clock time. For the ordinary staff he lands 1.2 + 3.3 + 1.8 + 3.2 = 9.5 s
                // after the order and is gone 1.5 s later, at 11.0 s.
                order.StartTime = ZNet.instance.GetTimeSeconds() + StartDelay;
                order.Approach = Slower(3.3f, big);
                order.Turn = Slower(1.8f, big);
                order.Burn = Slower(3.2f, big);
                order.Stand = Slower(1.5f, big);
                order.Summoner = callerId;
                order.SummonerAt = player.transform.position;
                order.Scale = 1f;
                // Four trolls for the bigger stack, one otherwise.
                order.Trolls = big ? 4f : 1f;

                Net.SendSummon(order);
                // The cooldown starts only after the order has been sent, and never for requests
                // that skip it, such as the console's.
                if (!skipCooldown) Remember(player);
                Tell(player, message);
                WeaponsOfMassDestructionPlugin.Log.LogInfo(
                    "[Summon] answered (" + source + "): spot=" + RocketLauncher.Show(spot.Point) + " on "
                    + spot.Surface + ", " + spot.Choice + ", biome " + biomeWas + "; way in: " + way.How
                    + ", heading (" + way.Heading.x.ToString("F2", CultureInfo.InvariantCulture)
                    + ", " + way.Heading.z.ToString("F2", CultureInfo.InvariantCulture)
                    + "), from " + order.EntryDistance.ToString("F0", CultureInfo.InvariantCulture) + " m out and "
                    + order.EntryHeight.ToString("F0", CultureInfo.InvariantCulture) + " m up, ground known at "
                    + way.Known + " of " + way.Asked + " points; he appears in "
                    + StartDelay.ToString("F1", CultureInfo.InvariantCulture) + " s, lands in "
                    + (StartDelay + order.Approach + order.Turn + order.Burn).ToString("F1", CultureInfo.InvariantCulture) + " s, is gone in "
                    + (StartDelay + order.Approach + order.Turn + order.Burn + order.Stand).ToString("F1", CultureInfo.InvariantCulture) + " s"
                    + "; player=" + RocketLauncher.Show(player.transform.position)
                    + "; cooldown " + facts.CooldownMinutes.ToString("0.##", CultureInfo.InvariantCulture)
                    + " min " + (skipCooldown ? "not started (console)" : "started")
                    + "; deliveries under way=" + TrollDelivery.UnderWay(callerId));
                return true;
            }
            catch (Exception e)
            {
                // This text goes back through the out parameter. It is not shown on screen here.
                message = "The Allfather does not answer: something went wrong (see the log).";
                WeaponsOfMassDestructionPlugin.Log.LogError(
                    "[Summon] the attempt (" + source + ") failed: " + e);
                return false;
            }
        }

        /// <summary>
        /// Called when a delivery left nothing behind: there is no staff to take away, so
        /// the wait before the next one is taken off again.
        /// </summary>
        internal static void ForgetLast(Player player)
        {
            // Bookkeeping only: any failure is ignored.
            try
            {
                // A null player means the local one.
                if (player == null) player = Player.m_localPlayer;
                if (player != null && player.m_customData != null
                    && player.m_customData.Remove(LastKey))
                {
                    WeaponsOfMassDestructionPlugin.Log.LogInfo(
                        "[Summon] the wait before the next delivery was taken off again: this one left no staff.");
                }
            }
            catch (Exception) { /* bookkeeping only */ }
        }

        /// <summary>One line of what this is and how to use it, for the console.</summary>
        internal static string Status()
        {
            try
            {
                // Defaults shown when the settings are not bound yet.
                var phrase = Settings.SummonPhrase != null ? Settings.SummonPhrase.Value : "Forgive me Allfather for I have sinned";
                var big = Settings.BigPhrase != null ? Settings.BigPhrase.Value : "Forgive me Allfather for what I am about to do|Forgive me Allfather for what I'm about to do";
                bool bigEnabled = Settings.BigEnabled == null || Settings.BigEnabled.Value;
                float cooldown = Settings.SummonCooldown != null ? Settings.SummonCooldown.Value : 1f;
                var self = Player.m_localPlayer;
                // The wait left is reckoned from the same record and cooldown that TryBegin uses.
                string carrying = self == null ? "no player"
                    : "carries a staff=" + (Carries(self, false) ? "yes" : "no")
                      + ", a big staff=" + (Carries(self, true) ? "yes" : "no")
                      + ", wait left="
                      + SummonRules.CooldownLeft(SinceLast(self), cooldown).ToString("F0", CultureInfo.InvariantCulture) + " s";
                return "summon: shout " + (Hears ? "heard" : "NOT heard (" + Fault + ")")
                     + "; Enabled=" + (Settings.SummonEnabled == null || Settings.SummonEnabled.Value)
                     + " Phrase=\"" + phrase + "\""
                       + " (compared as " + SummonRules.Letters(phrase) + ")"
                     + " CooldownMinutes=" + cooldown.ToString("0.##", CultureInfo.InvariantCulture)
                     + "; the big troll: " + (bigEnabled ? "on" : "OFF") + ", "
                       + (Content.BigReady ? "his staff is registered" : "his staff is NOT registered")
                       + ", BigPhrase=\"" + big + "\""
                     + "; deliveries under way=" + TrollDelivery.UnderWay(0)
                     + "; " + carrying;
            }
            catch (Exception e)
            {
                return "summon: could not be described (" + e.GetType().Name + ": " + e.Message + ")";
            }
        }

        /// <summary>
        /// True if any inventory item drops the prefab named for this staff. The name comes from
        /// Content.NameOf, so the big and ordinary staffs are told apart.
        /// </summary>
        static bool Carries(Player player, bool big)
        {
            string name = Content.NameOf(big);
            var inventory = player.GetInventory();
            if (inventory == null) return false;
            var items = inventory.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == name) return true;
            }
            return false;
        }

        /// <summary>
        /// Seconds since the last answered summon. Ticks are 1e7 per second, so a difference of
        /// 600,000,000 ticks gives 60 s. A missing or unparsable entry gives NaN.
        /// </summary>
        static double SinceLast(Player player)
        {
            string saved;
            long ticks;
            if (player.m_customData != null && player.m_customData.TryGetValue(LastKey, out saved)
                && long.TryParse(saved, NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks))
            {
                return (DateTime.UtcNow.Ticks - ticks) / 1e7;
            }
            return double.NaN;
        }

        /// <summary>
        /// Does nothing if the player has no custom data, so the cooldown then never starts.
        /// </summary>
        static void Remember(Player player)
        {
            if (player.m_customData != null)
                player.m_customData[LastKey] = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Stretches a distance or height for the big stack only.
        /// </summary>
        static float Wider(float ordinary, bool big) =>
            big ? TrollStackRules.Wider(ordinary) : ordinary;

        /// <summary>
        /// Stretches a duration for the big stack only.
        /// </summary>
        static float Slower(float ordinary, bool big) =>
            big ? TrollStackRules.Slower(ordinary) : ordinary;

        /// <summary>
        /// The chosen way in, with How, Known and Asked carried only for the log: how many ground
        /// points along the heading were known out of how many were sampled.
        /// </summary>
        struct WayIn
        {
            public Vector3 Heading;
            public float Height;
            public string How;
            public int Known;
            public int Asked;
        }

        /// <summary>
        /// Finds a way in whose landing path clears the ground sampled along it, trying each
        /// bearing at the ordinary height first and then at the higher one. Straight ahead
        /// wins whenever it clears, so a summoner on open ground sees the ordinary arrival.
        /// When nothing clears, he comes straight ahead from the highest height.
        /// </summary>
        static WayIn PlanWayIn(Vector3 spot, Vector3 look, float half, bool big)
        {
            // result.How stays null until a way clears or the fallback below is reached.
            var result = new WayIn();
            float distance = Wider(160f, big);
            float approach = Slower(3.3f, big), turn = Slower(1.8f, big), burn = Slower(3.2f, big),
                  stand = Slower(1.5f, big);
            // The direction he travels, towards the player. A look straight up or down has no
            // ground part and falls back to Vector3.back.
            var coming = new Vector3(-look.x, 0f, -look.z);
            coming = coming.sqrMagnitude > 1e-6f ? coming.normalized : Vector3.back;
            // 90 degrees right, on the ground.
            var rightward = new Vector3(coming.z, 0f, -coming.x);
            for (int level = 0; level < EntryHeights.Length; level++)
            {
                float height = Wider(EntryHeights[level], big);
                // One landing path per height, ending at the spot raised by half his length,
                // reused for every bearing.
                var path = new LandingPath(distance, height, spot.y + half, approach, turn, burn, stand);
                for (int b = 0; b < Bearings.Length; b++)
                {
                    // Positive bearings turn the heading towards rightward. For a look along +z,
                    // coming is -z and rightward is -x, so a bearing of 0 puts the entry point 160
                    // m ahead of the spot.
                    float radians = Bearings[b] * Mathf.Deg2Rad;
                    var heading = coming * Mathf.Cos(radians) + rightward * Mathf.Sin(radians);
                    int known;
                    // Ground is sampled on the straight line from the entry point to the spot, and
                    // known counts the points where ground was found.
                    var samples = Targeting.GroundSamples(spot - heading * distance, spot, out known);
                    // The first try fills in the fallback: straight ahead, at the highest entry
                    // height.
                    if (level == 0 && b == 0)
                    {
                        result.Heading = heading;
                        result.Height = Wider(EntryHeights[EntryHeights.Length - 1], big);
                        result.Known = known;
                        result.Asked = samples.Length;
                    }
                    // The path has to stay half his length plus the margin above every sample,
                    // measured from the spot's height.
                    if (path.Clears(samples, spot.y, half + WayInMargin))
                    {
                        result.Heading = heading;
                        result.Height = height;
                        result.Known = known;
                        result.Asked = samples.Length;
                        result.How = "from the sky " + FromWhere(Bearings[b])
                                     + (level > 0 ? ", from higher up" : "")
                                     + (level == 0 && b == 0 ? "" : " (the ground stood in the way of the ways tried before it)");
                        return result;
                    }
                }
            }
            // Reached only when no bearing at any height clears. The heading and height set on the
            // first try are kept.
            result.How = "from the sky straight ahead and from higher up, NO WAY IN CLEARS THE GROUND (he may pass through a hill)";
            return result;
        }

        /// <summary>
        /// Describes a bearing for the log. For example, 35 gives "35 deg to the right of straight
        /// ahead", -70 gives the left, and 180 gives "behind the summoner".
        /// </summary>
        static string FromWhere(float bearing)
        {
            float side = Mathf.Abs(bearing);
            if (side < 0.5f) return "straight ahead";
            if (side > 179.5f) return "behind the summoner";
            return Mathf.Abs(bearing).ToString("0", CultureInfo.InvariantCulture) + " deg to the "
                   + (bearing > 0 ? "right" : "left") + " of straight ahead";
        }

        /// <summary>Shows a line in the middle of the player's screen.</summary>
        static void Tell(Player player, string text)
        {
            try
            {
                // A failure to show the line is only logged, so a refusal or success is never lost
                // to an exception here.
                player.Message(MessageHud.MessageType.Center, text);
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning(
                    "[Summon] could not show the message \"" + text + "\": " + e.Message);
            }
        }

        /// <summary>
        /// Formats interpolated text with the invariant culture, so numbers keep a dot whatever the
        /// player's locale.
        /// </summary>
        static string Text(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Carries one heard line over to a component's <c>Start</c>, where it asks through
    /// the same <see cref="Summon.TryBegin(Player, bool, bool, string, bool, out string)"/>
    /// the console command uses (or the submarine's or the titan's) and then destroys itself.
    /// </summary>
    internal sealed class SummonAsk : MonoBehaviour
    {
        /// <summary>
        /// Whether the heard line was a shout, passed on as the shouted argument.
        /// </summary>
        bool m_shouted;
        /// <summary>
        /// Which summon the line asked for. It picks the method Start calls.
        /// </summary>
        SummonKind m_kind;

        public SummonAsk() { }

        /// <summary>
        /// A new object for each heard line. Unity calls its Start later, not inside this call.
        /// </summary>
        internal static void Leave(bool shouted, SummonKind kind)
        {
            var leaving = new GameObject("WMD_SummonAsk").AddComponent<SummonAsk>();
            leaving.m_shouted = shouted;
            leaving.m_kind = kind;
        }

        void Start()
        {
            try
            {
                // Used as the source in the logs of whichever attempt follows.
                string spelled = m_shouted ? "shout" : "said, not shouted";
                SummonKind kind = m_kind;
                string reason;
                // The submarine and the titan have their own TryBegin. Every other kind goes to
                // Summon, with big set only for BigStaff and the cooldown never skipped.
                if (kind == SummonKind.Submarine) TrollSub.TryBegin(Player.m_localPlayer, m_shouted, spelled, out reason);
                else if (kind == SummonKind.Titan) TrollTitan.TryBegin(Player.m_localPlayer, m_shouted, spelled, out reason);
                else Summon.TryBegin(Player.m_localPlayer, m_shouted, false, spelled, kind == SummonKind.BigStaff, out reason);
            }
            finally
            {
                // The object is removed whether or not the attempt threw. An exception still
                // propagates after this.
                UnityEngine.Object.Destroy(gameObject);
            }
        }
    }
}
