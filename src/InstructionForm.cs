/*
 * Shows a web page, such as a drug instruction, in a WebBrowser that fills the window. setUrl puts
 * the address into the title bar and starts navigation, and Escape closes the window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;


namespace lornetec.HisInfoPostNet2
{
	/// <summary>
	/// Material 说明书的展示
	/// </summary>
	public class InstructionForm : BaseForm
	{
		private System.Windows.Forms.Panel panel1;

		private System.ComponentModel.IContainer components = null;

		public InstructionForm()
		{
            InitializeComponent();
		}

		#region Windows 窗体设计器生成的代码
        /// <summary>
        /// Docked to fill panel1, which itself fills the form, so the page resizes with the window.
        /// </summary>
        private System.Windows.Forms.WebBrowser webBrowser1;

        #endregion

        


        /// <summary>
        /// Navigate is asynchronous, so this returns before the page has loaded.
        /// </summary>
        public void setUrl(String url)
        {
            this.Text = "说明书：" + url;
            this.webBrowser1.Navigate(url);
        }


        /// <summary>
        /// KeyPreview is set in InitializeComponent, so the form receives key events before its
        /// focused child control.
        /// </summary>
        private void InstructionForm_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                this.Close();
            }
        }

        private void btnClose_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }

        private void InstructionForm_Load(object sender, System.EventArgs e)
        {

        }
        

        private void btnClose_Click_1(object sender, System.EventArgs e)
        {
            this.Close();
        }

        private void webBrowser1_DocumentCompleted(object sender, System.Windows.Forms.WebBrowserDocumentCompletedEventArgs e)
        {

        }
      
        /// <summary>
        /// components is only disposed when it was created and disposing is true. The base form is
        /// disposed either way.
        /// </summary>
        protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		
        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InstructionForm));
            this.panel1 = new System.Windows.Forms.Panel();
            this.webBrowser1 = new System.Windows.Forms.WebBrowser();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.SystemColors.ActiveCaption;
            this.panel1.Controls.Add(this.webBrowser1);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(583, 463);
            this.panel1.TabIndex = 1;
            // 
            // webBrowser1
            // 
            this.webBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webBrowser1.Location = new System.Drawing.Point(0, 0);
            this.webBrowser1.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.Size = new System.Drawing.Size(583, 463);
            this.webBrowser1.TabIndex = 0;
            this.webBrowser1.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.webBrowser1_DocumentCompleted);
            // 
            // InstructionForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(583, 463);
            this.Controls.Add(this.panel1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.Name = "InstructionForm";
            this.Text = "说明书查看";
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.InstructionForm_KeyDown);
            this.Load += new System.EventHandler(this.InstructionForm_Load);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
		
	}
}
