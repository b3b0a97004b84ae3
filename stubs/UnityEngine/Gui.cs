// Stands in for the engine's immediate-mode GUI (GUI, styles, skin, events): nothing is drawn; each repaint's texts and screen rectangles are kept for the device (Input.cs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class ScriptableObject : Object { }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, Repaint = 7, Layout = 8 }
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter, MiddleRight }
    public enum TextAlignment { Center }
    public enum ScaleMode { StretchToFill, ScaleToFit }

    public sealed class Event
    {
        /// <summary>The type of an event a control has taken (the engine's Used).</summary>
        internal const EventType Used = (EventType)12;
        readonly EventType kind;
        readonly Vector2 screenPoint;
        internal bool used;

        internal Event(EventType kind, Vector2 screenPoint) { this.kind = kind; this.screenPoint = screenPoint; }
        /// <summary>The event being handled; null outside OnGUI.</summary>
        public static Event current { get; internal set; }
        public EventType type => used ? Used : kind;
        /// <summary>In the current GUI space: through the inverse of GUI.matrix, less the group offsets.</summary>
        public Vector2 mousePosition => GUI.ToLocal(screenPoint);
        public void Use() { if (kind != EventType.Repaint && kind != EventType.Layout) used = true; }
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public GUIContent() : this("") { }
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; }
    }

    public sealed class GUIStyleState
    {
        internal GUIStyleState() { }
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    public sealed class GUIStyle
    {
        public static readonly GUIStyle none = new GUIStyle();
        internal GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; padding = other.padding;
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            hover = new GUIStyleState { background = other.hover.background, textColor = other.hover.textColor };
        }
        public Font font { get; set; }
        /// <summary>0 is the default size, 13.</summary>
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyleState hover { get; } = new GUIStyleState();

        float Size => fontSize > 0 ? fontSize : 13;
        /// <summary>No glyphs here: a CJK or full-width character is about the font size wide, others a little over half.</summary>
        float CharWidth(char c) => c >= '\u2e80' ? Size : Size * .55f;

        public Vector2 CalcSize(GUIContent content)
        {
            float width = 0, line = 0; int lines = 1;
            foreach (char c in content.text ?? "")
                if (c == '\n') { lines++; line = 0; }
                else width = Math.Max(width, line += CharWidth(c));
            return new Vector2(width + padding.left + padding.right, lines * Size * 1.2f + padding.top + padding.bottom);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (!wordWrap) return CalcSize(content).y;
            width -= padding.left + padding.right;
            float line = 0; int lines = 1;
            foreach (char c in content.text ?? "")
            {
                float w = CharWidth(c);
                if (c == '\n' || line > 0 && line + w > width) { lines++; line = c == '\n' ? 0 : w; }
                else line += w;
            }
            return lines * Size * 1.2f + padding.top + padding.bottom;
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        internal GUISkin() { }
        public GUIStyle box { get; } = new GUIStyle { alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
        public GUIStyle button { get; } = new GUIStyle { alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
        public GUIStyle label { get; } = new GUIStyle { wordWrap = true, normal = { textColor = Color.white } };
        public GUIStyle textField { get; } = new GUIStyle { normal = { textColor = Color.white } };
    }

    public class GUI
    {
        /// <summary>A group or scroll view: its origin and clip rectangle, both in the space GUI.matrix maps to the screen.</summary>
        struct Group { public Vector2 offset; public Rect clip; }

        static readonly List<Group> groups = new List<Group>();
        static readonly Dictionary<Behaviour, int> depths = new Dictionary<Behaviour, int>(ReferenceEqualityComparer.Instance);
        static GUISkin defaultSkin;
        static List<Device.Item> recording;
        static Behaviour script, hotScript, focusScript;
        static int controls, hotId, focusId;
        static string nextName, focusName;

        GUI() { }

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        /// <summary>The running script's depth: lower depths are drawn later (on top) and take input first, from the next frame.</summary>
        public static int depth { get; set; }
        public static GUISkin skin => defaultSkin ??= new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) { Record(position, text, false, null); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { Record(position, content.text, false, null); }
        public static void Box(Rect position, string text) { Record(position, text, false, null); }
        public static void Box(Rect position, string text, GUIStyle style) { Record(position, text, false, null); }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }

        public static bool Button(Rect position, string text, GUIStyle style) { return DoButton(position, text); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { return DoButton(position, content.text); }

        static bool DoButton(Rect position, string text)
        {
            int id = ++controls; nextName = null;
            Record(position, text, false, null);
            return enabled && Press(position, id);
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) { return DoField(position, text, maxLength, null); }
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style) { return DoField(position, password, maxLength, maskChar); }

        /// <summary>A press in the field focuses it; the device's typed text goes into the focused field, up to maxLength.</summary>
        static string DoField(Rect position, string text, int maxLength, char? mask)
        {
            int id = ++controls; string name = nextName; nextName = null;
            text ??= "";
            if (enabled)
            {
                var e = Event.current;
                if (e.type == EventType.MouseDown && position.Contains(e.mousePosition))
                { focusName = name; focusScript = name == null ? script : null; focusId = id; }
                Press(position, id);
                bool focused = name != null ? name == focusName : ReferenceEquals(focusScript, script) && focusId == id;
                if (focused && Device.typed != null)
                {
                    int room = maxLength < 0 ? int.MaxValue : Math.Max(0, maxLength - text.Length);
                    text += Device.typed.Length > room ? Device.typed.Substring(0, room) : Device.typed;
                    Device.typed = null;
                }
            }
            Record(position, mask == null ? text : new string(mask.Value, text.Length), true, name);
            return text;
        }

        /// <summary>The engine's hot control: a press that starts on a control and is released inside it; both events are used.</summary>
        static bool Press(Rect position, int id)
        {
            var e = Event.current;
            if (e.type == EventType.MouseDown && position.Contains(e.mousePosition)) { hotScript = script; hotId = id; e.Use(); }
            else if (e.type == EventType.MouseUp && ReferenceEquals(hotScript, script) && hotId == id)
            { hotScript = null; e.Use(); return position.Contains(e.mousePosition); }
            return false;
        }

        public static void SetNextControlName(string name) { nextName = string.IsNullOrEmpty(name) ? null : name; }
        public static void FocusControl(string name) { focusName = string.IsNullOrEmpty(name) ? null : name; focusScript = null; }

        public static void BeginGroup(Rect position) { Push(position, Vector2.zero); }
        public static void EndGroup() { if (groups.Count > 0) groups.RemoveAt(groups.Count - 1); }

        /// <summary>The content is offset by the scroll position, clamped to the view's extent, and clipped to position.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            scrollPosition = new Vector2(Math.Clamp(scrollPosition.x, 0, Math.Max(0, viewRect.width - position.width)),
                Math.Clamp(scrollPosition.y, 0, Math.Max(0, viewRect.height - position.height)));
            Push(position, scrollPosition + new Vector2(viewRect.x, viewRect.y));
            return scrollPosition;
        }
        public static void EndScrollView() { EndGroup(); }

        static void Push(Rect position, Vector2 scroll)
        {
            var origin = Unclip(new Vector2(position.x, position.y));
            var clip = new Rect(origin.x, origin.y, position.width, position.height);
            if (groups.Count > 0) clip = Intersect(clip, groups[^1].clip);
            groups.Add(new Group { offset = origin - scroll, clip = clip });
        }

        /// <summary>From the current group's space to the space GUI.matrix maps (group offsets only).</summary>
        internal static Vector2 Unclip(Vector2 point) => groups.Count == 0 ? point : point + groups[^1].offset;

        /// <summary>A screen point in the current GUI space; outside the current group's clip it is far away, so no control there takes it.</summary>
        internal static Vector2 ToLocal(Vector2 screen)
        {
            var p = matrix.inverse.MultiplyPoint3x4(new Vector3(screen.x, screen.y, 0));
            var point = new Vector2(p.x, p.y);
            if (groups.Count == 0) return point;
            return groups[^1].clip.Contains(point) ? point - groups[^1].offset : new Vector2(-100000, -100000);
        }

        static Rect Intersect(Rect a, Rect b)
        {
            float x = Math.Max(a.x, b.x), y = Math.Max(a.y, b.y);
            return new Rect(x, y, Math.Min(a.xMax, b.xMax) - x, Math.Min(a.yMax, b.yMax) - y);
        }

        /// <summary>Keeps a drawn text during Repaint: its rectangle clipped by the groups, then the bounding box of its corners through GUI.matrix.</summary>
        static void Record(Rect position, string text, bool field, string name)
        {
            if (recording == null || Event.current.type == EventType.Layout || !field && string.IsNullOrEmpty(text)) return;
            var origin = Unclip(new Vector2(position.x, position.y));
            var r = new Rect(origin.x, origin.y, position.width, position.height);
            if (groups.Count > 0) r = Intersect(r, groups[^1].clip);
            if (r.width <= 0 || r.height <= 0) return;
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (var corner in new[] { new Vector3(r.x, r.y, 0), new Vector3(r.xMax, r.y, 0), new Vector3(r.x, r.yMax, 0), new Vector3(r.xMax, r.yMax, 0) })
            {
                var p = matrix.MultiplyPoint3x4(corner);
                x0 = Math.Min(x0, p.x); y0 = Math.Min(y0, p.y); x1 = Math.Max(x1, p.x); y1 = Math.Max(y1, p.y);
            }
            recording.Add(new Device.Item { text = text ?? "", rect = new Rect(x0, y0, x1 - x0, y1 - y0), field = field, name = name });
        }

        /// <summary>
        /// One frame of GUI events, as the engine sends them: for a click, MouseDown then MouseUp (input goes to the
        /// top script first and stops once used), then Repaint; each event is preceded by Layout for scripts using layout.
        /// </summary>
        internal static void RunPass(List<Behaviour> scripts)
        {
            var order = scripts.OrderByDescending(s => depths.TryGetValue(s, out int d) ? d : 0).ToList();
            try
            {
                if (Device.click is Vector2 point)
                {
                    Send(order, EventType.MouseDown, point);
                    Send(order, EventType.MouseUp, point);
                    hotScript = null;
                }
                recording = new List<Device.Item>();
                Send(order, EventType.Repaint, Device.mouse);
                Device.items = recording;
            }
            finally { recording = null; Event.current = null; script = null; Begin(); }
        }

        static void Send(List<Behaviour> order, EventType type, Vector2 point)
        {
            var layout = new Event(EventType.Layout, point);
            foreach (var s in order) if (!(s is MonoBehaviour m) || m.useGUILayout) Call(s, layout);
            var e = new Event(type, point);
            bool input = type == EventType.MouseDown || type == EventType.MouseUp;
            for (int i = 0; i < order.Count && !e.used; i++) Call(order[input ? order.Count - 1 - i : i], e);
        }

        static void Call(Behaviour s, Event e)
        {
            Begin();
            depth = depths.TryGetValue(s, out int d) ? d : 0;
            script = s; Event.current = e;
            s.Invoke("OnGUI");
            if (depth != 0) depths[s] = depth; else depths.Remove(s);
        }

        /// <summary>The state the engine resets for each OnGUI call.</summary>
        static void Begin()
        {
            matrix = Matrix4x4.identity; color = backgroundColor = Color.white; enabled = true;
            groups.Clear(); controls = 0; nextName = null;
        }

        internal static void ResetState()
        {
            Begin(); depths.Clear(); depth = 0;
            hotScript = focusScript = null; focusName = null;
        }
    }

    public class GUIUtility
    {
        GUIUtility() { }
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { AroundPivot(pivotPoint, Quaternion.Euler(0, 0, angle), Vector3.one); }
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint) { AroundPivot(pivotPoint, Quaternion.identity, new Vector3(scale.x, scale.y, 1)); }

        /// <summary>As the engine does: the pivot gets the group offsets but not GUI.matrix, and the turn is applied after (outside) the current matrix.</summary>
        static void AroundPivot(Vector2 pivotPoint, Quaternion rotation, Vector3 scale)
        {
            var p = GUI.Unclip(pivotPoint);
            var t = new Vector3(p.x, p.y, 0);
            GUI.matrix = Matrix4x4.TRS(t, rotation, scale) * Matrix4x4.TRS(-t, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }
}
