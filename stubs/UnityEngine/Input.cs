// Stands in for the engine's input (keys, touches, IME) and, as Device, for the keyboard and mouse: command lines drive them between frames.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum KeyCode { None, A, C, D, H, M, R, S, W, Alpha1, Alpha2, Alpha3, UpArrow, DownArrow, LeftArrow, RightArrow, Space, Return, Escape, F2, F6, F7, F11, F12 }
    public enum TouchPhase { Began, Moved, Ended, Canceled }
    /// <summary>0 is the engine's Auto, the default.</summary>
    public enum IMECompositionMode { On = 1 }

    public struct Touch
    {
        public int fingerId { get; }
        public TouchPhase phase { get; }
        public Vector2 position { get; }
    }

    public class Input
    {
        Input() { }
        public static bool GetKey(KeyCode key) { return Device.Held(key); }
        public static bool GetKeyDown(KeyCode key) { return Device.Down(key); }
        /// <summary>No touch screen here.</summary>
        public static int touchCount => 0;
        public static Touch GetTouch(int index) { throw new ArgumentException("Index out of bounds."); }
        public static Vector2 compositionCursorPos { get; set; }
        public static IMECompositionMode imeCompositionMode { get; set; }
    }

    /// <summary>
    /// The input device stand-in (not an engine member): command lines, queued from any thread and applied between
    /// frames in order. screen | click &lt;text&gt; | type &lt;text&gt; | key &lt;KeyCode&gt; | hold &lt;KeyCode&gt; &lt;seconds&gt; |
    /// wait &lt;seconds&gt; | quit. A command that gives input (click, type, key, hold) takes its frame: the next
    /// command is applied before the frame after it. A hold does not delay the commands after it.
    /// </summary>
    public static class Device
    {
        /// <summary>A text drawn in a repaint; field marks a text field, name is its control name.</summary>
        internal struct Item { public string text; public Rect rect; public bool field; public string name; }

        static readonly Queue<string> commands = new Queue<string>();
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        static readonly Dictionary<KeyCode, float> holds = new Dictionary<KeyCode, float>();
        static float waitUntil;
        internal static List<Item> items = new List<Item>();
        /// <summary>This frame's click, in screen pixels (y down); the pointer stays at the last click.</summary>
        internal static Vector2? click;
        internal static Vector2 mouse;
        /// <summary>Typed text not yet taken by the focused field.</summary>
        internal static string typed;

        /// <summary>The texts drawn in the last repaint with their screen rectangles, in drawing order.</summary>
        public static IReadOnlyList<(string text, Rect rect)> Drawn => items.Select(d => (d.text, d.rect)).ToList();

        public static void Command(string line) { lock (commands) commands.Enqueue(line); }

        internal static bool Held(KeyCode key) => pressed.Contains(key) || holds.ContainsKey(key);
        internal static bool Down(KeyCode key) => pressed.Contains(key);

        internal static void BeforeFrame()
        {
            foreach (var key in holds.Where(h => h.Value <= Time.time).Select(h => h.Key).ToList()) holds.Remove(key);
            while (Time.time >= waitUntil)
            {
                string line;
                lock (commands) { if (commands.Count == 0) return; line = commands.Dequeue(); }
                if (Apply(line)) return;
            }
        }

        /// <summary>Applies one command line; true when it gives input to this frame.</summary>
        static bool Apply(string line)
        {
            line = line.Trim('\r', '\n').TrimStart();
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space), arg = space < 0 ? "" : line.Substring(space + 1);
            string[] args = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "": return false;
                case "screen":
                    var o = new StringBuilder();
                    o.Append("screen: ").Append(items.Count).Append(" texts\n");
                    foreach (var d in items)
                        o.Append(string.Format(CultureInfo.InvariantCulture, "  {0:0} {1:0} {2:0} {3:0}  {4}{5}\n", d.rect.x, d.rect.y, d.rect.width, d.rect.height,
                            d.field ? "<field" + (d.name == null ? "" : " " + d.name) + "> " : "", Shown(d.text)));
                    Console.Out.Write(o); Console.Out.Flush();
                    return false;
                case "click":
                    // By the text as screen shows it; a text field also by its control name (an empty field has no text).
                    int i = items.FindLastIndex(d => Shown(d.text) == arg);
                    if (i < 0) i = items.FindLastIndex(d => d.field && d.name == arg);
                    if (i < 0) { Console.WriteLine("click: nothing drawn with the text \"" + arg + "\""); return false; }
                    click = mouse = items[i].rect.center;
                    return true;
                case "type":
                    typed = (typed ?? "") + arg;
                    return true;
                case "key" when args.Length == 1 && Key(args[0], out var key):
                    pressed.Add(key);
                    return true;
                case "hold" when args.Length == 2 && Key(args[0], out var key) && Seconds(args[1], out float seconds):
                    pressed.Add(key); holds[key] = Time.time + seconds;
                    return true;
                case "wait" when args.Length == 1 && Seconds(args[0], out float seconds):
                    waitUntil = Time.time + seconds;
                    return false;
                case "quit":
                    Application.Quit(0);
                    return true;
                default:
                    Console.WriteLine("device: not understood: " + line);
                    return false;
            }
        }

        /// <summary>A text on one line, as screen prints it and click matches it.</summary>
        static string Shown(string text) => text.Replace("\n", "\\n");
        static bool Key(string name, out KeyCode key) => Enum.TryParse(name, true, out key) && Enum.IsDefined(key);
        static bool Seconds(string text, out float seconds) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) && seconds >= 0;

        internal static void AfterFrame()
        {
            pressed.Clear(); click = null;
            if (typed != null) { Console.WriteLine("type: no focused text field took \"" + typed + "\""); typed = null; }
        }

        internal static void ResetState()
        {
            lock (commands) commands.Clear();
            pressed.Clear(); holds.Clear(); waitUntil = 0;
            items = new List<Item>(); click = null; mouse = default; typed = null;
            Input.compositionCursorPos = default; Input.imeCompositionMode = default;
            GUI.ResetState();
        }
    }
}
