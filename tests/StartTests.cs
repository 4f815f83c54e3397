/*
 * Starts the game in a fresh directory and checks the load message and the config file the plugin
 * writes, with its sections and default entries. The second test sets entries with cfg, restarts
 * in the same directory and checks that the value stayed and unknown entries were not written.
 */
using System.IO;
using Xunit;

namespace EvbeTro.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartLoadsThePluginAndWritesItsConfig()
        {
            string dir = GameProcess.NewDir();
            // A short wait is enough for the plugin to load and write its config file.
            string log = GameProcess.RunIn(dir, "wait 0.2");

            Assert.Contains("Loading [EvbeTro 0.1.2]", log);
            string cfg = File.ReadAllText(Path.Combine(dir, "config", "Cynotix.EvbeTro.cfg"));
            Assert.Contains("PanelKey = F7", cfg);
            Assert.Contains("Language = Auto", cfg);
            Assert.Contains("[Movesets]", cfg);
            Assert.Contains("BareHands = ", cfg);
            Assert.Contains("ThrowingAxes = ", cfg);
            Assert.Contains("[Ashes of War]", cfg);
            Assert.Contains("[Rules]", cfg);
            Assert.Contains("## The rules the admin set in the panel", cfg);
        }

        [Fact]
        public void ValueSetWithCfgSurvivesARestart()
        {
            string dir = GameProcess.NewDir();
            // Only the first command names a real entry. The other two use an unknown key and an
            // unknown section, and each prints a "no entry" line.
            string first = GameProcess.RunIn(dir, "cfg Cynotix.EvbeTro Movesets Knives \"dagger, Foo\"\ncfg Cynotix.EvbeTro Movesets Nothing x\ncfg Cynotix.EvbeTro Nowhere Knives x");
            Assert.Contains("no entry Movesets / Nothing", first);
            Assert.Contains("no entry Nowhere / Knives", first);

            string second = GameProcess.RunIn(dir, "cfg Cynotix.EvbeTro Movesets Knives");
            // The value is kept as typed, in lower case and with the unknown Foo, not parsed
            // against known names.
            Assert.Contains("Movesets / Knives = dagger, Foo", second);
            // Unknown entries are never added to the file.
            Assert.DoesNotContain("Nothing", File.ReadAllText(Path.Combine(dir, "config", "Cynotix.EvbeTro.cfg")));
        }
    }
}
