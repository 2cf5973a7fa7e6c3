/*
 * Maps world points into camera space and scales them for perspective. SetVectors rebuilds an
 * orthonormal right, up and forward basis from a camera, a target and an up hint.
 */
using System;

internal class Projector {
	public Vector3 camera, forward, up, right;
	public double baseline = 1000;
	private double omag;

	public Projector() {
		this.forward = new Vector3(0,1,0);
		this.up = new Vector3(0,0,1);
		this.right = new Vector3(1,0,0);
		this.camera = new Vector3();
		this.omag = 1e12;
	}

	public void SetVectors(Vector3 camera, Vector3 lookat, Vector3 up) {
		this.camera = camera;
		this.forward = (lookat - camera).Normalise();
		up = up.Normalise();
		// If up is parallel or opposite to forward the cross product is zero, so a different
		// vector is substituted.
		if (Math.Abs(up.Dot(forward)) == 1)
			up = new Vector3(forward.y, -forward.z, forward.x);
		this.right = (forward * up).Normalise();
		up = this.right * this.forward;
		this.up = up;
		omag = (lookat - camera).Mag;
	}

	public Vector3 Project(Vector3 worldCoords) {
		Vector3 relative = worldCoords - this.camera;
		Vector3 r = new Vector3(relative.Dot(right), -relative.Dot(up), relative.Dot(forward));
		// A point lying in the camera plane is pushed behind it, so the division is defined and
		// Line hides it.
		if (r.z == 0)
			r.z = -100000;
		// With baseline 1000 and depth 500, w is 2, which doubles x and y.
		r.w = baseline / r.z;
		r.rw = omag / r.z;
		r.x *= r.w;
		r.y *= r.w;
		return r;
	}
}
