// Stand-in for the DevComponents DotNetBar library, which no package registry here serves:
// plain Windows Forms controls with only the members this program uses; the styling does nothing.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DevComponents.DotNetBar
{
	public enum eStyle
	{
		Office2007Blue,
		Office2007VistaGlass
	}

	public enum eButtonColor
	{
		Magenta,
		Office2007WithBackground
	}

	public enum eDotNetBarStyle
	{
		Office2010,
		StyleManagerControlled
	}

	public class Office2007Form : Form
	{
	}

	public class ButtonX : Button
	{
		public bool AntiAlias { get; set; }
		public eButtonColor ColorTable { get; set; }
		public bool EnableMarkup { get; set; }
		public bool FadeEffect { get; set; }
		public eDotNetBarStyle Style { get; set; }

		// Raises Click even before the window is shown, as the program's constructor relies on.
		public new void PerformClick()
		{
			if (this.Enabled)
			{
				this.OnClick(EventArgs.Empty);
			}
		}
	}

	public class StyleManager : Component
	{
		public Color ManagerColorTint { get; set; }
		public eStyle ManagerStyle { get; set; }
	}
}
