/*
 * A named treaty category with a length, a strength and a colour; types sort by descending
 * Strength.
 */
using System;
using System.Drawing;

internal class TreatyType : IComparable {
	internal string Name;
	internal int Length;
	internal int Strength;
	internal Color Color;

	public int CompareTo(object o) {
		if (o is TreatyType) {
			TreatyType a = (TreatyType)o;
			return a.Strength - this.Strength;
		}
		else
			throw new System.ArgumentException("Comparator "+o+" not a treaty type");
	}
}
