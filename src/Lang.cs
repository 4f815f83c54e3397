/*
 * The panel's text lookups go through T, which calls Refresh before each lookup. Refresh re-checks
 * the wanted language at most once every two seconds of unscaled time, and rereads files only when
 * the language name changes. Load turns a file name into a dictionary using the small string-only
 * reader in Parse and Str. Version goes up on each reload, so callers can compare it to notice new
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EvbeTro
{
    // Translated strings of the panel, one JSON file per language in Translations/
    // (key → text). Auto follows the game's own language; otherwise the Language
    // setting names the file. Any key missing falls back to English.
    internal static class Lang
    {
        static ConfigEntry<string> _setting;

        // The chosen file's strings
        static Dictionary<string, string> _cur = new Dictionary<string, string>();
        static Dictionary<string, string> _en = new Dictionary<string, string>();
        /// <summary>
        /// Null until the first Refresh, which therefore always loads, whatever the timer says.
        /// </summary>
        static string _loaded;

        // Increases whenever a new file is read
        internal static int Version;

        // Checked occasionally, for a change of language
        static float _next;

        // Resolved once
        static PropertyInfo _locInstance;
        static FieldInfo _locField;
        static MethodInfo _getLang;

        internal static void Bind(ConfigFile cfg)
        {
            _setting = cfg.Bind("General", "Language", "Auto",
                new ConfigDescription("Language of the panel: Auto (the game's language) or the name of a file in the Translations folder, e.g. English or Portuguese_Brazilian."));
        }

        internal static string T(string id, string english)
        {
            Refresh();
            // the chosen file first, English after, then the built-in text
            if (_cur.TryGetValue(id, out var s) && s.Length > 0) return s;
            if (_en.TryGetValue(id, out s) && s.Length > 0) return s;
            return english;
        }

        // A name, or the game's own language
        static string Wanted()
        {
            string set = _setting == null ? "Auto" : (_setting.Value ?? "").Trim();
            if (set.Length > 0 && !string.Equals(set, "Auto", StringComparison.OrdinalIgnoreCase))
                return set;
            try
            {
                // The lookups are cached once the method is found; if the Localization type is
                // missing, they are retried on each check.
                if (_getLang == null)
                {
                    var t = AccessTools.TypeByName("Localization");
                    _locInstance = t != null ? AccessTools.Property(t, "instance") : null;
                    // The field is only tried when there is no property called instance.
                    _locField = t != null && _locInstance == null ? AccessTools.Field(t, "instance") : null;
                    _getLang = t != null ? AccessTools.Method(t, "GetSelectedLanguage") : null;
                }
                object ins = _locInstance != null ? _locInstance.GetValue(null, null) : _locField != null ? _locField.GetValue(null) : null;
                string lang = ins != null && _getLang != null ? _getLang.Invoke(ins, null) as string : null;
                if (!string.IsNullOrEmpty(lang)) return lang;
            }
            catch { }
            return "English";
        }

        static void Refresh()
        {
            if (_loaded != null && Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 2f;
            string lang = Wanted();
            // The comparison is ordinal, so "english" and "English" count as different names and
            // cause a reload.
            if (string.Equals(lang, _loaded, StringComparison.Ordinal)) return;
            _loaded = lang;
            // English first: the chosen file falls back to it
            _en = Load("English");
            // English reuses the dictionary just read instead of loading the same file twice.
            _cur = string.Equals(lang, "English", StringComparison.OrdinalIgnoreCase) ? _en : Load(lang);
            Version++;
        }

        static Dictionary<string, string> Load(string name)
        {
            var dict = new Dictionary<string, string>();
            try
            {
                // Any name with a separator or a dot gives an empty dictionary, so T falls back to
                // English and then the built-in text.
                if (name.IndexOfAny(new char[] { '/', '\\', ':', '.' }) >= 0) return dict; // a name, never a path
                string p = Path.Combine(Path.Combine(Plugin.Dir, "Translations"), name + ".json");
                if (File.Exists(p)) Parse(File.ReadAllText(p, Encoding.UTF8), dict);
                else if (!string.Equals(name, "English", StringComparison.OrdinalIgnoreCase))
                    Plugin.Log.LogInfo("No translation file for " + name + ": English is used.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Translation " + name + ": " + e.Message); }
            return dict;
        }

        // A flat JSON object of string to string
        static void Parse(string s, Dictionary<string, string> d)
        {
            // Only quoted strings are read: a key, then a value after the next colon; the loop
            // stops when Str finds no further string.
            int i = 0;
            while (i < s.Length)
            {
                string key = Str(s, ref i);
                if (key == null) return;
                while (i < s.Length && s[i] != ':') i++;
                // Steps over the colon; with no colon left, i passes the end and the next Str
                // returns null.
                i++;
                string val = Str(s, ref i);
                if (val == null) return;
                // A repeated key keeps its last value.
                d[key] = val;
            }
        }

        static string Str(string s, ref int i)
        {
            while (i < s.Length && s[i] != '"')
            {
                // A closing brace outside a string ends the object, and moving i to the end stops
                // the outer loop too.
                if (s[i] == '}') { i = s.Length; return null; }
                i++;
            }
            if (i >= s.Length) return null;
            i++;
            var sb = new StringBuilder();
            while (i < s.Length && s[i] != '"')
            {
                char c = s[i++];
                // A backslash as the last character is kept as it is.
                if (c != '\\' || i >= s.Length) { sb.Append(c); continue; }
                char e = s[i++];
                // Other escapes keep their character, so \" gives a quote and \\ a backslash.
                if (e == 'n') sb.Append('\n');
                else if (e == 't') sb.Append('\t');
                else if (e == 'u' && i + 4 <= s.Length)
                {
                    if (int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber, null, out int cp)) sb.Append((char)cp);
                    i += 4;
                }
                else sb.Append(e);
            }
            // Steps past the closing quote; an unclosed string returns what was read so far.
            i++;
            return sb.ToString();
        }
    }
}
