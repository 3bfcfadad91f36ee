/*
 * Shows a medication warning page in an embedded browser with two buttons, modify prescription and
 * ignore prescription, and edits the XML text it was given to record which one the user chose. The
 * constructor stores that XML and disables the ignore button when the XML carries severity 8, and
 * a caller then passes the page address to setUrl. Once the page has loaded, its input elements
 * whose markup holds about:return or about:commit are hooked to the same click handlers as the two
 * buttons. Each click rewrites resultXml through reOrganizeReturnXml and sets DialogResult to OK.
 * A close by the user writes status 2 and sets Cancel, and the caller reads resultXml afterwards.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace lornetec.HisInfoPostNet2
{
    /// <summary>
    /// 错误重复警示界面
    /// </summary>
    public class ResultInfoForm2 : BaseForm
    {
        /// <summary>
        /// 用戶点了修改
        /// </summary>
        private const int ABOUT_RETURN_NUM = 1;

        /// <summary>
        /// 用戶点了取消
        /// </summary>
        private const int ABOUT_COMMIT_NUM = 2;

        /// <summary>
        /// 修改触发器
        /// </summary>
        private const string ABOUT_RETURN_STR = "about:return";

        /// <summary>
        /// 取消触发器
        /// </summary>
        private const string ABOUT_COMMIT_STR = "about:commit";
        private WebBrowser webBrowser = null;
        private Panel panel2;
        private Button ModifyRecipe;
        public Button IgnoreRecipe;

        /// <summary>
        /// 返回 XML
        /// </summary>
        public string resultXml = "";

        private System.ComponentModel.IContainer components = null;
        private int btnClickNum = 0;
        public ResultInfoForm2(string _resultXml)
        {
            // The test runs on the argument before the field is set, because InitializeComponent
            // needs the flag while it builds the buttons. Both the plain and the CDATA form of the
            // severity tag count, and IndexOf must return more than 0 for a match.
            bool severity8 = _resultXml.IndexOf("<severity>8</severity>") > 0 ||
                        _resultXml.IndexOf("<severity><![CDATA[8]]></severity>") > 0;
            // The flag disables the ignore button.
            this.InitializeComponent(severity8);

            // resultXml is the text the click and close handlers rewrite and the text the caller
            // reads back.
            this.resultXml = _resultXml;
        }

        private void Window_Error(object sender, HtmlElementErrorEventArgs e)
        {
            // do not show script errors
            e.Handled = true;
        }

        /// <summary>
        /// 加载页面
        /// </summary>
        /// <param name="url">页面地址</param>
        public void setUrl(string url)
        {
            // Navigate returns before the page is loaded, so the page's inputs are hooked later,
            // in webBrowser_DocumentCompleted.
            this.webBrowser.Navigate(url);
        }

        public int getBtnClickNum
        {
            get
            {
                return this.btnClickNum;
            }
        }

        private void ResultInfoForm2_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        private void ResultInfoForm2_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the form, which runs ResultInfoForm2_FormClosed. KeyPreview, set in
            // InitializeComponent, lets the form see keys sent to its child controls first.
            if (e.KeyCode == Keys.Escape)
            {
                this.Close();
            }
        }

        /// <summary>
        /// Gives the loaded page the same two actions as the form buttons. It scans only input
        /// elements and matches each one by substring on its whole outer HTML, so the marker may
        /// sit in any attribute.
        /// </summary>
        private void webBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            WebBrowser objWebBrowser = (WebBrowser)sender;
            HtmlDocument objDoc = objWebBrowser.Document;
            if (objDoc != null)
            {

                HtmlElementCollection inputs = objDoc.GetElementsByTagName("input");
                if (inputs != null && inputs.Count > 0)
                {
                    foreach (HtmlElement input in inputs)
                    {
                        String itemHtml = input.OuterHtml;
                        // An element whose markup holds both markers gets only the modify handler,
                        // because of the else-if. The handlers take EventArgs, which
                        // HtmlElementEventArgs derives from, so one method serves both a page
                        // element and a WinForms button.
                        if (itemHtml.Contains(ABOUT_RETURN_STR))
                        {
                            input.Click += new HtmlElementEventHandler(this.ModifyRecipe_Click);
                        }
                        else if (itemHtml.Contains(ABOUT_COMMIT_STR))
                        {
                            input.Click += new HtmlElementEventHandler(this.IgnoreRecipe_Click);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 重新整理返回的xml报文
        /// </summary>
        /// <param name="btn"></param>
        private void reOrganizeReturnXml(int btn)
        {
            // The status is written by replacing every empty CDATA btnStatus element with a
            // newline and a value: 1 for modify, 2 for ignore. If the text has no such element, it
            // is left as it is.
            if (btn == ABOUT_RETURN_NUM)
            {
                this.resultXml = this.resultXml.Replace("<btnStatus><![CDATA[]]></btnStatus>", "\n<btnStatus>1</btnStatus>");
            }
            else if (btn == ABOUT_COMMIT_NUM)
            {
                this.resultXml = this.resultXml.Replace("<btnStatus><![CDATA[]]></btnStatus>", "\n<btnStatus>2</btnStatus>");
            }
            
            bool severity8 = this.resultXml.IndexOf("<severity>8</severity>") > 0 ||
                   this.resultXml.IndexOf("<severity><![CDATA[8]]></severity>") > 0;
            // Only a modify on a severity 8 result adds the user-return info element. An ignore,
            // or a modify at a lower severity, stops after the status change.
            if (btn == ABOUT_RETURN_NUM && severity8)
            {
                //返回一个需要的xml报文，提示医生点了修改处方，停止在处方录入界面
                String userReturnMsg = "<info>\n<drug_no>dll</drug_no>\n<drug_Id>dll</drug_Id>\n<presNO>dll</presNO>\n<eventNo>dll</eventNo>\n<drugName>用户返回修改</drugName>\n<message>用户点击了修改处方</message>\n<advice>停止在处方录入界面。</advice>\n<source>用户操作</source>\n<severity>8</severity>\n<messageId>0</messageId>\n<type>用户操作</type>\n<analysisType></analysisType>\n<rt>0</rt>\n<analysisResultType></analysisResultType>\n<status />\n</info>";

                // The positions are all taken before anything is inserted. insertLocation ends
                // just after the last tag found among root, message and infos, checked in that
                // order. Example: for text starting "<root><message>" with no infos,
                // insertLocation becomes 6 and then 15. startStrBuilder then holds "<infos>" plus
                // the info, and endStrBuilder holds "</infos>".
                int location = this.resultXml.IndexOf("<root>");
                int locationMsg = this.resultXml.IndexOf("<message>");
                int locationInfos = this.resultXml.IndexOf("<infos>");

                StringBuilder startStrBuilder = new StringBuilder();
                StringBuilder endStrBuilder = new StringBuilder();
                int insertLocation = 0;

                String startStr = null;
                String endStr = null;
                if (location < 0)
                {
                    startStr = "<root>";
                    endStr = "</root>";
                    startStrBuilder.Append(startStr);
                    endStrBuilder.Insert(0, endStr);
                }
                else
                {
                    startStr = "<root>";
                    insertLocation = location + startStr.Length;
                }
                // Each missing level adds its open tag here and its close tag in front of the
                // others, so the closers come out innermost first.
                if (locationMsg < 0)
                {
                    startStr = "<message>";
                    endStr = "</message>";
                    startStrBuilder.Append(startStr);
                    endStrBuilder.Insert(0, endStr);
                }
                else
                {
                    startStr = "<message>";
                    insertLocation = locationMsg + startStr.Length;
                }

                if (locationInfos < 0)
                {
                    startStr = "<infos>";
                    endStr = "</infos>";
                    startStrBuilder.Append(startStr);
                    endStrBuilder.Insert(0, endStr);
                }
                else
                {
                    startStr = "<infos>";
                    insertLocation = locationInfos + startStr.Length;
                }                

                startStrBuilder.Append(userReturnMsg);

                // When none of the three tags exists, insertLocation stays 0. In that case
                // "<root><message><infos>" and the info go at the very front of the text.
                this.resultXml = this.resultXml.Insert(insertLocation, startStrBuilder.ToString());
                // The closing tags follow the added info, or end the document when they wrap it all.
                this.resultXml = this.resultXml.Insert(insertLocation == 0 ? this.resultXml.Length : insertLocation + startStrBuilder.Length, endStrBuilder.ToString());
            }
        }

        private void ResultInfoForm2_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The replacement matches only the empty CDATA element, so after a click has already
            // written 1 or 2 it changes nothing.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                this.resultXml = this.resultXml.Replace("<btnStatus><![CDATA[]]></btnStatus>", "\n<btnStatus>2</btnStatus>");
                this.DialogResult = DialogResult.Cancel;
            }
        }

        private void ResultInfoForm2_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// 修改处方
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ModifyRecipe_Click(object sender, EventArgs e)
        {
            // The XML is rewritten before DialogResult is set, so it is complete when the dialog
            // hands control back.
            this.reOrganizeReturnXml(ABOUT_RETURN_NUM);
            this.DialogResult = DialogResult.OK;  //把消息发给调用它的是form1 

        }

        /// <summary>
        /// 确认重复
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void IgnoreRecipe_Click(object sender, EventArgs e)
        {
            // Page inputs carrying about:commit also call this handler. Disabling IgnoreRecipe for
            // severity 8 does not affect those inputs.
            this.reOrganizeReturnXml(ABOUT_COMMIT_NUM);
            this.DialogResult = DialogResult.OK;  //把消息发给调用它的是form1 
        }

        /// <summary>
        /// components is never assigned in this form, so only the base class disposal does any
        /// work.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a 689 by 475 client area filled by one panel, with the browser across the top and
        /// the two buttons below it. The flag is used only to disable IgnoreRecipe. Script errors
        /// are suppressed on the browser, and the form's key, close and load events are wired here.
        /// </summary>
        private void InitializeComponent(bool severity8)
        {
            this.panel2 = new System.Windows.Forms.Panel();
            this.IgnoreRecipe = new System.Windows.Forms.Button();
            this.ModifyRecipe = new System.Windows.Forms.Button();
            this.webBrowser = new System.Windows.Forms.WebBrowser();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel2
            // 
            this.panel2.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.panel2.Controls.Add(this.IgnoreRecipe);
            this.panel2.Controls.Add(this.ModifyRecipe);
            this.panel2.Controls.Add(this.webBrowser);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Location = new System.Drawing.Point(0, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(689, 475);
            this.panel2.TabIndex = 2;
            // 
            // IgnoreRecipe
            // 
            this.IgnoreRecipe.Location = new System.Drawing.Point(404, 435);
            this.IgnoreRecipe.Name = "IgnoreRecipe";
            this.IgnoreRecipe.Size = new System.Drawing.Size(97, 33);
            this.IgnoreRecipe.TabIndex = 1;
            this.IgnoreRecipe.Text = "忽略处方";
            this.IgnoreRecipe.UseVisualStyleBackColor = true;
            this.IgnoreRecipe.Click += new System.EventHandler(this.IgnoreRecipe_Click);
            if (severity8)
            {
                this.IgnoreRecipe.Enabled = false;
            }
            // 
            // ModifyRecipe
            // 
            this.ModifyRecipe.Location = new System.Drawing.Point(202, 436);
            this.ModifyRecipe.Name = "ModifyRecipe";
            this.ModifyRecipe.Size = new System.Drawing.Size(105, 33);
            this.ModifyRecipe.TabIndex = 1;
            this.ModifyRecipe.Text = "修改处方";
            this.ModifyRecipe.UseVisualStyleBackColor = true;
            this.ModifyRecipe.Click += new System.EventHandler(this.ModifyRecipe_Click);
            // 
            // webBrowser
            // 
            this.webBrowser.Location = new System.Drawing.Point(0, 0);
            this.webBrowser.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowser.Name = "webBrowser";
            this.webBrowser.ScriptErrorsSuppressed = true;
            this.webBrowser.Size = new System.Drawing.Size(688, 441);
            this.webBrowser.TabIndex = 0;
            this.webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(this.webBrowser_DocumentCompleted);
            // 
            // ClientSize
            // 
            this.ClientSize = new System.Drawing.Size(689, 475);
            this.Controls.Add(this.panel2);
            this.KeyPreview = true;
            this.Name = "ResultInfoForm2";
            this.Text = "用药警示信息";
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ResultInfoForm2_KeyDown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ResultInfoForm2_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.ResultInfoForm2_FormClosed);
            this.Load += new System.EventHandler(this.ResultInfoForm2_Load);
            this.panel2.ResumeLayout(false);
            this.ResumeLayout(false);

        }

    }
}
