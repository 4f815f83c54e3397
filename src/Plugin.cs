using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EvbeTro
{
    /// <summary>
    ///     EvbeTro: the admin's control over Lanvevex's movesets.
    ///     The allowed movesets per weapon type are set in the config or in a panel inside
    ///     the game (General.PanelKey, default F7), and a server sends its lists to the players.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(EldenGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Cynotix.UltimateQOL", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "Cynotix.EvbeTro";
        public const string Name = "EvbeTro";
        public const string Version = "0.1.2";
        internal const string EldenGuid = "com.gargantua.lanvevex";

        /// <summary>Console command that opens the panel.</summary>
        public const string PanelCommand = "evbetro_config";

        private ConfigEntry<KeyCode> _panelKey;

        internal static string Dir = "";

        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            try
            {
                // Info.Location may fail or have no folder. Dir then stays "".
                Dir = Path.GetDirectoryName(Info.Location) ?? "";
            }
            catch
            {
                // Dir stays empty
            }

            // key code, not the "KeyboardShortcut" type
            _panelKey = Config.Bind(
                "General",
                "PanelKey",
                KeyCode.F7,
                "Key that opens the EvbeTro panel in the game " +
                "(also the console command evbetro_config, and the card in " +
                "Ultimate QOL's Integration page).");

            Lang.Bind(Config);
            Rules.Bind(Config);

            var harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            Stamina.Hook(harmony);

            // This is the first attempt. Rules.Tick keeps retrying until Lanvevex is hooked.
            Rules.Hook();
            new Terminal.ConsoleCommand(PanelCommand, "Opens the EvbeTro panel.", args => Panel.Show());
        }

        private void Update()
        {
            Rules.Tick();
            Stamina.Tick();
            Panel.Tick();

            // The key is ignored with no local player, when it is None, or while the console or
            // chat has focus, so typing there does not toggle the panel.
            if (Player.m_localPlayer != null && _panelKey.Value != KeyCode.None && Keys.Down(_panelKey.Value) &&
                !Console.IsVisible() &&
                ((Chat.instance == null) || !Chat.instance.HasFocus()))
            {
                Panel.Toggle();
            }
        }

        /// <summary>
        /// Unity may call OnGUI several times per frame, once per GUI event.
        /// </summary>
        private void OnGUI() => Panel.Draw();
    }

    /// <summary>
    ///     Reads "was this key pressed this frame" through UnityEngine.Input,
    ///     whose GetKeyDown is looked up once at runtime.
    /// </summary>
    internal static class Keys
    {
        private static Func<KeyCode, bool> _down;
        private static bool _tried;

        internal static bool Down(KeyCode key)
        {
            if (_down == null)
            {
                // The lookup is tried only once. If it failed, every call returns false, and the
                // warning is logged once.
                if (_tried)
                {
                    return false;
                }

                _tried = true;
                try
                {
                    Type input = AccessTools.TypeByName("UnityEngine.Input");
                    MethodInfo m = input?.GetMethod("GetKeyDown", new[]{typeof(KeyCode)});
                    if (m != null)
                    {
                        // GetKeyDown is static, so the delegate needs no target.
                        _down = (Func<KeyCode, bool>)Delegate.CreateDelegate(typeof(Func<KeyCode, bool>), m);
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Keys: " + e.Message);
                }

                if (_down == null)
                {
                    return false;
                }
            }

            return _down(key);
        }
    }

    /// <summary>
    ///     Read by the configuration manager by its field names.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Nullable fields: a null value leaves that option at the configuration manager's default.
        /// </summary>
        public int? Order;
        public bool? HideDefaultButton;
        public bool? Browsable;
        public Action<ConfigEntryBase> CustomDrawer;
    }
}
