/*
 * Draws the Home and Players tabs of the host panel with Unity's immediate-mode GUI, so both
 * methods run on every GUI pass and rebuild all widgets each time. Switch helpers return the
 * current value, and the code compares it with the stored state to spot a click before applying
 * anything. Player moves go through the shared _tp object, whose Busy flag greys out every
 * teleport button while a move is running. The Players tab picks one of three sub-pages through
 * _playersSub; the truck and flags pages return early. The People page uses the tick-based target
 * scope, the upgrade selection fields and a level list that loads lazily.
 */
using System;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>Host panel.</summary>
    internal partial class HostMenu : MonoBehaviour
    {
        // ===== Home tab =====
        private void DrawHome()
        {
            // Read once per pass and may be null; the Heal and truck buttons check it before use.
            PlayerAvatar me = Game.Me();

            // The conflict chip is drawn only when this client is the host.
            if (Game.IsHost()) ConflictChip();

            // Cols gets one lambda per column; the Run, charger and World cards after it span the
            // full width below both columns.
            Cols(() =>
            {
                Card("You", () => // column 1
                {
                    // The switch result is written back on every pass, so GodMe always matches
                    // what the switch shows.
                    Actions.GodMe = SwVar("God mode", "Nothing hurts you and you stay alive.", Actions.GodMe);

                    bool stamina = SwVar("Endless stamina", "Your stamina bar never empties.", Powers.InfStamina);
                    // Assigned only when the value changed, so the property is written on a click
                    // and not on every repaint.
                    if (stamina != Powers.InfStamina) Powers.InfStamina = stamina;

                    bool ignore = SwVar("Enemies ignore me", "Monsters don't see or chase you.", Powers.NoAggro);
                    // The message depends on two things: whether SetNoAggro reported success, and
                    // which way the switch was turned.
                    if (ignore != Powers.NoAggro)
                        Say(Powers.SetNoAggro(ignore)
                            ? (ignore ? "Monsters ignore you now" : "Monsters notice you again")
                            : "Could not change it - see the log");

                    // The game keeps its own switch for this; reuse it.
                    bool noTumble = SwVar("No tumbling", "Nothing can make you tumble.",
                        Game.Get<bool>(PlayerController.instance, "DebugNoTumble", false));
                    // The game field is read again after the switch is drawn; the two values
                    // differ only on the pass where the user clicked it.
                    if (noTumble != Game.Get<bool>(PlayerController.instance, "DebugNoTumble", false))
                    {
                        Game.Set(PlayerController.instance, "DebugNoTumble", noTumble);
                        // The mod's own flag is set next to the game field so both stay in step.
                        Powers.NoTumble = noTumble;
                    }

                    GUILayout.BeginHorizontal();
                    // The && stops early, so a null local avatar shows "Failed" without calling
                    // Heal.
                    if (Button("Heal", Kind.Good)) Say(me != null && Actions.Heal(me) ? "Healed" : "Failed");
                    if (Button("Go to the truck", Kind.Info))
                        Say(me != null && Actions.ToTruck(me, 0) ? "Moved to the truck" : "Failed: " + Game.LastError);
                    GUILayout.EndHorizontal();
                });
            },
            () => // column 2
            {
                Card("Everyone", () =>
                {
                    GUILayout.BeginHorizontal();
                    // ForAll gets the action as a method group plus the word it uses in its result
                    // message.
                    if (Button("Heal the whole team", Kind.Good)) ForAll(Actions.Heal, "Healed");
                    if (Button("Revive the whole team", Kind.Good)) ForAll(Actions.Revive, "Revived");
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    // GUI.enabled greys out the move buttons while a teleport is running, and it
                    // is turned back on right after them so later widgets stay usable.
                    GUI.enabled = !_tp.Busy;
                    // The first argument picks the destination, as the labels show: 0 to the
                    // caller, 1 to the truck, 2 to extraction with SelectedEx(). A null last
                    // argument means no ticked subset.
                    if (Button("Call everyone to me", Kind.Info)) _tp.MovePlayers(0, null, null);
                    if (Button("The whole team to the truck", Kind.Info)) _tp.MovePlayers(1, null, null);
                    GUI.enabled = true;
                    GUILayout.EndHorizontal();
                    // KillMonsters returns how many it killed, and that number goes straight into
                    // the message.
                    if (Button("Wipe out all monsters", Kind.Bad)) Say("Killed " + Actions.KillMonsters() + " monster(s)");
                    GUILayout.BeginHorizontal();
                    GUI.enabled = !_tp.Busy;
                    if (Button("Everyone to extraction", Kind.Info))
                        _tp.MovePlayers(2, SelectedEx(), null);
                    // Turned back on before the monster button, so that button stays clickable
                    // during a teleport.
                    GUI.enabled = true;
                    if (Button("Bring monsters to me", Kind.Warn))
                        Say("Brought " + Actions.BringMonstersToMe() + " monster(s) to you");
                    GUILayout.EndHorizontal();
                });
            });
            Card("Run", () =>
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Cash $K", _lbl, GUILayout.Width(80));
                // _cashText keeps the typed text between passes; TextField returns the edited
                // string.
                _cashText = GUILayout.TextField(_cashText, _field, GUILayout.Width(110));
                // A parse failure and a false return from SetCash both end in "Enter a number".
                if (Button("Set cash", Kind.Accent, GUILayout.Width(100)))
                    Say(int.TryParse(_cashText, out int cv) && Extras.SetCash(cv)
                        ? "Cash set to $" + cv + "K" : "Enter a number");
                TipLast("Can only be set in the truck or in the shop.");
                // Step buttons: positive steps get a "+" in front and negative ones already carry
                // a minus, giving "-10K", "+10K" and "+100K".
                foreach (int d in new[] { -10, 10, 100 })
                {
                    if (Button((d > 0 ? "+" : "") + d + "K", Kind.Accent, GUILayout.Width(80)))
                    {
                        // If the text does not parse, cur stays 0. The sum is clamped at zero, so
                        // "5" with -10 becomes 0, and the box is rewritten before SetCash runs.
                        int.TryParse(_cashText, out int cur);
                        cur = Mathf.Max(0, cur + d);
                        _cashText = cur.ToString();
                        Say(Extras.SetCash(cur) ? "Cash set to $" + cur + "K" : "Cash not set");
                    }
                }
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                GUILayout.Label("Level", _lbl, GUILayout.Width(80));
                _levelText = GUILayout.TextField(_levelText, _field, GUILayout.Width(110));
                if (Button("Set level", Kind.Accent, GUILayout.Width(100)))
                {
                    // TargetLevel is saved to config only when the text parses and SetLevel
                    // succeeds.
                    if (int.TryParse(_levelText, out int lv) && Extras.SetLevel(lv))
                    {
                        Cfg.TargetLevel.Value = lv;
                        Say("Sent everyone to the shop for level " + lv);
                    }
                    else Say("Enter a number");
                }
                TipLast("Can only be set in the truck or in the shop.");
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if (Button("Open the following extraction point", Kind.Info))
                {
                    // Round.Open reports failure through its out message, which is shown after the
                    // colon.
                    Say(Round.Open(null, out string msg) ? "Opened an extraction point" : "Could not open it: " + msg);
                }
                if (Button("Finish this extraction (no money)", Kind.Warn))
                    StartCoroutine(Round.Complete(SelectedEx(), m => Say(m)));
                GUILayout.EndHorizontal();
            });
            Card("Charger and batteries", () =>
            {
                Sw(Rules.ChargeInfinite, "Charger never empties",
                    "The charging station never runs empty.");
                Sw(Rules.ItemsNeverEmpty, "Weapons and drones never run empty",
                    "Every item with a battery stays full, for every player.");
                Sw(Rules.ChargeHeal, "Heals players",
                    "Standing near the charging station heals you, by the host (also for players without the mod).");
                // Heal rate ranges from 1 to 100, and the radius from 0.5 to 15 metres, shown with
                // one decimal.
                SlideCfg(Cfg.ChargeHealRate, "Health per second", 1, 100);
                SlideCfg(Cfg.ChargeHealRadius, "Range (m)", 0.5f, 15f, "0.0");
            });
            Card("World", () =>
            {
                Cols(
                    () => // -- left ------------------------------------------
                    {
                        Sw(Rules.UnbValuables, "Loot stays intact", "Falls and throws leave them undamaged.");
                        Sw(Rules.AutoRevive, "Auto-revive", "Dead players come back by themselves.");
                    },
                    () => // -- right -----------------------------------------
                    {
                        Sw(Rules.SharedUpgrades, "Team upgrades", "Every upgrade goes to everybody.");
                        Sw(Rules.CartStorage, "Cart bank", "Cart loot is banked as extraction cash.");
                    });
            });
        }

        // ===== Players tab =====
        private void DrawPlayers()
        {
            GUILayout.BeginHorizontal();
            // Each index here is the value stored in _playersSub: 0 People, 1 Truck & extraction,
            // 2 Cheat flags.
            string[] subs = { "People", "Truck & extraction", "Cheat flags" };
            for (int i = 0; i < subs.Length; i++)
                if (Chip(subs[i], _playersSub == i, GUILayout.Width(170)))
                    _playersSub = i;
            GUILayout.FlexibleSpace();
            if (Button(_modPanelOpen ? "Close standalone Players panel" : "Open standalone Players panel", Kind.Info, GUILayout.Width(260)))
                ToggleModPanel();
            TipLast("A separate, smaller window (players / banned players / history / settings) you can keep " +
                "open with its own hotkey, without the whole Lobby Warden menu in the way. Set its hotkey under Settings.");
            GUILayout.EndHorizontal();
            // The Late join card appears only to the host and only on the People sub-page.
            if (Game.IsHost() && _playersSub == 0)
            {
                Card("Late join", () =>
                {
                    Sw(LateSync.AutoItems, "Sync items for new players", "Sends what others carry in their slots.");
                    Sw(LateSync.AutoMap, "Sync map for new players", "Shares explored rooms (they need Lobby Warden).");
                    GUILayout.BeginHorizontal();
                    if (Button("Sync map now", Kind.Info))
                        Say(LateSync.SyncMap() + " explored room(s) shared");
                    TipLast("Shares which rooms you explored with everyone who has Lobby Warden.");
                    GUILayout.EndHorizontal();
                    Hint("Sync items per player: use the 'Sync items' button in that player's row.");
                });
            }

            // ----- Truck & extraction (host + everybody) ---------------------
            if (_playersSub == 1)
            {
                // Returning here keeps the People content from being drawn under the teleport
                // page.
                DrawTeleportPage();
                return;
            }

            // ----- Cheat flags (host) ----------------------------------------
            if (_playersSub == 2)
            {
                DrawFlags();
                return;
            }

            // ----- People (host + everybody) ---------------------------------
            if (Game.IsHost())
            {
                // The level list loads lazily. While it is empty, at most one load runs every 3
                // seconds. A failure is swallowed and the list stays empty, so a failed try at
                // time 10 is retried at time 13.
                if (_levels.Count == 0 && Time.unscaledTime > _levelsTryAt)
                {
                    _levelsTryAt = Time.unscaledTime + 3f; // retry, do not hammer
                    try { _levels = Game.Levels(); } catch { }
                }
                Card("Go to a level", LevelCardBody);
            }

            Card("Who should the buttons apply to?", () =>
            {
                ScopeBar();
                Hint("Tick the circle in front of a player below. " +
                     "'Only ticked' makes the switches and buttons on this page and on the Upgrades page work on just those players.");
            });

            // Who() describes the current scope and is used in the card titles.
            Card("Actions for " + Who(), () =>
            {
                GUILayout.BeginHorizontal();
                GUI.enabled = !_tp.Busy;
                // OnlyTicked() narrows the move to the ticked players, unlike the Home tab
                // buttons, which pass null.
                if (Button("Bring to me", Kind.Info)) _tp.MovePlayers(0, null, OnlyTicked());
                if (Button("Send to truck", Kind.Info)) _tp.MovePlayers(1, null, OnlyTicked());
                if (Button("Send to extraction", Kind.Info)) _tp.MovePlayers(2, SelectedEx(), OnlyTicked());
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if (Button("Heal", Kind.Good))
                    ForTargets(Actions.Heal, "Healed");
                if (Button("Revive", Kind.Good))
                    ForTargets(Actions.Revive, "Revived");
                if (Button("Kill", Kind.Bad))
                    ForTargets(Actions.Kill, "Killed");
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                GUILayout.Label("Revive at", _lbl, GUILayout.Width(80));
                // _reviveAt holds the index of the chosen spot in this array, 0 to 3.
                string[] spots = { "In place", "Truck", "Extraction", "Me" };
                for (int i = 0; i < spots.Length; i++)
                    if (Chip(spots[i], _reviveAt == i, GUILayout.Width(100))) _reviveAt = i;
                if (Button("Revive " + Who() + " there", Kind.Good, GUILayout.Width(210))) ReviveAllAt();
                GUILayout.EndHorizontal();
            });

            Card("Upgrade to give to " + Who(), () =>
            {
                GUILayout.BeginHorizontal();
                // Turning multi-select off clears the selection, so it starts empty when turned
                // back on.
                if (Chip(_upgMulti ? "Selecting several" : "Select several", _upgMulti, GUILayout.Width(180)))
                {
                    _upgMulti = !_upgMulti;
                    if (!_upgMulti) _upgSel.Clear();
                }
                if (_upgMulti)
                {
                    GUILayout.Label(_upgSel.Count + " selected", _h2, GUILayout.Width(110));
                    if (Button("Select all", Kind.Info, GUILayout.Width(110)))
                    {
                        _upgSel.Clear();
                        // The selection is cleared first, so afterwards it holds exactly the names
                        // in UpgradeNames.
                        foreach (string nm in Extras.UpgradeNames) _upgSel.Add(nm);
                    }
                    if (Button("Clear", Kind.Normal, GUILayout.Width(80))) _upgSel.Clear();
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                UpgradePicker(false);

                GUILayout.BeginHorizontal();
                if (_upgMulti)
                {
                    // Give and Take away are greyed out while nothing is selected; GUI.enabled is
                    // restored after them.
                    GUI.enabled = _upgSel.Count > 0;
                    if (Button("Give the " + _upgSel.Count + " selected", Kind.Good))
                        ForTargets(p =>
                        {
                            // ToList takes a copy of the selection before looping. The lambda
                            // returns true whatever each Upgrade call returns, so every target
                            // counts as upgraded.
                            foreach (string nm in _upgSel.ToList()) Extras.Upgrade(p, nm, _upgAmount);
                            return true;
                        }, "Upgraded");
                    if (Button("Take the " + _upgSel.Count + " selected away", Kind.Warn))
                        ForTargets(p =>
                        {
                            // The same amount, negated, takes each selected upgrade away.
                            foreach (string nm in _upgSel.ToList()) Extras.Upgrade(p, nm, -_upgAmount);
                            return true;
                        }, "Downgraded");
                    GUI.enabled = true;
                }
                else
                {
                    if (Button("Give", Kind.Good))
                        ForTargets(p => Extras.Upgrade(p, Extras.UpgradeNames[_upgIdx], _upgAmount), "Upgraded");
                    if (Button("Take away", Kind.Warn))
                        ForTargets(p => Extras.Upgrade(p, Extras.UpgradeNames[_upgIdx], -_upgAmount), "Downgraded");
                }
                if (Button("Clear all their upgrades", Kind.Bad))
                    ForTargets(p =>
                    {
                        Extras.ClearUpgrades(p);
                        return true;
                    }, "Cleared");
                GUILayout.EndHorizontal();
            });
            var me = Game.Me();
            // The count skips null entries and the local player, the same filter the loop below
            // uses.
            int count = _players.Count(p => p != null && !Game.IsLocal(p));
            // Your own options are on the Me tab; this page only lists the other players.
            Card("Players (" + count + ")", () => Hint(
                "One block per player (your own options are on the Me tab, not here). " +
                "Behind a name that shows 'Lobby Warden', tick 'Allow Lobby Warden' to let that player " +
                "teleport themselves (truck, extraction, players). Finer permissions " +
                "(items, other players, extraction, or full access) then appear below their name. " +
                "Everything is off for everybody until you switch it on."));
            foreach (var p in _players)
            {
                if (p == null || Game.IsLocal(p)) continue; // own options live on the Me tab
                PlayerRow(p, me);
            }
            // The ban list card is drawn only when at least one ban exists.
            if (Moderation.Bans.Count > 0)
                Card("Banned players (" + Moderation.Bans.Count + ")", DrawBanList);
        }

        /// <summary>
        /// Keeps n-1 characters and adds ".", so the result is n long: "Alexander" with n = 6 gives
        /// "Alexa.". Null, empty and short strings come back unchanged.
        /// </summary>
        private static string Trunc(string t, int n) => !string.IsNullOrEmpty(t) && t.Length > n ? t.Substring(0, n - 1) + "." : t;
    }
}
