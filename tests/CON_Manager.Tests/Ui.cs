using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using LanriZa;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CON_Manager.Tests
{
	// Starts the program's window and answers its modal dialogs as a user would.
	internal static class Ui
	{
		public static readonly byte[] Xbe = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7 % 251)).ToArray();
		public static readonly byte[] Wmv = Enumerable.Range(0, 3000).Select(i => (byte)(i * 3 % 253 + 1)).ToArray();
		public static readonly byte[] Txt = Encoding.ASCII.GetBytes("hello\n");

		// Mono's file dialogs start in the folder they used last, else on the Desktop, and warn where neither is.
		static Ui()
		{
			Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
		}

		public static readonly string Root = Path.Combine(Path.GetTempPath(), "con_manager_tests");

		public static string NewFolder()
		{
			string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		// A small XDVDFS image whose partition starts at the given sector (sparse below it):
		// default.xbe, media\intro.wmv and media\sub\a.txt, then the given entries in media\sub.
		public static string MakeImage(uint offset, params (uint sector, int size, byte attrb, string name)[] sub)
		{
			string path = Path.Combine(NewFolder(), "game.iso");
			using (var fs = new FileStream(path, FileMode.Create))
			{
				Put(fs, offset + 32, Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA").Concat(BitConverter.GetBytes(33u)).Concat(BitConverter.GetBytes(2048u)).ToArray());
				Put(fs, offset + 33, Dir((34, Xbe.Length, 0x20, "default.xbe"), (37, 2048, 0x10, "media")));
				Put(fs, offset + 34, Xbe);
				Put(fs, offset + 37, Dir((39, Wmv.Length, 0x20, "intro.wmv"), (38, 2048, 0x10, "sub")));
				Put(fs, offset + 38, Dir(new[] { (41u, Txt.Length, (byte)0x20, "a.txt") }.Concat(sub).ToArray()));
				Put(fs, offset + 39, Wmv);
				Put(fs, offset + 41, Txt);
				fs.SetLength((offset + 42) * 2048L);
			}
			return path;
		}

		public static byte[] Read(string path, long position, int count)
		{
			byte[] data = new byte[count];
			using (var fs = File.OpenRead(path))
			{
				fs.Seek(position, SeekOrigin.Begin);
				fs.Read(data, 0, count);
			}
			return data;
		}

		private static void Put(FileStream fs, uint sector, byte[] data)
		{
			fs.Seek(sector * 2048L, SeekOrigin.Begin);
			fs.Write(data, 0, data.Length);
		}

		// A directory sector: the entries chained through their right-subtree offsets.
		private static byte[] Dir(params (uint sector, int size, byte attrb, string name)[] entries)
		{
			byte[] d = Enumerable.Repeat((byte)0xFF, 2048).ToArray();
			int at = 0;
			for (int i = 0; i < entries.Length; i++)
			{
				int next = (at + 14 + entries[i].name.Length + 3) / 4 * 4;
				BitConverter.GetBytes((ushort)0).CopyTo(d, at);
				BitConverter.GetBytes((ushort)(i + 1 < entries.Length ? next / 4 : 0)).CopyTo(d, at + 2);
				BitConverter.GetBytes(entries[i].sector).CopyTo(d, at + 4);
				BitConverter.GetBytes(entries[i].size).CopyTo(d, at + 8);
				d[at + 12] = entries[i].attrb;
				d[at + 13] = (byte)entries[i].name.Length;
				Encoding.ASCII.GetBytes(entries[i].name).CopyTo(d, at + 14);
				at = next;
			}
			return d;
		}

		public static object Field(object o, string name)
		{
			for (Type t = o.GetType(); t != null; t = t.BaseType)
			{
				FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (f != null) return f.GetValue(o);
			}
			return null;
		}

		// Runs the action and answers each modal window that comes up meanwhile: a file or folder dialog gets
		// the next answer as its path and is accepted (a null answer cancels it), a message box is closed.
		// Returns each dialog's caption and each message box's text, in order.
		public static List<string> Answer(Action action, params string[] answers)
		{
			var seen = new List<string>();
			var answered = new HashSet<Form>();
			var queue = new Queue<string>(answers);
			var timer = new Timer { Interval = 50 };
			timer.Tick += delegate
			{
				foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
				{
					if (!f.Modal || !f.Visible || !answered.Add(f)) continue;
					string message = Field(f, "msgbox_text") as string;
					seen.Add(message ?? f.Text);
					if (message != null)
					{
						f.Close();
						continue;
					}
					string answer = queue.Dequeue();
					if (answer == null)
					{
						f.DialogResult = DialogResult.Cancel;
						continue;
					}
					if (Field(f, "owner") is FolderBrowserDialog folderDialog)
						folderDialog.SelectedPath = answer;
					else
						f.Controls.OfType<ComboBox>().Where(c => c.GetType() == typeof(ComboBox)).OrderBy(c => c.Top).First().Text = answer;
					((Button)f.AcceptButton).PerformClick();
				}
			};
			timer.Start();
			try { action(); }
			finally { timer.Dispose(); }
			return seen;
		}

		// Starts the main window as Program does; its ISO window's Open dialog gets the image (null cancels it).
		public static IsoManager Start(MainForm main, string image, out List<string> seen)
		{
			seen = Answer(() =>
			{
				main.Show();
				for (int i = 0; i < 100 && main.MdiChildren.Length == 0; i++)
				{
					Application.DoEvents();
					System.Threading.Thread.Sleep(20);
				}
			}, image);
			return (IsoManager)main.MdiChildren.Single();
		}
	}
}
