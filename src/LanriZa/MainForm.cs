/*
 * Makes the program's window an MDI container and opens an IsoManager child in it once the window
 * first appears.
 */
using System;
using System.Windows.Forms;

namespace LanriZa
{
	public class MainForm : Form
	{
		public MainForm()
		{
			this.IsMdiContainer = true;
			this.Text = "CON Manager";
			this.ClientSize = new System.Drawing.Size(760, 520);
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			new IsoManager(this).Show();
		}
	}
}
