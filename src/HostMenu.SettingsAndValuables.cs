/*
 * Draws the Settings and Valuables pages of the host menu with IMGUI and writes the user's choices
 * straight into BepInEx config entries through the shared Card, Sw, Slide, Chip and Button
 * helpers. DrawSettings uses _setSub to pick one of three sub-pages; the mods list and the generic
 * every-setting editor each return early. Changes to theme, pastel, lightness or opacity also set
 * _win to null. The Valuables page stores filter, amount, loot groups and destination in config or
 * fields, then passes them to _tp, and its buttons stay greyed out while _tp is busy or no level
 * is loaded. Ask sends a permission request that carries a target Steam ID and the number of the
 * selected extraction point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace LobbyWarden {

internal partial class HostMenu : MonoBehaviour {
    // -------------------------------------------------------------- Settings

    void DrawSettings() {
        // The chip order sets the _setSub values: 0 is this main page, 1 the mods list and 2 the
        // full settings list, and the checks just below depend on that order.
        string[] subs = { "Menu", "Mods", "Every setting" };
        GUILayout.BeginHorizontal();
        for (int i = 0; i < subs.Length; i++) if (Chip(subs[i], _setSub == i, GUILayout.Width(150))) _setSub = i;
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        // Both sub-pages return at once, so the cards below draw only when _setSub is 0.
        if (_setSub == 1) { DrawModsPage(); return; }
        if (_setSub == 2) { DrawAllSettings(); return; }

        if (Game.IsHost()) Card("Host and game", () => {
            SlideCfg(Cfg.TokenSpeed, "Cosmetic token machine speed (x)", 1f, 25f, "0.0");
            Sw(Cfg.SaveInPublicLobbies, "Save runs in public lobbies", "The game only saves private lobbies by itself.");
            Sw(Cfg.RunInBackground, "Keep running in the background", "Stops lobbies dropping when you alt-tab.");
            LobbyControls();
        });

        Card("Language", () => {
            GUILayout.BeginHorizontal();
            // This only flips _langOpen; the arrow in the label shows whether the choice list
            // below is open.
            if (Button(Cfg.Language.Value + (_langOpen ? "   ^" : "   v"), Kind.Accent, GUILayout.Width(200)))
                _langOpen = !_langOpen;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            if (_langOpen) foreach (var l in Lang.Names)
                if (Chip(l, string.Equals(Cfg.Language.Value, l, StringComparison.Ordinal), GUILayout.Width(200))) {
                    Cfg.Language.Value = l; _langOpen = false;
                }
        });

        Card("Theme", () => {
            GUILayout.BeginHorizontal();
            // The comparison ignores case, so a stored name in other casing still highlights its
            // chip; picking writes the name exactly as Themes lists it.
            foreach (var t in Themes) if (Chip(t.Name, string.Equals(Cfg.Theme.Value, t.Name, StringComparison.OrdinalIgnoreCase), GUILayout.Width(110))) { Cfg.Theme.Value = t.Name; _win = null; }
            GUILayout.EndHorizontal();
            float pastel = Slide("Pastel  (0 = strong, 1 = soft)", Cfg.ThemePastel.Value, 0f, 1f, "0.00");
            // The value is written only when the slider actually moved, so an untouched slider
            // does not reassign the config or clear _win on every frame.
            if (!Mathf.Approximately(pastel, Cfg.ThemePastel.Value)) { Cfg.ThemePastel.Value = pastel; _win = null; }
            float light = Slide("Background lightness", Cfg.ThemeLight.Value, 0f, 1f, "0.00");
            if (!Mathf.Approximately(light, Cfg.ThemeLight.Value)) { Cfg.ThemeLight.Value = light; _win = null; }
            GUILayout.BeginHorizontal();
            // DefaultValue is an object, so each default is cast back to the entry's own type
            // before it is assigned.
            if (Button("Default look", Kind.Accent, GUILayout.Width(130))) { Cfg.ThemePastel.Value = (float)Cfg.ThemePastel.DefaultValue; Cfg.ThemeLight.Value = (float)Cfg.ThemeLight.DefaultValue; Cfg.Theme.Value = (string)Cfg.Theme.DefaultValue; _win = null; }
            // The theme name is left as it is; only pastel and lightness drop to 0.
            if (Button("Strong colours", Kind.Normal, GUILayout.Width(130))) { Cfg.ThemePastel.Value = 0f; Cfg.ThemeLight.Value = 0f; _win = null; }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        });

        Card("Size and look", () => {
            // A positive _scaleTmp is shown in place of the saved scale. The first real slider
            // move writes UiScale and sets _scaleTmp to -1, so later frames show the saved value.
            float shown = _scaleTmp > 0f ? _scaleTmp : Plugin.UiScale.Value;
            float s = Slide("Text and buttons size", shown, 0.75f, 3f, "0.00");
            if (!Mathf.Approximately(s, shown)) { Plugin.UiScale.Value = s; _scaleTmp = -1f; }
            GUILayout.BeginHorizontal();
            foreach (float f in new[] { 1f, 1.25f, 1.5f, 1.75f, 2f })
                if (Button(f + "x", Kind.Normal, GUILayout.Width(60))) Plugin.UiScale.Value = f;
            GUILayout.EndHorizontal();
            float op = Slide("Background", Plugin.UiOpacity.Value, 0.2f, 1f, "0.00");
            if (!Mathf.Approximately(op, Plugin.UiOpacity.Value)) { Plugin.UiOpacity.Value = op; _win = null; }
            GUILayout.BeginHorizontal();
            // This restores the fixed size at position 24,24 and saves the rect straight away.
            if (Button("Default window", Kind.Normal)) { _winW = FixedW; _winH = FixedH; _rect = new Rect(24, 24, FixedW, FixedH); SaveRect(); }
            // The screen size is divided by the UI scale because the window is measured in scaled
            // units. At 1920x1080 and scale 1.5 this gives 1280-20 = 1260 by 720-20 = 700, placed
            // at 10,10.
            if (Button("Maximise the window", Kind.Normal)) { _winW = Screen.width / Plugin.UiScale.Value - 20; _winH = Screen.height / Plugin.UiScale.Value - 20; _rect = new Rect(10, 10, _winW, _winH); SaveRect(); }
            GUILayout.EndHorizontal();
            Sw(Cfg.MenuLocked, "Lock window size", "On: fixed size. Off: a green corner lets you resize.");
        });

        Card("Keys", () => {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Open / close menu", _lbl, GUILayout.Width(260));
            // The button only toggles _rebindMenu, and it shows the prompt in warning style while
            // that flag is set.
            if (Button(_rebindMenu ? "press a key..." : Plugin.MenuKey.Value.ToString(), _rebindMenu ? Kind.Warn : Kind.Accent, GUILayout.Width(220))) _rebindMenu = !_rebindMenu;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        });
        GUILayout.Label("Lobby Warden " + Plugin.Version, _hint);
    }

    // The mods installed on this PC.
    void DrawModsPage() {
        // Mods.Mine(false) gives both the count here and the rows below; only the Refresh button
        // calls it with true.
        Card("Mods on this PC (" + Mods.Mine(false).Count + ")", () => {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Search", _lbl, GUILayout.Width(70));
            _modSearch = GUILayout.TextField(_modSearch, _field, GUILayout.Width(300));
            if (Button("Refresh", Kind.Normal, GUILayout.Width(100))) Mods.Mine(true);
            GUILayout.EndHorizontal();
            // The search is trimmed and lowercased, and it matches a substring of either the name
            // or the GUID, with a null name or GUID treated as empty. An empty search shows every
            // mod.
            string want = (_modSearch ?? "").Trim().ToLowerInvariant();
            foreach (var m in Mods.Mine(false)) {
                if (want.Length > 0
                    && (m.Name ?? "").ToLowerInvariant().IndexOf(want, StringComparison.Ordinal) < 0
                    && (m.Guid ?? "").ToLowerInvariant().IndexOf(want, StringComparison.Ordinal) < 0) continue;
                GUILayout.BeginHorizontal();
                GUILayout.Label(m.Name, _lbl, GUILayout.Width(320));
                GUILayout.Label(m.Version, _small, GUILayout.Width(100));
                GUILayout.Label(m.Guid, _small);
                GUILayout.EndHorizontal();
            }
            Hint("Every Lobby Warden setting is also in the game's own Mods menu and in BepInEx/config/lobbywarden.cfg.");
        });
    }

    // A list of EVERY setting of this mod, straight from the preferences file, so a setting
    // nobody wrote a nice screen for is still one click away. A tick-box becomes a switch, a
    // number with a range a slider, anything with a fixed choice list becomes buttons. Read and
    // change these even when you are not the host.
    void DrawAllSettings() {
        var cfg = Plugin.Instance.Config;
        // The entries are read once, sorted by section and then key, and kept in _allEntries until
        // Reload list clears them.
        if (_allEntries == null) _allEntries = cfg.Keys.Select(k => cfg[k]).OrderBy(e => e.Definition.Section).ThenBy(e => e.Definition.Key).ToList();

        GUILayout.BeginHorizontal();
        GUILayout.Label("Search", _lbl, GUILayout.Width(70));
        _allSearch = GUILayout.TextField(_allSearch, _field, GUILayout.Width(300));
        // Clearing the list makes the check below return for this frame, and the next frame
        // rebuilds it at the top.
        if (Button("Reload list", Kind.Normal, GUILayout.Width(120))) _allEntries = null;
        GUILayout.EndHorizontal();
        if (_allEntries == null) return;

        string want = (_allSearch ?? "").Trim().ToLowerInvariant();
        // Sorting keeps each section together, so a change from the previous entry's section marks
        // the start of a new section and each header is drawn once.
        string section = null;
        bool open = true;
        foreach (var e in _allEntries) {
            string sec = e.Definition.Section;
            if (sec != section) {
                section = sec;
                // while searching, every section shows; otherwise only the open ones do
                open = want.Length > 0 || _openSections.Contains(sec);
                GUILayout.Space(4);
                // Remove returns false when the section was closed, and then the section is added
                // instead, so one click toggles it. During a search the click still changes
                // _openSections, but open stays true.
                if (Chip((open ? "v  " : ">  ") + sec, open, GUILayout.Width(260)))
                    if (!_openSections.Remove(sec)) _openSections.Add(sec);
            }
            if (!open) continue;
            // The key and the section are matched together, so a search equal to a section name
            // lists every key in that section.
            if (want.Length > 0 && (e.Definition.Key + " " + e.Definition.Section)
                .ToLowerInvariant().IndexOf(want, StringComparison.Ordinal) < 0) continue;
            DrawEntry(e);
        }
    }

    // Reads the valid range off an AcceptableValueRange<T>. The type argument is unknown at
    // compile time, so this goes through reflection rather than a cast.
    static float? Bound(AcceptableValueBase av, string prop) {
        if (av == null) return null;
        // The property is looked up by name, and null comes back when the type has no such
        // property or its value cannot be converted.
        var p = av.GetType().GetProperty(prop);
        if (p == null) return null;
        try { return Convert.ToSingle(p.GetValue(av, null)); } catch { return null; }
    }

    // One setting, drawn to fit its type.
    void DrawEntry(ConfigEntryBase e) {
        Type t = e.SettingType;
        string name = e.Definition.Key;
        string desc = e.Description == null ? "" : e.Description.Description;
        try {
            if (t == typeof(bool)) {
                // A long description is cut to 107 characters plus "...", so the hint is at most
                // 110 characters.
                bool v = Switch(name, desc.Length > 110 ? desc.Substring(0, 107) + "..." : desc, (bool)e.BoxedValue);
                if (v != (bool)e.BoxedValue) e.BoxedValue = v;
                GUILayout.Space(2);
            } else if (t == typeof(int) || t == typeof(float)) {
                var av = e.Description == null ? null : e.Description.AcceptableValues;
                float? lo = Bound(av, "MinValue"), hi = Bound(av, "MaxValue");
                float cur = Convert.ToSingle(e.BoxedValue);
                if (lo.HasValue && hi.HasValue) {
                    float v = Slide(name, cur, lo.Value, hi.Value, t == typeof(int) ? "0" : "0.00");
                    // An int entry gets the rounded value, so a slider resting at 4.6 writes 5.
                    if (!Mathf.Approximately(v, cur)) e.BoxedValue = t == typeof(int) ? (object)Mathf.RoundToInt(v) : (object)v;
                } else {
                    // The "Section.Key" buffer keeps the typed text between frames. Half-typed or
                    // unparsable input therefore stays in the box instead of being replaced by the
                    // stored value, and the entry changes only when the text parses.
                    string k = e.Definition.Section + "." + name;
                    string shown;
                    if (!_textBuf.TryGetValue(k, out shown)) shown = e.BoxedValue.ToString();
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(name, _lbl, GUILayout.Width(260));
                    string nv = GUILayout.TextField(shown, _field, GUILayout.Width(160));
                    GUILayout.EndHorizontal();
                    _textBuf[k] = nv;
                    if (nv != shown) {
                        if (t == typeof(int)) { int n; if (int.TryParse(nv, out n)) e.BoxedValue = n; }
                        else { float n; if (float.TryParse(nv, out n)) e.BoxedValue = n; }
                    }
                }
            } else if (t == typeof(KeyCode)) {
                // KeyRow takes a typed entry, so the boxed entry is cast; if the cast gives null,
                // no row is drawn.
                var kc = e as ConfigEntry<KeyCode>;
                if (kc != null) KeyRow(name, kc, null, null);
            } else if (t == typeof(string)) {
                var av = e.Description == null ? null : e.Description.AcceptableValues;
                // The choice list is read through reflection, and chips appear only when the
                // property exists and holds a string[].
                var prop = av == null ? null : av.GetType().GetProperty("AcceptableValues");
                string[] opts = prop == null ? null : prop.GetValue(av, null) as string[];
                if (opts != null) {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(name, _lbl, GUILayout.Width(260));
                    foreach (string o in opts) if (Chip(o, (string)e.BoxedValue == o)) e.BoxedValue = o;
                    GUILayout.EndHorizontal();
                } else {
                    string k = e.Definition.Section + "." + name;
                    string shown;
                    // A null stored string appears as an empty box.
                    if (!_textBuf.TryGetValue(k, out shown)) shown = (string)e.BoxedValue ?? "";
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(name, _lbl, GUILayout.Width(260));
                    string nv = GUILayout.TextField(shown, _field, GUILayout.ExpandWidth(true));
                    GUILayout.EndHorizontal();
                    _textBuf[k] = nv;
                    // The entry is written only when the text actually changed this frame.
                    if (nv != shown) e.BoxedValue = nv;
                }
            } else {
                // Any other setting type is shown as read-only text.
                GUILayout.Label(name + "   " + (e.BoxedValue == null ? "" : e.BoxedValue.ToString()), _lbl);
            }
        } catch (Exception ex) {
            // Any exception while drawing one entry turns into this message, so the rest of the
            // list still draws.
            GUILayout.Label(name + "   (cannot edit here: " + ex.Message + ")", _hint);
        }
    }

    // -------------------------------------------------------------- Valuables

    void DrawValuables() {
        Hint("Everything about loot and items. Items move a few at a time so the game never stutters (Esc cancels).");
        Card("Bring valuables to me", () => {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Which?", _lbl, GUILayout.Width(100));
            string[] filterNames = { "All", "Small items", "Big items" };
            // Index 0 uses a plain chip; 1 and 2 use coloured chips with translated labels.
            for (int i = 0; i < 3; i++) {
                // The index matches filterNames: 0 all, 1 small (red), 2 big (green).
                if (i == 0 ? Chip(filterNames[i], Plugin.ValuableFilter.Value == 0, GUILayout.Width(130))
                           : ChipCol(Lang.T(filterNames[i]), Plugin.ValuableFilter.Value == i,
                                 i == 1 ? new Color(0.95f, 0.35f, 0.32f) : new Color(0.35f, 0.85f, 0.45f), GUILayout.Width(130))) Plugin.ValuableFilter.Value = i;
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("How many?", _lbl, GUILayout.Width(100));
            // 0 is shown as Max and is stored as 0.
            int[] amounts = { 5, 10, 15, 20, 25, 30, 50, 0 };
            foreach (int a in amounts) if (Chip(a == 0 ? "Max" : a.ToString(), Plugin.ValuableAmount.Value == a, GUILayout.Width(60))) Plugin.ValuableAmount.Value = a;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            // GUI.enabled greys out the button unless _tp is idle and a level is loaded, and it is
            // reset to true afterwards so the rest of the menu stays usable.
            GUI.enabled = !_tp.Busy && Game.InLevel();
            if (Button("Bring valuables to me", Kind.Info)) _tp.BringValuables();
            GUI.enabled = true;
            Hint("Nearest first. Valuables someone is holding are skipped.");
        });

        Card("Move one loot group", () => {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Categories", _lbl, GUILayout.Width(100));
            foreach (string g in Extras.Groups) {
                bool on = _tpGroups.Contains(g);
                // Clicking a chip toggles that group in or out of _tpGroups.
                if (ChipCol(Lang.T(g), on, ColourFor(g), GUILayout.Width(100))) { if (on) _tpGroups.Remove(g); else _tpGroups.Add(g); }
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Send to", _lbl, GUILayout.Width(100));
            string[] destNames = { "Me", "Cart", "Extraction", "Scatter", "Truck" };
            // _tpDest is the index into destNames, so this order is the value passed to BringCategories.
            for (int i = 0; i < destNames.Length; i++) if (Chip(destNames[i], _tpDest == i, GUILayout.Width(100))) _tpDest = i;
            GUI.enabled = !_tp.Busy && Game.InLevel();
            // A copy of the selected groups is passed along with the destination index.
            if (Button("Send", Kind.Info, GUILayout.Width(110))) _tp.BringCategories(_tpGroups.ToList(), _tpDest);
            GUI.enabled = true;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            // This is the int overload with no format, unlike the float pause slider below it.
            SlideCfg(Plugin.ItemsPerBatch, "Teleport speed: items per step", 1, 100);
            SlideCfg(Plugin.BatchDelay, "Teleport speed: pause between steps (s)", 0.02f, 2f, "0.00");
        });

        Card("While teleporting", () => {
            Sw(Cfg.TeleportShield, "Unbreakable while teleporting",
                "Teleported items and valuables can't break while they move, and turn normal again after a few seconds. Also for the items you spawn into the truck or cart.");
            SlideCfg(Cfg.TeleportShieldSeconds, "Unbreakable for (seconds)", 1f, 30f, "0");
            Hint("Items land in a tidy grid straight in front of you, so nothing ends up inside something else.");
        });

        Card("Never breaks", () => {
            var all = Rules.Unbreakables;
            string[] names = { "Valuables", "Orbs", "Weapons", "Carts", "Crates" };
            // The five names line up by index with Rules.Unbreakables: indices 0 to 2 fill the
            // left column and 3 and 4 the right one.
            Cols(() => { for (int i = 0; i < 3; i++) Sw(all[i], names[i], "Can't be broken."); },
                 () => { for (int i = 3; i < 5; i++) Sw(all[i], names[i], "Can't be broken."); });
            GUILayout.BeginHorizontal();
            if (Button("All", Kind.Good)) foreach (var s in all) s.Value = true;
            if (Button("None", Kind.Warn)) foreach (var s in all) s.Value = false;
            // Invert flips each switch on its own, so mixed settings stay mixed but reversed.
            if (Button("Invert", Kind.Normal)) foreach (var s in all) s.Value = !s.Value;
            GUILayout.EndHorizontal();
            Hint("Needs the host to keep running Lobby Warden; it refreshes the game's own 'indestructible' flag a few times a second.");
        });
    }

    // -------------------------------------------------------------- Boss controls

    bool IsMasterAvatar(PlayerAvatar p) {
        // True only when the avatar's view and its owner exist and that owner is the master
        // client; a missing object or any exception gives false.
        try { return p.photonView != null && p.photonView.Owner != null && p.photonView.Owner.IsMasterClient; } catch { return false; }
    }

    int ExNumber() {
        // -1 means no extraction is selected, or the selected point is not found among Exs().
        if (_selEx == null) return -1;
        var e = Exs().FirstOrDefault(x => x.Point == _selEx);
        return e != null ? e.Number : -1;
    }

    void Ask(int action, PlayerAvatar target, string text) {
        // An empty string goes out when there is no target or no Steam ID can be read.
        string tgt = target == null ? "" : (Extras.SteamId(target) ?? "");
        // The message shown depends only on whether Perms.Request returned true.
        Say(Perms.Request(action, tgt, ExNumber())
            ? "Request sent: " + text
            : "Wait a moment and try again.");
    }
}
}
