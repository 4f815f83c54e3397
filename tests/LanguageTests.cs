/*
 * Checks that the panel's texts come from JSON files in Translations/ beside the stub game,
 * following either the game's language or the Language setting. The static constructor writes a
 * Portuguese_Brazilian file with an empty value, escapes and a repeated key, plus a file one
 * folder above Translations. The screen tests split the printed log at the setting's echoed line
 * to compare the panel before and after each change. The last test calls the plugin's private
 * reader directly through reflection to check how it treats broken text.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace EvbeTro.Tests
{
    /// <summary>The panel in the player's language, from Translations/ beside EvbeTro.dll.</summary>
    public class LanguageTests
    {
        /// <summary>
        /// Inside the shared build folder of the stub game, so every run writes into the same
        /// place.
        /// </summary>
        private static readonly string Translations = Path.Combine(GameProcess.GameFolder, "Translations");

        /// <summary>
        /// Runs once before the first test of the class, so the files exist before any game starts;
        /// WriteAllText replaces whatever a previous run left.
        /// </summary>
        static LanguageTests()
        {
            Directory.CreateDirectory(Translations);
            // "tab.stamina" is written twice so a test can see which one is kept, and the escapes
            // in "ui.by" are checked on screen.
            File.WriteAllText(Path.Combine(Translations, "Portuguese_Brazilian.json"),
                "{ \"tab.movesets\": \"Estilos\", \"ui.close\": \"Fechar\", \"tab.combat\": \"\",\n" +
                "  \"ui.by\": \"por Cynotix \\u00e9\\t\\\"x\\\"\\nz\", \"tab.stamina\": \"Vigor\", \"tab.stamina\": \"F\\u00f4lego\" }");
            // A file beside Translations/, which no Language value may reach.
            File.WriteAllText(Path.Combine(GameProcess.GameFolder, "Outside.json"), "{ \"ui.close\": \"Outside\" }");
        }

        [Fact]
        public void AutoFollowsTheGamesLanguage()
        {
            // F7 opens the panel and the first screen is English; after the game's language
            // changes, the cfg command prints the still-Auto setting and the wait lets the change
            // reach the panel before the second screen.
            string log = GameProcess.Run("key F7\nwait 0.1\nscreen\nlanguage Portuguese_Brazilian\ncfg Cynotix.EvbeTro General Language\nwait 2.2\nscreen");
            // parts[0] is the screen before the language change and parts[1] the one after it.
            string[] parts = log.Split("General / Language = Auto");
            Assert.Contains(" Close\n", parts[0]);
            Assert.Contains(" Fechar\n", parts[1]);
            Assert.Contains(" Estilos\n", parts[1]);
            // The empty "tab.combat" value and the key the file lacks both show in English.
            Assert.Contains(" Combat\n", parts[1]);
            Assert.Contains(" Ashes of War\n", parts[1]);
        }

        [Fact]
        public void LanguageSettingPicksTheFileAndFallsBackToEnglish()
        {
            const string set = "cfg Cynotix.EvbeTro General Language ";
            // Four values in order: the real file's name, a name with no file, a relative path one
            // folder up, and the outside file's name with its extension, each followed by a
            // screen.
            string log = GameProcess.Run("key F7\n" + set + "Portuguese_Brazilian\nwait 2.2\nscreen\n" +
                set + "Klingon\nwait 2.2\nscreen\n" + set + "../Outside\nwait 2.2\nscreen\n" + set + "Outside.json\nwait 2.2\nscreen");
            // parts[1] to parts[4] follow the four settings in that order.
            string[] parts = log.Split("General / Language = ");
            Assert.Contains(" Fechar\n", parts[1]);
            Assert.Contains(" Close\n", parts[2]);
            Assert.Contains(" Close\n", parts[3]);
            Assert.Contains(" Close\n", parts[4]);
            // Only the unknown name is reported, and only once.
            Assert.Single(Regex.Matches(log, "No translation file for Klingon: English is used."));
            // The two path-like values fall back to English without that message.
            Assert.DoesNotContain("No translation file for ", parts[3] + parts[4]);
        }

        [Fact]
        public void EscapesBecomeTheirCharactersAndALaterDuplicateWins()
        {
            string log = GameProcess.Run("key F7\nlanguage Portuguese_Brazilian\nwait 2.2\nscreen");
            // The screen shows é, a tab and two quotes, while the \n escape appears as a backslash
            // followed by n.
            Assert.Contains(" por Cynotix é\t\"x\"\\nz\n", log);
            // The later of the two "tab.stamina" entries wins.
            Assert.Contains(" Fôlego\n", log);
        }

        private static Dictionary<string, string> Parse(string json)
        {
            var d = new Dictionary<string, string>();
            // Lang.Parse is private and static and fills the dictionary it is given, so this
            // wrapper creates one, passes it in and returns it.
            typeof(Plugin).Assembly.GetType("EvbeTro.Lang").GetMethod("Parse", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { json, d });
            return d;
        }

        [Fact]
        public void ReaderKeepsWhatItReadUntilTheObjectOrTheTextEnds()
        {
            // Text after the closing brace is ignored and an unknown escape \q keeps just q.
            Assert.Equal(new Dictionary<string, string> { { "a", "1" }, { "b", "q" } }, Parse("{\"a\": \"1\", \"b\": \"\\q\"} \"c\": \"3\""));
            // A value cut off by the end of the text keeps what was read, its trailing backslash
            // included.
            Assert.Equal(new Dictionary<string, string> { { "a", "x\\" } }, Parse("{\"a\": \"x\\"));
            // A key with no value is dropped, while earlier pairs stay.
            Assert.Equal(new Dictionary<string, string> { { "a", "1" } }, Parse("{\"a\": \"1\", \"b\""));
            Assert.Equal(new Dictionary<string, string> { { "a", "?" } }, Parse("{\"a\": \"\\u00zz?\"}"));
        }
    }
}
