// Stand-in for the engine's math types: only the members the game's scripts and the stand-in use, doing real math.
using System;
using System.Globalization;

namespace Godot;

public struct Vector2 : IEquatable<Vector2>
{
	public float X, Y;
	public Vector2(float x, float y) { X = x; Y = y; }
	public static Vector2 Zero => new(0f, 0f);
	public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
	public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
	public static Vector2 operator -(Vector2 v) => new(-v.X, -v.Y);
	public static Vector2 operator *(Vector2 v, float s) => new(v.X * s, v.Y * s);
	public static Vector2 operator *(float s, Vector2 v) => new(v.X * s, v.Y * s);
	public static Vector2 operator /(Vector2 v, float s) => new(v.X / s, v.Y / s);
	public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
	public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
	public bool Equals(Vector2 o) => X.Equals(o.X) && Y.Equals(o.Y);
	public override bool Equals(object obj) => obj is Vector2 o && Equals(o);
	public override int GetHashCode() => HashCode.Combine(X, Y);
	public override string ToString() =>
		$"({X.ToString(CultureInfo.InvariantCulture)}, {Y.ToString(CultureInfo.InvariantCulture)})";
}

public struct Vector2I
{
	public int X, Y;
	public Vector2I(int x, int y) { X = x; Y = y; }
	public override string ToString() => $"({X}, {Y})";
}

public struct Vector3 : IEquatable<Vector3>
{
	public float X, Y, Z;
	public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

	public static Vector3 Zero => new(0f, 0f, 0f);
	public static Vector3 One => new(1f, 1f, 1f);
	public static Vector3 Up => new(0f, 1f, 0f);
	public static Vector3 Right => new(1f, 0f, 0f);
	public static Vector3 Forward => new(0f, 0f, -1f);
	public static Vector3 Back => new(0f, 0f, 1f);

	public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
	public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
	public static Vector3 operator -(Vector3 v) => new(-v.X, -v.Y, -v.Z);
	public static Vector3 operator *(Vector3 v, float s) => new(v.X * s, v.Y * s, v.Z * s);
	public static Vector3 operator *(float s, Vector3 v) => new(v.X * s, v.Y * s, v.Z * s);
	public static Vector3 operator *(Vector3 a, Vector3 b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
	public static Vector3 operator /(Vector3 v, float s) => new(v.X / s, v.Y / s, v.Z / s);
	public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
	public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
	public static implicit operator Vector3(Vector3I v) => new(v.X, v.Y, v.Z);

	public bool Equals(Vector3 o) => X.Equals(o.X) && Y.Equals(o.Y) && Z.Equals(o.Z);
	public override bool Equals(object obj) => obj is Vector3 o && Equals(o);
	public override int GetHashCode() => HashCode.Combine(X, Y, Z);

	public float LengthSquared() => X * X + Y * Y + Z * Z;
	public float Length() => MathF.Sqrt(LengthSquared());
	public Vector3 Normalized() { float l = Length(); return l == 0f ? Zero : this / l; }
	public float DistanceTo(Vector3 to) => (to - this).Length();
	public float Dot(Vector3 b) => X * b.X + Y * b.Y + Z * b.Z;
	public Vector3 Cross(Vector3 b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);

	public override string ToString() =>
		$"({X.ToString(CultureInfo.InvariantCulture)}, {Y.ToString(CultureInfo.InvariantCulture)}, {Z.ToString(CultureInfo.InvariantCulture)})";
}

public struct Vector3I : IEquatable<Vector3I>
{
	public int X, Y, Z;
	public Vector3I(int x, int y, int z) { X = x; Y = y; Z = z; }
	public static bool operator ==(Vector3I a, Vector3I b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
	public static bool operator !=(Vector3I a, Vector3I b) => !(a == b);
	public bool Equals(Vector3I o) => this == o;
	public override bool Equals(object obj) => obj is Vector3I o && this == o;
	public override int GetHashCode() => HashCode.Combine(X, Y, Z);
	public override string ToString() => $"({X}, {Y}, {Z})";
}

public enum EulerOrder { Xyz, Xzy, Yxz, Yzx, Zxy, Zyx }

public struct Basis
{
	// Columns: the basis' x, y and z axes.
	public Vector3 X, Y, Z;
	public Basis(Vector3 column0, Vector3 column1, Vector3 column2) { X = column0; Y = column1; Z = column2; }

	public static Basis Identity => new(new Vector3(1f, 0f, 0f), new Vector3(0f, 1f, 0f), new Vector3(0f, 0f, 1f));

	public static Basis operator *(Basis a, Basis b) => new(a * b.X, a * b.Y, a * b.Z);
	public static Vector3 operator *(Basis m, Vector3 v) => m.X * v.X + m.Y * v.Y + m.Z * v.Z;

	public Basis Rotated(Vector3 axis, float angle)
	{
		Vector3 k = axis.Normalized();
		float c = MathF.Cos(angle), s = MathF.Sin(angle), t = 1f - c;
		var r = new Basis(
			new Vector3(c + k.X * k.X * t, k.X * k.Y * t + k.Z * s, k.X * k.Z * t - k.Y * s),
			new Vector3(k.X * k.Y * t - k.Z * s, c + k.Y * k.Y * t, k.Y * k.Z * t + k.X * s),
			new Vector3(k.X * k.Z * t + k.Y * s, k.Y * k.Z * t - k.X * s, c + k.Z * k.Z * t));
		return r * this;
	}

	// YXZ: Ry(y) * Rx(x) * Rz(z).
	public static Basis FromEuler(Vector3 euler, EulerOrder order = EulerOrder.Yxz)
	{
		// Any order but YXZ throws here, unlike Godot, which supports all six Euler orders.
		if (order != EulerOrder.Yxz) throw new NotSupportedException($"Euler order {order} is not supported by the stand-in.");
		return Identity.Rotated(Vector3.Back, euler.Z).Rotated(Vector3.Right, euler.X).Rotated(Vector3.Up, euler.Y);
	}

	public Vector3 GetEuler(EulerOrder order = EulerOrder.Yxz)
	{
		// As in FromEuler, this stub throws for any other order, while Godot handles them all.
		if (order != EulerOrder.Yxz) throw new NotSupportedException($"Euler order {order} is not supported by the stand-in.");
		// Matrix entry m[row][col] = column col, component row. m12 = -sin(x).
		float m12 = Z.Y;
		if (MathF.Abs(m12) < 0.99999f)
			return new Vector3(MathF.Asin(-m12), MathF.Atan2(Z.X, Z.Z), MathF.Atan2(X.Y, Y.Y));
		// Gimbal lock (x = +-90 deg): put the whole yaw in Y, Z = 0.
		float x = m12 < 0f ? Mathf.Pi / 2f : -Mathf.Pi / 2f;
		float y = m12 < 0f ? MathF.Atan2(Y.X, X.X) : MathF.Atan2(-Y.X, X.X);
		return new Vector3(x, y, 0f);
	}

	public static Basis FromScale(Vector3 s) => new(new Vector3(s.X, 0f, 0f), new Vector3(0f, s.Y, 0f), new Vector3(0f, 0f, s.Z));

	public Vector3 Scale
	{
		get
		{
			float sign = Determinant() < 0f ? -1f : 1f;
			return new Vector3(X.Length(), Y.Length(), Z.Length()) * sign;
		}
	}

	public float Determinant() => X.Dot(Y.Cross(Z));

	public Basis Orthonormalized()
	{
		Vector3 x = X.Normalized();
		Vector3 y = (Y - x * x.Dot(Y)).Normalized();
		Vector3 z = (Z - x * x.Dot(Z) - y * y.Dot(Z)).Normalized();
		return new Basis(x, y, z);
	}

	public Basis Inverse()
	{
		float det = Determinant();
		// Rows of the inverse are the cross products of the columns, over the determinant.
		Vector3 r0 = Y.Cross(Z) / det, r1 = Z.Cross(X) / det, r2 = X.Cross(Y) / det;
		return new Basis(new Vector3(r0.X, r1.X, r2.X), new Vector3(r0.Y, r1.Y, r2.Y), new Vector3(r0.Z, r1.Z, r2.Z));
	}


}

public struct Transform3D
{
	public Basis Basis;
	public Vector3 Origin;
	public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }
	public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a.Basis * b.Origin + a.Origin);
	public static Vector3 operator *(Transform3D t, Vector3 v) => t.Basis * v + t.Origin;
	public Transform3D AffineInverse() { Basis inv = Basis.Inverse(); return new Transform3D(inv, inv * -Origin); }
}

public struct Color : IEquatable<Color>
{
	public float R, G, B, A;
	public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }

	public Color(string code)
	{
		string s = code ?? throw new ArgumentException("Color code is null.", nameof(code));
		if (s.StartsWith('#')) s = s.Substring(1);
		// Only 6 or 8 hex digits, with an optional leading '#', are accepted. Godot's
		// Color(string) also takes the 3- and 4-digit shorthand and named colors such as "red",
		// which throw here.
		if (s.Length != 6 && s.Length != 8) throw new ArgumentException($"Invalid color code: '{code}'.", nameof(code));
		var c = new float[4] { 0f, 0f, 0f, 1f };
		for (int i = 0; i < s.Length / 2; i++)
		{
			int hi = HexDigit(s[2 * i]), lo = HexDigit(s[2 * i + 1]);
			if (hi < 0 || lo < 0) throw new ArgumentException($"Invalid color code: '{code}'.", nameof(code));
			c[i] = (hi * 16 + lo) / 255f;
		}
		R = c[0]; G = c[1]; B = c[2]; A = c[3];
	}

	private static int HexDigit(char ch) =>
		ch >= '0' && ch <= '9' ? ch - '0' : ch >= 'a' && ch <= 'f' ? ch - 'a' + 10 : ch >= 'A' && ch <= 'F' ? ch - 'A' + 10 : -1;

	public static bool operator ==(Color a, Color b) => a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;
	public static bool operator !=(Color a, Color b) => !(a == b);
	public bool Equals(Color o) => R.Equals(o.R) && G.Equals(o.G) && B.Equals(o.B) && A.Equals(o.A);
	public override bool Equals(object obj) => obj is Color o && Equals(o);
	public override int GetHashCode() => HashCode.Combine(R, G, B, A);
	public override string ToString() =>
		$"({R.ToString(CultureInfo.InvariantCulture)}, {G.ToString(CultureInfo.InvariantCulture)}, {B.ToString(CultureInfo.InvariantCulture)}, {A.ToString(CultureInfo.InvariantCulture)})";
}

public static class Colors
{
	public static Color Red => new(1f, 0f, 0f);
	public static Color Yellow => new(1f, 1f, 0f);
	public static Color Green => new(0f, 1f, 0f);
	public static Color Blue => new(0f, 0f, 1f);
}

public static class Mathf
{
	public const float Pi = MathF.PI;
	public const float Tau = 2f * MathF.PI;
	public static float Sin(float s) => MathF.Sin(s);
	public static float Cos(float s) => MathF.Cos(s);
	public static float Abs(float s) => MathF.Abs(s);
	public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
	public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
	public static float DegToRad(float deg) => deg * (Pi / 180f);
	public static float RadToDeg(float rad) => rad * (180f / Pi);
	public static int FloorToInt(float s) => (int)MathF.Floor(s);
	public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
	public static float DbToLinear(float db) => MathF.Exp(db * 0.115129254649702284f);      // ln(10) / 20
	public static float LinearToDb(float linear) => MathF.Log(linear) * 8.68588963806503655f; // 20 / ln(10)
}

public struct Rect2
{
	public Vector2 Position, Size;
	public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
}

// PCG32: 64-bit LCG state, XSH-RR output.
public class RandomNumberGenerator
{
	private const ulong Multiplier = 6364136223846793005UL;
	private const ulong Increment = 1442695040888963407UL; // odd
	private ulong _seed, _state;

	public RandomNumberGenerator() { Seed = 0x9E3779B97F4A7C15UL ^ (ulong)DateTime.UtcNow.Ticks; }

	public ulong Seed
	{
		get => _seed;
		set { _seed = value; _state = 0UL; Randi(); _state += value; Randi(); }
	}

	public uint Randi()
	{
		ulong old = _state;
		_state = old * Multiplier + Increment;
		uint xorshifted = (uint)(((old >> 18) ^ old) >> 27);
		int rot = (int)(old >> 59);
		return (xorshifted >> rot) | (xorshifted << (-rot & 31));
	}

}
