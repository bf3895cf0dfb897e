/*
 * This partial class runs the host menu's input, cursor handling and window drawing. Update
 * captures keys for rebinding and for opening either window. While a window is up, it keeps the
 * player and mod caches fresh and keeps the cursor free. OnGUI always draws the HUDs, then draws
 * the scaled main window and players panel when open. The two windows share fields: _open and
 * _modPanelOpen decide what is drawn, and _prevLock and _prevVisible hold the cursor state saved
 * when the first window opens and restored when the last one closes. The widget and scope helpers
 * keep ticked players in _sel and report each action through Say.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Reflection;
using UnityEngine;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;

namespace LobbyWarden
{
    internal partial class HostMenu : MonoBehaviour
    {
        // One key row: label, the key button and an optional action button
        // next to it.
        void KeyRow(string label, ConfigEntry<KeyCode> e, string buttonLabel = null, Action onButton = null)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _lbl, GUILayout.Width(260f));

            // _rebind holds the entry that is waiting for a key, and Update stores the next key
            // pressed into it. Clicking while waiting clears _rebind and cancels; clicking
            // otherwise starts waiting for this entry.
            bool waiting = _rebind == e;
            if (Button(waiting ? "press a key... (Esc = none)" : e.Value.ToString(),
                waiting ? Kind.Warn : Kind.Normal, GUILayout.Width(220f)))
            {
                _rebind = waiting ? null : e;
            }

            if (onButton != null)
            {
                GUILayout.Space(8f);
                if (Button(buttonLabel ?? "Go", Kind.Good, GUILayout.Width(150f)))
                    onButton();
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Upper-cases only the first character, e.g. "kick" becomes "Kick"; null and empty strings
        /// come back unchanged.
        /// </summary>
        static string Cap(string t)
        {
            return string.IsNullOrEmpty(t) ? t : char.ToUpperInvariant(t[0]) + t.Substring(1);
        }

        /// <summary>
        /// Sets the menu message in _status and empties _tp.Status in the same step.
        /// </summary>
        void Say(string m)
        {
            _tp.Status = "";
            _status = m;
        }

        /// <summary>
        /// Counts only players for which act returns true, so with three players and one failed
        /// action the message reads "&lt;verb&gt; 2 player(s)". Unlike ForTargets, it ignores the
        /// Everyone / Only ticked switch.
        /// </summary>
        void ForAll(Func<PlayerAvatar, bool> act, string verb)
        {
            int n = 0;
            foreach (PlayerAvatar p in Game.Players())   // live list: late joiners count
            {
                if (p != null && act(p)) n++;
            }
            Say(verb + " " + n + " player(s)");
        }

        /// <summary>
        /// Key for the tick set and the level cache: the Steam id, or "n:" plus the name when no id
        /// is known. Players without an id can still be ticked, but two such players with the same
        /// name share one key.
        /// </summary>
        static string PKey(PlayerAvatar p)
        {
            string id = Extras.SteamId(p);
            return string.IsNullOrEmpty(id) ? "n:" + Game.NameOf(p) : id;
        }

        bool IsTicked(PlayerAvatar p)
        {
            return _sel.Contains(PKey(p));
        }

        void Tick(PlayerAvatar p, bool on)
        {
            if (on) _sel.Add(PKey(p));
            else _sel.Remove(PKey(p));
        }

        /// <summary>
        /// Built from the live player list, so keys of players who left stay in _sel but are not
        /// returned.
        /// </summary>
        List<PlayerAvatar> Ticked()
        {
            return Game.Players().Where(p => p != null && IsTicked(p)).ToList();
        }


        /// <summary>
        /// With "Everyone" this is every non-null player; with "Only ticked" it is Ticked(), which
        /// may be empty.
        /// </summary>
        List<PlayerAvatar> Targets()
        {
            return _scopeSel
                ? Ticked()
                : Game.Players().Where(p => p != null).ToList();
        }

        // The ticked players with "Only ticked" on, null with "Everyone".
        List<PlayerAvatar> OnlyTicked()
        {
            return _scopeSel ? Ticked() : null;
        }

        string Who()
        {
            return _scopeSel ? "ticked" : "everyone";
        }

        void ForTargets(Func<PlayerAvatar, bool> act, string verb)
        {
            List<PlayerAvatar> list = Targets();

            // With "Only ticked" and nothing ticked, the action is not run at all and the user
            // gets a hint instead of "0 player(s)".
            if (_scopeSel && list.Count == 0)
            {
                Say("Tick at least one player first.");
                return;
            }

            int n = 0;

            foreach (PlayerAvatar p in list)
            {
                if (p != null && act(p)) n++;
            }

            Say(verb + " " + n + " player(s)");
        }

        // Add or remove a player's id in a saved-id set (false when the player has no id).
        internal static bool SetIn(HashSet<string> set, PlayerAvatar p, bool on)
        {
            string id = Extras.SteamId(p);

            // There is no name fallback here, unlike PKey, so this method adds or removes only
            // non-empty ids.
            if (string.IsNullOrEmpty(id)) return false;

            if (on) set.Add(id);
            else set.Remove(id);

            return true;
        }

        bool Check(string label, bool on)
        {
            // Reserves a full-width row 30 high through layout. Drawing happens only on Repaint,
            // while the click is handled on every event by the button below.
            Rect r = GUILayoutUtility.GetRect(10f, 30f, GUILayout.ExpandWidth(true));
            bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);

            if (Event.current.type == EventType.Repaint)
            {
                // The box is 22 x 22, 4 in from the left and vertically centred. Off leaves an 18
                // x 18 card-coloured inset so only a 2-pixel ring shows; on draws a centred 10 x
                // 10 near-white mark, 6 in on each side (6 + 10 + 6 = 22).
                Rect box = new Rect(r.x + 4f, r.center.y - 11f, 22f, 22f);
                RFill(box, on ? _th.Accent : (hover ? _th.Alt : _th.Line), 11);

                if (!on) RFill(new Rect(box.x + 2f, box.y + 2f, 18f, 18f), _th.Card, 9);
                else RFill(new Rect(box.x + 6f, box.y + 6f, 10f, 10f), Col(0.98f, 0.98f, 0.98f, 1f), 5);

                // This sets the colour on the shared _lbl style object, so later uses of _lbl also
                // draw in the text colour.
                _lbl.normal.textColor = _th.Text;
                GUI.Label(new Rect(r.x + 36f, r.y + 3f, r.width - 36f, 24f), label, _lbl);
            }

            // An invisible full-width button over the box and the label: the whole
            // row is clickable.
            if (GUI.Button(r, GUIContent.none, GUIStyle.none)) on = !on;
            // Returns the new state, so callers write x = Check(label, x).
            return on;
        }

        // A bare tick box with no label in a 30 x 30 cell.
        bool Tick(bool on)
        {
            // Same drawing as Check without the label. Unlike the Tick(PlayerAvatar, bool)
            // overload, this one only draws the state and returns it; it stores nothing.
            Rect r = GUILayoutUtility.GetRect(30f, 30f, GUILayout.Width(30f), GUILayout.Height(30f));
            bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);

            if (Event.current.type == EventType.Repaint)
            {
                Rect box = new Rect(r.x + 4f, r.center.y - 11f, 22f, 22f);
                RFill(box, on ? _th.Accent : (hover ? _th.Alt : _th.Line), 11);

                if (!on) RFill(new Rect(box.x + 2f, box.y + 2f, 18f, 18f), _th.Card, 9);
                else RFill(new Rect(box.x + 6f, box.y + 6f, 10f, 10f), Col(0.98f, 0.98f, 0.98f, 1f), 5);
            }

            // The whole cell is the click area.
            if (GUI.Button(r, GUIContent.none, GUIStyle.none)) on = !on;
            return on;
        }

        bool Tog(string label, bool on, float width)
        {
            // The label goes through Lang.T here, so callers pass the untranslated text.
            label = Lang.T(label);
            float H = _compact ? 22f : 30f;
            // Height is 22 in compact mode and 30 otherwise. The reserved rect is 6 wider than the
            // drawn body, which leaves a gap after each toggle.
            Rect r = GUILayoutUtility.GetRect(width + 6f, H, GUILayout.Width(width + 6f), GUILayout.Height(H));
            Rect body = new Rect(r.x, r.y, width, r.height);

            bool hover = GUI.enabled && body.Contains(Event.current.mousePosition);

            if (Event.current.type == EventType.Repaint)
            {
                // On fills with the row colour moved 30% toward the accent, with an accent
                // outline. Off uses the plain row colour, lightened 10% toward white on hover.
                ROutline(body, on ? Color.Lerp(_th.Row, _th.Accent, 0.3f) : Color.Lerp(_th.Row, Color.white, hover ? 0.10f : 0f), on ? _th.Accent : _th.Line, 15);

                // Dot size D is 12 or 16. The on mark is 0.38 D wide and starts 0.31 D in; for D =
                // 16 that is about 6.1 at offset 5, so 5 + 6.1 + 5 ≈ 16 and the mark sits centred.
                float D = _compact ? 12f : 16f;
                Rect dot = new Rect(body.x + 8f, body.center.y - D / 2f, D, D);
                RFill(dot, on ? _th.Accent : _th.Line, (int)(D / 2f));

                if (!on) RFill(new Rect(dot.x + 2f, dot.y + 2f, D - 4f, D - 4f), _th.Card, (int)(D / 2f) - 2);
                else RFill(new Rect(dot.x + D * 0.31f, dot.y + D * 0.31f, D * 0.38f, D * 0.38f), Col(0.98f, 0.98f, 0.98f, 1f), 3);

                GUIStyle st = _tog;
                if (_compact)
                {
                    // The small style is copied from _tog once and kept in _togSmall, so later
                    // changes to _tog do not reach it.
                    if (_togSmall == null) _togSmall = new GUIStyle(_tog) { fontSize = 11 };
                    st = _togSmall;
                }
                // Disabled toggles use the dim colour whatever their state. The text starts 24 in
                // when compact and 30 in otherwise, clearing the dot.
                st.normal.textColor = !GUI.enabled ? _th.Dim : (on ? _th.Accent : _th.Text);
                GUI.Label(new Rect(body.x + (_compact ? 24 : 30), body.y, body.width - 26f, body.height), label, st);
            }

            // Returns true on a click, not the new state. The caller flips the value itself,
            // unlike Check and Tick.
            return GUI.Button(body, GUIContent.none, GUIStyle.none);
        }

        int Lvl(PlayerAvatar p, string name)
        {
            // Levels are cached and the cache is dropped every 0.3 seconds.
            if (Time.unscaledTime > _lvlAt + 0.3f) { _lvlAt = Time.unscaledTime; _lvlCache.Clear(); }

            // The cache key is PKey, then "|", then the upgrade name, so each player and upgrade
            // pair is cached separately.
            string key = PKey(p) + "|" + name;
            // On a miss, Extras.UpgradeLevel is called and the result is stored. A value drawn
            // many times per frame costs at most one lookup per key per cache period.
            if (!_lvlCache.TryGetValue(key, out int v))
            {
                v = Extras.UpgradeLevel(p, name);
                _lvlCache[key] = v;
            }
            return v;
        }

        void RefreshMods(bool force = false)
        {
            // Allows at most one Mods.All() call per 1.5 seconds. force skips the check, as Toggle
            // does on open.
            if (!force && Time.unscaledTime - _modsAt < 1.5f) return;

            _modsAt = Time.unscaledTime;
            _modsCache = Mods.All();
        }

        // The mod entry of a player, null when the player has no id or no entry.
        Mods.PlayerMods ModsFor(PlayerAvatar p)
        {
            string id = Extras.SteamId(p);
            if (string.IsNullOrEmpty(id)) return null;

            // Reads the cached list, so the result can lag by up to the refresh interval while the
            // menu is up.
            return _modsCache.FirstOrDefault(m => m.Id == id);
        }

        // The Everyone / Only ticked switch and the tick buttons.
        void ScopeBar()
        {
            GUILayout.BeginHorizontal();

            // Chip returns true on a click; clicking the already active chip just sets the same
            // value again.
            if (Chip("Everyone", !_scopeSel, GUILayout.Width(130f))) _scopeSel = false;
            if (Chip("Only ticked", _scopeSel, GUILayout.Width(180f))) _scopeSel = true;

            GUILayout.Space(12f);

            if (Button("Tick all", Kind.Normal, GUILayout.Width(100f)))
            {
                // Ticks players from _players, the cached list, skipping the local player. It then
                // switches to "Only ticked" so the selection takes effect at once.
                foreach (PlayerAvatar p in _players)
                {
                    if (p != null && !Game.IsLocal(p)) Tick(p, true);
                }

                _scopeSel = true;
            }

            // Clears the selection but leaves the scope as it is. With "Only ticked" still on,
            // ForTargets will then refuse to act.
            if (Button("Untick all", Kind.Normal, GUILayout.Width(110f))) _sel.Clear();

            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        void Update()
        {
            try
            {
                // While a rebind is pending, key presses go to it and the menu hotkeys are not
                // checked that frame.
                if (_rebindMenu || _rebind != null)
                {
                    foreach (KeyCode k in (KeyCode[])Enum.GetValues(typeof(KeyCode)))
                    {
                        // Left and right mouse buttons are skipped, so a click on the menu cannot
                        // become the bound key.
                        if (k == KeyCode.None || k == KeyCode.Mouse0 || k == KeyCode.Mouse1) continue;

                        if (InputCompat.GetKeyDown(k))
                        {
                            // For the menu key, Escape cancels and keeps the old key. For any
                            // other entry, Escape stores KeyCode.None and leaves it unbound.
                            if (_rebindMenu) { if (k != KeyCode.Escape) Plugin.MenuKey.Value = k; _rebindMenu = false; }
                            else { _rebind.Value = k == KeyCode.Escape ? KeyCode.None : k; _rebind = null; }
                            // Only the first pressed key in enum order is taken.
                            break;
                        }
                    }
                }
                else if (InputCompat.GetKeyDown(Plugin.MenuKey.Value))
                    Toggle();
                else if (Cfg.PlayersPanelKey.Value != KeyCode.None && InputCompat.GetKeyDown(Cfg.PlayersPanelKey.Value))
                    ToggleModPanel();

                // The players panel keeps its list fresh even with the main menu closed.
                if (_modPanelOpen && Time.unscaledTime - _playersAt > 0.5f)
                {
                    _playersAt = Time.unscaledTime;
                    _players = Game.Players();
                }

                // ApplyGod runs on every frame, whether or not a window is open.
                Actions.ApplyGod();

                // The panel only counts for the host, matching OnGUI, which closes the panel for
                // non-hosts.
                if (_open || (_modPanelOpen && Game.IsHost()))
                {
                    // The click that opened the menu also reaches the game, which
                    // sets its own cursor and keeps it locked. Keep ours while
                    // this menu is up, but let the game have it back on the title.
                    bool mainMenu = GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Menu;
                    if (!mainMenu)
                    {
                        // Looks up the InputDisableTimer field by reflection on each of these
                        // frames and sets it to 0.1, so it never runs out while the menu is up. If
                        // the field is not found, only the cursor is freed.
                        FieldInfo timer = AccessTools.Field(typeof(PlayerController), "InputDisableTimer");

                        if (timer != null && PlayerController.instance)
                            timer.SetValue(PlayerController.instance, 0.1f);

                        Cursor.lockState = CursorLockMode.None;
                        Cursor.visible = true;
                    }

                    if (Time.unscaledTime - _playersAt > 0.5f)
                    {
                        _playersAt = Time.unscaledTime;
                        _players = Game.Players();
                    }

                    RefreshMods();
                    // Guest permission is re-read on every frame a window is up.
                    _guestAllowed = Perms.AmAllowed();
                }
            }
            catch (Exception e)
            {
                // Only the message is logged, and the next frame's Update runs again normally.
                Plugin.Log.LogWarning("Update: " + e.Message);
            }
        }

        void Toggle()
        {
            // The cursor state is saved only when neither window was open. This way a state
            // already replaced by the players panel is not saved over the game's own.
            bool wasAny = _open || _modPanelOpen;
            _open = !_open;
            IsOpen = _open;    // static so other code can see the menu is up

            if (_open)
            {
                if (!wasAny) { _prevLock = Cursor.lockState; _prevVisible = Cursor.visible; }

                _players = Game.Players();
                _playersAt = Time.unscaledTime;
                RefreshMods(force: true);  // fresh numbers on open, rest refresh at 1.5s
                if (!_rectLoaded) { LoadRect(); _rectLoaded = true; }
                // The text fields are seeded from config only when empty, so edits survive closing
                // and reopening.
                if (_cashText == "") _cashText = Cfg.CashAmount.Value.ToString();
                if (_levelText == "") _levelText = Cfg.TargetLevel.Value.ToString();
                // _upgAmount is kept at 1 or more.
                if (_upgAmount < 1) _upgAmount = 1;
            }
            else
            {
                // Position and size are saved on every close.
                SaveRect();

                if (!_modPanelOpen)  // give the game its cursor back
                {
                    // A saved None lock is restored as Locked, and the cursor is shown only if it
                    // was both visible and unlocked before. E.g. saved (None, visible) gives
                    // (Locked, visible); saved (Confined, visible) gives (Confined, hidden).
                    Cursor.lockState = _prevLock == CursorLockMode.None ? CursorLockMode.Locked : _prevLock;
                    Cursor.visible = _prevVisible && _prevLock == CursorLockMode.None;
                }

                // _pendingLevel is dropped on close, as it is on a tab change in DrawWindow.
                _pendingLevel = null;
            }
        }

        void ToggleModPanel()
        {
            // For non-hosts the key does nothing; OnGUI closes a panel left open after losing
            // host.
            if (!Game.IsHost()) return;

            bool wasAny = _open || _modPanelOpen;
            _modPanelOpen = !_modPanelOpen;
            bool anyOpen = _open || _modPanelOpen;

            // The cursor is saved only when this call opens the first window.
            if (!wasAny && anyOpen) { _prevLock = Cursor.lockState; _prevVisible = Cursor.visible; }

            if (_modPanelOpen)
            {
                _players = Game.Players();
                // The player list is loaded at once on open rather than waiting for the 0.5-second
                // refresh.
                _playersAt = Time.unscaledTime;
            }

            if (wasAny && !anyOpen)  // last one closed: give the game its cursor back
            {
                Cursor.lockState = _prevLock == CursorLockMode.None ? CursorLockMode.Locked : _prevLock;
                Cursor.visible = _prevVisible && _prevLock == CursorLockMode.None;
            }
        }

        void LoadRect()
        {
            // LoadRect runs only on the first open; later opens keep the in-memory _rect.
            _winW = Cfg.MenuWidth.Value;
            _winH = Cfg.MenuHeight.Value;
            _rect = new Rect(Cfg.MenuX.Value, Cfg.MenuY.Value, _winW, _winH);
        }

        void SaveRect()
        {
            try
            {
                // _winW and _winH are stored rather than _rect's size, which OnGUI clamps to the
                // screen each frame. That keeps the size the user chose even on a smaller screen.
                Cfg.MenuX.Value = _rect.x;
                Cfg.MenuY.Value = _rect.y;
                Cfg.MenuWidth.Value = _winW;
                Cfg.MenuHeight.Value = _winH;
            }
            catch { /* config unavailable */ }
        }

        void OnGUI()
        {
            // Styles are built on the first OnGUI call, with _win null as the marker that they are
            // not built yet.
            if (_win == null) BuildStyles();

            // The overlay and the three HUDs are drawn before scaling is set up, so they are
            // unscaled and appear even with both windows closed.
            if (Rules.PerfOverlay != null && Rules.PerfOverlay.Value) DrawOverlay();
            LobbyStatus.Draw(_lbl, RFill);
            Autopilot.DrawHud(RFill);
            DrawConflictHud();
            if (!_open && !_modPanelOpen) return;

            // The whole UI is drawn scaled by Plugin.UiScale; layout works in
            // the scaled pixel space.
            Matrix4x4 saveMatrix = GUI.matrix;
            // Screen sizes are divided by ui to get the scaled space; e.g. a width of 1920 at
            // scale 1.5 gives 1280 units.
            float ui = Plugin.UiScale.Value;
            GUI.matrix = Matrix4x4.Scale(new Vector3(ui, ui, 1f));

            if (_open)
            {
                // Width stays between 640 and the screen width minus 8. Max keeps that upper bound
                // at 640 or more, so on a small screen Clamp never gets a max below its min.
                _rect.width = Mathf.Clamp(_winW, 640f, Mathf.Max(640f, Screen.width / ui - 8f));
                _rect.height = Mathf.Clamp(_winH, 420f, Mathf.Max(420f, Screen.height / ui - 8f));

                // The two windows use different ids. GUI.Window returns the rect as moved by
                // dragging.
                _rect = GUI.Window(4738900, _rect, DrawWindow, "", _win);

                // Keeps at least 120 by 60 units of the window on screen, so it can always be
                // dragged back.
                _rect.x = Mathf.Clamp(_rect.x, 0, Mathf.Max(0f, Screen.width / ui - 120f));
                _rect.y = Mathf.Clamp(_rect.y, 0, Mathf.Max(0f, Screen.height / ui - 60f));
            }

            if (_modPanelOpen)
            {
                if (Game.IsHost())
                {
                    _modPanelRect = GUI.Window(4738901, _modPanelRect, DrawModPanel, "", _win);

                    // The panel has no minimum size here, only a cap at the screen size minus 8.
                    _modPanelRect.width = Mathf.Min(_modPanelRect.width, Screen.width / ui - 8f);
                    _modPanelRect.height = Mathf.Min(_modPanelRect.height, Screen.height / ui - 8f);
                    _modPanelRect.x = Mathf.Clamp(_modPanelRect.x, 0, Mathf.Max(0f, Screen.width / ui - 120f));
                    _modPanelRect.y = Mathf.Clamp(_modPanelRect.y, 0, Mathf.Max(0f, Screen.height / ui - 60f));
                }
                else
                {
                    // A player who is no longer host has the panel closed here, and the game gets
                    // its cursor back when the main window is closed too.
                    _modPanelOpen = false;  // guests can't use this panel
                    if (!_open)
                    {
                        Cursor.lockState = _prevLock == CursorLockMode.None ? CursorLockMode.Locked : _prevLock;
                        Cursor.visible = _prevVisible && _prevLock == CursorLockMode.None;
                    }
                }
            }

            // Restores the previous matrix so the scale does not carry into other GUI drawing.
            GUI.matrix = saveMatrix;
        }

        void DrawOverlay()
        {
            // The size factor is clamped to 0.7–3; e.g. 2 gives font sizes 40 and 30.
            float s = Mathf.Clamp(Cfg.PerfOverlaySize.Value, 0.7f, 3f);
            int fpsSize = Mathf.RoundToInt(20f * s);
            int worstSize = Mathf.RoundToInt(15f * s);

            // Both styles are created anew on every call.
            GUIStyle fpsStyle = new GUIStyle(_lbl) { fontSize = fpsSize, fontStyle = FontStyle.Bold, wordWrap = false, alignment = TextAnchor.MiddleLeft };
            GUIStyle worstStyle = new GUIStyle(_lbl) { fontSize = worstSize, wordWrap = false, alignment = TextAnchor.MiddleLeft };

            // The FPS line is green at 50 fps or more, yellow from 30 and red below 30.
            Color fg = Perf.Fps >= 50 ? Col(0.55f, 0.95f, 0.55f, 1f) : (Perf.Fps >= 30 ? Col(1f, 0.85f, 0.35f, 1f) : Col(1f, 0.45f, 0.4f, 1f));
            fpsStyle.normal.textColor = fg;
            worstStyle.normal.textColor = Color.white;

            string line1 = Perf.Fps.ToString("0") + " fps   " + Perf.AvgMs.ToString("0.0") + " ms";
            string line2 = "worst frame " + Perf.WorstMs.ToString("0") + " ms";

            // The box is as wide as the wider line plus 24, with each line height set to its font
            // size plus a small gap.
            float boxW = Mathf.Max(fpsStyle.CalcSize(new GUIContent(line1)).x, worstStyle.CalcSize(new GUIContent(line2)).x) + 24f;
            float lineH = fpsSize + 8f;
            float lineH2 = worstSize + 6f;
            Rect back = new Rect(10f, 10f, boxW, lineH + lineH2 + 12f);
            RFill(back, Col(0f, 0f, 0f, 0.65f), 12);

            GUI.Label(new Rect(back.x + 12f, back.y + 6f, boxW, lineH), line1, fpsStyle);
            GUI.Label(new Rect(back.x + 12f, back.y + 6f + lineH, boxW, lineH2), line2, worstStyle);
        }

        // Where the game is right now: Solo or the player count, and the level name.
        string Where()
        {
            try
            {
                // Gives e.g. "Players 3/6" in a room or "Solo" otherwise, then the level name with
                // a leading "Level - " removed. Any exception gives an empty string.
                string room = PhotonNetwork.InRoom ? "Players " + PhotonNetwork.CurrentRoom.PlayerCount + "/" + PhotonNetwork.CurrentRoom.MaxPlayers : "Solo";
                string level = RunManager.instance && RunManager.instance.levelCurrent ? Regex.Replace(RunManager.instance.levelCurrent.name, "^Level - ", "") : "";
                return room + "   " + level;
            }
            catch { return ""; }
        }

        void DrawWindow(int id)
        {
            // _tipText is cleared at the start of each repaint and drawn by DrawTip at the end of
            // the window.
            _compact = false;
            if (Event.current.type == EventType.Repaint) _tipText = "";

            bool host = Game.IsHost();
            string[] tabs = host ? HostTabs : GuestTabs;
            // If the stored tab is not in the current list, e.g. after a change between host and
            // guest, the first tab is used.
            if (Array.IndexOf(tabs, _tabName) < 0) _tabName = tabs[0];

            GUI.Label(new Rect(22, 12, 300, 40), "LOBBY WARDEN", new GUIStyle(_lbl) { fontSize = 26, fontStyle = FontStyle.Bold, normal = { textColor = _th.Accent } });
            GUI.Label(new Rect(222, 21, 140, 26), "", new GUIStyle(_lbl) { fontSize = 16, fontStyle = FontStyle.Italic, normal = { textColor = _th.Dim } });

            // The width shrinks with the window, leaving 540 for the title on the left and the
            // close hint on the right.
            GUI.Label(new Rect(340, 16, _rect.width - 540f, 32), (host ? "HOST   " : "GUEST   ") + Where(), new GUIStyle(_lbl) { fontSize = 19, fontStyle = FontStyle.Bold, normal = { textColor = _th.Alt } });


            GUI.Label(new Rect(_rect.width - 190, 20, 175f, 24), Plugin.MenuKey.Value.ToString() + " = close", new GUIStyle(_h1) { alignment = TextAnchor.MiddleRight });
            Fill(new Rect(18, 56, _rect.width - 36, 1), _th.Line);

            GUILayout.BeginArea(new Rect(18, 66, _rect.width - 36f, _rect.height - 78f));
            GUILayout.BeginHorizontal();

            GUILayout.BeginVertical(GUILayout.Width(214f));
            // The tab change is applied only after EndArea, so one tab is drawn for the whole
            // call.
            string pick = null;

            // Picking a search result jumps straight to its tab.
            string typed = DrawSearchBox();
            if (typed != null && Array.IndexOf(tabs, typed) >= 0) pick = typed;

            foreach (string name in tabs)
            {
                string icon;
                TabIcons.TryGetValue(name, out icon);
                // Shows the translated name in upper case, but compares and stores the
                // untranslated name.
                if (NavItem(Lang.T(name).ToUpperInvariant(), icon, name == _tabName)) pick = name;
            }

            GUILayout.FlexibleSpace();

            GUILayout.Label(host
                ? "Everything is off until you switch it on. Players without the mod are affected too. All settings are also in the game's Mods menu."
                : "You are a guest here. Lobby Warden only works fully in your own lobby.", _hint);
            GUILayout.EndVertical();

            GUILayout.Space(10);

            GUILayout.BeginVertical();

            _scroll = GUILayout.BeginScrollView(_scroll);

            switch (_tabName)
            {
                case "Home": DrawHome(); break;
                case "Players": DrawPlayers(); break;
                case "Team upgrades": DrawUpgrades(); break;
                case "Cart options": DrawCartOptions(); break;
                case "Spawn": DrawSpawn(); break;
                case "Valuables": DrawValuables(); break;
                case "Round": DrawRound(); break;
                case "Rules": DrawRules(); break;
                case "Me": DrawMe(); break;
                case "Guest": DrawGuest(); break;
                case "Mod profiles": DrawProfiles(); break;
                // Any tab name not listed falls through to the settings page.
                default: DrawSettings(); break;
            }

            GUILayout.EndScrollView();
            DrawStatusBar();
            GUILayout.EndVertical();

            GUILayout.EndHorizontal();
            GUILayout.EndArea();

            if (pick != null && pick != _tabName)
            {
                _tabName = pick;
                // Switching tabs resets the scroll to the top.
                _scroll = new Vector2(0f, 0f);
                _pendingLevel = null;
            }

            // Resize grip in the bottom-right corner, unless the menu is locked.
            if (!Cfg.MenuLocked.Value)
            {
                Rect grip = new Rect(_rect.width - 30f, _rect.height - 30f, 28f, 28f);
                Color gc = Col(0.35f, 0.90f, 0.45f, 1f);

                // Draws a stepped triangle of 14 strips, each 2 high and right-aligned. The i-th
                // strip is 2(i+1) wide, growing from 2 at the top to 28 at the bottom.
                for (int i = 0; i < 14; i++)
                    Fill(new Rect(grip.xMax - (i + 1) * 2, grip.y + i * 2, (i + 1) * 2, 2f), gc);

                Event e = Event.current;

                // e.Use() keeps the press that starts a resize from reaching other controls.
                if (e.type == EventType.MouseDown && grip.Contains(e.mousePosition)) { _resizing = true; e.Use(); }

                if (_resizing)
                {
                    if (e.type == EventType.MouseDrag)
                    {
                        // Resizing changes _winW and _winH with a minimum of 760 x 460, and OnGUI
                        // then clamps the drawn rect to the screen.
                        _winW = Mathf.Max(760f, _winW + e.delta.x);
                        _winH = Mathf.Max(460f, _winH + e.delta.y);
                        e.Use();
                    }
                    // The new size is saved once, when the drag ends.
                    if (e.type == EventType.MouseUp) { _resizing = false; SaveRect(); }
                }
            }

            DrawTip();

            // Only the top 54-unit strip, the header above the divider line, drags the window.
            GUI.DragWindow(new Rect(0, 0, 10000, 54));
        }

        void DrawModPanel(int id)
        {
            // As in DrawWindow, the tip is cleared at the start of each repaint and drawn at the
            // end.
            if (Event.current.type == EventType.Repaint) _tipText = "";

            GUI.Label(new Rect(22f, 12f, 300f, 32f), "PLAYERS", new GUIStyle(_lbl) { fontSize = 22, fontStyle = FontStyle.Bold, normal = { textColor = _th.Accent } });

            string hotkeyNote = Cfg.PlayersPanelKey.Value == KeyCode.None ? "no hotkey set" : Cfg.PlayersPanelKey.Value + " = close";

            GUI.Label(new Rect(_modPanelRect.width - 190f, 18f, 175f, 24f), hotkeyNote, new GUIStyle(_h1) { alignment = TextAnchor.MiddleRight });

            // The X button closes through ToggleModPanel, so the cursor is restored when this was
            // the last open window.
            if (GUI.Button(new Rect(_modPanelRect.width - 34f, 10f, 24f, 24f), "X", _h2)) ToggleModPanel();

            Fill(new Rect(18f, 48f, _modPanelRect.width - 36f, 1f), _th.Line);

            GUILayout.BeginArea(new Rect(18f, 58f, _modPanelRect.width - 36f, _modPanelRect.height - 70f));

            GUILayout.BeginHorizontal();

            foreach (string t in ModPanelTabs)
            {
                if (Chip(t, t == _modPanelTab, GUILayout.Width(110f)))
                {
                    _modPanelTab = t;
                    // Switching tabs clears _modPanelKey.
                    _modPanelKey = null;
                }
            }

            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.Space(6);

            _modScroll = GUILayout.BeginScrollView(_modScroll);

            // An unknown tab name draws nothing in the scroll area.
            switch (_modPanelTab)
            {
                case "Players": DrawModPanelPlayers(); break;
                case "Banned players": DrawModPanelBlockList(); break;
                case "Actions": DrawModPanelHistory(); break;
                case "Settings": DrawModPanelSettings(); break;
            }

            GUILayout.EndScrollView();

            GUILayout.EndArea();

            DrawTip();

            // Only the top 46-unit strip, above the divider, drags the panel.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 46f));
        }
    }
}
