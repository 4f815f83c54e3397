// Stand-in for BepInEx, the plugin loader: a small working replacement with the members the
// plugins and the game program call. The loader finds the plugin classes in the plugins folder,
// orders them by their dependencies, gives each its config file, log and info, and calls Awake;
// a ConfigFile really reads and writes its .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public static class Paths
    {
        public static string PluginPath = "";
        public static string ConfigPath = "";
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        // The loader sets these before it makes the instance.
        [ThreadStatic] internal static PluginInfo NextInfo;

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Info = NextInfo;
            Logger = new ManualLogSource(Info.Metadata.Name);
            // This stub passes true for saveOnInit, so every plugin's .cfg file is written as soon
            // as the plugin is made, while BepInEx passes false here and writes the file only when
            // something is bound or set.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Loads the plugins as BepInEx does at the game's start.</summary>
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();

        /// <summary>Finds every plugin class in the folder's assemblies, skips those named in
        ///     <paramref name="without" />, and starts the rest, each after the plugins it depends on.</summary>
        public static List<BaseUnityPlugin> Start(string pluginFolder, string configFolder, ICollection<string> without)
        {
            Paths.PluginPath = pluginFolder;
            Paths.ConfigPath = configFolder;
            Directory.CreateDirectory(configFolder);
            var found = new List<(Type type, BepInPlugin meta, string location)>();
            // Only the folder's own .dll files are scanned, in ordinal name order; BepInEx also
            // searches the plugins folder's subfolders.
            foreach (string dll in Directory.GetFiles(pluginFolder, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                // An assembly is read, not loaded, until one of its plugins is to start.
                List<string> names = PluginNames(dll);
                if (names.Count == 0 || names.All(without.Contains)) continue;
                Type[] types;
                try { types = Assembly.Load(AssemblyName.GetAssemblyName(dll)).GetTypes(); }
                catch { continue; }
                foreach (Type t in types)
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(t) || without.Contains(meta.Name)) continue;
                    found.Add((t, meta, dll));
                }
            }

            var started = new List<BaseUnityPlugin>();
            var log = new ManualLogSource("BepInEx");
            while (found.Count > 0)
            {
                // The next plugin is the first whose dependencies that are here have started.
                int next = found.FindIndex(p => p.type.GetCustomAttributes<BepInDependency>()
                    .All(d => PluginInfos.ContainsKey(d.DependencyGUID) || !found.Any(o => o.meta.GUID == d.DependencyGUID)));
                if (next < 0) next = 0;
                var (type, meta, location) = found[next];
                found.RemoveAt(next);
                var missing = type.GetCustomAttributes<BepInDependency>()
                    .FirstOrDefault(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null)
                {
                    log.LogWarning("Could not load [" + meta.Name + "]: it needs " + missing.DependencyGUID);
                    continue;
                }
                log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                var info = new PluginInfo { Metadata = meta, Location = location };
                BaseUnityPlugin.NextInfo = info;
                try
                {
                    // Here the plugin is made through its constructor and its Awake is invoked at
                    // once, while BepInEx adds it as a component to a manager object, where Unity
                    // calls Awake, then OnEnable and Start; this stub never calls OnEnable or
                    // Start.
                    var plugin = (BaseUnityPlugin)Activator.CreateInstance(type, true);
                    info.Instance = plugin;
                    PluginInfos[meta.GUID] = info;
                    type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
                    started.Add(plugin);
                }
                catch (Exception e)
                {
                    log.LogError("Error loading [" + meta.Name + "]: " + (e.InnerException ?? e));
                }
                finally { BaseUnityPlugin.NextInfo = null; }
            }
            return started;
        }

        /// <summary>The names in the BepInPlugin attributes of an assembly, read from its metadata.</summary>
        private static List<string> PluginNames(string dll)
        {
            var names = new List<string>();
            try
            {
                using var pe = new PEReader(File.OpenRead(dll));
                if (!pe.HasMetadata) return names;
                MetadataReader md = pe.GetMetadataReader();
                foreach (CustomAttributeHandle h in md.CustomAttributes)
                {
                    CustomAttribute a = md.GetCustomAttribute(h);
                    if (a.Constructor.Kind != HandleKind.MemberReference) continue;
                    MemberReference ctor = md.GetMemberReference((MemberReferenceHandle)a.Constructor);
                    if (ctor.Parent.Kind != HandleKind.TypeReference || md.GetString(md.GetTypeReference((TypeReferenceHandle)ctor.Parent).Name) != nameof(BepInPlugin)) continue;
                    // The blob: a prolog, then GUID, Name and Version.
                    BlobReader blob = md.GetBlobReader(a.Value);
                    blob.ReadUInt16();
                    blob.ReadSerializedString();
                    names.Add(blob.ReadSerializedString());
                }
            }
            catch (BadImageFormatException) { }
            return names;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Log(string level, object data) => System.Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Any section and key are taken here, while BepInEx throws for null, for names with
        /// leading or trailing spaces, and for names holding characters such as '=', '[', ']' or a
        /// line break.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        /// <summary>Invariant text; bools as true/false, enums by name.</summary>
        public string GetSerializedValue() => ToText(BoxedValue);

        /// <summary>
        /// Text that does not parse as the setting's type throws here, while BepInEx logs a warning
        /// and keeps the old value.
        /// </summary>
        public void SetSerializedValue(string value) => BoxedValue = FromText(value, SettingType);

        internal static string ToText(object v) => v switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString()
        };

        internal static object FromText(string text, Type type)
        {
            text = (text ?? "").Trim();
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { _value = defaultValue; }

        public T Value
        {
            get => _value;
            set
            {
                // A value outside the description's acceptable range or list is stored as given in
                // this stub, while BepInEx clamps it first, to the nearer end of a range or to a
                // list's first value.
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A .cfg file: "[Section]" lines, "## description" comments and "Key = Value" lines.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> _order = new List<ConfigDefinition>();
        // Values read from the file for entries not bound yet.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            SaveOnConfigSet = true;
            if (File.Exists(configPath)) Read();
            if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys => _order.ToList();

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out var had)) return (ConfigEntry<T>)had;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            _entries[def] = entry;
            _order.Add(def);
            if (_orphans.TryGetValue(def, out string text))
            {
                _orphans.Remove(def);
                try { entry.SetSerializedValue(text); }
                catch { }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                _orphans[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            // Sections are written in the order they were first bound, while BepInEx sorts them by
            // name; the "created by plugin" header that BepInEx puts at the top is not written
            // either.
            foreach (var group in _order.Select(d => _entries[d]).GroupBy(e => e.Definition.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in group)
                {
                    if (e.Description.Description.Length > 0) sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.ToText(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
            }
            // Values of entries no plugin has bound yet are kept.
            foreach (var group in _orphans.GroupBy(o => o.Key.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var o in group) sb.Append(o.Key.Key).Append(" = ").Append(o.Value).Append("\n\n");
            }
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
