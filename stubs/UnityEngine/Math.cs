/*
 * Stand-in for the Unity engine's value types and maths: Vector3, Mathf, Color, Rect, Screen and
 * Time, with only the members that the plugin calls. Not the engine; plain code for the host here.
 */
using System;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float sqrMagnitude => x * x + y * y + z * z;

        /// <summary>
        /// Scales the vector to length 1; a vector too short to have a direction becomes zero.
        /// Example: (3, 0, 4) becomes (0.6, 0, 0.8).
        /// </summary>
        public void Normalize()
        {
            float length = Mathf.Sqrt(sqrMagnitude);
            this = length > 1e-5f ? this * (1f / length) : new Vector3(0, 0, 0);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
    }

    public static class Mathf
    {
        public const float Rad2Deg = (float)(180.0 / Math.PI);

        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
        public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }
        public static float Clamp01(float value) { return value < 0f ? 0f : value > 1f ? 1f : value; }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        /// <summary>
        /// Wraps t into [0, length). Example: Repeat(1.25, 1) is 0.25 and Repeat(-0.25, 1) is 0.75.
        /// </summary>
        public static float Repeat(float t, float length) { return t - (float)Math.Floor(t / length) * length; }
        /// <summary>
        /// Rounds halves to the even integer, as the engine does. Example: 12.5 gives 12, 13.5 gives 14.
        /// </summary>
        public static int RoundToInt(float f) { return (int)Math.Round(f, MidpointRounding.ToEven); }
        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
        public static int CeilToInt(float f) { return (int)Math.Ceiling(f); }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    /// <summary>
    /// The host's screen in pixels; the host side may set another size. Example: 1920 by 1080.
    /// </summary>
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>
    /// Seconds of game time, advanced only by PlayerLoop.Frame.
    /// </summary>
    public static class Time
    {
        public static float time { get; internal set; }
    }
}
