/*
 * Draws the host's per-player control card, the teleport page and the mods/flags/voice page, all
 * as Unity immediate-mode GUI that is rebuilt on every GUI pass. Clicks act at once through
 * helpers such as Actions, Moderation, Perms and the teleport runner `_tp`, and each result is
 * reported with Say. Kick and ban confirmations span several frames, so PlayerRow keeps that state
 * in the shared fields `_modKey`, `_modBan` and `_modAskedAt`. Every Begin layout call here has a
 * matching End on all branches, which IMGUI needs for its layout to balance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace LobbyWarden
{
    internal partial class HostMenu : MonoBehaviour
    {
        /// <summary>
        /// Draws one player's card: a top line with identity, moderation, health and access, then
        /// optional scope switches, an action row, send-to-player buttons, a power toggle row and
        /// an upgrade row. `p` is the row's player and `me` is the local avatar, used only by "Go
        /// to".
        /// </summary>
        void PlayerRow(PlayerAvatar p, PlayerAvatar me)
        {
            bool isMe = Game.IsLocal(p);
            bool dead = Game.IsDead(p);
            // These are fallbacks for a player with no playerHealth. They show as 0/100 and get
            // the red colour, because 0*4 <= 100.
            int hp = 0, maxHp = 100;
            if (p.playerHealth != null)
            {
                hp = Game.Get(p.playerHealth, "health", 0);
                maxHp = Game.Get(p.playerHealth, "maxHealth", 100);
            }
            var pm = ModsFor(p);

            GUILayout.BeginVertical(_cardSt);

            // TOP LINE: who they are (+ tick box), kick/ban, their health,
            // whether they have Lobby Warden.
            GUILayout.BeginHorizontal();
            // Tick(bool) draws the checkbox and returns its new state. The selection is written
            // back only when it changed, not on every frame.
            bool wasTicked = IsTicked(p);
            bool ticked = Tick(wasTicked);
            if (ticked != wasTicked) Tick(p, ticked);

            GUILayout.Label((isMe ? "You - " : "") + Game.NameOf(p), _h2, GUILayout.Width(190));

            if (!isMe && Game.IsHost())
            {
                // `_modKey` marks which row has a question open, so at most one row shows it.
                // Opening one on another row replaces it. `_modBan` picks the ban prompt over the
                // kick prompt.
                if (_modKey == PKey(p) && _modBan)
                {
                    // Ban asks for a length rather than banning on the one
                    // click.
                    GUILayout.Label("Ban for", _h2, GUILayout.Width(58));
                    // A value of 0 stands for a permanent ban and is passed to BanPlayer as the
                    // length.
                    foreach (int days in new[] { 1, 7, 31, 0 })
                    {
                        // Builds labels such as 1 -> "1 day", 7 -> "7 days" and 0 -> "Forever",
                        // with a wider button for "Forever".
                        if (Button(days == 0 ? "Forever" : days + " day" + (days > 1 ? "s" : ""),
                                   Kind.Bad, GUILayout.Width(days == 0 ? 72 : 56)))
                        {
                            string name = Game.NameOf(p);
                            bool ok = Moderation.BanPlayer(p, days);
                            Say(ok ? name + " is banned" + (days == 0 ? " forever" : " for " + days + " day" + (days > 1 ? "s" : ""))
                                  : "Ban failed: " + Game.LastError);
                            // Clearing the key closes the prompt, so the row shows the normal
                            // Kick/Ban buttons from the next frame.
                            _modKey = null;
                        }
                    }
                    if (Button("Cancel", Kind.Normal, GUILayout.Width(66))) _modKey = null;
                }
                else if (_modKey == PKey(p))
                {
                    // Yes only arms a quarter second after the question
                    // appears, so the click that opened it can't also confirm
                    // it. No is not delayed - backing out is always safe.
                    bool yesArmed = Time.unscaledTime - _modAskedAt > 0.25f;

                    GUILayout.Label("Kick?", _h2, GUILayout.Width(46));
                    // Disabling greys the button out, and the `yesArmed` test in the condition is
                    // a second check on top of that.
                    GUI.enabled = yesArmed;
                    if (Button("Yes", Kind.Bad, GUILayout.Width(46)) & yesArmed)
                    {
                        string name = Game.NameOf(p);
                        bool ok = Moderation.Kick(p);
                        Say(ok ? name + " was kicked (can join again later)"
                                  : "Kick failed: " + Game.LastError);
                        _modKey = null;
                    }
                    // GUI.enabled is global, so it must be restored or every control after it
                    // would stay disabled.
                    GUI.enabled = true;
                    if (Button("No", Kind.Normal, GUILayout.Width(44))) _modKey = null;
                }
                else
                {
                    // Normal state: two buttons, each explained when you hover
                    // it.
                    if (Button("Kick", Kind.Warn, GUILayout.Width(68)))
                    {
                        // Storing the time starts the quarter-second delay that the Yes button
                        // checks.
                        _modKey = PKey(p); _modBan = false; _modAskedAt = Time.unscaledTime;
                    }
                    TipLast("Kick: removes this player from your lobby. They can join again later.");
                    if (Button("Ban", Kind.Bad, GUILayout.Width(68)))
                    {
                        _modKey = PKey(p); _modBan = true; _modAskedAt = Time.unscaledTime;
                    }
                    TipLast("Ban: kicks this player and keeps removing them every time they come " +
                            "back, for however long you pick (1 day / 7 days / 31 days / forever). " +
                            "Saved to disk, so it survives a restart. Undo it any time under 'Banned " +
                            "players' below.");
                }
            }
            else
            {
                // Only the host can kick or ban, and never themselves. Keep
                // the gap so the rows still line up.
                GUILayout.Space(140);
            }

            // Integer tests avoid division. Dead or hp at or below 25% gives Bad, at or below 50%
            // gives Warn, anything else Good. Example: 30/100 gives 120 <= 100 false, then 60 <=
            // 100 true, so Warn.
            var col = dead || hp * 4 <= maxHp ? _th.Bad : hp * 2 <= maxHp ? _th.Warn : _th.Good;
            StrongLabel(dead ? "DEAD" : hp + "/" + maxHp, col, 112);

            // Access can only be given to players running a recent enough
            // Lobby Warden.
            bool allowed = false;
            // `pm` is null when no mod info exists for the player, and then no access controls are
            // drawn.
            if (!isMe && pm != null && pm.LobbyWarden)
            {
                if (Perms.VersionOk(pm.HtVersion))
                {
                    GUILayout.Label("Lobby Warden " + pm.HtVersion, _tag, GUILayout.Width(120));
                    // The state is read fresh each frame. Tog returns true on a click, so the code
                    // flips to the opposite of what was read.
                    allowed = Perms.IsAllowed(p);
                    // ONE switch, named for the whole mod.
                    if (Tog("Allow Lobby Warden", allowed, 160))
                    {
                        // The message tests `!allowed`, which is the state just set.
                        Perms.SetAllowed(p, !allowed);
                        Say(!allowed ? Game.NameOf(p) + " may now use the Lobby Warden teleports"
                                     : Game.NameOf(p) + " may no longer use Lobby Warden");
                    }
                }
                else
                {
                    GUILayout.Label("Lobby Warden " + pm.HtVersion + " (too old - needs 1.5.0)", _small, GUILayout.Width(280));
                }
            }

            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            // EXTRA switches, for raising one player's access past the defaults.
            if (allowed)
            {
                // This row only appears while the player has the main access switch on.
                GUILayout.BeginHorizontal();
                GUILayout.Space(34);
                // The Steam id is the key for every scope set below.
                string sid = Extras.SteamId(p);
                bool full = Perms.AllowFull.Contains(sid);

                // Each switch shows on when its own set holds the player or FULL is set. A click
                // only flips membership in its own set, so under FULL the switch still shows on.
                if (Tog("Allow item teleport", Perms.AllowValuables.Contains(sid) | full, 170))
                {
                    Perms.SetScope(p, Perms.AllowValuables, !Perms.AllowValuables.Contains(sid));
                }
                TipLast("Lets this player (if they also run Lobby Warden) ask you to bring " +
                        "valuables to them.");

                if (Tog("Allow player teleport", Perms.AllowOtherPlayers.Contains(sid) | full, 170))
                {
                    Perms.SetScope(p, Perms.AllowOtherPlayers, !Perms.AllowOtherPlayers.Contains(sid));
                }
                TipLast("Lets them bring other players to themselves, or send other players to the " +
                        "truck/extraction. Moving only themselves is already included in 'Allow " +
                        "Lobby Warden'.");

                if (Tog("Allow extraction", Perms.AllowExtraction.Contains(sid) | full, 150))
                {
                    Perms.SetScope(p, Perms.AllowExtraction, !Perms.AllowExtraction.Contains(sid));
                }
                TipLast("Lets them open an extraction point and finish one for no money.");

                if (Tog("FULL Lobby Warden access", full, 190))
                {
                    // Passing `!full` adds or removes the player from the FULL set, depending on
                    // the state read above.
                    Perms.SetScope(p, Perms.AllowFull, !full);
                }
                TipLast("Everything above at once, including anything new added later. Use with " +
                        "people you trust completely.");

                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }

            GUILayout.BeginHorizontal();
            GUILayout.Space(34);
            if (Button("Kill", Kind.Bad, GUILayout.Width(80)))
                Say(Actions.Kill(p) ? "Killed " + Game.NameOf(p) : "Failed");
            if (Button("Revive", Kind.Good, GUILayout.Width(90)))
                Say(Actions.Revive(p) ? "Revived " + Game.NameOf(p) : "Not dead / failed");
            if (Button("Heal", Kind.Good, GUILayout.Width(80)))
                Say(Actions.Heal(p) ? "Healed " + Game.NameOf(p) : "Heal failed");
            if (Button("To truck", Kind.Info, GUILayout.Width(100)))
                Say(Actions.ToTruck(p) ? "Sent to the truck" : "Failed: " + Game.LastError);
            // The same selected extraction is used both for the move and for the name in the
            // message.
            if (Button("To extraction", Kind.Info, GUILayout.Width(130)))
                Say(Actions.ToExtraction(p, SelectedEx()) ? "Sent to " + ExName(SelectedEx()) : "Failed: " + Game.LastError);
            // Only for other players and only with a local avatar. The landing spot is 1 unit to
            // the target's right and 0.3 up, using the target's rotation.
            if (!isMe && me != null && Button("Go to " + Trunc(Game.NameOf(p), 10), Kind.Info, GUILayout.Width(130)))
                Say(Game.TeleportPlayer(me, p.transform.position + p.transform.right * 1.0f + Vector3.up * 0.3f,
                    p.transform.rotation, "go to", true) ? "Moved to " + Game.NameOf(p) : "Failed: " + Game.LastError);

            // The king's crown.
            if (Button("Crown", Kind.Accent, GUILayout.Width(80)))
                Say(Actions.GiveCrown(p) ? Game.NameOf(p) + " got the crown" : "Failed: " + Game.LastError);
            TipLast("Puts the king's crown on this player.");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            // SEND TO A PLAYER. Teleports THIS player to one specific other one:
            // one button per other player, and the row wraps if there are more
            // than fit a row.
            var others = _players.Where(o => o != null && o != p).ToList();
            if (others.Count > 0)
            {
                // The width left after 420 reserved pixels is divided into 124-pixel slots
                // (118-wide buttons plus spacing) and clamped to 2..8. Example: width 900 gives
                // 480/124 = 3.87, floored to 3. Width 600 gives 1.45, floored to 1, then raised to
                // 2.
                int perLine = Mathf.Clamp(Mathf.FloorToInt((_rect.width - 420) / 124f), 2, 8);
                for (int i = 0; i < others.Count; i += perLine)
                {
                    GUILayout.BeginHorizontal();
                    // Only the first line carries the label. Later lines are indented by 110 (34 +
                    // 76), so their buttons line up under the first.
                    if (i == 0)
                    {
                        GUILayout.Space(34);
                        GUILayout.Label("To player", _small, GUILayout.Width(76));
                    }
                    else GUILayout.Space(110);

                    // The `Mathf.Min` bound stops the last, partly filled line from running past
                    // the list.
                    for (int j = i; j < Mathf.Min(i + perLine, others.Count); j++)
                    {
                        var pick = others[j];
                        if (Button(Trunc(Game.NameOf(pick), 13), Kind.Normal, GUILayout.Width(118)))
                            Say(Game.TeleportPlayer(p, pick.transform.position + pick.transform.right * 1.0f + Vector3.up * 0.3f,
                                pick.transform.rotation, "to player", true)
                                ? Game.NameOf(p) + " sent to " + Game.NameOf(pick) : "Failed: " + Game.LastError);
                    }
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                }
            }

            GUILayout.BeginHorizontal();
            GUILayout.Space(34);
            // God and No tumbling are drawn only on the local player's own card. Repeat kill
            // appears in both branches.
            if (isMe)
            {
                if (Tog("God", Actions.GodMe, 70)) Actions.GodMe = !Actions.GodMe;

                if (Tog("Repeat kill (Punish)", Actions.InSet(Actions.KillLoop, p), 196))
                    Actions.Toggle(Actions.KillLoop, p);
                TipLast("Kills and revives this player again and again until you switch it off.");
                // Reads the game's DebugNoTumble field with a default of false. A click writes the
                // field and Powers.NoTumble together, so the two stay matched.
                bool noTumble = Game.Get(PlayerController.instance, "DebugNoTumble", false);
                if (Tog("No tumbling", noTumble, 128))
                { Game.Set(PlayerController.instance, "DebugNoTumble", !noTumble); Powers.NoTumble = !noTumble; }
            }
            else
            {
                if (Tog("Repeat kill (Punish)", Actions.InSet(Actions.KillLoop, p), 196))
                    Actions.Toggle(Actions.KillLoop, p);
                TipLast("Kills and revives this player again and again until you switch it off.");
            }
            if (Tog("Cart can't hit", Actions.InSet(PlayerPowers.CartSafe, p), 138))
                Actions.Toggle(PlayerPowers.CartSafe, p);
            TipLast("This player can't be hit by carts, hits or throws, and can't be knocked over by any of it - just walks/stands normally.");
            if (!isMe)
            {
                if (Tog("Enemies ignore", Actions.InSet(PlayerPowers.EnemiesIgnore, p), 128))
                    Actions.Toggle(PlayerPowers.EnemiesIgnore, p);
                TipLast("Monsters don't notice or attack this player at all.");

                // After ToggleSlots the set is checked again, so the message reports the new
                // state.
                if (Tog("Extra slots", LateSync.SlotsFor.Contains(Extras.SteamId(p)), 110))
                { LateSync.ToggleSlots(p); Say("Extra slots for " + Game.NameOf(p) + " " + (LateSync.SlotsFor.Contains(Extras.SteamId(p)) ? "on" : "off")); }
                TipLast("Gives this player extra inventory slots. They need Lobby Warden; you get the slots too. Uses your 'Extra slots' number (Me tab).");

                // For a player who just joined: sends them what the others
                // carry in their slots.
                if (Button("Sync items", Kind.Info, GUILayout.Width(110)))
                {
                    // SyncItems returns the count of items sent, which goes straight into the
                    // message.
                    Say(LateSync.SyncItems(p) + " carried item(s) sent to " + Game.NameOf(p));
                }
                TipLast("Sends this player the items the others carry in their slots. For a player who just joined.");
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Space(34);
            // `_upgIdx` and `_upgAmount` are shared by all rows, so every card shows and changes
            // the same upgrade by the same step.
            string u = Extras.UpgradeNames[_upgIdx];
            var uc = UpgradeColour(u);
            StrongLabel(Extras.Pretty(u), uc, 150);
            StrongLabel("lvl " + Lvl(p, u), uc, 80);
            if (Button("+" + _upgAmount, Kind.Good, GUILayout.Width(60)))
                { Say(Extras.Upgrade(p, u, _upgAmount) ? "Upgraded " + Game.NameOf(p) : "Upgrade failed"); _lvlAt = 0; }
            if (Button("-" + _upgAmount, Kind.Warn, GUILayout.Width(60)))
                { Say(Extras.Upgrade(p, u, -_upgAmount) ? "Downgraded " + Game.NameOf(p) : "Upgrade failed"); _lvlAt = 0; }
            if (Button("Clear all", Kind.Bad, GUILayout.Width(90)))
                { Extras.ClearUpgrades(p); Say("Cleared " + Game.NameOf(p)); _lvlAt = 0; }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();
        }

        /// <summary>
        /// Revives every dead player in Targets() and places each one at the chosen `_reviveAt`
        /// spot, then reports how many succeeded.
        /// </summary>
        void ReviveAllAt()
        {
            int done = 0;
            var me = Game.Me();
            // The same Targets() list is walked whichever "at" was chosen.
            foreach (var p in Targets())
            {
                // Skips null entries, living players and failed revives, so `done` counts only
                // real revives.
                if (p == null || !Game.IsDead(p) || !Actions.Revive(p)) continue;
                done++;
                // Guard.Ignore is called before PlaceRevived, so it is already in effect when the
                // player is moved.
                Guard.Ignore(p, 10f);
                Actions.PlaceRevived(p, _reviveAt, SelectedEx(), me);
            }
            Say("Revived " + done + " player(s)");
        }
        /// <summary>
        /// Lays out the teleport tab as cards. The scope bar and OnlyTicked() decide which players
        /// the group moves affect.
        /// </summary>
        void DrawTeleportPage()
        {
            // `me` may be null, so each "Me" action checks it before acting.
            var me = Game.Me();

            // ONE switch decides who every action in this tab applies to.
            Card("Who should it apply to?", () => ScopeBar());

            Card("Truck", () =>
            {
                GUILayout.BeginHorizontal();
                // Self and group moves are disabled while `_tp` is busy, so a second batch can't
                // start during a run. The setting is put back right after.
                GUI.enabled = !_tp.Busy;
                if (Button("Me to the truck", Kind.Info))
                    Say(me != null && Actions.ToTruck(me) ? "Moved to the truck" : "Failed: " + Game.LastError);
                // `_tp.MovePlayers` takes a destination code: 1 here for the truck, 2 for the
                // extraction and 0 for bringing players to the host, as the labels show.
                if (Button(Cap(Who()) + " to the truck", Kind.Info)) _tp.MovePlayers(1, null, OnlyTicked());
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            });

            Card("Extraction", () =>
            {
                GUILayout.BeginHorizontal();
                GUI.enabled = !_tp.Busy;
                if (Button("Me to " + ExName(SelectedEx()), Kind.Info))
                    Say(me != null && Actions.ToExtraction(me, SelectedEx()) ? "Moved to " + ExName(SelectedEx()) : "Failed: " + Game.LastError);
                if (Button(Cap(Who()) + " to " + ExName(SelectedEx()), Kind.Info)) _tp.MovePlayers(2, SelectedEx(), OnlyTicked());
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                DrawExtractionList();
            });

            Card("People", () =>
            {
                GUILayout.BeginHorizontal();
                GUI.enabled = !_tp.Busy;
                if (Button("Bring " + Who() + " to me", Kind.Info)) _tp.MovePlayers(0, null, OnlyTicked());
                GUI.enabled = true;
                // This button sits after GUI.enabled is reset, so it works even while a move is
                // running.
                if (Button("Collect dead heads here", Kind.Info))
                    Say(me != null ? "Brought " + Actions.BringDeadHeads(me.transform.position) + " head(s)" : "No local player");
                GUILayout.EndHorizontal();
            });
        }

        /// <summary>
        /// Draws the mods, flags and voice cards. The flag word list is split once per draw and
        /// captured by the first card's closure.
        /// </summary>
        void DrawFlags()
        {
            // Parsed once here, not once per mod.
            var flagWords = Cfg.Split(Rules.FlagWords.Value);

            Card("Mods per player", () =>
            {
                Hint("Lobby Warden users share their full mod list. For everybody else the game " +
                     "does not say which mods they run - only the extra data their mods publish " +
                     "is shown.");

                foreach (var m in _modsCache)
                {
                    GUILayout.Space(4);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label((m.IsMe ? "You  -  " : "") + m.Player, _h2, GUILayout.Width(260));
                    GUILayout.Label(m.LobbyWarden
                        ? "Lobby Warden " + m.HtVersion + "  -  " + m.List.Count + " mods"
                        : "no mod list shared", m.LobbyWarden ? _lbl : _small);
                    GUILayout.EndHorizontal();
                    if (m.LobbyWarden)
                    {
                        string names = "";
                        foreach (var x in m.List)
                        {
                            // A mod is marked only while Anti-cheat is on and any flag word
                            // appears in its name, ignoring case. Example: the word "abc" matches
                            // "XAbcY".
                            bool flagged = Rules.Anticheat.Value && flagWords.Any(w => x.Name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
                            // Entries are joined by four spaces, and the version is left out when
                            // it is empty.
                            names += (flagged ? "[!] " : "") + x.Name + (x.Version.Length > 0 ? " " + x.Version : "") + "    ";
                        }
                        GUILayout.Label(names, _hint);
                    }
                    else if (m.RawKeys.Count > 0)
                    {
                        // No mod list shared - fall back to what their mods
                        // publish in the player dictionary. Only shown when
                        // there is something, so silent players do not get an
                        // empty line.
                        GUILayout.Label("Extra data published by their mods: " +
                                        string.Join(", ", m.RawKeys.ToArray()), _hint);
                    }
                }
                // The empty-list hint goes after the loop, which draws nothing when the cache is
                // empty.
                if (_modsCache.Count == 0) Hint("No players found.");
            });

            Card("Flags", () =>
            {
                Sw(Rules.Anticheat, "Anti-cheat", "Flags a player by the real mod name that trips it (word list below), not by guessing from their speed or upgrades. Nobody is kicked.");

                if (Guard.Flags.Count == 0) Hint("No flags so far.");
                // Newest flags come first. The age is the current unscaled time minus `At`,
                // rounded to seconds, and a repeat count shows only when above 1.
                foreach (var f in Guard.Flags.OrderByDescending(x => x.At))
                    GUILayout.Label(f.Player + "   " + f.Why + (f.Count > 1 ? "   (x" + f.Count + ")" : "")
                                    + "   " + Mathf.RoundToInt(Time.unscaledTime - f.At) + " s ago", _lbl);
                // The Clear button appears only while there are flags to clear.
                if (Guard.Flags.Count > 0 && Button("Clear flags", Kind.Warn, GUILayout.Width(160)))
                    Guard.Clear();
            });

            Card("Voice", () =>
            {
                Sw(Cfg.VoiceMonitor, "Measure voice loudness", "Spots soundboards and screamers (needs nothing from their side).");
                // Keeps only players whose peak is above the configured threshold, loudest first.
                var loud = Voice.ByPlayer.Values.Where(v => v.Peak > Cfg.VoiceLoudThreshold.Value).OrderByDescending(v => v.Peak).ToList();
                if (loud.Count == 0) Hint("Nobody has been too loud.");
                foreach (var v in loud)
                    GUILayout.Label(v.Name + "   peak " + v.Peak.ToString("0.00") + (v.LoudFor > 0.5f ? "   LOUD NOW" : ""), _lbl);
                // Voice.Reset is offered only while someone is listed as loud.
                if (loud.Count > 0 && Button("Reset peaks", Kind.Warn, GUILayout.Width(160))) Voice.Reset();
            });
        }
    }
}
