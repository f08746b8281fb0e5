using System;
using System.Globalization;
using System.Text;

namespace WeaponsOfMassDestruction
{
    // Why a summon is refused; None when it is not.
    public enum SummonRefusal
    {
        None,
        Disabled,
        NotShouted,
        NoWorld,
        NoStaff,
        CarriesStaff,
        Indoors,
        Busy,
        TooSoon,
        Sea,
        NoSpot
    }

    // What one summon says about itself: whether and why it is refused, and for a
    // cooldown how long is left.
    public readonly struct SummonDecision
    {
        public SummonDecision(SummonRefusal refusal, double waitSeconds)
        {
            Refusal = refusal;
            WaitSeconds = waitSeconds;
        }

        public bool Allowed { get { return Refusal == SummonRefusal.None; } }

        public SummonRefusal Refusal { get; }

        // Seconds, for the cooldown refusal only; zero otherwise.
        public double WaitSeconds { get; }
    }

    // Whether a summon goes ahead, and what it is refused for, viewed from outside the
    // game.
    public static class SummonRules
    {
        // The phrase that is listened for while nobody has set another.
        public const string DefaultPhrase = "Forgive me Allfather for I have sinned";

        // The default wait between two summons, in minutes.
        public const float DefaultCooldownMinutes = 1f;

        // Whether a line of chat is the phrase.
        //
        // Letters and digits count, case does not, and spaces and punctuation are
        // skipped. The letters must be the same, in the same order, from start to end;
        // a line with no letters matches nothing.
        public static bool Matches(string said, string phrase)
        {
            if (said == null || phrase == null) return false;

            int i = 0, j = 0, matched = 0;
            // Punctuation is skipped on both sides in step, so "forgive, me" matches "Forgive me".
            for (;; ) {
                while (i < said.Length && !char.IsLetterOrDigit(said[i])) i++;
                while (j < phrase.Length && !char.IsLetterOrDigit(phrase[j])) j++;

                bool saidIsOut = i >= said.Length;
                bool phraseIsOut = j >= phrase.Length;
                // Both must run out together, so a line that only begins with the phrase does not
                // match. matched > 0 makes an empty or all-punctuation phrase match nothing.
                if (saidIsOut || phraseIsOut) return saidIsOut && phraseIsOut && matched > 0;

                if (char.ToUpperInvariant(said[i]) != char.ToUpperInvariant(phrase[j]))
                    return false;

                i++; j++; matched++;
            }
        }

        // What Matches compares: the letters and digits of a string, upper case,
        // without the rest.
        public static string Letters(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";

            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++) {
                if (char.IsLetterOrDigit(text[i])) sb.Append(char.ToUpperInvariant(text[i]));
            }
            return sb.ToString();
        }

        // How much of the wait is left: what is asked for, and seconds since the last
        // call. An unusable cooldown is no cooldown, and one already served left nothing
        // to serve.
        public static double CooldownLeft(double secondsSinceLast, float cooldownMinutes)
        {
            // A negative time since the last summon is treated as no wait, as is a NaN cooldown.
            if (float.IsNaN(cooldownMinutes) || !(cooldownMinutes > 0f)
                || double.IsNaN(secondsSinceLast) || secondsSinceLast < 0.0) {
                return 0.0;
            }

            // A 1-minute cooldown with 45 seconds gone leaves 15 seconds.
            double left = cooldownMinutes * 60.0 - secondsSinceLast;
            return left > 0.0 ? left : 0.0;
        }

        // Whether the checks that need no spot pass, so that looking for a spot is
        // worth it.
        public static bool AsksForSpot(SummonFacts facts)
        {
            return BeforeSpot(facts).Allowed;
        }

        // The whole decision: first the checks that need no spot, then the spot itself.
        public static SummonDecision Decide(SummonFacts facts)
        {
            SummonDecision beforeSpot = BeforeSpot(facts);
            if (!beforeSpot.Allowed) return beforeSpot;

            // Sea is checked before a clear spot, so water gets its own message even where the
            // spot is clear.
            if (facts.SpotLookedFor &&
                (facts.SpotOverWater || facts.SpotInOcean)) {
                return new SummonDecision(SummonRefusal.Sea, 0d);
            }

            if (!facts.SpotLookedFor || !facts.SpotClear) {
                return new SummonDecision(SummonRefusal.NoSpot, 0d);
            }

            return new SummonDecision(SummonRefusal.None, 0d);
        }

        // The refusals that need no spot.
        private static SummonDecision BeforeSpot(SummonFacts facts)
        {
            // The order here sets which refusal is shown when several apply; the cooldown is
            // checked last.
            if (!facts.Enabled) return new SummonDecision(SummonRefusal.Disabled, 0d);
            if (!facts.Shouted) return new SummonDecision(SummonRefusal.NotShouted, 0d);
            if (!facts.WorldRunning) return new SummonDecision(SummonRefusal.NoWorld, 0d);
            if (!facts.StaffKnown) return new SummonDecision(SummonRefusal.NoStaff, 0d);
            if (facts.CarriesStaff) return new SummonDecision(SummonRefusal.CarriesStaff, 0d);
            if (facts.Indoors) return new SummonDecision(SummonRefusal.Indoors, 0d);
            if (facts.DeliveryUnderWay || facts.RocketInTheAir)
                return new SummonDecision(SummonRefusal.Busy, 0d);

            // With SkipCooldown set, a decision never comes back as TooSoon.
            double left = facts.SkipCooldown
                ? 0.0 : CooldownLeft(facts.SecondsSinceLast, facts.CooldownMinutes);
            if (left > 0.0) return new SummonDecision(SummonRefusal.TooSoon, left);

            return new SummonDecision(SummonRefusal.None, 0d);
        }

        // Whether the sea takes the staff: only when it lies in the world and in the
        // ocean.
        public static bool SeaTakes(bool liesInTheWorld, bool inOcean)
        {
            return liesInTheWorld && inOcean;
        }

        public static string Message(SummonDecision decision)
        {
            switch (decision.Refusal)
            {
                case SummonRefusal.None:
                    return "The Allfather has heard you. Look to the sky.";
                case SummonRefusal.Disabled:
                    return "The Allfather does not answer: he is not listening in this world.";
                case SummonRefusal.NotShouted:
                    return "The Allfather does not answer: he only hears a shout.";
                case SummonRefusal.NoWorld:
                    return "The Allfather does not answer: there is no world to answer in.";
                case SummonRefusal.NoStaff:
                    return "The Allfather does not answer: he has no staff to give.";
                case SummonRefusal.CarriesStaff:
                    return "The Allfather does not answer: you already carry the staff."
                        + " Drop it first.";
                case SummonRefusal.Indoors:
                    return "The Allfather does not answer: he cannot reach you in here.";
                case SummonRefusal.Busy:
                    return "The Allfather does not answer: wait until the sky is clear.";
                case SummonRefusal.TooSoon:
                    return "The Allfather does not answer: ask again in "
                        + Wait(decision.WaitSeconds) + ".";
                case SummonRefusal.Sea:
                    return "The Allfather does not answer: the sea would take the staff."
                        + " Stand on dry land.";
                default:
                    return "The Allfather does not answer: he needs open sky in front of you.";
            }
        }

        // What the status tag says, for the console output.
        public static string Tag(SummonRefusal refusal)
        {
            switch (refusal)
            {
                case SummonRefusal.None: return "answered";
                case SummonRefusal.Disabled: return "switched off";
                case SummonRefusal.NotShouted: return "not shouted";
                case SummonRefusal.NoWorld: return "no world";
                case SummonRefusal.NoStaff: return "no staff registered";
                case SummonRefusal.CarriesStaff: return "carries a staff";
                case SummonRefusal.Indoors: return "indoors";
                case SummonRefusal.Busy: return "busy";
                case SummonRefusal.TooSoon: return "cooldown";
                case SummonRefusal.Sea: return "sea";
                default: return "no spot";
            }
        }

        // A wait, as a player reads one: "12 seconds", "1 minute", "2 minutes", rounded up
        // so that nobody retries a second too early. Fixed to the invariant form, so a
        // decimal comma in the locale cannot turn a figure into something else.
        private static string Wait(double seconds)
        {
            // A wait of zero or NaN still reads as one second, so the message never tells the
            // player to wait nothing.
            if (double.IsNaN(seconds) || seconds <= 0.0) seconds = 1.0;

            if (seconds >= 60.0) {
                // The cap keeps the conversion to long in range. 61 seconds rounds up to 2
                // minutes.
                long minutes = (long)Math.Ceiling(Math.Min(seconds, 1e9) / 60.0);
                return minutes.ToString(CultureInfo.InvariantCulture)
                    + (minutes == 1 ? " minute" : " minutes");
            }

            long whole = (long)Math.Ceiling(seconds);
            if (whole >= 60) return "1 minute"; // 59.1 rounds up to a whole minute
            return whole.ToString(CultureInfo.InvariantCulture)
                + (whole == 1 ? " second" : " seconds");
        }
    }
}
