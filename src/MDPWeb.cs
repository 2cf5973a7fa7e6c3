/*
 * Loads tab-separated data files describing alliances, treaty types and treaties, then runs an
 * iterative force-driven layout that moves each alliance through 3D space and draws the result in
 * a window. Run reads the options, builds the alliance and treaty tables, and seeds positions
 * either from a saved locations file or at random. It then loops, pumping window events, stepping
 * the physics until MaxSteps and redrawing into an off-screen bitmap once StepsBeforeGraphics has
 * passed. The mouse and key handlers only change shared fields (mouse position, pause, camera
 * angles, display toggles), which the loop reads on its next pass. On close, depending on
 * SaveOnExit, it writes positions and camera state back to locations.txt and a forum-markup treaty
 * summary to treatycompendium.txt.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using System.IO;
using System.Threading;
using System.Globalization;
using System.Text;
using System.Drawing.Drawing2D;

class MDPWeb
{
	private static void Main(string[] args)
	{
		// The data folder comes from the first argument; with none the "data/" folder is used, and
		// every file name is appended to it directly, so it needs a trailing separator.
		new MDPWeb().Run(args.Length > 0 ? args[0] : "data/");
	}

	/// <summary>
	/// Holds only alliances listed in alliances.txt and is keyed by short name, so only these are
	/// simulated, drawn and saved.
	/// </summary>
	internal Hashtable Alliances = new Hashtable();
	/// <summary>
	/// Holds every alliance from the NS list, keyed by full name; alliances.txt looks names up
	/// here.
	/// </summary>
	internal Hashtable LongAlliances = new Hashtable();
	/// <summary>
	/// Used as a set, with each treaty as both key and value.
	/// </summary>
	internal Hashtable Treaties = new Hashtable();
	internal Hashtable TreatyTypes = new Hashtable();
	/// <summary>
	/// All values are kept as strings and parsed only after the data files are loaded, so a
	/// malformed option throws at that point.
	/// </summary>
	internal Hashtable Options = new Hashtable();
	private Projector proj = new Projector();

	private bool showblocs = true, showbilateral = true, showwars = true;
	/// <summary>
	/// In centred mode the Up key lowers this by 5, but it snaps back to 100 once it falls below
	/// 100.
	/// </summary>
	private int d = 1000; //distance of camera
	private int gen = 0;
	private bool paused;
	private bool autospin;
	private bool showforces;
	private bool freecam;
	/// <summary>
	/// Degrees; theta wraps within -179..180, and the keys clamp phi to -89..89.
	/// </summary>
	private int theta, phi; //position of camera
	private int tns, ans; //total and average NS
	/// <summary>
	/// Entry 0 sizes the name font and header spacing; entry 1 sizes the detail font and line
	/// spacing.
	/// </summary>
	private int[] fss; //font sizes
	private float[] forceFactors;
	private Hashtable saveOnExit = new Hashtable();
	private string prefix;
	/// <summary>
	/// The prefix is joined directly to each file name. The invariant culture is set while the
	/// files are parsed, so "1.5" parses the same on every machine.
	/// </summary>
	internal void Run(string prefix)
	{
		// Possibly redundant, but
		// I don't know what culture the file I/O uses
		CultureInfo oldci = Thread.CurrentThread.CurrentCulture;
		Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

		bool autosave = false;

		this.prefix = prefix;

		Console.WriteLine("MDP Web Builder");

		//Set file-specified options
		Console.WriteLine("Reading options");
		// Defaults come first; each config line with at least two tab-separated columns then
		// overrides one key.
		Options["FormSize"] = "800";
		Options["StepsBeforeGraphics"] = "500";
		Options["MaxSteps"] = "80000";
		Options["ShowForces"] = "True";
		Options["AutoSpin"] = "True";
		Options["FreeCamera"] = "False";
		Options["FontSizes"] = "8 6";
		Options["ForceFactors"] = "160000 8 1.0";
		Options["SaveOnExit"] = "Status";
		Options["ClearColour"] = "Black";
		try {
			ArrayList arr = Read("config.txt");
			foreach (string[] optionsline in arr) {
				if (optionsline.Length < 2)
					continue;
				Options[optionsline[0]] = optionsline[1];
			}
		} catch (System.IO.IOException) {
			Console.WriteLine("No option file, using defaults");
		}

		// Read NS list
		Console.WriteLine("Reading alliance NS list ...");
		ArrayList lines = Read("nslist.txt");
		foreach (string[] line in lines) {
			if (line.Length == 0)
				continue;
			// Only columns 1 (name), 4 (NS), 6 (score) and 10 (nukes) of the 11 are used.
			if (line.Length != 11) {
				Console.WriteLine("Warning: Wrong count (" + line.Length + ") on line starting " + line[0]);
				continue;
			}
			Alliance a = new Alliance();
			a.Name = line[1];
			a.NS = num(line[4]);
			a.Score = float.Parse(line[6]);
			a.Nukes = num(line[10]);
			// Cube root keeps sizes moderate: NS 1,000,000 gives 100 / 10 = 10.
			a.Radius = (int) (Math.Pow(a.NS, 1.0/3.0) / 10.0);
			LongAlliances[a.Name] = a;
			tns += a.NS;
		}
		ans = tns / LongAlliances.Count;
		Console.WriteLine("" + LongAlliances.Count + " alliances loaded. ANS " + ans);

		// Read treaty types
		Console.WriteLine("Reading treaty type list ...");
		lines = Read("treatytypes.txt");
		foreach (string[] line in lines) {
			if (line.Length == 0)
				continue;
			if (line.Length != 4) {
				Console.WriteLine("Warning: Wrong count (" + line.Length + ") on line starting " + line[0]);
				continue;
			}
			TreatyType ty = new TreatyType();
			ty.Name = line[0];
			ty.Length = num(line[1]);
			ty.Strength = num(line[2]);
			ty.Color = Color.FromName(line[3]);
			TreatyTypes[ty.Name] = ty;
		}
		Console.WriteLine("" + TreatyTypes.Count + " treaty types loaded");

		// Read alliance extra info
		Console.WriteLine("Reading alliance extra info list ...");
		lines = Read("alliances.txt");
		foreach (string[] line in lines) {
			if (line.Length == 0)
				continue;
			if (line.Length != 4) {
				Console.WriteLine("Warning: Wrong count (" + line.Length + ") on line starting " + line[0]);
				continue;
			}
			Alliance a = LongAlliances[line[0]] as Alliance;
			if (a == null) {
				Console.WriteLine("Alliance " + line[0] + " not found in NS list, skipping");
				continue;
			}
			a.ShortName = line[1];
			a.Color = Color.FromName(line[2]);
			a.Color2 = Color.FromName(line[3]);
			// An empty short name falls back to the full name, which then becomes the key in
			// Alliances.
			if (a.ShortName == "")
				a.ShortName = a.Name;
			Alliances[a.ShortName] = a;
		}

		// Treaty list
		Console.WriteLine("Reading treaty list ...");
		lines = Read("treaties.txt");
		foreach (string[] line in lines) {
			if (line.Length == 0)
				continue;
			if (line.Length < 4) {
				Console.WriteLine("Warning: Too few columns (" + line.Length + ") on line starting " + line[0]);
				continue;
			}
			Treaty t = new Treaty();
			t.Name = line[0];
			t.Type = TreatyTypes[line[1]] as TreatyType;
			if (t.Type == null) {
				Console.WriteLine("Treaty type " + line[1] + " not found, skipping treaty " + line[0]);
				continue;
			}
			// The strength factor is stored in thousandths: "0.75" becomes 750.
			t.Strength = (int) (1000 * float.Parse(line[2]));
			string[] words = line[3].Split(',');
			// Members are short names separated by commas; unknown ones are skipped but the treaty
			// is kept, so treaties may end up with fewer than two members, and later code skips
			// those.
			foreach (string word in words) {
				Alliance ta = Alliances[word] as Alliance;
				if (ta == null) {
					Console.WriteLine("  alliance " + word + " not found , skipping (in "+ t.Name + ")");
					continue;
				}
				ta.Treaties[t] = t;
				t.Alliances[ta.Name] = ta;
				t.NS += ta.NS;
			}
			if (line.Length > 4)
				t.Topic = Int32.Parse(line[4]);
			Treaties[t] = t;
		}
		Console.WriteLine("" + Treaties.Count + " treaties loaded");

		// seed initial locations
		Console.WriteLine("Seeding initial locations");
		if (File.Exists(prefix + "locations.txt")) {
			lines = Read("locations.txt");
			foreach (string[] line in lines) {
				// The Status row restores the generation, spin, distance, angles and, if present,
				// the display toggles; its paused column feeds autosave, which pauses the loop
				// after its first pass.
				if (line[0] == "Status") {
					gen = Int32.Parse(line[1]);
					Options["AutoSpin"] = line[2];
					autosave = line[3] == "True";
					d = Int32.Parse(line[4]);
					theta = Int32.Parse(line[5]);
					phi = Int32.Parse(line[6]);
					if (line.Length >= 9) {
						showblocs = line[7] == "True";
						showbilateral = line[8] == "True";
					}
					if (line.Length >= 10)
						showwars = line[9] == "True";
					continue;
				}
				// Position rows hold a short name, then x, y, z, then velocity x, y, z.
				if (line.Length < 7)
					continue;
				Alliance a = Alliances[line[0]] as Alliance;
				if (a == null) {
					Console.WriteLine(" Alliance " + line[0] + " not found, skipping");
					continue;
				}
				a.Location.x = Double.Parse(line[1]);
				a.Location.y = Double.Parse(line[2]);
				a.Location.z = Double.Parse(line[3]);
				a.Velocity.x = Double.Parse(line[4]);
				a.Velocity.y = Double.Parse(line[5]);
				a.Velocity.z = Double.Parse(line[6]);
			}
		}
		Random rnd = new Random();
		// Any alliance still exactly at the origin gets random integer coordinates in -40..39 on
		// each axis.
		foreach (Alliance a in Alliances.Values)
			if (a.Location.Mag2 == 0)
				a.Location = new Vector3(-40 + rnd.Next(80), -40 + rnd.Next(80), -40 + rnd.Next(80));

		// Create form
		Form f = new DBForm();
		f.MouseMove += this.FormMouseMove;
		f.Paint += this.FormPaint;
		f.Click += this.FormClick;
		f.KeyDown += this.FormKeyDown;

		int formSize = int.Parse(Options["FormSize"] as string);
		int stepsGraphics = int.Parse(Options["StepsBeforeGraphics"] as string);
		int stepsMax = int.Parse(Options["MaxSteps"] as string);
		autospin = Boolean.Parse(Options["AutoSpin"] as string);
		showforces = Boolean.Parse(Options["ShowForces"] as string);
		freecam = Boolean.Parse(Options["FreeCamera"] as string);
		clearCol = Color.FromName(Options["ClearColour"] as string);

		//Parse SaveOnExit

		string[] toks = (Options["SaveOnExit"] as string).Split(' ');
		foreach (string tok in toks)
			saveOnExit[tok] = true;

		// Parse force factors
		string[] bits = (Options["ForceFactors"] as string).Split(' ');

		forceFactors = new float[bits.Length];
		for (int i = 0; i < bits.Length; i++)
			forceFactors[i] = float.Parse(bits[i]);

		//Parse font sizes
		string[] fntbits = (Options["FontSizes"] as string).Split(' ');
		fss = new int[fntbits.Length];
		for (int j = 0; j < fntbits.Length; j++)
			fss[j] = int.Parse(fntbits[j]);

		// FontSizes must therefore hold at least two values.
		f8 = new Font("Arial", fss[0]);
		f6 = new Font("Arial", fss[1]);

		f.Size = new Size(formSize, formSize);
		f.Show();
		f.Location = new Point(0, 0);

		// The culture is restored before the UI runs, so on-screen number formatting follows the
		// user's settings.
		Thread.CurrentThread.CurrentCulture = oldci;

		// Draw till the cows come home - Physics
		while (f.Visible) {
			// Events run on this thread between steps, so the handlers never change fields in the
			// middle of a physics or draw pass.
			Application.DoEvents();

			if (!paused)
				gen++;
			if (autospin)
				theta = (theta == 180) ? -179 : theta + 1;

			double t = theta * Math.PI / 180;
			double p = phi * Math.PI / 180;
			// Places the camera at distance d on a sphere around the origin, looking at the origin
			// with z up; theta 0 and phi 0 put it at (0, d, 0). In free mode the projector keeps
			// whatever the keys set.
			if (!freecam)
				proj.SetVectors(new Vector3(d * Math.Sin(t) * Math.Cos(p), d * Math.Cos(t) * Math.Cos(p), d * Math.Sin(p)), new Vector3(0, 0, 0), new Vector3(0, 0, 1));
			if (paused)
				f.Text = "MDP Web: Gen " + gen + " (Paused)";
			else if (gen % 20 == 0) //update counter every 20 steps for clarity
				f.Text = "MDP Web: Gen " + gen;

			bool drawNow = gen > stepsGraphics;
			bool needPhysics = gen < stepsMax;

			// Try and reach stability
			if (needPhysics && !paused) {
				foreach (Alliance a in Alliances.Values) {
					a.gen = gen;
					a.force = a.CalcForces(this,gen,forceFactors);
					a.Velocity *= 0.6;
				}
				foreach (Alliance a in Alliances.Values) {
					a.mgen = gen;
					a.gen = 0;
					// Acceleration is inverse to NS: with NS 2000 the force is scaled by 0.5, so
					// large alliances move less.
					a.Velocity += a.force * (1000.0 / a.NS);
					a.Location += a.Velocity;
				}
			} else
				Thread.Sleep(20); // Make sure we don't hog the CPU

			// Actual drawing
			if (drawNow) {
				// Selection markers are cleared here; RepaintForm sets them again if the mouse is
				// over an alliance.
				foreach (Alliance a in Alliances.Values) {
					a.TreatyWithSelected = null;
					a.Selected = false;
					a.proj = proj.Project(a.Location);
				}
				RepaintForm(f, Alliances, gen);
			}

			if (autosave) {
				// Pauses a restart that was saved while paused, after one pass has drawn it.
				autosave = false;
				paused = true;
			}
		}

		if (f.Visible) //i.e. hasn't been closed
			Application.Run(f);

		// Switched back so the saved doubles use '.' and parse again on the next start.
		Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

		Console.WriteLine("Shutdown: Saving positions");
		StreamWriter wpos = null;
		StreamWriter wdat = null;
		if (saveOnExit["Status"] != null) {
			wpos = new StreamWriter(prefix + "locations.txt", false, Encoding.Default);
			wpos.WriteLine("# Previous status of web for restart");
			wpos.WriteLine("# WARNING This file is rewritten by the web on close. Any changes will be lost.");
			// Column order matches the Status reader above: gen, spin, paused, distance, theta,
			// phi, blocs, bilateral, wars.
			wpos.WriteLine("Status\t" + gen + "\t" + (autospin ? "True" : "False") + "\t" + (paused ? "True" : "False") + "\t" + d + "\t" + theta + "\t" + phi + "\t" + (showblocs ? "True" : "False") + "\t" + (showbilateral ? "True" : "False") + "\t" + (showwars ? "True" : "False"));
		}
		if (saveOnExit["TreatyCompendium"] != null)
			wdat = new StreamWriter(prefix + "treatycompendium.txt", false, Encoding.Default);

		//Save positions
		ArrayList sortedAlliances = new ArrayList();
		foreach (Alliance a in Alliances.Values)
			sortedAlliances.Add(a);
		// Uses Alliance's own comparison, so both output files list alliances in the same order.
		sortedAlliances.Sort();
		int count = 1;
		foreach (Alliance a in sortedAlliances) {
			if (saveOnExit["Status"] != null)
				wpos.WriteLine(a.ShortName + "\t" + a.Location.x + "\t" + a.Location.y + "\t" + a.Location.z + "\t" + a.Velocity.x + "\t" + a.Velocity.y + "\t" + a.Velocity.z);

			//And treaty status
			if (saveOnExit["TreatyCompendium"] != null) {
				wdat.WriteLine("[b]" + (count++) + ") " + a.Name + "[/b]\nColour: " + a.Color.Name + "\nNS: " + FormatNS(a.NS) + "; Score: " + a.Score + "\n");
				// They're sorted the same way anyway, why reinvent the wheel
				ArrayList sortedTreaties = new ArrayList();
				foreach (Treaty t in a.Treaties.Values)
					sortedTreaties.Add(t);
				sortedTreaties.Sort();
				foreach (Treaty t in sortedTreaties) {
					if (t.Alliances.Count < 2)
						continue;
					wdat.Write("[i]");
					wdat.Write(t.Topic != 0 ? "[url=http://forums.cybernations.net/?showtopic=" + t.Topic + "]" + t.Name + "[/url]" : t.Name);
					wdat.Write("[/i]: " + t.Type.Name);
					if (t.Alliances.Count > 2)
						wdat.Write(" bloc");
					// Average position of the other members; Count - 1 is at least 1 because
					// treaties with fewer than two members were skipped.
					Vector3 loc = new Vector3();
					foreach (Alliance u in t.Alliances.Values)
						if (a != u)
							loc += u.Location;
					loc *= 1.0 / (t.Alliances.Count - 1);

					// Tension is the component of this treaty's force on the alliance along the
					// direction to its partners' average position.
					double tension = ((Vector3)a.TreatyForces[t]).Dot((loc - a.Location).Normalise());
					int intTension = (int) tension;
					// The long arithmetic keeps tension × 1,000,000 from overflowing; tension 500
					// at NS 250,000 gives 2000 per M NS.
					wdat.Write(" with " + t.GetNamesWithout(a) + "; [size=1]total NS " + FormatNS(t.NS) + ", tension " + intTension + " (" + (intTension * 1000000L / a.NS) + " per M NS)[/size]");
					wdat.WriteLine();
				}
				wdat.WriteLine();
			}
		}
		if (wpos != null)
			wpos.Close();
		if (wdat != null)
			wdat.Close();
	}
	/// <summary>
	/// The whisker starts just outside the sphere (1.001 × radius) in its own direction, so the
	/// line is not hidden inside the ball, and it extends by the full whisker vector.
	/// </summary>
	private Line AddAllianceWhisker(Alliance a, Vector3 whisker, float w, Color col, Projector proj)
	{
		// add whisker
		Vector3 wstart = a.Location + whisker.Normalise() * 1.001 * a.Radius;

		// add whisker line, and project
		Line l = new Line(wstart, wstart + whisker, w, col);
		l.Project(proj);
		return l;
	}
	/// <summary>
	/// Back buffer reused across frames until the client size changes; FormPaint copies it to the
	/// screen.
	/// </summary>
	private Bitmap fb;
	private SolidBrush b = new SolidBrush(Color.Black);
	private Pen p = new Pen(Color.Black);
	private Font f6, f8;
	private Vector3 mousepos = new Vector3(0, 0, 0);
	private Color clearCol = Color.Black;
	/// <summary>
	/// Builds a list of drawing elements for alliances and treaty lines, sorts it, hit-tests the
	/// mouse, draws the info panel for any selection, then paints every element onto the back
	/// buffer.
	/// </summary>
	private void RepaintForm(Form f, Hashtable Alliances, int gen)
	{
		Size s = f.ClientSize;
		// A minimised window has zero size, and a Bitmap cannot be zero-sized.
		if (s.Height == 0 || s.Width == 0)
			return;
		if (fb == null || fb.Width != s.Width || fb.Height != s.Height)
			fb = new Bitmap(s.Width, s.Height);
		Graphics h = Graphics.FromImage(fb);
		h.Clear(clearCol);
		int xc = s.Width / 2;
		int yc = s.Height / 2;

		ArrayList lAlliance = new ArrayList();
		foreach (Alliance a in Alliances.Values) {
			a.gen = gen;
			a.mgen = 0;
			lAlliance.Add(new DrawingElement(a));
		}

		//paint treaties - FILTHY!
		foreach (Treaty t in Treaties.Values) {
			if (t.Alliances.Count < 2)
				continue;
			// Average member NS over the overall average NS; the NS division is integer division.
			// Two members totalling 200,000 with ANS 50,000 give 2, which doubles the width while
			// alpha is capped at 1.
			float bodgeF = (float) (t.NS / t.Alliances.Count) / ans; //bodgeF is 1.0 when all the alliances are the average size. This isn't great
			Color c = t.Type.Color;
			float alph = bodgeF < 1 ? bodgeF : 1;
			// For two-member treaties, a positive type strength marks a bilateral treaty and
			// anything else a war, drawn dashed; hidden categories are dimmed to 20% alpha rather
			// than omitted.
			if (t.Alliances.Count == 2) {
				if (t.Type.Strength > 0) { //Bilateral
					if (!showbilateral)
						alph *= 0.2f;
				} else if (!showwars)
					alph *= 0.2f;
				Alliance[] a2 = new Alliance[2];
				int x = 0;
				if (alph < 1)
					c = Color.FromArgb((int) (alph * 255), c.R, c.G, c.B);
				foreach (Alliance a in t.Alliances.Values)
					a2[x++] = a;
				// Width = bodgeF × strength × |type strength| × 0.0002; for example 1 × 1000 × 5 ×
				// 0.0002 = 1.
				lAlliance.Add(new DrawingElement(new Line(a2[0], a2[1], bodgeF * t.Strength * Math.Abs(t.Type.Strength) * 0.0002f, c, proj, t.Type.Strength < 0 ? DashStyle.Dash : DashStyle.Solid)));
			} else /* Bloc stuff*/ {
				if (!showblocs)
					alph *= 0.2f;
				if (alph < 1)
					c = Color.FromArgb((int) (alph * 255), c.R, c.G, c.B);
				// A bloc is drawn as a star: one line from each member's sphere surface to the
				// members' centroid.
				Vector3 centroid = new Vector3();
				foreach (Alliance a in t.Alliances.Values)
					centroid += a.Location;
				centroid *= 1.0 / t.Alliances.Count;
				foreach (Alliance a in t.Alliances.Values) {
					Vector3 diff = (a.Location - centroid).Normalise();
					lAlliance.Add(new DrawingElement(new Line(a.Location - diff * a.Radius, centroid, bodgeF * t.Strength * Math.Abs(t.Type.Strength) * 0.0002f, c, proj)));
				}
			}
		}

		// sort by zorder
		lAlliance.Sort();

		Alliance selected = null;
		// Compares squared distances from the mouse, relative to the window centre, against the
		// projected radius; when spheres overlap, the last match in sorted order wins.
		foreach (DrawingElement d in lAlliance) {
			if (d.a == null)
				continue;

			float r0 = (float) (d.a.Radius * d.a.proj.w);
			if (r0 * r0 > (mousepos - new Vector3(xc, yc, 0) - d.a.proj.Collapse()).Mag2)
				selected = d.a;
		}

		if (selected != null) {
			// draw influence vectors
			selected.Selected = true;
			int ypos = 5;
			int total = 0;
			b.Color = Color.White;
			h.DrawString("Alliance: " + selected.Name, f8, b, 5, 5);
			ypos += (int) (fss[0] * 1.3);

			foreach (Treaty t in selected.Treaties.Values) {
				if (t.Alliances.Count < 2)
					continue;
				Vector3 force = (Vector3)selected.TreatyForces[t];
				if (force == null)
					continue;
				// The total sums force magnitudes, not the directional tension shown per treaty.
				total += (int) force.Mag;
				Vector3 cm = new Vector3();
				foreach (Alliance a in t.Alliances.Values) {
					// Records, for each partner, the selected alliance's treaty with the largest
					// type strength × strength; its colour is used for the ring around that
					// partner.
					if (a.TreatyWithSelected == null || a.TreatyWithSelected.Type.Strength * a.TreatyWithSelected.Strength < t.Type.Strength * t.Strength)
						a.TreatyWithSelected = t;
					if (a != selected)
						cm += a.Location;
				}
				cm *= 1.0 / (t.Alliances.Count - 1);

				double tension = force.Dot((cm - selected.Location).Normalise());

				b.Color = t.Type.Color;
				h.DrawString(t.Type.Name + " with " + t.GetNamesWithout(selected) + ". Tension: " + (int)tension + " (" + (int) (tension * 1000000 / selected.NS) + "/M NS).    “" + t.Name + "”", f6, b, 5, ypos);
				ypos += (int) (fss[1] * 1.3);
				if (showforces) {
					Line wl = AddAllianceWhisker(selected, force * 0.2, 1.5f, Color.Yellow, proj);
					lAlliance.Add(new DrawingElement(wl));
				}
			}
			// Green shows the force stored under "Untreatied" and red the total force, each scaled
			// by 0.2 like the yellow treaty whiskers.
			Vector3 f0 = (Vector3)selected.TreatyForces["Untreatied"];
			if (showforces && f0 != null) {
				Line wl2 = AddAllianceWhisker(selected, 0.2 * f0, 1.5f, Color.Green, proj);
				lAlliance.Add(new DrawingElement(wl2));
				wl2 = AddAllianceWhisker(selected, selected.force * 0.2, 2.0f, Color.Red, proj);
				lAlliance.Add(new DrawingElement(wl2));
			}
			b.Color = Color.White;
			h.DrawString("Total treaty tension: " + total + " (" + (int) (total * 1000000.0 / selected.NS) + "/M NS)", f6, b, 5, ypos);
			ypos += (int) (fss[1] * 1.3);
			h.DrawString("Current velocity: " + selected.Velocity.ToString("F2") + " (Speed: " + selected.Velocity.Mag.ToString("F2") + ")", f6, b, 5, ypos);
			ypos += (int) (fss[1] * 1.3);

			// Sorted again because the whisker lines were appended after the first sort.
			lAlliance.Sort();
		}

		// actually draw
		foreach (DrawingElement d in lAlliance) {
			if (d.a != null) { //Yay pattern matching (kinda)
				// Alliances with negative projected z are skipped, and lines whose visible flag is
				// off are skipped too.
				if (d.a.proj.z < 0)
					continue;
				float r = (float) (d.a.Radius * d.a.proj.w);
				b.Color = GetColor(d.a.Color, d.a.proj.w);
				p.Color = GetColor(d.a.Color2, d.a.proj.w);
				p.Width = 1;
				h.FillEllipse(b, (float) (xc + d.a.proj.x - r), (float) (yc + d.a.proj.y - r), 2 * r, 2 * r);
				h.DrawEllipse(p, (float) (xc + d.a.proj.x - r), (float) (yc + d.a.proj.y - r), 2 * r, 2 * r);
				b.Color = p.Color;
				SizeF sz = h.MeasureString(d.a.ShortName, f8);
				h.DrawString(d.a.ShortName, f8, b, (float) (xc + d.a.proj.x) - 0.5f * sz.Width, (float) (yc + d.a.proj.y) - 0.5f * sz.Height);
				if (d.a.Selected) {
					p.Color = Color.Yellow;
					p.Width = 3;
					p.DashStyle = DashStyle.Solid;
					h.DrawEllipse(p, (float) (xc + d.a.proj.x - r - 2), (float) (yc + d.a.proj.y - r - 2), 4 + 2 * r, 4 + 2 * r);
				} else if (d.a.TreatyWithSelected != null) {
					p.Color = d.a.TreatyWithSelected.Type.Color;
					p.Width = 2;
					p.DashStyle = DashStyle.Solid;
					h.DrawEllipse(p, (float) (xc + d.a.proj.x - r - 1), (float) (yc + d.a.proj.y - r - 1), 2 + 2 * r, 2 + 2 * r);
				}
			} else if (d.line != null) {
				if (!d.line.visible)
					continue;
				double w = 0.5 * (d.line.pstart.w + d.line.pend.w);
				float wf = d.line.weight * (float) w;
				p.Color = GetColor(d.line.color, w);
				// Widths below 1 are raised to 1 so thin or distant lines stay visible.
				p.Width = wf <= 1 ? 1 : wf;
				p.DashStyle = d.line.DashStyle;
				h.DrawLine(p, xc + (float) d.line.pstart.x, yc + (float) d.line.pstart.y, xc + (float) d.line.pend.x, yc + (float) d.line.pend.y);
			}
		}
		b.Color = Color.Gray;
		h.DrawString(version, f6, b, 5, s.Height - (5 + fss[0] * 1.3f));
		h.DrawString("Camera mode: " + (freecam ? "Free" : "Centred"), f6, b, 5, s.Height - (5 + fss[0] * 2.6f));
		h.Dispose();
		// Refresh triggers FormPaint, which blits the finished back buffer.
		f.Refresh();
	}

	private void FormMouseMove(object sender, MouseEventArgs e)
	{
		// Client coordinates; RepaintForm subtracts the window centre before the hit test.
		mousepos.x = e.X;
		mousepos.y = e.Y;
	}

	private void FormPaint(object sender, PaintEventArgs e)
	{
		if (fb != null)
			e.Graphics.DrawImageUnscaled(fb, 0, 0);
	}

	private void FormClick(object o, EventArgs e)
	{
		// Pausing stops generation counting and physics, but drawing continues once past
		// StepsBeforeGraphics.
		paused = !paused;
	}

	private void FormKeyDown(object o, KeyEventArgs e)
	{
		// In centred mode the keys change theta, phi or d, which the loop turns into a camera each
		// pass; in free mode they move or rotate the projector directly, because SetVectors is not
		// called then.
		switch (e.KeyCode) {
			case Keys.PageDown:
				if (freecam)
					proj.camera -= 5.0 * proj.up;
				else
					phi = phi > -89 ? phi - 1 : -89;
				break;
			case Keys.PageUp:
				if (freecam)
					proj.camera += 5.0 * proj.up;
				else
					phi = phi < 89 ? phi + 1 : 89;
				break;
			case Keys.Space:
				autospin = !autospin;
				break;
			case Keys.Right:
				if (freecam)
					proj.camera += 5.0 * proj.right;
				else
					theta = theta == -179 ? 180 : theta - 1;
				break;
			case Keys.Left:
				if (freecam)
					proj.camera -= 5.0 * proj.right;
				else
					theta = theta == 180 ? -179 : theta + 1;
				break;
			case Keys.Up:
				if (freecam)
					proj.camera += 5.0 * proj.forward;
				else
					d = d < 100 ? 100 : d - 5;
				break;
			case Keys.Down:
				if (freecam)
					proj.camera -= 5.0 * proj.forward;
				else
					d += 5;
				break;
			case Keys.B:
				showblocs = !showblocs;
				break;
			case Keys.V:
				showbilateral = !showbilateral;
				break;
			case Keys.N:
				showwars = !showwars;
				break;
			case Keys.F:
				freecam = !freecam;
				if (!freecam) {
					// Recovers angles and distance from the free camera's position, so the view
					// does not jump; Atan2(x, y) inverts the Sin/Cos layout used in the loop, and
					// a camera at (0, d, 0) gives theta 0.
					theta = (int) (180 * Math.Atan2(proj.camera.x, proj.camera.y) / Math.PI);
					phi = (int) (180 * Math.Atan2(proj.camera.z, proj.camera.Cross(new Vector3(0, 0, 1)).Mag) / Math.PI);
					d = (int) proj.camera.Mag;
				}
				break;
			case Keys.A:
				if (freecam) {
					// Yaw: nudges forward along right, renormalises it, then rebuilds right from
					// forward × up. W/S pitch the same way by rebuilding up; Q/E roll by tilting
					// up.
					proj.forward = (proj.forward - 0.02 * proj.right).Normalise();
					proj.right = proj.forward.Cross(proj.up);
				}
				break;
			case Keys.D:
				if (freecam) {
					proj.forward = (proj.forward + 0.02 * proj.right).Normalise();
					proj.right = proj.forward.Cross(proj.up);
				}
				break;
			case Keys.W:
				if (freecam) {
					proj.forward = (proj.forward + 0.02 * proj.up).Normalise();
					proj.up = proj.right.Cross(proj.forward);
				}
				break;
			case Keys.S:
				if (freecam) {
					proj.forward = (proj.forward - 0.02 * proj.up).Normalise();
					proj.up = proj.right.Cross(proj.forward);
				}
				break;
			case Keys.Q:
				if (freecam) {
					proj.up = (proj.up - 0.02 * proj.right).Normalise();
					proj.right = proj.forward.Cross(proj.up);
				}
				break;
			case Keys.E:
				if (freecam) {
					proj.up = (proj.up + 0.02 * proj.right).Normalise();
					proj.right = proj.forward.Cross(proj.up);
				}
				break;
		}
	}

	/// <summary>
	/// Full colour when w is above 1.2; below that, alpha and colour blend linearly toward the
	/// background. At w = 0.6 the factor is 0.5: half colour, half background, alpha halved.
	/// </summary>
	private Color GetColor(Color c, double w)
	{
		if (w > 1.2)
			return c;
		double ww = w / 1.2;
		return Color.FromArgb((int) (c.A * ww), (int) (ww * c.R + (1 - ww) * clearCol.R), (int) (ww * c.G + (1 - ww) * clearCol.G), (int) (ww * c.B + (1 - ww) * clearCol.B));
	}
	private ArrayList Read(string name)
	{
		ArrayList res = new ArrayList();
		// Uses the system default encoding; a missing file throws.
		StreamReader rd = new StreamReader(prefix + name, Encoding.Default);
		string line;
		while ((line = rd.ReadLine()) != null) {
			// Blank lines and lines starting with '#' are dropped; the rest split on tabs, and
			// consecutive tabs give empty fields.
			if (line.Length == 0 || line[0] == '#')
				continue;
			res.Add(line.Split('\t'));
		}
		rd.Close();

		return res;
	}
	private int num(string s)
	{
		// Strips thousands separators: "1,234,567" gives 1234567.
		return int.Parse(s.Replace(",", ""));
	}
	private string FormatNS(int ns)
	{
		// Millions with one decimal: 2,345,678 gives "2.3M".
		return (ns / 1000000.0F).ToString("F1") + "M";
	}
	private const string version = "1.44 (7th October 09)";
}
