/*
 * Draws the host menu's upgrades and cart tabs, the option search box with its live results, and a
 * collapsible warning bar about overlapping mods, all with Unity's immediate-mode GUI. Each method
 * therefore runs on every GUI event and rebuilds its layout from instance fields and config
 * entries. The tab methods bind switches and sliders to config entries and hand button presses to
 * game helpers such as upgrade giving, scattering and the cart runner, passing the resulting
 * message strings to Say. The search box matches the typed text against a hand-written index plus
 * the entries from AllFound, which walks the config once and caches them in a static list.
 * DrawSearchBox returns the tab to jump to and may also set the settings sub-tab, so its caller
 * has to act on the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>
    /// Menu drawing: the upgrades and cart tabs, the search box under the tab row and the
    /// notice about other mods that do the same jobs.
    /// </summary>
    internal partial class HostMenu : MonoBehaviour
    {
        /// <summary>Upgrades tab: give or take upgrades for the chosen players, the upgrade
        /// rules, and a cap for every upgrade grouped the way the game groups them.</summary>
        void DrawUpgrades()
        {
            // The lambda is run inside the card on every GUI pass, so everything below is rebuilt
            // from _upgMulti, _upgSel, _upgIdx and _upgAmount each time.
            Card("Give upgrades", () =>
            {
                ScopeBar();
                GUILayout.Space(4f);
                GUILayout.BeginHorizontal();
                // Turning multi-select off empties the ticked set, so switching it back on always
                // starts from an empty selection.
                if (Chip(_upgMulti ? "Selecting several" : "Select several", _upgMulti, GUILayout.Width(180f)))
                {
                    _upgMulti = !_upgMulti;
                    if (!_upgMulti) _upgSel.Clear();
                }
                TipLast("Turn this on to tick as many upgrades as you like, then hand the whole lot out in one go. A ticked upgrade is lit up and marked with a star.");
                if (_upgMulti)
                {
                    GUILayout.Label(_upgSel.Count + " selected", _h2, GUILayout.Width(110f));
                    if (Button("Select all", Kind.Info, GUILayout.Width(110f)))
                    {
                        _upgSel.Clear();
                        // Clearing first means the set ends up holding exactly the names in
                        // Extras.UpgradeNames, with nothing left over from earlier ticks.
                        foreach (string u in Extras.UpgradeNames) _upgSel.Add(u);
                    }
                    if (Button("Clear", Kind.Normal, GUILayout.Width(80f))) _upgSel.Clear();
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.Space(4f);
                // The picker sits between the multi-select toolbar and the buttons that act on
                // what it shows.
                UpgradePicker(true);
                if (_upgMulti)
                {
                    GUILayout.Space(4f);
                    // GUI.enabled is global GUI state; it greys out the three bulk buttons while
                    // nothing is ticked and must be set back to true afterwards.
                    GUI.enabled = _upgSel.Count > 0;
                    GUILayout.BeginHorizontal();
                    if (Button("Give the " + _upgSel.Count + " selected to EVERYONE (+" + _upgAmount + ")", Kind.Good))
                    {
                        // Counts one step per player and ticked upgrade; with 3 players and 4
                        // ticked upgrades this reaches 12. Null players are skipped and not
                        // counted.
                        int steps = 0;
                        foreach (PlayerAvatar p in Game.Players())
                        {
                            if (p == null) continue;
                            // Iterating a copy rather than the set itself means a change to
                            // _upgSel during the loop cannot break the enumeration.
                            foreach (string u in _upgSel.ToList())
                            {
                                Extras.Upgrade(p, u, _upgAmount);
                                steps++;
                            }
                        }
                        Say("Gave " + _upgSel.Count + " upgrade(s) to everyone (" + steps + " steps)");
                    }
                    TipLast("Every ticked upgrade is given to every player in the lobby at once, at the amount set below.");
                    if (Button("Give the selection to " + Who(), Kind.Accent))
                    {
                        // Targets follows the scope bar; when it returns an empty list the message
                        // asks the user to tick a player instead of reporting a count.
                        List<PlayerAvatar> targets = Targets();
                        int steps = 0;
                        foreach (PlayerAvatar p in targets)
                        {
                            if (p == null) continue;
                            foreach (string u in _upgSel.ToList())
                            {
                                Extras.Upgrade(p, u, _upgAmount);
                                steps++;
                            }
                        }
                        Say(targets.Count != 0
                            ? "Gave " + _upgSel.Count + " upgrade(s) to " + targets.Count + " player(s)"
                            : "Tick at least one player first.");
                    }
                    TipLast("Gives the ticked upgrades only to whoever the scope above is set to.");
                    // Taking reuses Extras.Upgrade with the amount negated, so an amount of 3
                    // applies -3 to each ticked upgrade for each target.
                    if (Button("Take the selection from " + Who(), Kind.Warn))
                    {
                        List<PlayerAvatar> targets = Targets();
                        foreach (PlayerAvatar p in targets)
                        {
                            if (p == null) continue;
                            foreach (string u in _upgSel.ToList())
                                Extras.Upgrade(p, u, -_upgAmount);
                        }
                        Say(targets.Count != 0
                            ? "Took " + _upgSel.Count + " upgrade(s) from " + targets.Count + " player(s)"
                            : "Tick at least one player first.");
                    }
                    GUILayout.EndHorizontal();
                    // Restores the global enabled flag so the controls drawn after this block are
                    // not left greyed out.
                    GUI.enabled = true;
                    GUILayout.Space(2f);
                    Hint("The single-upgrade buttons below keep working as before; they always act on the one highlighted upgrade.");
                }

                // _upgIdx must stay within 0 to UpgradeNames.Length - 1; the single-upgrade
                // buttons below always act on this one name, whatever is ticked.
                string sel = Extras.UpgradeNames[_upgIdx];
                Color col = UpgradeColour(sel);
                GUILayout.BeginHorizontal();
                if (ButtonCol("Give " + Extras.Pretty(sel) + " to " + Who(), col))
                    ForTargets(p => Extras.Upgrade(p, sel, _upgAmount), "Upgraded");
                if (Button("Take from " + Who(), Kind.Warn))
                    ForTargets(p => Extras.Upgrade(p, sel, -_upgAmount), "Downgraded");
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                // This bulk button uses Cfg.UpgradeAmount, set by the slider at the end of the
                // card (1 to 200), not the _upgAmount used by the single and multi buttons.
                if (Button("All upgrades +" + Cfg.UpgradeAmount.Value + " for " + Who(), Kind.Good))
                    ForTargets(p => Extras.AllUpgrades(p, Cfg.UpgradeAmount.Value), "Upgraded");
                if (Button("Clear upgrades of " + Who(), Kind.Bad))
                    ForTargets(p => { Extras.ClearUpgrades(p); return true; }, "Cleared");
                GUILayout.EndHorizontal();
                SlideCfg(Cfg.UpgradeAmount, "Levels for 'every upgrade'", 1, 200);
            });

            Cols(() =>
            {
                Card("Rules", () =>
                {
                    Sw(Rules.SharedUpgrades, "Team upgrades", "An upgrade one player uses is given to everybody (except upgrades with the small tick above).");
                    Sw(Rules.UpgradesOnMap, "Upgrades lying around", "Hide upgrade pickups around every level.");
                    SlideCfg(Rules.UpgradesPerLevel, "Pickups per level", 1, 40);
                    Sw(Cfg.MapUpgradesRandom, "Random amount", "Roll a random number up to the count each level.");
                    // ScatterUpgrades is given the per-level pickup count and returns how many it
                    // placed, which is what the message reports.
                    if (Button("Scatter a few now", Kind.Info))
                        Say("Scattered " + Spawner.ScatterUpgrades(Rules.UpgradesPerLevel.Value) + " upgrade(s)");
                });
            }, () =>
            {
                Card("Upgrade limits", () =>
                {
                    Sw(Cfg.UpgradeCapsEnabled, "Use the caps below", "The host holds every cap for everybody.");
                    // Ranges from 0 to 100, where 0 switches the shared cap off.
                    SlideCfg(Rules.UpgradeCap, "Cap for every upgrade (0 = off)", 0, 100);
                    Hint("Below: a cap for each upgrade on its own. - and + change it, 'none' means no cap.");
                });
            });

            Card("Cap per upgrade", () =>
            {
                float cellW = 238f;
                // Fits as many 238-pixel cells plus spacing as the window allows after 300 pixels,
                // clamped to 2..5. At width 1300: (1300 - 300) / 246 = 4.06, giving 4 per row; at
                // 700 it floors to 1 and is raised to 2; at 2000 it floors to 6 and is cut to 5.
                int perRow = Mathf.Clamp(Mathf.FloorToInt((_rect.width - 300f) / (cellW + 8f)), 2, 5);
                for (int g = 0; g < UpgradeGroups.Length; g++)
                {
                    string[] group = UpgradeGroups[g];
                    SecHeader(UpgradeGroupNames[g], "", _th.Accent);
                    // Splits the group into rows of perRow cells; the Min on the inner loop lets
                    // the last row be shorter, e.g. 7 upgrades at 3 per row give rows of 3, 3 and
                    // 1.
                    for (int start = 0; start < group.Length; start += perRow)
                    {
                        GUILayout.BeginHorizontal();
                        for (int i = start; i < Mathf.Min(start + perRow, group.Length); i++)
                        {
                            CapCell(group[i], cellW);
                            GUILayout.Space(6f);
                        }
                        GUILayout.FlexibleSpace();
                        GUILayout.EndHorizontal();
                    }
                    GUILayout.Space(2f);
                }
            });
        }

        /// <summary>Cart tab: the cart bank, crushing, recovery, vehicle limits and the cart runner.</summary>
        void DrawCartOptions()
        {
            Card("Cart bank", () =>
            {
                Sw(Rules.CartStorage, "Cart bank", "Carts swallow and bank loot");
                TipLast("Valuables placed in a cart are swallowed and their value is banked on that cart, shown on its screen. Switching this off pauses swallowing but keeps every cart's banked figure, so switching back on brings the exact same amount back.");
                Sw(Cfg.CartStoreCosmetics, "Store cosmetic boxes", "Also hides cosmetic boxes away");
                TipLast("Cosmetic boxes are hidden inside the cart rather than destroyed, so their reward stays completely intact and comes back when the cart reaches the extraction. Leave this off to keep cosmetic boxes visible and grabbable.");
                GUILayout.Space(4f);
                // N0 prints the banked total with no decimals and with the current culture's
                // thousands separators, e.g. 125000 as 125,000.
                GUILayout.Label("Waiting in carts: $" + Round.Banked.ToString("N0"), _h2);
                TipLast("Total value banked across every cart in this level right now.");
                // Slider runs from 0 to 5 seconds and is shown with one decimal.
                SlideCfg(Cfg.CartVanishDelay, "Vanish speed: seconds until loot disappears (0 = at once)", 0f, 5f, "0.0");
                Hint("A cart only unloads once it actually reaches the extraction point, and only once per extraction. That is what keeps the figure on the cart screen steady instead of climbing.");
            });

            Cols(() =>
            {
                Card("Cart crush", () =>
                {
                    Sw(Cfg.CartCrushInside, "Monster in the bin dies", "Anything that falls in is crushed");
                    TipLast("A monster that ends up inside the cart's bin dies instantly. Passive: you never have to aim, anything that climbs or falls in is gone. Players are never harmed.");
                    Sw(Cfg.CartCrushImpact, "Ramming a monster kills it", "Use the cart as a weapon");
                    TipLast("A monster the cart hits while it is being pushed hard enough dies. Active: it turns a cart into a battering ram. Players are never harmed by this.");
                    // The ramming threshold is limited to 0.5 to 12 m/s.
                    SlideCfg(Cfg.CartCrushSpeed, "Speed needed to ram (m/s)", 0.5f, 12f, "0.0");
                });
            }, () =>
            {
                Card("Protection", () =>
                {
                    Sw(Cfg.CartRescue, "Cart recovery", "Lost carts return to truck");
                    TipLast("Carts and vehicles that are about to disappear (extraction point, pit, water, out-of-bounds) come back at the truck with their load. Disabled in the shop, because there the extraction is how a purchase is made.");
                    Sw(Cfg.CartPocket, "Pocket cart", "Pocket cart keeps its loot in inventory");
                    TipLast("Lets a cart be picked up into an inventory slot while keeping everything stored in it.");
                    Hint("Leaver loot goes to the truck moved to Rules > Players, where the other player rules live.");
                });
            });

            Card("Hauler caps", () =>
            {
                Sw(Cfg.HaulerUnlimited, "Hauler: no cap", "No size or value limit");
                TipLast("Removes TOO BIG, TOO FULL and the value cap from the Hauler and Scout vehicles. Switching it off hands the vehicle its own limits straight back.");
                GUILayout.Space(2f);
                GUILayout.Label("Which valuables bypass the limits:", _h2);
                GUILayout.BeginHorizontal();
                // One chip per entry in Cfg.HaulerModes; because all chips write the same config
                // value, the choices are mutually exclusive.
                for (int i = 0; i < Cfg.HaulerModes.Length; i++)
                {
                    string mode = Cfg.HaulerModes[i];
                    // Only "All" and "SmallOnly" are matched by name; any other mode string is
                    // labelled "Big only".
                    string label = mode == "All" ? "All sizes" : mode == "SmallOnly" ? "Small only" : "Big only";
                    // "All" is drawn as a plain chip; the other modes get coloured chips, red for
                    // SmallOnly and green otherwise, with their label passed through Lang.T.
                    bool picked = mode == "All"
                        ? Chip(label, Cfg.HaulerMode.Value == mode, GUILayout.Width(140f))
                        : ChipCol(Lang.T(label), Cfg.HaulerMode.Value == mode,
                            mode == "SmallOnly" ? new Color(0.95f, 0.35f, 0.32f) : new Color(0.35f, 0.85f, 0.45f),
                            GUILayout.Width(140f));
                    // A click only writes the config entry; the highlight follows on the next pass
                    // from the Value comparison above.
                    if (picked) Cfg.HaulerMode.Value = mode;
                    TipLast(mode == "All"
                        ? "Every valuable gets in, whatever its size, with no amount or value cap."
                        : mode == "SmallOnly"
                            ? "Size-wise the vehicle behaves as if unlimited storage were off, so big loot is refused, but you may keep loading small loot forever."
                            : "Big loot gets in without limit. Small loot is refused.");
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.Space(4f);
                // The slider allows up to 100000 K, which is $100,000,000.
                SlideCfg(Cfg.HaulerMaxK, "Max value in the Hauler (K, 0 = no cap)", 0, 100000);
                TipLast("Counts in every mode. 0 means no cap at all. Any other number stops new loot going in once the total would pass it. K is thousands, so 500 means $500,000.");
            });

            Card("Cart runner", () =>
            {
                Sw(Cfg.AutopilotEnabled, "Cart runner", "Cart drives itself around");
                TipLast("Lets a cart drive itself to you, to the extraction or back to the truck. Press a key once to start, press it again to stop.");
                GUILayout.Space(2f);
                GUILayout.Label("Now: " + Autopilot.Status, _h2);
                TipLast("Which cart the runner is holding and what it is doing right now.");
                GUILayout.Space(4f);
                Hint("Each key starts its job with one press, and the same key stops it again. The keys and buttons only work while Cart runner is on. Click a key to change it, exactly like the menu key.");
                // Each row's button text flips to "Stop" while its job is active, and Press
                // returns the message passed to Say; the same Press call is used to start and to
                // stop.
                KeyRow("Come to me", Cfg.KeyCartToMe,
                    Autopilot.IsActive(Autopilot.Job.ToPlayer) ? "Stop" : "Come here",
                    () => Say(Autopilot.Press(Autopilot.Job.ToPlayer)));
                KeyRow("Go to extraction (and drive in)", Cfg.KeyCartToExtraction,
                    Autopilot.IsActive(Autopilot.Job.ToExtraction) ? "Stop" : "Go in",
                    () => Say(Autopilot.Press(Autopilot.Job.ToExtraction)));
                KeyRow("Return to the truck", Cfg.KeyCartToTruck,
                    Autopilot.IsActive(Autopilot.Job.ToTruck) ? "Stop" : "To the truck",
                    () => Say(Autopilot.Press(Autopilot.Job.ToTruck)));
                KeyRow("Open extraction and drive in", Cfg.KeyCartOpenExtraction,
                    Autopilot.IsActive(Autopilot.Job.OpenExtraction) ? "Stop" : "Open it",
                    () => Say(Autopilot.Press(Autopilot.Job.OpenExtraction)));
                // The cart-switch row is given no button label and no action, only its key entry.
                KeyRow("Switch to the next cart", Cfg.KeyCartSelect, null, null);
                GUILayout.Space(4f);

                GUILayout.BeginHorizontal();
                GUILayout.Label("Cart:", _h2, GUILayout.Width(46f));
                List<PhysGrabCart> carts = Autopilot.Carts();
                // SelectedNumber is compared with the 1-based numbers drawn below, so the chosen
                // cart's button is highlighted.
                int chosen = Autopilot.SelectedNumber();
                if (carts.Count == 0)
                    GUILayout.Label("none in this level", _hint);
                // Buttons are numbered from 1 and stop at 12, so carts beyond the twelfth get no
                // button here.
                for (int n = 1; n <= carts.Count && n <= 12; n++)
                {
                    if (Button(n.ToString(), n == chosen ? Kind.Accent : Kind.Normal, GUILayout.Width(34f)))
                        Say(Autopilot.Select(n));
                }
                GUILayout.FlexibleSpace();
                if (Button("Stop the cart", Kind.Warn, GUILayout.Width(150f)))
                    Autopilot.Stop("stopped from the menu");
                GUILayout.EndHorizontal();
                TipLast("Click a number to choose the cart the keys and buttons above will drive. With no choice, the cart closest to you is used.");
                Sw(Cfg.CartExtractionFurthest, "Extraction: the one farthest from the truck", "Off = the closest unfinished extraction point. An open one always wins.");
                SlideCfg(Cfg.AutopilotSpeed, "Driving speed (m/s)", 0.5f, 10f, "0.0");
                // Formatted as whole seconds, over a range of 2 to 30.
                SlideCfg(Cfg.AutopilotStuckTimeout, "Give up after being stuck (s)", 2f, 30f, "0");
            });
        }

        /// <summary>Every setting in the config file that the search index does not already
        /// list, with the first sentence of its .cfg description. Gathered once and then
        /// reused, so typing in the search box never walks the config again.</summary>
        internal static List<Found> AllFound()
        {
            // Built on the first call only. Later calls return the same list, so config entries
            // added after that call never appear, and a list left partial by an exception is not
            // rebuilt.
            if (_autoFound == null)
            {
                _autoFound = new List<Found>();
                try
                {
                    // Names already in the search index are not listed twice; window position
                    // and size entries are left out.
                    var covered = new HashSet<string>(SearchIndex.Select(f => f.Label.ToLowerInvariant()));
                    ConfigFile cf = Plugin.Instance.Config;
                    foreach (ConfigDefinition def in cf.Keys)
                    {
                        ConfigEntryBase e = cf[def];
                        if (def.Key == "X" || def.Key == "Y" || def.Key == "Width" || def.Key == "Height") continue;
                        // Puts a space wherever a lower-case letter is followed by a capital, so
                        // "CartVanishDelay" becomes "Cart Vanish Delay" and "HaulerMaxK" becomes
                        // "Hauler Max K"; digits and runs of capitals are not split.
                        string label = Regex.Replace(def.Key, "(?<=[a-z])(?=[A-Z])", " ");
                        if (covered.Contains(label.ToLowerInvariant())) continue;
                        // A missing description gives an empty line instead of an exception.
                        string txt = e.Description != null ? e.Description.Description : "";
                        // Keeps text only up to the first period. With no period, or one at
                        // position 0, the whole text stays; a first sentence longer than 70
                        // characters is cut to 70 plus "...", 73 in all.
                        int cut = txt.IndexOf('.');
                        if (cut > 0) txt = txt.Substring(0, cut);
                        if (txt.Length > 70) txt = txt.Substring(0, 70) + "...";
                        // Entries from the "Slots" section go to the Me tab without a sub-tab, and
                        // every other section goes to Settings under "Every setting".
                        string tab = def.Section == "Slots" ? "Me" : "Settings";
                        _autoFound.Add(new Found
                        {
                            Tab = tab,
                            Sub = tab == "Settings" ? "Every setting" : null,
                            Label = label,
                            What = txt,
                        });
                    }
                }
                catch { }
            }
            // Never null: it is at least an empty list even if reading the config failed.
            return _autoFound;
        }

        /// <summary>
        /// The search box, styled as a search box: a magnifying glass at its left, and the
        /// matches appear as you type underneath it rather than being hidden behind a SEARCH
        /// button. Returns the tab to switch to when something in it is clicked, otherwise null.
        /// </summary>
        string DrawSearchBox()
        {
            string jump = null;
            // Reserves a 30-pixel-high row across the full layout width for the box.
            Rect box = GUILayoutUtility.GetRect(10f, 30f, GUILayout.ExpandWidth(true));
            RFill(box, Color.Lerp(_th.Bg, Color.black, 0.28f), 9);
            // Magnifier drawn rather than taken from the font, which does not always carry it.
            DrawMagnifier(new Rect(box.x + 7f, box.y + 7f, 16f, 16f), _th.Dim);
            // The field starts 28 pixels in, clear of the 16-pixel magnifier drawn at 7 pixels,
            // and is inset 4 pixels top and bottom.
            Rect field = new Rect(box.x + 28f, box.y + 4f, box.width - 34f, box.height - 8f);
            GUIStyle f = new GUIStyle(_lbl) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
            // Names the text field that follows so the focus check further down can tell whether
            // the box is focused.
            GUI.SetNextControlName("htsearch");
            f.normal.textColor = _th.Text;
            // Input is limited to 40 characters; results update from _optSearch on the same pass.
            string typed = GUI.TextField(field, _optSearch, 40, f);
            if (typed != _optSearch) { _optSearch = typed; /* results now, no click needed */ }
            // The faded "Search options" line only while the box is empty AND unfocused.
            if (string.IsNullOrEmpty(_optSearch))
            {
                GUIStyle ph = new GUIStyle(f);
                ph.normal.textColor = _th.Dim;
                if (GUI.GetNameOfFocusedControl() != "htsearch")
                    GUI.Label(field, "Search options", ph);
            }

            // A query of only spaces counts as empty, so no result list or "Nothing found" line is
            // shown.
            if (!string.IsNullOrEmpty(_optSearch) && _optSearch.Trim().Length > 0)
            {
                string q = _optSearch.Trim();
                // Index entries come before config entries, and only the first 14 matches are
                // kept. A match is the query found, ignoring case, in the label, the description
                // or the tab name.
                var hits = SearchIndex.Concat(AllFound())
                    .Where(h => h.Label.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                        || h.What.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                        || h.Tab.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Take(14).ToList();
                GUILayout.Space(3f);
                if (hits.Count == 0)
                {
                    GUILayout.Label("Nothing found", _hint);
                }
                else
                {
                    // The list is sized to its rows: 3 hits give 3 * 42 + 6 = 132 pixels and 6
                    // give 258; from 7 hits on it is held at 260 and scrolls.
                    _optSearchScroll = GUILayout.BeginScrollView(_optSearchScroll,
                        GUILayout.Height(Mathf.Min(260f, hits.Count * 42f + 6f)));
                    foreach (Found h in hits)
                    {
                        Rect row = GUILayoutUtility.GetRect(10f, 40f, GUILayout.ExpandWidth(true));
                        bool over = row.Contains(Event.current.mousePosition);
                        // Drawing happens only on Repaint, while the invisible button below still
                        // has to run on every event so it can see the click.
                        if (Event.current.type == EventType.Repaint)
                        {
                            if (over) RFill(new Rect(row.x, row.y + 1f, row.width, row.height - 2f), Col(1f, 1f, 1f, 0.07f), 8);
                            GUIStyle lbl = new GUIStyle(_lbl) { fontSize = 13, fontStyle = FontStyle.Bold };
                            lbl.normal.textColor = _th.Text;
                            GUI.Label(new Rect(row.x + 8f, row.y + 1f, row.width - 12f, 18f), h.Label, lbl);
                            GUIStyle path = new GUIStyle(_lbl) { fontSize = 11 };
                            path.normal.textColor = _th.Dim;
                            GUI.Label(new Rect(row.x + 8f, row.y + 18f, row.width - 12f, 16f),
                                h.Tab + (string.IsNullOrEmpty(h.Sub) ? "" : " > " + h.Sub) + "  -  " + h.What, path);
                        }
                        // An unstyled, empty button over the whole row makes the entire row
                        // clickable without drawing anything.
                        if (GUI.Button(row, GUIContent.none, GUIStyle.none))
                        {
                            jump = h.Tab;
                            // Picking a Settings entry also chooses the sub-tab: 2 for "Every
                            // setting" entries, 0 for any other.
                            if (h.Tab == "Settings") _setSub = h.Sub == "Every setting" ? 2 : 0;
                            // Emptying the query closes the result list once a choice is made.
                            _optSearch = "";
                        }
                    }
                    GUILayout.EndScrollView();
                }
                GUILayout.Space(3f);
            }
            return jump;
        }

        /// <summary>A lens and a handle drawn from filled shapes: this font has no magnifier
        /// glyph, and a search box should be recognisable as one.</summary>
        void DrawMagnifier(Rect box, Color c)
        {
            // The lens takes 62% of the smaller side, so a 16-pixel box gives a lens of about 9.9
            // pixels, centred vertically.
            float size = Mathf.Min(box.width, box.height) * 0.62f;
            Rect lens = new Rect(box.x, box.y + (box.height - size) * 0.5f, size, size);
            // The rounding is half the lens size and never below 2; for a 9.9-pixel lens that is
            // 5.
            int pad = Mathf.Max(2, Mathf.RoundToInt(size * 0.5f));
            RFill(lens, c, pad);
            // Ring thickness is 22% of the lens with a floor of 1.4 pixels, about 2.2 for the
            // 16-pixel box.
            float ring = Mathf.Max(1.4f, size * 0.22f);
            // Filling the inside with the same colour as the search box background hollows the
            // lens out into a ring.
            RFill(new Rect(lens.x + ring, lens.y + ring, lens.width - ring * 2f, lens.height - ring * 2f),
                Color.Lerp(_th.Bg, Color.black, 0.28f), Mathf.Max(1, pad - Mathf.RoundToInt(ring)));
            // The handle is five ring-sized squares stepping down and to the right from the lens's
            // lower right corner; each step is 0.55 of the ring, so they overlap into one bar.
            float step = Mathf.Max(1f, ring * 0.55f);
            for (int i = 0; i < 5; i++)
                Fill(new Rect(lens.xMax - ring * 0.4f + i * step, lens.yMax - ring * 0.4f + i * step, ring, ring), c);
        }

        /// <summary>Colour of a conflict line by its risk level.</summary>
        static Color RiskColor(int r)
        {
            // Risk 0 or below is green, 1 amber, 2 orange and 3 or above red.
            switch (r)
            {
                case 2: return new Color(1.00f, 0.65f, 0.20f);   // orange
                case 1: return new Color(1.00f, 0.90f, 0.35f);   // amber
                default:
                    if (r >= 3) return new Color(1.00f, 0.35f, 0.30f);   // red
                    return new Color(0.50f, 0.90f, 0.50f);               // green
            }
        }

        /// <summary>
        /// A red bar listing other installed mods that do the same jobs as this one. The list is
        /// written to the log once per session; clicking the bar opens or closes the details.
        /// </summary>
        void ConflictChip()
        {
            var hits = Mods.ActiveClashes();
            // With no clashes nothing is drawn at all, not even the trailing space.
            if (hits == null || hits.Count == 0) return;
            // The warnings go to the log only the first time clashes are seen while this flag
            // stays false.
            if (!_conflictLogged)
            {
                _conflictLogged = true;
                foreach (var h in hits)
                    Plugin.Log.LogWarning("[CONFLICT] " + h.Mod + " (" + Mods.RiskLabel(h.Risk) + ") overlaps with Lobby Warden: " + h.Ours);
            }
            Color c = new Color(0.78f, 0.16f, 0.16f, 1f);
            Rect box = GUILayoutUtility.GetRect(10f, 30f, GUILayout.ExpandWidth(true));
            RFill(box, c, 9);
            GUIStyle ls = new GUIStyle(_lbl) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            ls.normal.textColor = Color.white;
            GUI.Label(box, "Mod conflicts found (" + hits.Count + ") " + (_conflictOpen ? "-" : "+"), ls);
            // An invisible button covering the bar flips the open state on each click; the +/- in
            // the text follows on the next pass.
            if (GUI.Button(box, GUIContent.none, GUIStyle.none)) _conflictOpen = !_conflictOpen;
            if (_conflictOpen)
            {
                GUIStyle line = new GUIStyle(_lbl) { fontSize = 12, wordWrap = true, fontStyle = FontStyle.Bold };
                GUILayout.Space(3f);
                foreach (var h in hits)
                {
                    // One style is shared by every line and its colour is reset before each mod's
                    // label is drawn.
                    line.normal.textColor = RiskColor(h.Risk);
                    GUILayout.Label(h.Mod + "  -  " + Mods.RiskLabel(h.Risk), line);
                    if (!string.IsNullOrEmpty(h.Does))
                        GUILayout.Label("Does: " + h.Does, _hint);
                    if (!string.IsNullOrEmpty(h.Ours))
                        GUILayout.Label("Same job in Lobby Warden: " + h.Ours + (string.IsNullOrEmpty(h.Where) ? "" : " (" + h.Where + ")"), _hint);
                    GUILayout.Space(3f);
                }
                GUILayout.Label("These can cause bugs or glitches. Advice: turn them off.", _hint);
            }
            GUILayout.Space(6f);
        }
    }
}
