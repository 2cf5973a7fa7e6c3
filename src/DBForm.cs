/*
 * A form that double-buffers its own painting in WM_PAINT.
 */
using System.Windows.Forms;

internal class DBForm : Form {
	internal DBForm() {
		SetStyle(ControlStyles.UserPaint |
				 ControlStyles.AllPaintingInWmPaint |
				 ControlStyles.DoubleBuffer, true);
	}
}
