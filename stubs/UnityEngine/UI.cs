// Stand-in for the engine's uGUI (UnityEngine.UI) and IMGUI (UnityEngine.GUI): what IMGUI draws in a
// frame is recorded for the host's screen.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum EventType { Repaint = 7 }
	public enum ScaleMode { ScaleAndCrop, ScaleToFit }

	public class Event
	{
		public static Event current { get; internal set; }
		public EventType type;
	}

	public enum FontStyle { Normal, Bold }

	public class RectOffset
	{
		public int left, right, top, bottom;
		public RectOffset(int left, int right, int top, int bottom) { (this.left, this.right, this.top, this.bottom) = (left, right, top, bottom); }
	}

	public class GUIStyleState
	{
		public Texture2D background;
		public Color textColor;
	}

	public class GUIStyle
	{
		public GUIStyleState normal = new GUIStyleState(), onNormal = new GUIStyleState(), hover = new GUIStyleState(), onHover = new GUIStyleState();
		public int fontSize;
		public FontStyle fontStyle;
		public RectOffset padding = new RectOffset(0, 0, 0, 0);
		public bool richText, wordWrap;
		public float fixedHeight;
		public GUIStyle() { }
		public GUIStyle(GUIStyle other)
		{
			(fontSize, fontStyle, padding, richText, wordWrap, fixedHeight) = (other.fontSize, other.fontStyle, other.padding, other.richText, other.wordWrap, other.fixedHeight);
			(normal.background, normal.textColor) = (other.normal.background, other.normal.textColor);
		}
	}

	public class GUISkin
	{
		public GUIStyle box = new GUIStyle(), label = new GUIStyle(), toggle = new GUIStyle(), button = new GUIStyle(), textField = new GUIStyle();
	}

	public class GUIContent
	{
		public static readonly GUIContent none = new GUIContent();
	}

	public sealed class GUILayoutOption { }

	/// <summary>Immediate-mode GUI: each control is recorded for the host's screen as it is drawn, and
	/// the host's `click LABEL` / `set LABEL VALUE` reach the first control of the next frame that LABEL
	/// names: its own text (or, without one, the label before it), or the labels of its row and its
	/// text, or words of its row's labels followed by its text.</summary>
	public static class GUI
	{
		internal static readonly List<string> drawn = new List<string>();
		public static GUISkin skin { get; } = new GUISkin();
		public static int depth;
		static string lastLabel = "", row, pending, pendingValue;

		/// <summary>A new frame: nothing drawn yet.</summary>
		internal static void BeginFrame()
		{
			drawn.Clear();
			lastLabel = "";
			row = null;
		}

		/// <summary>The host's request that no control took in the frame just drawn; it is dropped.</summary>
		internal static string Unanswered()
		{
			string left = pending;
			pending = null;
			return left;
		}

		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) =>
			drawn.Add($"texture {image.name} {image.width}x{image.height}");

		/// <summary>The host's click (value null) or set, for the next frame's controls.</summary>
		internal static void Answer(string label, string value) { pending = label.Trim(); pendingValue = value; }

		/// <summary>Records a control and returns the host's value for it, when it is the one asked for.</summary>
		internal static string Control(string kind, string text, string shown)
		{
			text = Plain(text);
			string label = text.Length > 0 ? text : lastLabel, context = row ?? lastLabel;
			drawn.Add(kind + " " + label + (shown != null ? ": " + shown : ""));
			// `set` reaches the controls that hold a value, `click` the buttons and toggles.
			if (pending == null || (pendingValue != null ? shown == null : kind == "slider" || kind == "field")) return null;
			bool named = label.StartsWith(pending, StringComparison.OrdinalIgnoreCase)
				|| (context + " " + text).StartsWith(pending, StringComparison.OrdinalIgnoreCase)
				|| (text.Length > 0 && pending.EndsWith(" " + text) && context.Contains(pending.Substring(0, pending.Length - text.Length - 1)));
			if (!named) return null;
			string value = pendingValue ?? "";
			pending = null;
			return value;
		}

		internal static void Label(string text)
		{
			lastLabel = Plain(text);
			if (row != null) row = (row + " " + lastLabel).Trim();
			drawn.Add("label " + lastLabel);
		}

		internal static void Row(bool begin) => row = begin ? "" : null;

		/// <summary>A value the control cannot take: reported, and the control keeps its own.</summary>
		internal static T Refuse<T>(string value, T keep)
		{
			Debug.LogWarning($"[host] '{value}' is not a value for that control");
			return keep;
		}

		static string Plain(string text) => System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]+>", "").Trim();

		public static bool Button(Rect position, string text, GUIStyle style) => Control("button", text, null) != null;
		public static void Box(Rect position, GUIContent content, GUIStyle style) { }
	}

	public static class GUILayout
	{
		public static GUILayoutOption Width(float width) => new GUILayoutOption();
		public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(text);
		public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Control("button", text, null) != null;
		public static bool Toggle(bool value, string text, GUIStyle style) =>
			GUI.Control("toggle", text, value ? "on" : "off") is string set
				? set.Length == 0 ? !value : bool.TryParse(set, out bool on) ? on : GUI.Refuse(set, value) : value;
		public static float HorizontalSlider(float value, float leftValue, float rightValue) =>
			GUI.Control("slider", "", value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)) is string set
				? float.TryParse(set, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v)
					? Mathf.Clamp(v, leftValue, rightValue) : GUI.Refuse(set, value) : value;
		public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) =>
			GUI.Control("field", "", text) ?? text;
		public static void Space(float pixels) { }
		public static void FlexibleSpace() { }
		public static void BeginHorizontal(params GUILayoutOption[] options) => GUI.Row(true);
		public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GUI.Row(true);
		public static void EndHorizontal() => GUI.Row(false);
		public static void BeginVertical(params GUILayoutOption[] options) { }
		public static void EndVertical() { }
		public static void BeginArea(Rect screenRect) { }
		public static void EndArea() { }
		public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
		public static void EndScrollView() { }
	}
}

namespace UnityEngine.UI
{
	public class Text : MonoBehaviour { }
}
