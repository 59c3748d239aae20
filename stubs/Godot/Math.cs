// Stand-in for the Godot engine's C# API (GodotSharp): the math structs (Vector2, Vector3, Vector3I, Color, Basis,
// Transform3D) and Mathf.
using System;
using System.Globalization;

namespace Godot;

public struct Vector2 : IEquatable<Vector2>
{
    public float X, Y;
    public static readonly Vector2 Zero = new(0, 0);
    public Vector2(float x, float y) { X = x; Y = y; }
    public float Length() => MathF.Sqrt(X * X + Y * Y);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 a) => new(-a.X, -a.Y);
    public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
    public static Vector2 operator /(Vector2 a, float s) => new(a.X / s, a.Y / s);
    public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
    public bool Equals(Vector2 o) => this == o;
    public override bool Equals(object o) => o is Vector2 v && this == v;
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X}, {Y})");
}

public struct Vector3 : IEquatable<Vector3>
{
    public float X, Y, Z;
    public static readonly Vector3 Zero = new(0, 0, 0);
    public static readonly Vector3 One = new(1, 1, 1);
    public static readonly Vector3 Up = new(0, 1, 0);
    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
    public float LengthSquared() => X * X + Y * Y + Z * Z;
    public float Length() => MathF.Sqrt(LengthSquared());
    public float DistanceSquaredTo(Vector3 to) => (to - this).LengthSquared();
    public float DistanceTo(Vector3 to) => (to - this).Length();
    public Vector3 Normalized() { float l = Length(); return l == 0 ? Zero : this / l; }
    public float Dot(Vector3 b) => X * b.X + Y * b.Y + Z * b.Z;
    public Vector3 Cross(Vector3 b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3 operator -(Vector3 a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3 operator *(Vector3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vector3 operator *(float s, Vector3 a) => a * s;
    public static Vector3 operator *(Vector3 a, Vector3 b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
    public static Vector3 operator /(Vector3 a, float s) => new(a.X / s, a.Y / s, a.Z / s);
    public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public bool Equals(Vector3 o) => this == o;
    public override bool Equals(object o) => o is Vector3 v && this == v;
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X}, {Y}, {Z})");
}

public struct Vector3I : IEquatable<Vector3I>
{
    public int X, Y, Z;
    public Vector3I(int x, int y, int z) { X = x; Y = y; Z = z; }
    public static Vector3I operator +(Vector3I a, Vector3I b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3I operator -(Vector3I a, Vector3I b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static bool operator ==(Vector3I a, Vector3I b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Vector3I a, Vector3I b) => !(a == b);
    public bool Equals(Vector3I o) => this == o;
    public override bool Equals(object o) => o is Vector3I v && this == v;
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => $"({X}, {Y}, {Z})";
}

public struct Color : IEquatable<Color>
{
    public float R, G, B, A;
    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
    public static bool operator ==(Color a, Color b) => a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;
    public static bool operator !=(Color a, Color b) => !(a == b);
    public bool Equals(Color o) => this == o;
    public override bool Equals(object o) => o is Color c && this == c;
    public override int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({R}, {G}, {B}, {A})");
}

/// <summary>A 3×3 matrix held as its three columns X, Y, Z (the local axes).</summary>
public struct Basis
{
    public Vector3 X, Y, Z;
    public Basis(Vector3 x, Vector3 y, Vector3 z) { X = x; Y = y; Z = z; }

    /// <summary>A rotation of angle radians about a normalized axis.</summary>
    public Basis(Vector3 axis, float angle)
    {
        float c = MathF.Cos(angle), s = MathF.Sin(angle), t = 1 - c, x = axis.X, y = axis.Y, z = axis.Z;
        X = new Vector3(t * x * x + c, t * x * y + s * z, t * x * z - s * y);
        Y = new Vector3(t * x * y - s * z, t * y * y + c, t * y * z + s * x);
        Z = new Vector3(t * x * z + s * y, t * y * z - s * x, t * z * z + c);
    }

    /// <summary>Euler angles in radians, applied Z, then X, then Y (Godot's YXZ order).</summary>
    public static Basis FromEuler(Vector3 euler) =>
        new Basis(Vector3.Up, euler.Y) * new Basis(new Vector3(1, 0, 0), euler.X) * new Basis(new Vector3(0, 0, 1), euler.Z);

    /// <summary>The YXZ Euler angles of a rotation basis.</summary>
    public Vector3 GetEuler()
    {
        float m12 = Z.Y, x = MathF.Asin(Math.Clamp(-m12, -1f, 1f));
        return MathF.Abs(m12) < 1f - 1e-6f
            ? new Vector3(x, MathF.Atan2(Z.X, Z.Z), MathF.Atan2(X.Y, Y.Y))
            : new Vector3(x, MathF.Atan2(-X.Z, X.X), 0);
    }

    /// <summary>
    /// Gives plain column lengths, so it is never negative. A mirrored basis (negative determinant)
    /// still gives a positive scale here, while Godot multiplies the lengths by the sign of the
    /// determinant.
    /// </summary>
    public Vector3 Scale => new(X.Length(), Y.Length(), Z.Length());
    public float Determinant() => X.Dot(Y.Cross(Z));
    public Basis Transposed() => new(new Vector3(X.X, Y.X, Z.X), new Vector3(X.Y, Y.Y, Z.Y), new Vector3(X.Z, Y.Z, Z.Z));

    /// <summary>
    /// A singular basis (determinant zero) divides by zero here and yields infinite or NaN columns,
    /// whereas Godot's Basis.Inverse throws InvalidOperationException.
    /// </summary>
    public Basis Inverse()
    {
        float d = Determinant();
        return new Basis(Y.Cross(Z) / d, Z.Cross(X) / d, X.Cross(Y) / d).Transposed();
    }

    public static Vector3 operator *(Basis b, Vector3 v) => b.X * v.X + b.Y * v.Y + b.Z * v.Z;
    public static Basis operator *(Basis a, Basis b) => new(a * b.X, a * b.Y, a * b.Z);
    public override string ToString() => $"[X: {X}, Y: {Y}, Z: {Z}]";
}

public struct Transform3D
{
    public Basis Basis;
    public Vector3 Origin;
    public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }

    public Transform3D AffineInverse()
    {
        Basis inv = Basis.Inverse();
        return new Transform3D(inv, inv * -Origin);
    }

    public static Vector3 operator *(Transform3D t, Vector3 v) => t.Basis * v + t.Origin;
    public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a * b.Origin);
    public override string ToString() => $"{Basis} - {Origin}";
}

public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.PI * 2f;
    public static float Abs(float s) => MathF.Abs(s);
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static float Cos(float s) => MathF.Cos(s);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Min(float a, float b) => MathF.Min(a, b);
    public static int Sign(float s) => MathF.Sign(s);
    public static int RoundToInt(float s) => (int)MathF.Round(s);
    /// <summary>Linear volume to decibels: 20·log10(linear).</summary>
    public static float LinearToDb(float linear) => 20f * MathF.Log10(linear);
}
