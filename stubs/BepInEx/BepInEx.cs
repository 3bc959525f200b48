// Stand-in for BepInEx 6 (IL2CPP): the plug-in attributes, BasePlugin, logging, config files and paths.
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string guid) => DependencyGUID = guid;
        public string DependencyGUID { get; }
    }

    /// <summary>
    /// GameRootPath can be set here and starts as the working directory; in BepInEx it is set by
    /// BepInEx itself from where the game runs.
    /// </summary>
    public static class Paths
    {
        /// <summary>The game folder; BepInEx lives under it.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>Adds the component on a new game object that survives scene loads.</summary>
        public T AddComponent<T>() where T : UnityEngine.Component
        {
            var go = new UnityEngine.GameObject(typeof(T).Name) { hideFlags = UnityEngine.HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go.AddComponent<T>();
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogMessage(object data) => Write("Message", data);
        public void LogInfo(object data) => Write("Info", data);

        // The console line BepInEx writes: [Level  :Source] message
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    /// <summary>BepInEx's interpolated log message handler; only the namespace is imported here.</summary>
    public struct BepInExInfoLogInterpolatedStringHandler { }
}

namespace BepInEx.Configuration
{
    /// <summary>A plug-in's .cfg file: every bound entry is written with its description and default, and what a player
    /// edited in the file is read back.</summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly BepInPlugin? _owner;
        private readonly Dictionary<(string, string), string> _read = new();
        private readonly List<(string Section, string Key, object Entry)> _entries = new();

        public ConfigFile(string path, BepInPlugin? owner = null)
        {
            _path = path;
            _owner = owner;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
                    _read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        /// <summary>
        /// Binding a section and key a second time adds another entry, written to the file twice;
        /// BepInEx returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(defaultValue!, description);
            if (_read.TryGetValue((section, key), out var text))
            {
                try { entry.Value = (T)Parse(typeof(T), text); }
                catch (Exception) { Console.WriteLine($"[Warning:   BepInEx] Config value of {section}.{key} is invalid ({text}), the default is used"); }
            }
            _entries.Add((section, key, entry));
            Save();
            return entry;
        }

        private static object Parse(Type t, string text) =>
            t.IsEnum ? Enum.Parse(t, text, true)
            : t == typeof(string) ? text
            : Convert.ChangeType(text, t, CultureInfo.InvariantCulture);

        private static string Format(object? v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";

        private void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null) sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n");
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                sb.Append($"\n[{group.Key}]\n");
                foreach (var (_, key, entry) in group)
                {
                    var e = (ConfigEntryBase)entry;
                    sb.Append('\n');
                    if (e.Description.Length > 0) sb.Append($"## {e.Description}\n");
                    sb.Append($"# Setting type: {e.SettingType.Name}\n# Default value: {Format(e.DefaultValue)}\n");
                    if (e.SettingType.IsEnum) sb.Append($"# Acceptable values: {string.Join(", ", Enum.GetNames(e.SettingType))}\n");
                    sb.Append($"{key} = {Format(e.BoxedValue)}\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string description) => Description = description;
        public string Description { get; }
        public abstract Type SettingType { get; }
        public abstract object? DefaultValue { get; }
        public abstract object? BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly T _default;

        public ConfigEntry(T defaultValue, string description) : base(description) { _default = defaultValue; Value = defaultValue; }

        /// <summary>
        /// Setting Value here only stores it; in BepInEx it also raises SettingChanged and, by
        /// default, saves the file.
        /// </summary>
        public T Value { get; set; }
        public override Type SettingType => typeof(T);
        public override object? DefaultValue => _default;
        public override object? BoxedValue => Value;
    }
}
