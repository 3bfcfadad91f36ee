/*
 * Shows drug-warning results from an XML reply in a dialog and rewrites that reply to record which
 * button the user pressed. The constructor parses the XML, fills an embedded HTML page with one
 * line per info entry and hands the page to the browser control. It computes severity8 before
 * building the controls, so InitializeComponent can disable the ignore button. Both button
 * handlers call reOrganizeReturnXml, which edits resultXmlStr as plain text, and then set
 * DialogResult to OK, leaving the edited reply in the public resultXmlStr.
 */
namespace lornetec.HisInfoPostNet2
{
    using System;
    using System.Windows.Forms;
    using System.Xml;
    using System.ComponentModel;
    using System.Net;
    using System.Text;

    public class MultipleForm : Form
    {
        /// <summary>
        /// Codes passed to reOrganizeReturnXml: ABOUT_RETURN_NUM comes from the modify button and
        /// ABOUT_COMMIT_NUM from the ignore button. Only the first one changes the reply in this
        /// class.
        /// </summary>
        private const int ABOUT_RETURN_NUM = 1;
        private const int ABOUT_COMMIT_NUM = 2;

        /// <summary>
        /// Markers searched for in the OuterHtml of page input elements, so that an input carrying
        /// one of them gets the same handler as the matching form button.
        /// </summary>
        private const string ABOUT_RETURN_STR = "about:return";
        private const string ABOUT_COMMIT_STR = "about:commit";

        private WebBrowser webBrowser1;
        public Button IgnoreRecipe;
        private Button ModifyRecipe;
        /// <summary>
        /// Starts as the constructor's xmlStr and is edited in place as text, first by the
        /// constructor when severity8 holds and then by reOrganizeReturnXml on a click.
        /// </summary>
        public string resultXmlStr = "";
        /// <summary>
        /// True when the reply contains a severity element with the text 8, written plainly or as
        /// CDATA. It disables the ignore button and stops reOrganizeReturnXml from adding its extra
        /// entry.
        /// </summary>
        public Boolean severity8 = false;
        private IContainer components = null;

        /// <summary>
        /// Builds the controls with severity8 false, so the ignore button stays enabled and no page
        /// is loaded.
        /// </summary>
        public MultipleForm()
        {
            this.InitializeComponent(this.severity8);
        }

        public MultipleForm(string hlyyserveradd, string hospitalCode, string name, string patientNo, string eventNo, string xmlStr)
        {
            this.resultXmlStr = xmlStr;
            // This is a plain text search, so whitespace or attributes inside the tag keep it from
            // matching.
            this.severity8 = resultXmlStr.IndexOf("<severity>8</severity>") > 0 || resultXmlStr.IndexOf("<severity><![CDATA[8]]></severity>") > 0;
            if (this.severity8) {
                // Every btnStatus element holding 2 becomes 1, with a newline before it. The
                // XmlDocument below is loaded from the unchanged xmlStr, so this edit does not
                // affect the displayed lines.
                this.resultXmlStr = this.resultXmlStr.Replace("<btnStatus>2</btnStatus>", "\n<btnStatus>1</btnStatus>");
            }
            this.InitializeComponent(this.severity8);
            string htmlContent = this.initHtml();
            // Each value is HTML-encoded before substitution, so markup in a name shows as text.
            // Replace hits every occurrence, and [patientid] appears twice in the template (title
            // and span).
            htmlContent = htmlContent.Replace("[patientid]", WebUtility.HtmlEncode(patientNo));
            htmlContent = htmlContent.Replace("[name]", WebUtility.HtmlEncode(name));
            htmlContent = htmlContent.Replace("[eventNo]", WebUtility.HtmlEncode(eventNo));
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the reply are not
            // fetched.
            doc.XmlResolver = null;
            doc.LoadXml(xmlStr);
            XmlElement root = doc.DocumentElement;

            // The absolute paths first expect the entries under root/result and otherwise directly
            // under root. If neither path matches, messages stays empty and the page shows only
            // the patient header.
            XmlNodeList infos = root.SelectNodes("/root/result/message/infos/info");
            if (infos.Count == 0) {
              infos = root.SelectNodes("/root/message/infos/info");
            }
            string messages = "";
            int no = 1;
            foreach (XmlNode info in infos)
            {
                XmlNodeList nodes = info.ChildNodes;
                // Per-entry template: brace placeholders are filled from the entry's child
                // elements, bracket placeholders from the link parameters. A placeholder with no
                // matching child stays in the output as literal text.
                String infoTemp = "<span style='line-height:22px;'> {no}：&nbsp;&nbsp;{drugName}&nbsp;({severity})&nbsp;,&nbsp;<font color='{messagecolor}'> <span style=\"cursor: pointer;font-size:14px;text-decoration:underline;\" onclick=\"openSmsWindow('[hlyyserveradd]/zlcx/data_detail.action?hospitalCode=[hospitalCode]&webHisId=[productid]')\"> {error_info}&nbsp;\t {advice}</span></font>\t</span><br/>";
                infoTemp = infoTemp.Replace("[hlyyserveradd]", hlyyserveradd);
                // The hospital code and drug id sit inside a URL, inside a single-quoted script
                // string, inside an HTML attribute, so they go through EncodeQueryValue. The
                // server address is inserted as given.
                infoTemp = infoTemp.Replace("[hospitalCode]", EncodeQueryValue(hospitalCode));
                foreach (XmlNode node in nodes)
                {
                    // The first child replaces {no} and later passes find nothing left to replace.
                    // An info with no child elements keeps {no} as text.
                    infoTemp = infoTemp.Replace("{no}", no.ToString());
                    String var = node.InnerText;
                    // text is HTML-encoded for display, while the raw var is kept for the drug id,
                    // which is URL-encoded instead.
                    String text = WebUtility.HtmlEncode(var);
                    // drug_name, advice and severity are matched case-sensitively; error_info,
                    // message and drug_id are matched after ToLower.
                    if ("drug_name".Equals(node.Name))
                    {
                        infoTemp = infoTemp.Replace("{drugName}", text);
                    }
                    else if ("error_info".Equals(node.Name.ToLower()))
                    {
                        infoTemp = infoTemp.Replace("{error_info}", text);
                    }else if("message".Equals(node.Name.ToLower())){
                        // message fills the same slot as error_info. Whichever child comes first
                        // wins, because the placeholder is gone after the first Replace.
                        infoTemp = infoTemp.Replace("{error_info}", text);
                    }
                    else if ("advice".Equals(node.Name))
                    {
                        infoTemp = infoTemp.Replace("{advice}", text);
                    }
                    else if ("drug_id".Equals(node.Name.ToLower()))
                    {
                        infoTemp = infoTemp.Replace("[productid]", EncodeQueryValue(var));
                    }
                    else if ("severity".Equals(node.Name))
                    {
                        infoTemp = infoTemp.Replace("{severity}", text);
                        /*
                          * # 1:用药缺失
                            # 2:严重警示
                            # 3:明显警示
                            # 4:潜在警示
                            # 5:pivas审方-用药缺失
                            # 6:pivas审方-严重警示
                            # 7:pivas审方-明显警示
                          * */
                        if ("4".Equals(var))
                        {
                            //潜在警示
                            infoTemp = infoTemp.Replace("{messagecolor}", "BLUE");
                        }
                        // The colour depends on the severity text: 4 gives blue, 5 to 7 pink, and
                        // 8 red. Any other value, for example 2, leaves the literal {messagecolor}
                        // in the font attribute.
                        if ("5".Equals(var))
                        {
                            //pivas审方-用药缺失
                            infoTemp = infoTemp.Replace("{messagecolor}", "#FF359A");
                        }
                        else if ("6".Equals(var))
                        {
                            //pivas审方-严重警示
                            infoTemp = infoTemp.Replace("{messagecolor}", "#FF359A");
                        }
                        else if ("7".Equals(var))
                        {
                            //pivas审方-明显警示
                            infoTemp = infoTemp.Replace("{messagecolor}", "#FF359A");//pink
                        }
                        if ("8".Equals(var))
                        {
                            infoTemp = infoTemp.Replace("{messagecolor}", "red");
                        }
                    }

                }
                // Entries are numbered from 1 in document order.
                no++;
                messages += infoTemp;
            }
            htmlContent = htmlContent.Replace("[messages]", messages);
            // Assigning DocumentText loads the page asynchronously; the page's own script then
            // runs in the control.
            this.webBrowser1.DocumentText = htmlContent;
        }

        /// <summary>
        /// Percent-escapes the value with EscapeDataString, turns any apostrophe still present into
        /// %27 so it cannot end the single-quoted script string, then HTML-encodes the result for
        /// the attribute. For example, "a b" becomes "a%20b". A null input is returned as null, and
        /// Replace with null removes the placeholder.
        /// </summary>
        private static string EncodeQueryValue(string value)
        {
            if (value == null)
            {
                return value;
            }
            return WebUtility.HtmlEncode(Uri.EscapeDataString(value).Replace("'", "%27"));
        }

        private void ModifyRecipe_Click(object sender, EventArgs e)
        {
            this.reOrganizeReturnXml(MultipleForm.ABOUT_RETURN_NUM);
            // Both buttons report OK; the caller can only tell them apart through the changes made
            // to resultXmlStr.
            this.DialogResult = DialogResult.OK;
        }

        private void IgnoreRecipe_Click(object sender, EventArgs e)
        {
            this.reOrganizeReturnXml(MultipleForm.ABOUT_COMMIT_NUM);
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Attaches the modify or ignore handler to each page input whose markup contains one of
        /// the marker strings. A page with no inputs leaves everything unchanged.
        /// </summary>
        void webBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            WebBrowser wb = (WebBrowser)sender;

            HtmlDocument document = wb.Document;
            if (document != null)
            {
                HtmlElementCollection inputs = document.GetElementsByTagName("input");
                if (inputs != null && inputs.Count > 0)
                {
                    foreach (HtmlElement input in inputs)
                    {
                        string outHtml = input.OuterHtml;
                        if (outHtml.Contains(ABOUT_RETURN_STR))
                        {
                            input.Click += new HtmlElementEventHandler(ModifyRecipe_Click);
                        }
                        else if (outHtml.Contains(ABOUT_COMMIT_STR))
                        {
                            input.Click += new HtmlElementEventHandler(IgnoreRecipe_Click);
                        }
                    }
                }
            }

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The severity8 argument only decides whether the ignore button starts disabled. The
        /// browser fills the whole client area, and the buttons are placed at fixed positions
        /// inside it.
        /// </summary>
        private void InitializeComponent(Boolean severity8)
        {
            ComponentResourceManager manager = new ComponentResourceManager(typeof(MultipleForm));
            this.webBrowser1 = new WebBrowser();
            this.IgnoreRecipe = new Button();
            this.ModifyRecipe = new Button();
            base.SuspendLayout();
            this.webBrowser1.Dock = DockStyle.Fill;
            this.webBrowser1.Location = new System.Drawing.Point(0, 0);
            this.webBrowser1.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.Size = new System.Drawing.Size(811, 472);
            this.webBrowser1.TabIndex = 0;

            this.IgnoreRecipe.BackgroundImageLayout = ImageLayout.Zoom;
            this.IgnoreRecipe.Cursor = Cursors.Default;
            this.IgnoreRecipe.Location = new System.Drawing.Point(489, 427);
            this.IgnoreRecipe.Name = "IgnoreRecipe";
            this.IgnoreRecipe.Size = new System.Drawing.Size(97, 33);
            this.IgnoreRecipe.TabIndex = 2;
            this.IgnoreRecipe.Text = "忽略处方";
            this.IgnoreRecipe.UseVisualStyleBackColor = true;
            this.IgnoreRecipe.Click += new EventHandler(this.IgnoreRecipe_Click);
            
            if (severity8) {
              this.IgnoreRecipe.Enabled = false;
            }
            this.ModifyRecipe.Location = new System.Drawing.Point(287, 427);
            this.ModifyRecipe.Name = "ModifyRecipe";
            this.ModifyRecipe.Size = new System.Drawing.Size(105, 33);
            this.ModifyRecipe.TabIndex = 3;
            this.ModifyRecipe.Text = "修改处方";
            this.ModifyRecipe.UseVisualStyleBackColor = true;
            this.ModifyRecipe.Click += new EventHandler(this.ModifyRecipe_Click);


            base.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new System.Drawing.Size(811, 472);
            base.Controls.Add(this.IgnoreRecipe);
            base.Controls.Add(this.ModifyRecipe);
            base.Controls.Add(this.webBrowser1);
            base.Icon = (System.Drawing.Icon)manager.GetObject("$this.Icon");
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "MultipleForm";
            this.Text = "用药警示信息";
            base.ResumeLayout(false);
        }
        /// <summary>
        /// Points every link and form at the same browser window, so navigation stays inside the
        /// control.
        /// </summary>
        private void webBrowser1_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            foreach (HtmlElement anchor in webBrowser1.Document.Links)
            {
                anchor.SetAttribute("target", "_self");
            }
            // 设置浏览器中所有表单的target属性
            foreach (HtmlElement form in webBrowser1.Document.Forms)
            {
                form.SetAttribute("target", "_self");
            }

        }

        /// <summary>
        /// Cancels every new window the page asks for, after starting a process with a fixed
        /// address string.
        /// </summary>
        private void webBrowser1_NewWindow(object sender, CancelEventArgs e)
        {
            WebBrowser wb = (WebBrowser)sender;
            string url = wb.Url.ToString();
            System.Diagnostics.Process.Start("www.baidu.com");
            e.Cancel = true;
        }

        public static string FindHref(HtmlDocument document)
        {
            string str = null;
            HtmlElement activeElement = document.ActiveElement;
            if (activeElement.TagName.IndexOf("DIV", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                if (!string.IsNullOrEmpty(activeElement.Id))
                {
                    HtmlWindow window = document.Window.Frames[activeElement.Id];
                    str = MultipleForm.FindHref(window.Document);
                }
            }
            else
            {
                str = activeElement.GetAttribute("href");
                if (string.IsNullOrEmpty(str) || (str.IndexOf("http://", StringComparison.CurrentCultureIgnoreCase) < 0))
                {
                    str = null;
                }
            }
            return str;
        }


        /// <summary>
        /// 初始化html页面
        /// </summary>
        /// <returns></returns>
        private string initHtml()
        {
            // Page template whose placeholders [patientid], [name], [eventNo] and [messages] are
            // filled by the constructor. Its openSmsWindow function opens the detail links from
            // each entry as a modal dialog sized to the screen.
            String html = @"<!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Transitional//EN"" ""http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd"">
            <html xmlns=""http://www.w3.org/1999/xhtml"">
            <head>
	            <meta http-equiv=""Content-Type"" content=""text/html; charset=utf-8""/>
	            <meta http-equiv=""Access-Control-Allow-Origin"" content=""*"" />
	            <title>处方干预</title>
	            <style type=""text/css"">
		            .msg_content{
			            margin: 0;
			            padding: 0;
			            min-width: 600px;
			            color: #333;
			            position: relative;
			            font-family: arial;
			            overflow-y:auto;
			            height: 100%;
			            weight: 100%;
		            }
		            .msg_title{
			            margin: 5px 0 0 0px;
			            display: block;
			            clear: both;
		            }
		            .msg_title .view_recipe{
			            float: right;
			            width: 100px;
			            font-size: 16px;
		            }
		            .msg_content a{ text-decoration:underline; outline:none;}
		            .msg_infos_content {
			            font-size: 16px;
		            }
		            .title_span{
			            margin: 0 0 0 10px;
			            font-weight: blod;
		            }
		            #bottomToolbar{
			            width: 98%; 
			            height: 40px; 
			            line-height: 20px;
			            border-top: 1px solid #409F89;
			            position: absolute; 
			            display: block;
			            bottom: 0px;
		            }
		            #bottomToolbar input{height: 24px;}
	            </style>
	
	            <script type=""text/javascript"">
		            var fulls = ""minimize=yes;maximize=yes;center=yes;"";	//定义弹出窗口的参数
		            if (window.screen) {
			            var ah = screen.availHeight - 30;
			            var aw = screen.availWidth - 10;
			            fulls += ""dialogHeight="" + ah+ ""px;"";
			            fulls += ""dialogWidth="" + aw+ ""px;"";

		            } else {
			            fulls += "",resizable""; // 对于不支持screen属性的浏览器，可以手工进行最大化。 manually
		            }
		
                    document.onreadystatechange = subSomething;//当页面加载状态改变的时候执行这个方法. 
		            function subSomething(){
			            if(""complete"" == document.readyState){//当页面加载状态 
				            //判断body高度与infoResult节点高度，若infoResult大，则有垂直滚动条，设置bottomToolbar样式为相对
				            if (document.documentElement.clientHeight < document.getElementById(""infoResult"").offsetHeight) 
				            {
					            var toolbar = document.getElementById(""bottomToolbar"");
					            if(toolbar){
						             toolbar.style.position = ""Relative"";
					            }
				            }
			            } 
		            }
		
		            function openSmsWindow(url){
			            //url = encodeURI(url);
			            window.showModalDialog(url, ""资料查看"", fulls);
		            }
		
	            </script>
	
	            </head>
	            <body style=""height:400px;margin:0;padding:0;"">
		            <div id=""content"" class=""msg_content"">
			            <div class=""msg_title"">
				            <div>
					            <span style=""font-weight: blod;"">&nbsp;&nbsp;患者号：</span><span title=""[patientid]"">[patientid]</span>
					            <span style=""font-weight: blod;"">&nbsp;&nbsp;姓名：</span><span title=""[name]"">[name]</span>
					            <span class=""title_span"">就诊号：</span><span title=""[eventNo]"">[eventNo]</span>
				            </div>
			            </div>
			            <div style=""border-top: #888 1px solid;margin: 5px 0 5px 0;""></div>
			            <div id=""infoResult"" class=""msg_infos_content"">
				            [messages]
			            </div>
			
		            </div>
	            </body>
            </html>";

            return html;
        }

        /// <summary>
        /// 重新生成返回的报文，如果是修改
        /// </summary>
        /// <param name="btn">1为修改 2为忽略</param>
        private void reOrganizeReturnXml(int btn)
        {
            // Modifying always turns btnStatus 2 into 1, even with severity8. Ignoring leaves the
            // reply untouched.
            if (btn == ABOUT_RETURN_NUM)
            {
                this.resultXmlStr = this.resultXmlStr.Replace("<btnStatus>2</btnStatus>", "\n<btnStatus>1</btnStatus>");
            }
            if (btn == ABOUT_RETURN_NUM && !this.severity8) {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(this.resultXmlStr);
                XmlElement root = doc.DocumentElement;
                // The source text decides which of the two entry layouts below is used: the one
                // with order fields when it contains 住院, otherwise the one with recipe fields.
                XmlNode source = root.SelectSingleNode("//root//base//source");
                // These are positions of the first occurrences. A later found tag overrides
                // startPos, so the entry goes right after the innermost wrapper found. Example:
                // "<root><message><infos>…" gives pos3 = 15 and startPos = 22, just after <infos>.
                // In "<root><message></message></root>", startPos = 15 and the text inserted is
                // "<infos>", then the entry, then "</infos>".
                int pos1 = this.resultXmlStr.IndexOf("<root>");
                int pos2 = this.resultXmlStr.IndexOf("<message>");
                int pos3 = this.resultXmlStr.IndexOf("<infos>");
                StringBuilder rootBuilder = new StringBuilder();
                StringBuilder rootEndBuilder = new StringBuilder();
                int startPos = 0;
                String temp = null;
                String temp1 = null;
                // Any missing wrapper tag is opened before the entry and closed after it, innermost
                // first; when none exists they wrap the whole string.
                if (pos1 < 0)
                {
                    temp = "<root>";
                    temp1 = "</root>";
                    rootBuilder.Append(temp);
                    rootEndBuilder.Insert(0, temp1);
                }
                else
                {
                    temp = "<root>";
                    startPos = pos1 + temp.Length;
                }
                if (pos2 < 0)
                {
                    temp = "<message>";
                    temp1 = "</message>";
                    rootBuilder.Append(temp);
                    rootEndBuilder.Insert(0, temp1);
                }
                else
                {
                    temp = "<message>";
                    startPos = pos2 + temp.Length;
                }
                if (pos3 < 0)
                {
                    temp = "<infos>";
                    temp1 = "</infos>";
                    rootBuilder.Append(temp);
                    rootEndBuilder.Insert(0, temp1);
                }
                else
                {
                    temp = "<infos>";
                    startPos = pos3 + temp.Length;
                }
                if (source != null && !"".Equals(source.InnerText) && source.InnerText.IndexOf("住院") >= 0)
                {
                    rootBuilder.Append("<info><info_id>dll</info_id><order_id>dll</order_id><order_item_id></order_item_id><drug_id>dll</drug_id><drug_name>用户返回修改</drug_name><order_type></order_type><pivas_flag></pivas_flag><error_info>用户点击了修改处方</error_info><advice>停止在处方录入界面。</advice><source>用户操作</source><source_id>0</source_id><rt>0</rt><severity>8</severity><message_id>0</message_id><type>用户操作</type><analysis_type></analysis_type><analysis_result_type></analysis_result_type></info>");
                }
                else
                {
                    rootBuilder.Append("<info><info_id>dll</info_id><recipe_item_id></recipe_item_id><group_no></group_no><drug_id>dll</drug_id><drug_name>用户返回修改</drug_name><error_info>用户点击了修改处方</error_info><advice>停止在处方录入界面。</advice><source>用户操作</source><rt>0</rt><source_id/><severity>8</severity><message_id>0</message_id><type>用户操作</type><analysis_type></analysis_type><analysis_result_type></analysis_result_type></info>");
                }
                this.resultXmlStr = this.resultXmlStr.Insert(startPos, rootBuilder.ToString());
                // When startPos is 0 (no wrapper found), the closing tags go at the very end of
                // the string. Otherwise they go directly after the inserted text.
                this.resultXmlStr = this.resultXmlStr.Insert(startPos == 0 ? this.resultXmlStr.Length : startPos + rootBuilder.Length, rootEndBuilder.ToString());
            }
        }
    }
}
