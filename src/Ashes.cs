using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EvbeTro
{
    // Ashes of War the admin allows per Valheim weapon type. On a client the lists come
    // from the server's handshake. The hook on the skill choice swaps a skill that is
    // not allowed for the first allowed one.
    internal static class Ashes
    {
        /// <summary>
        /// Index i of both arrays belongs to Rules.Types[i]; _local holds this machine's own lists,
        /// _remote the server's, which is consulted only on a client.
        /// </summary>
        static ConfigEntry<string>[] _local;
        static string[] _remote;

        static string[] _skills;   // Lanvevex's own skill names, when they could be read
        static string[] _bare;     // bare hands skills, when they could be read
        static bool _hooked;
        internal static bool Hooked => _hooked;

        // The client's own lists
        internal static void Bind(ConfigFile cfg)
        {
            // One hidden entry per weapon type, so a list can be changed through the panel but not
            // through the generic config browser.
            _local = new ConfigEntry<string>[Rules.Types.Length];
            var hidden = new ConfigurationManagerAttributes { Browsable = false };
            for (int i = 0; i < _local.Length; i++)
                _local[i] = cfg.Bind("Ashes of War", Rules.Types[i], "",
                    new ConfigDescription("Ashes of War (weapon skills) players may use with this Valheim weapon type, separated by commas, in order of preference: the first one is used when a player's own choice is not in the list. "
                        + "Empty = every skill (no limit). Use Lanvevex's own skill names.", null, hidden));
        }

        // The names a list may hold: the ones read from Lanvevex, or the static copies
        internal static string[] Known(int type)
        {
            // Index 0 takes the bare-hands names; every other type shares the skill names.
            if (type == 0)
                return _bare ?? FallbackBare;
            return _skills ?? FallbackSkills;
        }

        internal static string[] LocalRaw()
        {
            var list = new string[Rules.Types.Length];
            for (int i = 0; i < list.Length; i++)
                list[i] = _local == null || _local[i] == null ? "" : _local[i].Value ?? "";
            return list;
        }

        internal static void SetRemote(string[] raw) { _remote = raw; }
        internal static void ClearRemote() { _remote = null; }
        static string RawFor(int i)
        {
            // The server's list wins only on a client and only where the server sent that index;
            // on the server, or for a missing index, the own list applies.
            if (_remote != null && i < _remote.Length && ZNet.instance != null && !ZNet.instance.IsServer())
                return _remote[i] ?? "";
            return _local == null || _local[i] == null ? "" : _local[i].Value ?? "";
        }

        // The list in force: the server's on a client, the own one otherwise
        internal static string Raw(int i) { return RawFor(i); }

        // An admin's own change applies right away
        internal static void SetLocal(string[] raw)
        {
            if (_local == null || raw == null) return;
            for (int i = 0; i < _local.Length && i < raw.Length; i++)
            {
                // Lenient, so while Lanvevex's names are unreadable an admin can still store
                // names the static copies lack.
                var parsed = Parse(raw[i] ?? "", i, true);
                // Stored in normal form: for a type other than 0, " kick, KICK ,Stamp" becomes
                // "Kick,Stamp".
                string text = parsed == null ? "" : string.Join(",", parsed);
                // Cut to MAX at the last comma before character 1500, so no name is cut in half;
                // without such a comma it is a hard cut at 1500. Up to 80 names of 40 characters
                // can exceed MAX.
                if (text.Length > MAX) text = text.Substring(0, text.LastIndexOf(',', MAX - 1) > 0 ? text.LastIndexOf(',', MAX - 1) : MAX);
                // Only a different text is written back.
                if (_local[i].Value != text) _local[i].Value = text;
            }
        }
        const int MAX = 1500;

        // The list -> its skills, in the given order, duplicates removed, in the skills'
        // own spelling; null when nothing recognisable is written. Unknown names are
        // dropped, unless [lenient] and Lanvevex's own names could not be read: then
        // any printable name is kept
        internal static string[] Parse(string raw, int type, bool lenient)
        {
            // Null means no limit.
            if (string.IsNullOrEmpty(raw)) return null;
            var all = Known(type);
            // Unknown names are dropped once Lanvevex's names were read, or whenever not lenient.
            bool checkAgainst = _skills != null || !lenient; // the known list's names, or anything printable
            var list = new List<string>(8);
            var parts = raw.Split(',');
            // At most 80 names are kept; the rest of the text is ignored.
            for (int p = 0; p < parts.Length && list.Count < 80; p++)
            {
                string t = parts[p].Trim();
                // Empty items ("a,,b", a trailing comma) and names over 40 characters are skipped.
                if (t.Length == 0 || t.Length > 40) continue;
                string known = null;
                for (int i = 0; i < all.Length; i++)
                    if (string.Equals(all[i], t, StringComparison.OrdinalIgnoreCase)) { known = all[i]; break; }
                if (known == null)
                {
                    if (checkAgainst) continue;
                    // A kept unknown name holds no control character, ';' or '='.
                    bool clean = true; for (int i = 0; i < t.Length && clean; i++) clean = !char.IsControl(t[i]) && t[i] != ';' && t[i] != '=';
                    if (!clean) continue;
                    known = t;
                }
                bool again = false;
                // Duplicates are found case-insensitively; the first one keeps its place in the
                // order.
                for (int d = 0; d < list.Count && !again; d++) again = string.Equals(list[d], known, StringComparison.OrdinalIgnoreCase);
                if (!again) list.Add(known);
            }
            // If nothing survives, the result is null, which means no limit: a list of only
            // unknown names lifts the limit.
            return list.Count > 0 ? list.ToArray() : null;
        }

        // What this weapon type may use, or null for all of them (no rule, or no
        // value set). The raw text is parsed once per change.
        static readonly string[] RawNow = new string[Rules.Types.Length];
        static readonly string[][] Parsed = new string[Rules.Types.Length][];
        static string[] Allowed(string type)
        {
            int i = Array.IndexOf(Rules.Types, type);
            // A type outside Rules.Types is never limited.
            if (i < 0) return null;
            string raw = RawFor(i);
            // RawFor never returns null, so the first call always parses. After that the list is
            // parsed again only when its text changes, for example when the server sends a new
            // one.
            if (!string.Equals(raw, RawNow[i], StringComparison.Ordinal)) { RawNow[i] = raw; Parsed[i] = Parse(raw, i, false); }
            return Parsed[i];
        }

        // Lanvevex's skill choice is found by reflection and patched with a postfix;
        // the radial wheel is filtered on its own, and its failure leaves the limit in place
        internal static void Hook(Type settings)
        {
            // _hooked is set only once the postfix is in place, so a failed attempt can be retried
            // by a later call.
            if (_hooked) return;
            try
            {
                var ctrl = Rules.EldType("Controller");
                var er = Rules.EldType("Sim.ErData");
                var hands = Rules.EldType("Hands");
                var info = Rules.EldType("Sim.SkillInfo");
                if (ctrl == null || er == null || hands == null || info == null)
                {
                    Plugin.Log.LogWarning("Ashes of War: Lanvevex's skill classes were not found: the ashes are not limited.");
                    return;
                }
                var owner = AccessTools.Method(ctrl, "OwnSkill");
                var key = AccessTools.Method(ctrl, "MovesetKey");
                var two = AccessTools.Method(ctrl, "IsTwoHanded");
                var pair = AccessTools.Method(hands, "IsPair");
                var index = AccessTools.Method(er, "SkillIndex");
                _all = AccessTools.Field(er, "Skills");
                _name = AccessTools.Field(info, "Name");
                // These four serve only the wheel and are not required; if they are missing,
                // WheelStart fails inside its own catch.
                _localController = AccessTools.Field(ctrl, "Local");
                _classSkill = AccessTools.Method(ctrl, "ClassSkill");
                _skillKeyOf = AccessTools.Method(ctrl, "SkillKey");
                _skillItem = AccessTools.PropertyGetter(ctrl, "SkillItem");
                // The members the skill-choice postfix cannot do without.
                if (owner == null || key == null || two == null || pair == null || index == null || _all == null || _name == null)
                { Plugin.Log.LogWarning("Ashes of War: Lanvevex's skill choice was not found: the ashes are not limited."); return; }
                // CreateDelegate throws when the signature differs or the method is not static;
                // the outer catch then logs it and leaves the choice unhooked.
                _key = (Func<ItemDrop.ItemData, bool, bool, string>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool, bool, string>), key);
                _twoHanded = (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>), two);
                _pair = (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>), pair);
                _index = (Func<string, int>)Delegate.CreateDelegate(typeof(Func<string, int>), index);

                // Must follow _index, which ReadNames uses to check each name.
                ReadNames(settings);

                var harmony = new Harmony(Plugin.Guid + ".ashes");
                harmony.Patch(owner, postfix: new HarmonyMethod(typeof(Ashes), nameof(AfterOwnSkill)));
                // The wheel step below cannot undo this: its failure only leaves the wheel
                // unfiltered.
                _hooked = true;
                Plugin.Log.LogInfo("Lanvevex's Ashes of War found: the admin's list applies.");
                try { HookWheel(harmony, index); }
                catch (Exception e) { Plugin.Log.LogWarning("Ashes of War: the radial wheel is not filtered (the limit still applies): " + e.Message); }
            }
            catch (Exception e)
            { Plugin.Log.LogWarning("Ashes of War hook: " + e.Message); }
        }

        // Lanvevex's own lists (skills and bare hands): new names from its updates are
        // recognised without rebuilding this mod; the static copies stay as backup.
        static void ReadNames(Type settings)
        {
            try
            {
                var sf = AccessTools.Field(settings, "SkillNames");
                var bf = AccessTools.Field(settings, "BareSkills");
                var names = sf != null ? sf.GetValue(null) as string[] : null;
                if (names != null)
                {
                    var got = new List<string>(names.Length);
                    // Only names SkillIndex resolves are kept; if none resolve, the static copy
                    // stays in use.
                    for (int i = 0; i < names.Length; i++) if (_index(names[i]) >= 0) got.Add(names[i]);
                    if (got.Count > 0) _skills = got.ToArray();
                }
                var bare = bf != null ? bf.GetValue(null) as string[] : null;
                if (bare != null)
                {
                    var got = new List<string>(bare.Length);
                    // "Class default" is never offered here
                    for (int i = 0; i < bare.Length; i++) if (!string.Equals(bare[i], "Class default", StringComparison.Ordinal)) got.Add(bare[i]);
                    if (got.Count > 0) _bare = got.ToArray();
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Ashes of War names: " + e.Message); }
        }

        // Lanvevex's members, resolved once
        static Func<ItemDrop.ItemData, bool, bool, string> _key;
        static Func<ItemDrop.ItemData, bool> _twoHanded;
        static Func<ItemDrop.ItemData, bool> _pair;
        static Func<string, int> _index;
        static FieldInfo _all, _name;
        static string NameOf(int skill)
        {
            // The array is read on every call, so a replaced array is seen.
            var all = _all.GetValue(null) as Array;
            if (all == null || skill < 0 || skill >= all.Length) return null;
            return _name.GetValue(all.GetValue(skill)) as string;
        }

        // OwnSkill: the skill to use with the given weapon; no item means bare hands
        static void AfterOwnSkill(ItemDrop.ItemData __0, ref int __result)
        {
            // Any exception leaves the game's result unchanged.
            try
            {
                // A negative result means no skill, so there is nothing to limit.
                if (__result < 0) return;
                string type;
                if (__0 == null) type = "BareHands";
                else
                {
                    bool tw = _twoHanded(__0), pr = _pair(__0);
                    type = _key(__0, tw, pr);
                }
                // A weapon without a type key is not limited.
                if (type == null) return;
                var allowed = Allowed(type);
                if (allowed == null) return;

                var name = NameOf(__result);
                if (name == null) return;
                // The chosen ash is allowed; otherwise the first allowed one that exists, or none
                for (int i = 0; i < allowed.Length; i++)
                    if (string.Equals(allowed[i], name, StringComparison.Ordinal)) return;
                for (int i = 0; i < allowed.Length; i++)
                {
                    // Allowed names that this Lanvevex cannot resolve are skipped.
                    int j = _index(allowed[i]);
                    if (j >= 0) { __result = j; return; }
                }
                // None of the allowed names resolves, so the weapon gets no skill: with the list
                // "Kick" and SkillIndex("Kick") = -1, the result is -1.
                __result = -1;
            }
            catch { /* keep the game's own result */ }
        }

        // SkillWheel's group configuration: while its InitRadialConfig runs, SkillIndex
        // hides the skills that are not allowed, so the wheel leaves them out
        static void HookWheel(Harmony h, MethodInfo index)
        {
            var wheel = Rules.EldType("SkillWheel");
            var cfg = wheel?.GetNestedType("SkillGroupConfig", BindingFlags.Public | BindingFlags.NonPublic);
            MethodInfo init = null;
            if (cfg != null)
                foreach (var m in cfg.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (m.Name.EndsWith("InitRadialConfig", StringComparison.Ordinal)) { init = m; break; }
            // Thrown so that Hook logs it; the skill-choice postfix is already in place by then.
            if (init == null) throw new MissingMethodException("SkillWheel.SkillGroupConfig.InitRadialConfig");
            // A finalizer runs even when InitRadialConfig throws, so _wheel never stays set and
            // SkillIndex is filtered only during the layout.
            h.Patch(init, prefix: new HarmonyMethod(typeof(Ashes), nameof(WheelStart)),
                finalizer: new HarmonyMethod(typeof(Ashes), nameof(WheelEnd)));
            // This postfix sees every SkillIndex call, including those from _index; it acts only
            // while _wheel is true.
            h.Patch(index, postfix: new HarmonyMethod(typeof(Ashes), nameof(AfterIndex)));
        }

        // The combat type whose wheel is being laid out, and what it may use
        static bool _wheel;
        static string[] _wheelAllowed;
        static string _wheelDefault;
        static void WheelStart()
        {
            // Reset first, so any failure below leaves the wheel unfiltered.
            _wheel = false;
            _wheelAllowed = null;
            _wheelDefault = null;
            try
            {
                var c = _localController == null ? null : _localController.GetValue(null);
                if (c == null) return;
                // What the player holds: no item means bare hands
                var item = _skillItem == null ? null : _skillItem.Invoke(c, null);
                // The wheel takes its type from Controller.SkillKey, not from MovesetKey.
                string type = item == null ? "BareHands" : _skillKeyOf.Invoke(c, null) as string;
                if (type == null) return;
                var allowed = Allowed(type);
                if (allowed == null) return;
                _wheelAllowed = allowed;
                // Bare hands have no class default to keep.
                _wheelDefault = item == null ? null : NameOf((int)_classSkill.Invoke(c, null));
                _wheel = true;
            }
            catch { _wheel = false; }
        }
        static void WheelEnd()
        {
            _wheel = false;
            _wheelAllowed = null;
            _wheelDefault = null;
        }

        static void AfterIndex(string __0, ref int __result)
        {
            // Outside a layout, or for a name Lanvevex does not know, the result stays as it is.
            if (!_wheel || __result < 0 || __0 == null || _wheelAllowed == null) return;
            // The class's own skill always stays on the wheel
            if (_wheelDefault != null && string.Equals(__0, _wheelDefault, StringComparison.Ordinal)) return;
            for (int i = 0; i < _wheelAllowed.Length; i++)
                if (string.Equals(_wheelAllowed[i], __0, StringComparison.Ordinal)) return;
            __result = -1;
        }
        static FieldInfo _localController;   // Controller.Local
        static MethodInfo _classSkill;       // Controller.ClassSkill
        static MethodInfo _skillKeyOf;       // Controller.SkillKey
        static MethodInfo _skillItem;        // Controller.SkillItem's getter

        // Static copies of Lanvevex's lists, used when its own could not be read
        static readonly string[] FallbackSkills = {
            "Spinning Slash", "Double Slash", "Sword Dance", "Impaling Thrust", "Piercing Fang", "Repeating Thrust", "Square Off", "Unsheathe",
            "Overhead Stance", "Stamp",
            "Wild Strikes", "Spinning Strikes", "Lion's Claw", "Savage Lion's Claw", "Dryleaf Whirlwind", "Palm Blast", "Charge Forth",
            "Giant Hunt", "Storm Blade", "Storm Assault", "Stormcaller", "Vacuum Slice", "Phantom Slash", "Wing Stance", "Storm Stomp",
            "Determination", "Royal Knight's Resolve", "Earthshaker", "Kick", "Ground Slam", "Loretta's Slash", "Gravitas", "Waves of Darkness",
            "Flaming Strike", "Lightning Slash", "Poisonous Mist", "Chilling Mist", "Bloody Slash", "Raptor of the Mists", "Piercing Throw",
            "Scattershot Throw", "Flame of the Redmanes", "Black Flame Tornado", "Ice Spear", "Hoarfrost Stomp", "Thunderbolt", "Raging Beast",
            "Savage Claws", "Flame Skewer", "Flame Spear", "Weed Cutter", "Dynastic Sickleplay",
            "Blinkbolt", "Blinkbolt: Twinaxe", "Blinkbolt: Long-hafted Axe", "Lightning Ram"
        };
        /// <summary>
        /// Used for type 0 when Lanvevex's BareSkills could not be read.
        /// </summary>
        static readonly string[] FallbackBare = {
            "Kick", "Palm Blast", "Dryleaf Whirlwind"
        };
    }
}
