/*
 * Runs an in-game IMGUI settings panel where a host or admin edits per-weapon-type moveset and Ash
 * of War allow-lists and a set of numeric and on/off rules. Show checks CanEdit, then Load copies
 * the current rule strings into working lists and a dictionary. Draw runs on every OnGUI event: it
 * draws the chosen tab and edits only those working copies, and each edit goes through Changed,
 * which marks them dirty. On a Layout event at least ApplyDelay seconds after the last edit, Draw
 * calls Apply, which applies the values locally on a server or sends them to the server from a
 * client. All state is static and shared by Show, Draw, Reload, Tick and Close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EvbeTro
{
    internal static class Panel
    {
        /// <summary>
        /// Only Show and Close change this flag; Draw, Tick and Reload return early while it is
        /// false.
        /// </summary>
        internal static bool Open;
        /// <summary>
        /// True in the frame Close ran and in the next one. For example, after a close on frame 500
        /// it is true for frames 500 and 501 and false from 502.
        /// </summary>
        internal static bool JustClosed { get { return Time.frameCount - _closedFrame <= 1; } }

        /// <summary>
        /// A server or host can always edit. A client can edit only when remote rules are present
        /// and either the remote admin flag is set or ZNet reports the local player as admin or
        /// host. An exception from that check counts as "cannot edit".
        /// </summary>
        internal static bool CanEdit
        {
            get
            {
                ZNet zn = ZNet.instance;
                if (zn == null) return false;
                if (zn.IsServer()) return true;
                if (!Rules.HasRemote) return false;
                try { return Rules.RemoteAdmin || zn.LocalPlayerIsAdminOrHost(); }
                catch { return false; }
            }
        }

        internal static void Toggle() { if (Open) Close(); else Show(); }

        /// <summary>
        /// When editing is not allowed, no panel opens. Instead a centre-screen message tells a
        /// client on a server without remote rules that the server lacks the mod, and tells anyone
        /// else that only admins may open it.
        /// </summary>
        internal static void Show()
        {
            if (Open) return;

            if (!CanEdit)
            {
                string msg;
                if (ZNet.instance != null && !ZNet.instance.IsServer() && !Rules.HasRemote)
                    msg = Lang.T("msg.noserver", "This server does not run EvbeTro. Install it on the server too.");
                else
                    msg = Lang.T("msg.admin", "Only server admins can open EvbeTro.");
                // The message is best-effort: nothing is shown without a local player, and any
                // exception is swallowed.
                try { if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, msg, 0, null); }
                catch { }
                return;
            }

            // Load runs before Open is set, so the first Draw already has fresh working copies.
            Load();
            _tab = -1;                              // always open on the start page
            Open = true;
        }

        /// <summary>
        /// The working copies and any pending edit are left as they are; the next Show reloads them
        /// from the sources.
        /// </summary>
        internal static void Close()
        {
            if (!Open) return;
            Open = false;
            _closedFrame = Time.frameCount;
        }

        /// <summary>
        /// Starts far enough in the past that JustClosed is false before any close.
        /// </summary>
        private static int _closedFrame = -10;

        /// <summary>
        /// Works per weapon-type index. A null parse result becomes an empty list, and an empty
        /// list means "no limit". Rules go into a private copy of RuleBook.Current, so edits reach
        /// nothing outside the panel until Apply. _ver is bumped so the cached labels are rebuilt.
        /// </summary>
        private static void Load()
        {
            int n = Rules.Types.Length;
            _mv.Work = new List<string>[n];
            _as.Work = new List<string>[n];
            for (int i = 0; i < n; i++)
            {
                string[] mv = Rules.ParseLenient(Rules.Raw(i));
                string[] a = Ashes.Parse(Ashes.Raw(i), i, true);
                _mv.Work[i] = mv == null ? new List<string>() : new List<string>(mv);
                _as.Work[i] = a == null ? new List<string>() : new List<string>(a);
            }
            _wr = new Dictionary<string, string>(RuleBook.Current);
            _dirty = false;
            _msg = "";
            _drag = null;
            _ver++;
        }

        /// <summary>
        /// Skipped while the panel is closed, while edits are unsaved, during a slider drag, before
        /// the first Load, or within 1.5 seconds of this panel's last Apply. The status message
        /// survives the reload, because Load clears it.
        /// </summary>
        internal static void Reload()
        {
            if (!Open || _dirty || _drag != null || _mv.Work == null || Time.unscaledTime - _appliedAt < 1.5f) return;
            string m = _msg;
            Load();
            _msg = m;
        }

        /// <summary>
        /// Runs each frame while open: it keeps the cursor visible and unlocked and closes the
        /// panel on Escape.
        /// </summary>
        internal static void Tick()
        {
            if (!Open) return;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            if (Keys.Down(KeyCode.Escape)) Close();
        }

        // ===================================================================

        private static readonly string[] NamesEn = new string[]
        {
            "Bare hands", "One-handed swords", "Two-handed swords", "Knives", "One-handed clubs",
            "Two-handed clubs", "One-handed axes", "Two-handed axes", "Polearms", "Spears",
            "Knuckles (claws)", "Paired swords", "Scythes", "Throwing axes"
        };
        /// <summary>
        /// Filled by TranslateNames from NamesEn and indexed by weapon-type index. That loop reads
        /// Rules.Types[i] for every i below Names.Length, so Rules.Types needs at least that many
        /// entries.
        /// </summary>
        private static readonly string[] Names = new string[NamesEn.Length];
        /// <summary>
        /// -1 forces the first TranslateNames call to fill the names.
        /// </summary>
        private static int _namesVer = -1;

        /// <summary>
        /// Overwritten with translations, and indexed by _tab. It runs parallel to TabIds, TabEn
        /// and TabKeys.
        /// </summary>
        private static string[] TabNames = new string[] { "Movesets", "Ashes of War", "Combat", "Stamina", "Gameplay" };
        /// <summary>
        /// Translation keys for the tab captions, in the same order as TabEn.
        /// </summary>
        private static readonly string[] TabIds = new string[]
            { "tab.movesets", "tab.ashes", "tab.combat", "tab.stamina", "tab.gameplay" };
        private static readonly string[] TabEn = new string[] { "Movesets", "Ashes of War", "Combat", "Stamina", "Gameplay" };
        /// <summary>
        /// The RuleBook tab key for each tab. Tabs 0 and 1 are list pages, not rule pages, so their
        /// entries are null.
        /// </summary>
        private static readonly string[] TabKeys = new string[] { null, null, RuleBook.TabCombat, RuleBook.TabStamina, RuleBook.TabGameplay };
        /// <summary>
        /// Seconds of quiet after the last edit before Apply runs, so a burst of clicks or a slider
        /// sweep is sent once.
        /// </summary>
        private const float ApplyDelay = 0.15f;
        private const string DiscordUrl = "https://chat.example/invite";
        private const string GitHubUrl = "https://code.example/evbetro";

        /// <summary>
        /// The state of one list tab. Work[i] is the ordered list of allowed names for weapon type
        /// i: its order is the rank, so the first entry is #1. An empty list allows everything.
        /// </summary>
        private sealed class ListPage
        {
            internal List<string>[] Work;
            internal int Sel;
            internal Vector2 Scroll;

            /// <summary>
            /// One label per weapon type for the left picker.
            /// </summary>
            internal string[] SideText;   // "  Bare hands   (all)"
            /// <summary>
            /// One label per known name for the selected type.
            /// </summary>
            internal string[] CellText;   // "  #1  Name"

            // Cached between repaints.
            internal int CacheVer = -1;
            /// <summary>
            /// Labels rebuilds the texts only when one of these keys no longer matches _ver, Sel,
            /// Lang.Version or the known array.
            /// </summary>
            internal int CacheSel = -1;
            internal int CacheLang = -1;
            internal string[] CacheKnown;
        }

        /// <summary>
        /// Page state for the moveset tab.
        /// </summary>
        private static readonly ListPage _mv = new ListPage();
        /// <summary>
        /// Page state for the Ashes of War tab.
        /// </summary>
        private static readonly ListPage _as = new ListPage();
        /// <summary>
        /// Working rule overrides, as rule id to raw string. An id that is absent is "not
        /// controlled", and its natural value is shown instead.
        /// </summary>
        private static Dictionary<string, string> _wr = new Dictionary<string, string>();
        /// <summary>
        /// -1 shows the start page; 0 and 1 are the list tabs; 2 to 4 are rule tabs.
        /// </summary>
        private static int _tab = -1;
        /// <summary>
        /// Set by Changed and cleared by Load and Apply; while it is true, Reload does nothing.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// The time of the last Changed, which starts the ApplyDelay wait.
        /// </summary>
        private static float _changedAt;
        /// <summary>
        /// The id of the rule whose slider is being dragged. While it is set, Apply and Reload
        /// wait, and the next MouseUp on a rule page clears it.
        /// </summary>
        private static string _drag;
        private static string _msg = "";
        /// <summary>
        /// The cached status line, rebuilt only when _statusKey changes.
        /// </summary>
        private static string _statusText;
        /// <summary>
        /// A bit mask of the five status flags; -1 forces a rebuild.
        /// </summary>
        private static int _statusKey = -1;
        /// <summary>
        /// The last logged error message, so a repeating error is logged once.
        /// </summary>
        private static string _lastError;
        /// <summary>
        /// Bumped by Load and Changed to invalidate the label caches.
        /// </summary>
        private static int _ver;
        /// <summary>
        /// The unscaled time of the last Apply; Reload waits 1.5 seconds after it.
        /// </summary>
        private static float _appliedAt = -10f;

        // The panel is ~1180x800 of fixed pixels. On a laptop or a tablet that is
        // most of the screen, on a big 4K monitor it is small: so it is simply
        // scaled up or down with the display, within limits.
        private static float _titleW;
        /// <summary>
        /// The scale at which _titleW was measured.
        /// </summary>
        private static float _titleS;
        /// <summary>
        /// The scale the current styles were built for.
        /// </summary>
        private static float _styleScale;

        // ------------------------------ style ----------------------------

        private static Texture2D _bg, _side, _sideSel, _sideHover, _card, _line;
        private static Texture2D _btn, _btnHover, _prim, _primHover;
        private static Texture2D _on, _onHover, _off, _offHover;    // green / neutral
        private static Texture2D _redOff, _redOffHover;             // moveset off (red)
        private static Texture2D _onDim;                            // "all allowed" state
        private static Texture2D _logo;
        private static bool _logoTried;

        private static GUIStyle _sTitle, _sSub, _sName, _sText, _sDim;
        private static GUIStyle _sBtn, _sBtnLeft, _sGood, _sHelp, _sManaged, _sBy;
        /// <summary>
        /// Shared scroll position for all rule tabs, reset when a tab is clicked.
        /// </summary>
        private static Vector2 _scrollRules;

        // TextAnchor values
        private const int UpperLeft = 0, MiddleLeft = 3, MiddleCenter = 4;

        /// <summary>
        /// A 1x1 texture that Fill stretches over a rectangle. HideAndDontSave keeps it out of
        /// scenes and out of automatic unloading.
        /// </summary>
        private static Texture2D Solid(Color c)
        {
            Texture2D t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Converts the int to the property's own enum type. The call does nothing when GUIStyle
        /// has no property by that name.
        /// </summary>
        private static void Set(GUIStyle s, string property, int value)
        {
            PropertyInfo p = typeof(GUIStyle).GetProperty(property);
            if (p != null) p.SetValue(s, Enum.ToObject(p.PropertyType, value), null);
        }

        /// <summary>
        /// Copies GUI.skin.label, so it must run inside OnGUI where the skin is available. Rich
        /// text is off, so angle brackets in translated text show literally.
        /// </summary>
        private static GUIStyle Style(int size, Color col, bool wrap, int anchor)
        {
            GUIStyle s = new GUIStyle(GUI.skin.label);
            s.fontSize = size;
            s.normal.textColor = col;
            s.wordWrap = wrap;
            Set(s, "alignment", anchor);
            s.richText = false;
            return s;
        }

        private static bool _built;

        /// <summary>
        /// The textures are built once and kept for the rest of the session.
        /// </summary>
        private static void Build()
        {
            if (_built) return;
            _built = true;

            _bg       = Solid(new Color(0.07f, 0.06f, 0.05f, 0.97f));
            _side     = Solid(new Color(0.10f, 0.085f, 0.065f, 1.00f));
            _sideSel  = Solid(new Color(0.24f, 0.19f, 0.12f, 1.00f));
            _sideHover= Solid(new Color(0.16f, 0.13f, 0.09f, 1.00f));
            _card     = Solid(new Color(0.12f, 0.10f, 0.08f, 0.94f));
            _line     = Solid(new Color(0.83f, 0.65f, 0.25f, 0.55f));
            _btn      = Solid(new Color(0.18f, 0.15f, 0.11f, 0.97f));
            _btnHover = Solid(new Color(0.30f, 0.25f, 0.16f, 0.98f));
            _prim     = Solid(new Color(0.52f, 0.36f, 0.08f, 1.00f));
            _primHover= Solid(new Color(0.66f, 0.47f, 0.11f, 1.00f));
            _on       = Solid(new Color(0.20f, 0.44f, 0.18f, 1.00f));
            _onHover  = Solid(new Color(0.26f, 0.55f, 0.23f, 1.00f));
            _off      = Solid(new Color(0.17f, 0.14f, 0.10f, 0.96f));
            _offHover = Solid(new Color(0.26f, 0.21f, 0.14f, 1.00f));
            _onDim    = Solid(new Color(0.15f, 0.30f, 0.14f, 1.00f));
            _redOff   = Solid(new Color(0.52f, 0.17f, 0.14f, 1.00f));
            _redOffHover = Solid(new Color(0.64f, 0.22f, 0.18f, 1.00f));
        }

        /// <summary>
        /// Styles are rebuilt only when the scale moves by at least 0.02. For example, going from
        /// 1.00 to 1.01 keeps the old styles.
        /// </summary>
        private static void BuildStyles(float s)
        {
            if (_sTitle != null && Mathf.Abs(s - _styleScale) < 0.02f) return;
            _styleScale = s;

            Color gold = new Color(1.00f, 0.72f, 0.10f, 1f);
            Color txt  = new Color(0.90f, 0.87f, 0.80f, 1f);
            Color dim  = new Color(0.62f, 0.58f, 0.50f, 1f);

            _sTitle  = Style(Sz(24, s), gold, false, MiddleLeft);
            _sSub    = Style(Sz(13, s), dim,  true,  UpperLeft);
            _sName   = Style(Sz(16, s), new Color(0.97f, 0.88f, 0.62f, 1f), false, MiddleLeft);
            _sText   = Style(Sz(14, s), txt,  true,  UpperLeft);
            _sDim    = Style(Sz(12, s), dim,  false, MiddleLeft);
            _sHelp   = Style(Sz(12, s), dim,  true,  UpperLeft);
            _sBtn    = Style(Sz(14, s), txt,  false, MiddleCenter);
            _sBtnLeft= Style(Sz(14, s), txt,  false, MiddleLeft);
            Set(_sBtnLeft, "clipping", 1);   // TextClipping.Clip
            _sGood   = Style(Sz(13, s), new Color(0.55f, 0.9f, 0.45f, 1f), true, UpperLeft);
            _sBy     = Style(Sz(13, s), new Color(0.37f, 0.83f, 1f, 1f), false, UpperLeft);
            _sManaged= Style(Sz(12, s), new Color(1.00f, 0.78f, 0.28f, 1f), false, MiddleLeft);
        }

        /// <summary>
        /// Rounds and then floors at 9. For example, 14 at scale 0.72 gives 10.08, so 10; 12 at
        /// scale 0.5 gives 6, which is raised to 9.
        /// </summary>
        private static int Sz(int size, float s) { return Mathf.Max(9, Mathf.RoundToInt(size * s)); }

        // The logo for the start page, loaded from logo.png next to the dll
        // (ImageConversion is called by reflection). It is only tried once.
        private static Texture2D Logo()
        {
            // After one attempt, successful or not, the cached result is returned and the file is
            // never read again.
            if (_logo != null || _logoTried) return _logo;
            _logoTried = true;
            try
            {
                string f = Path.Combine(Plugin.Dir, "logo.png");
                if (!File.Exists(f)) return null;
                // If the type or the (Texture2D, byte[]) overload is not found, no logo is shown.
                Type ic = AccessTools.TypeByName("UnityEngine.ImageConversion");
                MethodInfo m = ic == null ? null : AccessTools.Method(ic, "LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
                if (m == null) return null;
                // The 2x2 size is only a start; LoadImage resizes the texture to the image.
                Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                t.hideFlags = HideFlags.HideAndDontSave;
                if (!(bool)m.Invoke(null, new object[] { t, File.ReadAllBytes(f) }))
                {
                    // A file that fails to decode is not kept, and its texture is destroyed.
                    UnityEngine.Object.Destroy(t);
                    return null;
                }
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Trilinear;            // smooth at any size
                // Uploads the mipmaps and makes the texture no longer readable, which drops the
                // CPU-side copy.
                t.Apply(false, true);
                _logo = t;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Logo: " + e.Message); }
            return _logo;
        }

        /// <summary>
        /// Draws only on Repaint, so Layout and input events draw nothing.
        /// </summary>
        private static void Fill(Rect r, Texture2D t)
        {
            if (Event.current.type != EventType.Repaint) return;
            GUI.DrawTexture(r, t);
        }

        /// <summary>
        /// Draws four strips of width w along the inside edges of r.
        /// </summary>
        private static void Frame(Rect r, float w, Texture2D t)
        {
            Fill(new Rect(r.x, r.y, r.width, w), t);
            Fill(new Rect(r.x, r.yMax - w, r.width, w), t);
            Fill(new Rect(r.x, r.y, w, r.height), t);
            Fill(new Rect(r.xMax - w, r.y, w, r.height), t);
        }

        /// <summary>
        /// A hand-made button. The hover texture follows the mouse position, and a left MouseDown
        /// inside the rect returns true and consumes the event, so later controls and the
        /// panel-wide click catch do not see it. Any other event returns false.
        /// </summary>
        private static bool Btn(Rect r, string text, Texture2D n, Texture2D h, GUIStyle st)
        {
            bool over = r.Contains(Event.current.mousePosition);
            Fill(r, over ? h : n);
            GUI.Label(r, text, st);
            if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && over)
            {
                Event.current.Use();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Every edit goes through here: it restarts the ApplyDelay wait, clears the last result
        /// message, and bumps _ver for the label caches.
        /// </summary>
        private static void Changed()
        {
            _dirty = true;
            _changedAt = Time.unscaledTime;
            _msg = "";
            _ver++;
        }

        /// <summary>
        /// Retranslates only when Lang.Version has changed. Resetting _statusKey makes Draw rebuild
        /// the status line in the new language.
        /// </summary>
        private static void TranslateNames()
        {
            Lang.T("tab.movesets", "Movesets");
            if (_namesVer == Lang.Version) return;
            _namesVer = Lang.Version;
            for (int i = 0; i < Names.Length; i++) Names[i] = Lang.T("type." + Rules.Types[i], NamesEn[i]);
            for (int i = 0; i < TabNames.Length; i++) TabNames[i] = Lang.T(TabIds[i], TabEn[i]);
            _statusKey = -1;
        }

        /// <summary>
        /// Runs once per OnGUI event while open. Any exception ends the drawing for that event and
        /// is logged by the catch below.
        /// </summary>
        internal static void Draw()
        {
            if (!Open) return;
            try
            {
                Build();
                TranslateNames();
                if (_mv.Work == null) Load();

                bool can = CanEdit;
                // Apply runs only on Layout, so it runs once per frame and never between a frame's
                // input and repaint events. It also needs edit rights, no drag in progress and
                // ApplyDelay seconds since the last edit.
                if (_dirty && can && _drag == null && Event.current.type == EventType.Layout
                    && Time.unscaledTime - _changedAt >= ApplyDelay) Apply();

                // The whole panel grows and shrinks with the window.
                // Scale to the screen, within limits, and never larger than the screen.
                float s = Mathf.Clamp(Mathf.Min(Screen.height / 1000f, Screen.width / 1700f), 0.72f, 2.2f);
                // At 1920x1080 the screen gives min(1.08, 1.129) = 1.08, and the fit limits are
                // min(1896/1180, 1056/800) = min(1.607, 1.32), so s stays 1.08 and the panel is
                // 1274x864. At 1280x720, s = 0.72 and the panel is 850x576.
                s = Mathf.Max(0.40f, Mathf.Min(s, Mathf.Min((Screen.width - 24f) / 1180f, (Screen.height - 24f) / 800f)));
                BuildStyles(s);
                float pw = 1180f * s, ph = 800f * s;
                // The panel is centred on the screen.
                Rect box = new Rect((Screen.width - pw) * 0.5f, (Screen.height - ph) * 0.5f, pw, ph);
                Fill(box, _bg);
                Frame(box, Mathf.Max(1f, 2f * s), _line);
                float pad = 16f * s;

                ZNet zn = ZNet.instance;
                bool client = zn != null && !zn.IsServer();

                // Title
                if (_titleW <= 0f || _titleS != s) { _titleS = s; _titleW = _sTitle.CalcSize(new GUIContent("EvbeTro")).x; }
                // The title width is measured once per scale, and the byline starts just after it.
                GUI.Label(new Rect(box.x + pad, box.y + 10f * s, _titleW + 4f * s, 36f * s), "EvbeTro", _sTitle);
                GUI.Label(new Rect(box.x + pad + _titleW + 6f * s, box.y + 22f * s, 90f * s, 22f * s), Lang.T("ui.by", "by Cynotix"), _sBy);

                // The header buttons are laid out right to left in 130*s steps from the panel's
                // right edge.
                if (Btn(new Rect(box.xMax - pad - 120f * s, box.y + 12f * s, 120f * s, 34f * s),
                        Lang.T("ui.close", "Close"), _btn, _btnHover, _sBtn)) Close();
                if (Btn(new Rect(box.xMax - pad - 250f * s, box.y + 12f * s, 120f * s, 34f * s),
                        "Discord", _btn, _btnHover, _sBtn))
                {
                    // A failure to open the browser is ignored.
                    try { Application.OpenURL(DiscordUrl); } catch { }
                }
                if (Btn(new Rect(box.xMax - pad - 380f * s, box.y + 12f * s, 120f * s, 34f * s),
                        "GitHub", _btn, _btnHover, _sBtn))
                {
                    // As above, a failure to open the browser is ignored.
                    try { Application.OpenURL(GitHubUrl); } catch { }
                }

                // Five flags packed as bits. The status text is rebuilt only when one of them
                // changes, or after TranslateNames resets _statusKey on a language change.
                int skey = (can ? 1 : 0) | (client ? 2 : 0) | (Rules.HasRemote ? 4 : 0) | (Rules.EldenHooked ? 8 : 0) | (Rules.EldenBroken ? 16 : 0);
                // For example, an admin client with remote rules and a working hook gives 1|2|4|8
                // = 15.
                if (skey != _statusKey || _statusText == null)
                {
                    _statusKey = skey;
                    string u = can
                        ? (client ? Lang.T("status.admin", "You are an admin: what you change here goes to the server and to every player.")
                                  : Lang.T("status.host", "What you change here is saved and sent to every player."))
                        : (client ? (Rules.HasRemote
                                        ? Lang.T("status.view", "These are the server's values. Only the server's admins can change them.")
                                        : Lang.T("status.noserver", "This server does not run EvbeTro: nothing to show here."))
                                  : Lang.T("status.world", "Open this panel in a world."));
                    // A note is appended whenever the hook is missing. A failed start adds one
                    // more sentence after it.
                    _statusText = u + (Rules.EldenHooked ? "" : "  " + Lang.T("status.noeld", "(Lanvevex not found on this machine: the values are kept and sent, but not applied here.)"));

                    if (Rules.EldenBroken) _statusText += "  " + Lang.T("status.broken", "(Lanvevex did not start on this machine: its startup patch is missing. Install EvbeTro with its patchers folder.)");
                }
                GUI.Label(new Rect(box.x + pad, box.y + 46f * s, box.width - pad * 2f - 390f * s, 36f * s), _statusText, _sSub);

                // Tabs. Until one is picked, the start page is shown.
                float tw = 150f * s, th = 30f * s; float ty = box.y + 84f * s;
                // Clicking a tab resets the shared rule scroll and ends any drag.
                for (int i = 0; i < TabNames.Length; i++)
                {
                    Rect r = new Rect(box.x + pad + i * (tw + 4f * s), ty, tw, th);
                    if (Btn(r, TabNames[i], i == _tab ? _sideSel : _btn, i == _tab ? _sideSel : _btnHover, _sBtn))
                    { _tab = i; _scrollRules = Vector2.zero; _drag = null; }
                }

                // The content area lies between the tab row and the bottom bar, 62*s above the
                // panel's lower edge.
                float top = box.y + 124f * s, bottom = box.yMax - 62f * s;

                if (_tab < 0)
                    DrawStart(new Rect(box.x + pad, top, box.width - pad * 2f, bottom - top), s);
                else if (_tab == 0)
                    DrawLists(box, pad, top, bottom, s, can, _mv, Rules.Known,
                        Lang.T("mv.free", "No limit: every moveset is allowed (dim green). Click the ones you want to allow, and only those will be."),
                        Lang.T("mv.limit", "Only the bright green movesets are allowed. #1 is used when a player's own choice is not allowed. \"Allow all\" below removes the limit."));
                else if (_tab == 1)
                    DrawLists(box, pad, top, bottom, s, can, _as, Ashes.Known(_as.Sel),
                        Lang.T("as.free", "No limit: every Ash of War is allowed (dim green). Click the ones you want to allow, and only those will be."),
                        Ashes.Hooked
                            ? Lang.T("as.limit", "Only the green skills are allowed. #1 plays when a player's own choice is not allowed.")
                            : Lang.T("as.nohook", "Only the green skills are allowed. (Lanvevex's skills were not found on this machine: the list is kept and sent, but not applied here.)"));
                else
                    DrawRules(new Rect(box.x + pad, top, box.width - pad * 2f, bottom - top), s, can);

                // Bottom bar
                float by = box.yMax - 50f * s, bh = 36f * s;
                // Only editors get the bottom buttons. "Allow all" empties the selected type's
                // list, and an empty list means no limit.
                if (can)
                {
                    if ((_tab == 0 || _tab == 1) && Btn(new Rect(box.x + pad, by, 190f * s, bh),
                            Lang.T("ui.allowall", "Allow all (this type)"), _btn, _btnHover, _sBtn))
                    {
                        (_tab == 0 ? _mv : _as).Work[(_tab == 0 ? _mv : _as).Sel].Clear();
                        Changed();
                    }
                    // Only rule tabs, 2 and above, get this reset button.
                    if (_tab > 1 && Btn(new Rect(box.x + pad, by, 190f * s, bh),
                            Lang.T("ui.normal", "Normal values (this page)"), _btn, _btnHover, _sBtn))
                        ResetPage();
                }

                // A result message from Apply takes precedence over the standing hint.
                string note = _msg.Length > 0 ? _msg : (can ? Lang.T("ui.autosave", "Changes are saved and sent to every player as you make them.") : "");
                if (note.Length > 0)
                    GUI.Label(new Rect(box.x + pad + 210f * s, by, box.width - 260f * s, bh), note, _sGood);

                // Keep clicks away from the game underneath
                if (Event.current.type == EventType.MouseDown && box.Contains(Event.current.mousePosition)) Event.current.Use();
            }
            catch (Exception e)
            {
                // Only a message different from the previous one is logged, so an error repeating
                // on every event is logged once.
                if (e.Message != _lastError)
                {
                    _lastError = e.Message;
                    Plugin.Log.LogWarning("Panel: " + e.Message);
                }
            }
        }

        // ------------------------------ start page ------------------------------

        private static void DrawStart(Rect area, float s)
        {
            // Without a logo file, an empty framed card is shown.
            Fill(area, _card);
            Frame(area, 1f, _line);
            Texture2D lg = Logo();
            if (lg == null) return;

            // A square as large as the shorter side allows, less 16*s. For example, an 800x400
            // area gives a 384x384 square, centred.
            float max = Mathf.Min(area.width, area.height) - 16f * s;
            Rect r = new Rect(area.x + (area.width - max) * 0.5f, area.y + (area.height - max) * 0.5f, max, max);
            if (Event.current.type == EventType.Repaint) GUI.DrawTexture(r, lg, ScaleMode.ScaleToFit);
            Frame(r, 1f, _line);
        }

        // ------------------------------ movesets / ashes ------------------------------

        private static void DrawLists(Rect box, float pad, float top, float bottom, float s, bool can,
            ListPage pg, string[] known, string emptyText, string limitText)
        {
            // Labels are refreshed before any drawing, so SideText and CellText match this page.
            Labels(pg, known);

            // Left: weapon picker
            Rect side = new Rect(box.x + pad, top, 250f * s, bottom - top);
            // One row per weapon type; clicking a row selects it and scrolls its list back to the
            // top.
            Fill(side, _side);
            Frame(side, 1f, _line);
            float rh = 34f * s;
            for (int i = 0; i < Rules.Types.Length; i++)
            {
                Rect r = new Rect(side.x + 4f * s, side.y + 4f * s + i * (rh + 2f * s), side.width - 8f * s, rh);
                bool on = i == pg.Sel;
                if (Btn(r, pg.SideText[i], on ? _sideSel : _side, on ? _sideSel : _sideHover, _sBtnLeft))
                { pg.Sel = i; pg.Scroll = Vector2.zero; }
            }

            // The main card fills the width between the picker and the panel's right padding.
            Rect main = new Rect(side.xMax + pad, top, (box.xMax - pad) - side.xMax - pad, bottom - top);
            Fill(main, _card);
            Frame(main, 1f, _line);
            GUI.Label(new Rect(main.x + 12f * s, main.y + 6f * s, main.width - 24f * s, 28f * s), Names[pg.Sel], _sName);
            GUI.Label(new Rect(main.x + 12f * s, main.y + 36f * s, main.width - 24f * s, 40f * s),
                pg.Work[pg.Sel].Count == 0 ? emptyText : limitText, _sText);

            // The chosen rank, in order, so picking them in a different order changes it
            List<string> work = pg.Work[pg.Sel];
            // The rows are a ceiling division: 10 known names in 3 columns give (10+2)/3 = 4 rows.
            int cols = 3;
            float cw = (main.width - 24f * s - 16f * s) / cols, ch = 30f * s, gap = 4f * s;
            int rows = (known.Length + cols - 1) / cols;
            Rect view = new Rect(main.x + 8f * s, main.y + 80f * s, main.width - 16f * s, main.height - 88f * s);
            // 18*s narrower than the view, so the cells stay clear of the vertical scrollbar.
            Rect content = new Rect(0f, 0f, view.width - 18f * s, rows * (ch + gap));

            pg.Scroll = GUI.BeginScrollView(view, pg.Scroll, content);
            for (int i = 0; i < known.Length; i++)
            {
                Rect r = new Rect((i % cols) * (cw + gap), (i / cols) * (ch + gap), cw, ch);
                // on marks a name in the list; all means the list is empty, which dims every cell
                // green.
                bool on = work.Contains(known[i]);
                bool all = work.Count == 0;
                // "all" is itself the neutral choice, so it is shown as green too,
                // but not as bright as picking a skill yourself.
                if (Btn(r, pg.CellText[i], on ? _on : (all ? _onDim : _off), on ? _onHover : _offHover, _sBtnLeft) && can)
                {
                    // The cell counts as clicked only with edit rights, though Btn consumes the
                    // click either way. Removing a name moves every later name up one rank; adding
                    // one appends it as the lowest rank.
                    if (on) work.Remove(known[i]);
                    else work.Add(known[i]);
                    Changed();
                }
            }
            GUI.EndScrollView();
        }

        // "#1  Skill name", "  Skill name", and the picker labels. Cached.
        private static void Labels(ListPage pg, string[] known)
        {
            // The known array is compared by reference, so a different array with the same names
            // still triggers a rebuild.
            if (pg.SideText == null) pg.SideText = new string[Rules.Types.Length];
            if (pg.CacheVer == _ver && pg.CacheSel == pg.Sel && pg.CacheLang == Lang.Version
                && pg.CacheKnown == known && pg.CellText != null) return;
            pg.CacheVer = _ver; pg.CacheLang = Lang.Version; pg.CacheSel = pg.Sel; pg.CacheKnown = known;

            for (int i = 0; i < pg.SideText.Length; i++)
                pg.SideText[i] = "  " + Names[i] + "   (" + (pg.Work[i].Count == 0 ? Lang.T("ui.all", "all") : pg.Work[i].Count.ToString()) + ")";
            // The array is reallocated only when the number of known names changes.
            if (pg.CellText == null || pg.CellText.Length != known.Length) pg.CellText = new string[known.Length];
            for (int k = 0; k < known.Length; k++)
            {
                // The rank is the 1-based list position. With the list ["A","B"], cell B reads "
                // #2  B", and names not in the list get no number.
                int rank = pg.Work[pg.Sel].IndexOf(known[k]);
                pg.CellText[k] = (rank >= 0 ? "  #" + (rank + 1) + "  " : "  ") + known[k];
            }
        }

        // ------------------------------ rules ------------------------------

        private static void DrawRules(Rect main, float s, bool can)
        {
            Fill(main, _card);
            Frame(main, 1f, _line);

            // An empty rule list shows a notice instead of rows.
            List<Rule> all = RuleBook.ForTab(TabKeys[_tab]);
            if (all.Count == 0)
            {
                GUI.Label(new Rect(main.x + 12f * s, main.y + 10f * s, main.width - 24f * s, 60f * s),
                    Lang.T("ui.noeld", "Nothing to show here: Lanvevex was not found on this machine."), _sText);
                return;
            }

            // A MouseUp anywhere on a rule page ends the drag before any row handles the event.
            if (Event.current.type == EventType.MouseUp) _drag = null;

            float rowH = 72f * s;
            Rect view = new Rect(main.x + 8f * s, main.y + 8f * s, main.width - 16f * s, main.height - 16f * s);
            // Every rule row is 72*s high, with a 4*s gap at its bottom.
            Rect content = new Rect(0f, 0f, view.width - 18f * s, all.Count * rowH);

            _scrollRules = GUI.BeginScrollView(view, _scrollRules, content);
            for (int i = 0; i < all.Count; i++)
                DrawRule(all[i], new Rect(0f, i * rowH, content.width, rowH - 4f * s), i, s, can);
            GUI.EndScrollView();
        }

        /// <summary>
        /// A row shows the override from _wr when one is set, and otherwise RuleBook.Natural for
        /// the rule.
        /// </summary>
        private static void DrawRule(Rule r, Rect row, int index, float s, bool can)
        {
            Fill(row, (index % 2 == 0) ? _side : _card);

            float axW = 322f * s;
            float lw = row.width - axW - 24f * s;
            GUI.Label(new Rect(row.x + 10f * s, row.y + 3f * s, lw, 24f * s), r.TLabel, _sName);
            GUI.Label(new Rect(row.x + 10f * s, row.y + 27f * s, lw, row.height - 28f * s), r.THelp, _sHelp);

            string raw;
            bool set = _wr.TryGetValue(r.Id, out raw);
            string show = set ? raw : RuleBook.Natural(r);

            float cx = row.xMax - axW - 8f * s;
            float cy = row.y + 10f * s;

            if (r.Kind == Kind.Bool)
            {
                // Only a case-insensitive "true" counts as on. Clicking the button that is already
                // active does nothing, so no Changed and no resend.
                bool on = string.Equals(show, "true", StringComparison.OrdinalIgnoreCase);
                float bw = 82f * s, gap = 6f * s;
                if (Btn(new Rect(cx, cy, bw, 30f * s), Lang.T("ui.on", "ON"), on ? _on : _off, on ? _onHover : _offHover, _sBtn) && can)
                { if (!on) { _wr[r.Id] = "true"; Changed(); } }
                // OFF is drawn red while the rule is off.
                if (Btn(new Rect(cx + bw + gap, cy, bw, 30f * s), Lang.T("ui.off", "OFF"), on ? _off : _redOff, on ? _offHover : _redOffHover, _sBtn) && can)
                { if (on) { _wr[r.Id] = "false"; Changed(); } }
            }
            else
            {
                // A value that does not parse falls back to r.Default through ToFloat.
                float v = RuleBook.ToFloat(show, r.Default);
                float sliderW = 170f * s;
                Rect track = new Rect(cx, cy + 9f * s, sliderW, 12f * s);
                Fill(track, _off);
                // For example, Min 0, Max 2 and v 0.5 give frac 0.25, so a quarter of the track is
                // filled.
                float frac = Mathf.Clamp01((v - r.Min) / (r.Max - r.Min));
                // The fill is green only when the admin has set the value.
                Fill(new Rect(track.x, track.y, track.width * frac, track.height), set ? _on : _btnHover);
                Frame(track, 1f, _line);
                Fill(new Rect(track.x + track.width * frac - 3f * s, track.y - 4f * s, 6f * s, track.height + 8f * s), _line);

                if (can)
                {
                    Event e = Event.current;
                    // The grab area reaches 6*s past the track ends and 10*s above and below it,
                    // so the thumb is easy to catch.
                    Rect grab = new Rect(track.x - 6f * s, track.y - 10f * s, track.width + 12f * s, track.height + 20f * s);
                    bool hit = e.type == EventType.MouseDown && e.button == 0 && grab.Contains(e.mousePosition);
                    if (hit) _drag = r.Id;
                    if (hit || (e.type == EventType.MouseDrag && _drag == r.Id))
                    {
                        // For example, with the track at x 100 and 170 wide, the mouse at 160, Min
                        // 0, Max 2 and Step 0.25: f is 0.353 and val 0.706, which snaps to 3
                        // steps, so 0.75.
                        float f = Mathf.Clamp01((e.mousePosition.x - track.x) / track.width);
                        float val = r.Min + f * (r.Max - r.Min);
                        val = Mathf.Round(val / r.Step) * r.Step;
                        val = Mathf.Clamp(val, r.Min, r.Max);
                        string nv = RuleBook.Fmt(r.Kind, val);
                        // Dragging within one step gives the same string, so the panel is not
                        // marked dirty again.
                        if (!set || raw != nv) { _wr[r.Id] = nv; Changed(); }
                        // The event is consumed so the scroll view and other controls do not also
                        // react to it.
                        e.Use();
                    }
                }
                // RuleBook.Show formats the value label beside the track.
                GUI.Label(new Rect(track.xMax + 10f * s, cy, 80f * s, 30f * s), RuleBook.Show(r, show), _sBtnLeft);
            }

            // Reset removes the override, so the row goes back to its natural value and "not
            // controlled".
            if (can && set && Btn(new Rect(row.xMax - 74f * s, cy, 64f * s, 30f * s),
                Lang.T("ui.reset", "Reset"), _btn, _btnHover, _sBtn))
            { _wr.Remove(r.Id); Changed(); }

            GUI.Label(new Rect(cx, row.y + 44f * s, axW, 20f * s),
                set ? ("● " + Lang.T("ui.setby", "Set by the admin")) : (r.Eld ? Lang.T("ui.notctl.eld", "Not controlled: Lanvevex's own value") : Lang.T("ui.notctl", "Not controlled: normal")),
                set ? _sManaged : _sDim);
        }

        /// <summary>
        /// Removes every override on the current rule tab, and calls Changed even when none were
        /// present.
        /// </summary>
        private static void ResetPage()
        {
            if (_tab > 1)
            {
                List<Rule> all = RuleBook.ForTab(TabKeys[_tab]);
                for (int i = 0; i < all.Count; i++) _wr.Remove(all[i].Id);
                Changed();
            }
        }

        // ------------------------------ apply ------------------------------

        private static void Apply()
        {
            int n = Rules.Types.Length;
            string[] mv = new string[n], aa = new string[n];
            for (int i = 0; i < n; i++)
            {
                // The lists are joined with commas in their order, so each list's rank order is
                // kept in the string.
                mv[i] = string.Join(",", _mv.Work[i].ToArray());
                aa[i] = string.Join(",", _as.Work[i].ToArray());
            }

            ZNet zn = ZNet.instance;
            // Without ZNet nothing is applied, and _dirty stays set.
            if (zn == null) return;

            // A copy is taken so that later edits to _wr do not change what is applied or sent.
            Dictionary<string, string> rules = new Dictionary<string, string>(_wr);
            if (zn.IsServer())
            {
                // The server applies the values itself; a client's message reflects whether
                // SendToServer returned true.
                Rules.ApplyLocal(mv, rules, aa);
                _msg = Lang.T("msg.saved", "Saved and sent to the players.");
            }
            else
            {
                _msg = Net.SendToServer(mv, rules, aa) ? Lang.T("msg.sent", "Sent to the server.") : Lang.T("msg.fail", "Could not reach the server.");
            }
            // Cleared after either path. _appliedAt starts Reload's 1.5-second wait.
            _dirty = false;
            _appliedAt = Time.unscaledTime;
        }
    }
}
