/*
 * A treaty links alliances under a type; treaties sort by type, strongest first, and then by
 * descending NS.
 */
using System;
using System.Collections;

internal class Treaty : IComparable {
	internal string Name;
	internal Hashtable Alliances = new Hashtable();
	internal TreatyType Type;
	internal int Strength, NS;
	internal int Topic;

	internal string GetNamesWithout(Alliance a) {
		// Joins the other members' short names with commas, and returns an empty string when a is
		// the only member.
		string s = "";
		foreach (Alliance b in Alliances.Values) {
			if (a == b) {
				continue;
			}
			if (s != "")
				s += ", ";
			s += b.ShortName;
		}
		return s;
	}

	public int CompareTo(object o) {
		if (o is Treaty) {
			Treaty a = (Treaty)o;
			int cmp = Type.CompareTo(a.Type);
			return cmp == 0 ? a.NS - this.NS : cmp;
		}
		else
			throw new System.ArgumentException("Comparator "+o+" not a treaty");
	}
}
