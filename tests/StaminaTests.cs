/*
 * Changes the Stamina rule values through the config entry and reads the costs the local player
 * then reports. Each command prints a line, and All collects the captured part of every match in
 * log order, so one array covers every step of a run.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace EvbeTro.Tests
{
    /// <summary>The Stamina tab's attack, roll, jump and sprint percentages on the local player.</summary>
    public class StaminaTests
    {
        private const string Set = "cfg Cynotix.EvbeTro Rules Values ";

        /// <summary>
        /// Returns capture group 1 of every regex match, in order of appearance.
        /// </summary>
        private static string[] All(string log, string pattern) => Regex.Matches(log, pattern).Select(m => m.Groups[1].Value).ToArray();

        [Fact]
        public void AttackCostIsScaledAndClamped()
        {
            // The attack's base cost is 20. At 50% it is 10, at 0% it is 0, and 450% is clamped to
            // 300%, giving 60. Writing Values again replaces the whole entry, so after a bad
            // attack value the attack goes back to 100%, giving 20.
            string log = GameProcess.Run("attack 20\n" +
                Set + "stamina.attack=50\nattack 20\n" +
                Set + "stamina.attack=0\nattack 20\n" +
                Set + "stamina.attack=450\nattack 20\n" +
                Set + "\"stamina.attack=abc;stamina.jump=50\"\nattack 20");
            Assert.Equal(new[] { "20", "10", "0", "60", "20" }, All(log, "attack: (.*)"));
        }

        [Fact]
        public void DodgeJumpAndSprintScaleFromTheBaseWithoutCompounding()
        {
            // The base is 10 each. At 50% the costs are 5, and at 200% they are 20 rather than 10,
            // so each setting scales the base, not the previous result. A rule left out or set to
            // a bad value gives 10 again.
            string log = GameProcess.Run("stamina\n" +
                Set + "\"stamina.dodge=50;stamina.jump=50;stamina.sprint=50\"\nwait 0.1\nstamina\n" +
                Set + "\"stamina.dodge=200;stamina.jump=200;stamina.sprint=200\"\nwait 0.1\nstamina\n" +
                Set + "\"stamina.dodge=100;stamina.jump=x\"\nwait 0.1\nstamina");
            Assert.Equal(new[] { "dodge 10 jump 10 run 10", "dodge 5 jump 5 run 5", "dodge 20 jump 20 run 20", "dodge 10 jump 10 run 10" },
                All(log, "(dodge .*)"));
        }

        [Fact]
        public void NewCharacterStartsFromItsOwnValues()
        {
            // Dodge at 50% still applies after leave and join. An empty Values entry puts every
            // cost back to its base.
            string log = GameProcess.Run(Set + "stamina.dodge=50\nwait 0.1\nstamina\nleave\njoin\nwait 0.1\nstamina\n" +
                Set + "\"\"\nwait 0.1\nstamina");
            Assert.Equal(new[] { "dodge 5 jump 10 run 10", "dodge 5 jump 10 run 10", "dodge 10 jump 10 run 10" }, All(log, "(dodge .*)"));
        }
    }
}
