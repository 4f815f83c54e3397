// Stand-in for Lanvevex, the moveset plugin whose choices EvbeTro limits: a plain replacement
// with the members EvbeTro looks up (Settings, Controller, Hands, Sim.ErData, Sim.SkillInfo,
// SkillWheel.SkillGroupConfig) and the config entries it controls. The moveset and the Ash of
// War it plays come from its own config, as the player set them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Lanvevex
{
    [BepInPlugin("com.gargantua.lanvevex", "Lanvevex", "1.0.0")]
    public sealed class LanvevexPlugin : BaseUnityPlugin
    {
        private void Awake() => Settings.Bind(Config);

        // The controller follows the local player.
        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null) Controller.Local = null;
            else if (Controller.Local == null || Controller.Local.Player != p) Controller.Local = new Controller(p);
        }
    }

    public static class Settings
    {
        /// <summary>The Valheim weapon types, one moveset and one skill entry each.</summary>
        public static readonly string[] Types =
        {
            "BareHands", "OneHandedSwords", "TwoHandedSwords", "Knives", "OneHandedClubs",
            "TwoHandedClubs", "OneHandedAxes", "TwoHandedAxes", "Polearms", "Spears", "Knuckles",
            "PairedSwords", "Scythes", "ThrowingAxes"
        };

        private static readonly string[] DefaultClass =
        {
            "Fist", "Longsword", "Claymore", "Dagger", "Club", "Great Hammer", "Hand Axe", "Greataxe",
            "Halberd", "Short Spear", "Claw", "Twinblade", "Reaper", "Hand Axe"
        };

        /// <summary>The movesets, by name.</summary>
        public static readonly string[] ErClasses =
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
            "Claw", "Raptor Talons", "Beast Claw", "Torch", "Backhand Blade"
        };

        /// <summary>What the dropdown shows for each moveset name; most labels are the name.</summary>
        public static readonly Dictionary<string, string> Shown = ErClasses.ToDictionary(n => n, n =>
            n == "Claymore" ? "Claymore (greatsword)" : n == "Great Épée" ? "Great Epee" : n == "Fist" ? "Fists" : n);

        /// <summary>The Ashes of War, by name; the skill table holds each of them.</summary>
        public static readonly string[] SkillNames =
        {
            "Spinning Slash", "Double Slash", "Sword Dance", "Impaling Thrust", "Piercing Fang", "Repeating Thrust", "Square Off", "Unsheathe",
            "Overhead Stance", "Stamp", "Wild Strikes", "Spinning Strikes", "Lion's Claw", "Savage Lion's Claw", "Palm Blast", "Charge Forth",
            "Giant Hunt", "Storm Blade", "Storm Assault", "Stormcaller", "Vacuum Slice", "Phantom Slash", "Wing Stance", "Storm Stomp",
            "Determination", "Royal Knight's Resolve", "Earthshaker", "Kick", "Ground Slam", "Loretta's Slash", "Gravitas", "Waves of Darkness",
            "Flaming Strike", "Lightning Slash", "Poisonous Mist", "Chilling Mist", "Bloody Slash", "Raptor of the Mists", "Piercing Throw",
            "Scattershot Throw", "Flame of the Redmanes", "Black Flame Tornado", "Ice Spear", "Hoarfrost Stomp", "Thunderbolt", "Raging Beast",
            "Savage Claws", "Flame Skewer", "Flame Spear", "Weed Cutter", "Dynastic Sickleplay",
            "Blinkbolt", "Blinkbolt: Twinaxe", "Blinkbolt: Long-hafted Axe", "Lightning Ram"
        };

        /// <summary>The bare-hands choices; Dryleaf Whirlwind is listed but has no entry in the skill table.</summary>
        public static readonly string[] BareSkills = { "Class default", "Kick", "Palm Blast", "Dryleaf Whirlwind" };

        /// <summary>Each moveset's own skill; the rest have Kick.</summary>
        private static readonly Dictionary<string, string> ClassSkills = new Dictionary<string, string>
        {
            { "Longsword", "Square Off" }, { "Claymore", "Stamp" }, { "Dagger", "Double Slash" }, { "Uchigatana", "Unsheathe" },
            { "Fist", "Palm Blast" }, { "Great Hammer", "Ground Slam" }, { "Halberd", "Charge Forth" }, { "Short Spear", "Impaling Thrust" }
        };

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<KeyCode> ToggleKey;
        public static readonly Dictionary<string, ConfigEntry<string>> Moveset = new Dictionary<string, ConfigEntry<string>>();
        public static readonly Dictionary<string, ConfigEntry<string>> Skill = new Dictionary<string, ConfigEntry<string>>();
        public static int MovesetVersion;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("General", "Enabled", true, "Lanvevex on or off.");
            ToggleKey = cfg.Bind("General", "ToggleKey", KeyCode.F8, "Key that turns Lanvevex on or off.");
            string[] labels = ErClasses.Select(n => Shown[n]).ToArray();
            for (int i = 0; i < Types.Length; i++)
            {
                Moveset[Types[i]] = cfg.Bind("Movesets", Types[i], Shown[DefaultClass[i]],
                    new ConfigDescription("Moveset played with this weapon type.", new AcceptableValueList<string>(labels)));
                Skill[Types[i]] = cfg.Bind("Ashes of War", Types[i], "Class default", "Ash of War used with this weapon type; Class default = the moveset's own.");
            }

            cfg.Bind("Gameplay", "SeparateSprint", false, "Dodge and sprint on separate buttons.");
            cfg.Bind("Gameplay", "LockOnRange", 25f, new ConfigDescription("Lock-on range in metres.", new AcceptableValueRange<float>(5f, 60f)));
            cfg.Bind("Gameplay", "UnlockedAimAssist", true, "Attacks turn toward the nearest enemy.");
            cfg.Bind("Gameplay", "FreeAimVertical", 30f, new ConfigDescription("Vertical aim in degrees.", new AcceptableValueRange<float>(0f, 90f)));
            cfg.Bind("Gameplay", "BetterJumping", false, "Valheim-style jumping.");
            cfg.Bind("Gameplay", "ThrowSpears", false, "Thrown spears leave the inventory.");
            cfg.Bind("Gameplay", "GuardTowardCamera", false, "Guard faces the camera.");
            cfg.Bind("Gameplay", "PerWeaponMovesets", false, "A moveset per weapon.");
            cfg.Bind("Gameplay", "PerWeaponSkills", false, "A skill per weapon.");
            cfg.Bind("Gameplay", "ToggleAutoLock-On", true, "The lock moves to the next target.");
            cfg.Bind("Gameplay", "ValheimEmptyHanded", false, "Valheim movement with empty hands.");
            cfg.Bind("Gameplay", "EmptyHandGuard", true, "Guard with the right-hand weapon.");
            cfg.Bind("Gameplay", "CameraDistance", 4f, "Camera distance (the player's own choice).");

            cfg.Bind("Combat (server)", "DamageScale", 1f, new ConfigDescription("Damage multiplier.", new AcceptableValueRange<float>(0f, 5f)));
            cfg.Bind("Combat (server)", "StaggerScale", 1f, new ConfigDescription("Stagger multiplier.", new AcceptableValueRange<float>(0f, 5f)));
            cfg.Bind("Combat (server)", "WeaponKnockbackScale", 1f, new ConfigDescription("Knockback multiplier.", new AcceptableValueRange<float>(0f, 5f)));
            cfg.Bind("Combat (server)", "AdrenalineCostScale", 1f, new ConfigDescription("Skill cost multiplier.", new AcceptableValueRange<float>(0f, 3f)));
            cfg.Bind("Combat (server)", "KnockdownPercent", 40, new ConfigDescription("Knockdown threshold.", new AcceptableValueRange<int>(0, 100)));
            cfg.Bind("Combat (server)", "GuardBlowPercent", 70, new ConfigDescription("Guard blow threshold.", new AcceptableValueRange<int>(0, 100)));
            cfg.Bind("Combat (server)", "HitStop", true, "Hit stop.");
            cfg.Bind("Combat (server)", "RemoveBlockForce", true, "Blocking does not push attackers.");
            cfg.Bind("Combat (server)", "SledgeAoeChargedOnly", true, "Sledge shockwave only when charged.");
            cfg.Bind("Combat (server)", "ValheimIframes", false, "Valheim dodge timing.");
            cfg.Bind("Combat (server)", "SkillsFree", false, "Skills cost nothing.");
            cfg.Bind("Combat (server)", "NoDamageRoll", false, "No random damage roll.");
            cfg.Bind("Stamina (server)", "StaminaRegenRate", 100, new ConfigDescription("Stamina regeneration in percent.", new AcceptableValueRange<int>(10, 300)));
            cfg.Bind("Stamina (server)", "SneakStamina", false, "Sneaking uses stamina.");
            cfg.Bind("Stamina (server)", "GearPenalties", true, "Gear weight penalties.");
            cfg.Bind("Stamina (server)", "NegativeStamina", true, "Attack with low stamina.");
        }

        /// <summary>The label of the moveset the player picked for this weapon type.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ClassFor(string type) => Moveset.TryGetValue(type, out var entry) ? entry.Value : null;

        /// <summary>The moveset name behind a label (or a name).</summary>
        internal static string NameOf(string label) => Shown.FirstOrDefault(kv => kv.Value == label || kv.Key == label).Key;

        internal static string ClassSkill(string type)
        {
            string name = NameOf(ClassFor(type));
            return name != null && ClassSkills.TryGetValue(name, out var skill) ? skill : "Kick";
        }
    }

    /// <summary>The local player's combat: which weapon type it holds and which skill it uses.</summary>
    public sealed class Controller
    {
        public static Controller Local;
        internal readonly Player Player;

        internal Controller(Player player) { Player = player; }

        public ItemDrop.ItemData SkillItem => Player.m_rightItem;

        public string SkillKey() => MovesetKey(SkillItem, IsTwoHanded(SkillItem), Hands.IsPair(SkillItem));

        public int ClassSkill() => Sim.ErData.SkillIndex(Settings.ClassSkill(SkillKey()));

        public static string MovesetKey(ItemDrop.ItemData item, bool twoHanded, bool pair)
        {
            if (item == null) return "BareHands";
            if (pair) return "PairedSwords";
            return item.m_weaponType;
        }

        public static bool IsTwoHanded(ItemDrop.ItemData item) =>
            item != null && (item.m_weaponType.StartsWith("TwoHanded", StringComparison.Ordinal) || item.m_weaponType == "Polearms" || item.m_weaponType == "Scythes");

        /// <summary>The skill the player set for this weapon's type, else its moveset's own.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int OwnSkill(ItemDrop.ItemData item)
        {
            string type = MovesetKey(item, IsTwoHanded(item), Hands.IsPair(item));
            string own = Settings.Skill.TryGetValue(type, out var entry) ? entry.Value : "";
            int i = string.IsNullOrEmpty(own) || own == "Class default" ? -1 : Sim.ErData.SkillIndex(own);
            return i >= 0 ? i : Sim.ErData.SkillIndex(Settings.ClassSkill(type));
        }
    }

    public static class Hands
    {
        public static bool IsPair(ItemDrop.ItemData item) => item != null && item.m_weaponType == "PairedSwords";
    }

    public static class SkillWheel
    {
        /// <summary>The radial wheel of skills for the held weapon.</summary>
        public sealed class SkillGroupConfig
        {
            public readonly List<string> Skills = new List<string>();

            /// <summary>Puts on the wheel each skill of the held weapon's choices that the table holds.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void InitRadialConfig()
            {
                Skills.Clear();
                bool bare = Controller.Local == null || Controller.Local.SkillItem == null;
                foreach (string name in bare ? Settings.BareSkills : Settings.SkillNames)
                    if (Sim.ErData.SkillIndex(name) >= 0) Skills.Add(name);
            }
        }
    }
}

namespace Lanvevex.Sim
{
    public sealed class SkillInfo
    {
        public string Name;
    }

    public static class ErData
    {
        public static SkillInfo[] Skills = Settings.SkillNames.Select(n => new SkillInfo { Name = n }).ToArray();

        /// <summary>The index of the skill in the table, or -1 when it has none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int SkillIndex(string name) => Array.FindIndex(Skills, s => s.Name == name);
    }
}
