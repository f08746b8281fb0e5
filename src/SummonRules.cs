using System;
using System.Text;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// What it takes to summon the staff with your voice, kept free of game code so it can be tested without a game.
    /// </summary>
    public static class SummonRules
    {
        /// <summary>The old phrase, kept so existing configurations go on working.</summary>
        public const string DefaultPhrase = "Forgive me Allfather for I have sinned";

        /// <summary>1 minute between staffs.</summary>
        public const float DefaultCooldownMinutes = 1f;

        /// <summary>The most letters a line may be off a phrase and still be taken for it.</summary>
        public const int MostForgiven = 2;

        // ------------------------------------------------------------------ phrases

        /// <summary>Did he ask for this one?
        /// Case does not matter.
        /// Nor do commas nor spaces.
        /// The letters must come in the phrase's order.</summary>
        public static bool Matches(string said, string phrase)
        {
            // A null line or phrase never matches, so callers need not check for it.
            if (said == null || phrase == null)
                return false;

            int i = 0, j = 0, kept = 0;

            // Walks both strings in step over letters and digits only. Every other character is
            // skipped on either side.
            while (true)
            {
                while (i < said.Length && !Char.IsLetterOrDigit(said[i]))
                    i++;
                while (j < phrase.Length && !Char.IsLetterOrDigit(phrase[j]))
                    j++;

                bool saidOut = i >= said.Length;
                bool phraseOut = j >= phrase.Length;

                // Both must run out together, so a line with extra or missing letters fails here.
                // kept > 0 keeps a line of only spaces or punctuation from matching a phrase that
                // has no letters either.
                if (saidOut || phraseOut)
                    return saidOut && phraseOut && kept > 0;

                // Invariant upper-casing keeps the comparison the same whatever the machine's
                // culture.
                if (Char.ToUpperInvariant(said[i]) != Char.ToUpperInvariant(phrase[j]))
                    return false;

                i++;
                j++;
                kept++;
            }
        }

        /// <summary>
        /// Did he ask for any of these phrases?
        /// phrases is one phrase or several joined with '|'.
        /// </summary>
        public static bool MatchesAny(string said, string phrases)
        {
            if (said == null || phrases == null)
                return false;

            // With no '|' the phrase is tried as it stands, without splitting.
            if (phrases.IndexOf('|') < 0)
                return Matches(said, phrases);

            // Empty pieces, from "a||b" or a trailing '|', never match, since Matches needs at
            // least one letter.
            string[] pieces = phrases.Split('|');

            for (int i = 0; i < pieces.Length; i++)
            {
                if (Matches(said, pieces[i]))
                    return true;
            }

            return false;
        }

        /// <summary>Which of the staffs did he shout?</summary>
        public static SummonKind Asked(string said, string phrases, string bigPhrases, bool bigEnabled)
        {
            return Asked(said, phrases, bigPhrases, bigEnabled, null, false);
        }

        /// <summary>Three summons.</summary>
        public static SummonKind Asked(string said, string phrases, string bigPhrases, bool bigEnabled,
            string subPhrases, bool subEnabled)
        {
            return Asked(said, phrases, bigPhrases, bigEnabled, subPhrases, subEnabled, null, false);
        }

        /// <summary>
        /// Four.
        /// An exact match wins; otherwise the phrase nearest to what was said, when one is near enough.
        /// </summary>
        public static SummonKind Asked(string said, string phrases, string bigPhrases, bool bigEnabled,
            string subPhrases, bool subEnabled, string titanPhrases, bool titanEnabled)
        {
            // Exact matches first, in this order.
            if (MatchesAny(said, phrases)) return SummonKind.Staff;
            // Exact matches are tried for every kind before any near guess, so an exact hit on a
            // later kind beats a slurred hit on an earlier one.
            if (bigEnabled && MatchesAny(said, bigPhrases)) return SummonKind.BigStaff;
            if (subEnabled && MatchesAny(said, subPhrases)) return SummonKind.Submarine;
            if (titanEnabled && MatchesAny(said, titanPhrases)) return SummonKind.Titan;

            // Otherwise the nearest phrase he slurred (Near).
            SummonKind kind = SummonKind.None;
            // -1 means nothing near yet, since Near never returns a negative distance for a hit.
            int best = -1;

            void Try(string each, bool enabled, SummonKind which)
            {
                if (!enabled) return;
                int guess = NearAny(said, each);
                // Only a strictly smaller distance replaces the best, so on a tie the kind tried
                // first keeps it: Staff, then BigStaff, Submarine, Titan.
                if (guess >= 0 && (best < 0 || guess < best))
                {
                    best = guess;
                    kind = which;
                }
            }

            // The plain staff is always tried. The others are tried only when enabled.
            Try(phrases, true, SummonKind.Staff);
            Try(bigPhrases, bigEnabled, SummonKind.BigStaff);
            Try(subPhrases, subEnabled, SummonKind.Submarine);
            Try(titanPhrases, titanEnabled, SummonKind.Titan);

            // None when no enabled phrase is near enough.
            return kind;
        }

        /// <summary>
        /// How far a line may go off the phrase and still be taken for it: one for every ten letters,
        /// 2 at most.
        /// </summary>
        public static int Forgiven(int letters)
        {
            // Integer division. A phrase of 9 letters gives 0, so it must be said exactly. 15
            // letters give 1. The default phrase has 32 letters and gives 2, the cap.
            return letters > 0 ? Math.Min(MostForgiven, letters / 10) : 0;
        }

        /// <summary>How far off the phrase: 0 when it matches, -1 when it is not near.</summary>
        public static int Distance(string said, string phrase)
        {
            return Matches(said, phrase) ? 0 : Near(said, phrase);
        }

        /// <summary>
        /// Edit distance between the letters of line and phrase. An insert, a delete, a change or a
        /// swap of two neighbours each counts as one slip. Returns -1 when the distance is more
        /// than the phrase's length forgives.
        /// </summary>
        static int Near(string said, string phrase)
        {
            if (said == null || phrase == null)
                return -1;

            int letters = CountLetters(said);
            int length = CountLetters(phrase);
            // The allowance comes from the phrase's length, not the line's.
            int forgiven = Forgiven(length);

            // The distance is at least the gap in letter counts, so a larger gap is refused before
            // any row is built.
            if (letters == 0 || length == 0 || forgiven == 0 || Math.Abs(letters - length) > forgiven)
                return -1;

            // Edit distance over the letters alone.
            string a = Letters(said);
            string b = Letters(phrase);

            // Three rolling rows. two holds row i-2 for the swap check, one holds row i-1, and now
            // is the row being filled. Memory grows with the phrase only.
            int[] two = new int[b.Length + 1];
            int[] one = new int[b.Length + 1];
            int[] now = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) one[j] = j;

            for (int i = 1; i <= a.Length; i++)
            {
                now[0] = i;
                // Starts from now[0], the cost of dropping all i letters so far.
                int row = i;

                for (int j = 1; j <= b.Length; j++)
                {
                    int put = Math.Min(Math.Min(one[j] + 1, now[j - 1] + 1),
                        one[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));

                    // Two letters swapped around is one slip.
                    if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                        put = Math.Min(put, two[j - 2] + 1);

                    now[j] = put;
                    row = Math.Min(row, put);
                }

                // No later row can fall below this row's smallest value, so once it passes the
                // allowance the answer is already -1.
                if (row > forgiven)
                    return -1;

                // Rotates the rows so the oldest array is reused. Every cell of now is rewritten
                // on the next pass, so stale values never leak in.
                int[] twice = two; two = one; one = now; now = twice;
            }

            // After the last rotation, one holds the final row.
            return one[b.Length] <= forgiven ? one[b.Length] : -1;
        }

        /// <summary>
        /// How close a line is to the nearest of the phrases, or -1 when none is near.
        /// </summary>
        public static int DistanceAny(string said, string phrases)
        {
            // Unlike NearAny, each piece is first tried for an exact match, so 0 is possible here.
            if (said == null || phrases == null)
                return -1;

            if (phrases.IndexOf('|') < 0)
                return Distance(said, phrases);

            int best = -1;
            string[] pieces = phrases.Split('|');

            for (int i = 0; i < pieces.Length; i++)
            {
                int far = Distance(said, pieces[i]);
                if (far >= 0 && (best < 0 || far < best))
                    best = far;
            }

            return best;
        }

        /// <summary>
        /// Splits even without a '|', which leaves the whole string as one piece. Empty pieces give
        /// -1 in Near.
        /// </summary>
        static int NearAny(string said, string phrases)
        {
            if (said == null || phrases == null)
                return -1;

            int best = -1;
            string[] pieces = phrases.Split('|');

            for (int i = 0; i < pieces.Length; i++)
            {
                int far = Near(said, pieces[i]);
                if (far >= 0 && (best < 0 || far < best))
                    best = far;
            }

            return best;
        }

        /// <summary>
        /// Must use the same test as Letters, so the counts in Near agree with the strings it
        /// compares.
        /// </summary>
        static int CountLetters(string text)
        {
            int count = 0;
            for (int i = 0; i < text.Length; i++)
                if (Char.IsLetterOrDigit(text[i]))
                    count++;
            return count;
        }

        /// <summary>Just the letters and digits, UPPERCASE.</summary>
        public static string Letters(string text)
        {
            if (String.IsNullOrEmpty(text))
                return "";

            System.Text.StringBuilder kept = new System.Text.StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
                if (Char.IsLetterOrDigit(text[i]))
                    kept.Append(Char.ToUpperInvariant(text[i]));
            return kept.ToString();
        }

        // ------------------------------------------------------------------ cooldown

        /// <summary>Seconds left on the cooldown: 0 means a staff can be summoned now.</summary>
        public static double CooldownLeft(double secondsSinceLast, float cooldownMinutes)
        {
            // A cooldown of zero, below zero or NaN switches it off. A negative or NaN time since
            // the last summon also means no wait.
            if (cooldownMinutes <= 0f || Single.IsNaN(cooldownMinutes) ||
                secondsSinceLast < 0d || Double.IsNaN(secondsSinceLast))
                return 0d;

            // With a 1 minute cooldown and 45 seconds since the last summon, 60 - 45 = 15 seconds
            // are left.
            double left = cooldownMinutes * 60d - secondsSinceLast;
            return left > 0d ? left : 0d;
        }

        // ------------------------------------------------------------------ decision

        /// <summary>Does the shout pass every check that comes before looking for a spot?</summary>
        public static bool AsksForSpot(SummonFacts facts)
        {
            // Lets the caller skip the search for a spot when the shout would be refused anyway.
            return BeforeSpot(facts).Allowed;
        }

        /// <summary>Either it is the staff or it is not.
        /// Checked in order: switched off, not shouted, no world, no staff, carrying a staff, a roof,
        /// a summon in progress, the cooldown, then the sea, then a clear spot.</summary>
        public static SummonDecision Decide(SummonFacts facts)
        {
            SummonDecision before = BeforeSpot(facts);
            if (!before.Allowed)
                return before;

            // Water is checked before clearness, so a spot that is both wet and blocked is
            // reported as the sea.
            if (facts.SpotLookedFor && (facts.SpotOverWater || facts.SpotInOcean))
                return new SummonDecision(SummonRefusal.Sea, 0d);
            // Not having looked for a spot counts as having no spot.
            if (!facts.SpotLookedFor || !facts.SpotClear)
                return new SummonDecision(SummonRefusal.NoSpot, 0d);

            return new SummonDecision(SummonRefusal.None, 0d);
        }

        /// <summary>Everything checked before the spot.
        /// Shared by AsksForSpot and Decide.</summary>
        static SummonDecision BeforeSpot(SummonFacts facts)
        {
            // The first failed check decides the refusal, and so the message shown. Reordering
            // changes which one wins when several fail.
            if (!facts.Enabled)
                return new SummonDecision(SummonRefusal.Disabled, 0d);
            if (!facts.Shouted)
                return new SummonDecision(SummonRefusal.NotShouted, 0d);
            if (!facts.WorldRunning)
                return new SummonDecision(SummonRefusal.NoWorld, 0d);
            if (!facts.StaffKnown)
                return new SummonDecision(SummonRefusal.NoStaff, 0d);
            if (facts.CarriesStaff)
                return new SummonDecision(SummonRefusal.CarriesStaff, 0d);
            if (facts.Indoors)
                return new SummonDecision(SummonRefusal.Indoors, 0d);
            if (facts.DeliveryUnderWay || facts.RocketInTheAir)
                return new SummonDecision(SummonRefusal.Busy, 0d);

            // SkipCooldown bypasses only the wait. Every check above still applies.
            double left = facts.SkipCooldown ? 0d : CooldownLeft(facts.SecondsSinceLast, facts.CooldownMinutes);
            // Only TooSoon carries a wait, which Message turns into words.
            if (left > 0d)
                return new SummonDecision(SummonRefusal.TooSoon, left);

            return new SummonDecision(SummonRefusal.None, 0d);
        }

        /// <summary>
        /// Whether the sea takes a summon: only where it lies in the world and in the ocean.
        /// </summary>
        public static bool SeaTakes(bool liesInTheWorld, bool inOcean)
        {
            return liesInTheWorld && inOcean;
        }

        /// <summary>What Odin says for a decision.</summary>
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
                    return "The Allfather does not answer: you already carry the staff. Drop it first.";
                case SummonRefusal.Indoors:
                    return "The Allfather does not answer: he cannot reach you in here.";
                case SummonRefusal.Busy:
                    return "The Allfather does not answer: wait until the sky is clear.";
                case SummonRefusal.TooSoon:
                    return "The Allfather does not answer: ask again in " + Wait(decision.WaitSeconds) + ".";
                case SummonRefusal.Sea:
                    return "The Allfather does not answer: the sea would take the staff. Stand on dry land.";
                // Covers NoSpot and any other value.
                default:
                    return "The Allfather does not answer: he needs open sky in front of you.";
            }
        }

        /// <summary>
        /// A short name for each refusal.
        /// </summary>
        public static string Tag(SummonRefusal refusal)
        {
            switch (refusal)
            {
                case SummonRefusal.None:          return "answered";
                case SummonRefusal.Disabled:      return "switched off";
                case SummonRefusal.NotShouted:    return "not shouted";
                case SummonRefusal.NoWorld:       return "no world";
                case SummonRefusal.NoStaff:       return "no staff registered";
                case SummonRefusal.CarriesStaff:  return "carries a staff";
                case SummonRefusal.Indoors:       return "indoors";
                case SummonRefusal.Busy:          return "busy";
                case SummonRefusal.TooSoon:       return "cooldown";
                case SummonRefusal.Sea:           return "sea";
                default:                          return "no spot";
            }
        }

        static string Wait(double seconds)
        {
            // A NaN or non-positive wait is shown as 1 second rather than 0.
            if (Double.IsNaN(seconds) || seconds <= 0d)
                seconds = 1d;
            // From a minute up, the wait is rounded up to whole minutes, so 61 seconds shows as 2
            // minutes. The 1e9 cap keeps the cast to long in range, even for an infinite wait.
            if (seconds >= 60d)
            {
                // Whole minutes, rounded up.
                long minutes = (long)Math.Ceiling(Math.Min(seconds, 1e9) / 60d);
                return minutes.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    (minutes == 1 ? " minute" : " minutes");
            }

            // Rounded up, so 0.2 seconds shows as 1 second.
            long left = (long)Math.Ceiling(seconds);
            // Rounding up can reach a full minute.
            if (left >= 60L)
                return "1 minute";
            return left.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                (left == 1 ? " second" : " seconds");
        }
    }
}
