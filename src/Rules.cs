using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EvbeTro
{
    /// <summary>
    ///     The movesets allowed per Valheim weapon type: the own config entries, the lists a
    ///     server sent, and the postfix on Lanvevex's ClassFor that applies them.
    /// </summary>
    internal static class Rules
    {
        /// <summary>The Valheim weapon types, one config entry each: a comma-separated list of
        ///     Lanvevex's moveset names, or empty.</summary>
        internal static readonly string[] Types =
        {
            "BareHands", "OneHandedSwords", "TwoHandedSwords", "Knives", "OneHandedClubs",
            "TwoHandedClubs", "OneHandedAxes", "TwoHandedAxes", "Polearms", "Spears", "Knuckles",
            "PairedSwords", "Scythes", "ThrowingAxes"
        };

        private static ConfigEntry<string>[] _local;
        private static string[] _remote;

        /// <summary>Lanvevex's moveset names (its ErClasses), or the fixed copy until it is found</summary>
        internal static string[] Known => _known ?? Fallback;

        private static readonly string[] Fallback =
        {
            "Dagger", "Erdsteel Dagger", "Main-gauche", "Smithscript Dagger",
            "Longsword", "Warhawk's Talon", "Carian Knight's Sword", "Milady",
            "Claymore", "Knight's Greatsword", "Colossal Sword", "Zweihander", "Godslayer's Greatsword",
            "Rapier", "Heavy Thrusting Sword", "Great Épée", "Curved Sword",
            "Shamshir", "Flowing Curved Sword", "Curved Greatsword", "Zamor Curved Sword",
            "Uchigatana", "Serpentbone Blade", "Meteoric Ore Blade", "Great Katana",
            "Rakshasa's Great Katana", "Twinblade", "Godskin Peeler",
            "Battle Axe", "Hand Axe", "Warped Axe", "Smithscript Axe", "Greataxe",
            "Crescent Moon Axe", "Club", "Morning Star", "Stone Club", "Flail",
            "Great Hammer", "Smithscript Hammer", "Colossal Weapon",
            "Short Spear", "Smithscript Spear", "Cross-Naginata", "Great Spear", "Halberd",
            "Banished Knight's Halberd", "Guardian's Swordspear", "Reaper",
            "Whip", "Fist", "Dryleaf Arts", "Dane's Footwork",
            "Claw", "Raptor Talons", "Beast Claw", "Torch"
        };

        private static string[] _known;

        private static ConfigFile _eldCfg;
        private static IDictionary _shown;
        private static IDictionary _entries;
        private static FieldInfo _version;
        private static FieldInfo _acceptableValues;

        private static bool _hooked;
        private static bool _refreshed;
        private static bool _discovered;
        private static int _discoverTries;
        private static int _hookTries;
        private static float _nextHook;
        private static float _nextDiscover;

        internal static bool EldenHooked => _hooked;

        /// <summary>Lanvevex's startup stopped before it bound all its settings (e.g. a
        ///     KeyboardShortcut setting on a client without the dependency). Reported, so the player knows</summary>
        internal static bool EldenBroken;

        /// <summary>Namespace of Lanvevex's settings class</summary>
        internal static string EldNs = "Lanvevex";

        internal static void Bind(ConfigFile cfg)
        {
            // One entry per index of Types. RawNow, Parsed and AppliedRaw use the same indexes.
            _local = new ConfigEntry<string>[Types.Length];
            for (int i = 0; i < Types.Length; i++)
            {
                // Order counts down from 1000 (BareHands) to 987 (ThrowingAxes), keeping the order
                // of Types.
                _local[i] = cfg.Bind(
                    "Movesets",
                    Types[i],
                    "",
                    new ConfigDescription(
                        "Movesets (Elden Ring animations) players may use with this Valheim weapon type, " +
                        "separated by commas, in order of preference: the first one is used when a " +
                        "player's own choice is not in the list. Empty = every moveset (no limit). Use " +
                        "Lanvevex's own names (Longsword, Claymore, Dagger...). On a server this list is sent to the players.",
                        null,
                        new ConfigurationManagerAttributes { Order = 1000 - i, HideDefaultButton = true, CustomDrawer = Drawer.Draw }));
            }

            RuleBook.Bind(cfg);
            Ashes.Bind(cfg);

            // Any entry of this config file triggers this, including the rule and ash entries.
            cfg.SettingChanged += (_, a) =>
            {
                if (!_batch)
                {
                    Changed();
                }
            };
        }

        internal static Type EldType(string relative) =>
            AccessTools.TypeByName(EldNs.Length > 0 ? EldNs + "." + relative : relative) ??
            AccessTools.TypeByName("Lanvevex." + relative);

        private static bool _batch;

        private static Type _foundSettings;
        private static string _why;

        /// <summary>
        ///     Both switches are Lanvevex's own config entries and ClassFor is its interface,
        ///     so a type with this surface is taken for its settings class.
        /// </summary>
        private static bool LooksLikeLanvevexSettings(Type t)
        {
            try
            {
                FieldInfo enabled = t.GetField("Enabled", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                FieldInfo moveset = t.GetField("Moveset", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (enabled == null || moveset == null)
                {
                    return false;
                }

                // Enabled must be a config entry and Moveset a dictionary; ClassFor must take and
                // return a string.
                if (!typeof(ConfigEntryBase).IsAssignableFrom(enabled.FieldType) || !typeof(IDictionary).IsAssignableFrom(moveset.FieldType))
                {
                    return false;
                }

                MethodInfo classFor = t.GetMethod("ClassFor", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[]{typeof(string)}, null);
                return classFor != null && classFor.ReturnType == typeof(string);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        ///     Lanvevex's Settings class: by its exact name, else (on the 3rd and 25th try) a type
        ///     of the same shape in an assembly from the plugins folder.
        /// </summary>
        private static Type FindSettings()
        {
            if (_foundSettings != null)
            {
                return _foundSettings;
            }

            if (AccessTools.TypeByName("Lanvevex.Settings") is Type t && LooksLikeLanvevexSettings(t))
            {
                return _foundSettings = t;
            }

            // _hookTries was already incremented, so the scan of every plugin assembly runs at
            // most twice. The exact-name lookup runs on every try.
            if (_hookTries != 3 && _hookTries != 25)
            {
                return null;
            }

            try
            {
                string plugins = Paths.PluginPath;
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (asm == typeof(Rules).Assembly)
                    {
                        continue;
                    }

                    string loc;
                    try
                    {
                        if (asm.IsDynamic)
                        {
                            continue;
                        }

                        loc = asm.Location;
                    }
                    catch
                    {
                        continue;
                    }

                    // Only assemblies whose path contains the plugins folder are checked, ignoring
                    // case.
                    if (string.IsNullOrEmpty(loc) || loc.IndexOf(plugins, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    Type[] ts;
                    try
                    {
                        ts = asm.GetTypes();
                    }
                    catch (ReflectionTypeLoadException e)
                    {
                        // Only the types that loaded are returned; the null slots are skipped
                        // below.
                        ts = e.Types;
                    }
                    catch
                    {
                        continue;
                    }

                    foreach (Type c in ts)
                    {
                        if (c != null && LooksLikeLanvevexSettings(c))
                        {
                            Plugin.Log.LogInfo("Lanvevex found by its shape (" + c.FullName + " in " + asm.GetName().Name + "): it was renamed, the rules still apply.");
                            return _foundSettings = c;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Lanvevex search: " + e.Message);
            }

            return null;
        }

        internal static void Hook()
        {
            if (_hooked)
            {
                return;
            }

            try
            {
                // at most one try a second, 60 tries
                if (_hookTries > 60 || Time.unscaledTime < _nextHook)
                {
                    return;
                }

                _nextHook = Time.unscaledTime + 1f;
                _hookTries++;
                Type settings = FindSettings();
                if (settings == null)
                {
                    WhyNot("Lanvevex's settings class was not found in any loaded plugin (Lanvevex is not installed, or it loads later).");
                    return;
                }

                // Later EldType lookups use this namespace. An empty namespace means bare type
                // names.
                EldNs = settings.Namespace ?? "";

                FieldInfo enabledField = AccessTools.Field(settings, "Enabled");
                ConfigEntryBase enabled = enabledField?.GetValue(null) as ConfigEntryBase;
                if (enabled == null)
                {
                    WhyNot("Lanvevex.Settings is there but has not bound its settings yet.");
                    return;
                }

                _eldCfg = enabled.ConfigFile;

                // an unset ToggleKey means Lanvevex's startup stopped halfway
                FieldInfo toggleField = AccessTools.Field(settings, "ToggleKey");
                if (toggleField != null && toggleField.GetValue(null) == null)
                {
                    EldenBroken = true;
                    Plugin.Log.LogWarning(
                        "Lanvevex did not finish starting on this machine (its settings stopped halfway). " +
                        "If the log shows 'KeyboardShortcut is not supported', the startup patch is missing: " +
                        "BepInEx/patchers must hold EvbeTro.Preloader.dll (it comes with the EvbeTro package).");
                }

                MethodInfo classFor = AccessTools.Method(settings, "ClassFor", new []{typeof(string)});
                // Without ClassFor the hook still counts as done, so it is not retried. Ashes are
                // hooked anyway.
                if (classFor == null || classFor.ReturnType != typeof(string))
                {
                    Plugin.Log.LogWarning("Lanvevex.Settings.ClassFor was not found: the allowed movesets are not applied.");
                    _hooked = true;
                    Ashes.Hook(settings);
                    return;
                }

                // This is set before the tables are read, so an exception below is logged and not
                // retried.
                _hooked = true;

                // the real table of moveset names (if it is missing, the fixed copy)
                FieldInfo erClasses = AccessTools.Field(settings, "ErClasses");
                if (erClasses?.GetValue(null) is IEnumerable classes)
                {
                    var list = new List<string>(64);
                    foreach (object o in classes)
                    {
                        // Non-string items and repeats are dropped, and the order is kept. If the
                        // list ends up empty, the fixed copy stays in use.
                        if (o is string s && !list.Contains(s))
                        {
                            list.Add(s);
                        }
                    }

                    if (list.Count > 0)
                    {
                        _known = list.ToArray();
                    }
                }

                // the names the dropdown of the settings shows
                FieldInfo shownField = AccessTools.Field(settings, "Shown");
                _shown = shownField?.GetValue(null) as IDictionary;

                FieldInfo entriesField = AccessTools.Field(settings, "Moveset");
                _entries = entriesField?.GetValue(null) as IDictionary;

                _version = AccessTools.Field(settings, "MovesetVersion");
                // AcceptableValues has only a getter, so the field behind it is written. If that
                // field is not found, SetChoices does nothing.
                _acceptableValues = typeof(ConfigDescription).GetField("<AcceptableValues>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);

                // A separate Harmony id from the plugin's own PatchAll instance.
                var harmony = new Harmony(Plugin.Guid + ".lanvevex");
                harmony.Patch(classFor, postfix: new HarmonyMethod(typeof(Rules), nameof(AfterClassFor)));

                Plugin.Log.LogInfo("Lanvevex found: the admin's rules apply.");
                Ashes.Hook(settings);
            }
            catch (Exception e)
            {
                WhyNot("Lanvevex hook: " + e.Message);
            }
        }

        /// <summary>Each reason is logged once: Hook retries every second, and repeating the same line is noise, not information</summary>
        private static void WhyNot(string text)
        {
            // Only the last reason is remembered, so two alternating reasons are both logged each
            // time.
            if (_why == text)
            {
                return;
            }

            _why = text;
            Plugin.Log.LogInfo(text);
        }

        internal static void Tick()
        {
            try
            {
                if (!_hooked)
                {
                    Hook();
                }

                // a remote list of a server does not outlive the connection
                if (_remote != null && ZNet.instance == null)
                {
                    RemoteAdmin = false;
                    _remote = null;
                    Ashes.ClearRemote();
                    RuleBook.Remote = null;
                    Changed(false);
                }

                // This runs once, after Lanvevex's Moveset dictionary has entries to update.
                if (_hooked && !_refreshed && _entries != null && _entries.Count > 0)
                {
                    _refreshed = true;
                    Refresh();
                }

                // discovered once, at most 20 tries a second apart
                if (_hooked && !_discovered && _eldCfg != null && Time.unscaledTime >= _nextDiscover)
                {
                    _nextDiscover = Time.unscaledTime + 1f;
                    // Short-circuit: _discoverTries grows only when Discover found nothing. After 20
                    // empty tries the search stops for good.
                    _discovered = RuleBook.Discover(_eldCfg) > 0 || ++_discoverTries > 20;
                    if (_discovered)
                    {
                        // This is subscribed only once, because _discovered never goes back to
                        // false.
                        _eldCfg.SettingChanged += (_, a) => RuleBook.Enforce(a.ChangedSetting);
                        RuleBook.Apply();
                    }
                }

                // leaving a server without this mod / ending a listen server: the own setting comes back
                ZNet net = ZNet.instance;
                bool server = net != null && net.IsServer();
                // The rules are reapplied when the ZNet instance or its server role changes.
                if (net != _lastZ || server != _lastServer)
                {
                    _lastZ = net;
                    _lastServer = server;
                    RuleBook.Apply();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Tick: " + e.Message);
            }
        }

        private static ZNet _lastZ;
        private static bool _lastServer;

        /// <summary>Set with the lists a server sent, cleared when they are dropped.</summary>
        internal static bool RemoteAdmin;

        /// <summary>Lists and rules a server sent.</summary>
        internal static void SetRemote(string[] raw, Dictionary<string, string> rules, bool serverHasLanvevex, string[] ashes, bool admin)
        {
            _remote = raw;
            RemoteAdmin = admin;
            Ashes.SetRemote(ashes);
            // A missing rule set becomes empty, so RuleBook.Remote is never null while the
            // server's lists are held.
            RuleBook.Remote = rules ?? new Dictionary<string, string>();
            RuleBook.RemoteEld = serverHasLanvevex;
            Changed(false);
            Panel.Reload();
        }

        internal static void ClearRemote()
        {
            RemoteAdmin = false;
            // The admin flag is cleared even when no lists were held.
            if (_remote == null)
            {
                return;
            }

            _remote = null;
            Ashes.ClearRemote();
            RuleBook.Remote = null;
            Changed(false);
        }

        /// <summary>This client's own movesets (what Net reads to share with the server)</summary>
        internal static string[] LocalRaw()
        {
            var raw = new string[Types.Length];
            for (int i = 0; i < raw.Length; i++)
            {
                raw[i] = _local == null || _local[i] == null ? "" : _local[i].Value ?? "";
            }

            return raw;
        }

        internal static bool HasRemote => _remote != null && ZNet.instance != null && !ZNet.instance.IsServer();

        /// <summary>Raw list of one type, the server's while connected to one</summary>
        internal static string Raw(int i) => RawFor(i);

        /// <summary>The panel writes through here: the config is saved once for the whole batch,
        ///     and the change is applied and announced once at the end.</summary>
        internal static void ApplyLocal(string[] raw, Dictionary<string, string> rules, string[] ashes)
        {
            if (_local == null || raw == null)
            {
                return;
            }

            // While set, the SettingChanged handler skips Changed. Each entry written below then
            // costs nothing, and the whole batch is applied once at the end.
            _batch = true;

            // one disk write for the whole panel session
            ConfigFile cf = _local.Length > 0 && _local[0] != null ? _local[0].ConfigFile : null;
            bool save = cf != null && cf.SaveOnConfigSet;
            if (cf != null)
            {
                cf.SaveOnConfigSet = false;
            }

            try
            {
            for (int i = 0; i < _local.Length && i < raw.Length; i++)
            {
                string[] clean = ParseLenient(raw[i] ?? "");
                string text = clean == null ? "" : string.Join(",", clean);
                if (text.Length > 1500)
                {
                    // Cuts at the last comma at or before index 1499 so no name is split. For
                    // example, a 1600-character list whose last such comma is at 1480 keeps its
                    // first 1480 characters. A list with no comma there is cut hard at 1500.
                    text = text.Substring(0, text.LastIndexOf(',', 1499) > 0 ? text.LastIndexOf(',', 1499) : 1500);
                }

                // Unchanged values are not reassigned.
                if (_local[i].Value != text)
                {
                    _local[i].Value = text;
                }
            }

            RuleBook.SetLocal(RuleBook.Sanitize(rules));
            Ashes.SetLocal(ashes);
            }
            finally
            {
                // Runs even if a step throws, so the handler and saving always come back. The
                // single Save happens only if saving on set was on before.
                _batch = false;
                if (cf != null)
                {
                    cf.SaveOnConfigSet = save;
                    if (save)
                    {
                        cf.Save();
                    }
                }
            }

            // Reached only when the batch finished without throwing. It applies and broadcasts
            // once for all entries.
            Changed();
        }

        /// <summary>Applies the lists and, unless told otherwise, sends them to the players.</summary>
        private static void Changed(bool broadcast = true)
        {
            Refresh();
            RuleBook.Apply();
            if (broadcast)
            {
                Net.Broadcast();
            }
        }

        private static string RawFor(int i)
        {
            // A host (IsServer) always uses its own lists. A server array shorter than Types falls
            // back to the local entry.
            if (_remote != null && i < _remote.Length && ZNet.instance != null && !ZNet.instance.IsServer())
            {
                // only as long as this connection is alive (Tick clears it)
                return _remote[i] ?? "";
            }

            return _local == null || _local[i] == null ? "" : _local[i].Value ?? "";
        }

        private static readonly string[] RawNow = new string[Types.Length];
        private static readonly string[][] Parsed = new string[Types.Length][];

        /// <summary>The allowed movesets of this type, in the admin's order (empty = every one)</summary>
        internal static string[] Allowed(string type)
        {
            // A type not in Types gives null, which means no limit.
            int i = Array.IndexOf(Types, type);
            if (i < 0)
            {
                return null;
            }

            string raw = RawFor(i);
            // The parse is cached per type and redone only when the raw text changes. Switching
            // between the server's and the local list counts as a change.
            if (!string.Equals(raw, RawNow[i], StringComparison.Ordinal))
            {
                RawNow[i] = raw;
                Parsed[i] = Parse(raw);
            }

            return Parsed[i];
        }

        /// <summary>List of valid weapon names (Lanvevex's, case insensitive, duplicates removed),
        ///     keeping the order the admin wrote. Unknown or empty names are ignored.</summary>
        internal static string[] Parse(string raw)
        {
            // Null means no limit. A list of only unknown names also gives null; for example,
            // "Foo, Bar" with neither known removes the limit.
            if (string.IsNullOrEmpty(raw))
            {
                return null;
            }

            string[] known = Known;

            var result = new List<string>(8);
            string[] parts = raw.Split(',');
            foreach (string part in parts)
            {
                string clean = part.Trim();
                if (clean.Length == 0)
                {
                    continue;
                }

                for (int i = 0; i < known.Length; i++)
                {
                    // The name is stored with Lanvevex's spelling, so "longsword" becomes
                    // "Longsword".
                    if (string.Equals(known[i], clean, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!result.Contains(known[i]))
                        {
                            result.Add(known[i]);
                        }

                        break;
                    }
                }
            }

            return result.Count > 0 ? result.ToArray() : null;
        }

        /// <summary>Parse once Lanvevex's table is known; before that the names are kept as written
        ///     (at most 64 names of up to 40 characters, without control characters, ';' or '=').</summary>
        internal static string[] ParseLenient(string raw)
        {
            // Once Lanvevex's table is known, the strict parse takes over.
            if (_known != null)
            {
                return Parse(raw);
            }

            if (string.IsNullOrEmpty(raw))
            {
                return null;
            }

            var outList = new List<string>(8);
            string[] parts = raw.Split(',');
            // The 64 cap counts accepted names, not parts.
            for (int i = 0; i < parts.Length && outList.Count < 64; i++)
            {
                string clean = parts[i].Trim();
                if (clean.Length == 0 || clean.Length > 40)
                {
                    continue;
                }

                bool ok = true;
                for (int c = 0; c < clean.Length && ok; c++)
                {
                    ok = !char.IsControl(clean[c]) && clean[c] != ';' && clean[c] != '=';
                }

                if (!ok)
                {
                    continue;
                }

                bool dup = false;
                for (int j = 0; j < outList.Count && !dup; j++)
                {
                    dup = string.Equals(outList[j], clean, StringComparison.OrdinalIgnoreCase);
                }

                if (!dup)
                {
                    outList.Add(clean);
                }
            }

            return outList.Count > 0 ? outList.ToArray() : null;
        }

        /// <summary>Shown label of a weapon (the settings' Shown dictionary), or itself</summary>
        private static string Shown(string name)
        {
            try
            {
                if (_shown != null && _shown.Contains(name) && _shown[name] is string label)
                {
                    return label;
                }
            }
            catch
            {
                // fall back to the name itself
            }

            return name;
        }

        // A moveset outside the allowed list of the weapon's type is replaced with the first allowed one.
        private static void AfterClassFor(string __0, ref string __result)
        {
            // a broken setting must never break Lanvevex's own result
            try
            {
                // A null result is left as it is, and so is a type with no list (allowed is null).
                if (__result == null)
                {
                    return;
                }

                string[] allowed = Allowed(__0);
                if (allowed == null)
                {
                    return;
                }

                // names and Lanvevex's current labels are both accepted
                for (int i = 0; i < allowed.Length; i++)
                {
                    // Matching is case-sensitive. Parse already stored Lanvevex's spelling.
                    if (string.Equals(allowed[i], __result, StringComparison.Ordinal) ||
                        string.Equals(Shown(allowed[i]), __result, StringComparison.Ordinal))
                    {
                        return;
                    }
                }

                // The first allowed name is mapped to its shown label, since that is the form
                // Lanvevex returns.
                __result = Shown(allowed[0]);
            }
            catch
            {
            }
        }

        private static void Refresh()
        {
            if (!_hooked)
            {
                return;
            }

            try
            {
                // only the types whose list changed update Lanvevex's dropdown
                bool changed = false;
                for (int i = 0; i < Types.Length; i++)
                {
                    string[] allowed = Allowed(Types[i]);
                    string text = allowed == null ? "" : string.Join(",", allowed);
                    // A null slot counts as "". Types that start with no list therefore never
                    // touch Lanvevex's entry.
                    if (!string.Equals(text, AppliedRaw[i] ?? "", StringComparison.Ordinal))
                    {
                        AppliedRaw[i] = text;
                        changed = true;
                        SetChoices(Types[i], allowed);
                    }
                }

                if (changed)
                {
                    BumpVersion();
                }

            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Refresh: " + e.Message);
            }
        }

        private static readonly Dictionary<string, object> _origAV =
            new Dictionary<string, object>();

        private static readonly string[] AppliedRaw = new string[Types.Length];

        /// <summary>The dropdown of an entry shows the choices its AcceptableValues holds: the allowed
        ///     list while there is one, else the entry's original choices</summary>
        private static void SetChoices(string type, string[] allowed)
        {
            if (_entries == null || _acceptableValues == null || !_entries.Contains(type))
            {
                return;
            }

            if (!(_entries[type] is ConfigEntry<string> entry) || entry.Description == null)
            {
                return;
            }

            // The entry's original choices are saved only the first time, so a later empty list
            // can restore them.
            if (!_origAV.TryGetValue(type, out object orig))
            {
                orig = entry.Description.AcceptableValues;
                _origAV[type] = orig;
            }

            // A null list puts the saved original choices back.
            _acceptableValues.SetValue(entry.Description, allowed != null ? new AcceptableValueList<string>(allowed) : orig);
        }

        /// <summary>The configuration manager rebuilds its entry only when MovesetVersion changes</summary>
        private static void BumpVersion()
        {
            // The version is bumped only when it is an int field.
            if (_version == null || _version.FieldType != typeof(int))
            {
                return;
            }

            try
            {
                _version.SetValue(null, (int)_version.GetValue(null) + 1);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    ///     One rule: a kind, a range and a help text, so the panel can draw it and translate it.
    /// </summary>
    internal sealed class Rule
    {
        internal string Id;
        internal string Tab;
        internal string Label;     // english text (Lang.T translates)
        internal string TLabel
        {
            get
            {
                Sync();
                return _tl;
            }
        }
        private int _tv = -1;
        internal string Help;
        internal string THelp
        {
            get
            {
                Sync();
                return _th;
            }
        }
        internal Kind Kind;
        internal float Min;
        internal float Max;
        internal float Step;
        internal float Default;
        internal string Unit = "";
        internal bool Eld;
        internal bool ServerSide;
        internal ConfigEntryBase Entry;
        internal string Orig;

        private string _tl;
        private string _th;

        /// <summary>Translates label and help again when the language changed</summary>
        private void Sync()
        {
            // The null check makes the first read translate. After that, only a change of
            // Lang.Version does.
            if (_tl != null && _tv == Lang.Version)
            {
                return;
            }

            _tl = Lang.T("rule." + Id + ".label", Label);
            _th = Lang.T("rule." + Id + ".help", Help);
            _tv = Lang.Version;
        }
    }

    /// <summary>What a rule holds: a toggle, a whole number or a number.</summary>
    internal enum Kind
    {
        Bool,
        Int,
        Float
    }
}
