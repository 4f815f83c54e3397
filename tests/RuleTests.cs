/*
 * Calls the parsers and the RuleBook directly, with no game running. Moveset and ash lists must be
 * matched to known names, or kept within caps when lenient. Rule values are clamped, rounded and
 * checked, then formatted and parsed without regard to the current culture. Sanitize filters a
 * whole rule map.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Xunit;

namespace EvbeTro.Tests
{
    /// <summary>The parsing of the admin's lists and the checking of rule values that the limits rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Builds "N0,N1,…" style lists for testing caps, for example Names(3, "S") gives
        /// "S0,S1,S2".
        /// </summary>
        private static string Names(int n, string prefix) => string.Join(",", Enumerable.Range(0, n).Select(i => prefix + i));

        [Fact]
        public void MovesetNamesTakeLanvevexSpellingInTheAdminsOrder()
        {
            // Matching ignores case and returns the known spelling. Blanks, unknown names and a
            // second Longsword are dropped, and the admin's order is kept.
            Assert.Equal(new[] { "Longsword", "Claymore" }, Rules.Parse(" longsword, ,CLAYMORE, Foo, Longsword"));
            // A list with no known name at all yields null, not an empty array.
            Assert.Null(Rules.Parse("Foo, Bar"));
            Assert.Null(Rules.Parse(""));
        }

        [Fact]
        public void LenientMovesetNamesKeepUnknownNamesWithinTheirCaps()
        {
            // The lenient parse keeps unknown names but drops case-insensitive duplicates, names
            // containing "=", ";" or a tab, and a 41-character name.
            Assert.Equal(new[] { "Foo", "Bar" }, Rules.ParseLenient("Foo, foo, a=b, x;y, c\td, " + new string('a', 41) + ", Bar"));
            string[] capped = Rules.ParseLenient("a=b, " + Names(70, "N"));
            // Seventy valid names are cut to the first 64, so the last one kept is N63. The
            // rejected "a=b" does not count toward the cap.
            Assert.Equal(64, capped.Length);
            Assert.Equal("N63", capped[63]);
        }

        [Fact]
        public void AshesAreCheckedUnlessLenientAndCapped()
        {
            // Matching ignores case, keeps the first Kick, and drops the unknown Foo.
            Assert.Equal(new[] { "Kick", "Stamp" }, Ashes.Parse(" kick, KICK ,Stamp, Foo", 1, false));
            // The same valid name gives null when the second argument is 0 instead of 1.
            Assert.Null(Ashes.Parse("Stamp", 0, false));
            Assert.Equal(new[] { "Kick", "Foo" }, Ashes.Parse("kick, Foo, a;b, " + new string('a', 41), 1, true));
            // In lenient mode, 90 unknown names are cut to 80.
            Assert.Equal(80, Ashes.Parse(Names(90, "S"), 1, true).Length);
        }

        [Fact]
        public void RuleValuesAreClampedRoundedAndWrittenInvariantly()
        {
            Rule attack = RuleBook.ForTab(RuleBook.TabStamina).First(r => r.Id == "stamina.attack");
            // The attack percentage is held to 0–300, so 450 gives 300 and −20 gives 0.
            Assert.Equal("300", RuleBook.Norm(attack, "450"));
            Assert.Equal("0", RuleBook.Norm(attack, "-20"));
            // Surrounding spaces are trimmed and the value is rounded to a whole number, so 47.6
            // gives 48.
            Assert.Equal("48", RuleBook.Norm(attack, " 47.6 "));
            Assert.Null(RuleBook.Norm(attack, "NaN"));
            // A comma is not read as a decimal point, so "1,5" is rejected.
            Assert.Null(RuleBook.Norm(attack, "1,5"));
            var toggle = new Rule { Kind = Kind.Bool };
            Assert.Equal("true", RuleBook.Norm(toggle, " TRUE"));
            // A toggle accepts only true or false in any case, so "1" is rejected.
            Assert.Null(RuleBook.Norm(toggle, "1"));

            CultureInfo was = Thread.CurrentThread.CurrentCulture;
            // Under German settings the comma is the decimal separator, so these checks prove that
            // output and input ignore the current culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("1.5", RuleBook.Fmt(Kind.Float, 1.504f));
                Assert.Equal("2", RuleBook.Fmt(Kind.Float, 2f));
                // An integer rule rounds a float that is just below 8 up to "8".
                Assert.Equal("8", RuleBook.Fmt(Kind.Int, 7.999971f));
                Assert.Equal(2.5f, RuleBook.ToFloat("2.5", 0f));
                // A value that is not finite falls back to the default that was passed in.
                Assert.Equal(7f, RuleBook.ToFloat("Infinity", 7f));
            }
            finally { Thread.CurrentThread.CurrentCulture = was; }
        }

        [Fact]
        public void SanitizeKeepsKnownAndLanvevexIdsWithGoodValues()
        {
            var src = new Dictionary<string, string>
            {
                { "stamina.attack", "450" }, { "E:HitStop", "TRUE" }, { "E:Big", "100001" }, { "E:Long", "1.00000000000000001" },
                { "other", "1" }, { "bad id", "1" }, { "stamina.jump", "x" }
            };
            // Kept: a known id, clamped, and a Lanvevex "E:" id with its toggle value written in
            // lower case. Dropped: an unknown id, an id with a space, a known id with a bad value,
            // and the over-large and over-long "E:" numbers.
            Assert.Equal(new Dictionary<string, string> { { "stamina.attack", "300" }, { "E:HitStop", "true" } }, RuleBook.Sanitize(src));
            // Of 250 valid entries, only 200 are kept.
            Assert.Equal(200, RuleBook.Sanitize(Enumerable.Range(0, 250).ToDictionary(i => "E:K" + i, i => "1")).Count);
            Assert.Empty(RuleBook.Sanitize(null));
        }
    }
}
