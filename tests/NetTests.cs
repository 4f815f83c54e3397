/*
 * Starts a dedicated stub server and stub clients on loopback to check that a client plays by the
 * server's lists and rules, that an admin can change them from the panel, that other players
 * cannot, and that leaving brings back the player's own config. Commands are kept in step with
 * Ask, which sends an unknown command as a marker after them and waits for the game's reply to it;
 * Until repeats Ask while settings are still arriving. The second half calls the private Pack and
 * Unpack of EvbeTro.Net through reflection and builds raw ZPackages by hand to check the wire
 * layout and the limits Unpack keeps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Xunit;

namespace EvbeTro.Tests
{
    public class NetTests
    {
        /// <summary>
        /// Knives limited to Main-gauche and Dagger with Stamp as their Ash of War, attack stamina
        /// at 50 and dodge stamina at 200.
        /// </summary>
        private const string ServerCfg = "[Movesets]\nKnives = Main-gauche,Dagger\n[Ashes of War]\nKnives = Stamp\n[Rules]\nValues = stamina.attack=50;stamina.dodge=200\n";
        /// <summary>
        /// Differs from the server in every part, so a test can tell which config applies.
        /// </summary>
        private const string OwnCfg = "[Movesets]\nKnives = Milady\n[Rules]\nValues = stamina.attack=300\n";
        private const string ServerLists = "choices: Main-gauche, Dagger";
        /// <summary>
        /// Gives each marker its own number, so a later Ask never stops at the reply to an earlier
        /// one.
        /// </summary>
        private static int _marks;

        /// <summary>
        /// Pack and Unpack run inside the test process and write through Plugin.Log, so each test
        /// gives it a source.
        /// </summary>
        public NetTests() { Plugin.Log = new ManualLogSource("test"); }

        private static string Dir(string cfg)
        {
            // A null cfg leaves the folder empty; otherwise the plugin's config file is in place
            // before the game starts.
            string dir = GameProcess.NewDir();
            if (cfg == null) return dir;
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            File.WriteAllText(Path.Combine(dir, "config", "Cynotix.EvbeTro.cfg"), cfg);
            return dir;
        }

        private static GameProcess Server(out string port, params string[] more)
        {
            // Port 0 lets the system choose a free port, which is read and released so the server
            // can listen on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            // "ann" is the admin on every server these tests start.
            var args = new List<string> { "--server", port, "--dedicated", "--admin", "ann" };
            args.AddRange(more);
            var server = new GameProcess(Dir(ServerCfg), args.ToArray());
            // Clients are started only after the server prints "listening on".
            server.WaitFor("listening on");
            return server;
        }

        private static GameProcess Client(string port, string name, string cfg = null, params string[] more)
        {
            var args = new List<string> { "--connect", port, "--name", name };
            args.AddRange(more);
            return new GameProcess(Dir(cfg), args.ToArray());
        }

        // What the commands printed: the unknown command after them is answered once they ran.
        private static string Ask(GameProcess game, string commands)
        {
            // The output length before sending marks where this call's text begins.
            int from = game.Output.Length;
            string mark = "mark" + ++_marks;
            game.Send(commands + "\n" + mark);
            return game.WaitFor("unknown command: " + mark).Substring(from);
        }

        // The commands, run again until they print the text, for at most that long.
        private static string Until(GameProcess game, string commands, string text, double seconds = 10)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            string seen;
            // Each Ask may itself wait up to WaitFor's 20 seconds, and the deadline is only
            // checked between attempts.
            while (!(seen = Ask(game, commands)).Contains(text))
                if (DateTime.UtcNow > until) throw new TimeoutException("no \"" + text + "\" in:\n" + seen);
            return seen;
        }

        [Fact]
        public void AClientPlaysByTheServersListsAndRules()
        {
            using var server = Server(out string port);
            using var bob = Client(port, "bob", OwnCfg);
            // Until waits for the server's lists to reach the client before anything is checked.
            Until(bob, "moveset Knives", ServerLists);
            // Attack stamina 50 turns 20 into 10 and dodge stamina 200 appears as dodge 20; bob's
            // own 300 would have given 60.
            string seen = Ask(bob, "hold Knives\nskill\nstamina\nattack 20");
            Assert.Contains("skill: Stamp", seen);
            Assert.Contains("dodge 20 jump 10 run 10", seen);
            Assert.Contains("attack: 10", seen);
        }

        [Fact]
        public void AnAdminOnAClientChangesTheServersListsAndRules()
        {
            using var server = Server(out string port);
            using var bob = Client(port, "bob");
            using var ann = Client(port, "ann");
            Until(bob, "moveset Knives", ServerLists);
            Until(ann, "moveset Knives", ServerLists);
            // ann adds Milady to Knives and resets Stamina, which removes the attack rule and
            // keeps the dodge rule, as the server's file shows below.
            string panel = Ask(ann, "key F7\nscreen\nclick Movesets\nclick Knives\nclick Milady\nclick Stamina\nclick Reset\nwait 0.3\nscreen");
            Assert.Contains("You are an admin: what you change here goes to the server", panel);
            Assert.Contains("Sent to the server.", panel);

            // Without the attack rule, 20 stays 20 on bob's client once the change arrives, within
            // one second.
            string seen = Until(bob, "attack 20\nmoveset Knives", "attack: 20", 1);
            Assert.Contains(ServerLists + ", Milady", seen);
            // The server writes the accepted change to its own config file.
            string cfg = File.ReadAllText(Path.Combine(server.Dir, "config", "Cynotix.EvbeTro.cfg"));
            Assert.Contains("Knives = Main-gauche,Dagger,Milady", cfg);
            Assert.Contains("Values = stamina.dodge=200\n", cfg);
        }

        [Fact]
        public void APlayerWhoIsNotAnAdminCannotChangeTheServersLists()
        {
            using var server = Server(out string port);
            using var carl = Client(port, "carl");
            // bob names himself admin on his own client, but the server's admin is ann only.
            using var bob = Client(port, "bob", null, "--admin", "bob");
            Until(carl, "moveset Knives", ServerLists);
            // carl, who is no admin, cannot open the panel at all.
            Assert.Contains("message: Only server admins can open EvbeTro.", Ask(carl, "key F7"));

            Until(bob, "moveset Knives", ServerLists);
            // bob's client sends the change, the server refuses it with a warning, and its value
            // stays as it was.
            Assert.Contains("Sent to the server.", Ask(bob, "key F7\nclick Movesets\nclick Knives\nclick Milady\nwait 0.3\nscreen"));
            server.WaitFor("[Warning:EvbeTro] A player who is not an admin tried to change the EvbeTro settings.");
            Assert.Contains("Movesets / Knives = Main-gauche,Dagger\n", Ask(server, "cfg Cynotix.EvbeTro Movesets Knives"));
        }

        [Fact]
        public void AClientOfAServerWithoutEvbeTroIsToldSo()
        {
            using var server = Server(out string port, "--without", "EvbeTro");
            using var ann = Client(port, "ann");
            ann.WaitFor("connected to");
            // The half-second wait comes before F7, once the client is connected.
            Assert.Contains("message: This server does not run EvbeTro.", Ask(ann, "wait 0.5\nkey F7"));
        }

        [Fact]
        public void LeavingBringsBackTheOwnConfigAndJoiningTheServersLists()
        {
            using var server = Server(out string port);
            using var bob = Client(port, "bob", OwnCfg);
            Until(bob, "moveset Knives", ServerLists);
            // After leaving, Knives offer only bob's Milady and attack 20 gives 60 from his
            // stamina.attack of 300; Until then checks the server's lists come back after joining
            // again.
            string own = Ask(bob, "leave\nmoveset Knives\njoin\nattack 20\nleave\njoin " + port);
            Assert.Contains("choices: Milady\n", own);
            Assert.Contains("attack: 60", own);
            Until(bob, "moveset Knives", ServerLists);
        }

        // ---- the package itself ----

        private static readonly Type NetType = typeof(Plugin).Assembly.GetType("EvbeTro.Net");

        /// <summary>
        /// The two true arguments are the Lanvevex and admin flags that Unpack returns as Eld and
        /// Admin.
        /// </summary>
        private static ZPackage Pack(string[] raw, Dictionary<string, string> rules, string[] ashes) =>
            (ZPackage)NetType.GetMethod("Pack", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { raw, rules, true, ashes, true });

        /// <summary>
        /// Unpack gets a new package built from the bytes, so reading starts at the beginning.
        /// </summary>
        private static Net.Msg Unpack(ZPackage pkg) =>
            (Net.Msg)NetType.GetMethod("Unpack", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new ZPackage(pkg.GetArray()) });

        /// <summary>
        /// Writes ints and strings only, in the order given.
        /// </summary>
        private static ZPackage Package(params object[] items)
        {
            var p = new ZPackage();
            foreach (object o in items)
                if (o is int i) p.Write(i); else p.Write((string)o);
            return p;
        }

        // A message of that version with that many pairs of types, rules and ashes.
        private static ZPackage Message(int version, int types, int rules, int ashes)
        {
            // Version, type pairs, a zero Lanvevex flag, rule pairs, ash pairs and a zero admin
            // flag.
            var p = new ZPackage();
            p.Write(version);
            Pairs(p, types);
            p.Write(0);
            Pairs(p, rules);
            Pairs(p, ashes);
            p.Write(0);
            return p;
        }

        private static void Pairs(ZPackage p, int n)
        {
            p.Write(n);
            // The keys k0, k1 and so on are no real names, so these messages test the counts only.
            for (int i = 0; i < n; i++) { p.Write("k" + i); p.Write("v"); }
        }

        [Fact]
        public void PackWritesTheLayoutUnpackReadsBack()
        {
            // Position 3 of Rules.Types is Knives, as the layout below shows.
            var raw = new string[Rules.Types.Length];
            raw[3] = "Dagger,Milady";
            var rules = new Dictionary<string, string> { { "stamina.attack", "50" }, { "E:HitStop", "false" } };
            ZPackage p = Pack(raw, rules, new[] { "Kick", "Stamp" });

            // Version, movesets by type name, Lanvevex flag, rules, ashes by type name, admin flag
            var layout = new List<object> { 4, Rules.Types.Length };
            // Every type is written by name, with an empty string where raw holds null.
            foreach (string type in Rules.Types) layout.AddRange(new[] { type, type == "Knives" ? "Dagger,Milady" : "" });
            // A Lanvevex flag of 1, two rules, two ashes keyed by BareHands and OneHandedSwords
            // for positions 0 and 1, and an admin flag of 1.
            layout.AddRange(new object[] { 1, 2, "stamina.attack", "50", "E:HitStop", "false", 2, "BareHands", "Kick", "OneHandedSwords", "Stamp", 1 });
            Assert.Equal(Package(layout.ToArray()).GetArray(), p.GetArray());

            Net.Msg msg = Unpack(p);
            Assert.Equal("Dagger,Milady", msg.Movesets[3]);
            // A type sent with an empty list comes back as an empty string, not null.
            Assert.Equal("", msg.Movesets[0]);
            Assert.Equal(rules, msg.Rules);
            Assert.True(msg.Eld);
            // Positions with no ash sent come back null.
            Assert.Equal(new[] { "Kick", "Stamp", null }, msg.Ashes[..3]);
            Assert.True(msg.Admin);
        }

        [Fact]
        public void UnpackDropsAMessageWithACountOutOfRange()
        {
            // 64 types, 300 rules and 64 ashes are accepted; one more of any, or a negative count,
            // makes Unpack return null.
            Assert.NotNull(Unpack(Message(4, 64, 300, 64)));
            Assert.Null(Unpack(Message(4, 65, 0, 0)));
            Assert.Null(Unpack(Message(4, -1, 0, 0)));
            Assert.Null(Unpack(Message(4, 0, 301, 0)));
            Assert.Null(Unpack(Message(4, 0, -1, 0)));
            Assert.Null(Unpack(Message(4, 0, 0, 65)));
            Assert.Null(Unpack(Message(4, 0, 0, -1)));
        }

        [Fact]
        public void UnpackDropsUnknownTypesAndEmptyKeys()
        {
            // Bows is skipped and Knives kept, the rule with an empty key is dropped, and the only
            // ash is keyed by Crossbows and is dropped too.
            Net.Msg msg = Unpack(Package(4, 2, "Bows", "Dagger", "Knives", "Milady", 0, 2, "", "50", "stamina.jump", "40", 1, "Crossbows", "Kick", 0));
            Assert.Equal("Milady", msg.Movesets[3]);
            // Types the message did not name stay null.
            Assert.Single(msg.Movesets, m => m != null);
            Assert.Equal(new Dictionary<string, string> { { "stamina.jump", "40" } }, msg.Rules);
            Assert.All(msg.Ashes, Assert.Null);
        }

        [Fact]
        public void AMessageOfAnotherVersionIsIgnoredWithOneWarning()
        {
            var log = new StringWriter();
            TextWriter was = System.Console.Out;
            // Console output is captured to count the warning and restored in finally so later
            // tests print normally.
            System.Console.SetOut(log);
            try
            {
                Assert.Null(Unpack(Message(3, 0, 0, 0)));
                // Both an older and a newer version are rejected.
                Assert.Null(Unpack(Message(5, 0, 0, 0)));
            }
            finally { System.Console.SetOut(was); }
            // Two rejected messages give only one warning.
            Assert.Single(Regex.Matches(log.ToString(), "another version of this mod"));
        }
    }
}
