/*
 * Draws the spawn panel and the round window of the host menu with Unity's immediate-mode GUI, so
 * every method here runs once per GUI pass. DrawSpawn builds the spawn catalogue from Spawner on
 * first use or after a reload. It filters and groups that catalogue into coloured sections, but
 * only when a cache key changes, then lays them out as button grids that spawn an entry at once or
 * toggle it in a multi-selection. The colour helpers pick a base colour by section, tier or name
 * and soften it by the configured pastel amount. DrawRound switches between four sub-pages by
 * index, and DrawExtractionPage opens, finishes and tops up extraction points through Round.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>
    /// Draws the host menu on screen.
    /// </summary>
    internal partial class HostMenu : MonoBehaviour
    {
        // ===================================================================
        // SPAWN: monsters, items, valuables and crates
        // ===================================================================

        private void DrawSpawn()
        {
            // The list is null on the first pass and after "Reload list". If Build throws, an
            // empty list is stored and a warning logged, so the panel still draws and does not
            // retry the build every frame.
            if (_spawnList == null)
            {
                try { _spawnList = Spawner.Build(); }
                catch (Exception e) { _spawnList = new List<Spawner.Entry>(); Plugin.Log.LogWarning("Spawn list: " + e.Message); }
                // Clearing the key forces the filtered view to be rebuilt against the new list,
                // even when the filters and the entry count are unchanged.
                _shownKey = "";
            }

            Card("Spawn", () =>
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Search", _lbl, GUILayout.Width(70));
                _search = GUILayout.TextField(_search, _field, GUILayout.Width(300f));
                GUILayout.Space(10);
                // The three arrays are parallel by index: the chip text, the value stored in
                // _spawnKind and the chip colour. A new kind needs an entry in all three at the
                // same position.
                string[] kinds = { "All", "Items", "Valuables", "Enemies", "Crates" };
                // -1 means every kind.
                int[] kindValues = { -1, (int)Spawner.Kind.Item, (int)Spawner.Kind.Valuable, (int)Spawner.Kind.Enemy, (int)Spawner.Kind.Crate };
                Color[] kindColours = { _th.Accent, Col(0.82f, 0.84f, 0.9f, 1f), _th.Accent, _th.Bad, _th.Warn };
                for (var q = 0; q < kinds.Length; q++)
                    if (ChipCol(kinds[q], _spawnKind == kindValues[q], kindColours[q], GUILayout.Width(100f))) _spawnKind = kindValues[q];
                // Setting the list to null only flags a reload. The rest of this pass returns
                // early after the card, and the next pass rebuilds the list at the top.
                if (Button("Reload list", Kind.Normal, GUILayout.Width(110))) _spawnList = null;
                GUILayout.EndHorizontal();

                // Type chips appear only when the filter is Items or All, because the category
                // filter ignores every other kind.
                if (_spawnKind == (int)Spawner.Kind.Item || _spawnKind == -1)
                {
                    // Item type: a chip per sort, so the list can be cut down to melee, the void
                    // staffs, the orbs ...  "All types" puts them back.
                    GUILayout.BeginHorizontal();
                    if (Chip("All types", _itemCat == "")) _itemCat = "";
                    var i = 0;
                    foreach (var cat in Extras.ItemCategories)
                    {
                        // Rows wrap after seven category chips. The first row also carries the
                        // "All types" chip, so it holds eight.
                        if (i == 7) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); i = 0; }
                        // Picking a type while All is shown switches the filter to Items, since
                        // only items have a category to match.
                        if (ChipCol(cat, _itemCat == cat, ColourFor(cat))) { _itemCat = cat; if (_spawnKind == -1) _spawnKind = (int)Spawner.Kind.Item; }
                        i++;
                    }
                    GUILayout.EndHorizontal();
                }

                GUILayout.BeginHorizontal();
                GUILayout.Label("How many", _lbl, GUILayout.Width(100));
                foreach (var n in new[] { 1, 2, 3, 5, 10, 25 })
                    if (Chip(n.ToString(), Cfg.SpawnCount.Value == n, GUILayout.Width(50))) Cfg.SpawnCount.Value = n;
                GUILayout.Space(8);
                GUILayout.Label("or type", _small, GUILayout.Width(52));
                // The typed count is written back only when it differs, so the config entry is not
                // set again on every pass.
                var c = NumField("spawnCnt", ref _spawnText, Cfg.SpawnCount.Value, 1, 100, 64f);
                if (c != Cfg.SpawnCount.Value) Cfg.SpawnCount.Value = c;
                GUILayout.Space(12);
                // SpawnItemNamed reports success as a bool, and the message shown depends on it.
                if (Button("Spawn boomstick", Kind.Warn, GUILayout.Width(170)))
                    Say(Spawner.SpawnItemNamed(Cfg.GunItemName.Value) ? "Spawned a " + Cfg.GunItemName.Value : "No item named '" + Cfg.GunItemName.Value + "' (only inside a level)");
                GUILayout.EndHorizontal();
                Sw(Cfg.EnemiesStay, "Spawned monsters stay", "They never despawn on their own.");
                GUILayout.BeginHorizontal();
                // Turning multi-select off empties the selection, so old picks do not come back
                // the next time it is switched on.
                if (Chip(_spawnMulti ? "Selecting several" : "Select several", _spawnMulti, GUILayout.Width(180))) { _spawnMulti = !_spawnMulti; if (!_spawnMulti) _spawnSel.Clear(); }
                if (_spawnMulti)
                {
                    // The button is drawn and its click consumed even with nothing picked; the
                    // count check then stops any spawn.
                    if (Button("Spawn selected (" + _spawnSel.Count + ")", Kind.Good, GUILayout.Width(220)) && _spawnSel.Count > 0)
                    {
                        // Selection keys are "kind number|label", so every catalogue entry whose
                        // kind and label match a key is spawned, and SpawnMany handles them in a
                        // coroutine.
                        StartCoroutine(SpawnMany(_spawnList.Where(x => _spawnSel.Contains(((int)x.Kind) + "|" + x.Label)).ToList()));
                    }
                    if (Button("Clear selection", Kind.Normal, GUILayout.Width(170))) _spawnSel.Clear();
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                Hint(_spawnMulti
                    ? "Click entries to pick them (they light up), then press Spawn selected. The number above is spawned of each."
                    : "Click an entry to spawn it in front of you (one per frame, no lag). Only inside a level. Hover a monster to see what it does.");
            });

            // "Reload list" was clicked in this pass: the next pass builds the list anew.
            if (_spawnList == null) return;
            // rebuild what is shown only when the search or the kind changes (not every frame)
            var key = _spawnKind + "|" + _itemCat + "|" + (_search ?? "").Trim().ToLowerInvariant() + "|" + _spawnList.Count;
            // The key joins kind, item type, the trimmed lower-case search and the list size. With
            // All, no type, a search of " Gun " and 240 entries it is "-1||gun|240".
            // Cfg.SpawnListMax is not part of it, so a new cap shows only after another part
            // changes.
            if (key != _shownKey)
            {
                _shownKey = key;
                var q = (_search ?? "").Trim().ToLowerInvariant();
                // The kind must match unless it is -1. The type filter applies to items only, and
                // other kinds pass it. The search is a case-insensitive substring test on the
                // label.
                var found = _spawnList.Where(x => (_spawnKind < 0 || (int)x.Kind == _spawnKind)
                                       && (_itemCat == "" || x.Kind != Spawner.Kind.Item || x.Category == _itemCat)
                                       && (q.Length == 0 || x.Label.ToLowerInvariant().Contains(q))).ToList();
                // The count before the cap is kept, so the label below can say "of N" when Take
                // cut the list short.
                _shownTotal = found.Count;
                _shown = found.Take(Cfg.SpawnListMax.Value).ToList();
                _sections = BuildSections(_shown);
            }
            GUILayout.Label(_shown.Count + " shown" + (_shownTotal > _shown.Count ? " of " + _shownTotal + " (narrow the search to see the rest)" : ""), _hint);
            // The column count comes from the window width less 260, in steps of 180, and is never
            // below two. A width of 1000 gives 740 / 180 = 4.1, so four columns.
            var cols = Mathf.Max(2, Mathf.FloorToInt((_rect.width - 260f) / 180f));
            foreach (var s in _sections)
            {
                // the section name in its own colour, and the buttons under it in the same family
                var sc = ColourFor(s.Title);
                SecHeader(s.Title, s.Items.Count.ToString(), sc);
                // Each row takes up to cols entries. The inner bound stops at the section's end,
                // so the last row may be short.
                for (var i = 0; i < s.Items.Count; i += cols)
                {
                    GUILayout.BeginHorizontal();
                    for (var j = i; j < Mathf.Min(i + cols, s.Items.Count); j++)
                    {
                        var e = s.Items[j];
                        // the button colour for this particular entry
                        var bg = e.Kind == Spawner.Kind.Crate ? CrateColour(e.Label)
                               : e.Kind == Spawner.Kind.Enemy ? EnemyTierColour(e.Tier)
                               : e.Kind == Spawner.Kind.Valuable ? ValuableTierColour(e.Tier)
                               : e.Kind == Spawner.Kind.Item ? ItemSubColour(s.Title, e.Label, sc) : sc;
                        // This key has the same format as the one used for "Spawn selected";
                        // changing one without the other breaks the match.
                        var selKey = ((int)e.Kind) + "|" + e.Label;
                        var picked = _spawnMulti && _spawnSel.Contains(selKey);
                        // Picked entries are blended halfway toward white.
                        if (picked) bg = Color.Lerp(bg, Color.white, 0.5f);
                        // picked entries show brighter and with a + in front of the name
                        if (ButtonCol((picked ? "+ " : "") + e.Label, bg, GUILayout.Width(172), GUILayout.Height(30)))
                        {
                            // Remove returns false when the key was absent, so a single click adds
                            // or removes it.
                            if (_spawnMulti) { if (!_spawnSel.Remove(selKey)) _spawnSel.Add(selKey); }
                            else StartCoroutine(Spawner.SpawnRoutine(e, Cfg.SpawnCount.Value, m => Say(m)));
                        }
                        // enemies get a tooltip saying what they do
                        if (e.Kind == Spawner.Kind.Enemy) { var tip = Bestiary.Describe(e.Label); if (tip.Length > 0) TipLast(tip); }
                    }
                    GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
                }
                GUILayout.Space(6);
            }

            // The title count comes from Spawner.SpawnedCount, while the groups below skip null
            // entries and those whose GameObject is gone.
            Card("Spawned from this menu (" + Spawner.SpawnedCount() + ")", () =>
            {
                // what is still there, grouped by name with a count each
                var groups = Spawner.Spawned.Where(t => t != null && t.Go != null)
                    .GroupBy(t => t.Label).OrderBy(g => g.Key).ToList();
                // Each group shows as "count x label", sorted by label, for example "2x Duck    1x
                // Grenade".
                if (groups.Count == 0) Hint("Nothing spawned yet.");
                else GUILayout.Label(string.Join("    ", groups.Select(g => g.Count() + "x " + g.Key).ToArray()), _hint);
                GUILayout.BeginHorizontal();
                if (Button("Clear everything", Kind.Bad)) Say("Removed " + Spawner.Clear() + " object(s)");
                if (Button("Clear last", Kind.Warn)) Say(Spawner.ClearLast() ? "Removed the last one" : "Nothing to remove");
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if (Button("Clear enemies (" + Spawner.SpawnedCount(Spawner.Kind.Enemy) + ")", Kind.Normal)) Say("Removed " + Spawner.Clear(Spawner.Kind.Enemy) + " enemy(ies)");
                if (Button("Clear items (" + Spawner.SpawnedCount(Spawner.Kind.Item) + ")", Kind.Normal)) Say("Removed " + Spawner.Clear(Spawner.Kind.Item) + " item(s)");
                if (Button("Clear valuables (" + Spawner.SpawnedCount(Spawner.Kind.Valuable) + ")", Kind.Normal)) Say("Removed " + Spawner.Clear(Spawner.Kind.Valuable) + " valuable(s)");
                if (Button("Clear crates (" + Spawner.SpawnedCount(Spawner.Kind.Crate) + ")", Kind.Normal)) Say("Removed " + Spawner.Clear(Spawner.Kind.Crate) + " crate(s)");
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if (Button("Delete what I'm looking at  (" + Rules.DeleteKey.Value + ")", Kind.Warn)) Say(Spawner.DeleteLookedAt());
                if (Button("Remove ALL monsters in the level", Kind.Bad))
                {
                    // Only monsters for which RemoveMonster returned true are counted.
                    var n = 0; foreach (var p in Actions.Monsters()) if (Actions.RemoveMonster(p)) n++;
                    Say("Removed " + n + " monster(s)");
                }
                GUILayout.EndHorizontal();
            });
        }

        /// <summary>Groups the findings into sections: the enemies first (by tier, then name), then the
        /// items by type (the rest kept together as tools), then the valuables (highest tier first),
        /// then the crates.</summary>
        private List<SpawnSection> BuildSections(List<Spawner.Entry> list)
        {
            // Sections are made on first use, so the order of the Add calls fixes the display
            // order. A category with no entries gets no section.
            var res = new List<SpawnSection>();
            void Add(string title, Spawner.Entry entry)
            {
                var sec = res.FirstOrDefault(x => x.Title == title);
                if (sec == null) { sec = new SpawnSection { Title = title }; res.Add(sec); }
                sec.Items.Add(entry);
            }
            // Enemies are sorted by ascending tier, then by label.
            foreach (var e in list.Where(x => x.Kind == Spawner.Kind.Enemy).OrderBy(x => x.Tier).ThenBy(x => x.Label)) Add("Enemies", e);
            foreach (var cat in Extras.ItemCategories)
                foreach (var e in list.Where(x => x.Kind == Spawner.Kind.Item && x.Category == cat)) Add(cat, e);
            // Items whose category is not in Extras.ItemCategories all fall into one "Tools"
            // section.
            foreach (var e in list.Where(x => x.Kind == Spawner.Kind.Item && Array.IndexOf(Extras.ItemCategories, x.Category) < 0)) Add("Tools", e);
            // Valuables run from the highest tier down, then by label.
            foreach (var e in list.Where(x => x.Kind == Spawner.Kind.Valuable).OrderByDescending(x => x.Tier).ThenBy(x => x.Label)) Add("Valuables", e);
            foreach (var e in list.Where(x => x.Kind == Spawner.Kind.Crate)) Add("Crates", e);
            return res;
        }

        private Color EnemyTierColour(int tier)
        {
            // Tier 3 is red and tier 2 orange; every other tier, including 0 or out-of-range
            // values, is green. The pastel amount is clamped to 0 to 1 and halved, so at most half
            // of the softening is applied.
            var c = tier == 3 ? Col(0.95f, 0.22f, 0.2f, 1f) : tier == 2 ? Col(1f, 0.6f, 0.15f, 1f) : Col(0.65f, 0.9f, 0.35f, 1f);
            return Pastel(c, Mathf.Clamp01(Cfg.ThemePastel.Value) * 0.5f);
        }

        private Color ColourFor(string title)
        {
            // the section names (and, with them, the buttons under them) each get their own colour
            Color c;
            // Enemies, Valuables and Crates return the theme colours directly, without the pastel
            // step. The other titles are softened, and any unknown title gets the grey default.
            switch (title)
            {
                case "Enemies": return _th.Bad;
                case "Valuables": return _th.Accent;
                case "Crates": return _th.Warn;
                case "Melee": c = Col(1f, 0.58f, 0.3f, 1f); break;
                case "Weapons":
                case "Guns": c = Col(1f, 0.4f, 0.4f, 1f); break;
                case "Grenades": c = Col(1f, 0.82f, 0.3f, 1f); break;
                case "Mines": c = Col(0.85f, 0.55f, 0.95f, 1f); break;
                case "Void Staff": c = Col(0.58f, 0.32f, 0.95f, 1f); break;
                case "Drones": c = Col(0.45f, 0.85f, 1f, 1f); break;
                case "Orbs": c = Col(0.7f, 0.58f, 1f, 1f); break;
                case "Carts": c = Col(0.72f, 0.78f, 0.88f, 1f); break;
                case "Upgrades": c = Col(0.45f, 0.95f, 0.55f, 1f); break;
                case "Health": c = Col(0.35f, 0.95f, 0.4f, 1f); break;
                case "Crystals": c = Col(0.95f, 0.86f, 0.25f, 1f); break;
                case "Vehicles": c = Col(0.95f, 0.86f, 0.5f, 1f); break;
                default: c = Col(0.82f, 0.84f, 0.9f, 1f); break;
            }
            return Pastel(c, Mathf.Clamp01(Cfg.ThemePastel.Value) * 0.5f);
        }

        /// <summary>Void staffs, drones and orbs are coloured by what their name says, upgrades take
        /// the colour of the upgrade they name. Anything else keeps the section colour.</summary>
        private Color ItemSubColour(string category, string label, Color fallback)
        {
            // A null label is treated as empty, so it matches nothing and falls back to the
            // section colour.
            var l = (label ?? "").ToLowerInvariant();
            Color c;
            if (category == "Void Staff")
            {
                // The first matching word wins, so a label with both "void" and "gravity" is red.
                if (l.Contains("void")) c = Col(0.95f, 0.22f, 0.2f, 1f);
                else if (l.Contains("torque")) c = Col(0.72f, 0.32f, 0.95f, 1f);
                else if (l.Contains("gravity")) c = Col(0.35f, 0.55f, 1f, 1f);
                else return fallback;
            }
            else if (category == "Drones")
            {
                // Checks run in order. A label with both "feather" and "gravity" takes the feather
                // colour.
                if (l.Contains("feather")) c = Col(0.95f, 0.95f, 0.98f, 1f);
                else if (l.Contains("indestructible")) c = Col(0.95f, 0.22f, 0.2f, 1f);
                else if (l.Contains("torque") || l.Contains("roll")) c = Col(0.72f, 0.32f, 0.95f, 1f);
                else if (l.Contains("gravity")) c = Col(0.35f, 0.55f, 1f, 1f);
                else if (l.Contains("recharge")) c = Col(0.95f, 0.8f, 0.25f, 1f);
                else return fallback;
            }
            else if (category == "Orbs")
            {
                if (l.Contains("battery")) c = Col(0.95f, 0.86f, 0.25f, 1f);
                else if (l.Contains("gravity")) c = Col(0.35f, 0.55f, 1f, 1f);
                else return fallback;
            }
            else if (category == "Upgrades")
            {
                // the longest upgrade name it mentions, so a "health box" is not read as a "health"
                string best = null;
                // Each upgrade name is tested in its raw form and in its Extras.Pretty form. The
                // longest raw name wins, and on equal length the first one found is kept, because
                // the comparison is strict.
                foreach (var n in Extras.UpgradeNames)
                    if (!string.IsNullOrEmpty(n) && (l.IndexOf(n.ToLowerInvariant(), StringComparison.Ordinal) >= 0
                        || l.IndexOf(Extras.Pretty(n).ToLowerInvariant(), StringComparison.Ordinal) >= 0)
                        && (best == null || n.Length > best.Length)) best = n;
                // UpgradeColour supplies the colour, and this branch returns without the pastel
                // step below.
                return best == null ? fallback : UpgradeColour(best);
            }
            else return fallback;
            // Only the branches that set c reach this line; every no-match case has already
            // returned the fallback.
            return Pastel(c, Mathf.Clamp01(Cfg.ThemePastel.Value) * 0.5f);
        }

        private Color ValuableTierColour(int tier)
        {
            // Here tier 2 is orange and tier 3 green, and every other tier is red, unlike the
            // enemy scale.
            var c = tier == 2 ? Col(1f, 0.6f, 0.15f, 1f) : tier == 3 ? Col(0.4f, 0.9f, 0.45f, 1f) : Col(0.95f, 0.22f, 0.2f, 1f);
            return Pastel(c, Mathf.Clamp01(Cfg.ThemePastel.Value) * 0.5f);
        }

        /// <summary>Crate colour by its rarity.</summary>
        private Color CrateColour(string label)
        {
            var l = (label ?? "").ToLowerInvariant();
            Color c;
            // The order matters: "uncommon" contains "common", so it is tested first, and an
            // "ultra rare" label stops at "ultra".
            if (l.Contains("ultra")) c = Col(1f, 0.86f, 0.25f, 1f);
            else if (l.Contains("uncommon")) c = Col(0.4f, 0.68f, 1f, 1f);
            else if (l.Contains("rare")) c = Col(1f, 0.50f, 0.80f, 1f);
            else if (l.Contains("common")) c = Col(0.4f, 0.9f, 0.45f, 1f);
            else c = _th.Warn;
            return Pastel(c, Mathf.Clamp01(Cfg.ThemePastel.Value) * 0.5f);
        }

        // ===================================================================
        // ROUND WINDOW: extraction points, round, map, monsters
        // ===================================================================

        private void DrawRound()
        {
            var pages = new[] { "Extraction", "Round", "Map", "Monsters" };
            // A stored index beyond the page list is reset to the first page.
            if (_roundSub >= pages.Length) _roundSub = 0;
            GUILayout.BeginHorizontal();
            for (var i = 0; i < pages.Length; i++)
                if (Chip(pages[i], _roundSub == i, GUILayout.Width(130)))
                {
                    _roundSub = i;
                    // The level list is refreshed only when the Map chip is clicked, not on every
                    // pass.
                    if (pages[i] == "Map") _levels = Game.Levels();
                }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            // Index 3, or any higher value, shows the Monsters page.
            switch (_roundSub)
            {
                case 0:
                    DrawExtractionPage();
                    break;
                case 1:
                    DrawRoundPage();
                    break;
                case 2:
                    DrawMapPage();
                    break;
                default:
                    DrawMonstersPage();
                    break;
            }
        }

        /// <summary>Opening and finishing extraction points, and topping up the extraction with money and crates.</summary>
        private void DrawExtractionPage()
        {
            Card("Extraction points", () =>
            {
                Hint("Open a point, or finish it without any money (the game's own sequence runs, the goal is set to $0). Pick a point to send people to it.");
                GUILayout.BeginHorizontal();
                // Round.Open gets null for the point and sends back a reason when it fails, which
                // is shown to the user.
                if (Button("Open next extraction point", Kind.Info))
                    Say(Round.Open(null, out var why) ? "Opened an extraction point" : "Could not open it: " + why);
                if (Button("Finish " + ExName(SelectedEx()) + " (no money)", Kind.Warn))
                    StartCoroutine(Round.Complete(SelectedEx(), m => Say(m)));
                GUILayout.EndHorizontal();
                DrawExtractionList();
            });

            Card("Top up the extraction", () =>
            {
                // An emptied money field is refilled from the saved value on the next pass, so it
                // never stays blank.
                if (_fillText == "") _fillText = Cfg.FillMoney.Value.ToString();
                GUILayout.BeginHorizontal();
                GUILayout.Label("Money $", _lbl, GUILayout.Width(80));
                _fillText = GUILayout.TextField(_fillText, _field, GUILayout.Width(140));
                // The crate types are split from the config string on every pass. The chips below
                // change this copy and write it back joined by commas, which is what makes a
                // toggle last.
                var types = Cfg.Split(Cfg.FillCrateTypes.Value);
                if (Button("Fill it up", Kind.Good, GUILayout.Width(120)))
                {
                    // A failed parse leaves 0, and negative amounts are raised to 0, so "abc" or
                    // "-50" fills with $0.
                    int.TryParse(_fillText, out var money);
                    Cfg.FillMoney.Value = Mathf.Max(0, money);
                    var rarities = new List<SemiFunc.Rarity>();
                    // The rarities are gathered in enum order, and only those named in the config
                    // string are kept.
                    foreach (SemiFunc.Rarity r in Enum.GetValues(typeof(SemiFunc.Rarity)))
                        if (types.Contains(r.ToString())) rarities.Add(r);
                    Say(Round.Fill(Cfg.FillMoney.Value, rarities));
                }
                if (Button("Clear (0)", Kind.Warn, GUILayout.Width(110)))
                    Say(Round.SetSurplus(0) ? "Extraction cash cleared" : "Could not clear it");
                GUILayout.Label("now $" + Round.Surplus().ToString("N0"), _h2);
                GUILayout.EndHorizontal();
                GUILayout.Space(4);
                GUILayout.BeginHorizontal();
                GUILayout.Label("Crates", _lbl, GUILayout.Width(80));
                foreach (SemiFunc.Rarity r in Enum.GetValues(typeof(SemiFunc.Rarity)))
                {
                    var on = types.Contains(r.ToString());
                    // The regex puts a space between a lower-case letter and the capital after it,
                    // so two words run together in an enum name show as two words.
                    if (Chip(Regex.Replace(r.ToString(), "([a-z])([A-Z])", "$1 $2"), on, GUILayout.Width(120)))
                    {
                        // A click flips the rarity in the list, and the join stores the new set at
                        // once.
                        if (on) types.Remove(r.ToString()); else types.Add(r.ToString());
                        Cfg.FillCrateTypes.Value = string.Join(",", types.ToArray());
                    }
                }
                GUILayout.EndHorizontal();
                // Each slider is tied to its config entry and kept within the given range.
                SlideCfg(Cfg.FillCratesPerType, "Crates per rarity", 0, 50);
                SlideCfg(Cfg.FillHeight, "Stack height (m)", 0.5f, 30f, "0.0");
                SlideCfg(Cfg.FillGap, "Gap between crates (m)", 0f, 0.5f, "0.00");
                SlideCfg(Cfg.FillMaxObjects, "Most objects per fill", 1, 500);
            });
        }
    }
}
