using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace EvbeTro;

// The panel's back end: one catalog of rules per tab, the panel's own stamina
// rules, and the Lanvevex config entries found by Discover().
internal static class RuleBook
{
    /// <summary>
    /// TabStamina is also matched as a substring of section names in Discover, so renaming it moves
    /// entries between tabs.
    /// </summary>
    internal const string TabStamina = "Stamina";
    internal const string TabCombat = "Combat";
    internal const string TabGameplay = "Gameplay";

    /// <summary>
    /// Sanitize counts every pair against this cap, including ones it then drops for a bad id.
    /// </summary>
    private const int MaxRules = 200;

    internal static readonly List<Rule> All = new List<Rule>();
    private static readonly Dictionary<string, Rule> ById = new Dictionary<string, Rule>();
    private static readonly Dictionary<string, List<Rule>> ByTab = new Dictionary<string, List<Rule>>();
    private static readonly List<Rule> None = new List<Rule>();

    // Tab, label, help text and unit of Lanvevex's own knobs, by config key.
    // Discover() uses them for the entries it finds.
    private static readonly Dictionary<string, string[]> Meta = new Dictionary<string, string[]>();

    private static void M(string key, string tab, string label, string help, string unit)
    {
        Meta[key] = new[] { tab, label, help, unit };
    }

    // The Combat and Gameplay knobs the panel may show. Lanvevex can add
    // matching entries of its own; Lanvevex.cfg is longer than this list.
    private static readonly HashSet<string> Curated = new HashSet<string>
    {
        "Enabled", "SeparateSprint", "LockOnRange", "UnlockedAimAssist", "FreeAimVertical", "BetterJumping", "ThrowSpears",
        "GuardTowardCamera", "PerWeaponMovesets", "PerWeaponSkills", "SkillsFree", "NoDamageRoll", "ToggleAutoLock-On", "ValheimEmptyHanded", "EmptyHandGuard",
    };

    // Values that are not registered in the config file read from here instead.
    private static Dictionary<string, string> _local = new Dictionary<string, string>();

    // The bundle received from the server, if any.
    internal static Dictionary<string, string> Remote;
    /// <summary>
    /// With this true, a remote bundle alone never unlocks server-side entries in Want; only a
    /// bundle marked as not Lanvevex's does.
    /// </summary>
    internal static bool RemoteEld = true;

    /// <summary>
    /// The stamina rules are added before any Discover, so they lead All and their tab. M() only
    /// records wording; it never creates a rule.
    /// </summary>
    static RuleBook()
    {
        Add(new Rule { Id = "stamina.attack", Tab = TabStamina, Label = "Attack stamina", Kind = Kind.Int, Min = 0f, Max = 300f, Step = 5f, Default = 100f, Unit = "%", Help = "How much stamina each attack costs, in percent of normal. 100 = normal, 50 = half, 0 = attacks cost nothing." });
        Add(new Rule { Id = "stamina.dodge", Tab = TabStamina, Label = "Roll and backstep stamina", Kind = Kind.Int, Min = 0f, Max = 300f, Step = 5f, Default = 100f, Unit = "%", Help = "How much stamina a roll or backstep costs, in percent of normal. 100 = normal, 0 = free." });
        Add(new Rule { Id = "stamina.jump", Tab = TabStamina, Label = "Jump stamina", Kind = Kind.Int, Min = 0f, Max = 300f, Step = 5f, Default = 100f, Unit = "%", Help = "How much stamina a jump costs, in percent of normal. 100 = normal, 0 = free." });
        Add(new Rule { Id = "stamina.sprint", Tab = TabStamina, Label = "Sprint stamina", Kind = Kind.Int, Min = 0f, Max = 300f, Step = 5f, Default = 100f, Unit = "%", Help = "How fast sprinting drains stamina, in percent of normal. 100 = normal, 0 = sprinting never tires the player." });

        M("AdrenalineCostScale", TabCombat, "Skill cost (adrenaline)", "Multiplies what every weapon skill costs in adrenaline. 1 = Elden Ring's FP, 0 = free, 2 = double.", "");

        M("DamageScale", TabCombat, "Damage multiplier", "Multiplies the damage of every Lanvevex attack. 1 = normal, 0.5 = half, 2 = double.", "");
        M("StaggerScale", TabCombat, "Stagger multiplier", "How much each hit staggers what it strikes. 1 = normal, 0 = hits never stagger.", "");
        M("WeaponKnockbackScale", TabCombat, "Knockback multiplier", "How far hits push what they strike. 1 = normal, 0 = no push.", "");
        M("KnockdownPercent", TabCombat, "Knockdown threshold", "A single hit that takes at least this percent of a player's maximum health knocks the player down. Higher = harder to knock down.", "%");
        M("GuardBlowPercent", TabCombat, "Guard blow threshold", "A blocked hit that fills at least this percent of the block meter throws the player back. 100 = never.", "%");
        M("HitStop", TabCombat, "Hit stop", "The short freeze when a hit lands. Off = swings carry straight through.", "");
        M("RemoveBlockForce", TabCombat, "Blocking does not push attackers", "On: blocking never pushes the attacker away (Elden Ring). Off: the shield or weapon shoves it away (normal Valheim).", "");
        M("SledgeAoeChargedOnly", TabCombat, "Sledge shockwave only when charged", "On: the sledgehammer shockwave only comes with fully charged attacks. Off: every heavy attack makes a shockwave, which is very strong.", "");
        M("ValheimIframes", TabCombat, "Valheim dodge invincibility", "Off: Elden Ring's invincible frames. On: Valheim's dodge time (0.44 s) with its 0.92 s wait between rolls.", "");
        M("StaminaRegenRate", TabStamina, "Stamina regeneration", "How fast stamina comes back, in percent of normal. 100 = normal, 50 = half speed.", "%");
        M("SneakStamina", TabStamina, "Sneaking uses stamina", "On: sneaking drains stamina (normal Valheim). Off: sneaking is free (Elden Ring).", "");
        M("GearPenalties", TabStamina, "Gear weight penalties", "On: heavy armor, tower shields and big weapons slow the player and cost more stamina when running and jumping. Off: gear never slows or tires the player.", "");
        M("NegativeStamina", TabStamina, "Attack with low stamina", "On: an attack can start with any stamina left, even if it costs more (it empties the bar). Off: an attack needs its full cost.", "");

        M("Enabled", TabGameplay, "Lanvevex enabled", "Master switch of Lanvevex for everyone. Off: Valheim's own combat is untouched.", "");
        M("SeparateSprint", TabGameplay, "Separate sprint button", "Off: one button, tap to dodge and hold to sprint (Elden Ring). On: Dodge only dodges and Sprint sprints.", "");
        M("LockOnRange", TabGameplay, "Lock-on range", "How far away an enemy can be locked on to, in metres.", " m");
        M("UnlockedAimAssist", TabGameplay, "Aim assist", "Without lock-on, attacks turn toward the nearest enemy within 6 m.", "");
        M("FreeAimVertical", TabGameplay, "Vertical aim", "How many degrees attacks can aim up or down with the camera. 0 = off.", " deg");
        M("BetterJumping", TabGameplay, "Valheim-style jumping", "On: a jump leaves the ground at once and you keep running after landing. Off (Elden Ring): the character crouches first and every landing plays out.", "");
        M("GuardTowardCamera", TabGameplay, "Guard faces the camera", "On: while guarding, the player faces the crosshair and moves sideways and back, as when locked on. Off (Elden Ring): it turns the way it moves.", "");
        M("PerWeaponMovesets", TabGameplay, "Players pick a moveset per weapon", "On: each player can give each weapon its own moveset (still limited by the allowed list on the Movesets page). Off: every weapon plays its type's moveset.", "");
        M("PerWeaponSkills", TabGameplay, "Players pick a skill per weapon", "On: each player can give each weapon its own weapon skill. Off: every weapon uses its type's skill.", "");
        M("SkillsFree", TabCombat, "Skills cost nothing", "On: weapon skills never spend adrenaline (a testing option: turn it on only if you want free skills for everyone).", "");
        M("NoDamageRoll", TabCombat, "No random damage roll", "On: Valheim's random damage variation (15% under to 15% over) is removed, so every blow does the middle value.", "");
        M("ThrowSpears", TabGameplay, "Thrown spears leave the inventory", "On: the spear itself flies and has to be picked up (Valheim). Off: the spear that is thrown returns to the hand.", "");
        M("ToggleAutoLock-On", TabGameplay, "Auto lock-on to the next target", "On: when the locked target dies, the lock moves to the nearest enemy. Off: the lock ends.", "");
        M("ValheimEmptyHanded", TabGameplay, "Valheim movement with empty hands", "On: with nothing in either hand, Valheim's own movement and animations take over. Off: bare hands use Elden Ring's fists.", "");
        M("EmptyHandGuard", TabGameplay, "Empty-hand guard", "On: with nothing in the left hand, the guard button guards with the right-hand weapon. Off: it throws a left punch.", "");
    }

    private static void Add(Rule r)
    {
        // The first rule with an id wins; a later Add with the same id changes nothing.
        if (ById.ContainsKey(r.Id)) return;   // not a duplicate
        ById[r.Id] = r;
        All.Add(r);
        List<Rule> tab;
        if (!ByTab.TryGetValue(r.Tab, out tab)) { tab = new List<Rule>(); ByTab[r.Tab] = tab; }
        tab.Add(r);
    }

    // The rules of one tab, in catalog order.
    internal static List<Rule> ForTab(string tab)
    {
        List<Rule> list;
        // Unknown or null tabs get the shared empty list, so callers must never add to what this
        // returns.
        return tab != null && ByTab.TryGetValue(tab, out list) ? list : None;
    }

    // The rule behind each config entry, for Enforce.
    private static readonly Dictionary<ConfigEntryBase, Rule> ByEntry = new Dictionary<ConfigEntryBase, Rule>();

    // ---- local store -------------------------------------------------------

    private static ConfigEntry<string> _store;      // what the panel saved
    private static string _storeRaw;                 // what the cache below was built from

    // Add the rule store to the config. Nothing is added for a setting that
    // is already there, so existing servers keep their saved values.
    internal static void Bind(ConfigFile cfg)
    {
        var hide = new ConfigurationManagerAttributes { Browsable = false };
        _store = cfg.Bind("Rules", "Values", "", new ConfigDescription(
            "The rules the admin set in the panel (stamina use, combat, gameplay), as id=value;id=value. " +
            "Empty = nothing is controlled. Change them in the panel, not here.",
            null, hide));
    }

    // Adds a rule for every server entry and every curated Lanvevex entry of
    // type bool, int or float that is not listed yet; returns how many were added.
    internal static int Discover(ConfigFile cfg)
    {
        int found = 0;
        try
        {
            var keys = new List<ConfigDefinition>(cfg.Keys);
            for (int i = 0; i < keys.Count; i++)
            {
                ConfigDefinition d = keys[i];
                // A null section never counts as server. This also guarantees a non-null section
                // when Tab is derived below.
                bool server = d.Section != null &&
                              d.Section.EndsWith("(server)", StringComparison.OrdinalIgnoreCase);
                string[] meta;
                bool known = Meta.TryGetValue(d.Key, out meta);   // panel wording or place
                // Server entries always qualify. Others need both Meta and Curated: "DamageScale"
                // has wording but is skipped unless its section ends in "(server)".
                if (!(server || (known && Curated.Contains(d.Key)))) continue;
                // The "E:" prefix is what lets Sanitize accept values for entries this side never
                // discovered.
                string id = "E:" + d.Key;
                if (ById.ContainsKey(id)) continue;   // not a duplicate
                if (!ValidId(id)) continue;                    // bad charset / too long: never stored, row would do nothing

                ConfigEntryBase entry;
                // An indexer failure only skips that key.
                try { entry = cfg[d]; } catch { continue; }
                if (entry == null) continue;

                Type t = entry.SettingType;
                Kind kind;
                if (t == typeof(bool)) kind = Kind.Bool;
                else if (t == typeof(int)) kind = Kind.Int;
                else if (t == typeof(float)) kind = Kind.Float;
                else continue;   // string lists and the like cannot be shown here

                var r = new Rule();
                r.Id = id;
                r.Eld = true;
                r.ServerSide = server;
                r.Entry = entry;
                r.Kind = kind;
                string note = entry.Description != null ? entry.Description.Description : null;   // lanvevex.cfg's own note
                r.Label = known ? meta[1] : d.Key;
                r.Help = known ? meta[2] : (string.IsNullOrEmpty(note) ? d.Key : note);
                r.Unit = known ? meta[3] : "";
                // Entries without wording go to Stamina when their section contains "Stamina",
                // otherwise to Combat, never to Gameplay.
                r.Tab = known ? meta[0]
                      : d.Section.IndexOf(TabStamina, StringComparison.OrdinalIgnoreCase) >= 0
                          ? TabStamina : TabCombat;
                if (kind != Kind.Bool)
                {
                    float def = 0f;
                    // An unconvertible default leaves 0, which gives the minimal fallback ranges
                    // below.
                    try { def = Convert.ToSingle(entry.DefaultValue, CultureInfo.InvariantCulture); } catch { }
                    r.Default = def;
                    // Fallback range when there is no MinValue/MaxValue: Int default 30 gives
                    // 0..120, float 0.5 gives 0..5, float 2 gives 0..10.
                    float lo = 0f, hi = kind == Kind.Int ? Math.Max(100f, def * 4f) : Math.Max(5f, def * 5f);
                    object acc = entry.Description != null ? entry.Description.AcceptableValues : null;
                    if (acc != null)
                    {
                        try
                        {
                            // AcceptableValueRange<T> has MinValue and MaxValue of type T.
                            PropertyInfo pMin = acc.GetType().GetProperty("MinValue");
                            PropertyInfo pMax = acc.GetType().GetProperty("MaxValue");
                            // A description without both properties keeps the fallback range.
                            if (pMin != null && pMax != null)
                            {
                                lo = Convert.ToSingle(pMin.GetValue(acc, null), CultureInfo.InvariantCulture);
                                hi = Convert.ToSingle(pMax.GetValue(acc, null), CultureInfo.InvariantCulture);
                            }
                        }
                        catch { }
                    }
                    // Forces a positive span, so a range of 5..5 becomes 5..6.
                    if (hi <= lo) hi = lo + 1f;
                    r.Min = lo;
                    r.Max = hi;
                    float span = hi - lo;
                    // Int: a span over 300 steps by 5, otherwise by 1. Float: a span of 10 or less
                    // steps by 0.05, up to 100 by 0.5, otherwise by 1. For example 0..50 steps by
                    // 0.5.
                    r.Step = kind == Kind.Int ? (span > 300f ? 5f : 1f) : (span <= 10f ? 0.05f : (span <= 100f ? 0.5f : 1f));
                }
                Add(r);
                found++;
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Rules: " + e.Message); }
        return found;
    }

    // ---- formatting and checking -------------------------------------------

    internal static string Fmt(Kind kind, float v)
    {
        // 0.5 and above counts as on.
        if (kind == Kind.Bool) return v >= 0.5f ? "true" : "false";
        if (kind == Kind.Int) return ((int)Math.Round(v)).ToString(CultureInfo.InvariantCulture);   // round, not truncate (7.999971 must not store as 7)
        // Invariant "." keeps the text readable by ToFloat in any locale. 1.50 becomes "1.5" and
        // 2.0 becomes "2".
        return Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture);
    }

    // An invariant number, or the fallback when it does not parse.
    internal static float ToFloat(string raw, float fallback)
    {
        float x;
        if (raw != null && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
            !float.IsNaN(x) && !float.IsInfinity(x))
        {
            return x;
        }
        return fallback;
    }

    // The value a rule has when nothing controls it: for E: rules the entry's
    // own value from before any override, otherwise the rule's default.
    internal static string Natural(Rule r)
    {
        // While overridden, the entry holds the panel's value, so Orig is the true original. Any
        // read failure falls back to Default.
        if (r.Eld && r.Entry != null) { try { return r.Orig ?? r.Entry.GetSerializedValue(); } catch { } }
        return Fmt(r.Kind, r.Default);
    }

    // How a row shows a value: On/Off for the toggles, the number with its unit for the rest.
    internal static string Show(Rule r, string raw)
    {
        // Anything other than "true", including null, shows as Off.
        if (r.Kind == Kind.Bool) return string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase) ? "On" : "Off";
        return raw + r.Unit;
    }

    // Returns the normalized raw value, or null when it cannot be so.
    internal static string Norm(Rule r, string raw)
    {
        if (raw == null) return null;
        raw = raw.Trim();
        if (r.Kind == Kind.Bool)
        {
            if (string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)) return "true";
            if (string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase)) return "false";
            return null;
        }
        float v;
        if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ||
            float.IsNaN(v) || float.IsInfinity(v)) return null;
        // Clamped into Min..Max before formatting. For a stamina rule, "450" gives "300", "-20"
        // gives "0", "47.6" gives "48". Min and Max play no part for Bool.
        v = Math.Max(r.Min, Math.Min(r.Max, v));
        return Fmt(r.Kind, v);
    }

    /// <summary>
    /// Normalizes values of E: ids with no rule on this side. true/false are tested first; numbers
    /// must be at most 16 characters and within ±100000, kept to two decimals.
    /// </summary>
    private static string NormGeneric(string raw)
    {
        if (raw == null) return null;
        raw = raw.Trim();
        if (string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)) return "true";
        if (string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase)) return "false";
        float v;
        if (raw.Length > 16 || !float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ||
            float.IsNaN(v) || float.IsInfinity(v)) return null;
        if (v < -100000f || v > 100000f) return null;
        return v.ToString("0.##", CultureInfo.InvariantCulture);
    }

    // An id is letters, digits and . _ - : up to 64 characters; any other id
    // is ignored, not stored.
    private static bool ValidId(string id)
    {
        if (string.IsNullOrEmpty(id) || id.Length > 64) return false;
        for (int i = 0; i < id.Length; i++)
        {
            char c = id[i];
            if (!(char.IsLetterOrDigit(c) || c == '.' || c == '_' || c == '-' || c == ':')) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns a new dictionary holding only valid ids that are known rules or start with "E:",
    /// each with a normalized, non-empty value. Null input gives an empty result.
    /// </summary>
    internal static Dictionary<string, string> Sanitize(Dictionary<string, string> src)
    {
        var outp = new Dictionary<string, string>();
        if (src == null) return outp;
        int n = 0;
        foreach (var kv in src)
        {
            if (++n > MaxRules) break;            // a real bundle has a few dozen rules; the rest is abuse
            if (!ValidId(kv.Key)) continue;        // ids outside the allowed set are dropped
            Rule r;
            string v;
            if (ById.TryGetValue(kv.Key, out r))
                v = Norm(r, kv.Value);
            else if (kv.Key.StartsWith("E:", StringComparison.Ordinal))
                v = NormGeneric(kv.Value);
            else
                continue;
            if (!string.IsNullOrEmpty(v)) outp[kv.Key] = v;
        }
        return outp;
    }

    // The admin's saved values, or empty when nothing is controlled. Cached,
    // and the lists below are rebuilt only when something changes.
    internal static Dictionary<string, string> Local()
    {
        // A missing store reads as "". The first call always builds, because _storeRaw starts
        // null.
        string raw = _store != null ? (_store.Value ?? "") : "";
        if (!string.Equals(raw, _storeRaw, StringComparison.Ordinal))
        {
            _storeRaw = raw;
            var dict = new Dictionary<string, string>();
            // Pairs without "=", with an empty id or value, or with a value over 16 characters are
            // skipped. A repeated id keeps its last value. Values stay raw here; Percent and Want
            // normalize them.
            string[] parts = raw.Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                int eq = parts[i].IndexOf('=');
                if (eq <= 0) continue;
                string id = parts[i].Substring(0, eq).Trim();
                string v = parts[i].Substring(eq + 1).Trim();
                if (ValidId(id) && v.Length > 0 && v.Length <= 16) dict[id] = v;
            }
            // Callers share this cached instance until the stored text changes.
            _local = dict;
        }
        return _local;
    }

    /// <summary>
    /// Pairs are written as given in enumeration order; an id or value containing ';' or '=' would
    /// split differently when Local reads it back.
    /// </summary>
    internal static void SetLocal(Dictionary<string, string> rules)
    {
        if (_store == null) return;       // Bind has not run
        var sb = new System.Text.StringBuilder();
        foreach (var kv in rules)
        {
            if (sb.Length > 0) sb.Append(';');
            sb.Append(kv.Key).Append('=').Append(kv.Value);
        }
        string s = sb.ToString();
        // Writing only on a real change avoids needless config change events.
        if (_store.Value != s) _store.Value = s;
    }

    // ---- the values in effect ----------------------------------------------

    // The server's bundle while it has one, otherwise the saved local one.
    internal static Dictionary<string, string> Current =>
        (Remote != null && Rules.HasRemote) ? Remote : Local();

    private static int Percent(Dictionary<string, string> cur, string id)
    {
        string v;
        Rule r;
        if (cur.TryGetValue(id, out v) && ById.TryGetValue(id, out r))
        {
            string n = Norm(r, v);              // never trust a stored value
            // Norm has already rounded Int rules, so the cast does not truncate. A missing or
            // invalid value means 100, normal cost.
            if (n != null) return (int)ToFloat(n, 100f);
        }
        return 100;
    }

    // What the plugin runs with right now.
    internal static void Apply()
    {
        try
        {
            var cur = Current;
            Stamina.Attack = Percent(cur, "stamina.attack");
            Stamina.Dodge = Percent(cur, "stamina.dodge");
            Stamina.Jump = Percent(cur, "stamina.jump");
            Stamina.Sprint = Percent(cur, "stamina.sprint");
            var z = ZNet.instance;
            bool asServer = (z != null && z.IsServer());
            // Same condition Enforce passes, so both decide alike.
            bool viaRules = Rules.HasRemote && !RemoteEld;
            for (int i = 0; i < All.Count; i++)
            {
                Rule r = All[i];
                if (!r.Eld || r.Entry == null) continue;
                Override(r, Want(r, cur, asServer, viaRules));
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Apply rules: " + e.Message); }
    }

    // What an E: rule should be right now, or null to leave it alone. Server
    // entries are only set on the server, or while a remote bundle that is
    // not Lanvevex's own is in force.
    private static string Want(Rule r, Dictionary<string, string> cur, bool asServer, bool viaRules)
    {
        string v;
        // An empty value counts as not controlled.
        if (cur.TryGetValue(r.Id, out v) && !string.IsNullOrEmpty(v) && (!r.ServerSide || asServer || viaRules))
        {
            // A value Norm rejects returns null, so Override puts the original back.
            return Norm(r, v);
        }
        return null;
    }

    // True while Enforce is writing, so its own change does not loop back into itself.
    private static bool _enforcing;

    // Run when a config entry changes: if a rule controls it, write the
    // rule's value back over the change.
    internal static void Enforce(ConfigEntryBase changed)
    {
        // SetEntry below raises the same change event; the flag stops that nested call.
        if (_enforcing || changed == null) return;
        try
        {
            // rebuild the lookup when rules were added
            if (ByEntry.Count != All.Count)
            {
                ByEntry.Clear();
                for (int i = 0; i < All.Count; i++)
                    if (All[i].Entry != null) ByEntry[All[i].Entry] = All[i];
            }
            Rule r;
            if (!ByEntry.TryGetValue(changed, out r)) return;
            var z = ZNet.instance;
            string want = Want(r, Current, (z != null && z.IsServer()),
                              Rules.HasRemote && !RemoteEld);
            // Already equal means nothing to write, which also ends any change loop.
            if (want == null || string.Equals(r.Entry.GetSerializedValue(), want, StringComparison.Ordinal)) return;
            _enforcing = true;
            try { SetEntry(r.Entry, want); }
            finally { _enforcing = false; }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Enforce: " + e.Message); }
    }

    private static void Override(Rule r, string want)
    {
        string cur = r.Entry.GetSerializedValue();
        if (want != null)
        {
            // Captured only on the first override; later calls would otherwise record the panel's
            // own value as the original.
            if (r.Orig == null) r.Orig = cur;                            // remember only while it is ours
            if (!string.Equals(cur, want, StringComparison.Ordinal)) SetEntry(r.Entry, want);
        }
        else if (r.Orig != null)
        {
            string orig = r.Orig;
            // Cleared first, so Natural reads the entry itself from now on.
            r.Orig = null;                                               // remember only while it is ours
            if (!string.Equals(cur, orig, StringComparison.Ordinal)) SetEntry(r.Entry, orig);   // put it back
        }
    }

    // Entry.Value setters save the whole file on ConfigFile.SaveOnConfigSet,
    // which would turn every automatic restore into a disk write, so that
    // flush is turned off around the change and put back.
    private static void SetEntry(ConfigEntryBase e, string value)
    {
        var file = e.ConfigFile;
        bool was = file != null && file.SaveOnConfigSet;
        // The flag is restored in finally even when the set throws. Failures are only logged.
        if (file != null) file.SaveOnConfigSet = false;
        try { e.SetSerializedValue(value); }
        catch (Exception ex) { Plugin.Log.LogWarning("Set " + e.Definition.Key + ": " + ex.Message); }
        finally { if (file != null) file.SaveOnConfigSet = was; }
    }
}
