// Host side of the IMGUI stand-in (no Unity counterpart): runs the OnGUI passes, lays out GUILayout controls with a
// plain cursor, delivers driven clicks, typing and slider presses, and records the text each Repaint draws.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class GUIHost
    {
        enum ItemKind { Text, Field, Slider, Window }
        class Item { public ItemKind kind; public string text, name, label, mark = ""; public Rect screenRect; public int scope, serial; public float scale; }
        class Btn { public Rect screenRect; public int scope; public bool on; }
        class Group
        {
            public bool horiz, area; public float x, y, w, cx, cy, h, outerW; public int serial, child;
            public RectOffset pad; public List<(float want, float min)> ents = new(); public List<float> alloc;
        }
        class Scope { public int key, groups, ids, fields; public Vector2 off; public Rect last; public Stack<Group> stack = new(); }

        const int Top = int.MinValue;
        static readonly Vector2 Away = new Vector2(-10000f, -10000f);
        static List<Item> _items = new(), _shown = new();
        static readonly List<Btn> _btns = new();
        static readonly Dictionary<(int, int), List<(float, float)>> _measure = new();
        static readonly List<(EventType t, Vector2 p, int scope)> _queue = new();
        static (int scope, int serial, string text)? _typing;
        static Scope _sc;
        internal static string NextName, Focus;

        // ---------------- driver API ----------------

        // One OnGUI frame: Layout, then (event, Layout) for each queued mouse event, then Repaint, which is recorded.
        public static void RunOnGUI(Action callAll)
        {
            var q = _queue.ToList(); _queue.Clear();
            Pass(EventType.Layout, Away, 0, callAll);
            _typing = null;
            foreach (var e in q) { Pass(e.t, e.p, e.scope, callAll); Pass(EventType.Layout, Away, 0, callAll); }
            _items = new List<Item>(); _btns.Clear();
            Pass(EventType.Repaint, Away, 0, callAll);
            // A button with no text over it (a bare tick box) is listed as "o", so it can be clicked too.
            _items.RemoveAll(b => b.text == null && b.kind == ItemKind.Text && _items.Any(i => i.text != null && i.kind == ItemKind.Text && i.scope == b.scope && b.screenRect.Contains(i.screenRect.center)));
            foreach (var it in _items) { it.text ??= "o"; it.mark = Mark(it); }
            _shown = _items;
        }

        // Exact text first, then ignoring case, then contains (case-sensitive, then not). Texts over a button win.
        public static bool Click(string text, int nth = 1)
        {
            var it = Find(_shown.Where(i => i.kind == ItemKind.Text).ToList(), i => i.text, text, nth);
            if (it == null) return false;
            Press(it.screenRect.center, it.scope);
            return true;
        }

        // Next frame, the field named `label` (SetNextControlName) or drawn right after the text `label` returns `text`.
        public static bool Type(string label, string text)
        {
            var fields = _shown.Where(i => i.kind == ItemKind.Field).ToList();
            var it = fields.FirstOrDefault(i => i.name == label) ?? Find(fields, i => i.label, label, 1);
            if (it == null) return false;
            _typing = (it.scope, it.serial, text ?? "");
            return true;
        }

        // Presses the slider drawn after the text `label` at `fraction` of its track (13 px thumb inset at each end).
        public static bool Slide(string label, float fraction)
        {
            var it = Find(_shown.Where(i => i.kind == ItemKind.Slider).ToList(), i => i.label, label, 1);
            if (it == null) return false;
            float inset = 13f * it.scale;
            Press(new Vector2(it.screenRect.x + inset + Mathf.Clamp01(fraction) * (it.screenRect.width - 2 * inset), it.screenRect.center.y), it.scope);
            return true;
        }

        // What the last Repaint drew, in order: "== Title ==", "[btn] text" (over an enabled button), "[off] text"
        // (over a disabled one only), "text", "[field LABEL: text]", "[slider]".
        public static List<string> ScreenLines() => _shown.Select(i => i.kind switch
        {
            ItemKind.Window => "== " + i.text + " ==",
            ItemKind.Field => "[field " + (i.name ?? i.label) + ": " + i.text + "]",
            ItemKind.Slider => "[slider]",
            _ => i.mark + i.text.Replace("\r", "").Replace("\n", " / "),
        }).ToList();

        static Item Find(List<Item> items, Func<Item, string> key, string want, int nth)
        {
            Func<string, bool>[] tiers =
            {
                s => s == want, s => string.Equals(s, want, StringComparison.OrdinalIgnoreCase),
                s => s.Contains(want), s => s.Contains(want, StringComparison.OrdinalIgnoreCase),
            };
            foreach (var t in tiers)
            {
                var m = items.Where(i => t(key(i) ?? "")).ToList();
                if (m.Any(i => i.mark == "[btn] ")) m = m.Where(i => i.mark == "[btn] ").ToList();
                if (m.Count >= nth && nth > 0) return m[nth - 1];
            }
            return null;
        }

        static void Press(Vector2 p, int scope)
        {
            _queue.Add((EventType.MouseDown, p, scope));
            _queue.Add((EventType.MouseUp, p, scope));
        }

        static string Mark(Item it)
        {
            if (it.kind != ItemKind.Text) return "";
            var c = it.screenRect.center;
            var hit = _btns.Where(b => b.scope == it.scope && b.screenRect.Contains(c)).ToList();
            return hit.Any(b => b.on) ? "[btn] " : hit.Count > 0 ? "[off] " : "";
        }

        static void Pass(EventType t, Vector2 p, int target, Action callAll)
        {
            Event.current = new Event { type = t, screen = p, target = target };
            GUI.matrix = Matrix4x4.identity; GUI.color = Color.white; GUI.enabled = true; NextName = null;
            _sc = NewScope(Top, Vector2.zero, new Rect(0, 0, Screen.width, Screen.height), null);
            try { callAll(); }
            catch (Exception e) { Console.WriteLine("[GUI] OnGUI threw: " + e); }
            finally { Event.current = null; _sc = null; }
        }

        static Scope NewScope(int key, Vector2 off, Rect r, RectOffset pad)
        {
            var s = new Scope { key = key, off = off };
            pad ??= new RectOffset();
            s.stack.Push(new Group { x = pad.left, y = pad.top, cx = pad.left, cy = pad.top, w = r.width - pad.horizontal, pad = new RectOffset() });
            return s;
        }

        // ---------------- coordinates ----------------

        static float Sx => GUI.matrix.m00 == 0 ? 1f : GUI.matrix.m00;
        static float Sy => GUI.matrix.m11 == 0 ? 1f : GUI.matrix.m11;
        static Vector2 Off => _sc == null ? Vector2.zero : _sc.off;

        /// <summary>
        /// Only the scale and translation of GUI.matrix are used, and a zero scale counts as 1;
        /// Unity applies the whole matrix, including rotation and skew.
        /// </summary>
        static Rect ToScreen(Rect r) => new Rect((r.x + Off.x) * Sx + GUI.matrix.m03, (r.y + Off.y) * Sy + GUI.matrix.m13, r.width * Sx, r.height * Sy);
        internal static Vector2 ToLocal(Vector2 p) => new Vector2((p.x - GUI.matrix.m03) / Sx - Off.x, (p.y - GUI.matrix.m13) / Sy - Off.y);

        // ---------------- controls ----------------

        static bool Repaint => Event.current?.type == EventType.Repaint;

        static void Add(ItemKind kind, Rect r, string text)
        {
            string label = null;
            if (kind == ItemKind.Field || kind == ItemKind.Slider)
                label = _items.LastOrDefault(i => i.kind == ItemKind.Text && i.text != null && i.scope == _sc.key)?.text ?? "";
            _items.Add(new Item { kind = kind, text = text, label = label, screenRect = ToScreen(r), scope = _sc.key, scale = Sx });
        }

        internal static void DrawText(Rect r, string text)
        {
            if (!Repaint || string.IsNullOrWhiteSpace(text)) return;
            var last = _items.Count > 0 ? _items[^1] : null;
            var screenRect = ToScreen(r);
            // a faux-bold second draw of the same text a pixel or two aside is one item
            if (last != null && last.kind == ItemKind.Text && last.text == text && last.scope == _sc.key
                && Math.Abs(last.screenRect.x - screenRect.x) < 2f && Math.Abs(last.screenRect.y - screenRect.y) < 2f) return;
            Add(ItemKind.Text, r, text);
        }

        internal static int ControlID(bool slider)
        {
            NextName = null;
            int id = unchecked(_sc.key * 31 + ++_sc.ids);
            if (slider && Repaint) Add(ItemKind.Slider, _sc.last, null);
            return id == 0 ? 1 : id;
        }

        // Takes the press it contains (when enabled); true on the release that ends its own press, inside its rect.
        internal static bool Button(Rect r, string text)
        {
            int id = ControlID(false);
            var e = Event.current;
            if (e.type == EventType.Repaint)
            {
                DrawText(r, text);
                if (string.IsNullOrEmpty(text)) _items.Add(new Item { kind = ItemKind.Text, screenRect = ToScreen(r), scope = _sc.key, scale = Sx });
                _btns.Add(new Btn { screenRect = ToScreen(r), scope = _sc.key, on = GUI.enabled });
            }
            else if (e.type == EventType.MouseDown && GUI.enabled && r.Contains(e.mousePosition))
            { GUIUtility.hotControl = id; e.Use(); }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
            { GUIUtility.hotControl = 0; e.Use(); return r.Contains(e.mousePosition); }
            return false;
        }

        /// <summary>
        /// Driven typing replaces the whole text at once, in whichever pass first reaches the
        /// matching field, and cut to maxLength; Unity changes a text field only through key events
        /// sent to the focused control.
        /// </summary>
        internal static string Field(Rect r, string text, int maxLength)
        {
            string name = NextName;
            int serial = _sc.fields++;
            ControlID(false);
            var e = Event.current;
            text ??= "";
            if (_typing is { } t && t.scope == _sc.key && t.serial == serial && GUI.enabled)
            {
                text = maxLength >= 0 && t.text.Length > maxLength ? t.text.Substring(0, maxLength) : t.text;
                Focus = name ?? ""; _typing = null; GUI.changed = true;
            }
            if (e.type == EventType.MouseDown && GUI.enabled && r.Contains(e.mousePosition)) { Focus = name ?? ""; e.Use(); }
            if (e.type == EventType.Repaint)
            {
                Add(ItemKind.Field, r, text);
                _items[^1].name = name; _items[^1].serial = serial;
            }
            return text;
        }

        /// <summary>
        /// The window function runs at once, inside the caller's pass, and the rect comes back
        /// unchanged; Unity calls window functions after the rest of OnGUI and lets GUI.DragWindow
        /// move the rect.
        /// </summary>
        internal static Rect Window(int id, Rect r, GUI.WindowFunction func, string title, GUIStyle style)
        {
            var prev = _sc; var e = Event.current; var saved = e.type;
            // a driven click goes only to the window it was aimed at
            bool mask = e.target != 0 && e.target != id && saved is EventType.MouseDown or EventType.MouseUp or EventType.MouseDrag;
            if (mask) e.type = EventType.Ignore;
            _sc = NewScope(id, r.position, r, style?.padding);
            if (e.type == EventType.Repaint) Add(ItemKind.Window, new Rect(0, 0, r.width, r.height), string.IsNullOrEmpty(title) ? "window " + id : title);
            try { func(id); }
            finally { _sc = prev; if (mask && e.type == EventType.Ignore) e.type = saved; }
            return r;
        }

        internal static Rect LastRect => _sc?.last ?? default;

        // ---------------- layout ----------------

        static Group Cur => _sc.stack.Peek();
        static bool Layout => Event.current?.type == EventType.Layout;

        // Reserves x, y and width in the current group; want < 0 means "expand".
        static (float x, float y, float w) Place(float want, float min)
        {
            var g = Cur;
            if (!g.horiz) return (g.x, g.cy, want < 0 ? Math.Max(min, g.w) : want);
            int i = g.child++;
            if (Layout) g.ents.Add((want, min));
            float w = want >= 0 ? want : g.alloc != null && i < g.alloc.Count ? g.alloc[i] : Math.Max(min, g.x + g.w - g.cx);
            return (g.cx, g.y, w);
        }

        static void Advance(float w, float h)
        {
            var g = Cur;
            if (g.horiz) { g.cx += w; g.h = Math.Max(g.h, h); }
            else { g.cy += h; g.h = g.cy - g.y; }
        }

        static (float w, bool fix, bool exp, float min, float h, bool fixH) Opts(GUILayoutOption[] o, float w, float h, bool exp)
        {
            bool fix = false, fixH = false; float min = 0;
            if (o != null)
                foreach (var x in o)
                    switch (x.kind)
                    {
                        case 0: w = x.value; fix = true; break;
                        case 1: h = x.value; fixH = true; break;
                        case 2: min = x.value; break;
                        default: exp = x.value != 0; break;
                    }
            return (w, fix, exp, min, h, fixH);
        }

        internal static Rect Next(float w, float h, bool expand, GUILayoutOption[] o, Func<float, float> heightFor = null)
        {
            var p = Opts(o, w, h, expand);
            var (x, y, width) = Place(p.fix ? p.w : p.exp ? -1 : p.w, p.min);
            if (heightFor != null && !p.fixH) p.h = heightFor(width);
            var r = new Rect(x, y, width, p.h);
            Advance(width, p.h);
            _sc.last = r;
            return r;
        }

        // pixels < 0: a flexible space (takes the free width of a row, nothing in a column)
        internal static void Space(float pixels)
        {
            if (pixels < 0) { if (Cur.horiz) Next(0, 0, true, null); }
            else if (Cur.horiz) Next(pixels, 0, false, null);
            else Next(0, pixels, false, null);
        }

        internal static void BeginGroup(bool horiz, GUIStyle style, GUILayoutOption[] o)
        {
            var p = Opts(o, 0, 0, true);
            var (x, y, w) = Place(p.fix ? p.w : -1, p.min);
            var pad = style?.padding ?? new RectOffset();
            var g = new Group
            {
                horiz = horiz, pad = pad, outerW = w, serial = _sc.groups++,
                x = x + pad.left, y = y + pad.top, cx = x + pad.left, cy = y + pad.top, w = w - pad.horizontal,
            };
            if (horiz && _measure.TryGetValue((_sc.key, g.serial), out var m)) g.alloc = Alloc(m, g.w);
            _sc.stack.Push(g);
        }

        /// <summary>
        /// Areas here only shift the origin, relative to the nearest enclosing area, and nothing is
        /// clipped; Unity's BeginArea also clips what is drawn inside it.
        /// </summary>
        internal static void BeginArea(Rect r)
        {
            var a = _sc.stack.FirstOrDefault(g => g.area);
            float ax = a?.x ?? 0, ay = a?.y ?? 0;
            _sc.stack.Push(new Group { area = true, pad = new RectOffset(), serial = _sc.groups++, x = ax + r.x, y = ay + r.y, cx = ax + r.x, cy = ay + r.y, w = r.width });
        }

        internal static void EndGroup()
        {
            if (_sc.stack.Count <= 1) return;
            var g = _sc.stack.Pop();
            if (g.area) return;
            if (g.horiz && Layout) _measure[(_sc.key, g.serial)] = g.ents;
            float h = g.h + g.pad.vertical;
            var (x, y) = (g.x - g.pad.left, g.y - g.pad.top);
            Advance(g.outerW, h);
            _sc.last = new Rect(x, y, g.outerW, h);
        }

        // Width for each child of a row: fixed ones keep theirs, the expanding ones share what is left.
        static List<float> Alloc(List<(float want, float min)> ents, float w)
        {
            float fixedSum = ents.Where(e => e.want >= 0).Sum(e => e.want);
            int n = ents.Count(e => e.want < 0);
            float share = n > 0 ? Math.Max(0f, w - fixedSum) / n : 0f;
            return ents.Select(e => e.want >= 0 ? e.want : Math.Max(e.min, share)).ToList();
        }

        // ---------------- text metrics (rough: 0.55 em a character) ----------------

        static float Fs(GUIStyle s) => s != null && s.fontSize > 0 ? s.fontSize : 13f;
        /// <summary>
        /// Line height is 1.3 font sizes, rounded, and a style with no font size counts as 13;
        /// Unity takes both from the font itself.
        /// </summary>
        static float LineH(GUIStyle s) => Mathf.Round(Fs(s) * 1.3f);

        internal static Vector2 Measure(GUIStyle s, string text)
        {
            var lines = (text ?? "").Split('\n');
            var pad = s?.padding ?? new RectOffset();
            return new Vector2(lines.Max(l => l.Length) * Fs(s) * 0.55f + pad.horizontal, lines.Length * LineH(s) + pad.vertical);
        }

        internal static float WrappedHeight(GUIStyle s, string text, float width)
        {
            var pad = s?.padding ?? new RectOffset();
            float inner = Math.Max(1f, width - pad.horizontal);
            // Each line split on newlines wraps by character count alone, to ceil(length × 0.55 em
            // / inner width) rows, so words are never kept whole the way Unity's word wrap keeps
            // them.
            int n = (text ?? "").Split('\n').Sum(l => Math.Max(1, (int)Math.Ceiling(l.Length * Fs(s) * 0.55f / inner)));
            return n * LineH(s) + pad.vertical;
        }
    }
}
