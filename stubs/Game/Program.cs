// The game program: plays the part of BepInEx and the game. It loads the plugins from its own
// output folder, runs frames about 60 times a second (each plugin's Update, then its OnGUI for
// Layout, for the pending mouse event and for Repaint), and between frames runs the commands
// read from standard input, one a line. See README.md for the options and the commands.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

internal static class Program
{
    private static readonly List<(BaseUnityPlugin plugin, MethodInfo update, MethodInfo onGui)> Plugins = new List<(BaseUnityPlugin, MethodInfo, MethodInfo)>();
    private static readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
    private static readonly Queue<Event> Mouse = new Queue<Event>();
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static Vector2 _mouse = new Vector2(-1f, -1f);
    private static float _waitUntil;
    private static bool _quit;

    private static bool _dedicated;
    private static string _name = "player";
    private static readonly List<string> Admins = new List<string>();

    private static int Main(string[] args)
    {
        string dir = "BepInEx";
        int server = 0, connect = 0;
        var without = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            string next = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--server": server = int.Parse(next); i++; break;
                case "--connect": connect = int.Parse(next); i++; break;
                case "--dedicated": _dedicated = true; break;
                case "--name": _name = next; i++; break;
                case "--admin": Admins.Add(next); i++; break;
                case "--dir": dir = next; i++; break;
                case "--without": without.Add(next); i++; break;
                default:
                    System.Console.Error.WriteLine("unknown option: " + args[i]);
                    return 2;
            }
        }

        string folder = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        Load(folder, Path.Combine(Path.GetFullPath(dir), "config"), without);

        if (server > 0)
        {
            World(true);
            ZNet.instance.StartServer(server);
            System.Console.WriteLine("listening on 127.0.0.1:" + server);
        }
        else if (connect > 0) Join(connect);
        else World(true);

        new Thread(() =>
        {
            string line;
            while ((line = System.Console.In.ReadLine()) != null) Lines.Add(line);
            Lines.Add("quit");
        }) { IsBackground = true }.Start();

        while (!_quit)
        {
            Frame();
            ZNet.instance?.Update();
            if (Mouse.Count == 0 && Input.Down.Count == 0 && Time.unscaledTime >= _waitUntil && Lines.TryTake(out string line))
            {
                try { Run(Split(line)); }
                catch (Exception e) { System.Console.WriteLine("error: " + e.Message); }
            }
            int sleep = (int)(Time.frameCount * 1000f / 60f - Clock.ElapsedMilliseconds);
            if (sleep > 0) Thread.Sleep(sleep);
        }
        ZNet.instance?.Shutdown();
        return 0;
    }

    private static void Load(string folder, string config, List<string> without)
    {
        foreach (BaseUnityPlugin p in Chainloader.Start(folder, config, without))
        {
            Type t = p.GetType();
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            Plugins.Add((p, t.GetMethod("Update", all), t.GetMethod("OnGUI", all)));
        }
    }

    private static void Frame()
    {
        Time.frameCount++;
        Time.unscaledTime = (float)Clock.Elapsed.TotalSeconds;
        foreach (var p in Plugins) Call(p.plugin, p.update);
        // Unity sends a Layout event before every other event, Repaint included, while this loop
        // sends one Layout per frame, followed by at most one mouse event and then Repaint.
        Pass(new Event { type = EventType.Layout });
        if (Mouse.Count > 0) Pass(Mouse.Dequeue());
        Pass(new Event { type = EventType.Repaint });
        Input.Down.Clear();
    }

    private static void Pass(Event e)
    {
        if (e.type != EventType.Layout && e.type != EventType.Repaint) _mouse = e.mousePosition;
        e.mousePosition = _mouse;
        Event.current = e;
        GUI.screenMouse = _mouse;
        GUI.BeginPass();
        foreach (var p in Plugins) Call(p.plugin, p.onGui);
    }

    private static void Call(BaseUnityPlugin plugin, MethodInfo m)
    {
        try { m?.Invoke(plugin, null); }
        catch (TargetInvocationException e) { System.Console.WriteLine("error in " + plugin.Info.Metadata.Name + ": " + e.InnerException); }
    }

    /// <summary>A single-player world, or a server's, with the local player unless dedicated.</summary>
    private static void World(bool server)
    {
        ZNet.instance = new ZNet(server, Admins) { m_localName = _name };
        if (_dedicated && server) return;
        Player.m_localPlayer = new Player();
        Chat.instance = new Chat();
    }

    private static void Join(int port)
    {
        World(false);
        if (ZNet.instance.Connect(port)) System.Console.WriteLine("connected to 127.0.0.1:" + port);
        else
        {
            System.Console.WriteLine("could not connect to 127.0.0.1:" + port);
            Leave();
        }
    }

    private static void Leave()
    {
        ZNet.instance?.Shutdown();
        ZNet.instance = null;
        Player.m_localPlayer = null;
        Chat.instance = null;
        global::Console.visible = false;
    }

    /// <summary>Words split at spaces; a double-quoted part keeps its spaces.</summary>
    private static string[] Split(string line)
    {
        var words = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool quoted = false, any = false;
        foreach (char c in line)
        {
            if (c == '"') { quoted = !quoted; any = true; }
            else if (c == ' ' && !quoted)
            {
                if (any) words.Add(cur.ToString());
                cur.Clear();
                any = false;
            }
            else { cur.Append(c); any = true; }
        }
        if (any) words.Add(cur.ToString());
        return words.ToArray();
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    private static string Num(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    private static void Run(string[] a)
    {
        if (a.Length == 0) return;
        switch (a[0])
        {
            case "quit": _quit = true; break;
            case "wait": _waitUntil = (float)Clock.Elapsed.TotalSeconds + F(a[1]); break;
            case "cfg": Cfg(a); break;
            case "leave": Leave(); break;
            case "join":
                if (ZNet.instance != null) System.Console.WriteLine("leave the world first");
                else if (a.Length > 1) Join(int.Parse(a[1]));
                else World(true);
                break;
            case "key": Input.Down.Add((KeyCode)Enum.Parse(typeof(KeyCode), a[1], true)); break;
            case "click": Click(a); break;
            case "drag":
                Mouse.Enqueue(new Event { type = EventType.MouseDown, mousePosition = new Vector2(F(a[1]), F(a[2])) });
                Mouse.Enqueue(new Event { type = EventType.MouseDrag, mousePosition = new Vector2(F(a[3]), F(a[4])) });
                Mouse.Enqueue(new Event { type = EventType.MouseUp, mousePosition = new Vector2(F(a[3]), F(a[4])) });
                break;
            case "scroll":
                Mouse.Enqueue(new Event { type = EventType.ScrollWheel, mousePosition = new Vector2(F(a[1]), F(a[2])), delta = new Vector2(0f, F(a[3])) });
                break;
            case "screen":
                foreach (Drawn d in GUI.drawing)
                    System.Console.WriteLine(Num(d.rect.x) + " " + Num(d.rect.y) + " " + Num(d.rect.width) + " " + Num(d.rect.height) + " " + (d.text ?? "").Replace("\n", "\\n"));
                break;
            case "console":
                string[] words = Split(string.Join(" ", a.Skip(1)));
                if (words.Length > 0 && Terminal.commands.TryGetValue(words[0], out var cmd))
                    cmd.RunAction(new Terminal.ConsoleEventArgs { Args = words, FullLine = string.Join(" ", words) });
                else System.Console.WriteLine("unknown console command: " + string.Join(" ", words));
                break;
            case "focus":
                global::Console.visible = a[1] == "console";
                if (Chat.instance != null) Chat.instance.focused = a[1] == "chat";
                break;
            case "configmanager": ConfigManager(a); break;
            case "hold":
                if (Player.m_localPlayer == null) { System.Console.WriteLine("no player"); break; }
                Player.m_localPlayer.m_rightItem = a[1] == "none" ? null : new ItemDrop.ItemData { m_weaponType = a[1] };
                break;
            case "moveset":
            case "skill":
            case "wheel":
                if (!Chainloader.PluginInfos.ContainsKey("com.gargantua.lanvevex")) System.Console.WriteLine("Lanvevex is not loaded");
                else LanvevexCommands.Run(a);
                break;
            case "attack":
                if (Player.m_localPlayer == null) { System.Console.WriteLine("no player"); break; }
                float use = F(a[1]);
                Player.m_localPlayer.m_seman.ModifyAttackStaminaUsage(F(a[1]), ref use);
                System.Console.WriteLine("attack: " + Num(use));
                break;
            case "stamina":
                Player p = Player.m_localPlayer;
                if (p == null) System.Console.WriteLine("no player");
                else System.Console.WriteLine("dodge " + Num(p.m_dodgeStaminaUsage) + " jump " + Num(p.m_jumpStaminaUsage) + " run " + Num(p.m_runStaminaDrain));
                break;
            case "language": Localization.instance.m_language = a[1]; break;
            default: System.Console.WriteLine("unknown command: " + a[0]); break;
        }
    }

    private static ConfigFile ConfigOf(string guid) =>
        Chainloader.PluginInfos.TryGetValue(guid, out var info) ? info.Instance.Config : null;

    private static ConfigEntryBase Entry(ConfigFile cfg, string section, string key)
    {
        var def = new ConfigDefinition(section, key);
        return cfg.Keys.Contains(def) ? cfg[def] : null;
    }

    private static void Cfg(string[] a)
    {
        ConfigFile cfg = ConfigOf(a[1]);
        if (cfg == null) { System.Console.WriteLine("no plugin " + a[1]); return; }
        ConfigEntryBase e = Entry(cfg, a[2], a[3]);
        if (e == null) { System.Console.WriteLine("no entry " + a[2] + " / " + a[3] + " in " + a[1]); return; }
        if (a.Length > 4) e.SetSerializedValue(a[4]);
        System.Console.WriteLine(a[2] + " / " + a[3] + " = " + e.GetSerializedValue());
    }

    private static void Click(string[] a)
    {
        Vector2 at;
        if (a.Length == 3 && float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) && float.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
            at = new Vector2(x, y);
        else
        {
            string text = string.Join(" ", a.Skip(1));
            Drawn? d = Find(GUI.drawing, text);
            if (d == null) { System.Console.WriteLine("nothing drawn reads " + text); return; }
            at = new Vector2(d.Value.rect.x + d.Value.rect.width / 2f, d.Value.rect.y + d.Value.rect.height / 2f);
        }
        Mouse.Enqueue(new Event { type = EventType.MouseDown, mousePosition = at });
        Mouse.Enqueue(new Event { type = EventType.MouseUp, mousePosition = at });
    }

    /// <summary>The label whose trimmed text is this, else the first that contains it.</summary>
    private static Drawn? Find(List<Drawn> drawn, string text)
    {
        foreach (Drawn d in drawn) if ((d.text ?? "").Trim() == text) return d;
        foreach (Drawn d in drawn) if ((d.text ?? "").Contains(text)) return d;
        return null;
    }

    /// <summary>The configuration manager reads each entry's ConfigurationManagerAttributes tag by its
    ///     field names.</summary>
    private static object Attr(ConfigEntryBase e, string field)
    {
        foreach (object tag in e.Description.Tags)
        {
            FieldInfo f = tag?.GetType().GetField(field);
            if (tag != null && tag.GetType().Name == "ConfigurationManagerAttributes" && f != null) return f.GetValue(tag);
        }
        return null;
    }

    private static void ConfigManager(string[] a)
    {
        ConfigFile cfg = ConfigOf("Cynotix.EvbeTro");
        if (cfg == null) { System.Console.WriteLine("no plugin Cynotix.EvbeTro"); return; }
        if (a.Length == 1)
        {
            var shown = cfg.Keys.Select(d => cfg[d]).Where(e => !(Attr(e, "Browsable") is bool b) || b);
            foreach (var section in shown.GroupBy(e => e.Definition.Section))
                foreach (ConfigEntryBase e in section.OrderByDescending(e => Attr(e, "Order") as int? ?? 0))
                    System.Console.WriteLine(e.Definition.Section + " / " + e.Definition.Key + " = " + e.GetSerializedValue());
            return;
        }
        ConfigEntryBase entry = Entry(cfg, a[1], a[2]);
        if (entry == null) { System.Console.WriteLine("no entry " + a[1] + " / " + a[2]); return; }
        if (!(Attr(entry, "CustomDrawer") is Action<ConfigEntryBase> drawer))
        {
            System.Console.WriteLine(a[1] + " / " + a[2] + " = " + entry.GetSerializedValue());
            return;
        }
        void Draw(EventType type)
        {
            Event.current = new Event { type = type };
            GUI.BeginPass();
            drawer(entry);
        }
        if (a.Length > 3)
        {
            Draw(EventType.Repaint);
            Drawn? d = Find(GUI.drawing, a[3]);
            if (d == null) { System.Console.WriteLine("nothing drawn reads " + a[3]); return; }
            GUILayout.pendingClick = d.Value.text.Trim();
            Draw(EventType.MouseDown);
            GUILayout.pendingClick = null;
        }
        Draw(EventType.Repaint);
        foreach (Drawn d in GUI.drawing) System.Console.WriteLine(d.text);
    }
}
