using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using ICSharpCode.SharpZipLib.Zip;
using Xunit;

// Windows Forms under Mono: one window at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace nortador.mobookpacker
{
	public class MainFormTests : IDisposable
	{
		private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private readonly MainForm form = new MainForm();
		private readonly List<string> splitTexts = new List<string>();
		private int cutsAtStart;

		public MainFormTests()
		{
			Directory.CreateDirectory(dir);
			form.Show();
		}

		public void Dispose()
		{
			form.Dispose();
			Directory.Delete(dir, true);
		}

		[Fact]
		public void StartShowsVersionKbSplitAndProgramFolder()
		{
			Assert.Equal("MoBookPacker 2.0", form.Text);
			Assert.Equal("KB", Control<ComboBox>("cmbMaxJarFileSize").SelectedItem);
			Assert.True(Control<CheckBox>("chbSplitJarJadFiles").Checked);
			Assert.Equal(Path.GetDirectoryName(Application.ExecutablePath), form.Controls["txtbxTargetDir"].Text);
		}

		[Fact]
		public void SplitCheckboxEnablesTheSizeControls()
		{
			string[] sizeControls = { "txtbxMaxJarFileSize", "cmbMaxJarFileSize", "lblMaxJarFileSize" };
			Control<CheckBox>("chbSplitJarJadFiles").Checked = false;
			Assert.All(sizeControls, name => Assert.False(form.Controls[name].Enabled));
			Control<CheckBox>("chbSplitJarJadFiles").Checked = true;
			Assert.All(sizeControls, name => Assert.True(form.Controls[name].Enabled));
		}

		[Fact]
		public void CreateWritesJarAndJadNamedAfterTheTxtFile()
		{
			byte[] cover = { 0x89, (byte) 'P', (byte) 'N', (byte) 'G', 0x0D, 0x0A, 0x1A, 0x0A };
			File.WriteAllBytes(Path.Combine(dir, "cover.png"), cover);
			form.Controls["txtbxCoverImage"].Text = Path.Combine(dir, "cover.png");
			form.Controls["txtbxBookEncoding"].Text = "UTF-8";
			Control<CheckBox>("chbSplitJarJadFiles").Checked = false;
			File.WriteAllText(Path.Combine(dir, "book.txt"), "First  line\r\nsecond    line\r\n");
			form.Controls["txtbxTxtFile"].Text = Path.Combine(dir, "book.txt");
			form.Controls["txtbxTargetDir"].Text = dir;

			// Inputs that another program holds open for reading are read all the same.
			using (File.OpenRead(Path.Combine(dir, "cover.png")))
			using (File.OpenRead(Path.Combine(dir, "book.txt"))) {
				Assert.Equal(1, Press());
			}

			string jar = Path.Combine(dir, "book.jar");
			Assert.Contains("MIDlet-Name: book\n", Entry(jar, "META-INF/MANIFEST.MF"));
			Assert.Equal(cover, EntryBytes(jar, "cover.png"));
			Assert.Equal("First line\nsecond line\n", Entry(jar, "book.txt"));
			string[] jad = File.ReadAllLines(Path.Combine(dir, "book.jad"));
			Assert.Contains("MIDlet-Name: book", jad);
			Assert.Contains("MIDlet-Jar-URL: book.jar", jad);
			Assert.Contains("MIDlet-Jar-Size: " + new FileInfo(jar).Length, jad);
			Assert.Contains("Book-Size: " + "First line\nsecond line\n".Length, jad);
			Assert.Contains("Book-Encoding: UTF-8", jad);
		}

		[Theory]
		[InlineData("chbMax1Blank", "a\r\n\r\n\r\n\r\nb", "a\n\nb")]
		[InlineData("chbSkipSingleNewLine", "one\r\ntwo\r\n\r\n", "one two\n\n")]
		public void TextOptionsRewriteLineBreaks(string option, string text, string expected)
		{
			Control<CheckBox>(option).Checked = true;
			Control<CheckBox>("chbSplitJarJadFiles").Checked = false;
			Create("book.txt", text);
			Assert.Equal(expected, Entry(Path.Combine(dir, "book.jar"), "book.txt"));
		}

		[Fact]
		public void SplitCutsWhereTheCaretStandsAndKeepsTheWindowUsable()
		{
			// Random words compress poorly, so 127 KB of them need two 40 KB jars. The second comes
			// within 1 KB of the limit, so its window shows the text up to the end and the cut ends it.
			Random random = new Random(1);
			StringBuilder text = new StringBuilder();
			while (text.Length < 127400) {
				for (int word = 7; word >= 0; word--) {
					for (int letter = random.Next(2, 9); letter > 0; letter--) {
						text.Append((char) ('a' + random.Next(26)));
					}
					text.Append(word > 0 ? " " : "\r\n");
				}
			}
			form.Controls["txtbxBookName"].Text = "part";
			form.Controls["txtbxMaxJarFileSize"].Text = "40";
			// A cut at the very start is no cut: the first window must be shown again.
			cutsAtStart = 1;
			Create("book.txt", text.ToString());

			Assert.False(File.Exists(Path.Combine(dir, "part.jar")));
			Assert.False(File.Exists(Path.Combine(dir, "part.jad")));
			int parts = 0;
			StringBuilder joined = new StringBuilder();
			while (File.Exists(Path.Combine(dir, "part" + (parts + 1) + ".jar"))) {
				parts++;
				string jar = Path.Combine(dir, "part" + parts + ".jar");
				Assert.InRange(new FileInfo(jar).Length, 1, 40 * 1024);
				string[] jad = File.ReadAllLines(Path.Combine(dir, "part" + parts + ".jad"));
				Assert.Contains("MIDlet-Name: part" + parts, jad);
				Assert.Contains("MIDlet-Jar-URL: part" + parts + ".jar", jad);
				joined.Append(Entry(jar, "book.txt"));
			}
			Assert.Equal(2, parts);
			// Each part was cut in a window, the first one twice.
			Assert.Equal(parts + 1, splitTexts.Count);
			Assert.Equal(splitTexts[0], splitTexts[1]);
			// The caret stood at the start of the last line the first window showed.
			string shown = splitTexts[0].Substring(0, splitTexts[0].LastIndexOf('\n'));
			string lineBeforeCaret = shown.Substring(shown.LastIndexOf('\n') + 1);
			Assert.EndsWith("\n" + lineBeforeCaret + "\n", Entry(Path.Combine(dir, "part1.jar"), "book.txt"));

			Assert.True(form.Enabled);
			Control<CheckBox>("chbSplitJarJadFiles").Checked = false;
			form.Controls["txtbxBookName"].Text = "whole";
			Press();
			Assert.Equal(Entry(Path.Combine(dir, "whole.jar"), "book.txt"), joined.ToString());
		}

		[Fact]
		public void InputChecksWarnAndFallBack()
		{
			CheckBox split = Control<CheckBox>("chbSplitJarJadFiles");
			// A max size under 16000 B packs unsplit and unchecks split.
			Control<ComboBox>("cmbMaxJarFileSize").SelectedIndex = 0;
			form.Controls["txtbxMaxJarFileSize"].Text = "15999";
			Assert.Equal(2, Create("small.txt", "text\r\n"));
			Assert.True(File.Exists(Path.Combine(dir, "small.jar")));
			Assert.False(split.Checked);

			// A max size that is not a number packs unsplit.
			split.Checked = true;
			form.Controls["txtbxMaxJarFileSize"].Text = "sixty";
			Assert.Equal(2, Create("nan.txt", "text\r\n"));
			Assert.True(File.Exists(Path.Combine(dir, "nan.jar")));

			// A missing txt file or target dir writes nothing.
			int files = Directory.GetFiles(dir).Length;
			form.Controls["txtbxTxtFile"].Text = Path.Combine(dir, "missing.txt");
			Assert.Equal(1, Press());
			form.Controls["txtbxTxtFile"].Text = Path.Combine(dir, "nan.txt");
			form.Controls["txtbxTargetDir"].Text = Path.Combine(dir, "missing");
			Assert.Equal(1, Press());
			Assert.Equal(files, Directory.GetFiles(dir).Length);
			Assert.False(Directory.Exists(Path.Combine(dir, "missing")));

			// A cover path that does not exist packs without a cover.
			split.Checked = false;
			form.Controls["txtbxCoverImage"].Text = Path.Combine(dir, "missing.png");
			Assert.Equal(2, Create("uncovered.txt", "text\r\n"));
			Assert.Null(EntryBytes(Path.Combine(dir, "uncovered.jar"), "cover.png"));
			Assert.Equal("text\n", Entry(Path.Combine(dir, "uncovered.jar"), "book.txt"));
		}

		private T Control<T>(string name) where T : Control
		{
			return (T) form.Controls[name];
		}

		/// <summary>Writes the book into dir, points the window at it and presses "create MIDlet(s)".</summary>
		private int Create(string txtName, string text)
		{
			File.WriteAllText(Path.Combine(dir, txtName), text);
			form.Controls["txtbxTxtFile"].Text = Path.Combine(dir, txtName);
			form.Controls["txtbxTargetDir"].Text = dir;
			return Press();
		}

		/// <summary>
		/// Presses "create MIDlet(s)" and answers the windows it opens, as a user would: each split
		/// window with the caret at the start of its last line (of its text while cutsAtStart lasts),
		/// each message box with a close.
		/// Returns how many message boxes were shown.
		/// </summary>
		private int Press()
		{
			int messages = 0;
			HashSet<Form> answered = new HashSet<Form>();
			Timer answer = new Timer();
			answer.Interval = 50;
			answer.Tick += delegate {
				foreach (Form open in Application.OpenForms.Cast<Form>().ToArray()) {
					if (open == form || ! open.Visible || ! answered.Add(open)) {
						continue;
					}
					if (! (open is FormSplitPosition)) {
						messages++;
						open.Close();
						continue;
					}
					RichTextBox box = (RichTextBox) open.Controls["rtbTxtFile"];
					splitTexts.Add(box.Text);
					box.SelectionStart = cutsAtStart-- > 0 ? 0 : box.Text.LastIndexOf('\n') + 1;
					((Button) open.Controls["btnUseCurrentCaretPosition"]).PerformClick();
				}
			};
			answer.Start();
			((Button) form.Controls["btnCreateMidlet"]).PerformClick();
			answer.Dispose();
			return messages;
		}

		private static string Entry(string jarPath, string name)
		{
			return Encoding.ASCII.GetString(EntryBytes(jarPath, name));
		}

		private static byte[] EntryBytes(string jarPath, string name)
		{
			using (ZipFile jar = new ZipFile(jarPath)) {
				ZipEntry entry = jar.GetEntry(name);
				if (entry == null) {
					return null;
				}
				using (MemoryStream bytes = new MemoryStream()) {
					jar.GetInputStream(entry).CopyTo(bytes);
					return bytes.ToArray();
				}
			}
		}
	}
}
