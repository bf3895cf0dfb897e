/*
 * Saves and restores whole setups as plain text files in a "profiles" folder under the config
 * path. Save writes every config entry except window placement, grouped by section with keys
 * sorted, then a final "Live switches" section taken from LiveNow. Load reads the same shape back
 * and matches each line to an entry by section and key. It turns off the config's save-on-set
 * while doing so and writes the config once at the end. Saved live toggles are reapplied through
 * ApplyLive only while this machine is host. AllOff and Defaults share Change, which edits many
 * entries with the same single-save pattern.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;

namespace LobbyWarden
{
    /// Whole setups saved to and loaded from files: every setting of the config file plus the Me
    /// page's live switches (those come back only while this PC is host).
    internal static class Profiles
    {
        /// <summary>
        /// Load and Describe recognise this header by its exact text. If it changes, toggles in
        /// files saved under the old header are looked up as config entries and counted as skipped.
        /// </summary>
        const string Live = "Live switches";
        /// <summary>
        /// Computed on each access; the folder is only created when Save calls CreateDirectory.
        /// </summary>
        static string Dir => Path.Combine(Paths.ConfigPath, "LobbyWarden", "profiles");

        static string FileOf(string name)
        {
            // Removes characters the file system forbids, then outer whitespace and dots. For
            // example " my/set. " becomes "myset". A null name, or one made only of such
            // characters, ends up empty.
            string n = new string((name ?? "").Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim().Trim('.');
            // An empty result gives null, which every caller treats as "no usable name".
            return n.Length == 0 ? null : Path.Combine(Dir, n + ".cfg");
        }

        // The window's own place and size are not part of a setup.
        static bool Skip(ConfigDefinition d) => d.Key == "X" || d.Key == "Y" || d.Key == "Width" || d.Key == "Height";

        /// <summary>
        /// A snapshot list of the entries bound at the moment of the call, built by looking up each
        /// key.
        /// </summary>
        static List<ConfigEntryBase> Entries(ConfigFile cfg) => cfg.Keys.Select(k => cfg[k]).ToList();

        internal static List<string> Names()
        {
            try
            {
                // A missing folder only means nothing has been saved yet, so it gives an empty
                // list.
                if (!Directory.Exists(Dir)) return new List<string>();
                // Names are file names without ".cfg", sorted case-insensitively; any failure is
                // logged and gives an empty list.
                return Directory.GetFiles(Dir, "*.cfg").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[PROFILE] list: " + e.Message); return new List<string>(); }
        }

        internal static string Save(string name)
        {
            string path = FileOf(name);
            if (path == null) return "Type a name first.";
            // Messages use the cleaned name, so the user sees the name that was actually written.
            string n = Path.GetFileNameWithoutExtension(path);
            try
            {
                var lines = new List<string>();
                int count = 0;
                // Sections are sorted ordinally and keys within them below, so the same setup
                // always produces the same file.
                foreach (var g in Entries(Plugin.Instance.Config).Where(e => !Skip(e.Definition)).GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    lines.Add("[" + g.Key + "]");
                    // Writes the same serialized text that Load passes to SetSerializedValue;
                    // count covers config entries only, not live toggles.
                    foreach (var e in g.OrderBy(e => e.Definition.Key, StringComparer.Ordinal)) { lines.Add(e.Definition.Key + " = " + e.GetSerializedValue()); count++; }
                    lines.Add("");
                }
                // The live section is always written last, even when every toggle is off.
                lines.Add("[" + Live + "]");
                foreach (var kv in LiveNow()) lines.Add(kv.Key + " = " + (kv.Value ? "true" : "false"));
                // An existing profile with the same cleaned name is overwritten.
                Directory.CreateDirectory(Dir);
                File.WriteAllLines(path, lines);
                return "Saved '" + n + "' (" + count + " settings)";
            }
            catch (Exception e) { Plugin.Log.LogWarning("[PROFILE] save: " + e.Message); return "Could not save '" + n + "': " + e.Message; }
        }

        internal static string Load(string name)
        {
            string path = FileOf(name);
            if (path == null) return "Type a name first.";
            string n = Path.GetFileNameWithoutExtension(path);
            if (!File.Exists(path)) return "No profile called '" + n + "'";
            var cfg = Plugin.Instance.Config;
            // Keeps the caller's auto-save setting so the finally block can put it back.
            bool save = cfg.SaveOnConfigSet;
            int done = 0, skipped = 0;
            var live = new Dictionary<string, bool>();
            try
            {
                // The lookup key joins section and key with a newline, which no line from
                // ReadAllLines can contain. This keeps sections and keys from running together.
                // Window entries are left out, so their lines in a file count as skipped.
                var byName = Entries(cfg).Where(e => !Skip(e.Definition)).ToDictionary(e => e.Definition.Section + "\n" + e.Definition.Key);
                // Otherwise every SetSerializedValue would write the config file; the finally
                // block saves once instead.
                cfg.SaveOnConfigSet = false;
                string section = "";
                foreach (var raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    // Lines before any header keep section "", which matches no entry, so they are
                    // skipped.
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    // A line with no '=', or one that starts with it, counts as skipped.
                    if (eq <= 0) { skipped++; continue; }
                    string key = line.Substring(0, eq).Trim(), val = line.Substring(eq + 1).Trim();
                    // bool.TryParse accepts "true"/"false" in any case; other values are dropped
                    // without being counted.
                    if (section == Live) { if (bool.TryParse(val, out bool b)) live[key] = b; continue; }
                    if (!byName.TryGetValue(section + "\n" + key, out var e)) { skipped++; continue; }
                    // A value the entry rejects counts as skipped instead of stopping the rest of
                    // the load.
                    try { e.SetSerializedValue(val); done++; } catch { skipped++; }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[PROFILE] load: " + e.Message); return "Could not load '" + n + "': " + e.Message; }
            finally { cfg.SaveOnConfigSet = save; try { cfg.Save(); } catch { } }
            // For example, 40 applied and 2 skipped gives "Loaded 'x' (40 settings, 2 unknown
            // skipped)".
            string tail = skipped > 0 ? ", " + skipped + " unknown skipped" : "";
            if (live.Count > 0)
            {
                if (Game.IsHost()) ApplyLive(live);
                else tail += "; live switches only come back while you are the host";
            }
            return "Loaded '" + n + "' (" + done + " settings" + tail + ")";
        }

        internal static string Describe(string name)
        {
            try
            {
                string path = FileOf(name);
                // An empty result lets the profile list show no detail for a missing or unnamed
                // profile.
                if (path == null || !File.Exists(path)) return "";
                int n = 0; bool live = false;
                foreach (var l in File.ReadAllLines(path))
                {
                    // Tracks whether the current line sits in the live section; only '=' lines
                    // outside it are counted, matching Save's count.
                    if (l.StartsWith("[")) live = l.Trim() == "[" + Live + "]";
                    else if (!live && l.Contains('=')) n++;
                }
                // The day and abbreviated month of the last write, in invariant culture.
                return n + " settings, " + File.GetLastWriteTime(path).ToString("d MMM", CultureInfo.InvariantCulture);
            }
            catch { return ""; }
        }

        internal static bool Delete(string name)
        {
            try
            {
                string path = FileOf(name);
                // Stores the reason in Game.LastError, using the name as typed.
                if (path == null || !File.Exists(path)) { Game.LastError = "no profile called '" + name + "'"; return false; }
                File.Delete(path);
                // Reports success only if the file is really gone afterwards.
                return !File.Exists(path);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[PROFILE] delete: " + e.Message); return false; }
        }

        /// Every switch of the config off; how many changed.
        internal static int AllOff() => Change(e => e.SettingType == typeof(bool) && (bool)e.BoxedValue, e => e.BoxedValue = false);

        /// Every setting back to its default; how many changed.
        internal static int Defaults() => Change(e => !Equals(e.BoxedValue, e.DefaultValue), e => e.BoxedValue = e.DefaultValue);

        // One file write for the whole batch.
        static int Change(Func<ConfigEntryBase, bool> want, Action<ConfigEntryBase> set)
        {
            var cfg = Plugin.Instance.Config;
            bool save = cfg.SaveOnConfigSet;
            int n = 0;
            try
            {
                // The finally block restores auto-save and saves once even if a setter throws, so
                // the changes made before the failure are still written.
                cfg.SaveOnConfigSet = false;
                // want is tested first, so only entries that actually change are counted; three
                // differing entries make Defaults return 3.
                foreach (var e in Entries(cfg)) if (want(e)) { set(e); n++; }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[PROFILE] reset: " + e.Message); }
            finally { cfg.SaveOnConfigSet = save; try { cfg.Save(); } catch { } }
            return n;
        }

        /// <summary>
        /// Key names here must match the ones ApplyLive looks up.
        /// </summary>
        static Dictionary<string, bool> LiveNow() => new Dictionary<string, bool>
        {
            ["Fly"] = Powers.Fly, ["Noclip"] = Powers.Noclip, ["InfStamina"] = Powers.InfStamina, ["OneShot"] = Powers.OneShot,
            ["NoAggro"] = Powers.NoAggro, ["NoTumble"] = Powers.NoTumble, ["GodMe"] = Actions.GodMe
        };

        /// <summary>
        /// An exception in one toggle skips every toggle after it; the exception is logged.
        /// </summary>
        static void ApplyLive(Dictionary<string, bool> v)
        {
            try
            {
                bool b;
                // Fly, Noclip and NoAggro go through their setters only when the saved value
                // differs. InfStamina, OneShot and GodMe are plain fields and are assigned
                // directly.
                if (v.TryGetValue("Fly", out b) && b != Powers.Fly) Powers.SetFly(b);
                if (v.TryGetValue("Noclip", out b) && b != Powers.Noclip) Powers.SetNoclip(b);
                if (v.TryGetValue("InfStamina", out b)) Powers.InfStamina = b;
                if (v.TryGetValue("OneShot", out b)) Powers.OneShot = b;
                if (v.TryGetValue("NoAggro", out b) && b != Powers.NoAggro) Powers.SetNoAggro(b);
                // NoTumble also sets the local player controller's DebugNoTumble through Game.Set
                // before recording the flag.
                if (v.TryGetValue("NoTumble", out b) && b != Powers.NoTumble) { Game.Set(PlayerController.instance, "DebugNoTumble", b); Powers.NoTumble = b; }
                if (v.TryGetValue("GodMe", out b)) Actions.GodMe = b;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[PROFILE] live switches: " + e.Message); }
        }
    }
}
