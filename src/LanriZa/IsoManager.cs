/*
 * Browses disc images laid out as a root header plus binary-tree directory tables: it lists their
 * entries, extracts files or folders to disk, copies the image from its data offset onward, and
 * overwrites one file's sectors in place. OpenIsoButton_Click stores the chosen path in isofile
 * and calls OpenFile. OpenFile probes three sector offsets for the header, then sets rootsector,
 * rootsize and global_offset. Parse then fills the tree and the list from the root table. Every
 * later operation reopens isofile by path and adds global_offset to each sector it reads or
 * writes. The list rows' text columns (attribute, sector, size) are what extraction and
 * replacement read back.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LanriZa
{
	public class IsoManager : DevComponents.DotNetBar.Office2007Form
	{
		/// <summary>
		/// Bytes per sector. Every sector number in this class is multiplied by it to get a byte
		/// position.
		/// </summary>
		public static uint BLOCK_SIZE = 2048;
		/// <summary>
		/// Sector offset probed last by OpenFile. When the header is found there, it becomes
		/// global_offset.
		/// </summary>
		public static uint XDVDFS_SECTOR_XBOX1 = 198144;
		/// <summary>
		/// Sector offset probed second by OpenFile. When the header is found there, it becomes
		/// global_offset.
		/// </summary>
		public static uint XDVDFS_SECTOR_XBOX360 = 129824;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ListView listView;
		private System.Windows.Forms.ColumnHeader columnHeaderName;
		private System.Windows.Forms.ColumnHeader columnHeaderAttrb;
		private System.Windows.Forms.ColumnHeader columnHeaderSector;
		private System.Windows.Forms.ColumnHeader columnHeaderSize;
		private System.Windows.Forms.ColumnHeader columnHeaderStatus;
		private System.Windows.Forms.TreeView treeView;
		private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog;
		private System.Windows.Forms.OpenFileDialog openFileDialog;
		private System.Windows.Forms.ImageList imageListTreeView;
		private System.Windows.Forms.SaveFileDialog saveFileDialog;
		private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
		private System.Windows.Forms.ToolStripMenuItem extractFileToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem replaceFileToolStripMenuItem;
		private System.Windows.Forms.SaveFileDialog saveFileDialogIso;
		private System.Windows.Forms.ContextMenuStrip contextMenuStripMulti;
		private System.Windows.Forms.ToolStripMenuItem extractFilesToolStripMenuItem;
		private DevComponents.DotNetBar.ButtonX ExtractAllButton;
		private DevComponents.DotNetBar.ButtonX ExtractVideo;
		private System.Windows.Forms.OpenFileDialog openFileDialogReplace;
		internal DevComponents.DotNetBar.ButtonX OpenIsoButton;
		private System.Windows.Forms.ImageList imageList1;
		protected DevComponents.DotNetBar.StyleManager styleManager1;
		private System.Windows.Forms.TextBox IsoBrowseBox;

		/// <summary>
		/// Sector of the root directory table, relative to global_offset, as read from the header
		/// at byte 20.
		/// </summary>
		private uint rootsector;
		/// <summary>
		/// Byte length of the root directory table, from header byte 24. OpenFile raises it to at
		/// least one block.
		/// </summary>
		private uint rootsize;
		/// <summary>
		/// Running sum of the sizes of non-folder entries that Parse has visited. OpenFile resets
		/// it before each parse.
		/// </summary>
		private ulong totalsize;
		/// <summary>
		/// Sector where the image's file system starts: 0 for the first layout, otherwise one of
		/// the two probe constants. It is added to every sector before seeking.
		/// </summary>
		private uint global_offset;

		/// <summary>
		/// Prefix passed into Parse. OpenFile and extractFile reset it to an empty string.
		/// </summary>
		private string dirprefix;

		/// <summary>
		/// Path of the open image. Tree selection, folder extraction, export and replacement each
		/// reopen this file.
		/// </summary>
		private string isofile;


		/// <summary>
		/// Parent form, also set as MdiParent in the constructor.
		/// </summary>
		private MainForm xMForm;

		[DllImport("shell32.dll")]
		public static extern int ShellExecute(
			IntPtr hwnd,
			string lpOperation,
			string lpFile,
			string lpParameters,
			string lpDirectory,
			int nShowCmd);

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Builds the controls and wires their events. The five list columns are added in the order
		/// name, attribute, sector, size, status, and Parse fills SubItems in that same order. The
		/// imageList1 keys are indexed 0 to 9, matching the ImageIndex values that Parse picks.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(IsoManager));
			this.listView = new System.Windows.Forms.ListView();
			this.columnHeaderName = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderAttrb = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderSector = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderSize = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderStatus = new System.Windows.Forms.ColumnHeader();
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.treeView = new System.Windows.Forms.TreeView();
			this.imageListTreeView = new System.Windows.Forms.ImageList(this.components);
			this.folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
			this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
			this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.extractFileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.replaceFileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.saveFileDialogIso = new System.Windows.Forms.SaveFileDialog();
			this.contextMenuStripMulti = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.extractFilesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.OpenIsoButton = new DevComponents.DotNetBar.ButtonX();
			this.ExtractAllButton = new DevComponents.DotNetBar.ButtonX();
			this.ExtractVideo = new DevComponents.DotNetBar.ButtonX();
			this.openFileDialogReplace = new System.Windows.Forms.OpenFileDialog();
			this.styleManager1 = new DevComponents.DotNetBar.StyleManager();
			this.IsoBrowseBox = new System.Windows.Forms.TextBox();
			this.contextMenuStrip.SuspendLayout();
			this.contextMenuStripMulti.SuspendLayout();
			this.SuspendLayout();
			// 
			// listView
			// 
			this.listView.AccessibleRole = System.Windows.Forms.AccessibleRole.List;
			this.listView.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
				this.columnHeaderName,
				this.columnHeaderAttrb,
				this.columnHeaderSector,
				this.columnHeaderSize,
				this.columnHeaderStatus});
			this.listView.FullRowSelect = true;
			this.listView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Clickable;
			resources.ApplyResources(this.listView, "listView");
			this.listView.Name = "listView";
			this.listView.SmallImageList = this.imageList1;
			this.listView.TabStop = false;
			this.listView.UseCompatibleStateImageBehavior = false;
			this.listView.View = System.Windows.Forms.View.Details;
			this.listView.MouseClick += new System.Windows.Forms.MouseEventHandler(this.listView_MouseClick);
			this.listView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.listView_ColumnClick);
			// 
			// columnHeaderName
			// 
			resources.ApplyResources(this.columnHeaderName, "columnHeaderName");
			// 
			// columnHeaderAttrb
			// 
			resources.ApplyResources(this.columnHeaderAttrb, "columnHeaderAttrb");
			// 
			// columnHeaderSector
			// 
			resources.ApplyResources(this.columnHeaderSector, "columnHeaderSector");
			// 
			// columnHeaderSize
			// 
			resources.ApplyResources(this.columnHeaderSize, "columnHeaderSize");
			// 
			// columnHeaderStatus
			// 
			resources.ApplyResources(this.columnHeaderStatus, "columnHeaderStatus");
			// 
			// imageList1
			// 
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Fuchsia;
			this.imageList1.Images.SetKeyName(0, "propertysheets.ico");
			this.imageList1.Images.SetKeyName(1, "propertysheets.ico");
			this.imageList1.Images.SetKeyName(2, "X360-logo_16px.ico");
			this.imageList1.Images.SetKeyName(3, "mplayer.ico");
			this.imageList1.Images.SetKeyName(4, "generic_picture.ico");
			this.imageList1.Images.SetKeyName(5, "Avatar360.ico");
			this.imageList1.Images.SetKeyName(6, "NxeArt.ico");
			this.imageList1.Images.SetKeyName(7, "Folder.ico");
			this.imageList1.Images.SetKeyName(8, "bink.ico");
			this.imageList1.Images.SetKeyName(9, "pak.ico");
			// 
			// treeView
			// 
			this.treeView.AllowDrop = true;
			this.treeView.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			resources.ApplyResources(this.treeView, "treeView");
			this.treeView.ImageList = this.imageListTreeView;
			this.treeView.Name = "treeView";
			this.treeView.TabStop = false;
			this.treeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView_AfterSelect);
			// 
			// imageListTreeView
			// 
			this.imageListTreeView.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListTreeView.ImageStream")));
			this.imageListTreeView.TransparentColor = System.Drawing.Color.Fuchsia;
			this.imageListTreeView.Images.SetKeyName(0, "cd.bmp");
			this.imageListTreeView.Images.SetKeyName(1, "VSFolder_closed.bmp");
			this.imageListTreeView.Images.SetKeyName(2, "VSFolder_open.bmp");
			// 
			// openFileDialog
			// 
			resources.ApplyResources(this.openFileDialog, "openFileDialog");
			// 
			// saveFileDialog
			// 
			resources.ApplyResources(this.saveFileDialog, "saveFileDialog");
			// 
			// contextMenuStrip
			// 
			this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.extractFileToolStripMenuItem,
				this.replaceFileToolStripMenuItem});
			this.contextMenuStrip.Name = "contextMenuStrip";
			resources.ApplyResources(this.contextMenuStrip, "contextMenuStrip");
			// 
			// extractFileToolStripMenuItem
			// 
			this.extractFileToolStripMenuItem.Name = "extractFileToolStripMenuItem";
			resources.ApplyResources(this.extractFileToolStripMenuItem, "extractFileToolStripMenuItem");
			this.extractFileToolStripMenuItem.Click += new System.EventHandler(this.extractFileToolStripMenuItem_Click);
			// 
			// replaceFileToolStripMenuItem
			// 
			this.replaceFileToolStripMenuItem.Name = "replaceFileToolStripMenuItem";
			resources.ApplyResources(this.replaceFileToolStripMenuItem, "replaceFileToolStripMenuItem");
			this.replaceFileToolStripMenuItem.Click += new System.EventHandler(this.replaceFileToolStripMenuItem_Click);
			// 
			// saveFileDialogIso
			// 
			resources.ApplyResources(this.saveFileDialogIso, "saveFileDialogIso");
			// 
			// contextMenuStripMulti
			// 
			this.contextMenuStripMulti.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.extractFilesToolStripMenuItem});
			this.contextMenuStripMulti.Name = "contextMenuStripMulti";
			resources.ApplyResources(this.contextMenuStripMulti, "contextMenuStripMulti");
			// 
			// extractFilesToolStripMenuItem
			// 
			this.extractFilesToolStripMenuItem.Name = "extractFilesToolStripMenuItem";
			resources.ApplyResources(this.extractFilesToolStripMenuItem, "extractFilesToolStripMenuItem");
			this.extractFilesToolStripMenuItem.Click += new System.EventHandler(this.extractFilesToolStripMenuItem_Click);
			// 
			// OpenIsoButton
			// 
			this.OpenIsoButton.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
			this.OpenIsoButton.AntiAlias = true;
			this.OpenIsoButton.ColorTable = DevComponents.DotNetBar.eButtonColor.Magenta;
			this.OpenIsoButton.EnableMarkup = false;
			this.OpenIsoButton.FadeEffect = false;
			resources.ApplyResources(this.OpenIsoButton, "OpenIsoButton");
			this.OpenIsoButton.Name = "OpenIsoButton";
			this.OpenIsoButton.Style = DevComponents.DotNetBar.eDotNetBarStyle.Office2010;
			this.OpenIsoButton.TabStop = false;
			this.OpenIsoButton.Click += new System.EventHandler(this.OpenIsoButton_Click);
			// 
			// ExtractAllButton
			// 
			this.ExtractAllButton.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
			this.ExtractAllButton.AntiAlias = true;
			this.ExtractAllButton.ColorTable = DevComponents.DotNetBar.eButtonColor.Office2007WithBackground;
			resources.ApplyResources(this.ExtractAllButton, "ExtractAllButton");
			this.ExtractAllButton.Name = "ExtractAllButton";
			this.ExtractAllButton.Style = DevComponents.DotNetBar.eDotNetBarStyle.StyleManagerControlled;
			this.ExtractAllButton.TabStop = false;
			this.ExtractAllButton.Click += new System.EventHandler(this.ExtractAllButton_Click);
			// 
			// ExtractVideo
			// 
			this.ExtractVideo.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
			this.ExtractVideo.AntiAlias = true;
			this.ExtractVideo.ColorTable = DevComponents.DotNetBar.eButtonColor.Office2007WithBackground;
			resources.ApplyResources(this.ExtractVideo, "ExtractVideo");
			this.ExtractVideo.Name = "ExtractVideo";
			this.ExtractVideo.Style = DevComponents.DotNetBar.eDotNetBarStyle.StyleManagerControlled;
			this.ExtractVideo.TabStop = false;
			this.ExtractVideo.Click += new System.EventHandler(this.ExtractVideo_Click);
			// 
			// openFileDialogReplace
			// 
			this.openFileDialogReplace.FileName = "openFileDialog1";
			// 
			// styleManager1
			// 
			this.styleManager1.ManagerColorTint = global::CON_Manager.Properties.Settings.Default.grayblue;
			this.styleManager1.ManagerStyle = global::CON_Manager.Properties.Settings.Default.vistaglass;
			// 
			// IsoBrowseBox
			// 
			this.IsoBrowseBox.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(220)))), ((int)(((byte)(200)))));
			this.IsoBrowseBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.IsoBrowseBox.Cursor = System.Windows.Forms.Cursors.IBeam;
			resources.ApplyResources(this.IsoBrowseBox, "IsoBrowseBox");
			this.IsoBrowseBox.Name = "IsoBrowseBox";
			this.IsoBrowseBox.ShortcutsEnabled = false;
			this.IsoBrowseBox.TabStop = false;
			// 
			// IsoManager
			// 
			this.AllowDrop = true;
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(46)))), ((int)(((byte)(136)))));
			resources.ApplyResources(this, "$this");
			this.Controls.Add(this.IsoBrowseBox);
			this.Controls.Add(this.ExtractVideo);
			this.Controls.Add(this.OpenIsoButton);
			this.Controls.Add(this.ExtractAllButton);
			this.Controls.Add(this.listView);
			this.Controls.Add(this.treeView);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "IsoManager";
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.contextMenuStrip.ResumeLayout(false);
			this.contextMenuStripMulti.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		#region windows methods
		/// <summary>
		/// Both action buttons start disabled; OpenFile enables them only once it recognises an
		/// image. PerformClick at the end shows the open dialog as soon as the form is built.
		/// </summary>
		public IsoManager(MainForm xParent)
		{
			// Turns off WinForms' check on control access from other threads for this form.
			CheckForIllegalCrossThreadCalls = false;
			InitializeComponent();

			this.MdiParent = xParent;
			xMForm = xParent;

			this.ExtractAllButton.Enabled = false;
			this.ExtractVideo.Enabled = false;
			this.OpenIsoButton.PerformClick();
		}
		// ListView event click methods

		private void listView_MouseClick(object sender, MouseEventArgs e)
		{

			// A right-click on a single folder shows contextMenuStripMulti, which holds only the
			// extract entry. A single file gets contextMenuStrip, which also offers replace.
			// Several selected rows also get the extract-only menu.
			if (e.Button == MouseButtons.Right && this.listView.SelectedItems.Count == 1)
			{
				if (this.isFolder(this.listView.SelectedItems[0]))
				{
					this.contextMenuStripMulti.Show(this.listView, e.X, e.Y);
				}
				else
				{
					this.contextMenuStrip.Show(this.listView, e.X, e.Y);
				}
			}
			else if (e.Button == MouseButtons.Right && this.listView.SelectedItems.Count > 1)
			{
				this.contextMenuStripMulti.Show(this.listView, e.X, e.Y);
			}
		}

		/// <summary>
		/// Assigning a new comparer makes the ListView re-sort its items, keyed on the clicked
		/// column's index.
		/// </summary>
		private void listView_ColumnClick(object sender, ColumnClickEventArgs e)
		{
			this.listView.ListViewItemSorter = new ListViewItemComparer(e.Column);
		}

		/// <summary>
		/// One folder goes into SelectedPath plus its name. One file goes through a save dialog
		/// prefilled with its name. Several rows each go into SelectedPath plus their own name.
		/// </summary>
		private void extractFileToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (this.listView.SelectedItems.Count == 1)
			{
				if (this.isFolder(this.listView.SelectedItems[0]))
				{
					if (this.folderBrowserDialog.ShowDialog() == DialogResult.OK)
					{
						this.extractFile(this.listView.SelectedItems[0], this.folderBrowserDialog.SelectedPath + @"\" + this.listView.SelectedItems[0].Text);
					}
				}
				else
				{
					this.saveFileDialog.FileName = this.listView.SelectedItems[0].Text;
					if (this.saveFileDialog.ShowDialog() == DialogResult.OK)
					{
						this.extractFile(this.listView.SelectedItems[0], this.saveFileDialog.FileName);
					}
				}
			}
			else if (this.listView.SelectedItems.Count > 1)
			{
				if (this.folderBrowserDialog.ShowDialog() == DialogResult.OK)
				{
					for (int i = 0; i < this.listView.SelectedItems.Count; i++)
					{
						this.extractFile(this.listView.SelectedItems[i], this.folderBrowserDialog.SelectedPath + @"\" + this.listView.SelectedItems[i].Text);
					}
				}
			}
		}

		/// <summary>
		/// Selects the root node so the list shows the top-level entries, then extracts each row
		/// into the chosen folder. The one-argument extractFile builds every target path from
		/// folderBrowserDialog.SelectedPath.
		/// </summary>
		private void extractToolStripMenuItem_Click(object sender, EventArgs e)
		{
			this.treeView.SelectedNode = this.treeView.Nodes[0];
			Application.DoEvents();
			if (this.folderBrowserDialog.ShowDialog() == DialogResult.OK)
			{
				for (int i = 0; i < this.listView.Items.Count; i++)
				{
					this.extractFile(this.listView.Items[i]);
					Application.DoEvents();
				}
			}
		}

		/// <summary>
		/// Exports the image through saveFile, starting from global_offset.
		/// </summary>
		private void exportToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (this.saveFileDialogIso.ShowDialog() == DialogResult.OK)
			{
				this.saveFile(this.saveFileDialogIso.FileName);
			}
		}

		/// <summary>
		/// Bit 0x10 of the attribute column marks a directory. For example, "0x10" parses to 16 and
		/// is a folder, while "0x20" parses to 32 and is not.
		/// </summary>
		private bool isFolder(ListViewItem listViewItem)
		{
			if ((this.HexToInt(listViewItem.SubItems[this.columnHeaderAttrb.Index].Text) & 0x10) == 0x10)
			{
				return true;
			}
			else
			{
				return false;
			}
		}
		#endregion

		#region ISO methods

		/// <summary>
		/// Finds which of three layouts the file uses and fills the tree and list from its root
		/// table. Each probe reads block 32 past a candidate offset and compares the first 20
		/// characters with the header string. Only the third layout enables the replace menu.
		/// </summary>
		private void OpenFile(String FileName)
		{
			this.listView.BeginUpdate();
			this.listView.Items.Clear();
			this.listView.EndUpdate();

			// The window title becomes the bare file name, for example "game.iso" from
			// "C:\x\game.iso".
			this.Text = ExtractFilename(FileName);
			this.dirprefix = "";
			FileStream fp;
			try
			{
				fp = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
			}
			catch (IOException)
			{
				return;
			}

			// One block is enough for the header. The root sector is the little-endian uint at
			// byte 20, and the root size is at byte 24.
			byte[] data = new byte[IsoManager.BLOCK_SIZE];

			// Block 32 at offset 0 begins at byte 32 × 2048 = 65536.
			this.readBlock(fp, 32, data, 1);

			if (this.BytesToString(data).Substring(0, 20) == "MICROSOFT*XBOX*MEDIA")
			{
				/* PC format */
				this.rootsector = this.getint(data, 20);
				this.rootsize = this.getint(data, 24);
				this.global_offset = 0;

				this.ExtractAllButton.Enabled = true;
			}
			else
			{
				// Second probe: block 129824 + 32 = 129856 is read, and the root sector found
				// there stays relative to this offset.
				this.global_offset = IsoManager.XDVDFS_SECTOR_XBOX360;
				this.readBlock(fp, this.global_offset + 32, data, 1);
				if (this.BytesToString(data).Substring(0, 20) == "MICROSOFT*XBOX*MEDIA")
				{
					/* Xbox 360 format */
					this.rootsector = this.getint(data, 20);
					this.rootsize = this.getint(data, 24);
					this.ExtractAllButton.Enabled = true;
					this.ExtractVideo.Enabled = true;
				}
				else
				{
					// Third probe, at offset 198144, so the header block is 198176.
					this.global_offset = IsoManager.XDVDFS_SECTOR_XBOX1;
					this.readBlock(fp, this.global_offset + 32, data, 1);
					if (this.BytesToString(data).Substring(0, 20) == "MICROSOFT*XBOX*MEDIA")
					{
						/* Xbox 1 format */
						this.rootsector = this.getint(data, 20);
						this.rootsize = this.getint(data, 24);
						this.ExtractAllButton.Enabled = true;
						this.ExtractVideo.Enabled = true;
						// Replacement is offered only for this layout, because writeFile writes at
						// sector + global_offset.
						this.replaceFileToolStripMenuItem.Enabled = true;
						this.replaceFileToolStripMenuItem.Visible = true;
					}
					else
					{
						MessageBox.Show("Error : Invalid File.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
						fp.Close(); fp.Dispose();
						return;
					}
				}
			}

			// Keeps the buffer and the block count at least one block, so readBlock always reads
			// something.
			if (this.rootsize < IsoManager.BLOCK_SIZE) this.rootsize = IsoManager.BLOCK_SIZE;
			data = new byte[this.rootsize];

			this.listView.BeginUpdate();
			this.listView.Items.Clear();
			this.treeView.BeginUpdate();
			this.treeView.Nodes.Clear();

			// Reads rootsize / 2048 whole blocks. For example, a rootsize of 4096 reads 2 blocks.
			this.readBlock(fp, this.rootsector + this.global_offset, data, (int)(this.rootsize / IsoManager.BLOCK_SIZE));
			this.totalsize = 0;

			// The root node is labelled with the file name minus its last extension, so "game.iso"
			// becomes "game".
			String nodename = ExtractFilename(FileName);
			// Name without extention
			if (nodename.LastIndexOf(".") >= 0) nodename = nodename.Substring(0, nodename.LastIndexOf("."));
			TreeNode tn = new TreeNode(nodename);
			tn.ImageIndex = 0;
			tn.SelectedImageIndex = 0;
			// Tags take the form "sector|size". treeView_AfterSelect splits them on the bar to
			// reload that directory.
			tn.Tag = string.Format("{0}|{1}", this.rootsector, this.rootsize);
			tn.ToolTipText = tn.Tag.ToString();

			this.treeView.Nodes.Add(tn);
			// With both flags true, the whole tree of subfolders is built and the list gets the
			// root's entries.
			this.Parse(data, 0, fp, this.dirprefix, tn, true, true);

			fp.Close(); fp.Dispose();

			this.listView.EndUpdate();
			this.treeView.EndUpdate();
		}

		/// <summary>
		/// Widens each byte to a char, one for one, so the ASCII header can be compared as a
		/// string.
		/// </summary>
		private string BytesToString(byte[] data)
		{
			StringBuilder str = new StringBuilder();

			for (int i = 0; i < data.Length; i++)
			{
				str.Append((char)data[i]);
			}
			return str.ToString();
		}

		/// <summary>
		/// Walks one directory table as a binary tree, in order: left subtree, this entry, right
		/// subtree. Each entry holds a left word at 0, a right word at 2, the sector at 4, the size
		/// at 8, the attribute at 12, the name length at 13 and the name at 14. Child offsets are
		/// counted in 4-byte units. addfiles adds list rows for this table; addsub reads and adds
		/// subfolder tree nodes.
		/// </summary>
		private void Parse(byte[] data, uint offset, FileStream fp, String dirprefix, TreeNode tn, Boolean addfiles, Boolean addsub)
		{

			// A child offset past the buffer stops this branch. getint and getword return 0 for
			// reads past the end, and a 0 word ends recursion.
			if (offset > data.Length)
			{
				MessageBox.Show("Error : Bad Offset.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
				return;
			}

			// First
			uint sector = this.getint(data, offset + 4);
			if (sector == 0xffffffff) 
			{
				MessageBox.Show("Error.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
			}
			// A left word of 3 means the child entry starts at byte 12 of the same table.
			uint offset_w1 = this.getword(data, offset); if (offset_w1 > 0) this.Parse(data, offset_w1 * 4, fp, dirprefix, tn, addfiles, addsub);

			// Then
			uint attrb = data[offset + 12];
			// Directories add a tree node; other entries only add their size to totalsize.
			if ((attrb & 0x10) == 0x10)
			{
				// Empty directories (sector or size 0) get no node and are not read.
				uint size = this.getint(data, offset + 8);
				if (sector > 0 && size > 0)
				{
					// Rounds the size up to whole blocks. For example, 3000 / 2048 = 1, and 2048 ≠
					// 3000, so the size becomes 4096.
					if (size != size / BLOCK_SIZE * BLOCK_SIZE) 
						size = size / BLOCK_SIZE * BLOCK_SIZE + BLOCK_SIZE;

					byte[] tdata = new byte[size];

					String totname;
					// printentry returns only the entry's own name, so totname is the prefix plus
					// a backslash and that name. It travels down only as the child's dirprefix.
					if (dirprefix == null) totname = this.printentry(data, offset, dirprefix);
					else totname = dirprefix + @"\" + this.printentry(data, offset, dirprefix);

					if (addsub)
					{
						// The child's Tag records the rounded size, which treeView_AfterSelect
						// later uses as its buffer length.
						TreeNode tn2 = new TreeNode(this.printentry(data, offset, dirprefix));
						tn2.ImageIndex = 1;
						tn2.SelectedImageIndex = 2;
						tn2.Tag = string.Format("{0}|{1}", sector, size);
						tn2.ToolTipText = tn2.Tag.ToString();
						tn.Nodes.Add(tn2);

						// The subfolder's table is read from disk at sector + global_offset.
						this.readBlock(fp, sector + this.global_offset, tdata, (int)(size / IsoManager.BLOCK_SIZE));
						// The subfolder is parsed with addfiles false, so its entries create tree
						// nodes only and no list rows.
						this.Parse(tdata, 0, fp, totname, tn2, false, addsub);
					}
				}
			}
			else this.totalsize += this.getint(data, offset + 8);

			// Column order here must match columnHeaderAttrb, columnHeaderSector and
			// columnHeaderSize. extractFile and replaceFile read those cells back and convert them
			// to numbers.
			if (addfiles)
			{
				ListViewItem lvI1 = new ListViewItem(this.printentry(data, offset, dirprefix));
				// The attribute is shown as hex, for example 16 becomes "0x10", which HexToInt and
				// HexToUInt parse back.
				lvI1.SubItems.Add(string.Format("0x{0:X2}", attrb));
				lvI1.SubItems.Add(string.Format("{0}", this.getint(data, offset + 4)));
				lvI1.SubItems.Add(string.Format("{0}", this.getint(data, offset + 8)));
				lvI1.SubItems.Add("");

				// Only the exact attributes 0x10 and 0x30 get the folder-list icon. Other entries
				// are matched by extension, case-insensitively. A name with no dot returns itself
				// as its "extension", so "Sounds" matches "sounds" and gets index 7.
				if (attrb == 0x10 || attrb == 0x30)
					lvI1.ImageIndex = 0;
				else if (ExtractExtention(lvI1.Text).ToLower() == "xex")
					lvI1.ImageIndex = 2;
				else if (ExtractExtention(lvI1.Text).ToLower() == "xbe")
					lvI1.ImageIndex = 2;
				else if (ExtractExtention(lvI1.Text).ToLower() == "wmv")
					lvI1.ImageIndex = 3;
				else if (ExtractExtention(lvI1.Text).ToLower() == "wma")
					lvI1.ImageIndex = 3;
				else if (ExtractExtention(lvI1.Text).ToLower() == "wav")
					lvI1.ImageIndex = 3;
				else if (ExtractExtention(lvI1.Text).ToLower() == "bmp")
					lvI1.ImageIndex = 4;
				else if (ExtractExtention(lvI1.Text).ToLower() == "jpg")
					lvI1.ImageIndex = 4;
				else if (ExtractExtention(lvI1.Text).ToLower() == "gif")
					lvI1.ImageIndex = 4;
				else if (ExtractExtention(lvI1.Text).ToLower() == "png")
					lvI1.ImageIndex = 4;
				else if (ExtractExtention(lvI1.Text).ToLower() == "tga")
					lvI1.ImageIndex = 4;
				else if (ExtractExtention(lvI1.Text).ToLower() == "nxeart")
					lvI1.ImageIndex = 6;
				else if (ExtractExtention(lvI1.Text).ToLower() == "avatarawards")
					lvI1.ImageIndex = 5;
				else if (ExtractExtention(lvI1.Text).ToLower() == "avatarassetpack")
					lvI1.ImageIndex = 5;
				else if (ExtractExtention(lvI1.Text).ToLower() == "bik")
					lvI1.ImageIndex = 8;
				else if (ExtractExtention(lvI1.Text).ToLower() == "pak")
					lvI1.ImageIndex = 9;
				else if (ExtractExtention(lvI1.Text).ToLower() == "$systemupdate")
					lvI1.ImageIndex = 7;
				else if (ExtractExtention(lvI1.Text).ToLower() == "cache")
					lvI1.ImageIndex = 7;
				else if (ExtractExtention(lvI1.Text).ToLower() == "levels")
					lvI1.ImageIndex = 7;
				else if (ExtractExtention(lvI1.Text).ToLower() == "ui")
					lvI1.ImageIndex = 7;
				else if (ExtractExtention(lvI1.Text).ToLower() == "layer1")
					lvI1.ImageIndex = 7;
				else if (ExtractExtention(lvI1.Text).ToLower() == "layer2")
					lvI1.ImageIndex = 7;
				else if (ExtractExtention(lvI1.Text).ToLower() == "sound")
					lvI1.ImageIndex = 7;
				else if (ExtractExtention(lvI1.Text).ToLower() == "video")
					lvI1.ImageIndex = 7;
				else if (ExtractExtention(lvI1.Text).ToLower() == "videos")
					lvI1.ImageIndex = 7;
				else if (ExtractExtention(lvI1.Text).ToLower() == "sounds")
					lvI1.ImageIndex = 7;
				else
					lvI1.ImageIndex = 1;

				// Rows are added during the walk, so they appear in tree order, which is name
				// order only if the table is built that way.
				this.listView.Items.Add(lvI1);
			}
			// Next
			uint offset_w2 = this.getword(data, offset + 2); if (offset_w2 > 0) this.Parse(data, offset_w2 * 4, fp, dirprefix, tn, addfiles, addsub);
		}

		/// <summary>
		/// Reads the name length from byte 13 and then that many bytes from byte 14, one char per
		/// byte. dirprefix does not affect the result.
		/// </summary>
		private string printentry(byte[] data, uint offset, String dirprefix)
		{
			StringBuilder sb = new StringBuilder();
			int size = data[offset + 13];
			for (int i = 0; i < size; i++)
			{
				sb.Append((char)(data[offset + 14 + i]));
			}
			return sb.ToString();
		}

		/// <summary>
		/// The target is SelectedPath plus a backslash plus the row's name, so the folder dialog
		/// must already have been accepted.
		/// </summary>
		private void extractFile(ListViewItem listViewItem)
		{
			// The row's name is appended to SelectedPath directly, for example "D:\out" becomes
			// "D:\out\default.xex".
			this.extractFile(listViewItem, this.folderBrowserDialog.SelectedPath + @"\" + listViewItem.Text);
		}

		/// <summary>
		/// Copies one list row to fullname, using the attribute, sector and size text held in that
		/// row. Folders go to extractFolder. For files, status shows a percentage and then "Done".
		/// The source is the file last picked in openFileDialog.
		/// </summary>
		private void extractFile(ListViewItem listViewItem, String fullname)
		{
			string filename = listViewItem.Text;
			// A name containing a slash or equal to ".." is refused before any path is built from
			// it.
			if (!IsoManager.IsEntryName(filename))
			{
				MessageBox.Show("Error.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
				return;
			}
			this.dirprefix = "";

			string statusText;
			// Reads back the hex attribute and decimal sector and size that Parse wrote into this
			// row.
			uint attrb = this.HexToUInt(listViewItem.SubItems[this.columnHeaderAttrb.Index].Text);
			uint sector = Convert.ToUInt32(listViewItem.SubItems[this.columnHeaderSector.Index].Text);
			uint size = Convert.ToUInt32(listViewItem.SubItems[this.columnHeaderSize.Index].Text);
			uint blocks, extrasize;

			// Splits the size into whole blocks and a tail. For example, 5000 bytes gives 2 blocks
			// and 5000 − 4096 = 904 tail bytes.
			blocks = size / IsoManager.BLOCK_SIZE;
			extrasize = size - (blocks * IsoManager.BLOCK_SIZE);

			// Folder
			if ((attrb & 0x10) == 0x10)
			{
				// Status is set before the recursive extraction and changed to "Done" after it,
				// with no progress in between.
				listViewItem.SubItems[this.columnHeaderStatus.Index].Text = "In progress...";
				this.extractFolder(sector, size, fullname);

				listViewItem.SubItems[this.columnHeaderStatus.Index].Text = "Done";
				return;
			}

			// Creates the parent folder, the part of fullname up to and including the last
			// separator. On an IOException it only shows a message and then still tries to create
			// the file.
			try { Directory.CreateDirectory(IsoManager.ExtractFolder(fullname)); }
			catch (IOException)
			{
				MessageBox.Show("Error.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
			}

			FileStream fp;
			try { fp = new FileStream(openFileDialog.FileName, FileMode.Open, FileAccess.Read, FileShare.Read); }
			catch (IOException)
			{
				MessageBox.Show("Error.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
				return;
			}


			FileStream fo;
			BinaryWriter writer;
			try
			{
				fo = new FileStream(fullname, FileMode.Create, FileAccess.Write, FileShare.None);
				writer = new BinaryWriter(fo);
			}
			catch (IOException)
			{
				MessageBox.Show("Error.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
				fp.Close(); fp.Dispose();
				return;
			}

			// One reusable block buffer serves both the whole blocks and the tail.
			byte[] data = new byte[IsoManager.BLOCK_SIZE];

			// Sectors are read one at a time, each offset by global_offset.
			for (uint i = sector; i < sector + blocks; i++)
			{
				this.readBlock(fp, i + this.global_offset, data, 1);
				writer.Write(data, 0, (int)IsoManager.BLOCK_SIZE);
				// Shows the percentage of blocks done so far. For example, with 4 blocks, the
				// third pass shows 100 × 2 / 4 = 50%. The text and DoEvents change only when the
				// number changes. When blocks is 0 the loop does not run, so there is no division.
				statusText = string.Format("{0}%", (100 * (i - sector) / blocks));
				if (statusText != listViewItem.SubItems[this.columnHeaderStatus.Index].Text)
				{
					listViewItem.SubItems[this.columnHeaderStatus.Index].Text = statusText;
					Application.DoEvents();
				}
			}

			// The tail is taken from the block after the whole ones, and only extrasize bytes of
			// it are written.
			if (extrasize != 0)
			{
				this.readBlock(fp, sector + this.global_offset + blocks, data, 1);
				writer.Write(data, 0, (int)extrasize);
			}

			listViewItem.SubItems[this.columnHeaderStatus.Index].Text = "Done";

			writer.Close(); fp.Close(); fp.Dispose(); fo.Close(); fo.Dispose();
		}

		/// <summary>
		/// Does the same block-plus-tail copy as the row version but takes sector and size directly
		/// and shows no status. extractFolderFiles uses it for each file inside a folder. It reads
		/// from isofile.
		/// </summary>
		private void extractFile(uint sector, uint size, String fullname)
		{
			uint blocks = size / IsoManager.BLOCK_SIZE;
			uint extrasize = size - blocks * IsoManager.BLOCK_SIZE;

			try { Directory.CreateDirectory(IsoManager.ExtractFolder(fullname)); }
			catch (IOException)
			{
				MessageBox.Show("Error.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
			}

			FileStream fp;
			try { fp = new FileStream(this.isofile, FileMode.Open, FileAccess.Read, FileShare.Read); }
			catch (IOException)
			{
				MessageBox.Show("Error.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
				return;
			}

			FileStream fo;
			BinaryWriter writer;
			try
			{
				fo = new FileStream(fullname, FileMode.Create, FileAccess.Write, FileShare.None);
				writer = new BinaryWriter(fo);
			}
			catch (IOException)
			{
				MessageBox.Show("Error.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
				fp.Close(); fp.Dispose();
				return;
			}

			byte[] data = new byte[IsoManager.BLOCK_SIZE];

			for (uint i = sector; i < sector + blocks; i++)
			{
				this.readBlock(fp, i + this.global_offset, data, 1);
				writer.Write(data, 0, (int)IsoManager.BLOCK_SIZE);
				Application.DoEvents();
			}

			if (extrasize != 0)
			{
				this.readBlock(fp, sector + this.global_offset + blocks, data, 1);
				writer.Write(data, 0, (int)extrasize);
			}

			writer.Close(); fp.Close(); fp.Dispose(); fo.Close(); fo.Dispose();
		}

		/// <summary>
		/// Creates the folder and reads its whole directory table, rounded up to blocks. For
		/// example, a size of 3000 gives 1 block, and since 2048 &lt; 3000 it becomes 2. It then
		/// hands the table to extractFolderFiles.
		/// </summary>
		private void extractFolder(uint sector, uint size, String folder)
		{
			try { Directory.CreateDirectory(folder); }
			catch (IOException)
			{
				MessageBox.Show("Error.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
			}

			FileStream fp;
			byte[] tdata;
			// The count starts as whole blocks, and the next line adds one when part of a block
			// remains.
			int stilltoread = (int)(size / IsoManager.BLOCK_SIZE);
			if ((((size / IsoManager.BLOCK_SIZE) * IsoManager.BLOCK_SIZE) < size))
				stilltoread++;
			// An empty folder has no entries to read.
			if (stilltoread == 0) return;
			try
			{
				// The buffer and the read are inside the try, so an IOException from opening or
				// reading ends this folder after a message.
				tdata = new byte[stilltoread * IsoManager.BLOCK_SIZE];
				fp = new FileStream(this.isofile, FileMode.Open, FileAccess.Read, FileShare.Read);
				this.readBlock(fp, sector + this.global_offset, tdata, stilltoread);
			}
			catch (IOException)
			{
				MessageBox.Show("Error.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
				return;
			}

			// The stream passed here is the one whose table was just read. Each file and subfolder
			// below reopens isofile itself.
			extractFolderFiles(tdata, 0, fp, folder);
			fp.Close(); fp.Dispose();
		}

		/// <summary>
		/// Walks a directory table in the same left–entry–right order as Parse, extracting each
		/// entry into folder. All fields are read before the left recursion, so the rest of the
		/// method still uses this entry's own values.
		/// </summary>
		private void extractFolderFiles(byte[] data, uint offset, FileStream fp, String folder)
		{
			Application.DoEvents();
			if (offset > data.Length)
			{
				MessageBox.Show("Error, Bad Offset", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
				return;
			}

			// Child words are in 4-byte units, as in Parse. A 0 word marks no child.
			uint offset_w1 = this.getword(data, offset);
			uint offset_w2 = this.getword(data, offset + 2);
			uint sector = this.getint(data, offset + 4);
			uint size = this.getint(data, offset + 8);
			uint attrb = data[offset + 12];
			String name = this.printentry(data, offset, folder);

			if (sector == 0xffffffff) MessageBox.Show("Error.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1); 

			// The left subtree is extracted first, so files are written in table order.
			if (offset_w1 > 0) this.extractFolderFiles(data, offset_w1 * 4, fp, folder);

			// Then - Folder or file, unless its name leads out of the folder
			if (!IsoManager.IsEntryName(name))
				MessageBox.Show("Error.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
			else if ((attrb & 0x10) == 0x10)
			{
				// A subfolder recurses through extractFolder, which reads and walks that folder's
				// own table.
				this.extractFolder(sector, size, folder + "\\" + name);
			}
			else
			{
				this.extractFile(sector, size, folder + "\\" + name);
			}

			// The right subtree comes last, into the same folder.
			if (offset_w2 > 0) this.extractFolderFiles(data, offset_w2 * 4, fp, folder);
		}

		// All sectors are relative according to the CD root.
		private int readBlock(FileStream fp, uint LBA, byte[] data, int num)
		{
			// LBA is widened to long before multiplying, so sector × 2048 cannot wrap at 32 bits.
			// The caller's buffer must hold num × 2048 bytes.
			fp.Seek((long)LBA * IsoManager.BLOCK_SIZE, SeekOrigin.Begin);
			fp.Read(data, 0, (int)(IsoManager.BLOCK_SIZE * num));
			return 0;
		}

		/// <summary>
		/// Little-endian 32-bit read. For example, the bytes 10 27 00 00 (hex) give 0x2710 = 10000.
		/// </summary>
		private uint getint(byte[] data, uint offset)
		{
			// Returns 0 instead of reading past the buffer. Parse and extractFolderFiles treat 0
			// as "no child" or "empty".
			if (offset + 4 > data.Length) return 0;
			uint retval = (uint)(data[offset + 3] & 0xff) << 24;
			retval |= (uint)(data[offset + 2] & 0xff) << 16;
			retval |= (uint)(data[offset + 1] & 0xff) << 8;
			retval |= (uint)(data[offset] & 0xff);
			return retval;
		}

		/// <summary>
		/// Little-endian 16-bit read, used for the child links. For example, 03 00 gives 3, which
		/// is byte 12 of the table.
		/// </summary>
		private uint getword(byte[] data, uint offset)
		{
			if (offset + 2 > data.Length) return 0;
			uint retval = (uint)(data[offset + 1] & 0xff) << 8;
			retval |= (uint)(data[offset] & 0xff);
			return retval;
		}
		#endregion

		#region utility functions
		/// <summary>
		/// Keeps everything up to and including the last separator, for example "C:\out\a.bin"
		/// gives "C:\out\". With no separator the index is −1, so the result is empty.
		/// </summary>
		private static string ExtractFolder(String fullname)
		{
			return fullname.Substring(0, fullname.LastIndexOfAny(new char[] { '\\', Path.DirectorySeparatorChar }) + 1);
		}

		/// <summary>
		/// Returns the text after the last separator, or the whole string when there is none.
		/// </summary>
		private static string ExtractFilename(String fullname)
		{
			int pos = fullname.LastIndexOfAny(new char[] { '\\', Path.DirectorySeparatorChar });
			return fullname.Substring(pos + 1, fullname.Length - (pos + 1));
		}

		/// <summary>
		/// Returns the text after the last dot, for example "a.b.xex" gives "xex". With no dot the
		/// index is −1, so the whole name is returned.
		/// </summary>
		private static string ExtractExtention(String fullname)
		{
			int pos = fullname.LastIndexOf('.');
			return fullname.Substring(pos + 1, fullname.Length - (pos + 1));
		}

		// An entry's name is one part of a path, never one that leads out of the folder it is extracted to.
		private static bool IsEntryName(String name)
		{
			return name != ".." && name.IndexOfAny(new char[] { '\\', '/' }) < 0;
		}
		#endregion

		/// <summary>
		/// Reloads the list with just the selected directory's entries. The Tag "sector|size" is
		/// split at the bar, for example "45|4096" gives sector 45 and size 4096.
		/// </summary>
		private void treeView_AfterSelect(object sender, TreeViewEventArgs e)
		{
			if (e.Node.IsSelected)
			{
				FileStream fp;
				try { fp = new FileStream(this.isofile, FileMode.Open, FileAccess.Read, FileShare.Read); }
				catch (IOException)
				{
					MessageBox.Show("Error.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
					return;
				}

				string tagstr = e.Node.Tag.ToString();
				uint sector = Convert.ToUInt32(tagstr.Substring(0, tagstr.IndexOf('|')));
				uint size = Convert.ToUInt32(tagstr.Substring(tagstr.IndexOf('|') + 1));
				// A size below one block is raised to 2048, so the buffer and block count are
				// never zero.
				if (size < IsoManager.BLOCK_SIZE)
					size = IsoManager.BLOCK_SIZE;

				byte[] data = new byte[size];

				this.listView.BeginUpdate();
				this.listView.Items.Clear();
				this.readBlock(fp, sector + this.global_offset, data, (int)(size / IsoManager.BLOCK_SIZE));
				// addsub is false here, so the existing tree is not extended again; only list rows
				// are added.
				this.Parse(data, 0, fp, this.dirprefix, e.Node, true, false);
				this.listView.EndUpdate();

				fp.Close(); fp.Dispose();
			}
		}

		/// <summary>
		/// Copies the image from block global_offset to the end, so the output starts at the file
		/// system instead of at the file's first byte. Whole blocks are copied in a loop and the
		/// remaining bytes after it. The progress bar and label are created locally.
		/// </summary>
		private void saveFile(String targetfile)
		{
			FileStream fp, fo;
			BinaryReader reader;
			BinaryWriter writer;
			// Copying starts at global_offset, so with offset 0 the whole file is copied.
			uint blocks = this.global_offset;
			uint maxblocks = 0;
			uint extrasize = 0;

			try
			{
				fp = new FileStream(this.isofile, FileMode.Open, FileAccess.Read, FileShare.Read);
				reader = new BinaryReader(fp);
				// maxblocks is the count of whole blocks in the file, and extrasize is the
				// remaining bytes, written after the loop.
				maxblocks = (uint)(fp.Length / IsoManager.BLOCK_SIZE);
				extrasize = (uint)(fp.Length - (maxblocks * IsoManager.BLOCK_SIZE));
			}
			catch (IOException)
			{
				MessageBox.Show("Error.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
				return;
			}

			try
			{
				fo = new FileStream(targetfile, FileMode.Create, FileAccess.Write, FileShare.None);
				writer = new BinaryWriter(fo);
			}
			catch (IOException)
			{
				MessageBox.Show("Error.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
				fp.Close();
				return;
			}
			catch (UnauthorizedAccessException)
			{
				MessageBox.Show("Error.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
				fp.Close();
				return;
			}

			byte[] data = new byte[IsoManager.BLOCK_SIZE];

			ToolStripStatusLabel progressLabel = new ToolStripStatusLabel();
			ToolStripProgressBar progressBar = new ToolStripProgressBar();
			progressBar.Style = ProgressBarStyle.Blocks;
			progressLabel.Text = "0%";
			progressBar.Value = 0;

			// If the image ends at or before global_offset the loop does not run, so the progress
			// division below is never by zero.
			while (blocks < maxblocks)
			{
				try
				{
					reader.BaseStream.Seek((long)blocks * IsoManager.BLOCK_SIZE, SeekOrigin.Begin);
					reader.Read(data, 0, (int)IsoManager.BLOCK_SIZE);
					writer.Write(data, 0, (int)IsoManager.BLOCK_SIZE);
				}
				catch (IOException)
				{
					MessageBox.Show("Error.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
					return;
				}
				catch (UnauthorizedAccessException)
				{
					MessageBox.Show("Error.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
					return;
				}

				blocks++;

				// Progress counts only blocks past the offset. For example, with offset 129824 and
				// maxblocks 139824, after 5000 blocks it is 100 × 5000 / 10000 = 50.
				progressBar.Value = (int)(100 * (blocks - this.global_offset) / (maxblocks - this.global_offset));
				progressLabel.Text = progressBar.Value.ToString() + "%";
				Application.DoEvents();
			}

			// Reads and writes only the trailing extrasize bytes, which may be 0.
			reader.BaseStream.Seek((long)blocks * IsoManager.BLOCK_SIZE, SeekOrigin.Begin);
			reader.Read(data, 0, (int)extrasize);
			writer.Write(data, 0, (int)extrasize);

			reader.Close(); writer.Close(); fp.Close(); fo.Close();

			progressLabel.Text = "100%";
			progressBar.Value = 100;

			Application.DoEvents();
			progressLabel.Dispose();
			progressBar.Dispose();
		}

		/// <summary>
		/// Overwrites an entry's data in place in isofile. It writes the new file's whole blocks,
		/// then its tail, then zero bytes up to the old size. The directory entry is not touched,
		/// so the list and table keep the old size. replaceFileToolStripMenuItem_Click makes sure
		/// the new length is at most size, so the padding is not negative.
		/// </summary>
		private void writeFile(uint sector, uint size, String inputfile, ListViewItem listViewItem)
		{
			string statusText;
			FileStream fp, fo;
			BinaryReader reader;
			try
			{
				fo = new FileStream(inputfile, FileMode.Open, FileAccess.Read, FileShare.Read);
				reader = new BinaryReader(fo);
			}
			catch (IOException)
			{
				MessageBox.Show("Error.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
				return;
			}

			BinaryWriter writer;
			try
			{
				// Opens the image for writing without truncating it, so only the bytes written
				// below change.
				fp = new FileStream(this.isofile, FileMode.Open, FileAccess.Write, FileShare.Read);
				writer = new BinaryWriter(fp);
			}
			catch (IOException)
			{
				MessageBox.Show("Error.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
				fo.Close();
				return;
			}

			// For example, with an old size of 5000 and a new file of 4000, this gives 1 block, a
			// tail of 1952 and 1000 bytes of padding.
			int blocks = (int)(reader.BaseStream.Length / IsoManager.BLOCK_SIZE);
			int extrasize = (int)(reader.BaseStream.Length - (blocks * IsoManager.BLOCK_SIZE));
			int paddingsize = (int)(size - reader.BaseStream.Length);

			reader.BaseStream.Seek(0, SeekOrigin.Begin);
			// Writing starts at the entry's first sector plus global_offset, the same place
			// extraction reads from.
			writer.BaseStream.Seek((long)(sector + this.global_offset) * IsoManager.BLOCK_SIZE, SeekOrigin.Begin);

			byte[] data = new byte[IsoManager.BLOCK_SIZE];

			for (int i = 0; i < blocks; i++)
			{
				data = reader.ReadBytes((int)IsoManager.BLOCK_SIZE);
				writer.Write(data, 0, (int)IsoManager.BLOCK_SIZE);
				statusText = string.Format("{0}%", (100 * i / blocks));
				if (statusText != listViewItem.SubItems[this.columnHeaderStatus.Index].Text)
				{
					listViewItem.SubItems[this.columnHeaderStatus.Index].Text = statusText;
					Application.DoEvents();
				}
			}

			// The partial last block is copied at its exact length, so the padding follows
			// directly after the data.
			data = reader.ReadBytes(extrasize);
			writer.Write(data, 0, extrasize);

			listViewItem.SubItems[this.columnHeaderStatus.Index].Text = "Padding...";
			Application.DoEvents();

			// Writes one zero byte per pass, up to the old entry size.
			for (int i = 0; i < paddingsize; i++)
			{
				writer.Write((byte)0);
				Application.DoEvents();
			}

			listViewItem.SubItems[this.columnHeaderStatus.Index].Text = "Done";
			Application.DoEvents();

			reader.Close(); fo.Close(); writer.Close(); fp.Close();
		}

		/// <summary>
		/// Strips an optional "0x" prefix and parses the rest as hex, for example "0x10" gives 16.
		/// The text must be at least two characters long for the prefix check. Unparseable text
		/// shows a message and gives 0, which isFolder treats as not a folder.
		/// </summary>
		private int HexToInt(string hex)
		{
			if (hex.Substring(0, 2).ToLower() == "0x")
				hex = hex.Substring(2);
			try
			{
				return int.Parse(hex, System.Globalization.NumberStyles.HexNumber);
			}
			catch (FormatException)
			{
				MessageBox.Show("Error.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
				return 0;
			}
		}

		/// <summary>
		/// Same as HexToInt but returns uint, for the attribute that extractFile masks with 0x10.
		/// </summary>
		private uint HexToUInt(string hex)
		{
			if (hex.Substring(0, 2).ToLower() == "0x")
				hex = hex.Substring(2);
			try
			{
				return uint.Parse(hex, System.Globalization.NumberStyles.HexNumber);
			}
			catch (FormatException)
			{
				MessageBox.Show("Error.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
				return 0;
			}
		}

		/// <summary>
		/// Stores the path before OpenFile runs. Tree selection, extraction, export and replacement
		/// all read from isofile afterwards.
		/// </summary>
		private void OpenIsoButton_Click(object sender, EventArgs e)
		{
			if (this.openFileDialog.ShowDialog() == DialogResult.OK)
			{
				this.isofile = this.openFileDialog.FileName;
				this.IsoBrowseBox.Text = this.openFileDialog.FileName;
				this.OpenFile(this.isofile);
			}
		}

		/// <summary>
		/// Selects the root node so the list holds only the top-level entries, then extracts each
		/// into the chosen folder. Folders recurse through extractFolder.
		/// </summary>
		private void ExtractAllButton_Click(object sender, EventArgs e)
		{
			this.treeView.SelectedNode = this.treeView.Nodes[0];
			Application.DoEvents();
			if (this.folderBrowserDialog.ShowDialog() == DialogResult.OK)
			{
				for (int i = 0; i < this.listView.Items.Count; i++)
				{
					this.extractFile(this.listView.Items[i]);
					Application.DoEvents();
				}
			}
		}

		/// <summary>
		/// Exports the image through saveFile. This button is enabled only for the two offset
		/// layouts.
		/// </summary>
		private void ExtractVideo_Click(object sender, EventArgs e)
		{
			if (this.saveFileDialogIso.ShowDialog() == DialogResult.OK)
			{
				this.saveFile(this.saveFileDialogIso.FileName);
			}
		}

		/// <summary>
		/// The new file must fit in the old entry's byte count. If it does, writeFile overwrites
		/// the entry's sectors and pads with zeros. The menu that holds this item opens only when
		/// exactly one non-folder row is selected, so SelectedItems[0] is that row.
		/// </summary>
		private void replaceFileToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (this.openFileDialogReplace.ShowDialog() == DialogResult.OK)
			{
				uint sector = Convert.ToUInt32(this.listView.SelectedItems[0].SubItems[this.columnHeaderSector.Index].Text);
				uint size = Convert.ToUInt32(this.listView.SelectedItems[0].SubItems[this.columnHeaderSize.Index].Text);
				FileInfo fi = new FileInfo(this.openFileDialogReplace.FileName);

				if (fi.Length > size)
				{
					MessageBox.Show(string.Format("This file is too large!\r\nThe size of the new file must be less or equal to the old one !", size),
						"Replace file", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				}
				else
				{
					this.writeFile(sector, size, this.openFileDialogReplace.FileName, this.listView.SelectedItems[0]);
				}
			}
		}

		/// <summary>
		/// Runs the same logic as extractFileToolStripMenuItem_Click. This handler is wired to the
		/// menu shown for folders and for multiple selections.
		/// </summary>
		private void extractFilesToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (this.listView.SelectedItems.Count == 1)
			{
				if (this.isFolder(this.listView.SelectedItems[0]))
				{
					if (this.folderBrowserDialog.ShowDialog() == DialogResult.OK)
					{
						this.extractFile(this.listView.SelectedItems[0], this.folderBrowserDialog.SelectedPath + @"\" + this.listView.SelectedItems[0].Text);
					}
				}
				else
				{
					this.saveFileDialog.FileName = this.listView.SelectedItems[0].Text;
					if (this.saveFileDialog.ShowDialog() == DialogResult.OK)
					{
						this.extractFile(this.listView.SelectedItems[0], this.saveFileDialog.FileName);
					}
				}
			}
			else if (this.listView.SelectedItems.Count > 1)
			{
				if (this.folderBrowserDialog.ShowDialog() == DialogResult.OK)
				{
					for (int i = 0; i < this.listView.SelectedItems.Count; i++)
					{
						this.extractFile(this.listView.SelectedItems[i], this.folderBrowserDialog.SelectedPath + @"\" + this.listView.SelectedItems[i].Text);
					}
				}
			}
		}

	}
}
