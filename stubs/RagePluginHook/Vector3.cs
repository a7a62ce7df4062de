// Stand-in for the script hook's Rage library (not the real one): plain value types the plug-in calls.
using System;

namespace Rage
{
    /// <summary>A point or direction in the world, in metres.</summary>
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static readonly Vector3 Zero = new Vector3(0f, 0f, 0f);
        public static readonly Vector3 RelativeFront = new Vector3(0f, 1f, 0f);
        public static readonly Vector3 RelativeBack = new Vector3(0f, -1f, 0f);

        public float Length() { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); }

        public static float Distance(Vector3 a, Vector3 b) { return (a - b).Length(); }

        public static float DistanceSquared(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return d.X * d.X + d.Y * d.Y + d.Z * d.Z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.X, -a.Y, -a.Z); }
        public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.X * f, a.Y * f, a.Z * f); }
        public static Vector3 operator *(float f, Vector3 a) { return a * f; }
        public static Vector3 operator /(Vector3 a, float f) { return new Vector3(a.X / f, a.Y / f, a.Z / f); }

        public override string ToString() { return string.Format("({0:0.##}, {1:0.##}, {2:0.##})", X, Y, Z); }
    }

    /// <summary>An orientation in degrees.</summary>
    public struct Rotator
    {
        public float Pitch;
        public float Roll;

        public Rotator(float pitch, float roll, float yaw)
        {
            Pitch = pitch;
            Roll = roll;
        }
    }

    /// <summary>The place an entity or point stands.</summary>
    public interface ISpatial
    {
        Vector3 Position { get; set; }
    }
}

namespace Rage.Attributes
{
    /// <summary>Only makes the namespace exist; the plug-in names it and uses nothing in it.</summary>
    internal static class NamespaceMarker
    {
    }
}
