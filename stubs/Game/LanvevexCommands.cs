// The game program's look at Lanvevex: what it plays for a weapon type, the Ash of War it gives
// the held weapon, and its skill wheel. Kept apart so that Lanvevex is only loaded by its plugin.
using System;
using System.Linq;
using BepInEx.Configuration;
using Lanvevex;

internal static class LanvevexCommands
{
    internal static void Run(string[] a)
    {
        switch (a[0])
        {
            case "moveset":
                var choices = Settings.Moveset[a[1]].Description.AcceptableValues as AcceptableValueList<string>;
                System.Console.WriteLine("moveset " + a[1] + ": " + Settings.ClassFor(a[1]));
                System.Console.WriteLine("choices: " + string.Join(", ", choices?.AcceptableValues ?? new string[0]));
                System.Console.WriteLine("version: " + Settings.MovesetVersion);
                break;
            case "skill":
                if (Player.m_localPlayer == null) { System.Console.WriteLine("no player"); break; }
                int i = Controller.OwnSkill(Player.m_localPlayer.m_rightItem);
                System.Console.WriteLine("skill: " + (i >= 0 && i < Lanvevex.Sim.ErData.Skills.Length ? Lanvevex.Sim.ErData.Skills[i].Name : "none"));
                break;
            case "wheel":
                var wheel = new SkillWheel.SkillGroupConfig();
                wheel.InitRadialConfig();
                System.Console.WriteLine("wheel: " + string.Join(", ", wheel.Skills));
                break;
        }
    }
}
