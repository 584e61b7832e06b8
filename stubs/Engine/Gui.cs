// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUILayout), Cursor and Screen, and for the
// Input System's Keyboard. Nothing is drawn: GUI records each control of the last OnGUI with its
// value and whether GUI.enabled was on, and a click or a slider value asked for by the host is
// answered by that control the next time it is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public sealed class GUILayoutOption(string kind, float value)
    {
        public override string ToString() => $"{kind} {value.ToString(CultureInfo.InvariantCulture)}";
    }

    public sealed class GuiControl(string kind, string text, string value, bool enabled)
    {
        public string Kind { get; } = kind;
        public string Text { get; } = text;
        public string Value { get; } = value;
        public bool Enabled { get; } = enabled;
        public override string ToString() =>
            $"{Kind,-7} {(Text.Length > 0 ? '"' + Text + '"' : "")}{(Value.Length > 0 ? " = " + Value : "")}{(Enabled ? "" : " (disabled)")}";
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static List<GuiControl> drawing = new();
        static readonly Dictionary<int, object> answers = new();
        static int lastFrame = -1;

        public static bool enabled { get; set; } = true;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color color { get; set; } = Color.white;

        /// <summary>The controls that the last frame's OnGUI drew, in order.</summary>
        public static IReadOnlyList<GuiControl> Drawn { get; private set; } = Array.Empty<GuiControl>();

        /// <summary>
        /// Finds the control with the given text (a slider by the label drawn before it), the first
        /// one after the control named after when given; -1 when none.
        /// </summary>
        static int Find(string text, string? after)
        {
            int start = after == null ? 0 : Drawn.ToList().FindIndex(c => c.Text == after) + 1;
            if (after != null && start == 0) return -1;
            for (int i = start; i < Drawn.Count; i++)
            {
                if (Drawn[i].Text == text && Drawn[i].Kind != "label") return i;
                if (Drawn[i].Text == text)
                    for (int j = i + 1; j < Drawn.Count && Drawn[j].Kind is "label" or "slider"; j++)
                        if (Drawn[j].Kind == "slider") return j;
            }
            return -1;
        }

        /// <summary>Makes the named button return true, or the named toggle flip, when next drawn.</summary>
        public static bool Click(string text, string? after = null)
        {
            int index = Find(text, after);
            if (index < 0 || !Drawn[index].Enabled || Drawn[index].Kind is not ("button" or "toggle")) return false;
            answers[index] = true;
            return true;
        }

        /// <summary>Makes the named slider return value when next drawn.</summary>
        public static bool Set(string text, float value, string? after = null)
        {
            int index = Find(text, after);
            if (index < 0 || !Drawn[index].Enabled || Drawn[index].Kind != "slider") return false;
            answers[index] = value;
            return true;
        }

        internal static object? Record(string kind, string text, string value)
        {
            if (lastFrame != Time.frameCount)
            {
                lastFrame = Time.frameCount;
                drawing = new List<GuiControl>();
            }
            int index = drawing.Count;
            drawing.Add(new GuiControl(kind, text, value, enabled));
            if (!answers.TryGetValue(index, out var answer)) return null;
            answers.Remove(index);
            return enabled ? answer : null;
        }

        internal static void EndFrame() => Drawn = lastFrame == Time.frameCount ? drawing : Array.Empty<GuiControl>();

        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        static string Show(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        public static GUILayoutOption Width(float width) => new("width", width);
        public static GUILayoutOption Height(float height) => new("height", height);

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            GUI.Record("window", text, "");
            func(id);
            return screenRect;
        }

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Record("label", text, "");
        public static void Box(string text, params GUILayoutOption[] options) => GUI.Record("box", text, "");
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Record("button", text, "") is true;
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) =>
            GUI.Record("toggle", text, value ? "on" : "off") is true ? !value : value;
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            GUI.Record("slider", "", Show(value)) is float answer ? Mathf.Clamp(answer, Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue)) : value;
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class KeyControl
    {
        int pressedFrame = -1;
        /// <summary>Presses the key in the coming frame.</summary>
        public void Press() => pressedFrame = Time.frameCount;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new();
        public KeyControl f8Key { get; } = new();
    }
}
