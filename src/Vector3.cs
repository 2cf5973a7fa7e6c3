using System;

internal class Vector3 {
	internal double x, y, z;
	// Set by Projector.Project: the perspective scale and the one by look-at distance.
	internal double w, rw;

	public Vector3() {
	}

	public Vector3(double x, double y, double z) {
		this.x = x;
		this.y = y;
		this.z = z;
	}

	public static Vector3 operator +(Vector3 a, Vector3 b) {
		return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
	}

	public static Vector3 operator -(Vector3 a, Vector3 b) {
		return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
	}

	public static Vector3 operator *(Vector3 a, double k) {
		return new Vector3(a.x * k, a.y * k, a.z * k);
	}

	public static Vector3 operator *(double k, Vector3 a) {
		return a * k;
	}

	/// <summary>
	/// The cross product, e.g. (0,1,0) * (0,0,1) = (1,0,0).
	/// </summary>
	public static Vector3 operator *(Vector3 a, Vector3 b) {
		return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
	}

	internal Vector3 Cross(Vector3 b) {
		return this * b;
	}

	internal double Dot(Vector3 b) {
		return x * b.x + y * b.y + z * b.z;
	}

	internal double Mag2 { get {
		return Dot(this);
	} }

	/// <summary>
	/// Setting keeps the direction and scales to the new length; a negative length reverses it.
	/// </summary>
	internal double Mag {
		get {
			return Math.Sqrt(Mag2);
		}
		set {
			double k = value / Mag;
			x *= k;
			y *= k;
			z *= k;
		}
	}

	/// <summary>
	/// Returns a unit vector in the same direction; this vector is left as it is.
	/// </summary>
	internal Vector3 Normalise() {
		return this * (1 / Mag);
	}

	internal bool IsNaN() {
		return double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(z);
	}

	/// <summary>
	/// Drops the depth, leaving the position on screen.
	/// </summary>
	internal Vector3 Collapse() {
		return new Vector3(x, y, 0);
	}

	public string ToString(string format) {
		return "(" + x.ToString(format) + ", " + y.ToString(format) + ", " + z.ToString(format) + ")";
	}
}
