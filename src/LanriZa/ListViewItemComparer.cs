/*
 * Orders ListView items by the culture-sensitive text of one subitem column, so numbers sort as
 * text and "10" comes before "9".
 */
using System.Collections;
using System.Windows.Forms;

namespace LanriZa
{
	public class ListViewItemComparer : IComparer
	{
		private int col;

		public ListViewItemComparer(int column)
		{
			this.col = column;
		}

		public int Compare(object x, object y)
		{
			return string.Compare(((ListViewItem)x).SubItems[this.col].Text, ((ListViewItem)y).SubItems[this.col].Text);
		}
	}
}
