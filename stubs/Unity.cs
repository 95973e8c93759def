// A stand-in for the few Unity types that the mod calls; it is not Unity, and it draws nothing.
namespace UnityEngine {
	public struct Vector2 {
		public float x, y;

		public Vector2(float x, float y) {
			this.x = x;
			this.y = y;
		}
	}

	public struct Rect {
		public float x, y, width, height;

		public Rect(float x, float y, float width, float height) {
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
		}

		public float xMax { get { return x + width; } }
		public float yMax { get { return y + height; } }
		public float yMin {
			get { return y; }
			set { height += y - value; y = value; }
		}
	}

	public static class GUI {
		public static void BeginGroup(Rect position) { }
		public static void EndGroup() { }
	}

	public enum EventType { Layout, Repaint, MouseDown }

	public class Event {
		public static Event current = new Event();
		public EventType type;
	}

	public static class Mathf {
		public static float Clamp01(float value) {
			return value < 0f ? 0f : value > 1f ? 1f : value;
		}
	}
}
