/*
 * Draws five pages of a Unity IMGUI host menu: round controls, next-map and level selection, the
 * monster list, the lobby rules and the player's own panel. Each Draw method runs on every GUI
 * pass. It builds its content from the Card, Button, Chip, Sw, SwVar and SlideCfg helpers, and an
 * action fires in the same pass in which its button reports a click, with results shown through
 * Say. Level changes from the level list go through a two-step confirmation held in _pendingLevel:
 * a click stores an entry, and later passes of LevelCardBody show Yes/Cancel instead of the list.
 * Several teleport buttons share _tp, and its Busy flag greys out the buttons that would start
 * another one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
namespace LobbyWarden
{
    internal partial class HostMenu : MonoBehaviour
    {
        void DrawRoundPage()
        {
            // The card body is rebuilt on every GUI pass, so each BeginHorizontal here needs its
            // EndHorizontal in the same pass or the layout breaks.
            Card("Round", delegate
            {
                GUILayout.BeginHorizontal();
                // NextLevel only returns success or failure, so the failure text points the user
                // to the log instead of a reason.
                if (Button("Launch to the next level", Kind.Info))
                    Say(Extras.NextLevel() ? "Going to the next level..." : "That did not work (details in the log)");
                if (Button("Save run", Kind.Good)) Say(Round.SaveRun());
                if (Button("Back to lobby", Kind.Bad))
                {
                    // The lobby is taken as the first level entry whose Group is "Other". If none
                    // exists or GoToLevel returns false, only "Failed" is shown. Unlike the level
                    // list, this change happens at once without the confirmation step.
                    var lobby = Game.Levels().FirstOrDefault(x => x.Group == "Other");
                    Say(lobby != null && Game.GoToLevel(lobby.Level)
                        ? "Going to the lobby..." : "Failed");
                }
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                if (Button("Wipe out all monsters", Kind.Bad))
                    Say("Killed " + Actions.KillMonsters() + " monster(s)");
                if (Button("Bring monsters to me", Kind.Warn))
                    Say("Brought " + Actions.BringMonstersToMe() + " monster(s) to you");
                if (Button("Smash every door", Kind.Bad))
                    StartCoroutine(Round.DestroyDoorsRoutine(m => Say(m)));
                // While _tp is busy the button is greyed out. GUI.enabled is set back to true
                // right after, or every later control in the pass would also be disabled.
                GUI.enabled = !_tp.Busy;
                if (Button("Pull every item to me", Kind.Info))
                    _tp.BringCategories(Extras.Groups.Where(g => g != "Carts"));
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                // Drawn inside the same card after both button rows are closed, so it starts on
                // its own line.
                LobbyControls();
            });
        }

        void DrawMapPage()
        {
            Card("Next map", delegate
            {
                Hint("Choose the map the NEXT level will use. 'Random' leaves the game's own choice.");
                GUILayout.BeginHorizontal();
                // "Random" counts as selected when NextMap is null or empty, and clicking it
                // stores an empty string. Map picks are stored as the map's Label string, so a
                // chip is lit when its label matches exactly.
                if (Chip("Random", string.IsNullOrEmpty(Round.NextMap), GUILayout.Width(110)))
                    Round.NextMap = "";
                foreach (var m in Round.Maps())
                    if (Chip(m.Label, Round.NextMap == m.Label, GUILayout.Width(150)))
                        Round.NextMap = m.Label;
                GUILayout.EndHorizontal();
                // SwVar returns the switch's new state, which is written back to Round.NextOnly
                // every pass; Sw binds a config entry directly.
                Round.NextOnly = SwVar("Only for the coming level", "Forget the choice after one level.", Round.NextOnly);
                Sw(Cfg.MapPickSticky, "Keep the pick for every level", "Off by default: a permanent pick keeps the run on that map.");
                GUILayout.BeginHorizontal();
                // SwapMapNow returns its own status text, which is shown as-is.
                if (Button("Change map now", Kind.Warn))
                    Say(Round.SwapMapNow());
                if (Button("Launch to the next level", Kind.Info))
                    Say(Extras.NextLevel() ? "Going to the next level..." : "That did not work (details in the log)");
                GUILayout.EndHorizontal();
            });
            // The body is a named method rather than a delegate because it returns early while a
            // level is pending.
            Card("Go to a level", LevelCardBody);
        }

        void LevelCardBody()
        {
            // While a level waits for confirmation, only the prompt is drawn and the method
            // returns. The truck buttons and the level list stay hidden until the user confirms or
            // cancels.
            if (_pendingLevel != null)
            {
                GUILayout.Label("Go to \"" + _pendingLevel.Label + "\" now?", _h2);
                GUILayout.BeginHorizontal();
                if (Button("Yes, go", Kind.Good, GUILayout.Height(34)))
                {
                    // The entry is copied and _pendingLevel cleared before GoToLevel, so the
                    // prompt closes whether the change succeeds or fails.
                    Game.LevelEntry entry = _pendingLevel;
                    _pendingLevel = null;
                    Say(Game.GoToLevel(entry.Level) ? "Loading " + entry.Label + "..." : "Level change failed - see the BepInEx log");
                    if (_open) Toggle();          // let the player see the level appear
                }
                if (Button("Cancel", Kind.Normal, GUILayout.Height(34))) _pendingLevel = null;
                GUILayout.EndHorizontal();
                return;
            }
            // me is null outside a game. The truck button checks it and then reports
            // Game.LastError on failure.
            PlayerAvatar me = Game.Me();
            GUILayout.BeginHorizontal();
            GUI.enabled = !_tp.Busy;
            if (Button("Me to the truck", Kind.Info))
                Say(me != null && Actions.ToTruck(me) ? "Moved to the truck" : "Failed: " + Game.LastError);
            if (Button("The whole team to the truck", Kind.Info))
                _tp.MovePlayers(1, null, null);
            GUI.enabled = true;
            // Current level: the scene we are in right now. A level is not always a map - you can be
            // in a shop, in the truck, or in the arena. Reloading puts you back where you are now.
            if (Button("Reload this scene", Kind.Warn))
            {
                // The current level is wrapped in a LevelEntry with an empty Group. Reloading then
                // goes through the same Yes/Cancel prompt as any other level.
                Level cur = RunManager.instance != null ? RunManager.instance.levelCurrent : null;
                if (cur != null)
                    _pendingLevel = new Game.LevelEntry { Level = cur, Label = "this scene again (reload)", Group = "" };
                else
                    Say("No scene to reload.");
            }
            if (Button("Random shop", Kind.Accent))
            {
                // The level list is fetched here only when it is still empty. If it stays empty,
                // the shop filter finds nothing and the message is shown instead.
                if (_levels.Count == 0) _levels = Game.Levels();
                List<Game.LevelEntry> shops = _levels.Where(x => x.Group == "Shops").ToList();
                if (shops.Count > 0)
                    _pendingLevel = shops[UnityEngine.Random.Range(0, shops.Count)];
                else
                    Say("No shops found (join a game first).");
            }
            GUILayout.EndHorizontal();
            Hint("The truck buttons stay in this level. Reload loads the scene you are in again - in a map, a shop, the truck or the arena. Each level change asks once before it happens.");

            // A header is written each time Group differs from the previous entry's. Entries of
            // one group that are not next to each other would therefore get a second header.
            string prevGroup = null;
            int rowFill = 0;
            bool rowOpen = false;
            // Worked example: a 1000-pixel window gives (1000 - 260) / 170 = 4.35, floored to 4
            // buttons per row. A 500-pixel window gives 1.41, floored to 1, then raised to the
            // minimum of 2.
            int buttonsPerRow = Mathf.Max(2, Mathf.FloorToInt((_rect.width - 260) / 170));
            foreach (Game.LevelEntry entry in _levels)
            {
                if (entry.Group != prevGroup)
                {
                    // The open row is closed before a new header, so the header label sits on its
                    // own line and the group starts a fresh row.
                    if (rowOpen) { GUILayout.EndHorizontal(); rowOpen = false; }
                    prevGroup = entry.Group;
                    rowFill = 0;
                    GUILayout.Label(prevGroup, _h2);
                }
                if (!rowOpen) { GUILayout.BeginHorizontal(); rowOpen = true; }
                if (Button(entry.Label, Kind.Normal, GUILayout.Width(160)))
                    _pendingLevel = entry;
                // Once the row holds buttonsPerRow buttons it is closed, and the next entry opens
                // a new one.
                if (++rowFill >= buttonsPerRow) { GUILayout.EndHorizontal(); rowOpen = false; rowFill = 0; }
            }
            // Closes a half-filled last row so Begin/End pairs stay balanced when the loop ends.
            if (rowOpen) GUILayout.EndHorizontal();
            if (_levels.Count == 0) Hint("No levels found (join a game first).");
        }

        /// <summary>
        /// Spawns the chosen entries one after another. yield return on StartCoroutine waits for
        /// each SpawnRoutine to finish before the next starts. Each entry uses SpawnCount as read
        /// when its routine starts, and an empty list ends at once.
        /// </summary>
        IEnumerator SpawnMany(List<Spawner.Entry> chosen)
        {
            foreach (Spawner.Entry entry in chosen)
                yield return StartCoroutine(Spawner.SpawnRoutine(entry, Cfg.SpawnCount.Value, m => Say(m)));
        }

        void DrawMonstersPage()
        {
            Card("Monster director", delegate
            {
                GUILayout.BeginHorizontal();
                if (Button("Refresh director timers", Kind.Warn))
                {
                    Round.ResetDirector();
                    Say("Director timers refreshed");
                }
                if (Button("Wipe out all monsters", Kind.Bad))
                    Say("Killed " + Actions.KillMonsters() + " monster(s)");
                GUILayout.EndHorizontal();
                // The respawn multiplier is limited to 1–10 and shown with one decimal.
                SlideCfg(Rules.RespawnSpeed, "Respawn speed (x)", 1f, 10f, "0.0");
            });
            // The active list is fetched once per pass outside the card, so the card title shows
            // its count and the body reuses the same list.
            var active = Actions.ActiveMonsters();
            Card("Monsters in the level (" + active.Count + ")", delegate
            {
                PlayerAvatar me = Game.Me();
                int shown = 0;
                // Sleeping monsters are counted as all monsters minus active ones. For example, 12
                // known and 9 active gives a hint about 3 asleep.
                int asleep = Actions.Monsters().Count - active.Count;
                if (asleep > 0)
                    Hint(asleep + " more are asleep (not in the level right now) and are not listed.");
                foreach (var m in active)
                {
                    // The post-increment lets rows for counts 0 to 39 be drawn, so at most 40
                    // monsters are listed. The 41st adds the hint and stops the loop.
                    if (shown++ >= 40) { Hint("...and more."); break; }
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(Bestiary.Title(m.name), _lbl, GUILayout.Width(240));
                    string info = Bestiary.Describe(m.name);
                    // The tooltip is attached to the name label just drawn, and only when Bestiary
                    // has a non-empty description.
                    if (info.Length > 0) TipLast(info);
                    if (Button("Kill", Kind.Bad, GUILayout.Width(80)))
                        Say(Actions.KillMonster(m) ? "Killed it" : "Failed");
                    if (Button("Bring", Kind.Info, GUILayout.Width(80)))
                        Say(me != null && Actions.BringMonster(m, me.transform.position + me.transform.forward * 3f) ? "Brought it" : "Failed");
                    if (Button("Despawn", Kind.Warn, GUILayout.Width(100)))
                        Say(Actions.DespawnMonster(m) ? "Despawned it" : "Failed");
                    if (Button("Remove", Kind.Bad, GUILayout.Width(90)))
                        Say(Actions.RemoveMonster(m) ? "Removed it" : "Failed");
                    GUILayout.EndHorizontal();
                }
                if (shown == 0) Hint("No monsters right now.");
            });
        }

        void DrawRules()
        {
            Hint("Every rule starts switched off. Rules apply to everybody in the lobby (players without the mod too) while you are the host.");
            // The first delegate holds the Loot, Team Upgrades and Weapons cards and the second
            // the Players, God mode and Performance cards.
            Cols(delegate
            {
                Card("Loot", delegate
                {
                    Sw(Rules.UnbOrbs, "Orbs stay whole", "Enemy orbs stay in one piece.");
                    Sw(Rules.UnbValuables, "Loot never breaks", "Loot stays in one piece.");
                    Sw(Rules.CartStorage, "Cart bank", "Carts swallow valuables and bank their value.");
                });
                Card("Team Upgrades", delegate
                {
                    Sw(Rules.SharedUpgrades, "Team upgrades", "Everybody gets every upgrade that is used.");
                    Sw(Rules.UpgradesOnMap, "Upgrades lying around", "Hide a few upgrade pickups in every level.");
                    if (Button("Scatter a few now", Kind.Info))
                        Say("Scattered " + Spawner.ScatterUpgrades(Rules.UpgradesPerLevel.Value) + " upgrade(s)");
                    Sw(Cfg.UpgradeCapsEnabled, "Upgrade limits", "Per-upgrade ceilings (set them on the Team upgrades tab).");
                });
                Card("Weapons", delegate
                {
                    Sw(Rules.GrenadeChain, "Grenades set each other off", "A blast sets off grenades close to it.");
                    SlideCfg(Cfg.GrenadeChainRadius, "Reach (m)", 1f, 30f, "0.0");
                    // The chain limit uses the integer slider, so no number format is passed.
                    SlideCfg(Cfg.GrenadeChainMax, "Most grenades per chain", 1, 100);
                    Sw(Rules.BoomstickOneShot, "Boomstick kills in one hit", "The boomstick (shotgun) kills any monster in one shot.");
                    Sw(Rules.BoomstickNoBattery, "Boomstick never drains", "It never runs out.");
                    if (Button("Spawn boomstick", Kind.Warn))
                        Say(Spawner.SpawnItemNamed(Cfg.GunItemName.Value)
                            ? "Spawned a " + Cfg.GunItemName.Value : "No such item (only inside a level)");
                });
            }, delegate
            {
                Card("Players", delegate
                {
                    Sw(Rules.AutoRevive, "Auto-revive", "Dead players are brought back by the host.");
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("Revive at", _lbl, GUILayout.Width(100));
                    // The revive place is one of four fixed strings stored in config. A stored
                    // value matching none of them leaves every chip unlit.
                    foreach (string w in new[] { "InPlace", "Truck", "Extraction", "Me" })
                        if (Chip(w, Cfg.AutoReviveWhere.Value == w, GUILayout.Width(90)))
                            Cfg.AutoReviveWhere.Value = w;
                    GUILayout.EndHorizontal();
                    SlideCfg(Cfg.AutoReviveDelay, "After (seconds)", 1f, 60f, "0");
                    Sw(Cfg.CartReturnLeaver, "Leaver loot goes to the truck", "Dropped at the truck instead");
                    TipLast("A player who disconnects while carrying items would otherwise take them out of play until the level is over. Here the items are set down at the truck for anyone to take. Not in the shop.");
                    Sw(Rules.Anticheat, "Anticheat", "Flags a player by the real mod that trips it (see Players > Cheat flags) - not by guessing from their speed any more.");
                    Sw(Cfg.AntiCheatNotify, "Message on flag", "Shows the flag in the status bar.");
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("Flag words", _lbl, GUILayout.Width(100));
                    // The text field writes back every pass, so the config value changes with each
                    // keystroke.
                    Rules.FlagWords.Value = GUILayout.TextField(Rules.FlagWords.Value, _field, GUILayout.ExpandWidth(true));
                    GUILayout.EndHorizontal();
                    Sw(Rules.ShareModList, "Share my mod list", "Other Lobby Warden users see the names of your mods. Off: they only see that you run Lobby Warden.");
                });
                Card("God mode and punishments", delegate
                {
                    Sw(Cfg.GodFullHealth, "God mode keeps full health", "Handled by the host, so players without the mod are covered too.");
                    Sw(Cfg.GodAutoRevive, "God mode auto-revives", "Puts a god-mode player straight back up.");
                    SlideCfg(Cfg.PunishInterval, "Kill / revive step (s)", 0.5f, 30f, "0.0");
                });
                Card("Performance", delegate
                {
                    Sw(Rules.PhysicsTuning, "Physics settings", "Cheaper physics for levels full of loot.");
                    SlideCfg(Cfg.PhysSleepThreshold, "Sleep threshold", 0.005f, 0.3f, "0.000");
                    SlideCfg(Cfg.PhysMaxDeltaTime, "Max physics catch-up", 0.05f, 0.333f, "0.000");
                    SlideCfg(Cfg.PhysSolverIterations, "Solver iterations", 1, 12);
                    SlideCfg(Cfg.PhysSolverVelocityIterations, "Velocity iterations", 1, 8);
                    SlideCfg(Cfg.PhysTickRate, "Physics updates per second", 20f, 60f, "0");
                    Sw(Rules.SleepDistant, "Freeze far-away loot", "Loot far from every player is put to sleep.");
                    SlideCfg(Cfg.PhysSleepDistance, "Sleep distance (m)", 8f, 120f, "0");
                    // The key name is read from config each pass, so a changed binding shows up in
                    // the tooltip at once.
                    Sw(Rules.PerfOverlay, "Performance overlay", "Fps box on the left of the screen (also on " + Cfg.PerfOverlayKey.Value + ").");
                    SlideCfg(Cfg.PerfOverlaySize, "Overlay size", 0.7f, 3f, "0.0");
                });
            });
            Card("Teleport speed", delegate
            {
                Hint("Mass teleports run in small steps so the game stays smooth. Lower the numbers if you ever see a hitch.");
                // These two values come from the plugin's own config and set the step size and
                // pause used for mass teleports.
                SlideCfg(Plugin.ItemsPerBatch, "Items per step", 1, 100);
                SlideCfg(Plugin.BatchDelay, "Pause between steps (s)", 0.02f, 2f, "0.00");
                SlideCfg(Cfg.SpawnListMax, "Longest spawn list", 50, 3000);
                Sw(Cfg.TeleportAutoStand, "Teleported players stand up again", "The game moves players by knocking them over for a moment. This lets them get up by themselves.");
                Sw(Cfg.TeleportLog, "Log every teleport result", "Writes to the log whether the player really arrived.");
            });
        }

        void DrawMe()
        {
            // me is read once and shared by every card delegate in this pass. Buttons that need it
            // check for null themselves.
            PlayerAvatar me = Game.Me();
            Card("About me", delegate
            {
                if (me == null) { Hint("Not in a game right now."); return; }
                int hp = 0, max = 0;
                // Health values are read by field name with a default of 0. Any exception is
                // swallowed, so a failed read shows "Health 0 / 0" instead of breaking the page.
                try { if (me.playerHealth != null) {
                    hp = Game.Get<int>(me.playerHealth, "health", 0);
                    max = Game.Get<int>(me.playerHealth, "maxHealth", 0); } }
                catch { }
                // have counts kinds with a level above 0 and total sums their levels. Levels 2, 0
                // and 3 give 2 kinds and 5 levels.
                int have = 0, total = 0;
                foreach (string up in Extras.UpgradeNames)
                {
                    int l = Extras.UpgradeLevel(me, up);
                    if (l > 0) { have++; total += l; }
                }
                GUILayout.Label("Upgrades owned: " + total + "   (" + have + " kinds)", NameBig());
                GUILayout.BeginHorizontal();
                GUILayout.Label(Game.NameOf(me) + (Game.IsDead(me) ? "  (down)" : ""), _h2, GUILayout.Width(260));
                GUILayout.Label("Health " + hp + " / " + max, _lbl, GUILayout.Width(170));
                GUILayout.Label("Upgrades: " + total + " levels in " + have + " kinds", _lbl);
                GUILayout.EndHorizontal();
                int col = 0;
                GUILayout.BeginHorizontal();
                foreach (string up in Extras.UpgradeNames)
                {
                    int l = Extras.UpgradeLevel(me, up);
                    if (l <= 0) continue;
                    // A new bold style is made per shown upgrade so each one can carry its own
                    // colour.
                    var st = new GUIStyle(_lbl) { fontStyle = FontStyle.Bold };
                    st.normal.textColor = UpgradeColour(up);
                    GUILayout.Label(Extras.Pretty(up) + " " + l, st, GUILayout.Width(150));
                    // col counts only shown upgrades, and every fifth one closes the row and opens
                    // the next. The EndHorizontal after the loop closes the last row, even when it
                    // is empty.
                    if (++col % 5 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                }
                GUILayout.EndHorizontal();
            });
            Cols(delegate
            {
                Card("Cheats", delegate
                {
                    Actions.GodMe = SwVar("God mode", "Nothing hurts you and you stay alive.", Actions.GodMe);
                    // The setter is called only when the switch actually changed, not on every
                    // pass.
                    bool inf = SwVar("Endless stamina", "Your stamina bar never empties.", Powers.InfStamina);
                    if (inf != Powers.InfStamina) Powers.InfStamina = inf;
                    bool noaggro = SwVar("Enemies ignore me", "Monsters don't see or chase you.", Powers.NoAggro);
                    // SetNoAggro reports whether the change took. The message depends on both that
                    // result and the direction of the toggle.
                    if (noaggro != Powers.NoAggro)
                        Say(Powers.SetNoAggro(noaggro)
                                ? (noaggro ? "Monsters ignore you now" : "Monsters notice you again")
                                : "Could not change it - see the log");
                    // The current state is read from the controller's DebugNoTumble field each
                    // pass. On a change the field and Powers.NoTumble are both updated, so they
                    // stay in step.
                    bool noTumble = Game.Get<bool>(PlayerController.instance, "DebugNoTumble", false);
                    bool nt = SwVar("No tumbling", "Nothing can make you tumble.", noTumble);
                    if (nt != noTumble) { Game.Set(PlayerController.instance, "DebugNoTumble", nt); Powers.NoTumble = nt; }
                    Powers.OneShot = SwVar("Every hit kills", "Any hit on a monster kills it (also on " + Cfg.OneShotKey.Value + ").", Powers.OneShot);
                    bool fly = SwVar("Fly", "Space up, Ctrl down, Shift faster (" + Rules.FlyKey.Value + ").", Powers.Fly);
                    // Fly and Noclip go through their setters only on a change. OneShot and GodMe
                    // above are plain assignments every pass.
                    if (fly != Powers.Fly) Powers.SetFly(fly);
                    bool noclip = SwVar("Noclip", "Walk through walls (" + Rules.NoclipKey.Value + ").", Powers.Noclip);
                    if (noclip != Powers.Noclip) Powers.SetNoclip(noclip);
                    SlideCfg(Cfg.FlightSpeed, "Fly speed (m/s)", 1f, 40f, "0.0");
                    if (Button("Heal me", Kind.Good))
                        Say(me != null && Actions.Heal(me) ? "Healed" : "Failed");
                });
                Card("Inventory slots", delegate
                {
                    Sw(Slots.Enabled, "More inventory slots", "Extra slots next to your three. Active from the next level.");
                    // Limited to 1–7 extra slots.
                    SlideCfg(Slots.Extra, "Extra slots", 1, 7);
                    Hint("Keys 4-9 and 0. Change them in the config (section Slots).");
                });
            }, delegate
            {
                Card("Teleport me", delegate
                {
                    GUILayout.BeginHorizontal();
                    if (me != null)
                    {
                        if (Button("To the truck", Kind.Info))
                            Say(Actions.ToTruck(me) ? "Moved to the truck" : "Failed: " + Game.LastError);
                        // SelectedEx is evaluated again for the label, the call and the message,
                        // so all three use whatever is selected at that moment.
                        if (Button("To " + ExName(SelectedEx()), Kind.Info))
                            Say(Actions.ToExtraction(me, SelectedEx()) ? "Moved to " + ExName(SelectedEx()) : "Failed: " + Game.LastError);
                    }
                    GUILayout.EndHorizontal();
                });
                Card("Cash and level", delegate
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("Cash $K", _lbl, GUILayout.Width(90));
                    _cashText = GUILayout.TextField(_cashText, _field, GUILayout.Width(120));
                    if (Button("Set cash", Kind.Accent))
                    {
                        int n;
                        // Non-numeric text and a refused SetCash both show "Enter a number". The
                        // amount is saved to config only when both succeed, and it is in thousands
                        // as the label says.
                        if (int.TryParse(_cashText, out n) && Extras.SetCash(n))
                        { Cfg.CashAmount.Value = n; Say("Cash set to $" + n + "K"); }
                        else Say("Enter a number");
                    }
                    TipLast("Can only be set in the truck or in the shop.");
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("Level", _lbl, GUILayout.Width(90));
                    _levelText = GUILayout.TextField(_levelText, _field, GUILayout.Width(120));
                    if (Button("Set level", Kind.Accent))
                    {
                        int n;
                        if (int.TryParse(_levelText, out n) && Extras.SetLevel(n))
                        { Cfg.TargetLevel.Value = n; Say("Sent everyone to the shop for level " + n); }
                        else Say("Enter a number");
                    }
                    // The tooltip is rebuilt each pass from the current text, with "N" shown while
                    // the field is empty.
                    TipLast("Can only be set in the truck or in the shop. Sends everyone to the shop, set up so the next level you leave for is level "
                            + (string.IsNullOrEmpty(_levelText) ? "N" : _levelText)
                            + " - same as really reaching it, so upgrades and items stay. It does not teleport you straight into a level while you're inside one (too risky to force) - you leave via the truck as usual.");
                    GUILayout.EndHorizontal();
                });
                Card("My upgrades", delegate
                {
                    GUILayout.BeginHorizontal();
                    // Four buttons are drawn, one for each step size.
                    foreach (int n in new[] { 1, 5, 10, 20 })
                        if (Button("All upgrades +" + n, Kind.Good))
                            Say(me != null && Extras.AllUpgrades(me, n) ? "Gave +" + n + " of every upgrade" : "Failed");
                    GUILayout.EndHorizontal();
                    // The short-circuit means the Clear button is not drawn at all when there is
                    // no player.
                    if (me != null && Button("Clear my upgrades", Kind.Bad))
                    { Extras.ClearUpgrades(me); Say("Cleared"); }
                });
                Card("Looks", delegate
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("Eyes", _lbl, GUILayout.Width(60));
                    // One chip per effect name in Cfg.EyeEffects; the lit chip is the one equal to
                    // the stored value.
                    foreach (string e in Cfg.EyeEffects)
                        if (Chip(e, Cfg.EyeEffect.Value == e))
                            Cfg.EyeEffect.Value = e;
                    GUILayout.EndHorizontal();
                    Hint("Everybody sees the eye effect. Third person, flashlight colours, spin poses and wings are not in this version yet.");
                });
            });
            Card("Hotkeys", delegate
            {
                // Each row shows and edits one key binding held in config.
                KeyRow("Fly", Rules.FlyKey);
                KeyRow("Noclip", Rules.NoclipKey);
                KeyRow("Delete what I'm looking at", Rules.DeleteKey);
                KeyRow("God mode", Cfg.GodKey);
                KeyRow("One-shot", Cfg.OneShotKey);
                KeyRow("Every upgrade for me", Cfg.MaxUpgradesKey);
                KeyRow("Performance overlay", Cfg.PerfOverlayKey);
                KeyRow("Players panel", Cfg.PlayersPanelKey);
            });
        }
    }
}
