/*
 * Provides the theme and the IMGUI widget kit that the host menu draws with. PickTheme turns the
 * configured base colours into a softened palette in _th, and BuildStyles rebuilds the rounded
 * textures and every GUIStyle from it, so it must run before any widget draws. Each widget
 * reserves a layout rect, paints itself only on Repaint using white rounded textures cached per
 * radius and tinted through GUI.color, then lays an invisible GUI.Button over the rect to catch
 * clicks. Sliders track drags in scaled screen coordinates through shared drag fields, and the
 * config helpers write an entry only when its value actually changes.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LobbyWarden
{
    // Built-in host menu drawn with IMGUI.
    internal partial class HostMenu : MonoBehaviour
    {
        internal static bool IsOpen;

        private bool _compact;
        /// <summary>
        /// Built in BuildStyles from the current theme; _btnSmall, _togSmall and _nameBig are
        /// created lazily from the others and reset to null there so they pick up the new theme.
        /// </summary>
        private GUIStyle _btnSmall, _togSmall, _nameBig, _win, _lbl, _h1, _h2, _hint, _field,
                         _btnText, _small, _tag, _tog, _cardTitle, _secTitle, _strong, _tipSt;
        /// <summary>
        /// Textures owned by this component: BuildStyles destroys the previous ones before
        /// replacing them, because HideAndDontSave textures are never unloaded automatically.
        /// </summary>
        private Texture2D _tWin, _tField, _tCard;
        private GUIStyle _cardSt;

        private string _modKey; private float _modAskedAt; private bool _modBan;

        private bool _open;
        private const float FixedW = 1100f, FixedH = 700f;
        private bool _rectLoaded;

        private bool _modPanelOpen; private Vector2 _modScroll;
        private string _modPanelKey; private float _modPanelAskedAt;

        private Vector2 _scroll; private float _playersAt;
        private Teleporter _tp;
        private CursorLockMode _prevLock; private bool _prevVisible;
        private bool _resizing;
        private ConfigEntry<KeyCode> _rebind; private bool _rebindMenu;
        private int _playersSub; private int _upgIdx; private bool _upgMulti; private int _reviveAt;
        /// <summary>
        /// Drag state shared by every IosSlider: the scaled screen x at press, the value at press,
        /// and the scaled track length. Only the slider holding hotControl reads them, so one set
        /// is enough.
        /// </summary>
        private ExtractionPoint _selEx; private float _dragStartX, _dragStartV, _dragTrack;

        private bool _scopeSel;

        private float _lvlAt; private bool _guestAllowed;
        private Game.LevelEntry _pendingLevel;
        private float _levelsTryAt;

        private List<Spawner.Entry> _spawnList;
        private int _shownTotal;
        private int _roundSub; private int _tpDest; private bool _spawnMulti; private int _setSub;
        private List<ConfigEntryBase> _allEntries;

        private bool _langOpen; // language dropdown (own popup, not inlined)
        private List<string> _profList; // profile list cache (for shortcut buttons)
        private Vector2 _optSearchScroll;
        private static List<Found> _autoFound;
        private bool _conflictLogged;
        private static bool _conflictHudShown;        // HUD warning (once per session)
        private float _hudUntil;

        private static Color Col(float r, float g, float b, float a = 1f) => new Color(r, g, b, a);

        // "Pastel" version of a colour: softens toward light and reduces saturation.
        // t=0 unchanged, t=1 very soft. V kept at least mid so it stays legible.
        private static Color Pastel(Color c, float t)
        {
            // Example with t = 1: saturation keeps 38% of its value, and brightness 0.5 moves 55%
            // of the way to 1, giving 0.775.
            Color.RGBToHSV(c, out float h, out float s, out float v);
            s = s * (1f - 0.62f * t);
            v = Mathf.Lerp(v, 1f, 0.55f * t);
            return Color.HSVToRGB(h, s, v);
        }

        private static Color Lighter(Color c, float t)
        {
            // Raises brightness only when it is below 0.44. With v = 0.1 and t = 0.5 it becomes
            // Lerp(0.1, 0.44, 0.5) = 0.27 and saturation is scaled by 0.8; a v already at or above
            // 0.44 is unchanged.
            Color.RGBToHSV(c, out float h, out float s, out float v);
            v = Mathf.Lerp(v, Mathf.Max(v, 0.44f), t);
            s *= 1f - 0.40f * t;
            return Color.HSVToRGB(h, s, v);
        }

        private static Theme MakeTheme(string name, Color bg0, Color accent0, Color alt0,
                                       float pastel, float light)
        {
            // Only the background is lightened; the accent and alt colours are softened by the
            // pastel factor. Card, Row and Line are then blended from the lightened background, so
            // all surfaces follow it.
            Color bg = Lighter(bg0, light);
            Color ac = Pastel(accent0, pastel);
            Color al = Pastel(alt0, pastel);
            return new Theme
            {
                Name = name,
                Bg = bg, Accent = ac, Alt = al,
                Card = Color.Lerp(bg, Color.white, 0.05f),
                Row = Color.Lerp(bg, Color.white, 0.11f),
                Line = Color.Lerp(bg, ac, 0.40f),
                Text = Col(0.96f, 0.97f, 0.95f), Dim = Col(0.72f, 0.74f, 0.74f),
                Good = Pastel(Col(0.42f, 0.92f, 0.45f), pastel * 0.8f),
                Info = Pastel(Col(0.40f, 0.78f, 1.00f), pastel * 0.8f),
                Warn = Pastel(Col(1.00f, 0.62f, 0.25f), pastel * 0.8f),
                Bad = Pastel(Col(1.00f, 0.40f, 0.38f), pastel * 0.8f),
            };
        }
        private static ThemeBase TB(string n, Color bg, Color a, Color alt) =>
            new ThemeBase { Name = n, Bg = bg, Accent = a, Alt = alt };

        // Round texture rendered on the CPU with a 1 px antialiased edge,
        // so the corners have soft edges.
        private static Texture2D RoundTexture(int r, Color c)
        {
            // The square is 2r+2 pixels, so the inner flat area is 2 px wide and a nine-slice
            // border of r stretches only that middle. Each pixel's alpha comes from its centre's
            // distance to the square [r, s-r].
            int s = 2 * r + 2;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var px = new Color[s * s];
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    float dx = x + 0.5f, dy = y + 0.5f;
                    float nx = Mathf.Clamp(dx, r, s - r), ny = Mathf.Clamp(dy, r, s - r);
                    float dist = Mathf.Sqrt((dx - nx) * (dx - nx) + (dy - ny) * (dy - ny));
                    // Example with r = 2 (s = 6): pixel (0,0) has centre (0.5,0.5), its nearest
                    // inner point is (2,2) at a distance of about 2.12, so alpha = 2 - 2.12 + 0.5
                    // ≈ 0.38. Pixels inside the inner square have distance 0, and 2.5 clamps to
                    // fully opaque.
                    float alpha = Mathf.Clamp01(r - dist + 0.5f); // AA over 1 px
                    px[y * s + x] = new Color(c.r, c.g, c.b, c.a * alpha);
                }
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        private static GUIStyle RoundStyle(int r)
        {
            // Cached per radius; the entry is rebuilt if either the style or its texture compares
            // null, which includes a texture Unity has already destroyed.
            if (_roundSt.TryGetValue(r, out var st) && st != null && _roundTex.TryGetValue(r, out var tex) && tex != null)
                return st;
            // The texture is white so RFill can give it any colour through GUI.color.
            var t = RoundTexture(r, Color.white);
            _roundTex[r] = t;
            st = new GUIStyle { border = new RectOffset(r, r, r, r) };
            st.normal.background = t;
            _roundSt[r] = st;
            return st;
        }

        private static void RFill(Rect rect, Color c, int radius)
        {
            // Draws only during Repaint, so it may be called on every IMGUI event without side
            // effects.
            if (Event.current.type != EventType.Repaint) return;
            // Radius is limited to half the shorter side and is never below 2. A 40x20 rect asked
            // for radius 17 gets 10; the inner Max keeps the upper bound at 2 for tiny rects so
            // Clamp stays valid.
            int r = Mathf.Clamp(radius, 2, Mathf.Max(2, Mathf.FloorToInt(Mathf.Min(rect.width, rect.height) / 2f)));
            Color prev = GUI.color;
            // Multiplies by the current GUI.color alpha, so a surrounding fade also fades the
            // fill.
            GUI.color = new Color(c.r, c.g, c.b, c.a * prev.a);
            RoundStyle(r).Draw(rect, GUIContent.none, false, false, false, false);
            GUI.color = prev;
        }

        private static void ROutline(Rect rect, Color fill, Color line, int radius)
        {
            // Fills the whole rect in the line colour, then paints the fill 1.5 px inside it with
            // a radius one smaller, leaving a 1.5 px rim visible as the outline.
            RFill(rect, line, radius);
            RFill(new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width - 3f, rect.height - 3f), fill, radius - 1);
        }

        /// <summary>
        /// Attaches the Teleporter to the same GameObject, so it lives and dies with the menu.
        /// </summary>
        private void Awake() { _tp = gameObject.AddComponent<Teleporter>(); }

        /// <summary>
        /// One-pixel solid texture; HideAndDontSave keeps it across scene loads, so whoever keeps
        /// it must destroy it.
        /// </summary>
        private static Texture2D Tex(Color c) { var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave }; t.SetPixel(0, 0, c); t.Apply(); return t; }

        // Chooses the theme by its config name (falls back to the first theme)
        private void PickTheme()
        {
            string name = Cfg.Theme.Value;
            // Theme names match case-insensitively; an unknown or empty name falls back to the
            // first entry of Themes.
            ThemeBase tb = Themes.FirstOrDefault(t => string.Equals(t.Name, name, System.StringComparison.OrdinalIgnoreCase))
                           ?? Themes[0];
            // The pastel and light strengths are clamped to 0..1 before use, so out-of-range
            // config values cannot push the HSV maths past its intended range.
            _th = MakeTheme(tb.Name, tb.Bg, tb.Accent, tb.Alt,
                            Mathf.Clamp01(Cfg.ThemePastel.Value), Mathf.Clamp01(Cfg.ThemeLight.Value));
        }

        private void BuildStyles()
        {
            PickTheme();
            // Old textures are destroyed before new ones are made; without this every rebuild
            // would leak three textures.
            if (_tWin != null) Destroy(_tWin);
            if (_tField != null) Destroy(_tField);
            if (_tCard != null) Destroy(_tCard);
            // Only the window background takes the configured opacity; the field and card textures
            // stay opaque.
            Color col = _th.Bg; col.a = Plugin.UiOpacity.Value;
            _tWin = RoundTexture(24, col);
            _tField = RoundTexture(9, Color.Lerp(_th.Bg, Color.black, 0.30f));
            _tCard = RoundTexture(16, _th.Card);
            // The styles made on demand from the ones below are made again from the new ones.
            _nameBig = _btnSmall = _togSmall = null;

            // Copies GUI.skin styles, which Unity only makes available inside OnGUI, so
            // BuildStyles has to be called from there.
            _cardSt = new GUIStyle(GUI.skin.box)
            {
                padding = new RectOffset(16, 16, 12, 14),
                margin = new RectOffset(0, 0, 6, 6),
                border = new RectOffset(16, 16, 16, 16),
            };
            _cardSt.normal.background = _tCard;

            _win = new GUIStyle(GUI.skin.window);
            _win.normal.background = _tWin; _win.onNormal.background = _tWin;
            // Window title text is made fully transparent and padding is zeroed, so the window
            // shows only its rounded background and whatever the menu draws itself.
            _win.normal.textColor = new Color(0, 0, 0, 0); _win.onNormal.textColor = new Color(0, 0, 0, 0);
            _win.padding = new RectOffset(0, 0, 0, 0);
            _win.border = new RectOffset(24, 24, 24, 24);

            // Base label style; the styles below copy it, so it has to be set up before them, and
            // _hint before _tipSt.
            _lbl = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = false, richText = false };
            _lbl.normal.textColor = _th.Text;

            _h1 = new GUIStyle(_lbl) { fontSize = 12, fontStyle = FontStyle.Bold };
            _h1.normal.textColor = _th.Dim;

            _h2 = new GUIStyle(_lbl) { fontSize = 15, fontStyle = FontStyle.Bold };
            _h2.normal.textColor = _th.Alt;

            _hint = new GUIStyle(_lbl) { fontSize = 12, wordWrap = true };
            _hint.normal.textColor = _th.Dim;

            _small = new GUIStyle(_lbl) { fontSize = 12 }; _small.normal.textColor = _th.Dim;
            _btnText = new GUIStyle(_lbl) { alignment = TextAnchor.MiddleCenter, fontSize = 13, fontStyle = FontStyle.Bold, padding = new RectOffset(10, 10, 6, 6), stretchWidth = true };
            _secTitle = new GUIStyle(_lbl) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            _strong = new GUIStyle(_lbl) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            _tipSt = new GUIStyle(_hint); _tipSt.normal.textColor = _th.Text;
            _cardTitle = new GUIStyle(_lbl) { fontSize = 15, fontStyle = FontStyle.Bold };
            _cardTitle.normal.textColor = Color.Lerp(_th.Text, _th.Accent, 0.30f);
            _tag = new GUIStyle(_lbl) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            _tag.normal.textColor = _th.Info;
            _tog = new GUIStyle(_lbl) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };

            _field = new GUIStyle(GUI.skin.textField) { fontSize = 14 };
            _field.normal.background = _tField; _field.focused.background = _tField; _field.hover.background = _tField;
            _field.normal.textColor = _th.Text; _field.focused.textColor = _th.Accent; _field.hover.textColor = _th.Text;
            _field.padding = new RectOffset(10, 10, 6, 6);
            _field.border = new RectOffset(9, 9, 9, 9);
        }

        private static void Fill(Rect r, Color c)
        {
            Color prev = GUI.color; GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        private static void Frame(Rect r, Color c)
        {
            // Four 1 px strips along the edges; the corner pixels are painted twice, which is
            // harmless for opaque colours.
            Fill(new Rect(r.x, r.y, r.width, 1), c);
            Fill(new Rect(r.x, r.yMax - 1, r.width, 1), c);
            Fill(new Rect(r.x, r.y, 1, r.height), c);
            Fill(new Rect(r.xMax - 1, r.y, 1, r.height), c);
        }

        /// <summary>
        /// Kind.Normal and any kind not listed fall back to the text colour.
        /// </summary>
        private Color KindColor(Kind k) => k switch
        {
            Kind.Good => _th.Good, Kind.Info => _th.Info, Kind.Warn => _th.Warn,
            Kind.Bad => _th.Bad, Kind.Accent => _th.Accent, _ => _th.Text,
        };

        private int UpgradeTotal(PlayerAvatar p)
        {
            int t = 0;
            // Any exception stops the loop and is swallowed, so the result is the sum of the
            // levels read before the failure, or 0.
            try { foreach (string n in Extras.UpgradeNames) t += Extras.UpgradeLevel(p, n); } catch { }
            return t;
        }

        // Label button: tinted in the kind's colour.
        private bool Button(string label, Kind kind = Kind.Normal, params GUILayoutOption[] o)
            => ButtonCore(label, KindColor(kind), kind == Kind.Normal, o);

        // Button with an explicit colour (e.g. upgrade and spawn entries).
        private bool ButtonCol(string label, Color c, params GUILayoutOption[] o)
            => ButtonCore(label, c, false, o);

        // Big "player name" style
        private GUIStyle NameBig()
            => _nameBig ?? (_nameBig = new GUIStyle(_h2) { fontSize = 20, fontStyle = FontStyle.Bold });

        /// <summary>
        /// Compact mode uses a smaller font and tighter padding; that style is cached until
        /// BuildStyles clears it.
        /// </summary>
        private GUIStyle BtnStyle() => _compact
            ? (_btnSmall ?? (_btnSmall = new GUIStyle(_btnText) { fontSize = 11, padding = new RectOffset(6, 6, 3, 3) }))
            : _btnText;

        // If the label doesn't fit in `width`, it shrinks the font until
        // it fits (nothing invades the next element); it stops at 'min'.
        private GUIStyle Fit(GUIStyle baseSt, string text, float width, int min = 9)
        {
            // A fontSize of 0 means the skin's default size in Unity, so 13 is assumed as the
            // starting point instead.
            int start = baseSt.fontSize > 0 ? baseSt.fontSize : 13;
            var st = new GUIStyle(baseSt) { wordWrap = false };
            var content = new GUIContent(text);
            int size = start;
            // Tries sizes from start down to min+1 and stops at the first that fits. If none fits,
            // the loop ends with size equal to min, which is used without being measured; with
            // start 13 and min 9, sizes 13 to 10 are tested and 9 is returned.
            for (; size > min; size--)
            {
                st.fontSize = size;
                if (st.CalcSize(content).x <= width) break;
            }
            st.fontSize = size;
            return st;
        }

        private bool ButtonCore(string label, Color c, bool normal, GUILayoutOption[] o)
        {
            // The label is translated before sizing, so the layout rect fits the translated text.
            label = Lang.T(label);
            GUIStyle st = BtnStyle();
            // The same rect is returned on the Layout and Repaint passes, which is why the drawing
            // and the click button below line up.
            Rect r = GUILayoutUtility.GetRect(new GUIContent(label), st, o);
            bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
            {
                // Normal buttons blend 6% of the colour into the row colour (22% on hover);
                // coloured kinds blend 20% (36% on hover).
                float t = normal ? 0.06f : 0.20f; // Normal buttons barely tinted; the other kinds more
                Color fill = Color.Lerp(_th.Row, c, hover ? t + 0.16f : t);
                Color line = normal ? _th.Line : Color.Lerp(_th.Row, c, 0.7f);
                // Disabled buttons keep their look at reduced alpha instead of switching to a
                // separate style.
                if (!GUI.enabled) { fill.a *= 0.5f; line.a *= 0.5f; c.a *= 0.4f; }
                ROutline(r, fill, hover ? c : line, 17);
                // Leaves 7 px on each side for the rounded edge before the label starts to shrink.
                var fst = Fit(st, label, r.width - 14f);
                fst.normal.textColor = normal ? _th.Text : Color.Lerp(c, Color.white, 0.22f);
                fst.Draw(r, new GUIContent(label), false, false, false, false);
            }
            // The invisible button after the painting catches the click; it reports true only on
            // the frame the click is released over the rect.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        // Toggle / filter: normal colour when OFF, accent when ON.
        private bool Chip(string label, bool on, params GUILayoutOption[] o)
        {
            label = Lang.T(label);
            // Always uses the regular button text style, so chips do not shrink in compact mode
            // the way buttons do.
            Rect r = GUILayoutUtility.GetRect(new GUIContent(label), _btnText, o);
            bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
            {
                Color fill = on
                    ? Color.Lerp(_th.Row, _th.Accent, 0.5f)
                    : Color.Lerp(_th.Row, Color.white, hover ? 0.10f : 0f);
                ROutline(r, fill, on ? _th.Accent : _th.Line, 17);
                var fst = Fit(_btnText, label, r.width - 14f);
                fst.normal.textColor = !GUI.enabled ? _th.Dim : (on ? _th.Accent : _th.Text);
                fst.Draw(r, new GUIContent(label), false, false, false, false);
            }
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        // Filter button with its own ON colour (e.g. categories).
        private bool ChipCol(string label, bool on, Color c, params GUILayoutOption[] o)
        {
            // The label is measured and drawn exactly as given, without going through Lang.T.
            Rect r = GUILayoutUtility.GetRect(new GUIContent(label), _btnText, o);
            bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
            {
                Color fill = on ? Color.Lerp(_th.Row, c, 0.5f) : Color.Lerp(_th.Row, Color.white, hover ? 0.10f : 0f);
                ROutline(r, fill, on ? c : _th.Line, 17);
                var fst = Fit(_btnText, label, r.width - 14f);
                fst.normal.textColor = !GUI.enabled ? _th.Dim : (on ? Color.Lerp(c, Color.white, 0.25f) : _th.Text);
                fst.Draw(r, new GUIContent(label), false, false, false, false);
            }
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        // Switch row: title + description + iOS toggle on a card. Returns the new value.
        private bool Switch(string title, string desc, bool value)
        {
            title = Lang.T(title); desc = Lang.T(desc);
            bool hasDesc = !string.IsNullOrEmpty(desc);
            // 52 px leaves room for a title and a description line; without a description the card
            // shrinks to 34 px and the title moves down to stay centred.
            float h = hasDesc ? 52f : 34f;                                // compact single-line when no description
            Rect card = GUILayoutUtility.GetRect(10f, h, GUILayout.ExpandWidth(true));
            bool hover = GUI.enabled && card.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
            {
                RFill(card, Color.Lerp(_th.Row, Color.white, hover ? 0.06f : 0f), 12);

                // iOS switch (vertically centred)
                Rect pill = new Rect(card.xMax - 60f, card.center.y - 13f, 46f, 26f);
                RFill(pill, value ? Color.Lerp(_th.Row, _th.Accent, 0.9f) : Col(0.42f, 0.43f, 0.47f), 13);
                RFill(new Rect(value ? pill.xMax - 24f : pill.x + 2f, pill.y + 2f, 22f, 22f),
                      Col(0.98f, 0.98f, 0.98f), 11);

                // _lbl's colour is changed only for this draw and set back to the theme text
                // colour below, so other labels that use _lbl are unaffected.
                _lbl.normal.textColor = GUI.enabled ? _th.Text : _th.Dim;
                // 80 px on the right is kept for the switch, so both title and description are
                // fitted to the width minus that.
                var tst = Fit(_lbl, title, card.width - 80f);            // long title shrinks instead of invading the switch
                tst.normal.textColor = _lbl.normal.textColor;
                GUI.Label(new Rect(card.x + 12f, card.y + (hasDesc ? 5 : 7), card.width - 80f, 22f), title, tst);
                if (hasDesc)                                     // description only if it exists
                    GUI.Label(new Rect(card.x + 12f, card.y + 26f, card.width - 80f, 24f), desc,
                              Fit(_hint, desc, card.width - 80f, 8));
                _lbl.normal.textColor = _th.Text;
            }
            // The whole card is the hit area, not just the pill; a click flips the value that is
            // returned.
            if (GUI.Button(card, GUIContent.none, GUIStyle.none)) value = !value;
            return value;
        }

        private void Sw(ConfigEntry<bool> e, string title, string desc)
        {
            bool next = Switch(title, desc, e.Value);
            // The entry is assigned only on a real toggle, not on every frame the switch is drawn.
            if (next != e.Value) e.Value = next;
            GUILayout.Space(2);
        }

        // Independent switch (own bool, e.g. Actions.GodMe)
        private bool SwVar(string title, string desc, bool v)
        {
            bool next = Switch(title, desc, v);
            GUILayout.Space(2);
            return next;
        }

        private void Card(string title, System.Action body)
        {
            GUILayout.BeginVertical(_cardSt);
            // Collapse state is keyed by the untranslated title, so it survives a language change,
            // and two cards with the same title open and close together.
            bool collapsed = _cardCollapsed.Contains(title);
            string head = (collapsed ? "+  " : "-  ") + Lang.T(title).ToUpperInvariant();
            // Manual header (clickable to collapse/expand)
            var hc = new GUIContent(head);
            Rect hr = GUILayoutUtility.GetRect(hc, _cardTitle);
            if (Event.current.type == EventType.Repaint)
            {
                // Faux-bold: draw twice with a slight offset.
                _cardTitle.Draw(hr, hc, false, false, false, false);
                Rect ob = hr; ob.x += 0.8f; _cardTitle.Draw(ob, hc, false, false, false, false);
            }
            // The header rect doubles as the collapse button; the click takes effect on the next
            // frame's draw.
            if (GUI.Button(hr, GUIContent.none, GUIStyle.none))
            {
                if (collapsed) _cardCollapsed.Remove(title);
                else _cardCollapsed.Add(title);
            }
            // When collapsed the body callback is not run at all, but Begin/EndVertical still pair
            // up, keeping the layout balanced.
            if (!collapsed) { GUILayout.Space(4); body(); }
            GUILayout.EndVertical();
        }

        private void Cols(System.Action left, System.Action right)
        {
            GUILayout.BeginHorizontal();
            // Both columns expand, so they share the free width with an 8 px gap between them.
            GUILayout.BeginVertical(GUILayout.ExpandWidth(true)); left(); GUILayout.EndVertical();
            GUILayout.Space(8);
            GUILayout.BeginVertical(GUILayout.ExpandWidth(true)); right(); GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        private void Hint(string t) => GUILayout.Label(t, _hint);
        private void Head(string t) => GUILayout.Label(t, _h2);

        // Snaps to a "round" slider step (0.1, 0.5, 1, 5, 10...).
        // Derives the precision from the format ("0.0" -> 1 decimal) and uses the smallest 1-2-5 step
        // that doesn't go below it.
        private static float NiceStep(float min, float max, string fmt)
        {
            int dec = 0;
            // Decimals are counted after the first dot in the format: "0.00" gives 2, while "0" or
            // null give 0, so the minimum step is 1.
            int dot = fmt == null ? -1 : fmt.IndexOf('.');
            if (dot >= 0) dec = fmt.Length - dot - 1;
            float minStep = Mathf.Pow(10f, -dec);
            // Aims for about 100 steps across the range, but never below the format's precision.
            float raw = Mathf.Max(minStep, (max - min) / 100f);
            float pow = Mathf.Pow(10f, Mathf.Floor(Mathf.Log10(raw)));
            float f = raw / pow;
            // Example: range 0..3 with "0.00" gives minStep 0.01 and raw 0.03, so pow is 0.01, f =
            // 3, mult is 5 and the step is 0.05. Range 0..1000 with "0" gives raw 10, f = 1 and a
            // step of 10.
            float mult = f <= 1f ? 1f : (f <= 2f ? 2f : (f <= 5f ? 5f : 10f));
            return Mathf.Max(minStep, mult * pow);
        }

        // The host menu can be a window or a panel while the same IMGUI code works for both.
        // Sliders must convert the current mouse position; otherwise they read the window-local position again.
        private float WinX() => _open ? _rect.x : _modPanelRect.x;

        // iOS-style slider: translucent track with accent fill and a white thumb with soft shadow.
        // Dragging maintains a continuous offset (no snap-to-pointer jump), when step is given, it snaps
        // to 'round' numbers (no endless floats).
        private float IosSlider(float v, float min, float max, float step = 0f)
        {
            // Each call claims a fresh control ID, so sliders must be drawn in the same order on
            // every event for hotControl to keep pointing at the right one.
            Rect r = GUILayoutUtility.GetRect(10f, 30f,
                GUILayout.ExpandWidth(true), GUILayout.MinWidth(150f), GUILayout.Height(30f));
            int id = GUIUtility.GetControlID(FocusType.Passive);
            // The track is inset 13 px on each side so the thumb, about 24 px wide, stays inside
            // the rect at both ends.
            float left = r.x + 13f, right = r.xMax - 13f, track = Mathf.Max(1f, right - left);
            Event e = Event.current;

            if (GUI.enabled)
            {
                // Mouse x in scaled screen space: the menu's screen x plus the local x, times
                // UiScale (never below 0.01).
                float mx = (WinX() + e.mousePosition.x) * Mathf.Max(0.01f, Plugin.UiScale.Value);
                if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition))
                {
                    GUIUtility.hotControl = id;
                    // A press jumps the value to the clicked point and snaps it; later drags move
                    // relative to this value, so the thumb does not jump again.
                    v = Snap(Mathf.Lerp(min, max, Mathf.Clamp01((e.mousePosition.x - left) / track)), min, max, step);
                    // The track length is scaled the same way as the mouse x so both are in one
                    // space; the 20 px floor keeps a very short track from making drags far too
                    // sensitive.
                    _dragStartX = mx; _dragStartV = v; _dragTrack = Mathf.Max(20f, track * Mathf.Max(0.01f, Plugin.UiScale.Value));
                    GUI.changed = true; e.Use();
                }
                else if (e.type == EventType.MouseDrag && GUIUtility.hotControl == id)
                {
                    // Example: scaled track 200, range 0..10, drag 50 px right from a start of 3
                    // gives 3 + 50/200 × 10 = 5.5, which is then clamped and snapped.
                    v = Snap(Mathf.Clamp(_dragStartV + (mx
                        - _dragStartX) / _dragTrack * (max - min), min, max), min, max, step);
                    GUI.changed = true; e.Use();
                }
                else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
                { GUIUtility.hotControl = 0; e.Use(); }
            }

            if (e.type == EventType.Repaint)
            {
                // When min equals max the fill fraction is 0, which avoids dividing by zero.
                float t = Mathf.Approximately(max, min) ? 0f : Mathf.Clamp01((v - min) / (max - min));
                bool drag = GUIUtility.hotControl == id;
                bool hov = r.Contains(e.mousePosition);
                float cy = r.center.y;

                RFill(new Rect(left, cy - 3f, track, 6f), Color.Lerp(_th.Row, Color.white, 0.18f), 3); // empty track
                // The fill is at least 6 px, so even the minimum value shows a rounded cap at the
                // left.
                float fw = Mathf.Max(6f, track * t);
                RFill(new Rect(left, cy - 3f, fw, 6f), GUI.enabled ? _th.Accent : Color.Lerp(_th.Accent, _th.Row, 0.6f), 3); // fill

                // The thumb is 24 px, grows to 25 on hover and 26 while dragged; its shadow is
                // drawn first, shifted down and slightly larger.
                float d = drag ? 26f : (hov ? 25f : 24f);
                float tx = left + track * t;
                Rect th = new Rect(tx - d * 0.5f, cy - d * 0.5f, d, d);
                RFill(new Rect(th.x - 1f, th.y + 1f, d + 2f, d + 3f), new Color(0f, 0f, 0f, 0.28f), 14); // shadow
                RFill(th, GUI.enabled ? Color.white : new Color(0.75f, 0.75f, 0.78f), 14);                // thumb
            }
            return v;
        }

        private static float Snap(float v, float min, float max, float step)
        {
            // A step of 0 or less returns the value unchanged and unclamped; callers pass values
            // already clamped to min..max.
            if (step <= 0f) return v;
            // Snaps relative to min, not zero: min 0 and step 0.05 turn 0.137 into round(2.74) ×
            // 0.05 = 0.15, and the result is clamped back into range.
            return Mathf.Clamp(min + Mathf.Round((v - min) / step) * step, min, max);
        }

        private float Slide(string label, float v, float min, float max, string fmt = "0.00")
        {
            GUILayout.BeginHorizontal();
            string lbl = Lang.T(label);
            // The label sits in a fixed 220 px column and is fitted to 214 px, shrinking no
            // smaller than size 10, so every slider in a card lines up.
            GUILayout.Label(lbl, Fit(_lbl, lbl, 214f, 10), GUILayout.Width(220f)); // long label shrinks in its column
            // The slider step comes from the display format, so dragging lands on values that the
            // format can show exactly.
            v = IosSlider(v, min, max, NiceStep(min, max, fmt));
            GUILayout.Label(v.ToString(fmt), _h2, GUILayout.Width(70f));       // always visible
            GUILayout.EndHorizontal();
            return v;
        }

        private void SlideCfg(ConfigEntry<float> e, string label, float min, float max, string fmt = "0.00")
        {
            float v = Slide(label, e.Value, min, max, fmt);
            // Approximately keeps float noise from rewriting the config entry when the user did
            // not move the slider.
            if (!Mathf.Approximately(v, e.Value)) e.Value = v;
        }

        private void SlideCfg(ConfigEntry<int> e, string label, int min, int max)
        {
            // The "0" format gives a step of at least 1, so drags already land on whole numbers;
            // the rounding turns the float back into an int before it is compared.
            int v = Mathf.RoundToInt(Slide(label, e.Value, min, max, "0"));
            if (v != e.Value) e.Value = v;
        }
    }
}
