/*
 * Shows a page loaded through setUrl in a browser control and rewrites the reply XML given to the
 * constructor when one of the page's marked inputs is clicked. After each load, DocumentCompleted
 * attaches click handlers to inputs whose markup contains about:return or about:commit. Each
 * handler edits resultXml and sets DialogResult to OK. A close by the user sets Cancel and leaves
 * resultXml unchanged.
 */
namespace lornetec.HisInfoPostNet2 {
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Text;
    using System.Windows.Forms;

    public class ResultInfoForm : BaseForm {
        private const int ABOUT_RETURN_NUM = 1;
        private const int ABOUT_COMMIT_NUM = 2;
        private const string ABOUT_RETURN_STR = "about:return";
        private const string ABOUT_COMMIT_STR = "about:commit";
        private WebBrowser webBrowser;
        private Panel panel2;
        public string resultXml = "";
        private IContainer components = null;
        private int btnClickNum = 0; 

        public ResultInfoForm(string _resultXml) {
            this.InitializeComponent();
            this.resultXml = _resultXml;
        }

        /// <summary>
        /// Marks a script error as handled so the page's error does not raise a dialog.
        /// </summary>
        private void Window_Error(object sender, HtmlElementErrorEventArgs e) {
            e.Handled = true;
        }

        public void setUrl(string url) {
            this.webBrowser.Navigate(url);
        }

        public int getBtnClickNum {
            get {
                return this.btnClickNum;
            }
        }

        private void ResultInfoForm_FormClosing(object sender, FormClosingEventArgs e) {
        }

        /// <summary>
        /// KeyPreview is set in InitializeComponent, so the form sees Escape before the focused
        /// control does.
        /// </summary>
        private void ResultInfoForm_KeyDown(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.Escape) {
                this.Close();
            }
        }

        /// <summary>
        /// A page without marked inputs gets no handlers, and the dialog can then only be closed by
        /// the user.
        /// </summary>
        void webBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e) {
            WebBrowser wb = (WebBrowser)sender;
            HtmlDocument document = wb.Document;
            if (document != null) {
                HtmlElementCollection inputs = document.GetElementsByTagName("input");
                if (inputs != null && inputs.Count > 0) {
                    foreach (HtmlElement input in inputs) {
                        string outHtml = input.OuterHtml;
                        if (outHtml.Contains(ABOUT_RETURN_STR)) {
                            input.Click += new HtmlElementEventHandler(ModifyRecipe_Click);
                        } else if (outHtml.Contains(ABOUT_COMMIT_STR)) {
                            input.Click += new HtmlElementEventHandler(IgnoreRecipe_Click);
                        }
                    }
                }
            }

        }

        void ModifyRecipe_Click(object sender, HtmlElementEventArgs e) {
            reOrganizeReturnXml(ABOUT_RETURN_NUM);
            this.DialogResult = DialogResult.OK;
        }

        void IgnoreRecipe_Click(object sender, HtmlElementEventArgs e) {
            reOrganizeReturnXml(ABOUT_COMMIT_NUM);
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// 重新生成返回的报文，如果是修改
        /// </summary>
        /// <param name="btn">1为修改 2为忽略</param>
        private void reOrganizeReturnXml(int btn) {
            // Recomputed on each click from the current resultXml with the same text test as in
            // MultipleForm. A match at index 0 is not counted.
            Boolean irr = this.resultXml.IndexOf("<severity>8</severity>") > 0 || this.resultXml.IndexOf("<severity><![CDATA[8]]></severity>") > 0;
            // Modify, or any severity 8 reply, turns btnStatus 2 into 1. Ignore without severity 8
            // keeps 2 but adds a newline before it.
            if (btn == ABOUT_RETURN_NUM || irr) {
                this.resultXml = this.resultXml.Replace("<btnStatus>2</btnStatus>", "\n<btnStatus>1</btnStatus>");
            } else if (btn == ABOUT_COMMIT_NUM) {
                this.resultXml = this.resultXml.Replace("<btnStatus>2</btnStatus>", "\n<btnStatus>2</btnStatus>");
            }
            if (btn == ABOUT_RETURN_NUM && !irr) {
                // This entry uses element names such as drugName, messageId and presNO. The
                // placement that follows matches MultipleForm: the entry goes after the innermost
                // wrapper found, and missing wrappers are added around it.
                String info = "<info>\n<drug_no>dll</drug_no>\n<drug_Id>dll</drug_Id>\n<presNO>dll</presNO>\n<eventNo>dll</eventNo>\n<drugName>用户返回修改</drugName>\n<message>用户点击了修改处方</message>\n<advice>停止在处方录入界面。</advice>\n<source>用户操作</source>\n<severity>8</severity>\n<messageId>0</messageId>\n<type>用户操作</type>\n<analysisType></analysisType>\n<rt>0</rt>\n<analysisResultType></analysisResultType>\n<status />\n</info>";
                int pos1 = this.resultXml.IndexOf("<root>");
                int pos2 = this.resultXml.IndexOf("<message>");
                int pos3 = this.resultXml.IndexOf("<infos>");
                StringBuilder rootBuilder = new StringBuilder();
                StringBuilder rootEndBuilder = new StringBuilder();
                int startPos = 0;
                String temp = null;
                String temp1 = null;
                if (pos1 < 0) {
                    temp = "<root>";
                    temp1 = "</root>";
                    rootBuilder.Append(temp);
                    rootEndBuilder.Insert(0, temp1);
                } else {
                    temp = "<root>";
                    startPos = pos1 + temp.Length;
                }
                if (pos2 < 0) {
                    temp = "<message>";
                    temp1 = "</message>";
                    rootBuilder.Append(temp);
                    rootEndBuilder.Insert(0, temp1);
                } else {
                    temp = "<message>";
                    startPos = pos2 + temp.Length;
                }
                if (pos3 < 0) {
                    temp = "<infos>";
                    temp1 = "</infos>";
                    rootBuilder.Append(temp);
                    rootEndBuilder.Insert(0, temp1);
                } else {
                    temp = "<infos>";
                    startPos = pos3 + temp.Length;
                }
                rootBuilder.Append(info);
                this.resultXml = this.resultXml.Insert(startPos, rootBuilder.ToString());
                this.resultXml = this.resultXml.Insert(startPos == 0 ? this.resultXml.Length : startPos + rootBuilder.Length, rootEndBuilder.ToString());
            }
        }

        /// <summary>
        /// Only a close by the user becomes Cancel; closes started by setting DialogResult keep OK.
        /// </summary>
        private void ResultInfoForm_FormClosed(object sender, FormClosedEventArgs e) {
            if (e.CloseReason == CloseReason.UserClosing) {
                DialogResult = DialogResult.Cancel;
            }
        }

        private void ResultInfoForm_Load(object sender, EventArgs e) {
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (this.components != null)) {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Script errors are suppressed, and the context menu, browser shortcuts and drag-and-drop
        /// are turned off. The form's load and closing handlers do nothing.
        /// </summary>
        private void InitializeComponent() {
            this.components = new Container();
            ComponentResourceManager manager = new ComponentResourceManager(typeof(ResultInfoForm));
            this.webBrowser = new WebBrowser();
            this.panel2 = new Panel();
            this.panel2.SuspendLayout();
            base.SuspendLayout();
            this.webBrowser.AllowWebBrowserDrop = false;
            this.webBrowser.CausesValidation = false;
            this.webBrowser.Dock = DockStyle.Fill;
            this.webBrowser.IsWebBrowserContextMenuEnabled = false;
            this.webBrowser.Location = new System.Drawing.Point(0, 0);
            this.webBrowser.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowser.Name = "webBrowser";
            this.webBrowser.ScriptErrorsSuppressed = true;
            this.webBrowser.Size = new System.Drawing.Size(688, 437);
            this.webBrowser.TabIndex = 0;
            this.webBrowser.WebBrowserShortcutsEnabled = false;
            this.webBrowser.DocumentCompleted += this.webBrowser_DocumentCompleted;
            this.panel2.Controls.Add(this.webBrowser);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Location = new System.Drawing.Point(0, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(688, 437);
            this.panel2.TabIndex = 2;
            base.AutoScaleDimensions = new SizeF(6F, 12F);
            base.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlDark;
            base.ClientSize = new System.Drawing.Size(688, 437);
            base.Controls.Add(this.panel2);
            base.Icon = (Icon)manager.GetObject("$this.Icon");
            base.KeyPreview = true;
            base.Name = "ResultInfoForm";
            this.Text = "用药警示信息";
            base.KeyDown += this.ResultInfoForm_KeyDown;
            base.FormClosing += this.ResultInfoForm_FormClosing;
            base.FormClosed += this.ResultInfoForm_FormClosed;
            base.Load += new System.EventHandler(this.ResultInfoForm_Load);
            this.panel2.ResumeLayout(false);
            base.ResumeLayout(false);
        }
    }
}
