/*
 * Runs the stub game with the Lanvevex stub loaded, or left out, and checks through cfg commands
 * and printed lines how this plugin's lists limit Lanvevex's movesets and Ashes of War, and how
 * Rules entries override Lanvevex's own settings. Mine and Theirs prefix cfg commands for this
 * plugin's settings and for Lanvevex's. Each test gathers every line matching a regex from one
 * whole run and compares the sequence, so the order of commands fixes the expected arrays.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace EvbeTro.Tests
{
    /// <summary>The admin's moveset, Ash of War and rule limits, applied to Lanvevex in a single-player world.</summary>
    public class LanvevexTests
    {
        private const string Mine = "cfg Cynotix.EvbeTro ";
        private const string Theirs = "cfg com.gargantua.lanvevex ";

        [Fact]
        public void HookFindsLanvevexOrSaysOnceThatItIsMissing()
        {
            // A short wait lets the loading messages print before the game quits.
            string log = GameProcess.Run("wait 0.1");
            Assert.Contains("Lanvevex found: the admin's rules apply.", log);
            Assert.Contains("Lanvevex's Ashes of War found", log);

            // "--without Lanvevex" starts the game without that stub; the check is that the
            // missing class is reported exactly once and the plugin's own setting still answers.
            string without = GameProcess.Run("wait 3.5\ncfg Cynotix.EvbeTro General Language", "--without", "Lanvevex");
            Assert.Single(Regex.Matches(without, "settings class was not found"));
            Assert.DoesNotContain("Lanvevex found", without);
            Assert.Contains("General / Language = Auto", without);
        }

        [Fact]
        public void MovesetOutsideTheListGivesTheFirstAllowedAndTheListNarrowsTheChoices()
        {
            // The list mixes case and holds an unknown name; Lanvevex is then set to a moveset
            // outside the list, then to two inside it, then the list is emptied, then set to names
            // that are all unknown.
            string log = GameProcess.Run(
                Mine + "Movesets OneHandedSwords \"claymore, Longsword, Foo\"\n" +
                Theirs + "Movesets OneHandedSwords Rapier\nmoveset OneHandedSwords\n" +
                Theirs + "Movesets OneHandedSwords Longsword\nmoveset OneHandedSwords\n" +
                Theirs + "Movesets OneHandedSwords Claymore\nmoveset OneHandedSwords\n" +
                Theirs + "Movesets OneHandedSwords Rapier\n" + Mine + "Movesets OneHandedSwords \"\"\nmoveset OneHandedSwords\n" +
                Mine + "Movesets OneHandedSwords \"Foo, Bar\"\nmoveset OneHandedSwords");
            string[] shown = Regex.Matches(log, "moveset OneHandedSwords: (.*)").Select(m => m.Groups[1].Value).ToArray();
            // Rapier outside the list turns into the first allowed, Claymore; with an empty list,
            // or one of unknown names only, Rapier stays.
            Assert.Equal(new[] { "Claymore (greatsword)", "Longsword", "Claymore", "Rapier", "Rapier" }, shown);
            string[] choices = Regex.Matches(log, "choices: (.*)").Select(m => m.Groups[1].Value).ToArray();
            // The choices follow the list with its case corrected and Foo left out.
            Assert.Equal("Claymore, Longsword", choices[0]);
            // An empty list offers every moveset, and "Foo, Bar" offers the same.
            Assert.StartsWith("Dagger, Erdsteel Dagger", choices[3]);
            Assert.Equal(choices[3], choices[4]);
            string[] versions = Regex.Matches(log, "version: (.*)").Select(m => m.Groups[1].Value).ToArray();
            // The version stays 1 while the list holds, moves to 2 when it is emptied, and stays 2
            // for "Foo, Bar", which allows the same as an empty list.
            Assert.Equal(new[] { "1", "1", "1", "2", "2" }, versions);
        }

        [Fact]
        public void AshOfWarOutsideTheListGivesTheFirstAllowedThatResolves()
        {
            // Swords may use Kick or Stamp; then Lanvevex is set to Stamp; then bare hands get a
            // list whose first name does not resolve for them; then that list is emptied.
            string log = GameProcess.Run(
                Mine + "\"Ashes of War\" OneHandedSwords \"Kick, Stamp\"\nhold OneHandedSwords\nskill\nwheel\n" +
                Theirs + "\"Ashes of War\" OneHandedSwords Stamp\nskill\n" +
                Mine + "\"Ashes of War\" BareHands \"Dryleaf Whirlwind, Kick\"\nhold none\nskill\nwheel\n" +
                Mine + "\"Ashes of War\" BareHands \"\"\nskill");
            string[] skills = Regex.Matches(log, "skill: (.*)").Select(m => m.Groups[1].Value).ToArray();
            // Kick is the first allowed for swords, Stamp is kept as it is allowed, Kick replaces
            // Dryleaf Whirlwind for bare hands, and Palm Blast returns once no list applies.
            Assert.Equal(new[] { "Kick", "Stamp", "Kick", "Palm Blast" }, skills);
            string[] wheels = Regex.Matches(log, "wheel: (.*)").Select(m => m.Groups[1].Value).ToArray();
            // Each wheel is printed while holding swords and then bare hands.
            Assert.Equal(new[] { "Square Off, Stamp, Kick", "Kick" }, wheels);
        }

        [Fact]
        public void RulesSetLanvevexEntriesHoldThemAndPutTheOriginalBack()
        {
            const string range = Theirs + "Gameplay LockOnRange\n";
            const string hitStop = Theirs + "\"Combat (server)\" HitStop\n";
            // The rules set two Lanvevex entries, Lanvevex is then set to 33 directly, then the
            // rules are given an out-of-range number and a word that is not a bool, then emptied.
            string log = GameProcess.Run("wait 1.5\n" +
                Mine + "Rules Values \"E:LockOnRange=20;E:HitStop=false\"\n" + range + hitStop +
                Theirs + "Gameplay LockOnRange 33\n" + range +
                Mine + "Rules Values \"E:LockOnRange=999;E:HitStop=maybe\"\n" + range + hitStop +
                Mine + "Rules Values \"\"\n" + range + hitStop);
            string[] ranges = Regex.Matches(log, "Gameplay / LockOnRange = (.*)").Select(m => m.Groups[1].Value).ToArray();
            // The rule's 20 holds through the attempt to set 33, 999 shows as 60, and 25 returns
            // once the rules are empty.
            Assert.Equal(new[] { "20", "20", "20", "60", "25" }, ranges);
            string[] stops = Regex.Matches(log, "HitStop = (.*)").Select(m => m.Groups[1].Value).ToArray();
            // HitStop is false under the rule and true once the rule reads "maybe" or is gone.
            Assert.Equal(new[] { "false", "true", "true" }, stops);
        }
    }
}
