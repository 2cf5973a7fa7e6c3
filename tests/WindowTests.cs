/*
 * End-to-end checks that run the program on a data folder built in a temporary directory and drive
 * its window from the test thread. Start runs the program on its own thread and waits for its
 * form, OnWindow moves every read and event onto that form's thread, and Close shuts the form and
 * joins, rethrowing anything the program thread caught. Results come from the window title and
 * from the files left on disk.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Runs the real program on a data folder written here, and drives its window as a user would.
public class WindowTests : IDisposable {
	/// <summary>
	/// The trailing separator lets Write and Saved append file names directly.
	/// </summary>
	readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
	Form form;
	Exception error;

	public WindowTests() {
		Directory.CreateDirectory(dir);
		Write("config.txt", "StepsBeforeGraphics\t5", "FormSize\t300", "SaveOnExit\tStatus TreatyCompendium");
		// Along with three full rows the data has a comment line, a short nslist row, an alliance
		// with no nslist row, and a treaty whose type treatytypes.txt lacks.
		Write("nslist.txt", "# comment", "1\tAlpha\t0\t0\t2,000,000\t0\t30\t0\t0\t0\t5", "2\tBeta\t0\t0\t2,000,000\t0\t20\t0\t0\t0\t5",
			"3\tGamma\t0\t0\t2,000,000\t0\t10\t0\t0\t0\t5", "4\tShort row\t0\t0\t2,000,000");
		Write("treatytypes.txt", "MDP\t1\t8\tOrange", "War\t1\t-5\tRed");
		Write("alliances.txt", "Alpha\tA\tBlue\tWhite", "Beta\tB\tGreen\tWhite", "Gamma\tC\tRed\tWhite", "Nobody\tN\tRed\tWhite");
		Write("treaties.txt", "Pact\tMDP\t1.0\tA,B,N\t7", "Unknown\tPIAT\t1.0\tA,C", "Feud\tWar\t1.0\tB,C");
	}

	public void Dispose() {
		Directory.Delete(dir, true);
	}

	void Write(string name, params string[] lines) {
		File.WriteAllLines(dir + name, lines);
	}

	// Starts the program on its own thread, waits for its window, and returns that thread.
	Thread Start(Action run) {
		// Exceptions on the program thread are kept in error, so the test thread can rethrow them.
		Thread ui = new Thread(() => { try { run(); } catch (Exception e) { error = e; } });
		ui.Start();
		// Waiting also ends when the thread dies, which catches a program that fails before
		// showing a window.
		WaitUntil(() => (form = Application.OpenForms.Cast<Form>().FirstOrDefault()) != null || !ui.IsAlive);
		if (form == null)
			throw error;
		return ui;
	}

	static void WaitUntil(Func<bool> done) {
		DateTime end = DateTime.Now.AddSeconds(60);
		while (!done()) {
			Assert.True(DateTime.Now < end, "timed out");
			Thread.Sleep(20);
		}
	}

	T OnWindow<T>(Func<T> f) {
		// The form belongs to the program thread, so f runs there; a hang surfaces as the stored
		// error or a timeout.
		IAsyncResult r = form.BeginInvoke(f);
		if (!r.AsyncWaitHandle.WaitOne(60000))
			throw error ?? new TimeoutException("The window stopped answering");
		return (T)form.EndInvoke(r);
	}

	void Raise(string handler, EventArgs e) {
		// Calls the protected Control handler by name on the form, so its overrides run as if the
		// user had acted.
		OnWindow(() => typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { e }));
	}

	int Gen() {
		string title = OnWindow(() => form.Text);
		// For "MDP Web: Gen 701 (Paused)" the fourth space-separated word is 701; other titles
		// give 0.
		return title.StartsWith("MDP Web: Gen ") ? int.Parse(title.Split(' ')[3]) : 0;
	}

	void Close(Thread ui) {
		OnWindow(() => { form.Close(); return 0; });
		ui.Join();
		if (error != null)
			throw error;
	}

	string[] Saved(string name) {
		return File.ReadAllLines(dir + name).Where(l => !l.StartsWith("#")).ToArray();
	}

	[Fact]
	public void LoadsSettlesAndSavesThroughMain() {
		// Treaty partners A and B start far apart, C close to A with no treaty toward it.
		Write("locations.txt", "Status\t1000\tFalse\tFalse\t1000\t0\t0", "A\t-200\t0\t0\t0\t0\t0", "B\t200\t0\t0\t0\t0\t0", "C\t-200\t60\t0\t0\t0\t0");
		// The assembly's entry point gets the folder as its only argument.
		Thread ui = Start(() => typeof(MDPWeb).Assembly.EntryPoint.Invoke(null, new object[] { new[] { dir } }));
		WaitUntil(() => Gen() >= 1100);
		Close(ui);

		string[][] rows = Saved("locations.txt").Select(l => l.Split('\t')).ToArray();
		Assert.Equal(new[] { "Status", "A", "B", "C" }, rows.Select(r => r[0]));
		Assert.True(int.Parse(rows[0][1]) >= 1100);
		// A and B, joined by Pact, moved toward each other, and C's y grew away from A.
		Assert.True(double.Parse(rows[1][1]) > -200 && double.Parse(rows[2][1]) < 200);
		Assert.True(double.Parse(rows[3][2]) > 60);

		string compendium = File.ReadAllText(dir + "treatycompendium.txt");
		Assert.Contains("[b]1) Alpha[/b]", compendium);
		Assert.Contains("Pact[/url][/i]: MDP with B", compendium);
		Assert.Contains("Feud[/i]: War with B", compendium);
		// The treaty whose type is not in treatytypes.txt stays out of the compendium.
		Assert.DoesNotContain("Unknown", compendium);
	}

	[Fact]
	public void ResumesPausedAndAnswersMouseAndKeys() {
		Write("locations.txt", "Status\t700\tFalse\tTrue\t800\t30\t10\tFalse\tFalse\tFalse", "A\t0\t0\t10\t0\t0\t0.5", "B\t100\t0\t0\t0\t0\t0", "C\t0\t100\t0\t0\t0\t0");
		MDPWeb web = new MDPWeb();
		Thread ui = Start(() => web.Run(dir));
		// Start returns once the window is open, and the alliances are taken from web at that
		// point.
		Alliance a = (Alliance)web.Alliances["A"], b = (Alliance)web.Alliances["B"], c = (Alliance)web.Alliances["C"];
		WaitUntil(() => Gen() == 701);
		Assert.Equal("MDP Web: Gen 701 (Paused)", OnWindow(() => form.Text));
		Assert.InRange(OnWindow(() => a.Location.z), 10.2, 10.4);

		// proj is measured from the window's centre, so half the client size is added to reach A's
		// pixel.
		Point centre = OnWindow(() => new Point(form.ClientSize.Width / 2 + (int)a.proj.x, form.ClientSize.Height / 2 + (int)a.proj.y));
		Raise("OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, centre.X, centre.Y, 0));
		WaitUntil(() => OnWindow(() => a.Selected));
		// C's only link to A is the Unknown treaty, and hovering leaves the title paused.
		Assert.True(OnWindow(() => b.TreatyWithSelected != null && c.TreatyWithSelected == null && form.Text.EndsWith("(Paused)")));
		Color drawn = OnWindow(() => { Bitmap shot = new Bitmap(form.ClientSize.Width, form.ClientSize.Height); form.DrawToBitmap(shot, form.ClientRectangle); return shot.GetPixel(centre.X - 8, centre.Y); });
		Assert.NotEqual(Color.Black.ToArgb(), drawn.ToArgb());

		// The first click lets generations run on to 760; the second follows before the keys.
		Raise("OnClick", EventArgs.Empty);
		WaitUntil(() => Gen() >= 760);
		Raise("OnClick", EventArgs.Empty);
		foreach (Keys k in new[] { Keys.Left, Keys.Left, Keys.PageUp, Keys.Up, Keys.B, Keys.V, Keys.N })
			Raise("OnKeyDown", new KeyEventArgs(k));
		Thread.Sleep(200); // lets a frame place the orbiting camera before F frees it
		// The free camera turned a quarter turn by A steps sideways, so its distance stays 795.
		foreach (Keys k in new[] { Keys.F }.Concat(Enumerable.Repeat(Keys.A, 79)).Concat(new[] { Keys.Up, Keys.F, Keys.Space }))
			Raise("OnKeyDown", new KeyEventArgs(k));
		Close(ui);

		string[] status = Saved("locations.txt")[0].Split('\t');
		// In the file only [3] of these five is True; the clicks and keys must leave all five
		// True.
		Assert.Equal(new[] { "True", "True", "True", "True", "True" }, new[] { status[2], status[3], status[7], status[8], status[9] });
		Assert.True(int.Parse(status[1]) >= 760);
		// status[4] is 800 in the file and must read 795 after the keys.
		Assert.Equal("795", status[4]);
	}
}
