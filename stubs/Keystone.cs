// Stand-in for the settings library: the settings a player changes in its window, the status line the window
// shows for each plug-in, the log, and reaching a field by name.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Keystone {
    public sealed class Toggle {
        public bool Value;
    }

    public sealed class Slider {
        private readonly float min, max;
        private float value;
        internal Slider(float value, float min, float max) { this.min = min; this.max = max; Value = value; }
        // The window's slider cannot leave its range.
        public float Value { get => value; set => this.value = Math.Min(max, Math.Max(min, value)); }
    }

    public sealed class Mod {
        public readonly string Name;
        // Each setting by its key, as the window lists them.
        public readonly Dictionary<string, object> Settings = new Dictionary<string, object>();
        public Func<string> Status;
        internal Mod(string name) { Name = name; }
        public Toggle Toggle(string key, string label, bool byDefault, string tip) {
            var t = new Toggle { Value = byDefault };
            Settings[key] = t;
            return t;
        }
        public Slider Slider(string key, string label, float byDefault, float min, float max, string unit, int decimals) {
            var s = new Slider(byDefault, min, max);
            Settings[key] = s;
            return s;
        }
    }

    public static class Kit {
        public static readonly List<Mod> Mods = new List<Mod>();
        public static Mod Register(string name, string version, string about) {
            var m = new Mod(name);
            Mods.Add(m);
            return m;
        }
        public static void Log(string mod, string text) => UnityEngine.Debug.Log("[" + mod + "] " + text);
    }

    public static class Reach {
        // Any field, static or not, public or not; null when there is none.
        public static FieldInfo Field(Type type, string name) {
            try { return type?.GetField(name, BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); }
            catch (Exception) { return null; }
        }
    }
}
