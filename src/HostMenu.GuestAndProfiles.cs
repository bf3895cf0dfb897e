/*
 * Draws several pages of an in-game IMGUI menu: the limited view for a guest in someone else's
 * lobby, profile save/load, and shared widgets (coloured chips, round ticks, number boxes, cap
 * cells, hover tips) used by the lobby and upgrade pages. The guest page branches on
 * _guestAllowed: without it only local self-moves through Game are offered; with it every action
 * goes to the host as a numbered request through Ask or Perms.Request. The custom widgets paint
 * only during Repaint but reserve their layout rect and test GUI.Button in every event, so layout
 * and clicks stay in step. Hover text is stored in _tipText by TipLast and MiniTick, and DrawTip
 * paints whatever text is stored there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

namespace LobbyWarden;

internal partial class HostMenu : MonoBehaviour
{
    private void DrawGuest()
    {
        // Looked up once per draw; a null result greys out every self-teleport button below.
        var me = Game.Me();
        // Copied into a local so the header card and the branch below use the same value for the
        // whole pass.
        var allowed = _guestAllowed;
        Card("You are a guest", () =>
        {
            Hint("This is somebody else's lobby. Lobby Warden changes nothing in the game here: no cheats, no spawning, nothing for the round. You can only move yourself, and even that only when you switch it on.");
            if (allowed) GUILayout.Label("The host has allowed you to use the Lobby Warden teleports.", _h2);
            else Hint("Want more? Ask the host to tick 'Allow Lobby Warden' behind your name in their Players tab (the host needs Lobby Warden 1.5 or newer too).");
        });
        // Without host permission, the guest only gets local moves, gated by the GuestSelfTeleport
        // switch; the return below keeps the request-based cards hidden.
        if (!allowed)
        {
            Card("Move myself", () =>
            {
                Sw(Cfg.GuestSelfTeleport, "Allow me to teleport myself", "Only to the truck or to another player. Never to an extraction point, never anybody else.");
                // GUI.enabled greys out and blocks the following button; it is set back to true
                // right after so later controls stay usable.
                GUI.enabled = Cfg.GuestSelfTeleport.Value && me != null;
                if (Button("Me to the truck", Kind.Info, GUILayout.Width(200f))) Say(Game.GuestToTruck() ? "Moved to the truck" : "Failed: " + Game.LastError);
                GUI.enabled = true;
            });
            Card("Players", () =>
            {
                var n = 0;
                foreach (var pl in _players)
                {
                    // Null entries and the local player are skipped, so n counts only other
                    // players and drives the "alone" hint.
                    if (pl == null || Game.IsLocal(pl)) continue;
                    n++;
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(Game.NameOf(pl), _h2, GUILayout.Width(260f));
                    GUI.enabled = Cfg.GuestSelfTeleport.Value && me != null;
                    if (Button("Go to", Kind.Info, GUILayout.Width(100f))) Say(Game.GuestToPlayer(pl) ? "Moved to " + Game.NameOf(pl) : "Failed: " + Game.LastError);
                    GUI.enabled = true;
                    GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
                }
                if (n == 0) Hint("You are alone in here.");
            });
            return;
        }
        // Permissions are read once here and captured by the card lambdas below.
        var canVal = Perms.AmAllowedValuables();
        var canOthers = Perms.AmAllowedOtherPlayers();
        var canExtraction = Perms.AmAllowedExtraction();
        Card("Truck and extraction", () =>
        {
            Hint(canExtraction ? "The host executes every request." : "The host executes every request. The host hasn't allowed you to open or finish extraction points.");
            GUILayout.BeginHorizontal();
            // Ask takes an action code, a target player (null for self) and a text for the
            // message; from the labels, 0 is me to truck, 1 me to extraction, 2 me to a player, 3
            // bring a player, 4 player to truck, 5 player to extraction, 7 open and 8 finish.
            if (Button("Me to the truck", Kind.Info, GUILayout.Width(200f))) Ask(0, null, "me to the truck");
            // The label is rebuilt each frame from SelectedEx, so it follows the chip chosen in
            // DrawGuestExtractionPick.
            if (Button("Me to " + ExName(SelectedEx()), Kind.Info, GUILayout.Width(240f))) Ask(1, null, "me to " + ExName(SelectedEx()));
            GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
            DrawGuestExtractionPick();
            if (canExtraction)
            {
                GUILayout.BeginHorizontal();
                if (Button("Open " + ExName(SelectedEx()), Kind.Good, GUILayout.Width(200f))) Ask(7, null, "open " + ExName(SelectedEx()));
                if (Button("Finish " + ExName(SelectedEx()) + " (no money)", Kind.Warn, GUILayout.Width(260f))) Ask(8, null, "finish " + ExName(SelectedEx()) + " for no money");
                GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
            }
        });
        if (canVal)
        {
            Card("Valuables", () =>
            {
                if (Button("Bring valuables to me", Kind.Info, GUILayout.Width(220f)))
                    Say(Perms.Request(6, "", 0) ? "Request sent: valuables to me" : "Wait a moment and try again.");
            });
        }
        Card("Players", () =>
        {
            var n = 0;
            foreach (var pl in _players)
            {
                if (pl == null || Game.IsLocal(pl)) continue;
                n++;
                // The host row only ever gets "Go to"; the Bring, To truck and To extraction
                // buttons need both a non-host target and canOthers.
                var isHost = IsMasterAvatar(pl);
                GUILayout.BeginHorizontal();
                GUILayout.Label(Game.NameOf(pl) + (isHost ? "  (host)" : ""), _h2, GUILayout.Width(260f));
                if (Button("Go to", Kind.Info, GUILayout.Width(86f))) Ask(2, pl, "me to " + Game.NameOf(pl));
                if (!isHost && canOthers)
                {
                    if (Button("Bring", Kind.Info, GUILayout.Width(86f))) Ask(3, pl, Game.NameOf(pl) + " to me");
                    if (Button("To truck", Kind.Info, GUILayout.Width(96f))) Ask(4, pl, Game.NameOf(pl) + " to the truck");
                    if (Button("To extraction", Kind.Info, GUILayout.Width(120f))) Ask(5, pl, Game.NameOf(pl) + " to " + ExName(SelectedEx()));
                }
                GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
            }
            if (n == 0) Hint("You are alone in here.");
            // Shown whenever moving others is not allowed, even if the list is empty.
            if (!canOthers) Hint("The host hasn't allowed you to move other players.");
        });
    }

    // Guest: pick which extraction point the teleport buttons use
    private void DrawGuestExtractionPick()
    {
        // With an empty list the hint replaces the chips and _selEx is left as it was.
        var list = Exs();
        if (list.Count == 0) { Hint("No extraction points here (only inside a level)."); return; }
        GUILayout.BeginHorizontal();
        GUILayout.Label("Extraction", _lbl, GUILayout.Width(100f));
        // A null _selEx stands for the active extraction point; each other chip stores that
        // entry's Point and is lit by comparing against it.
        if (Chip("The active one", _selEx == null, GUILayout.Width(150f))) _selEx = null;
        foreach (var ex in list)
            if (Chip("Point " + ex.Number, _selEx == ex.Point, GUILayout.Width(100f))) _selEx = ex.Point;
        GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
    }

    // Save / load whole setups
    private void DrawProfiles()
    {
        // The name list is cached and only reread when null or after Save, Overwrite or Delete, so
        // the disk is not listed every frame.
        _profList ??= Profiles.Names();
        Card("Save the current setup", () =>
        {
            Hint("A profile remembers the colours, every switch and tick, the sliders and the keys. The live switches of the Me page (god mode, fly, ...) are saved too and come back when you are the host.");
            GUILayout.BeginHorizontal();
            GUILayout.Label("Name", _lbl, GUILayout.Width(70f));
            _profName = GUILayout.TextField(_profName, _field, GUILayout.Width(300f));
            if (Button("Save profile", Kind.Good, GUILayout.Width(150f))) { Say(Profiles.Save(_profName)); _profList = Profiles.Names(); }
            GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
        });
        // Captured before the card runs; a save in the card above replaces _profList, but this
        // pass still draws the old list and the next frame shows the new one.
        var names = _profList;
        Card("My profiles (" + names.Count + ")", () =>
        {
            if (names.Count == 0) Hint("No profiles yet. Set the mod up the way you like it, type a name above and press Save.");
            foreach (var n in names)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(n, _h2, GUILayout.Width(240f));
                GUILayout.Label(Profiles.Describe(n), _small, GUILayout.Width(140f));
                // Loading also clears _win and cancels any pending delete confirmation.
                if (Button("Load", Kind.Info, GUILayout.Width(90f))) { Say(Profiles.Load(n)); _win = null; _profSure = ""; }
                if (Button("Overwrite", Kind.Warn, GUILayout.Width(110f))) { Say(Profiles.Save(n)); _profList = Profiles.Names(); }
                // Two-click delete: "Delete" only stores the name in _profSure, and the row then
                // offers "Really delete?"; only one row can be pending at a time.
                if (_profSure == n)
                {
                    if (Button("Really delete?", Kind.Bad, GUILayout.Width(140f))) { Say(Profiles.Delete(n) ? "Deleted '" + n + "'" : "Could not delete it"); _profSure = ""; _profList = Profiles.Names(); }
                }
                else if (Button("Delete", Kind.Bad, GUILayout.Width(90f))) _profSure = n;
                GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
            }
            Hint("Files are in BepInEx/config/LobbyWarden/profiles - you can copy them to a friend.");
        });
        Card("Start fresh", () =>
        {
            Hint("The mod always starts with every tick switched off. These two buttons bring you back there at any time.");
            GUILayout.BeginHorizontal();
            if (Button("Switch every tick off", Kind.Warn, GUILayout.Width(220f)))
            {
                // AllOff returns how many ticks it changed; the live powers are only forced off
                // when this client is the host.
                var n = Profiles.AllOff();
                if (Game.IsHost()) Powers.ForceOff();
                Say(n + " tick(s) switched off");
            }
            if (Button("Back to default settings", Kind.Bad, GUILayout.Width(240f)))
            {
                var n = Profiles.Defaults();
                if (Game.IsHost()) Powers.ForceOff();
                // Clearing _win after resetting settings, the same as after a profile load.
                _win = null;
                Say(n + " setting(s) set back to default");
            }
            GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
        });
    }

    // One colour per upgrade family
    private Color UpgradeColour(string key)
    {
        // Keys of one family share a colour; any key not listed falls to the grey-blue default.
        Color c;
        switch (key)
        {
            case "Health": c = Col(0.60f, 0.86f, 0.28f); break;
            case "Stamina": case "Speed": case "CrouchRest": c = Col(0.96f, 0.76f, 0.12f); break;
            case "Strength": case "Range": case "Throw": c = Col(0.95f, 0.42f, 0.20f); break;
            case "ExtraJump": case "Launch": case "TumbleWings": case "TumbleClimb": c = Col(0.42f, 0.72f, 1f); break;
            case "MapPlayerCount": c = Col(0.52f, 0.62f, 0.30f); break;
            case "DeathHeadBattery": c = Col(0.88f, 0.70f, 0.42f); break;
            default: c = Col(0.82f, 0.84f, 0.90f); break;
        }
        // The pastel amount is clamped to 0..1 and halved, so it never exceeds 0.5; for example
        // ThemePastel 1.6 gives 0.5 and 0.4 gives 0.2.
        return Pastel(c, Mathf.Clamp01(Cfg.ThemePastel.Value) * 0.5f);
    }

    private void SecHeader(string title, string extra, Color c)
    {
        // The 28-pixel row is reserved in every event so layout matches between passes; painting
        // happens only at Repaint.
        var r = GUILayoutUtility.GetRect(10f, 28f, GUILayout.ExpandWidth(true));
        if (Event.current.type == EventType.Repaint)
        {
            // A 14x14 fill with radius 7 gives a round dot, centred vertically on the row.
            RFill(new Rect(r.x + 4f, r.center.y - 7f, 14f, 14f), c, 7);
            _secTitle.normal.textColor = c;
            GUI.Label(new Rect(r.x + 26f, r.y, r.width - 26f, r.height), title.ToUpperInvariant() + (string.IsNullOrEmpty(extra) ? "" : "   " + extra), _secTitle);
        }
    }

    private void StrongLabel(string text, Color c, float width)
    {
        // Sets the colour on the shared _strong style, so later users of _strong see this colour
        // unless they set their own, as CapCell does.
        _strong.normal.textColor = c;
        GUILayout.Label(text, _strong, GUILayout.Width(width), GUILayout.Height(30f));
    }

    // Hover-info for an element just drawn
    private void TipLast(string text)
    {
        // Uses GetLastRect, so it must be called straight after the element it describes; disabled
        // elements get no tip.
        if (Event.current.type != EventType.Repaint || !GUI.enabled) return;
        if (GUILayoutUtility.GetLastRect().Contains(Event.current.mousePosition)) _tipText = text;
    }

    private void DrawTip()
    {
        if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(_tipText)) return;
        var p = Event.current.mousePosition;
        // No tip is drawn when the mouse is in the left 200 pixels, the top 64 or the bottom 70 of
        // the window.
        if (p.x < 200f || p.y < 64f || p.y > _rect.height - 70f) return;
        var content = new GUIContent(_tipText);
        var w = 330f;
        var h = _tipSt.CalcHeight(content, w - 20f) + 18f;
        // The tip sits 14 right of and 22 below the cursor, then is clamped 8 pixels inside the
        // window; with a window 900 wide and the mouse at x 700, x goes from 714 to 900-330-8 =
        // 562. Mathf.Max keeps the upper bound from falling below 8 when the window is narrower
        // than the tip.
        var tip = new Rect(Mathf.Clamp(p.x + 14f, 8f, Mathf.Max(8f, _rect.width - w - 8f)), Mathf.Clamp(p.y + 22f, 8f, Mathf.Max(8f, _rect.height - h - 8f)), w, h);
        ROutline(tip, Color.Lerp(_th.Bg, Color.black, 0.45f), _th.Accent, 12);
        GUI.Label(new Rect(tip.x + 10f, tip.y + 9f, w - 20f, h - 12f), content, _tipSt);
    }

    // Small round tick - hover explains it, click toggles it
    private bool MiniTick(bool on, Color c, string tip)
    {
        // A fixed 28x32 cell; it only counts as hovered while GUI is enabled.
        var r = GUILayoutUtility.GetRect(28f, 32f, GUILayout.Width(28f), GUILayout.Height(32f));
        var hot = GUI.enabled && r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
        {
            var bub = new Rect(r.x + 4f, r.center.y - 10f, 20f, 20f);
            // Off: a tinted ring made by filling the bubble and then a card-coloured inner disc;
            // on: a solid bubble with a small white centre dot.
            RFill(bub, on ? c : Color.Lerp(_th.Row, c, hot ? 0.95f : 0.65f), 10);
            if (!on) RFill(new Rect(bub.x + 2f, bub.y + 2f, 16f, 16f), _th.Card, 8);
            else RFill(new Rect(bub.x + 6f, bub.y + 6f, 8f, 8f), Col(0.98f, 0.98f, 0.98f), 4);
            if (hot) _tipText = tip;
        }
        // An invisible button over the same rect turns a click into the return value.
        return GUI.Button(r, GUIContent.none, GUIStyle.none);
    }

    // Integer box that lets you type a digit freely
    private int NumField(string ctl, ref string buf, int value, int min, int max, float width)
    {
        // The caller owns buf through ref, so partial typing survives between frames.
        var focused = GUI.GetNameOfFocusedControl() == ctl;
        // Unfocused, the text always follows value; focused, it is only rewritten when it parses
        // and its clamped number differs, for example after a +/- button, so an empty or
        // half-typed box is left alone.
        if (!focused || (int.TryParse(buf, out var tmp) && Mathf.Clamp(tmp, min, max) != value)) buf = value.ToString();
        GUI.SetNextControlName(ctl);
        // At most four characters are accepted.
        var nb = GUILayout.TextField(buf, 4, _field, GUILayout.Width(width), GUILayout.Height(30f));
        if (nb != buf)
        {
            var clean = new StringBuilder();
            // Only the digits 0 to 9 are kept, so minus signs and letters vanish.
            foreach (var c in nb) if (c >= '0' && c <= '9') clean.Append(c);
            buf = clean.ToString();
            if (int.TryParse(buf, out var v))
            {
                // Too large numbers are also rewritten in the box, e.g. 1500 with max 999 shows
                // 999. Too small ones only clamp value: with min 2, typing 1 returns 2 while the
                // box keeps "1".
                if (v > max) { v = max; buf = v.ToString(); }
                value = Mathf.Clamp(v, min, max);
            }
        }
        // An empty box leaves value unchanged.
        return value;
    }

    // Lobby size + lock + status
    private void LobbyControls()
    {
        // While the size box is not focused, the typed value follows the real lobby size, clamped
        // to 2 and LobbyMax.
        if (GUI.GetNameOfFocusedControl() != "lobbySize") _lobbyTyped = Mathf.Clamp(Round.LobbySize(), 2, Round.LobbyMax());
        GUILayout.BeginHorizontal();
        GUILayout.Label("Lobby size", _lbl, GUILayout.Width(90f));
        StrongLabel(Round.LobbySize().ToString(), _th.Accent, 36f);
        // The - and + buttons apply at once, stay within 2 and LobbyMax, and update the typed
        // value too.
        if (Button("-", Kind.Normal, GUILayout.Width(44f))) { var v = Mathf.Max(2, Round.LobbySize() - 1); Round.SetLobbySize(v); _lobbyTyped = v; }
        if (Button("+", Kind.Normal, GUILayout.Width(44f))) { var v = Mathf.Min(Round.LobbyMax(), Round.LobbySize() + 1); Round.SetLobbySize(v); _lobbyTyped = v; }
        GUILayout.Space(10f);
        GUILayout.Label("or type", _small, GUILayout.Width(52f));
        // Typing only changes _lobbyTyped; nothing is applied until Set.
        _lobbyTyped = NumField("lobbySize", ref _lobbyText, _lobbyTyped, 2, Round.LobbyMax(), 56f);
        // Clearing focus lets the resync at the top take over again on the next frame.
        if (Button("Set", Kind.Info, GUILayout.Width(70f))) { Round.SetLobbySize(_lobbyTyped); GUI.FocusControl(""); }
        GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
        Sw(Cfg.LobbyLock, "Lock lobby for players to join", "ON: nobody can join (in the lobby and in a level). OFF: the lobby is opened again.");
        Sw(Cfg.LobbyKeepOpen, "Let players join any time", "Keeps the lobby open while you play, so players can join in the middle of a level.");
        Sw(Cfg.LobbyStatusOn, "Server status on screen", "Open / closed, players, who joins and leaves (bottom-left)");
        // The size slider is only offered while the status text is on.
        if (Cfg.LobbyStatusOn.Value) SlideCfg(Cfg.LobbyStatusSize, "Status text size", 0.7f, 2.5f, "0.0");
        if (!string.IsNullOrEmpty(Lobby.Status)) Hint("Lobby now: " + Lobby.Status + ". Size and lock work at once. The game does not list a full lobby.");
    }

    // Coloured picker chip
    private bool UpgChip(string label, bool on, Color c, params GUILayoutOption[] o)
    {
        // The chip's size comes from the _btnText style and the label, plus any layout options
        // given.
        var r = GUILayoutUtility.GetRect(new GUIContent(label), _btnText, o);
        var hot = GUI.enabled && r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
        {
            // Fill strength is 0.45 when selected, 0.26 when hovered and 0.12 otherwise.
            var fill = Color.Lerp(_th.Row, c, on ? 0.45f : (hot ? 0.26f : 0.12f));
            var line = on ? Color.Lerp(c, Color.white, 0.45f) : Color.Lerp(_th.Row, c, 0.7f);
            ROutline(r, fill, line, 17);
            // Changes the shared _btnText colour, which CapCell and other draws set again before
            // use.
            _btnText.normal.textColor = on ? Color.white : c;
            _btnText.Draw(r, new GUIContent(label), false, false, false, false);
        }
        return GUI.Button(r, GUIContent.none, GUIStyle.none);
    }

    // An upgrade's own level cap (0 = none)
    private void CapCell(string key, float width)
    {
        var c = UpgradeColour(key);
        // A cap of 0 is shown as "none".
        var cur = Cfg.LimitOf(key);
        var r = GUILayoutUtility.GetRect(width, 38f, GUILayout.Width(width), GUILayout.Height(38f));
        // The minus box sits 128 pixels from the right edge and plus 44; the number is drawn in
        // the gap between them.
        var minus = new Rect(r.xMax - 128f, r.y + 5f, 34f, 28f);
        var plus = new Rect(r.xMax - 44f, r.y + 5f, 34f, 28f);
        var minusHot = GUI.enabled && minus.Contains(Event.current.mousePosition);
        var plusHot = GUI.enabled && plus.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
        {
            ROutline(r, Color.Lerp(_th.Row, c, 0.14f), Color.Lerp(_th.Row, c, 0.6f), 17);
            _strong.normal.textColor = c;
            GUI.Label(new Rect(r.x + 14f, r.y, r.width - 150f, r.height), Extras.Pretty(key), _strong);
            ROutline(minus, Color.Lerp(_th.Row, c, minusHot ? 0.4f : 0.2f), Color.Lerp(_th.Row, c, 0.7f), 14);
            ROutline(plus, Color.Lerp(_th.Row, c, plusHot ? 0.4f : 0.2f), Color.Lerp(_th.Row, c, 0.7f), 14);
            _btnText.normal.textColor = c;
            _btnText.Draw(minus, new GUIContent("-"), false, false, false, false);
            _btnText.Draw(plus, new GUIContent("+"), false, false, false, false);
            _btnText.normal.textColor = cur == 0 ? _th.Dim : c;
            _btnText.Draw(new Rect(minus.xMax, r.y, plus.x - minus.xMax, r.height), new GUIContent(cur == 0 ? "none" : cur.ToString()), false, false, false, false);
        }
        // Minus stops at 0 (no cap); plus has no upper bound here.
        if (GUI.Button(minus, GUIContent.none, GUIStyle.none)) Cfg.SetLimit(key, Mathf.Max(0, cur - 1));
        if (GUI.Button(plus, GUIContent.none, GUIStyle.none)) Cfg.SetLimit(key, cur + 1);
    }

    // Upgrade picker with its own chips and highlight
    private void UpgradePicker(bool shareTicks = false)
    {
        // Chips per row is (window width - 300) / 152, or / 182 when share ticks widen each cell,
        // floored and clamped to 3..7; a width of 1100 gives 5, or 4 with ticks.
        var per = Mathf.Clamp(Mathf.FloorToInt((_rect.width - 300f) / (shareTicks ? 182f : 152f)), 3, 7);
        for (var set = 0; set < UpgradeGroups.Length; set++)
        {
            var group = UpgradeGroups[set];
            SecHeader(UpgradeGroupNames[set], "", _th.Accent);
            var i = 0;
            while (i < group.Length)
            {
                GUILayout.BeginHorizontal();
                // Rows are cut by position in the group, so a name missing from
                // Extras.UpgradeNames still uses a slot and its row draws one chip fewer.
                for (var j = i; j < Mathf.Min(i + per, group.Length); j++)
                {
                    var u = group[j];
                    var idx = Array.IndexOf(Extras.UpgradeNames, u);
                    if (idx < 0) continue;
                    // Multi mode tests the name set _upgSel; single mode compares the index into
                    // Extras.UpgradeNames.
                    var on = _upgMulti ? _upgSel.Contains(u) : _upgIdx == idx;
                    if (UpgChip((_upgMulti && _upgSel.Contains(u)) ? "* " + Extras.Pretty(u) : Extras.Pretty(u), on, UpgradeColour(u), GUILayout.Width(144f), GUILayout.Height(32f)))
                    {
                        // Remove returns false when the name was not in the set, so one click
                        // toggles it in or out.
                        if (_upgMulti) { if (!_upgSel.Remove(u)) _upgSel.Add(u); } else _upgIdx = idx;
                    }
                    // the little round tick turns team sharing off for this one upgrade
                    if (shareTicks)
                    {
                        var left = Cfg.ShareExcluded(u);
                        var tip = "Exclude from sharing: " + Extras.Pretty(u) + "\n"
                                + (left ? "Ticked: " + Extras.Pretty(u) + " is NOT shared any more. A player who gets it keeps it for himself; the others get nothing."
                                        : "Not ticked: " + Extras.Pretty(u) + " is shared like every other upgrade (when 'Team upgrades' is on).")
                                + "\nOnly matters while 'Team upgrades' is on.";
                        // The tick shows whether the upgrade is excluded from sharing, and a click
                        // flips it.
                        if (MiniTick(left, UpgradeColour(u), tip)) Cfg.SetShareExcluded(u, !left);
                    }
                }
                GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
                // Moves to the next row of per names in this group.
                i += per;
            }
        }
        if (shareTicks) Hint("The small round tick behind an upgrade leaves that upgrade out of 'Team upgrades'. Hover over it for info.");
        GUILayout.Space(4f);
        GUILayout.BeginHorizontal();
        GUILayout.Label("Amount", _lbl, GUILayout.Width(80f));
        foreach (var n in new[] { 1, 2, 5, 10, 20, 50 })
            if (Chip("" + n, _upgAmount == n, GUILayout.Width(56f))) _upgAmount = n;
        GUILayout.Space(10f);
        GUILayout.Label("or type", _small, GUILayout.Width(52f));
        // The typed amount is kept within 1..999; the preset chips above set the same field.
        _upgAmount = NumField("upgAmount", ref _upgText, _upgAmount, 1, 999, 70f);
        GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
    }
}
