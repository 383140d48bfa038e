/*
 * Packs a plain text file, with an optional PNG cover, into a J2ME MIDlet jar and jad pair. Each
 * jar is built from a jar template embedded in the assembly, and each jad from an embedded jad
 * template. The create button checks the inputs and turns the size limit into bytes, then calls
 * the five-argument createMidlet. That method builds the whole book once to measure it, and if the
 * jar is too big it replaces it with numbered parts. Each part's length is tuned by rebuilding it,
 * and the user picks each exact cut in FormSplitPosition. The seven-argument createMidlet writes
 * one jar/jad pair and reads the checkbox and encoding values straight from the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

using ICSharpCode.SharpZipLib.Zip;

namespace nortador.mobookpacker
{
	
	/// <summary>
	/// Builds the jar/jad pair, and every part of a split book, on the UI thread, so the window is
	/// blocked until the final message appears.
	/// </summary>
	public class MainForm : Form
	{
		/// <summary>
		/// Appended to the window title when the form loads.
		/// </summary>
		private const string	VERSION = "2.0";
		/// <summary>
		/// Shown unchanged by the help button.
		/// </summary>
		private const string	STR_HELP = "MoBookPackerWin ver. 2.0\n\n" +
			"This program is used to make book viewable on mobile devices supporting J2ME MIDP 1.0.\n" +
			"It packs your plain txt file with MoBook MIDlet which can be uploaded to mobile device\n" +
			"as any other mobile java application.\n\n" +
			"USAGE:\n" +
			"1. (Optional) Set name which will be used for packed MIDlet (if empty, text file name will be used).\n" +
			"2. Choose target dir where to put jad and jar files.\n" +
			"3. Choose plain txt file which will be displayed in MIDlet.\n" +
			"4. (Optional) Choose book cover image (png format!).\n" +
			"5. (Optional) Enter book encoding (UTF-8,..). Text file which is packed have to be\n" +
			"   saved in entered encoding and mobile device have to support same encoding.\n" +
			"   If mobile device doesn't support this encoding it will read text file using it's\n" +
			"   default encoding.\n" +
			"6. Press 'create MIDlet' button to create jad and jar files in target dir.\n" +
			"7. (Optional) If you selected \"Split jar/jad files\" checkbox and windows with text are shown,\n" +
			"   set text cursor to positions where you want to split files.\n\n" +
			"OPTIONS:\n" +
			"First option enables you to convert multiple blank lines in text to single blank line.\n" +
			"Second option enables you to convert all single newline chars in text to space chars\n" +
			"(because text lines are any way reformated to fit on small screen of mobile device).\n" +
			"Third option enables you to split book in more than one file automaticaly to avoid\n" +
			"problems with maximum jar files limit on your mobile phone.\n\n" +
			"LICENCE:\n" +
			"MoBook and MoBookPacker can be used on any number of devices (mobile and pc) but is\n" +
			"distributed on an 'AS IS' basis, WITHOUT WARRANTY OF ANY KIND,\n" +
			"either express or implied.\n\n" +
			"You can change them or use them inside your own programs, but in that case " +
			"text with\nnote " +
			"about usage of MoBook and/or MoBookPacker and name of their author have to be\n" +
			"easily reachable from within new programs.\n\n" +
			"Copyright (C) Sam Author 2005, all Rights Reserved.";
		/// <summary>
		/// Smallest split limit accepted, in bytes. The split estimate also subtracts it from jar
		/// sizes as the part of a jar that is not book text.
		/// </summary>
		private const long EMPTY_BOOK_SIZE = 16000;

		#region UI elements
		private TextBox txtbxTxtFile;
		private TextBox txtbxBookName;
		private Button btnHelp;
		private Label lblMaxJarFileSize;
		private Label lblTargetDir;
		private OpenFileDialog openFileDialogTxt;
		private Label lblBookName;
		private CheckBox chbSkipSingleNewLine;
		private Button btnCreateMidlet;
		private Label lblTxtFile;
		private OpenFileDialog openFileDialogCover;
		private TextBox txtbxMaxJarFileSize;
		private CheckBox chbSplitJarJadFiles;
		private TextBox txtbxBookEncoding;
		private Label lblCoverImage;
		private Button btnTxtFile;
		private CheckBox chbMax1Blank;
		private Label lblTxtEncoding;
		private ComboBox cmbMaxJarFileSize;
		private Button btnTargetDir;
		private TextBox txtbxCoverImage;
		private Button btnCoverImage;
		private TextBox txtbxTargetDir;
		private FolderBrowserDialog folderBrowserDialogDir;
		#endregion
		
		public MainForm()
		{
			InitializeComponent();
		}
		
		/// <summary>
		/// WinForms needs a single-threaded apartment for its file and folder dialogs.
		/// </summary>
		[STAThread]
		public static void Main(string[] args)
		{
			Application.Run(new MainForm());
		}
		
		private void InitializeComponent() {
			this.folderBrowserDialogDir = new System.Windows.Forms.FolderBrowserDialog();
			this.txtbxTargetDir = new System.Windows.Forms.TextBox();
			this.btnCoverImage = new System.Windows.Forms.Button();
			this.txtbxCoverImage = new System.Windows.Forms.TextBox();
			this.btnTargetDir = new System.Windows.Forms.Button();
			this.cmbMaxJarFileSize = new System.Windows.Forms.ComboBox();
			this.lblTxtEncoding = new System.Windows.Forms.Label();
			this.chbMax1Blank = new System.Windows.Forms.CheckBox();
			this.btnTxtFile = new System.Windows.Forms.Button();
			this.lblCoverImage = new System.Windows.Forms.Label();
			this.txtbxBookEncoding = new System.Windows.Forms.TextBox();
			this.chbSplitJarJadFiles = new System.Windows.Forms.CheckBox();
			this.txtbxMaxJarFileSize = new System.Windows.Forms.TextBox();
			this.openFileDialogCover = new System.Windows.Forms.OpenFileDialog();
			this.lblTxtFile = new System.Windows.Forms.Label();
			this.btnCreateMidlet = new System.Windows.Forms.Button();
			this.chbSkipSingleNewLine = new System.Windows.Forms.CheckBox();
			this.lblBookName = new System.Windows.Forms.Label();
			this.openFileDialogTxt = new System.Windows.Forms.OpenFileDialog();
			this.lblTargetDir = new System.Windows.Forms.Label();
			this.lblMaxJarFileSize = new System.Windows.Forms.Label();
			this.btnHelp = new System.Windows.Forms.Button();
			this.txtbxBookName = new System.Windows.Forms.TextBox();
			this.txtbxTxtFile = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// folderBrowserDialogDir
			// 
			this.folderBrowserDialogDir.SelectedPath = ".";
			// 
			// txtbxTargetDir
			// 
			this.txtbxTargetDir.Location = new System.Drawing.Point(216, 80);
			this.txtbxTargetDir.Name = "txtbxTargetDir";
			this.txtbxTargetDir.Size = new System.Drawing.Size(264, 20);
			this.txtbxTargetDir.TabIndex = 7;
			this.txtbxTargetDir.Text = "";
			// 
			// btnCoverImage
			// 
			this.btnCoverImage.Location = new System.Drawing.Point(488, 56);
			this.btnCoverImage.Name = "btnCoverImage";
			this.btnCoverImage.Size = new System.Drawing.Size(56, 21);
			this.btnCoverImage.TabIndex = 9;
			this.btnCoverImage.Text = "set";
			this.btnCoverImage.Click += new System.EventHandler(this.BtnCoverImageClick);
			// 
			// txtbxCoverImage
			// 
			this.txtbxCoverImage.Location = new System.Drawing.Point(216, 56);
			this.txtbxCoverImage.Name = "txtbxCoverImage";
			this.txtbxCoverImage.Size = new System.Drawing.Size(264, 20);
			this.txtbxCoverImage.TabIndex = 6;
			this.txtbxCoverImage.Text = "";
			// 
			// btnTargetDir
			// 
			this.btnTargetDir.Location = new System.Drawing.Point(488, 80);
			this.btnTargetDir.Name = "btnTargetDir";
			this.btnTargetDir.Size = new System.Drawing.Size(56, 21);
			this.btnTargetDir.TabIndex = 10;
			this.btnTargetDir.Text = "set";
			this.btnTargetDir.Click += new System.EventHandler(this.BtnTargetDirClick);
			// 
			// cmbMaxJarFileSize
			// 
			this.cmbMaxJarFileSize.DisplayMember = "KB";
			this.cmbMaxJarFileSize.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbMaxJarFileSize.Items.AddRange(new object[] {
				"B",
				"KB",
				"MB"});
			this.cmbMaxJarFileSize.Location = new System.Drawing.Point(248, 216);
			this.cmbMaxJarFileSize.Name = "cmbMaxJarFileSize";
			this.cmbMaxJarFileSize.Size = new System.Drawing.Size(121, 21);
			this.cmbMaxJarFileSize.TabIndex = 17;
			// 
			// lblTxtEncoding
			// 
			this.lblTxtEncoding.Location = new System.Drawing.Point(56, 128);
			this.lblTxtEncoding.Name = "lblTxtEncoding";
			this.lblTxtEncoding.Size = new System.Drawing.Size(128, 16);
			this.lblTxtEncoding.TabIndex = 20;
			this.lblTxtEncoding.Text = "Choose book encoding:";
			// 
			// chbMax1Blank
			// 
			this.chbMax1Blank.Location = new System.Drawing.Point(56, 160);
			this.chbMax1Blank.Name = "chbMax1Blank";
			this.chbMax1Blank.Size = new System.Drawing.Size(368, 16);
			this.chbMax1Blank.TabIndex = 12;
			this.chbMax1Blank.Text = "Max 1 blank line";
			// 
			// btnTxtFile
			// 
			this.btnTxtFile.Location = new System.Drawing.Point(488, 104);
			this.btnTxtFile.Name = "btnTxtFile";
			this.btnTxtFile.Size = new System.Drawing.Size(56, 21);
			this.btnTxtFile.TabIndex = 11;
			this.btnTxtFile.Text = "set";
			this.btnTxtFile.Click += new System.EventHandler(this.BtnTxtFileClick);
			// 
			// lblCoverImage
			// 
			this.lblCoverImage.Location = new System.Drawing.Point(56, 56);
			this.lblCoverImage.Name = "lblCoverImage";
			this.lblCoverImage.Size = new System.Drawing.Size(144, 16);
			this.lblCoverImage.TabIndex = 2;
			this.lblCoverImage.Text = "Choose cover image (png):";
			// 
			// txtbxBookEncoding
			// 
			this.txtbxBookEncoding.Location = new System.Drawing.Point(216, 128);
			this.txtbxBookEncoding.Name = "txtbxBookEncoding";
			this.txtbxBookEncoding.Size = new System.Drawing.Size(264, 20);
			this.txtbxBookEncoding.TabIndex = 21;
			this.txtbxBookEncoding.Text = "";
			// 
			// chbSplitJarJadFiles
			// 
			this.chbSplitJarJadFiles.Location = new System.Drawing.Point(408, 216);
			this.chbSplitJarJadFiles.Name = "chbSplitJarJadFiles";
			this.chbSplitJarJadFiles.Size = new System.Drawing.Size(112, 24);
			this.chbSplitJarJadFiles.TabIndex = 18;
			this.chbSplitJarJadFiles.Text = "Split jar/jad files";
			this.chbSplitJarJadFiles.CheckedChanged += new System.EventHandler(this.ChbSplitCheckedChanged);
			// 
			// txtbxMaxJarFileSize
			// 
			this.txtbxMaxJarFileSize.Location = new System.Drawing.Point(160, 216);
			this.txtbxMaxJarFileSize.Name = "txtbxMaxJarFileSize";
			this.txtbxMaxJarFileSize.Size = new System.Drawing.Size(80, 20);
			this.txtbxMaxJarFileSize.TabIndex = 16;
			this.txtbxMaxJarFileSize.Text = "64";
			// 
			// openFileDialogCover
			// 
			this.openFileDialogCover.Filter = "Png image files|*.png";
			this.openFileDialogCover.InitialDirectory = ".";
			// 
			// lblTxtFile
			// 
			this.lblTxtFile.Location = new System.Drawing.Point(56, 104);
			this.lblTxtFile.Name = "lblTxtFile";
			this.lblTxtFile.Size = new System.Drawing.Size(112, 16);
			this.lblTxtFile.TabIndex = 4;
			this.lblTxtFile.Text = "Choose book txt file:";
			// 
			// btnCreateMidlet
			// 
			this.btnCreateMidlet.Location = new System.Drawing.Point(56, 248);
			this.btnCreateMidlet.Name = "btnCreateMidlet";
			this.btnCreateMidlet.Size = new System.Drawing.Size(488, 24);
			this.btnCreateMidlet.TabIndex = 19;
			this.btnCreateMidlet.Text = "create MIDlet(s)";
			this.btnCreateMidlet.Click += new System.EventHandler(this.BtnCreateMidletClick);
			// 
			// chbSkipSingleNewLine
			// 
			this.chbSkipSingleNewLine.Location = new System.Drawing.Point(56, 184);
			this.chbSkipSingleNewLine.Name = "chbSkipSingleNewLine";
			this.chbSkipSingleNewLine.Size = new System.Drawing.Size(368, 16);
			this.chbSkipSingleNewLine.TabIndex = 13;
			this.chbSkipSingleNewLine.Text = "Skip single new line chars";
			// 
			// lblBookName
			// 
			this.lblBookName.Location = new System.Drawing.Point(56, 32);
			this.lblBookName.Name = "lblBookName";
			this.lblBookName.Size = new System.Drawing.Size(128, 16);
			this.lblBookName.TabIndex = 1;
			this.lblBookName.Text = "Midlet (book) name:";
			// 
			// openFileDialogTxt
			// 
			this.openFileDialogTxt.InitialDirectory = ".";
			// 
			// lblTargetDir
			// 
			this.lblTargetDir.Location = new System.Drawing.Point(56, 80);
			this.lblTargetDir.Name = "lblTargetDir";
			this.lblTargetDir.Size = new System.Drawing.Size(112, 16);
			this.lblTargetDir.TabIndex = 3;
			this.lblTargetDir.Text = "Choose target dir:";
			// 
			// lblMaxJarFileSize
			// 
			this.lblMaxJarFileSize.Location = new System.Drawing.Point(56, 216);
			this.lblMaxJarFileSize.Name = "lblMaxJarFileSize";
			this.lblMaxJarFileSize.Size = new System.Drawing.Size(88, 16);
			this.lblMaxJarFileSize.TabIndex = 15;
			this.lblMaxJarFileSize.Text = "Max jar file size:";
			// 
			// btnHelp
			// 
			this.btnHelp.Location = new System.Drawing.Point(488, 8);
			this.btnHelp.Name = "btnHelp";
			this.btnHelp.Size = new System.Drawing.Size(56, 21);
			this.btnHelp.TabIndex = 0;
			this.btnHelp.Text = "help";
			this.btnHelp.Click += new System.EventHandler(this.BtnHelpClick);
			// 
			// txtbxBookName
			// 
			this.txtbxBookName.Location = new System.Drawing.Point(216, 32);
			this.txtbxBookName.Name = "txtbxBookName";
			this.txtbxBookName.Size = new System.Drawing.Size(264, 20);
			this.txtbxBookName.TabIndex = 5;
			this.txtbxBookName.Text = "";
			// 
			// txtbxTxtFile
			// 
			this.txtbxTxtFile.Location = new System.Drawing.Point(216, 104);
			this.txtbxTxtFile.Name = "txtbxTxtFile";
			this.txtbxTxtFile.Size = new System.Drawing.Size(264, 20);
			this.txtbxTxtFile.TabIndex = 8;
			this.txtbxTxtFile.Text = "";
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(592, 278);
			this.Controls.Add(this.txtbxBookEncoding);
			this.Controls.Add(this.lblTxtEncoding);
			this.Controls.Add(this.btnCreateMidlet);
			this.Controls.Add(this.chbSplitJarJadFiles);
			this.Controls.Add(this.cmbMaxJarFileSize);
			this.Controls.Add(this.txtbxMaxJarFileSize);
			this.Controls.Add(this.lblMaxJarFileSize);
			this.Controls.Add(this.chbSkipSingleNewLine);
			this.Controls.Add(this.chbMax1Blank);
			this.Controls.Add(this.btnTxtFile);
			this.Controls.Add(this.btnTargetDir);
			this.Controls.Add(this.btnCoverImage);
			this.Controls.Add(this.txtbxTxtFile);
			this.Controls.Add(this.txtbxTargetDir);
			this.Controls.Add(this.txtbxCoverImage);
			this.Controls.Add(this.txtbxBookName);
			this.Controls.Add(this.lblTxtFile);
			this.Controls.Add(this.lblTargetDir);
			this.Controls.Add(this.lblCoverImage);
			this.Controls.Add(this.lblBookName);
			this.Controls.Add(this.btnHelp);
			this.Name = "MainForm";
			this.Text = "MoBookPacker";
			this.Load += new System.EventHandler(this.MainFormLoad);
			this.ResumeLayout(false);
		}
		/// <summary>
		/// Selects index 1 (KB) as the unit, turns splitting on by default and points the target
		/// directory at the executable's folder.
		/// </summary>
		void MainFormLoad(object sender, EventArgs e)
		{
			this.Text += " "+VERSION;
			cmbMaxJarFileSize.SelectedIndex = 1;
			this.EnableSplit(true);
			string targetDir;
			targetDir = Application.ExecutablePath;
			// Cuts the file name off the path, e.g. "C:\tools\packer.exe" becomes "C:\tools".
			int targetDirCharIndex = targetDir.LastIndexOf(Path.DirectorySeparatorChar);
			targetDir = targetDir.Substring(0, targetDirCharIndex);
			this.folderBrowserDialogDir.SelectedPath = targetDir;
			this.txtbxTargetDir.Text = targetDir;
		}
		void BtnHelpClick(object sender, EventArgs e)
		{
			MessageBox.Show(STR_HELP);
		}
		void BtnSetCoverImageClick(object sender, EventArgs e)
		{
			MessageBox.Show(this.cmbMaxJarFileSize.SelectedIndex.ToString());
		}
		/// <summary>
		/// EnableSplit sets Checked to the value it already has, so CheckedChanged is not raised
		/// again.
		/// </summary>
		void ChbSplitCheckedChanged(object sender, EventArgs e)
		{
			this.EnableSplit(this.chbSplitJarJadFiles.Checked);
		}	
		/// <summary>
		/// Called with false when the limit is too small; the box then unchecks and its controls
		/// grey out.
		/// </summary>
		void EnableSplit(bool enable) {
			this.chbSplitJarJadFiles.Checked = enable;
			this.lblMaxJarFileSize.Enabled = enable;
			this.txtbxMaxJarFileSize.Enabled = enable;
			this.cmbMaxJarFileSize.Enabled = enable;
		}
		/// <summary>
		/// Checks the target directory first, then the text file, reporting the first problem it
		/// finds. A cover path that does not exist is cleared with a warning, and creation
		/// continues.
		/// </summary>
		void BtnCreateMidletClick(object sender, EventArgs e)
		{
			string targetDirPath = txtbxTargetDir.Text;
			if (targetDirPath.Length > 0 && Directory.Exists(targetDirPath)) {
				string bookPath = txtbxTxtFile.Text;
				if (bookPath.Length > 0 && File.Exists(bookPath)) {
					string coverPath = txtbxCoverImage.Text;
					if (coverPath.Length > 0 && ! File.Exists(coverPath)) {
						coverPath = "";
						MessageBox.Show(this, "wrong cover file path, skipping cover file!");
					}
					string bookName = txtbxBookName.Text;
					if (bookName.Length == 0) {
						// e.g. "C:\books\novel.txt" gives the name "novel".
						bookName = Path.GetFileNameWithoutExtension(bookPath);
					}
					long splitSize = 0;
					if (chbSplitJarJadFiles.Checked) {
						string jarSplitNo = txtbxMaxJarFileSize.Text;
						try {
							// Index 0 (B) leaves the number as is. For example, 64 with KB gives
							// 65536 bytes. If parsing throws, splitSize keeps the 0 set above and
							// a single unsplit jar is built.
							splitSize = long.Parse(jarSplitNo);
							switch (cmbMaxJarFileSize.SelectedIndex) {
								case 1:
									splitSize = splitSize * 1024;
									break;
								case 2:
									splitSize = splitSize * 1024 * 1024;
									break;
							}
							// A limit under 16000 bytes is switched off rather than rejected, so a
							// single jar is still produced.
							if (splitSize < EMPTY_BOOK_SIZE) {
								splitSize = 0;
								this.EnableSplit(false);
								MessageBox.Show("Maximum jar file size have to be at least "
								                + EMPTY_BOOK_SIZE + " B!\nDisabling splitting.");
							}
						} catch (Exception ex) {
							MessageBox.Show("wrong jar split number format('"
								+ jarSplitNo + "'): " + ex.Message);
						}
					}
					createMidlet(targetDirPath, bookPath, coverPath, bookName, splitSize);
				} else {
					MessageBox.Show(this, "please select text file to pack!");
				}
			} else {
				MessageBox.Show(this, "please select target directory!");
			}
		}
		// splitSize is in bytes
		void createMidlet(string targetDirPath, string bookPath, string coverPath, string bookName, long splitSize)
		{
			// Split parts are numbered from 1; the unsplit jar has number 0, which gives it no
			// suffix. A length of 0 means "to the end of the text".
			long resultFileLength;
			
			if (splitSize == 0) {
				resultFileLength = createMidlet(targetDirPath, bookPath, coverPath, bookName, 0, 0, 0);
			} else {
				// The whole book is built first only to measure it; if it fits, these unnumbered
				// files are the result.
				resultFileLength = createMidlet(targetDirPath, bookPath, coverPath, bookName, 0, 0, 0);
				if (resultFileLength > splitSize) {
					this.deleteJadJarFiles(targetDirPath, bookName, 0);
					long txtLength = (new FileInfo(bookPath)).Length;
					int fileNo = 1;
					long startTxtPos = 0;
					// Scales the text length by the ratio of usable space, e.g. 200000 *
					// (65536-16000) / (116000-16000) = 99072 bytes as the first guess.
					long testLengthBytes = txtLength * (splitSize - EMPTY_BOOK_SIZE) / (resultFileLength - EMPTY_BOOK_SIZE);
					long testTxtLengthBytes = startTxtPos + testLengthBytes;
					bool finished = false;
					// Each pass rebuilds the part with the current length and adjusts it: down by
					// 1024 while too big, up by 512 while more than 1024 under the limit. Once it
					// is within 1024 of the limit, the user picks the exact cut.
					// A cut at the end of the text leaves no part to write.
					while (! finished && startTxtPos < txtLength) {
						// Rebuilds part fileNo with the current trial length, overwriting the
						// previous attempt.
						resultFileLength = createMidlet(targetDirPath, bookPath, coverPath, bookName, fileNo, startTxtPos, testTxtLengthBytes);
						if (resultFileLength > splitSize) {
							testTxtLengthBytes -= 1024;
						} else if (resultFileLength + 1024 >= splitSize) {
							// Collects the candidate part as a string, one char per byte, for the
							// user to pick a cut in.
							StringBuilder sb = new StringBuilder();
							BufferedStream txtSkip = new BufferedStream(new FileStream(bookPath, FileMode.Open, FileAccess.Read));
							this.skip(txtSkip, startTxtPos);
							int ch = txtSkip.ReadByte();
							for (long i=1; ch != -1 && i < testTxtLengthBytes; i++) {
								sb.Append((char) ch);
								ch = txtSkip.ReadByte();
							}
							txtSkip.Close();
							FormSplitPosition formSplitPosition = new FormSplitPosition();
							formSplitPosition.SetText(sb.ToString());
							formSplitPosition.ShowDialog();
							int pos = formSplitPosition.GetCaretPosition();
							formSplitPosition.Dispose();
							// A cut at the start would give an empty part (length 0 means the whole rest),
							// so the same part is asked for again.
							if (pos == 0) {
								// Loops back to rebuild and ask again with the same length.
								continue;
							}
							
							// skip CR+LF
							txtSkip = new BufferedStream(new FileStream(bookPath, FileMode.Open, FileAccess.Read));
							this.skip(txtSkip, startTxtPos);
							ch = txtSkip.ReadByte();
							int prevCh = -1;
							long crlfCount = 0;
							// Turns the caret position into a byte count by adding one for each
							// CR+LF pair before it, treating the caret as counting a pair as one
							// position. The bound grows as pairs are found. Example: "ab\r\ncd"
							// with the caret at 4 finds one pair and cuts after 5 bytes,
							// "ab\r\nc".
							for (long i=1; ch != -1 && i <= pos + crlfCount + 1; i++) {
								if (prevCh == 13 && ch == 10) {
									crlfCount++;
								}
								prevCh = ch;
								ch = txtSkip.ReadByte();
							}
							txtSkip.Close();
							
							// Writes the part with the exact cut; the next part starts right after
							// it.
							this.createMidlet(targetDirPath, bookPath, coverPath, bookName, fileNo, startTxtPos, pos + crlfCount);
							startTxtPos += pos + crlfCount;
							fileNo++;
						} else if (resultFileLength + 1024 < splitSize && startTxtPos + testTxtLengthBytes < txtLength) {
							testTxtLengthBytes += 512;
						} else {
							// The part already reaches the end of the text and fits, so the build
							// at the top of the loop stays as the last part.
							finished = true;
						}
					}
				}
			}
			MessageBox.Show("Finnished!");
		}
		private string createJarPath(string targetDirPath, string bookName, int fileNo) {
			return createJadJarPathBase(targetDirPath, bookName, fileNo) + ".jar";
		}
		private string createJadPath(string targetDirPath, string bookName, int fileNo) {
			return createJadJarPathBase(targetDirPath, bookName, fileNo) + ".jad";
		}
		/// <summary>
		/// e.g. fileNo 0 gives "dir\novel" and fileNo 3 gives "dir\novel3".
		/// </summary>
		private string createJadJarPathBase(string targetDirPath, string bookName, int fileNo) {
			string fileNoStr = "";
			if (fileNo != 0) {
				fileNoStr = fileNo.ToString();
			}
			return targetDirPath + Path.DirectorySeparatorChar + bookName + fileNoStr;
		}
		/// <summary>
		/// Removes the measuring build once splitting starts, so only numbered parts remain.
		/// </summary>
		private void deleteJadJarFiles(string targetDirPath, string bookName, int fileNo) {
			File.Delete(this.createJadPath(targetDirPath, bookName, fileNo));
			File.Delete(this.createJarPath(targetDirPath, bookName, fileNo));
		}
		/// <summary>
		/// Writes one jar and its jad, overwriting existing files, from txtLengthBytes bytes of the
		/// text starting at byte txtStartByte (0 means to the end). Returns the jar size in bytes,
		/// which the split driver compares with the limit.
		/// </summary>
		private long createMidlet(string targetDirPath, string bookPath, string coverPath, string bookName, int jarNo, long txtStartByte, long txtLengthBytes)
		{
			string jarPath = this.createJarPath(targetDirPath, bookName, jarNo);
			string jadPath = this.createJadPath(targetDirPath, bookName, jarNo);
			
			FileStream fsAppFile = new FileStream(jarPath, FileMode.Create);
			BufferedStream bsAppFile = new BufferedStream(fsAppFile);
			ZipOutputStream zipOutStream = new ZipOutputStream(bsAppFile);
			string line;
			Assembly myAssembly = Assembly.GetExecutingAssembly();
			Stream inTemplateJar = myAssembly.GetManifestResourceStream("MoBook.jar");
			ZipInputStream templateJarReader = new ZipInputStream(inTemplateJar);
			ZipEntry emTemplate = templateJarReader.GetNextEntry();
			while (emTemplate != null) {
				if (! emTemplate.IsDirectory) {
					string entryName = emTemplate.Name;
					// Removes the last suffix, e.g. "x/A.class.nokia" is stored as "x/A.class".
					if (entryName.EndsWith(".universal") || entryName.EndsWith(".nokia")) {
						entryName = entryName.Substring(0, entryName.LastIndexOf('.'));
					}
					ZipEntry emPacked = new ZipEntry(entryName);
					emPacked.Comment = emTemplate.Comment;
					emPacked.ExtraData = emTemplate.ExtraData;
					emPacked.CompressionMethod = emTemplate.CompressionMethod;
					emPacked.DateTime = emTemplate.DateTime;
					zipOutStream.PutNextEntry(emPacked);
					if (emTemplate.Name.EndsWith("MANIFEST.MF")) {
						// The manifest readers are never closed, because closing them would also
						// close templateJarReader and end the copy of the template.
						BufferedStream bsManifest = new BufferedStream(templateJarReader);
						StreamReader manifestReader = new StreamReader(bsManifest);
						line = manifestReader.ReadLine();
						while (line != null) {
							if (line.StartsWith("MIDlet-Name:")) {
								string jarNoStr = "";
								if (jarNo > 0) {
									jarNoStr = jarNo.ToString();
								}
								// Part numbers go into the MIDlet name, so each part installs as
								// its own application. Each line is written one byte per char and
								// ends with LF only.
								line = "MIDlet-Name: " + bookName + jarNoStr;
							}
							char[] ch = line.ToCharArray();
							for (int i=0; i<ch.Length; i++) {
								zipOutStream.WriteByte((byte) ch[i]);
							}
							zipOutStream.WriteByte(0x0A);
							line = manifestReader.ReadLine();
						}
					} else {
						int ch = templateJarReader.ReadByte();
						while (ch != -1) {
							zipOutStream.WriteByte((byte) ch);
							ch = templateJarReader.ReadByte();
						}
					}
					zipOutStream.CloseEntry();
				}
				emTemplate = templateJarReader.GetNextEntry();
			}
			templateJarReader.Close();

			BufferedStream bufferIn;
			int chBook;
			// The caller has already blanked a cover path that does not exist, so a non-empty path
			// is read here.
			if (coverPath.Length > 0) {
				ZipEntry emCover = new ZipEntry("cover.png");
				zipOutStream.PutNextEntry(emCover);
				
				bufferIn = new BufferedStream(new FileStream(coverPath, FileMode.Open, FileAccess.Read));
				chBook = bufferIn.ReadByte();
				while (chBook != -1) {
					zipOutStream.WriteByte((byte) chBook);
					chBook = bufferIn.ReadByte();
				}
				zipOutStream.CloseEntry();
				bufferIn.Close();
			}

			ZipEntry emBook = new ZipEntry("book.txt");
			zipOutStream.PutNextEntry(emBook);

			// Plain txt book reading:
			bufferIn = new BufferedStream(new FileStream(bookPath, FileMode.Open, FileAccess.Read));
			// Reaches the part's start by reading and discarding bytes; sizeBook then counts input
			// bytes, not written ones.
			this.skip(bufferIn, txtStartByte);
			chBook = bufferIn.ReadByte();
			int blankCount = 0;
			bool max1Blank = chbMax1Blank.Checked;
			bool skipSingleNewLine = chbSkipSingleNewLine.Checked;
			int prevChBook = 0;
			bool lastWasBlank = false;
			int pprevChBook = -1;
			long sizeBook;
			for (sizeBook=0; chBook != -1 && (txtLengthBytes == 0 || sizeBook < txtLengthBytes); sizeBook++) {
				bool blankCharOrNewLine;
				
				// skip CR+LF (newline) chars.
				if (chBook == 0x0A && pprevChBook == 0x0D) {
				} else {
					blankCharOrNewLine = false;
					// remove multiple empty spaces before and after new line
					if (chBook == 32 && prevChBook == 32) {
					} else {
						if (chBook == 10 || chBook == 13) {
							blankCount++;
							blankCharOrNewLine = true;
						} else {
							blankCount = 0;
						}
						if (blankCount == 0) {
							// With single newlines skipped, the first newline writes nothing. The
							// next ordinary byte is preceded by a space instead, so "a\r\nb"
							// becomes "a b".
							if (skipSingleNewLine) {
								if (lastWasBlank) {
									// put space after
									zipOutStream.WriteByte(32);
								}
							}
							if (! skipSingleNewLine || ! lastWasBlank || chBook != 32) {
								zipOutStream.WriteByte((byte)chBook);
							}
							prevChBook = chBook;
						} else if (blankCount == 1) {
							if (! skipSingleNewLine) {
								zipOutStream.WriteByte(0x0A);
								prevChBook = chBook;
							}
						} else if (blankCount == 2) {
							// The second newline in a row writes LF; with single newlines skipped
							// it also writes the LF that the first one held back.
							zipOutStream.WriteByte(0x0A);
							prevChBook = chBook;
		
							// for double EOL
							if (skipSingleNewLine) {
								zipOutStream.WriteByte(0x0A);
								prevChBook = chBook;
							}
						} else if (! max1Blank) {
							zipOutStream.WriteByte(0x0A);
							prevChBook = chBook;
						}
					}
					lastWasBlank = blankCharOrNewLine;
				}
				pprevChBook = chBook;
				chBook = bufferIn.ReadByte();
			}
			zipOutStream.CloseEntry();
			bufferIn.Close();		
			
			// The zip must be closed before the jar's file length is read for MIDlet-Jar-Size.
			zipOutStream.Close();
			
			Stream inJad = myAssembly.GetManifestResourceStream("MoBook.jad");
			BufferedStream bsJadManifest = new BufferedStream(inJad);
			StreamReader jadManifestReader = new StreamReader(bsJadManifest);

			fsAppFile = new FileStream(jadPath, FileMode.Create);
			bsAppFile = new BufferedStream(fsAppFile);
			StreamWriter jadWriter = new StreamWriter(bsAppFile);
			long jarFileLength = new FileInfo(jarPath).Length;
			line = jadManifestReader.ReadLine();
			bool bookSizeAlreadyWritten = false;
			// Copies the jad template up to its first empty line, replacing the name, jar URL, jar
			// size and book size. Book-Size is the byte count written to book.txt.
			while (line != null && line.Length > 0) {
				string jarNoStr = "";
				if (jarNo > 0) {
					jarNoStr = jarNo.ToString();
				}
				if (line.StartsWith("MIDlet-Name:")) {
					line = "MIDlet-Name: " + bookName + jarNoStr;
				} else if (line.StartsWith("MIDlet-Jar-URL:")) {
					// The URL is just the jar's file name, so the jad and jar must stay in the
					// same folder.
					line = "MIDlet-Jar-URL: " + bookName + jarNoStr + ".jar";
				} else if (line.StartsWith("MIDlet-Jar-Size:")) {
					line = "MIDlet-Jar-Size: " + jarFileLength;
				} else if (line.StartsWith("Book-Size:")) {
					line = "Book-Size: " + emBook.Size;
					bookSizeAlreadyWritten = true;
				}
				jadWriter.WriteLine(line);
				line = jadManifestReader.ReadLine();
			}
			// book size if not defined in jad template
			if (! bookSizeAlreadyWritten) {
				jadWriter.WriteLine("Book-Size: " + emBook.Size);
			}
			
			// encoding
			string encoding = txtbxBookEncoding.Text;
			if (encoding != null && encoding.Length > 0) {
				jadWriter.WriteLine("Book-Encoding: " + encoding);
			}

			// Writes two blank lines after the attributes.
			jadWriter.WriteLine();
			jadWriter.WriteLine();
			jadWriter.Close();
			jadManifestReader.Close();
			
			return jarFileLength;
		}
		
		/// <summary>
		/// Reads past the end are ignored by ReadByte, so skipping beyond the text simply leaves
		/// the stream at its end.
		/// </summary>
		void skip(Stream stream, long length) {
			for (long i=0; i<length; i++) {
				stream.ReadByte();
			}
		}
		void BtnCoverImageClick(object sender, EventArgs e)
		{
			if (this.openFileDialogCover.ShowDialog() == DialogResult.OK) {
				this.txtbxCoverImage.Text = this.openFileDialogCover.FileName;
			}
		}
		/// <summary>
		/// Opens at the folder set when the form loaded; cancelling keeps the current text.
		/// </summary>
		void BtnTargetDirClick(object sender, EventArgs e)
		{
			if (this.folderBrowserDialogDir.ShowDialog() == DialogResult.OK) {
				this.txtbxTargetDir.Text = this.folderBrowserDialogDir.SelectedPath;
			}
		}
		void BtnTxtFileClick(object sender, EventArgs e)
		{
			if (this.openFileDialogTxt.ShowDialog() == DialogResult.OK) {
				this.txtbxTxtFile.Text = this.openFileDialogTxt.FileName;
			}
		}
	}
}
