using System;

/// <summary>
/// Sorts by depth so farther elements come first and nearer ones paint over them; an element with
/// neither alliance nor line sorts as farthest.
/// </summary>
internal class DrawingElement : IComparable {
	internal Alliance a;
	internal Line line;

	public DrawingElement (Alliance a) {
		this.a = a;
	}

	public DrawingElement (Line l) {
		line = l;
	}

	internal double d { get {
		if (a != null)
			return a.proj.z;
		else if (line != null)
			return line.d;
		else return 1e12;
	} }

	public int CompareTo(object o) {
		if (o is DrawingElement) {
			DrawingElement other = (DrawingElement)o;
			// The difference is scaled by 100000 and held to -1..1 before truncation, so depths
			// closer than 0.00001 compare as equal and large gaps cannot overflow the int.
			return (int)Math.Max(-1, Math.Min(1, 100000 * (other.d - this.d)));
		}
		else
			throw new System.ArgumentException("Not a drawing element: " + o);
	}
}
