// Stand-in for Unity: vectors, rectangles, colours, gradients, Mathf and Random.
using System;

namespace UnityEngine
{
	public struct Vector2
	{
		public float x, y;

		public Vector2(float x, float y) { this.x = x; this.y = y; }

		public static Vector2 zero { get { return new Vector2(0, 0); } }
		public static Vector2 one { get { return new Vector2(1, 1); } }
		public float magnitude { get { return (float)Math.Sqrt(x * x + y * y); } }
		public Vector2 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }

		public static float Distance(Vector2 a, Vector2 b) { return (a - b).magnitude; }
		public static float Dot(Vector2 a, Vector2 b) { return a.x * b.x + a.y * b.y; }

		public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
		public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
		public static Vector2 operator -(Vector2 a) { return new Vector2(-a.x, -a.y); }
		public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
		public static Vector2 operator /(Vector2 a, float d) { return new Vector2(a.x / d, a.y / d); }
		public static bool operator ==(Vector2 a, Vector2 b) { return a.x == b.x && a.y == b.y; }
		public static bool operator !=(Vector2 a, Vector2 b) { return !(a == b); }
		public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
		public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0); }
		public override bool Equals(object other) { return other is Vector2 && this == (Vector2)other; }
		public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2); }
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

		public static Vector3 forward { get { return new Vector3(0, 0, 1); } }
		public static Vector3 back { get { return new Vector3(0, 0, -1); } }

		public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
		public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
		public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
	}

	public struct Quaternion
	{
		/// <summary>The rotation about z, in degrees: UI elements turn only in the screen's plane.</summary>
		public float z;

		public static Quaternion Euler(float x, float y, float z) { return new Quaternion { z = z }; }
	}

	public struct Rect
	{
		public float x, y, width, height;

		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

		public float xMin { get { return x; } }
		public float xMax { get { return x + width; } }
		public float yMin { get { return y; } }
		public float yMax { get { return y + height; } }
		public Vector2 size { get { return new Vector2(width, height); } }
		public Vector2 center { get { return new Vector2(x + width / 2, y + height / 2); } }
	}

	public struct Color
	{
		public float r, g, b, a;

		public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

		public static Color red { get { return new Color(1, 0, 0, 1); } }
		public static Color yellow { get { return new Color(1, 0.92f, 0.016f, 1); } }
	}

	public struct GradientColorKey
	{
		public Color color;
		public float time;

		public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
	}

	public class Gradient
	{
		public GradientColorKey[] colorKeys = new GradientColorKey[0];

		/// <summary>The colour at time, blended linearly between the two keys around it.</summary>
		public Color Evaluate(float time)
		{
			if (colorKeys.Length == 0) return new Color(1, 1, 1, 1);
			GradientColorKey previous = colorKeys[0];
			if (time <= previous.time) return previous.color;
			foreach (GradientColorKey key in colorKeys)
			{
				if (time <= key.time)
				{
					float t = (time - previous.time) / (key.time - previous.time);
					Color p = previous.color, k = key.color;
					return new Color(p.r + (k.r - p.r) * t, p.g + (k.g - p.g) * t, p.b + (k.b - p.b) * t, p.a + (k.a - p.a) * t);
				}
				previous = key;
			}
			return previous.color;
		}
	}

	public static class Mathf
	{
		public const float Rad2Deg = (float)(180 / Math.PI);

		public static float Abs(float f) { return Math.Abs(f); }
		public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }
		public static int FloorToInt(float f) { return (int)Math.Floor(f); }
		public static int CeilToInt(float f) { return (int)Math.Ceiling(f); }
		public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }
	}

	public static class Random
	{
		static readonly System.Random source = new System.Random();

		/// <summary>Between 0 and 1, both included.</summary>
		public static float value { get { return (float)source.Next(0, (1 << 24) + 1) / (1 << 24); } }
		public static float Range(float min, float max) { return min + (max - min) * value; }
		/// <summary>From min up to max, max left out.</summary>
		public static int Range(int min, int max) { return max <= min ? min : source.Next(min, max); }
	}
}
