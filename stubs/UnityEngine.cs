/*
 * Stand-in for the game engine's UnityEngine namespace: only the vector and math members that the
 * add-on and the other stand-ins call, computed for real.
 */
using System;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float sqrMagnitude => x * x + y * y + z * z;

        /// <summary>
        /// A vector too short to have a direction normalizes to zero.
        /// </summary>
        public Vector3 normalized
        {
            get
            {
                float magnitude = (float)Math.Sqrt(sqrMagnitude);
                return magnitude > 1E-05f ? this * (1f / magnitude) : new Vector3(0f, 0f, 0f);
            }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() => "(" + x.ToString("0.00") + ", " + y.ToString("0.00") + ", " + z.ToString("0.00") + ")";
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);

        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;

        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);

        public override bool Equals(object obj) => obj is Vector2 other && this == other;

        public override int GetHashCode() => x.GetHashCode() * 397 ^ y.GetHashCode();
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;

        public static int RoundToInt(float f) => (int)Math.Round(f);
    }
}
