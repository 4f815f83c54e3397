using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace EvbeTro
{
    // Renders a string config entry as a checklist of the known movesets,
    // keeping the pick order so the first chosen name shows as #1.
    internal static class Drawer
    {
        /// <summary>
        /// Panel state must outlive each IMGUI frame, so it is kept per entry key; entries sharing
        /// a key share it.
        /// </summary>
        static readonly HashSet<string> Open = new HashSet<string>();
        static readonly Dictionary<string, Vector2> Scroll = new Dictionary<string, Vector2>();

        internal static void Draw(ConfigEntryBase entry)
        {
            var ce = entry as ConfigEntry<string>;
            if (ce == null) return; // only string entries

            string key = ce.Definition.Key;
            string[] current = Rules.ParseLenient(ce.Value) ?? new string[0];

            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            GUILayout.Label(current.Length == 0
                ? "All movesets (no limit)"
                : current.Length + " allowed: " + string.Join(", ", current),
                GUILayout.ExpandWidth(true));
            bool open = Open.Contains(key);
            if (GUILayout.Button(open ? "Close" : "Choose", GUILayout.Width(70f)))
            {
                if (open) Open.Remove(key); else Open.Add(key);
            }
            GUILayout.EndHorizontal();

            // Checked again, not via `open`, so a click shows or hides the list in the same frame.
            if (Open.Contains(key))
            {
                var list = new List<string>(current); // chosen names, in pick order
                bool changed = false;

                // On first open no offset is stored and `sc` stays at zero.
                Vector2 sc; Scroll.TryGetValue(key, out sc);
                Scroll[key] = GUILayout.BeginScrollView(sc, GUILayout.Height(220f));
                foreach (string name in Rules.Known)
                {
                    bool wasOn = list.Contains(name);
                    int order = list.IndexOf(name);
                    bool on = GUILayout.Toggle(wasOn,
                        wasOn ? name + "  (#" + (order + 1) + ")" : name);
                    if (on != wasOn)
                    {
                        // Adding appends, so numbers follow pick order; unticking shifts later
                        // picks down, e.g. dropping #1 of A,B,C makes B #1.
                        if (on) list.Add(name); else list.Remove(name);
                        changed = true;
                    }
                }
                GUILayout.EndScrollView();

                if (GUILayout.Button("Clear (allow all)"))
                {
                    list.Clear();
                    changed = true;
                }
                // While Lanvevex's names are unknown, saved names outside `Rules.Known` survive
                // until Clear; an empty list saves as no limit.
                if (changed) ce.Value = string.Join(",", list.ToArray());
            }
            GUILayout.EndVertical();
        }
    }
}
