/*
 * Models an alliance as a sphere in 3D space and computes the net force that every other alliance
 * in the web exerts on it for one generation. CalcForces first walks this alliance's treaties and
 * then the alliances it shares no treaty with, calling CalcForce for each pair. It records the
 * results per alliance and per treaty. Alliances sort by descending Score.
 */
using System;
using System.Drawing;
using System.Collections;

internal class Alliance : IComparable {
	internal string Name;
	internal string ShortName;
	internal Color Color;
	internal Color Color2;
	internal int NS;
	internal int Nukes;
	internal int Radius;
	internal Vector3 Location = new Vector3();
	internal Vector3 Velocity = new Vector3();
	internal int gen, mgen;
	internal Vector3 force;
	internal Vector3 proj;
	internal float Score;
	internal bool Selected;
	internal Hashtable Treaties = new Hashtable();
	/// <summary>
	/// Keyed by ShortName and built on the first CalcForces call with every web alliance mapped to
	/// null, so entries still null after the treaty pass are the untreatied alliances.
	/// </summary>
	internal Hashtable AllianceForces = null;
	internal Hashtable TreatyForces = new Hashtable();
	internal Treaty TreatyWithSelected;

	internal Vector3 CalcForces(MDPWeb web, int gen, float[] forceFactors) {
		if (AllianceForces == null) {
			AllianceForces = new Hashtable();
			foreach (string a in web.Alliances.Keys)
				AllianceForces[a] = null;
		}
		Vector3 total = new Vector3();
		Vector3 allianceTotal;
		foreach (Treaty t in Treaties.Values) {
			allianceTotal = new Vector3();
			foreach (Alliance a in t.Alliances.Values) {
				Vector3 fv = CalcForce(a, t, gen, forceFactors);
				AllianceForces[a.ShortName] = fv;
				allianceTotal += fv;
			}
			total += allianceTotal;
			TreatyForces[t] = allianceTotal;
		}
		Vector3 un = new Vector3();
		foreach (DictionaryEntry e in AllianceForces) {
			if (e.Value != null) continue;
			Alliance a2 = web.Alliances[(string)e.Key] as Alliance;
			Vector3 fun = CalcForce(a2, null, gen, forceFactors);
			un += fun;
		}
		total += un;
		// Untreatied totals share this table with the Treaty keys under a string key.
		TreatyForces["Untreatied"] = un;
		return total;
	}

	Vector3 CalcForce(Alliance a, Treaty t, int gen, float[] forceFactors) {
		if (a == this)
			return new Vector3();
		Vector3 dir, fv;
		double dist, mults;
		dir = this.Location - a.Location;
		fv = dir + new Vector3();
		dist = this.Radius + a.Radius;
		mults = 1e-14 * this.NS * a.NS;
		// This is the gap between the sphere surfaces; a gap of 20 gives a base magnitude of
		// forceFactors[0] / 400.
		double relDist = dir.Mag - dist;
		if (relDist > 10)
			fv.Mag = forceFactors[0] / (relDist*relDist);
		else
			fv.Mag = forceFactors[0] * 0.01f;
		if (t == null || t.Type.Strength <= 0)
			fv *= forceFactors[1];
		// Ramps the force from 1% before generation 300 up to full strength at 600; at generation
		// 450 the factor is (450 - 297) / 300 = 0.51.
		if (gen < 300)
			fv.Mag *= 0.01;
		else if (gen < 600)
			fv.Mag *= (gen%1000 - 297.0) / 300.0;
		if (t == null || t.Type.Strength <= 0)
			return fv * mults;
		int force = t.Strength * t.Type.Strength;
		// Treaty partners whose spheres overlap get the base force back without the NS-based mults
		// scaling.
		if (dist > dir.Mag) {
			return fv;
		}
		else {
			dir.Mag = (dist - dir.Mag) * force * 0.001 * forceFactors[2];
			return (fv + dir) * mults;
		}
	}
	
	public int CompareTo(object o) {
		if (o is Alliance) {
			Alliance na = o as Alliance;
			// Higher scores sort first, and score differences under 0.001 truncate to equal.
			return (int)(1000 * (na.Score - this.Score));
		}
		else		
			throw new ArgumentException("Comparator "+o+" not an alliance");
	}
}
