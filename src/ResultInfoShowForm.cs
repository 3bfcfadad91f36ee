/*
 * Shows a medication warning page in an embedded browser with modify and ignore buttons, and
 * rewrites the XML text it was given to record the user's choice. The constructor disables the
 * ignore button for severity 8, and setUrl loads the page. Once the page is loaded, its
 * about:return and about:commit inputs are hooked to the two button handlers. reOrganizeReturnXml
 * changes a btnStatus value of 2. For a modify on a result that is not severity 8, it also parses
 * the XML to choose which of two info element shapes to insert. The close handler writes status 2
 * and sets Cancel when the user closes the window.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace lornetec.HisInfoPostNet2
{
    public class ResultInfoShowForm : System.Windows.Forms.Form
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

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private int btnClickNum = 0;

        public ResultInfoShowForm(string _resultXml)
        {
            // The flag is computed from the argument, in the plain or CDATA form, before resultXml
            // is set, since InitializeComponent needs it to disable IgnoreRecipe.
            bool severity8 = _resultXml.IndexOf("<severity>8</severity>") > 0 ||
                        _resultXml.IndexOf("<severity><![CDATA[8]]></severity>") > 0;
            this.InitializeComponent(severity8);

            // resultXml is rewritten by the click and close handlers and read back by the caller.
            this.resultXml = _resultXml;
        }

        /// <summary>
        /// 加载页面
        /// </summary>
        /// <param name="url">页面地址</param>
        public void setUrl(string url)
        {
            // Navigate returns before the page is loaded, so the inputs are hooked later, in
            // webBrowser_DocumentCompleted.
            this.webBrowser.Navigate(url);
        }

        private void ResultInfoShowForm_Load(object sender, EventArgs e)
        {
        }

        private void ResultInfoShowForm_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        /// <summary>
        /// 修改处方
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ModifyRecipe_Click(object sender, EventArgs e)
        {
            // The XML is rewritten before DialogResult is set, so the caller sees the finished
            // text.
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
            // Page inputs carrying about:commit land here too, whether or not IgnoreRecipe is
            // disabled.
            this.reOrganizeReturnXml(ABOUT_COMMIT_NUM);
            this.DialogResult = DialogResult.OK;  //把消息发给调用它的是form1 
        }

        /// <summary>
        /// Gives the loaded page the two form actions. Each input's whole outer HTML is searched
        /// for a marker, and an element holding both markers gets only the modify handler.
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
                        // HtmlElementEventArgs derives from EventArgs, so the same click methods
                        // serve both the page elements and the buttons.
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
            // Severity is judged on the current text, in the same two forms the constructor
            // checks.
            bool severity8 = this.resultXml.IndexOf("<severity>8</severity>") > 0 ||
                         this.resultXml.IndexOf("<severity><![CDATA[8]]></severity>") > 0;

            // With severity 8, every click, even an ignore, turns a btnStatus of 2 into 1.
            // Example: btn 2 on a severity 8 result takes this branch and writes 1. A plain ignore
            // replaces 2 with 2 and only adds the leading newline.
            if (btn == ABOUT_RETURN_NUM || severity8)
            {
                this.resultXml = this.resultXml.Replace("<btnStatus>2</btnStatus>", "\n<btnStatus>1</btnStatus>");
            }
            else if (btn == ABOUT_COMMIT_NUM)
            {
                this.resultXml = this.resultXml.Replace("<btnStatus>2</btnStatus>", "\n<btnStatus>2</btnStatus>");
            }

            //重新组织xml返回节点
            if (btn == ABOUT_RETURN_NUM && !severity8)
            {
                // The text is parsed only in this branch, so only a modify below severity 8 needs
                // well-formed XML. If the text is not well formed, LoadXml throws XmlException out
                // of the click handler. With XmlResolver set to null, no external resources are
                // resolved during the parse.
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(this.resultXml);
                System.Xml.XmlElement newRoot = xmlDoc.DocumentElement;
                // The path finds a source element at any depth under base under root. A missing
                // node or empty text leads to the second info shape below.
                System.Xml.XmlNode sourceNode = newRoot.SelectSingleNode("//root//base//source");

                //返回一个需要的xml报文，提示医生点了修改处方，停止在处方录入界面

                int location = this.resultXml.IndexOf("<root>");
                // As in ResultInfoForm2, the insertion point is after the innermost existing tag
                // of root, message and infos; missing levels are opened before the info and closed
                // after it, innermost first, or around the whole text when none exists.
                int locationMsg = this.resultXml.IndexOf("<message>");
                int locationInfos = this.resultXml.IndexOf("<infos>");

                StringBuilder startStrBuilder = new StringBuilder();
                StringBuilder endStrBuilder = new StringBuilder();
                // Example: text with none of the three tags leaves insertLocation at 0. Then
                // "<root><message><infos>" plus the info is inserted at index 0, and
                // "</infos></message></root>" is appended at the end.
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

                // A source text containing 住院 selects the info with order ids and pivas_flag.
                // Anything else selects the one with recipe_item_id and group_no. Both carry
                // severity 8 and the same advice.
                if (sourceNode != null && !"".Equals(sourceNode.InnerText) && sourceNode.InnerText.IndexOf("住院") >= 0)
                {
                    startStrBuilder.Append("<info><info_id>dll</info_id><order_id>dll</order_id><order_item_id></order_item_id><drug_id>dll</drug_id><drug_name>用户返回修改</drug_name><order_type></order_type><pivas_flag></pivas_flag><error_info>用户点击了修改处方</error_info><advice>停止在处方录入界面。</advice><source>用户操作</source><source_id>0</source_id><rt>0</rt><severity>8</severity><message_id>0</message_id><type>用户操作</type><analysis_type></analysis_type><analysis_result_type></analysis_result_type></info>");
                }
                else
                {
                    startStrBuilder.Append("<info><info_id>dll</info_id><recipe_item_id></recipe_item_id><group_no></group_no><drug_id>dll</drug_id><drug_name>用户返回修改</drug_name><error_info>用户点击了修改处方</error_info><advice>停止在处方录入界面。</advice><source>用户操作</source><rt>0</rt><source_id/><severity>8</severity><message_id>0</message_id><type>用户操作</type><analysis_type></analysis_type><analysis_result_type></analysis_result_type></info>");
                }
                this.resultXml = this.resultXml.Insert(insertLocation, startStrBuilder.ToString());
                this.resultXml = this.resultXml.Insert(insertLocation == 0 ? this.resultXml.Length : insertLocation + startStrBuilder.Length, endStrBuilder.ToString());
            }
        }

        private void ResultInfoShowForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // This handler matches the empty CDATA btnStatus, not the value 2 that
            // reOrganizeReturnXml looks for, so only text still carrying that empty element
            // changes.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                this.resultXml = this.resultXml.Replace("<btnStatus><![CDATA[]]></btnStatus>", "\n<btnStatus>2</btnStatus>");
                this.DialogResult = DialogResult.Cancel;
            }
        }

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components is never assigned in this form, so only the base class disposal does any
            // work.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Uses the same layout as ResultInfoForm2, and the flag likewise disables IgnoreRecipe.
        /// The browser here also has drag-and-drop, its context menu and its shortcut keys turned
        /// off.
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
            this.IgnoreRecipe.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.IgnoreRecipe.Cursor = System.Windows.Forms.Cursors.Default;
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
            this.webBrowser.AllowWebBrowserDrop = false;
            this.webBrowser.CausesValidation = false;
            this.webBrowser.IsWebBrowserContextMenuEnabled = false;
            this.webBrowser.Location = new System.Drawing.Point(0, 0);
            this.webBrowser.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowser.Name = "webBrowser";
            this.webBrowser.ScriptErrorsSuppressed = true;
            this.webBrowser.Size = new System.Drawing.Size(688, 441);
            this.webBrowser.TabIndex = 0;
            this.webBrowser.WebBrowserShortcutsEnabled = false;
            this.webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted);
            // 
            // ResultInfoShowForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlDark;
            this.ClientSize = new System.Drawing.Size(689, 475);
            this.Controls.Add(this.panel2);
            this.KeyPreview = true;
            this.Name = "ResultInfoShowForm";
            this.Text = "用药警示信息";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ResultInfoShowForm_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.ResultInfoShowForm_FormClosed);
            this.Load += new System.EventHandler(this.ResultInfoShowForm_Load);
            this.panel2.ResumeLayout(false);
            this.ResumeLayout(false);


        }
    }
}
