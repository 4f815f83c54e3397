/*
 * Drives a scripted game through the F7 panel and the config manager's checklist, and checks the
 * printed screens and config entries. Run feeds one command script to a new game and splits what
 * it prints at each "mark", so s[0], s[1] and so on are the outputs between marks, in order. Each
 * test clicks, drags or ticks, waits 0.3 s where a change must be saved first, then prints a
 * config entry or the game's own view of a value. Lanvevex's entries are read from its own config
 * section through the Elden prefix.
 */
using System;
using System.Linq;
using Xunit;

namespace EvbeTro.Tests
{
    /// <summary>The panel (F7) and the config manager's checklist, through the game program at its
    ///     1920x1080 screen. A slider's track runs from x 1195.44 to 1379.04; the first rule row's
    ///     track is at y 278, each next row 77.76 lower.</summary>
    public class PanelTests
    {
        /// <summary>
        /// Prefix for reading Lanvevex's own config entries: the test appends a section in quotes
        /// and a key, and the game prints "Key = value".
        /// </summary>
        private const string Elden = "cfg com.gargantua.lanvevex ";
        /// <summary>
        /// Prints the entry where the panel keeps the rules as ";"-separated id=value pairs, with
        /// "E:" before Lanvevex keys.
        /// </summary>
        private const string Values = "cfg Cynotix.EvbeTro Rules Values";
        private const string Knives = "cfg Cynotix.EvbeTro Movesets Knives";

        /// <summary>Runs the commands in a new game and returns what it printed, cut at each
        ///     "mark" line.</summary>
        private static string[] Run(string commands, params string[] args) =>
            GameProcess.Run(commands.Replace("mark", "cfg Cynotix.EvbeTro mark mark"), args)
                .Split("no entry mark / mark");

        /// <summary>
        /// Asserts that every text occurs in the printed output, stopping at the first one missing.
        /// </summary>
        private static void Has(string printed, params string[] texts)
        {
            foreach (string t in texts) Assert.Contains(t, printed);
        }

        [Fact]
        public void F7EscapeCloseAndTheConsoleCommandOpenAndCloseIt()
        {
            // Marks split the output into seven parts: s[0] is the open panel; s[1] after F7
            // again; s[2] after Escape; s[3] after Close; s[4] after F7 with the console and then
            // chat focused; s[5] after the evbetro_config console command; s[6] after F7 once the
            // player has left.
            string[] s = Run("key F7\nscreen\nmark\nkey F7\nscreen\nmark\nkey F7\nkey Escape\nscreen\nmark\n" +
                             "key F7\nclick Close\nscreen\nmark\nfocus console\nkey F7\nscreen\nfocus chat\nkey F7\nscreen\n" +
                             "focus none\nmark\nconsole evbetro_config\nscreen\nmark\nclick Close\nleave\nkey F7\nscreen");

            foreach (string t in new[] { "What you change here is saved and sent to every player.", "Movesets", "Ashes of War",
                         "Combat", "Stamina", "Gameplay", "Discord", "GitHub", "Close" })
                Assert.Contains(" " + t + "\n", s[0]);
            Assert.DoesNotContain("Allow all", s[0]);
            // The "Discord" link label shows only while the panel is open, so its absence in every
            // other part means the panel stayed closed.
            Assert.DoesNotContain("Discord", s[1] + s[2] + s[3] + s[4] + s[6]);
            Assert.Contains("Discord", s[5]);
        }

        [Fact]
        public void MovesetsAreRankedInPickOrderSavedAndPlayed()
        {
            // Picks Claymore, Dagger and Milady for Knives, then clicks the "#2  Dagger" row to
            // unpick it, then "Allow all", then scrolls and prints the screen again.
            string[] s = Run("key F7\nclick Movesets\nclick Knives\nclick Claymore\nclick Dagger\nclick Milady\nwait 0.3\n" +
                             "screen\n" + Knives + "\nmoveset Knives\nmark\n" +
                             "click \"#2  Dagger\"\nwait 0.3\nscreen\n" + Knives + "\nmoveset Knives\nmark\n" +
                             "click \"Allow all (this type)\"\nwait 0.3\nscreen\n" + Knives + "\nmark\nscroll 900 600 100\nscreen");

            // Pick order sets the ranks #1 to #3 and is the saved order. "Bare hands   (all)"
            // shows an untouched type as unlimited.
            Has(s[0], "#1  Claymore", "#2  Dagger", "#3  Milady", "Knives   (3)", "Bare hands   (all)",
                "Saved and sent to the players.", "Movesets / Knives = Claymore,Dagger,Milady", "moveset Knives: Dagger");
            // Backhand Blade is not on the first screen; s[3] finds it only after the scroll.
            Assert.DoesNotContain("Backhand Blade", s[0]);
            // Removing #2 moves Milady up to #2, and the count drops to 2.
            Has(s[1], "#1  Claymore", "#2  Milady", "Knives   (2)", "Movesets / Knives = Claymore,Milady",
                         "moveset Knives: Claymore (greatsword)", "choices: Claymore, Milady");
            Assert.Contains("Knives   (all)", s[2]);
            // Allow all saves an empty list, which the type row shows as "(all)".
            Assert.Contains("Movesets / Knives = \n", s[2]);
            Assert.Contains("Backhand Blade", s[3]);
        }

        [Fact]
        public void EditsGoOutTogetherOnceTheyPause()
        {
            // Clicks Dagger and prints Knives at once, before the wait, then makes three more
            // picks and waits 0.3 s before printing again.
            string[] s = Run("key F7\nclick Movesets\nclick Knives\nclick Dagger\n" + Knives + "\nscreen\nmark\n" +
                             "click Claymore\nclick Milady\nclick Longsword\nwait 0.3\n" + Knives + "\nmoveset Knives");

            // Right after the click the entry is still empty, so a change is not saved the moment
            // it is made.
            Assert.Contains("Movesets / Knives = \n", s[0]);
            Assert.Contains("Changes are saved and sent to every player as you make them.", s[0]);
            // All four picks appear together, in click order, and "version: 1" is expected after
            // that single save.
            Assert.Contains("Movesets / Knives = Dagger,Claymore,Milady,Longsword", s[1]);
            Assert.Contains("version: 1", s[1]);
        }

        [Fact]
        public void AshesOfWarAreLimitedAndBareHandsOfferTheirOwn()
        {
            // Opens the Ashes of War tab, then picks Stamp and Square Off for Knives and uses the
            // skill while holding Knives.
            string[] s = Run("key F7\nclick \"Ashes of War\"\nscreen\nmark\nclick Knives\nclick Stamp\nclick \"Square Off\"\n" +
                             "wait 0.3\nscreen\ncfg Cynotix.EvbeTro \"Ashes of War\" Knives\nhold Knives\nskill");

            // The tab's first screen must list Kick, Palm Blast and Dryleaf Whirlwind and must not
            // list Spinning Slash.
            Has(s[0], "Kick", "Palm Blast", "Dryleaf Whirlwind");
            Assert.DoesNotContain("Spinning Slash", s[0]);
            Has(s[1], "#1  Stamp", "#2  Square Off", "Knives   (2)", "Ashes of War / Knives = Stamp,Square Off", "skill: Stamp");
        }

        [Fact]
        public void RuleTabsSetLanvevexsEntriesAndResetARow()
        {
            // Sets Stamina's sneaking toggle ON, then OFF, turns Gameplay's toggle OFF and drags
            // the first Combat slider. After that it clicks Reset. Each step is followed by a
            // print of Values and of Lanvevex's matching entries.
            string[] s = Run("wait 1.5\nkey F7\nclick Stamina\nscreen\nclick ON\nwait 0.3\n" + Elden + "\"Stamina (server)\" SneakStamina\nmark\n" +
                             "click OFF\nclick Gameplay\nclick OFF\nclick Combat\ndrag 1250 278 1285 278\nwait 0.3\nscreen\n" + Values + "\n" +
                             Elden + "\"Stamina (server)\" SneakStamina\n" + Elden + "General Enabled\n" + Elden + "\"Combat (server)\" DamageScale\nmark\n" +
                             "click Reset\nwait 0.3\nscreen\n" + Values + "\n" + Elden + "\"Combat (server)\" DamageScale");

            // The Stamina tab's row labels in the order they must appear on screen.
            string[] rows = { "Attack stamina", "Roll and backstep stamina", "Jump stamina", "Sprint stamina",
                "Stamina regeneration", "Sneaking uses stamina", "Gear weight penalties", "Attack with low stamina" };
            // IndexOf returns -1 for a missing row. Checking that at[0] is positive and that the
            // list is already sorted rules out both missing and misordered rows.
            int[] at = rows.Select(r => s[0].IndexOf(" " + r + "\n", StringComparison.Ordinal)).ToArray();
            Assert.True(at[0] > 0 && at.SequenceEqual(at.OrderBy(i => i)), s[0]);
            Assert.Contains("SneakStamina = true", s[0]);
            // Rule pairs are saved in the order they were first set, and each value is also
            // written into Lanvevex's own entry.
            Has(s[1], "● Set by the admin", "Rules / Values = E:SneakStamina=false;E:Enabled=false;E:DamageScale=2.45",
                "SneakStamina = false", "Enabled = false", "DamageScale = 2.45");
            Assert.DoesNotContain("Set by the admin", s[2]);
            // Reset removes only the Combat pair, and Lanvevex's DamageScale goes back to 1. The
            // pairs the other tabs set stay.
            Assert.Contains("Rules / Values = E:SneakStamina=false;E:Enabled=false\n", s[2]);
            Assert.Contains("DamageScale = 1\n", s[2]);
        }

        [Fact]
        public void SlidersSnapToTheirStepAndStayInTheirRange()
        {
            // Rows are 77.76 apart from y 278, so y 356 is the second row (roll and backstep) and
            // y 589 is the fifth (stamina regeneration). The first drag ends at (1300 − 1195.44) /
            // 183.6 ≈ 0.57 of a 0–300 track, about 171%. The test expects that to snap to 170%.
            // The second drag goes past the track's end and the third starts before it.
            string[] s = Run("wait 1.5\nkey F7\nclick Stamina\ndrag 1250 278 1300 278\ndrag 1250 356 1500 356\ndrag 1250 589 1100 589\n" +
                             "wait 0.3\nscreen\n" + Values + "\n" + Elden + "\"Stamina (server)\" StaminaRegenRate\nattack 20\nstamina");

            // The 170% attack setting turns the 20-point attack into 34. Dodge pinned at 300% and
            // regeneration at its lowest are still within range, and the printed stamina reads
            // "dodge 30 jump 10 run 10".
            Has(s[0], " 170%\n", " 300%\n", " 10%\n", "stamina.attack=170", "stamina.dodge=300", "E:StaminaRegenRate=10",
                "StaminaRegenRate = 10\n", "attack: 34", "dodge 30 jump 10 run 10");
        }

        [Fact]
        public void NormalValuesResetOnlyThisPage()
        {
            // Turns Gameplay's toggle OFF, then changes an attack slider and the sneaking toggle
            // on Stamina, then clicks "Normal values (this page)" on Stamina.
            string[] s = Run("wait 1.5\nkey F7\nclick Gameplay\nclick OFF\nclick Stamina\ndrag 1250 278 1300 278\nclick ON\nwait 0.3\n" +
                             "click \"Normal values (this page)\"\nwait 0.3\nscreen\n" + Values + "\n" +
                             Elden + "\"Stamina (server)\" SneakStamina\n" + Elden + "General Enabled\nattack 20");

            Assert.DoesNotContain("Set by the admin", s[0]);
            // Only the Gameplay pair is left, and the attack is back to its base of 20.
            Has(s[0], "Rules / Values = E:Enabled=false\n", "SneakStamina = false", "Enabled = false", "attack: 20");
        }

        [Fact]
        public void WithoutLanvevexCombatAndGameplayHaveNothingToShowAndMovesetNamesAreKept()
        {
            // Starts the game with Lanvevex absent and Knives preset to two names. It prints the
            // Combat, Gameplay and Stamina tabs, then clicks Spears and Claymore, and then adds
            // Milady to Knives through the checklist.
            string[] s = Run(Knives + " \"Backhand Blade,Dagger\"\nwait 1.5\nkey F7\nclick Combat\nscreen\nmark\nclick Gameplay\nscreen\nmark\n" +
                             "click Stamina\nscreen\nmark\nclick Movesets\nclick Spears\nclick Claymore\nwait 0.3\n" + Knives + "\n" +
                             "configmanager Movesets Knives Choose\nconfigmanager Movesets Knives Milady\n" + Knives, "--without", "Lanvevex");

            const string nothing = "Nothing to show here: Lanvevex was not found on this machine.";
            Assert.Contains(nothing, s[0]);
            Assert.Contains(nothing, s[1]);
            // Stamina still shows its own rows, but not regeneration, which is a Lanvevex entry.
            Assert.DoesNotContain(nothing, s[2]);
            Assert.Contains("Sprint stamina", s[2]);
            Assert.DoesNotContain("Stamina regeneration", s[2]);
            // The Knives names survive the moveset clicks on another type, and the checklist
            // appends Milady after them.
            Has(s[3], "Movesets / Knives = Backhand Blade,Dagger\n", "Movesets / Knives = Backhand Blade,Dagger,Milady");
        }

        [Fact]
        public void DiscordAndGitHubOpenTheirLinks()
        {
            // Clicks the two link buttons. The game logs each address it opens.
            string log = GameProcess.Run("key F7\nclick Discord\nclick GitHub");

            Assert.Contains("open: https://chat.example/invite", log);
            Assert.Contains("open: https://code.example/evbetro", log);
        }

        [Fact]
        public void ConfigManagerShowsTheMovesetsWithTheirChecklist()
        {
            // Lists every entry in the config manager, opens Knives' checklist, ticks Claymore and
            // then Dagger, and at the end picks "Clear (allow all)".
            string[] s = Run("configmanager\nmark\nconfigmanager Movesets Knives Choose\nmark\nconfigmanager Movesets Knives Claymore\n" +
                             "configmanager Movesets Knives Dagger\n" + Knives + "\nmoveset Knives\nmark\n" +
                             "configmanager Movesets Knives \"Clear (allow all)\"\n" + Knives);

            // Keeps only the "Section / Key = value" lines of the listing.
            string[] listed = s[0].Split('\n').Where(l => l.Contains(" / ")).ToArray();
            // The Movesets entries must come in exactly the order of Rules.Types, each one empty.
            Assert.Equal(Rules.Types.Select(t => "Movesets / " + t + " = "), listed.Where(l => l.StartsWith("Movesets")));
            Assert.DoesNotContain(listed, l => l.StartsWith("Ashes of War") || l.StartsWith("Rules"));
            Assert.Contains("All movesets (no limit)", s[1]);
            Assert.Contains("Backhand Blade", s[1]);
            // Tick order gives the ranks, and the saved value follows the same order.
            Has(s[2], "2 allowed: Claymore, Dagger", "Claymore  (#1)", "Dagger  (#2)",
                "Movesets / Knives = Claymore,Dagger", "choices: Claymore, Dagger");
            Assert.Contains("Movesets / Knives = \n", s[3]);
        }

        [Fact]
        public void ChecklistRenumbersWhenANameIsUnticked()
        {
            // Presets Knives to Dagger, Claymore and Milady, unticks "Dagger  (#1)", then ticks
            // Dagger again.
            string[] s = Run(Knives + " \"Dagger,Claymore,Milady\"\nconfigmanager Movesets Knives Choose\nmark\n" +
                             "configmanager Movesets Knives \"Dagger  (#1)\"\n" + Knives + "\nmark\nconfigmanager Movesets Knives Dagger\n" + Knives);

            // The remaining names renumber from #1 with no gap.
            Has(s[1], "Claymore  (#1)", "Milady  (#2)", "Movesets / Knives = Claymore,Milady\n");
            // A name ticked again goes to the end, as #3, not back to its old place.
            Assert.Contains("Dagger  (#3)", s[2]);
            Assert.Contains("Movesets / Knives = Claymore,Milady,Dagger", s[2]);
        }
    }
}
