/*
 * Starts the stub game under dotnet with its own folder, keeps everything it prints, and lets a
 * test type commands into it. Lines arrive on the process's reader callback and are appended under
 * a lock on the builder, so Output, WaitFor and Quit always read a whole snapshot while more lines
 * keep coming. Run and RunIn start a game, send all commands in one write, quit and return the
 * full log. Longer tests keep the instance, call Send and WaitFor as they go, and end with Quit or
 * Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace EvbeTro.Tests
{
    /// <summary>The game program as a process, fed commands on standard input, with its own
    ///     BepInEx folder.</summary>
    internal sealed class GameProcess : IDisposable
    {
        /// <summary>
        /// Four levels up from the folder of the test binaries, e.g. from tests/bin/Debug/net10.0/
        /// back to the folder that holds tests and stubs.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
        /// <summary>
        /// The parent of the test output folder names the build configuration, so a Debug test run
        /// starts the Debug build of the stub game; the target folder is always net10.0.
        /// </summary>
        internal static readonly string GameFolder = Path.Combine(Root, "stubs", "Game", "bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0");

        private readonly Process _process;
        /// <summary>
        /// Written on the process's reader thread and read on the test thread, so every access
        /// takes a lock on it.
        /// </summary>
        private readonly StringBuilder _out = new StringBuilder();
        internal readonly string Dir;

        internal GameProcess(string dir, params string[] args)
        {
            // A null dir gives a fresh empty folder; passing an existing one lets a second game
            // see what an earlier game left there.
            Dir = dir ?? NewDir();
            // Redirecting input and output requires UseShellExecute to be false; standard error is
            // not captured.
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            info.ArgumentList.Add(Path.Combine(GameFolder, "Game.dll"));
            info.ArgumentList.Add("--dir");
            info.ArgumentList.Add(Dir);
            foreach (string a in args) info.ArgumentList.Add(a);
            _process = Process.Start(info);
            // Each line is stored with '\n', so tests can match a whole line such as " Close\n";
            // the null Data that ends the stream is skipped.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_out) _out.Append(e.Data).Append('\n'); };
            _process.BeginOutputReadLine();
        }

        internal static string NewDir()
        {
            // The "N" format gives 32 hex digits with no dashes, so tests running at once never
            // share a folder; nothing here deletes it afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "evbetro-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Runs the commands in a new game and returns all it printed.</summary>
        internal static string Run(string commands, params string[] args) => RunIn(null, commands, args);

        internal static string RunIn(string dir, string commands, params string[] args)
        {
            // The using kills and disposes the process even when Send or Quit throws.
            using var game = new GameProcess(dir, args);
            game.Send(commands);
            return game.Quit();
        }

        internal string Output { get { lock (_out) return _out.ToString(); } }

        internal void Send(string commands)
        {
            // Trim only strips the ends of the whole block, so a multi-line string still arrives
            // as one command per line.
            _process.StandardInput.WriteLine(commands.Trim());
            _process.StandardInput.Flush();
        }

        /// <summary>Waits until the output holds the text, and returns the output.</summary>
        internal string WaitFor(string text, int seconds = 20)
        {
            // Polls every 50 ms; on timeout the exception carries the whole output so a failing
            // test shows what the game did print.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!Output.Contains(text))
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("no \"" + text + "\" in:\n" + Output);
                Thread.Sleep(50);
            }
            return Output;
        }

        internal string Quit()
        {
            Send("quit");
            // The timed wait can return before redirected output is fully read, so the untimed
            // wait that follows makes Output hold the last lines too.
            if (!_process.WaitForExit(60000)) throw new TimeoutException("the game did not end:\n" + Output);
            _process.WaitForExit();
            return Output;
        }

        public void Dispose()
        {
            // Kill(true) also ends the process's children; a game that already quit is only
            // disposed.
            if (!_process.HasExited) _process.Kill(true);
            _process.Dispose();
        }
    }
}
