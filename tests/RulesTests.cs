/*
 * Unit checks of the rules the simulation and renderer lean on: how forces split by treaty, how
 * the projector clips and stays finite, the sort orders for drawing and listing, and the vector
 * contracts. Each test builds its objects directly, with no files or window.
 */
using System;
using System.Collections;
using System.Drawing;
using Xunit;

public class RulesTests {
	static Alliance MakeAlliance(MDPWeb web, string name, Vector3 location) {
		// The alliance is stored in web.Alliances under its name as well as returned, so the web
		// given to CalcForces holds all three.
		Alliance a = new Alliance { Name = name, ShortName = name, NS = 2000000, Radius = 10, Location = location };
		web.Alliances[name] = a;
		return a;
	}

	[Fact]
	public void TreatyPartnersPullAndOthersPush() {
		MDPWeb web = new MDPWeb();
		Alliance a = MakeAlliance(web, "A", new Vector3());
		Alliance b = MakeAlliance(web, "B", new Vector3(200, 0, 0));
		Alliance c = MakeAlliance(web, "C", new Vector3(0, 100, 0));
		Treaty t = new Treaty { Name = "AB", Strength = 1000, Type = new TreatyType { Name = "MDP", Strength = 8 } };
		foreach (Alliance m in new[] { a, b }) {
			t.Alliances[m.Name] = m;
			m.Treaties[t] = t;
		}

		Vector3 total = a.CalcForces(web, 1000, new float[] { 160000, 8, 1 });

		// TreatyForces keeps one entry per treaty plus one under "Untreatied"; here these two
		// entries sum to the total.
		Vector3 treaty = (Vector3)a.TreatyForces[t], untreatied = (Vector3)a.TreatyForces["Untreatied"];
		Assert.True(treaty.Dot(b.Location - a.Location) > 0);
		Assert.True(untreatied.Dot(c.Location - a.Location) < 0);
		Assert.Equal(0, (total - treaty - untreatied).Mag, 9);
	}

	[Fact]
	public void PointsAndLinesBehindTheCameraAreCutOrHidden() {
		Projector p = new Projector();
		Assert.True(p.Project(new Vector3(0, 10, 0)).z > 0);
		Assert.True(p.Project(new Vector3(0, -10, 0)).z < 0);

		Line cut = new Line(new Vector3(0, -10, 0), new Vector3(0, 10, 0), 1, Color.White, p);
		Assert.True(cut.visible);
		// The line is kept, but its start behind the camera is moved to depth 1 while its end
		// keeps depth 10.
		Assert.Equal(1, cut.pstart.z, 9);
		Assert.Equal(10, cut.pend.z, 9);

		Line behind = new Line(new Vector3(0, -10, 0), new Vector3(5, -20, 0), 1, Color.White, p);
		Assert.False(behind.visible);

		// Looking straight down with world up, up is opposite the view direction.
		p.SetVectors(new Vector3(0, 0, 1000), new Vector3(), new Vector3(0, 0, 1));
		// The up vector lies along the view direction, yet projection must still give numbers.
		Assert.False(p.Project(new Vector3(10, 20, 0)).IsNaN());
	}

	[Fact]
	public void DrawAndListOrders() {
		Alliance near = new Alliance { proj = new Vector3(0, 0, 5), Score = 2 };
		Alliance far = new Alliance { proj = new Vector3(0, 0, 50), Score = 1 };
		ArrayList elements = new ArrayList { new DrawingElement(near), new DrawingElement(far) };
		// Drawing elements sort deepest first, so far (z 50) precedes near (z 5).
		elements.Sort();
		Assert.Same(far, ((DrawingElement)elements[0]).a);

		ArrayList alliances = new ArrayList { far, near };
		// near has both the higher Score and the smaller depth, so either key would put it first.
		alliances.Sort();
		Assert.Same(near, alliances[0]);

		TreatyType weak = new TreatyType { Strength = 2 }, strong = new TreatyType { Strength = 10 };
		Treaty small = new Treaty { Type = strong, NS = 1000 }, big = new Treaty { Type = strong, NS = 5000 }, other = new Treaty { Type = weak, NS = 9000 };
		ArrayList treaties = new ArrayList { other, small, big };
		// Type strength decides first, so other's weak type puts it last despite NS 9000; within
		// the strong type the larger NS leads.
		treaties.Sort();
		Assert.Equal(new object[] { big, small, other }, treaties.ToArray());
	}

	[Fact]
	public void VectorRulesTheCallersRelyOn() {
		Vector3 right = new Vector3(0, 1, 0) * new Vector3(0, 0, 1);
		Assert.Equal(new[] { 1.0, 0, 0 }, new[] { right.x, right.y, right.z });

		Vector3 v = new Vector3(3, 0, 4);
		Vector3 unit = v.Normalise();
		Assert.Equal(5, v.Mag, 9);
		Assert.Equal(1, unit.Mag, 9);

		// The scale is -10 / 5 = -2, giving (-6, 0, -8).
		v.Mag = -10;
		Assert.Equal(new[] { -6.0, 0, -8 }, new[] { v.x, v.y, v.z });
	}
}
