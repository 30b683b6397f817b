/*
 * Drives the IsoManager window through its controls and checks the listings and files it produces,
 * using XDVDFS images built by Ui.MakeImage with the partition starting at a chosen sector. Each
 * test starts the main window through Ui.Start, which answers the Open dialog with an image path.
 * Private controls are then reached by field name with Ui.Field and clicked, while Ui.Answer fills
 * in each dialog that follows. The form is disposed and the shared temp root deleted after each
 * test.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;
using DevComponents.DotNetBar;
using LanriZa;
using Xunit;

namespace CON_Manager.Tests
{
	public class IsoManagerTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own MainForm, which
		/// Dispose closes.
		/// </summary>
		private readonly MainForm main = new MainForm();

		public void Dispose()
		{
			this.main.Dispose();
			// The check is needed because Directory.Delete throws when the folder is missing,
			// which happens when a test never called NewFolder.
			if (Directory.Exists(Ui.Root)) Directory.Delete(Ui.Root, true);
		}

		private static ListView List(IsoManager iso)
		{
			return (ListView)Ui.Field(iso, "listView");
		}

		private static string[] Column(IsoManager iso, int column)
		{
			// Column 0 holds the name, 1 the attribute byte in hex, 2 the start sector, 3 the size
			// in bytes and 4 the status.
			return List(iso).Items.Cast<ListViewItem>().Select(item => item.SubItems[column].Text).ToArray();
		}

		private static void Select(IsoManager iso, params string[] names)
		{
			// Items not named are deselected, so a previous test step's selection never carries
			// into the next click.
			foreach (ListViewItem item in List(iso).Items)
				item.Selected = names.Contains(item.Text);
		}

		private static void Click(IsoManager iso, string control)
		{
			object o = Ui.Field(iso, control);
			// Matching ButtonX makes its own PerformClick run, which raises Click whenever the
			// button is enabled, rather than Button's.
			if (o is ButtonX button) button.PerformClick();
			else ((ToolStripItem)o).PerformClick();
		}

		private static void AssertMedia(string folder)
		{
			// The files lie one and two levels under media, so this checks that nested folders are
			// recreated with exact contents.
			Assert.Equal(Ui.Wmv, File.ReadAllBytes(Path.Combine(folder, "media", "intro.wmv")));
			Assert.Equal(Ui.Txt, File.ReadAllBytes(Path.Combine(folder, "media", "sub", "a.txt")));
		}

		[Fact]
		public void StartShowsTheIsoWindowInTheMainWindowAndAsksForAnImage()
		{
			// A null image cancels the Open dialog, so only that dialog's caption is seen and no
			// message box appears.
			IsoManager iso = Ui.Start(this.main, null, out var seen);
			Assert.Equal(new[] { "Open" }, seen);
			Assert.Same(this.main, iso.MdiParent);
			StyleManager style = (StyleManager)Ui.Field(iso, "styleManager1");
			Assert.Equal(eStyle.Office2007VistaGlass, style.ManagerStyle);
			Assert.Equal(Color.FromArgb(105, 105, 134), style.ManagerColorTint);
		}

		/// <summary>
		/// Each row gives the partition's start sector and whether saving the partition and
		/// replacing a file should be offered; the listing must not change with the offset.
		/// </summary>
		[Theory]
		[InlineData(0u, false, false)]
		[InlineData(129824u, true, false)]
		[InlineData(198144u, true, true)]
		public void OpeningAnImageListsItsRootAndFolders(uint offset, bool partition, bool replace)
		{
			IsoManager iso = Ui.Start(this.main, Ui.MakeImage(offset), out var seen);
			Assert.Equal(new[] { "default.xbe", "media" }, Column(iso, 0));
			Assert.Equal(new[] { "0x20", "0x10" }, Column(iso, 1));
			Assert.Equal(new[] { "34", "37" }, Column(iso, 2));
			Assert.Equal(new[] { "5000", "2048" }, Column(iso, 3));
			// The folder's icon index is 0 and default.xbe's is 2.
			Assert.Equal(new[] { 2, 0 }, List(iso).Items.Cast<ListViewItem>().Select(item => item.ImageIndex));
			TreeNode root = ((TreeView)Ui.Field(iso, "treeView")).Nodes.Cast<TreeNode>().Single();
			Assert.Equal("game", root.Text);
			Assert.Equal("media", root.Nodes.Cast<TreeNode>().Single().Text);
			Assert.Equal("sub", root.Nodes[0].Nodes.Cast<TreeNode>().Single().Text);
			// The title is the image's file name, and the root tree node is that name without its
			// extension.
			Assert.Equal("game.iso", iso.Text);
			Assert.True(((ButtonX)Ui.Field(iso, "ExtractAllButton")).Enabled);
			Assert.Equal(partition, ((ButtonX)Ui.Field(iso, "ExtractVideo")).Enabled);
			ToolStripItem replaceItem = (ToolStripItem)Ui.Field(iso, "replaceFileToolStripMenuItem");
			// Replace counts as offered only when it is both enabled and available.
			Assert.Equal(replace, replaceItem.Enabled && replaceItem.Available);
		}

		[Fact]
		public void AFileThatIsNoXboxImageIsRefused()
		{
			string path = Path.Combine(Ui.NewFolder(), "notes.iso");
			File.WriteAllText(path, "no image");
			IsoManager iso = Ui.Start(this.main, path, out var seen);
			// A file without the XDVDFS header gives an error box after the Open dialog, and the
			// list stays empty with Extract All disabled.
			Assert.Equal(new[] { "Open", "Error : Invalid File." }, seen);
			Assert.Empty(List(iso).Items);
			Assert.False(((ButtonX)Ui.Field(iso, "ExtractAllButton")).Enabled);
		}

		[Fact]
		public void SelectingAFolderInTheTreeListsItsEntries()
		{
			IsoManager iso = Ui.Start(this.main, Ui.MakeImage(0), out _);
			TreeView tree = (TreeView)Ui.Field(iso, "treeView");
			// Setting SelectedNode raises the tree's selection event, which refills the list with
			// media's entries: intro.wmv at sector 39, sub at 38.
			tree.SelectedNode = tree.Nodes[0].Nodes[0];
			Assert.Equal(new[] { "intro.wmv", "sub" }, Column(iso, 0));
			Assert.Equal(new[] { "39", "38" }, Column(iso, 2));
		}

		[Fact]
		public void ClickingAColumnSortsTheListByIt()
		{
			IsoManager iso = Ui.Start(this.main, Ui.MakeImage(0), out _);
			// OnColumnClick is protected, so reflection raises ColumnClick for column 3; the sizes
			// then order as text, "2048" before "5000".
			typeof(ListView).GetMethod("OnColumnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(List(iso), new object[] { new ColumnClickEventArgs(3) });
			Assert.Equal(new[] { "2048", "5000" }, Column(iso, 3));
		}

		[Fact]
		public void ExtractWritesTheFileFromTheImage()
		{
			IsoManager iso = Ui.Start(this.main, Ui.MakeImage(0), out _);
			string target = Path.Combine(Ui.NewFolder(), "default.xbe");
			Select(iso, "default.xbe");
			Ui.Answer(() => Click(iso, "extractFileToolStripMenuItem"), target);
			Assert.Equal(Ui.Xbe, File.ReadAllBytes(target));
			Assert.Equal("Done", List(iso).Items[0].SubItems[4].Text);
		}

		[Fact]
		public void ExtractWritesAFolderOrSeveralEntriesWithTheirSubfolders()
		{
			// Adds to media\sub an empty folder and a file whose name climbs three levels up; from
			// one\media\sub, three levels up is Ui.Root itself.
			IsoManager iso = Ui.Start(this.main, Ui.MakeImage(0, (0, 0, 0x10, "empty"), (41, Ui.Txt.Length, 0x20, @"..\..\..\escaped.txt")), out _);
			string one = Ui.NewFolder(), several = Ui.NewFolder();
			Select(iso, "media");
			var seen = Ui.Answer(() => Click(iso, "extractFilesToolStripMenuItem"), one);
			AssertMedia(one);
			Assert.True(Directory.Exists(Path.Combine(one, "media", "sub", "empty")));
			// The climbing name must not land in Ui.Root; the last message box must read Error.
			Assert.False(File.Exists(Path.Combine(Ui.Root, "escaped.txt")));
			Assert.Equal("Error.", seen.Last());
			Select(iso, "default.xbe", "media");
			Ui.Answer(() => Click(iso, "extractFilesToolStripMenuItem"), several);
			AssertMedia(several);
			Assert.Equal(Ui.Xbe, File.ReadAllBytes(Path.Combine(several, "default.xbe")));
			TreeView tree = (TreeView)Ui.Field(iso, "treeView");
			tree.SelectedNode = tree.Nodes[0].Nodes[0].Nodes[0];
			// deep is Root\guid\a\b, so the climbing name extracted here directly would again
			// reach Ui.Root.
			string deep = Directory.CreateDirectory(Path.Combine(Ui.NewFolder(), "a", "b")).FullName;
			Select(iso, "a.txt", @"..\..\..\escaped.txt");
			seen = Ui.Answer(() => Click(iso, "extractFilesToolStripMenuItem"), deep);
			Assert.False(File.Exists(Path.Combine(Ui.Root, "escaped.txt")));
			Assert.Equal("Error.", seen.Last());
		}

		[Fact]
		public void ExtractAllWritesEveryRootEntry()
		{
			IsoManager iso = Ui.Start(this.main, Ui.MakeImage(IsoManager.XDVDFS_SECTOR_XBOX1), out _);
			string folder = Ui.NewFolder();
			Ui.Answer(() => Click(iso, "ExtractAllButton"), folder);
			AssertMedia(folder);
			Assert.Equal(Ui.Xbe, File.ReadAllBytes(Path.Combine(folder, "default.xbe")));
		}

		[Fact]
		public void SavingThePartitionWritesAPlainImageWithTheSameEntries()
		{
			string image = Ui.MakeImage(IsoManager.XDVDFS_SECTOR_XBOX360);
			IsoManager iso = Ui.Start(this.main, image, out _);
			string target = Path.Combine(Ui.NewFolder(), "partition.iso");
			Ui.Answer(() => Click(iso, "ExtractVideo"), target);
			// The saved file must equal the 42 partition sectors of 2048 bytes, read from the
			// partition start, so the sparse part before it is dropped.
			Assert.Equal(Ui.Read(image, IsoManager.XDVDFS_SECTOR_XBOX360 * 2048L, 42 * 2048), File.ReadAllBytes(target));
			// Reopening the saved file lists the same entries at the same sectors, since they
			// count from the partition start.
			Ui.Answer(() => Click(iso, "OpenIsoButton"), target);
			Assert.Equal(new[] { "default.xbe", "media" }, Column(iso, 0));
			Assert.Equal(new[] { "34", "37" }, Column(iso, 2));
		}

		[Fact]
		public void ReplaceWritesTheNewFileOverTheOldPaddedWithZerosAndRefusesALargerOne()
		{
			string image = Ui.MakeImage(IsoManager.XDVDFS_SECTOR_XBOX1);
			// default.xbe's data starts at partition sector 34, which is (offset + 34) × 2048
			// bytes into the image.
			long position = (IsoManager.XDVDFS_SECTOR_XBOX1 + 34) * 2048L;
			IsoManager iso = Ui.Start(this.main, image, out _);
			string folder = Ui.NewFolder(), smaller = Path.Combine(folder, "small.xbe"), larger = Path.Combine(folder, "large.xbe");
			File.WriteAllBytes(smaller, Ui.Wmv);
			File.WriteAllBytes(larger, new byte[6000]);
			Select(iso, "default.xbe");
			var seen = Ui.Answer(() => Click(iso, "replaceFileToolStripMenuItem"), larger);
			Assert.StartsWith("This file is too large!", seen.Last());
			Assert.Equal(Ui.Xbe, Ui.Read(image, position, 5000));
			Ui.Answer(() => Click(iso, "replaceFileToolStripMenuItem"), smaller);
			// The 3000-byte file fills the start of default.xbe's 5000 bytes, and the remaining
			// 2000 become zeros.
			Assert.Equal(Ui.Wmv.Concat(new byte[2000]), Ui.Read(image, position, 5000));
			// a.txt, at sector 41, must be left unchanged.
			Assert.Equal(Ui.Txt, Ui.Read(image, (IsoManager.XDVDFS_SECTOR_XBOX1 + 41) * 2048L, Ui.Txt.Length));
		}
	}

	public class BytesExtTests
	{
		[Fact]
		public void HexStringGivesTwoUpperCaseDigitsAByte()
		{
			// Each byte gives two upper-case hex digits, with the leading zero kept: 0x0A gives 0A
			// and 0xFF gives FF.
			Assert.Equal("0AFF", new byte[] { 0x0A, 0xFF }.HexString());
		}
	}
}
