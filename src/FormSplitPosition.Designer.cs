namespace nortador.mobookpacker
{
	using System;
	using System.Windows.Forms;
	using System.Drawing;
	
	public class FormSplitPosition : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button btnUseCurrentCaretPosition;
		private System.Windows.Forms.RichTextBox rtbTxtFile;
		
		public FormSplitPosition()
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.rtbTxtFile = new System.Windows.Forms.RichTextBox();
			this.btnUseCurrentCaretPosition = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// rtbTxtFile
			// 
			this.rtbTxtFile.Location = new System.Drawing.Point(8, 8);
			this.rtbTxtFile.Name = "rtbTxtFile";
			this.rtbTxtFile.ReadOnly = true;
			this.rtbTxtFile.Size = new System.Drawing.Size(624, 480);
			this.rtbTxtFile.TabIndex = 0;
			this.rtbTxtFile.Text = "";
			this.rtbTxtFile.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.RtbTxtFileKeyPress);
			// 
			// btnUseCurrentCaretPosition
			// 
			this.btnUseCurrentCaretPosition.Location = new System.Drawing.Point(8, 496);
			this.btnUseCurrentCaretPosition.Name = "btnUseCurrentCaretPosition";
			this.btnUseCurrentCaretPosition.Size = new System.Drawing.Size(624, 24);
			this.btnUseCurrentCaretPosition.TabIndex = 1;
			this.btnUseCurrentCaretPosition.Text = "Use current caret position";
			this.btnUseCurrentCaretPosition.Click += new System.EventHandler(this.BtnUseCurrentCaretPositionClick);
			// 
			// FormSplitPosition
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(640, 526);
			this.Controls.Add(this.btnUseCurrentCaretPosition);
			this.Controls.Add(this.rtbTxtFile);
			this.Name = "FormSplitPosition";
			this.Text = "select split position";
			this.ResumeLayout(false);
		}
		
		void BtnUseCurrentCaretPositionClick(object sender, System.EventArgs e)
		{
			this.Close();
		}
		
		public void SetText(string text)
		{
			this.rtbTxtFile.Text = text.Replace("\r\n", "\n");
			this.rtbTxtFile.SelectionStart=this.rtbTxtFile.TextLength;
		}
		
		public int GetCaretPosition()
		{
			return this.rtbTxtFile.SelectionStart;
		}
		
		void RtbTxtFileKeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			if(e.KeyChar==13)
				this.Close();
		}
	}
}
