// Stand-in for Keystone, the settings library another mod provides: mods registered by name, their
// settings with values and Changed events, values kept by key, key uses, the settings window that
// draws each mod's panel, sounds and the depth-of-field lens (none here). Only the members the
// plug-in calls, plus the window's Draw for the host.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Keystone
{
    public class Setting
    {
        public string Key { get; internal set; }
        public event Action Changed;
        internal void Fire() => Changed?.Invoke();
        internal virtual void Parse(string text) { }
    }

    public class Setting<T> : Setting
    {
        T value;
        public T Value
        {
            get => value;
            set { if (EqualityComparer<T>.Default.Equals(this.value, value)) return; this.value = Clamp(value); Fire(); }
        }
        internal virtual T Clamp(T v) => v;
    }

    public sealed class Choice : Setting<int>
    {
        internal string[] options;
        internal override int Clamp(int v) => Math.Max(0, Math.Min(options.Length - 1, v));
        internal override void Parse(string text)
        {
            int i = Array.FindIndex(options, o => o.Equals(text, StringComparison.OrdinalIgnoreCase));
            Value = i >= 0 ? i : int.Parse(text);
        }
    }

    public sealed class Slider : Setting<float>
    {
        internal float min, max;
        internal override float Clamp(float v) => Math.Max(min, Math.Min(max, v));
        internal override void Parse(string text) => Value = float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
    }

    public sealed class Toggle : Setting<bool>
    {
        internal override void Parse(string text) => Value = bool.Parse(text);
    }

    public sealed class Tint : Setting<Color>
    {
        internal override void Parse(string text)
        {
            string[] p = text.Split(',');
            Value = new Color(float.Parse(p[0]), float.Parse(p[1]), float.Parse(p[2]));
        }
    }

    public sealed class Mod
    {
        readonly List<Setting> settings = new List<Setting>();
        readonly Dictionary<string, string> kept = new Dictionary<string, string>();
        public string Name { get; internal set; }
        public Action Panel { get; set; }
        public IEnumerable<Setting> Settings => settings;

        public void Uses(KeyCode key, bool withModifier, string what) { }
        public void Heading(string text) { }
        public void Advanced() { }
        public void Simple() { }
        public void Keep(string key, string value) => kept[key] = value;
        public string Kept(string key) => kept.TryGetValue(key, out string v) ? v : null;

        T Add<T>(T s, string key, string label) where T : Setting { s.Key = key; settings.Add(s); return s; }

        public Choice Choice(string key, string label, int value, string[] options, string help)
        {
            var c = Add(new Choice { options = options }, key, label);
            c.Value = value;
            return c;
        }

        public Slider Slider(string key, string label, float value, float min, float max, string unit, int decimals, string help)
        {
            var s = Add(new Slider { min = min, max = max }, key, label);
            s.Value = value;
            return s;
        }

        public Toggle Toggle(string key, string label, bool value, string help)
        {
            var t = Add(new Toggle(), key, label);
            t.Value = value;
            return t;
        }

        public Tint Tint(string key, string label, Color value, string help)
        {
            var t = Add(new Tint(), key, label);
            t.Value = value;
            return t;
        }

        /// <summary>A setting changed as the player would in the window (key=value); an unknown key or a value that doesn't parse is an ArgumentException.</summary>
        public void Set(string key, string value)
        {
            Setting setting = settings.FirstOrDefault(s => s.Key == key) ?? throw new ArgumentException("no setting called \"" + key + "\"");
            try { setting.Parse(value); }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException) { throw new ArgumentException("\"" + value + "\" is no value for " + key); }
        }
    }

    public static class Kit
    {
        static readonly Dictionary<string, Mod> mods = new Dictionary<string, Mod>();
        public static Mod Find(string name) => mods.TryGetValue(name, out Mod m) ? m : null;
        public static Mod Register(string name, string version, string description) => mods[name] = new Mod { Name = name };
        /// <summary>Forgets every mod, as a game started afresh.</summary>
        public static void Forget() => mods.Clear();

        /// <summary>The settings window, open: each mod's panel drawn under its name.</summary>
        public static void Draw()
        {
            foreach (Mod mod in mods.Values)
            {
                if (mod.Panel == null) continue;
                GUILayout.Label(mod.Name);
                mod.Panel();
            }
        }
    }

    public static class Host
    {
        public static GUIStyle Small { get; } = new GUIStyle { fontSize = 11, wordWrap = true };
        public static GUIStyle Rich { get; } = new GUIStyle { wordWrap = true };
    }

    public static class Sounds
    {
        /// <summary>The clip, named as asked; it is heard through the AudioSource that plays it.</summary>
        public static void Get(string mod, string name, Action<AudioClip> then) => then(new AudioClip { name = mod + "/" + name });
    }

    public class Look
    {
        public float focal, sensorHigh, stop, focus, blur;
    }

    public interface ILens
    {
        void Use(Camera eye, Look look);
        void Off();
    }

    public static class Lens
    {
        /// <summary>No depth-of-field effect is installed in the stand-in game.</summary>
        public static ILens Best => null;
    }
}
