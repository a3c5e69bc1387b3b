// Stand-in for GTA V and ScriptHookVDotNet (v2 API): the vector type the mod calls.
using System;

namespace GTA.Math
{
    public struct Vector3
    {
        static readonly Random random = new Random();
        public float X, Y, Z;

        public Vector3(float x, float y, float z)
        {
            X = x; Y = y; Z = z;
        }

        public static Vector3 Zero { get { return new Vector3(); } }

        public float DistanceTo(Vector3 other)
        {
            float x = X - other.X, y = Y - other.Y, z = Z - other.Z;
            return (float)System.Math.Sqrt(x * x + y * y + z * z);
        }

        public Vector3 Around(float distance)
        {
            double angle = random.NextDouble() * 2 * System.Math.PI;
            return this + new Vector3((float)System.Math.Cos(angle), (float)System.Math.Sin(angle), 0f) * distance;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.X * f, a.Y * f, a.Z * f); }
    }
}
