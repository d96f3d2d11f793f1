// Stand-in for the in-game mod menu: its plugin, its API for settings and buttons, and what a
// player does in a tab (list it, press a button, change a setting).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;

namespace ModMenu
{
    [BepInPlugin("zenlebex.lethalcompany.modmenu", "Mod Menu", "0.3.6")]
    public class MenuPlugin : BaseUnityPlugin
    {
        public static MenuPlugin Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
        }
    }

    public static class MenuApi
    {
        private class Entry
        {
            public string Tab, Label, Description;
            public ConfigEntryBase Setting;
            public bool Restart, Tuning, InGame, InLobby;
            public Func<string> Press, NotAvailable;
        }

        private static readonly List<Entry> Entries = new List<Entry>();
        private static bool _tuning;

        public static void Setting<T>(string tab, ConfigEntry<T> entry, string label, bool restartRequired = false, string description = null) =>
            Add(new Entry { Tab = tab, Setting = entry, Label = label, Restart = restartRequired, Description = description, Tuning = _tuning });

        public static void Button(string tab, string label, Func<string> press, bool inGame, bool inLobby, Func<string> notAvailable) =>
            Add(new Entry { Tab = tab, Label = label, Press = press, InGame = inGame, InLobby = inLobby, NotAvailable = notAvailable });

        public static void Tuning(Action register)
        {
            Loaded();
            _tuning = true;
            try { register(); }
            finally { _tuning = false; }
        }

        private static void Loaded()
        {
            if (MenuPlugin.Instance == null) throw new InvalidOperationException("Mod Menu is not loaded");
        }

        private static void Add(Entry e)
        {
            Loaded();
            Entries.Add(e);
        }

        // Stand-in only, from here on: what a player does in the tab.
        public static string List()
        {
            var sb = new StringBuilder();
            foreach (var tab in Entries.GroupBy(e => e.Tab))
            {
                sb.AppendLine(tab.Key);
                // Tuning entries are left out of the plain list and shown under an indented Tuning
                // heading after the tab's other settings; buttons come last, with the reason from
                // NotAvailable when it returns one.
                foreach (var s in tab.Where(e => e.Setting != null && !e.Tuning)) sb.AppendLine("  " + Line(s));
                if (tab.Any(e => e.Tuning)) sb.AppendLine("  Tuning");
                foreach (var s in tab.Where(e => e.Tuning)) sb.AppendLine("    " + Line(s));
                foreach (var b in tab.Where(e => e.Press != null))
                {
                    var reason = b.NotAvailable?.Invoke();
                    sb.AppendLine("  [" + b.Label + "]" + (reason == null ? "" : " (unavailable: " + reason + ")"));
                }
            }
            return sb.ToString().TrimEnd();
        }

        public static string Press(string label)
        {
            var b = Find(label, true);
            if (b == null) return "no such entry: " + label;
            var reason = b.NotAvailable?.Invoke();
            if (reason != null) return "unavailable: " + reason;
            return b.Press() ?? "nothing happened";
        }

        public static string Set(string label, string value)
        {
            var s = Find(label, false);
            if (s == null) return "no such entry: " + label;
            s.Setting.SetSerializedValue(value);
            return Show(s);
        }

        // The example's "menu [LABEL [VALUE]]" command.
        public static string Use(string line)
        {
            line = (line ?? "").Trim();
            if (line.Length == 0) return List();
            if (Find(line, true) != null) return Press(line);
            var s = Find(line, false);
            if (s != null) return Show(s);
            // A button wins over a setting of the same whole label, ignoring case; failing both,
            // the last space splits label from value, so "Spawn rate 50" sets "Spawn rate" to 50,
            // while a one-word miss reports no such entry.
            int space = line.LastIndexOf(' ');
            if (space < 0) return "no such entry: " + line;
            return Set(line.Substring(0, space).TrimEnd(), line.Substring(space + 1));
        }

        private static Entry Find(string label, bool button) =>
            Entries.FirstOrDefault(e => (e.Press != null) == button && string.Equals(e.Label, label, StringComparison.OrdinalIgnoreCase));

        private static string Show(Entry s) => s.Label + " = " + s.Setting.GetSerializedValue();

        private static string Line(Entry s) =>
            Show(s) + (s.Restart ? " (restart)" : "") + (s.Description == null ? "" : " - " + s.Description);
    }
}
