// Stand-in for the engine's uGUI (UnityEngine.UI) and IMGUI (UnityEngine.GUI): what IMGUI draws in a
// frame is recorded for the host's screen.
using System.Collections.Generic;

namespace UnityEngine
{
	public enum EventType { Repaint = 7 }
	public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

	public class Event
	{
		public static Event current { get; internal set; }
		public EventType type;
	}

	public static class GUI
	{
		internal static readonly List<string> drawn = new List<string>();
		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) =>
			drawn.Add($"texture {image.name} {image.width}x{image.height}");
	}
}

namespace UnityEngine.UI
{
	public class Text : MonoBehaviour { }
}
