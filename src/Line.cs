/*
 * Holds a 3D segment together with its camera projection and dash style. Project clips a segment
 * that crosses behind the camera and sets visible. The d property gives the depth used for
 * back-to-front ordering.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

internal class Line {
	internal Vector3 start;
	internal Vector3 end;
	internal Vector3 direction;
	internal Vector3 pstart;
	internal Vector3 pend;
	internal DashStyle DashStyle = DashStyle.Solid;

	internal float weight;
	internal Color color;

	internal bool visible;

	public Line(Vector3 start, Vector3 end, float weight, Color color) {
		this.start = start;
		this.end = end;
		this.direction = end - start;
		this.direction.Mag = 1;
		this.weight = weight;
		this.color = color;
	}

	public Line(Vector3 start, Vector3 end, float weight, Color color, Projector proj)
		: this(start, end, weight, color) {
		Project(proj);
	}

	public Line(Alliance a1, Alliance a2, float weight, Color color, Projector proj, DashStyle style)
		: this(a1.Location, a2.Location, weight, color)
	{
		// Moves both ends inward by each alliance's radius, so the line runs between the two
		// spheres' surfaces rather than between their centres.
		start += this.direction * a1.Radius;
		end -= this.direction * a2.Radius;
		Project(proj);
		DashStyle = style;
	}

	public void Project(Projector p) {
		pstart = p.Project(start);
		pend = p.Project(end);
		if ((start+end).IsNaN())
			visible = false;
		else {
			// When exactly one end is behind the camera, that end is replaced by the point on the
			// segment where the interpolated projected depth reaches 1.
			if (pstart.z < 0) {
				if (pend.z < 0) {
					visible = false;
					return;
				}
				else {
					pstart = p.Project(MakeVisible(start, end, pstart.z, pend.z));
				}
			}
			else if (pend.z < 0) {
				pend = p.Project(MakeVisible(end, start, pend.z, pstart.z));
			}
			visible = true;
		}
	}

	private Vector3 MakeVisible(Vector3 p, Vector3 targ, double pz, double tz) {
		/* (pz + (tz-pz)a) = 1
		 * pz + (tz-pz)a = 1
		 * (tz-pz)a = 1 - pz
		 * a = (1 - pz)/(tz-pz)
		 */
		double a = (1 - pz) / (tz - pz);
		return p + (targ - p) * a;
	}

	public double d { get {
		return pstart.z > pend.z ? pstart.z : pend.z;
	} }
}
