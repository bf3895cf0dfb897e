/*
 * Draws the host's moderation screens with Unity's immediate-mode GUI: per-player cards with bulk
 * and single actions, the ban list, the action history, settings, a navigation item, a status bar
 * and the extraction-point list. Every method runs on each GUI pass, so a click acts at once
 * inside the draw call and its result is reported through Say. The kick/ban confirmation survives
 * between frames in _modPanelKey, _modBan and _modPanelAskedAt, and because there is a single key,
 * only one player's confirmation row can be open at a time. Extraction points come from the
 * short-lived cache in Exs, and the point chosen in DrawExtractionList becomes the target of every
 * extraction button through SelectedEx.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LobbyWarden
{
    internal partial class HostMenu : MonoBehaviour
    {
        private void DrawModPanelPlayers()
        {
            Hint("Everyone in the lobby. Kick lets them come back later; Ban keeps removing them for as long as you pick.");

            GUILayout.BeginVertical(_cardSt);
            GUILayout.Label("Everyone", _h2);
            GUILayout.BeginHorizontal();
            // The bulk buttons skip null entries and count only calls that return true, so the
            // message reports successes rather than the lobby size.
            if (Button("Heal", Kind.Good, GUILayout.Width(74))) { int n = 0; foreach (var p in _players) if (p != null && Actions.Heal(p)) n++; Say("Healed " + n + " player(s)"); } TipLast("Fills everyone's health back up.");
            if (Button("Revive", Kind.Good, GUILayout.Width(80))) { int n = 0; foreach (var p in _players) if (p != null && Actions.Revive(p)) n++; Say("Revived " + n + " player(s)"); } TipLast("Brings every dead player back.");
            if (Button("→ Truck", Kind.Info, GUILayout.Width(88))) { int n = 0; foreach (var p in _players) if (p != null && Actions.ToTruck(p)) n++; Say("Sent " + n + " to the truck"); } TipLast("Sends every player back to the truck.");
            // If Game.Me() returns null, the loop never runs and the message reports 0. Other
            // players are matched against you by reference and land 1.5 units ahead of you along
            // your forward vector, with your rotation.
            if (Button("→ Me", Kind.Info, GUILayout.Width(74))) { var self = Game.Me(); int n = 0; if (self != null) foreach (var p in _players) if (p != null && p != self && Game.TeleportPlayer(p, self.transform.position + self.transform.forward * 1.5f, self.transform.rotation, "bring", true)) n++; Say("Brought " + n + " player(s) to you"); } TipLast("Brings everyone else to where you stand.");
            if (Button("→ Extraction", Kind.Info, GUILayout.Width(118))) { int n = 0; foreach (var p in _players) if (p != null && Actions.ToExtraction(p, SelectedEx())) n++; Say("Sent " + n + " to the extraction"); } TipLast("Teleports everyone to the extraction point.");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            GUILayout.Space(4);
            // _compact is set only around the card loop and cleared again after it.
            _compact = true;
            // Your own controller is fetched once and reused by every card's bring and go-to
            // buttons.
            var me = Game.Me();
            foreach (var p in _players)
            {
                if (p == null) continue;
                bool isMe = Game.IsLocal(p);
                GUILayout.BeginVertical(_cardSt);

                GUILayout.BeginHorizontal();
                int hp = 0, max = 0; bool dead = Game.IsDead(p);
                // A failure while reading health is swallowed and leaves 0/0. With max at 0, the
                // colour rule below falls through to Good unless the player is dead.
                try { if (p.playerHealth != null) { hp = Game.Get<int>(p.playerHealth, "health", 0); max = Game.Get<int>(p.playerHealth, "maxHealth", 0); } } catch { }
                GUILayout.Label((isMe ? "You - " : "") + Trunc(Game.NameOf(p), 18), NameBig(), GUILayout.Width(210));
                // Integer thresholds avoid division. With max 100, hp 25 gives 100 <= 100 and is
                // Bad, hp 50 gives 100 <= 100 and is Warn, and hp 51 gives 102 > 100 and is Good.
                var hc = dead ? _th.Bad : (max > 0 && hp * 4 <= max) ? _th.Bad : (max > 0 && hp * 2 <= max) ? _th.Warn : _th.Good;
                StrongLabel(dead ? "DEAD" : hp + "/" + max, hc, 86f);
                GUILayout.Label("Upgrades " + UpgradeTotal(p), _small, GUILayout.Width(88));
                GUILayout.FlexibleSpace();

                if (isMe)
                    GUILayout.Label("(can't kick/ban yourself)", _small, GUILayout.Width(132));
                else
                {
                    // The card whose key equals _modPanelKey shows the confirmation row instead of
                    // the Kick and Ban buttons.
                    string pk = PKey(p);
                    if (_modPanelKey == pk && _modBan)
                    {
                        GUILayout.Label("Ban for", _lbl, GUILayout.Width(40));
                        // In this array 0 means a permanent ban: it gets the wider "Forever"
                        // button, is passed as days to BanPlayer and is worded as "forever" in the
                        // message.
                        foreach (int days in new[] { 1, 7, 31, 0 })
                            if (Button(days == 0 ? "Forever" : days + "d", Kind.Bad, GUILayout.Width(days == 0 ? 64 : 40)))
                            {
                                var nm = Game.NameOf(p);
                                bool ok = Moderation.BanPlayer(p, days);
                                Say(ok ? nm + " is banned" + (days == 0 ? " forever" : " for " + days + "d") : "Ban failed: " + Game.LastError);
                                // The row closes whether the ban succeeded or failed.
                                _modPanelKey = null;
                            }
                        if (Button("Cancel", Kind.Normal, GUILayout.Width(46))) _modPanelKey = null;
                    }
                    else if (_modPanelKey == pk)
                    {
                        // The Yes button arms only once 0.25 seconds have passed since Kick was
                        // clicked, so a quick second click on the same spot cannot confirm.
                        // Disabling the GUI greys the button, and the extra && armed check also
                        // rejects any click that still gets through.
                        bool armed = Time.unscaledTime - _modPanelAskedAt > 0.25f;
                        GUILayout.Label("Kick?", _lbl, GUILayout.Width(35));
                        GUI.enabled = armed;
                        if (Button("Yes", Kind.Bad, GUILayout.Width(34)) && armed)
                        {
                            bool ok = Moderation.Kick(p);
                            Say(ok ? Game.NameOf(p) + " was kicked" : "Kick failed: " + Game.LastError);
                            _modPanelKey = null;
                        }
                        // Restoring GUI.enabled here keeps the No button and all later controls
                        // usable.
                        GUI.enabled = true;
                        if (Button("No", Kind.Normal, GUILayout.Width(31))) _modPanelKey = null;
                    }
                    else
                    {
                        // Opening a prompt here replaces any prompt open on another card, because
                        // both prompt types share the one key and differ only by _modBan.
                        if (Button("Kick", Kind.Warn, GUILayout.Width(49))) { _modPanelKey = pk; _modBan = false; _modPanelAskedAt = Time.unscaledTime; } TipLast("Removes this player. They can join again later.");
                        if (Button("Ban", Kind.Bad, GUILayout.Width(49))) { _modPanelKey = pk; _modBan = true; _modPanelAskedAt = Time.unscaledTime; } TipLast("Kicks them and keeps removing them for as long as you pick.");
                    }
                }
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                if (Button("Kill", Kind.Bad, GUILayout.Width(51))) Say(Actions.Kill(p) ? "Killed " + Game.NameOf(p) : "Failed"); TipLast("Kills this player right away.");
                if (Button("Revive", Kind.Good, GUILayout.Width(59))) Say(Actions.Revive(p) ? "Revived " + Game.NameOf(p) : "Not dead / failed"); TipLast("Brings this player back to life.");
                if (Button("Heal", Kind.Good, GUILayout.Width(51))) Say(Actions.Heal(p) ? "Healed " + Game.NameOf(p) : "Heal failed"); TipLast("Fills this player's health back up.");
                if (Button("→ Truck", Kind.Info, GUILayout.Width(68))) Say(Actions.ToTruck(p) ? "Sent to the truck" : "Failed: " + Game.LastError); TipLast("Teleports this player to the truck.");
                if (Button("→ Extraction", Kind.Info, GUILayout.Width(90))) Say(Actions.ToExtraction(p, SelectedEx()) ? "Sent to the extraction" : "Failed: " + Game.LastError); TipLast("Teleports this player to the extraction point.");
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                // The same condition also guards TipLast, so the tooltip is attached only when the
                // button was actually drawn.
                if (!isMe && me != null && Button("→ Me", Kind.Info, GUILayout.Width(57))) Say(Game.TeleportPlayer(p, me.transform.position + me.transform.forward * 1.5f, me.transform.rotation, "bring", true) ? "Brought " + Game.NameOf(p) + " to you" : "Failed: " + Game.LastError); if (!isMe && me != null) TipLast("Brings this player to where you stand.");
                // You land 1 unit to the target's right and 0.3 units up, facing the way they
                // face.
                if (!isMe && me != null && Button("Go to them", Kind.Info, GUILayout.Width(85))) Say(Game.TeleportPlayer(me, p.transform.position + p.transform.right * 1f + Vector3.up * 0.3f, p.transform.rotation, "go to", true) ? "Moved to " + Game.NameOf(p) : "Failed: " + Game.LastError); if (!isMe && me != null) TipLast("Teleports you to this player.");
                if (Button("Crown", Kind.Accent, GUILayout.Width(59))) Say(Actions.GiveCrown(p) ? Game.NameOf(p) + " got the crown" : "Failed: " + Game.LastError); TipLast("Puts the king's crown on this player.");
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                // Toggle state comes from set membership, so each click flips whether this player
                // is in the set.
                if (Tog("Repeat kill", Actions.InSet(Actions.KillLoop, p), 88)) Actions.Toggle(Actions.KillLoop, p); TipLast("Kills and revives this player over and over until you switch it off.");
                if (Tog("Cart can't hit", Actions.InSet(PlayerPowers.CartSafe, p), 107)) Actions.Toggle(PlayerPowers.CartSafe, p); TipLast("Carts, hits and throws can't hurt or topple this player.");
                if (!isMe)
                {
                    if (Tog("Enemies ignore", Actions.InSet(PlayerPowers.EnemiesIgnore, p), 112)) Actions.Toggle(PlayerPowers.EnemiesIgnore, p); TipLast("Monsters never notice or chase this player, including the ones that hunt by proximity instead of sight.");
                    // The toggle state is read from LateSync.SlotsFor using the player's
                    // Extras.SteamId.
                    if (Tog("Extra slots", LateSync.SlotsFor.Contains(Extras.SteamId(p)), 92)) LateSync.ToggleSlots(p); TipLast("Extra inventory slots for this player (needs Lobby Warden).");
                    if (Button("Sync items", Kind.Info, GUILayout.Width(88))) { int n = LateSync.SyncItems(p); Say(n + " item(s) sent"); } TipLast("Sends the items the others carry to this player.");
                }
                else
                {
                    // This row appears only on your own card. It reads DebugNoTumble from
                    // PlayerController.instance and, on a click, writes the opposite value both
                    // there and to Powers.NoTumble, so the two stay in step.
                    bool noTumble = Game.Get<bool>(PlayerController.instance, "DebugNoTumble", false);
                    if (Tog("No tumbling", noTumble, 100)) { Game.Set(PlayerController.instance, "DebugNoTumble", !noTumble); Powers.NoTumble = !noTumble; } TipLast("You stay on your feet whatever hits you.");
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                // Every card shows the single upgrade picked by _upgIdx, and the plus and minus
                // buttons use the shared step _upgAmount.
                string upg = Extras.UpgradeNames[_upgIdx];
                var uc = UpgradeColour(upg);
                StrongLabel(Extras.Pretty(upg), uc, 132f);
                StrongLabel("lvl " + Lvl(p, upg), uc, 70f);
                if (Button("+" + _upgAmount, Kind.Good, GUILayout.Width(45))) { Say(Extras.Upgrade(p, upg, _upgAmount) ? "Upgraded " + Game.NameOf(p) : "Upgrade failed"); _lvlAt = 0; } TipLast("Raises this upgrade by the amount set on the Team upgrades page.");
                // The same helper is called with a negated amount to lower the level.
                if (Button("-" + _upgAmount, Kind.Warn, GUILayout.Width(45))) { Say(Extras.Upgrade(p, upg, -_upgAmount) ? "Downgraded " + Game.NameOf(p) : "Upgrade failed"); _lvlAt = 0; }
                if (Button("Clear all", Kind.Bad, GUILayout.Width(65))) { Extras.ClearUpgrades(p); Say("Cleared " + Game.NameOf(p)); _lvlAt = 0; } TipLast("Removes every upgrade this player has.");
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                GUILayout.EndVertical();
                GUILayout.Space(2);
            }
            _compact = false;
        }

        private void DrawModPanelBlockList()
        {
            if (Moderation.Bans.Count == 0) { Hint("Nobody is banned right now."); return; }
            // The loop walks a copy of the list, so Unban can change Moderation.Bans while the
            // rows are still being drawn.
            foreach (var b in Moderation.Bans.ToList())
            {
                GUILayout.BeginVertical(_cardSt);
                GUILayout.BeginHorizontal();
                GUILayout.Label(b.Name, _h2, GUILayout.Width(200));
                // The stored UTC ticks are turned into local time for display, for example "5 Mar,
                // 14:30".
                GUILayout.Label(b.Forever ? "forever" : "ends " + new DateTime(b.ExpiresUtcTicks, DateTimeKind.Utc).ToLocalTime().ToString("d MMM, HH:mm"), _small, GUILayout.Width(170));
                GUILayout.FlexibleSpace();
                if (Button("Unban", Kind.Good, GUILayout.Width(90)))
                {
                    Moderation.Unban(b.Id);
                    Say(b.Name + " is unbanned");
                }
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
            }
            GUILayout.Space(6);
            if (Button("Unban everyone", Kind.Warn, GUILayout.Width(180))) { Moderation.UnbanAll(); Say("The ban list is empty"); }
        }

        private void DrawModPanelHistory()
        {
            if (Moderation.History.Count == 0) { Hint("Nothing has happened yet."); return; }
            // History is walked from its last entry to its first.
            for (int i = Moderation.History.Count - 1; i >= 0; i--)
            {
                var h = Moderation.History[i];
                GUILayout.BeginHorizontal();
                GUILayout.Label(h.WhenUtc.ToLocalTime().ToString("d MMM, HH:mm"), _small, GUILayout.Width(120));
                GUILayout.Label(h.Action, _lbl, GUILayout.Width(70));
                // The note is appended after a dash only when it is not empty.
                GUILayout.Label(h.Name + (string.IsNullOrEmpty(h.Note) ? "" : " - " + h.Note), _lbl);
                GUILayout.EndHorizontal();
            }
        }

        private void DrawModPanelSettings()
        {
            // The hotkey row edits Cfg.PlayersPanelKey through KeyRow.
            Card("Hotkey", delegate { KeyRow("Open/close this panel", Cfg.PlayersPanelKey); });
            Card("Danger zone", delegate
            {
                // This repeats the block list's unban-all action so it can also be reached from
                // settings.
                if (Button("Unban everyone", Kind.Warn, GUILayout.Width(180))) { Moderation.UnbanAll(); Say("The ban list is empty"); }
            });
        }

        private bool NavItem(string label, string icon, bool on)
        {
            // Reserves a full-width row 40 pixels high for the whole item.
            var r = GUILayoutUtility.GetRect(10, 40, GUILayout.ExpandWidth(true));
            bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
            // Painting happens only on Repaint events, while the invisible button at the end
            // handles input on every event pass.
            if (Event.current.type == EventType.Repaint)
            {
                var pr = new Rect(r.x, r.y + 2, r.width, r.height - 4);
                // The selected item is filled 28% of the way from the background colour toward the
                // accent. A hovered item gets a faint 7% white wash instead.
                if (on) RFill(pr, Color.Lerp(_th.Bg, _th.Accent, 0.28f), 14);
                else if (hover) RFill(pr, Col(1, 1, 1, 0.07f), 14);
                // The item is painted dim when the GUI is disabled, in the accent colour when
                // selected, and in the normal text colour otherwise.
                var ic = !GUI.enabled ? _th.Dim : (on ? _th.Accent : _th.Text);
                if (!string.IsNullOrEmpty(icon))
                {
                    // An icon made of the same character twice is drawn as a layered pair. The
                    // back copy is size 14 and faded 40% toward the background; the front copy is
                    // size 16, shifted 8 pixels right and 5 pixels down.
                    if (icon.Length == 2 && icon[0] == icon[1])
                    {
                        var sh = new GUIStyle(_lbl) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                        sh.normal.textColor = Color.Lerp(ic, _th.Bg, 0.4f);
                        GUI.Label(new Rect(r.x + 2, r.y - 3, 24, r.height), icon[0].ToString(), sh);
                        var sf = new GUIStyle(_lbl) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                        sf.normal.textColor = ic;
                        GUI.Label(new Rect(r.x + 10, r.y + 2, 24, r.height), icon[1].ToString(), sf);
                    }
                    else
                    {
                        var si = new GUIStyle(_lbl) { fontSize = 19, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                        si.normal.textColor = ic;
                        GUI.Label(new Rect(r.x + 10, r.y, 24, r.height), icon, si);
                    }
                }
                // The label style goes through Fit with the width left after the icon column, then
                // the label is drawn from 40 pixels in.
                var st = Fit(new GUIStyle(_lbl) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft }, label, r.width - 46, 9);
                st.normal.textColor = ic;
                GUI.Label(new Rect(r.x + 40, r.y, r.width - 40, r.height), label, st);
            }
            // A styleless button over the whole rectangle makes the item clickable and returns
            // true on the frame it is clicked.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        private void DrawStatusBar()
        {
            GUILayout.Space(4);
            if (_tp.Busy)
            {
                // A zero total gives 0 instead of dividing by zero. For example, 3 done out of 12
                // gives 0.25.
                float pct = _tp.Total > 0 ? (float)_tp.Done / _tp.Total : 0f;
                GUILayout.BeginHorizontal();
                GUILayout.Label(_tp.Label + "...  " + _tp.Done + "/" + _tp.Total, _h2);
                GUILayout.FlexibleSpace();
                if (Button("Cancel (Esc)", Kind.Bad, GUILayout.Width(130))) _tp.Cancel();
                GUILayout.EndHorizontal();
                var bar = GUILayoutUtility.GetRect(10, 8, GUILayout.ExpandWidth(true));
                RFill(bar, _th.Row, 4);
                // The fill is drawn only above 1% and is never narrower than 8 pixels.
                if (pct > 0.01f) RFill(new Rect(bar.x, bar.y, Mathf.Max(8f, bar.width * Mathf.Clamp01(pct)), bar.height), _th.Accent, 4);
            }
            else
            {
                // Later lines take priority: a guard flag under 10 seconds old beats a permission
                // line under 8 seconds old, which beats the mover's status, which beats _status.
                string s = !string.IsNullOrEmpty(_tp.Status) ? _tp.Status : _status;
                if (Time.unscaledTime - Perms.LastAt < 8f && !string.IsNullOrEmpty(Perms.LastLine)) s = "ALLOWED  " + Perms.LastLine;
                if (Time.unscaledTime - Guard.LatestAt < 10f && !string.IsNullOrEmpty(Guard.Latest)) s = "FLAG  " + Guard.Latest;
                // A single space keeps the label's height when there is no text.
                GUILayout.Label(string.IsNullOrEmpty(s) ? " " : s, _hint);
            }
        }

        // ================= Extraction points =================

        private List<Round.Ex> Exs()
        {
            // Round.Extractions is called at most once every 0.4 seconds, and the cached list is
            // returned in between.
            if (Time.unscaledTime - _exAt > 0.4f) { _exAt = Time.unscaledTime; _exCache = Round.Extractions(); }
            return _exCache;
        }

        private ExtractionPoint SelectedEx() => _selEx != null ? _selEx : null; // null = the active one

        private string ExName(ExtractionPoint ep)
        {
            if (ep == null) return "the active one";
            // The number comes from the cached list. A point missing from that list is called
            // "that point".
            var e = Exs().FirstOrDefault(x => x.Point == ep);
            return e != null ? "point " + e.Number : "that point";
        }

        private void DrawExtractionList()
        {
            var list = Exs();
            if (list.Count == 0) { Hint("No extraction points here (only inside a level)."); return; }
            // Choosing this chip clears the selection, so actions fall back to the active point.
            if (Chip("The active one", _selEx == null, GUILayout.Width(150))) _selEx = null;
            foreach (var e in list)
            {
                GUILayout.BeginHorizontal();
                if (Chip("Point " + e.Number, _selEx == e.Point, GUILayout.Width(110))) _selEx = e.Point;
                // The current point uses the heading style. A goal is shown only when above 0,
                // with group separators, for example 12000 as "12,000".
                GUILayout.Label(Round.StateText(e) + (e.Goal > 0 ? "   goal $" + e.Goal.ToString("N0") : ""), e.Current ? _h2 : _lbl, GUILayout.Width(220));
                if (Button("Open", Kind.Info, GUILayout.Width(80)))
                {
                    string why;
                    // Round.Open reports why it failed through the out parameter, and that reason
                    // is shown in the message.
                    Say(Round.Open(e.Point, out why) ? "Opened extraction point " + e.Number : "Could not open it: " + why);
                }
                // This also selects the point, then runs Round.Complete as a coroutine on this
                // component, passing each message it produces to Say.
                if (Button("Finish (no money)", Kind.Warn, GUILayout.Width(160))) { _selEx = e.Point; StartCoroutine(Round.Complete(e.Point, m => Say(m))); }
                if (Button("Me there", Kind.Normal, GUILayout.Width(90)))
                {
                    var me = Game.Me();
                    Say(me != null && Actions.ToExtraction(me, e.Point) ? "Teleported to point " + e.Number : "Failed: " + Game.LastError);
                }
                // The label follows _scopeSel, while OnlyTicked() supplies the players that are
                // handed to the mover.
                if (Button(_scopeSel ? "Ticked there" : "All there", Kind.Normal, GUILayout.Width(110)))
                    _tp.MovePlayers(2, e.Point, OnlyTicked());
                GUILayout.EndHorizontal();
            }
        }
    }
}
