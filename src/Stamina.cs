using System;
using System.Reflection;
using HarmonyLib;

namespace EvbeTro;

// The Stamina tab's knobs. Values are whole percents, 100 = normal.
//   Attack: a postfix on SEMan.ModifyAttackStaminaUsage scales the cost it computed.
//   Dodge / Jump: Player.m_dodgeStaminaUsage and Character.m_jumpStaminaUsage,
//     on the local player object
//   Sprint: Player.m_runStaminaDrain, per second
internal static class Stamina
{
    internal static int Attack = 100, Dodge = 100, Jump = 100, Sprint = 100;

    // The player's own values, written over only when a percent changes.
    private static Player _player;
    private static bool _touched;
    private static float _baseDodge, _baseJump, _baseRun;
    /// <summary>
    /// Starting at 100 means nothing is read or written while every percent stays 100.
    /// </summary>
    private static int _doneDodge = 100, _doneJump = 100, _doneSprint = 100;

    internal static void Hook(Harmony harmony)
    {
        try
        {
            MethodInfo m = AccessTools.Method(typeof(SEMan), "ModifyAttackStaminaUsage");
            if (m == null)
            {
                // Without the method, Attack is still stored but changes no cost.
                Plugin.Log.LogWarning("The attack stamina setting is not available in this game version.");
                return;
            }
            harmony.Patch(m, postfix: new HarmonyMethod(typeof(Stamina), nameof(AfterAttackCost)));
        }
        catch (Exception e) { Plugin.Log.LogWarning("Stamina hook: " + e.Message); }
    }

    // __1 = the attack's stamina cost, passed by ref
    private static void AfterAttackCost(ref float __1)
    {
        // Harmony's __1 is the method's second argument. Attack 50 turns a cost of 20 into 10.
        if (Attack != 100) __1 *= Attack / 100f;
    }

    internal static void Tick()
    {
        Player p = Player.m_localPlayer;
        // Forgetting the player makes the next one count as new.
        if (p == null) { _player = null; return; }

        if (p != _player)
        {
            // a new character: start from its own values, not the old one's
            _player = p;
            _touched = false;
            _doneDodge = _doneJump = _doneSprint = 100;
        }
        // Nothing changed since the last write.
        if (Dodge == _doneDodge && Jump == _doneJump && Sprint == _doneSprint) return;

        // Bases are read once per character, before the first write. Scaling always starts from
        // them and never compounds: base dodge 10 at 50% gives 5, then 200% gives 20, not 10.
        if (!_touched)
        {
            _baseDodge = p.m_dodgeStaminaUsage;
            _baseJump = p.m_jumpStaminaUsage;
            _baseRun = p.m_runStaminaDrain;
            _touched = true;
        }
        // Back at 100 this writes the base value itself.
        p.m_dodgeStaminaUsage = _baseDodge * Dodge / 100f;
        p.m_jumpStaminaUsage  = _baseJump * Jump / 100f;
        p.m_runStaminaDrain   = _baseRun * Sprint / 100f;
        _doneDodge = Dodge;
        _doneJump = Jump;
        _doneSprint = Sprint;
    }
}
