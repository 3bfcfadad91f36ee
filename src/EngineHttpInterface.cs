/*
 * Sends prescription XML to a remote checking engine as an HTTP form POST and, unless told to stay
 * silent, reads the engine's XML answer. When that answer reports a message with a severity, the
 * code builds a results-page URL from fields of the request XML, shows a modal dialog, and returns
 * the XML the dialog leaves behind in place of the engine's answer. All postXml and
 * postMultipleXml overloads go through PostRequest, which also copies the response's JSESSIONID
 * into the WinINet cookie store. Each step is appended to a log file beside the executable. The
 * class also opens drug instruction pages in InstructionForm. Timeout and window settings are
 * per-instance fields, and the timeOut overloads overwrite the timeout field, so the new value
 * stays for later calls.
 */
namespace lornetec.HisInfoPostNet2
{
using System;
using System.Text;
using System.Xml;
using System.Net;
using System.IO;
using System.Runtime.InteropServices;
using System.Web;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Threading;
    /// <summary>
    /// 与合理用药云平台的http接口
    /// </summary>
    public class EngineHttpInterface
    {
	    /// <summary>
	    /// Stores a cookie for a URL in the process's WinINet cookie store, where WinINet-based
	    /// browsing such as a WebBrowser control can read it. The PostRequest overloads call it
	    /// after each response and ignore its bool result.
	    /// </summary>
	    [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "InternetSetCookie")]
	    public static extern bool InternetSetCookie(string lpszUrlName, string lbszCookieName, string lpszCookieData);
	
        /// <summary>
        /// Native import that takes a result string, an address and a charset and returns a string.
        /// </summary>
        [DllImport("hisinfoshowwindow.dll", EntryPoint = "showwindow", SetLastError = true)]
        public static extern String showwindow(String ret, String hlyyaddr, String charset);

        /// <summary>
        /// Static, so one counter is shared by every instance. The postXml and postMultipleXml
        /// calls increment it, and it is written only to the log, never to the request.
        /// </summary>
        public static long seqNum = 0;
        /// <summary>
        /// Sent as the dllVersion query parameter on every engine request URL.
        /// </summary>
        private static String dllVersion = "4.1.1";
        /// <summary>
        /// Each dialog is built from its call's answer and dropped once that call has read it back,
        /// so the next call builds its own.
        /// </summary>
        ResultInfoForm form = null;
        ResultInfoForm2 form2 = null;
        /// <summary>
        /// Dialog of the postXml overload that takes hlyyAddr. It is built with that call's answer.
        /// </summary>
        ResultInfoShowForm showForm = null;
        /// <summary>
        /// Dialog of postMultipleXml. It is built with the patient fields and the answer of that
        /// call.
        /// </summary>
        MultipleForm multipleForm = null;

        private const int ABOUT_RETURN_NUM = 1;
        private const int ABOUT_COMMIT_NUM = 2;

        /// <summary>
        /// Milliseconds, used for both HttpWebRequest.Timeout and ReadWriteTimeout. It defaults to
        /// 6000 and is replaced by every timeOut overload.
        /// </summary>
        private int httpConnectTimeOutMills = 6000;

        public int HttpConnectTimeOutMills
        {
            get { return httpConnectTimeOutMills; }
            set { httpConnectTimeOutMills = value; }
        }
        private int instructionWindowHeight = 450;
        /// <summary>
        /// Applied as InstructionForm.Width by both instruction openers.
        /// </summary>
        private int instructionWindowWeight = 610;


        /// <summary>
        /// True opens instruction windows with ShowDialog, so the opener waits until the window
        /// closes. False uses Show and returns at once.
        /// </summary>
        private bool instructionWindowByDialog = false;

        public int InstructionWindowHeight
        {
            get
            {
                return this.instructionWindowHeight;
            }

            set
            {
                instructionWindowHeight = value;
            }
        }

        public int InstructionWindowWeight
        {
            get
            {
                return this.instructionWindowWeight;
            }

            set
            {
                instructionWindowWeight = value;
            }
        }

        public bool InstructionWindowByDialog
        {
            get
            {
                return this.instructionWindowByDialog;
            }

            set
            {
                instructionWindowByDialog = value;
            }
        }
        /// <summary>
        /// Extracts the JSESSIONID value from a Set-Cookie header. It starts at the last
        /// "JSESSIONID", then the lazy regex takes the shortest "=…;" run and strips the = and ;.
        /// Example: "a=1; JSESSIONID=ABC; Path=/" gives "=ABC;" and then "ABC". A null header, no
        /// JSESSIONID, or a value with no following ";" gives "".
        /// </summary>
        private string GetCookieValue(string cookie) {
            if (null == cookie) return "";
            int index = cookie.LastIndexOf("JSESSIONID");
            if (index < 0) return "";
            int length = cookie.Length;
            string cookieStr = cookie.Substring(index, length - index);
            Regex reg = new Regex("(=.*?;)");
            Match m = reg.Match(cookieStr);
            string value = m.Groups[0].Value;
            if (value.Length < 2) return "";
            return value.Substring(1,value.Length-2);
        }

        /*
        * 功能：实现POST提交请求
        * 参数：
        *  url:提交地址
        *  paramName:参数名称数组
        *  paramValue:参数值数组
        *  charset:发送参数数据的字符集
        */
        private String PostRequest(String url, String[] paramName, String[] paramValue, String charset)
        {
            String sendLog = "进入PostRequest方法：";
            StringBuilder sb = new StringBuilder();
            // Index 0 is skipped, so with the callers' two-element arrays only the xml pair goes
            // into the body, as "&xml=…". The charset travels in the query string the callers
            // build. Each value is URL-encoded in the request charset.
            for (int i = 1; i < paramName.Length; i++)
            {
                sb.Append("&" + paramName[i] + "=" + HttpUtility.UrlEncode(paramValue[i],
                    System.Text.Encoding.GetEncoding(charset)));
            }
            byte[] data = null;
            sendLog += sb.ToString();
            try
            {
                // An unknown charset name fails here, before any connection is opened, and only
                // the inner exception's Source is kept in the message.
                data = System.Text.Encoding.GetEncoding(charset)
                    .GetBytes(sb.ToString());
            }
            catch (Exception e)
            {
                throw new Exception("无效的字符集：" + charset + "," + e.Source);
            }
            
            HttpWebRequest request = null;
            StreamReader sr = null;
            Stream stream = null;
            HttpWebResponse response = null;
            //返回值初始化
            String result = null;
            try
            {
                //参数设置
                request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // ContentLength has to equal the byte count and be set before GetRequestStream is
                // called.
                request.ContentLength = data.Length;
                // Timeout bounds GetRequestStream and GetResponse. ReadWriteTimeout bounds the
                // individual stream writes and reads.
                request.Timeout = HttpConnectTimeOutMills;
                request.ReadWriteTimeout = httpConnectTimeOutMills;
                request.UserAgent = "EngineInterfaceDotNet1.0";
                //提交请求内容
                stream = request.GetRequestStream();
                stream.Write(data, 0, data.Length);
                // Closing and nulling each stream and the response once it is finished means the
                // finally block only closes what an exception left open.
                stream.Close();
                stream = null;
                //获取返回内容
                response = (HttpWebResponse)request.GetResponse();

                String sessionId = GetCookieValue(response.Headers.Get("Set-Cookie"));
                InternetSetCookie("http://" + response.ResponseUri.Authority, "JSESSIONID", sessionId);

                // Decoded with the charset the request named, as the engine answers in it.
                sr = new StreamReader(response.GetResponseStream(), System.Text.Encoding.GetEncoding(charset));
                result = sr.ReadToEnd();

                sr.Close();
                sr = null;
                response.Close();
                response = null;
                return result;
            }
            catch(Exception e)
            {
                throw e;
            }
            finally
            {
                // Runs on both the return path and the throw path, and closes only objects that
                // were not already closed and nulled above.
                if (stream != null)
                {
                    stream.Close();
                }
                if (sr != null)
                {
                    sr.Close();
                }
                if (response != null)
                {
                    response.Close();
                }
            }
        }
        /*
        * 功能：实现POST提交请求
        * 参数：
        *  url:提交地址
        *  paramName:参数名称数组
        *  paramValue:参数值数组
        *  charset:发送参数数据的字符集
        */
        private String PostRequest(String url, String[] paramName, String[] paramValue, String charset, String hlyyUrl)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 1; i < paramName.Length; i++)
            {
                sb.Append("&" + paramName[i] + "=" + HttpUtility.UrlEncode(paramValue[i],
                    System.Text.Encoding.GetEncoding(charset)));
            }
            byte[] data = null;
            try
            {
                data = System.Text.Encoding.GetEncoding(charset)
                    .GetBytes(sb.ToString());
            }
            catch (Exception e)
            {
                throw new Exception("无效的字符集：" + charset + "," + e.Source);
            }

            HttpWebRequest request = null;
            StreamReader sr = null;
            Stream stream = null;
            HttpWebResponse response = null;
            //返回值初始化
            String result = null;
            try
            {
                //参数设置
                request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = data.Length;
                request.Timeout = HttpConnectTimeOutMills;
                request.ReadWriteTimeout = httpConnectTimeOutMills;
                request.UserAgent = "EngineInterfaceDotNet1.0";
                //提交请求内容
                stream = request.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();
                stream = null;
                //获取返回内容
                response = (HttpWebResponse)request.GetResponse();

                String sessionId = GetCookieValue(response.Headers.Get("Set-Cookie"));
                InternetSetCookie(hlyyUrl, "JSESSIONID", sessionId);

                // Decoded with the request charset, as in the other overload.
                sr = new StreamReader(response.GetResponseStream(), System.Text.Encoding.GetEncoding(charset));
                result = sr.ReadToEnd();

                sr.Close();
                sr = null;
                response.Close();
                response = null;
                return result;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
                if (sr != null)
                {
                    sr.Close();
                }
                if (response != null)
                {
                    response.Close();
                }
            }
        }

        public String postXml(String serverAddr, String xml, String charset, bool silence)
        {
            // Defaults post_type to 1.
            return this.postXml(serverAddr,xml,charset,silence,1);
        }

        /// <summary>
        /// The flow is: post, reject an empty answer, then, unless silence is set, parse the
        /// answer. When isSuccess is "1" and a messageId and severity are present, a ResultInfoForm
        /// is shown whose resultXml becomes the return value. Errors from the POST are wrapped in
        /// one exception naming the host. Failures in XML parsing or in reading request fields
        /// propagate unwrapped.
        /// </summary>
        public string postXml(String serverAddr, String xml, String charset, bool silence, int post_type)
        {
            seqNum++;
            String result = null;
            // The caller's charset is always replaced, so both the query string and the body
            // encoding use utf-8.
            charset = "utf-8";
            try
            {
                write("postXml调用URL:" + serverAddr + "?charset=" + charset +"&post_type="+post_type+"&seqNum="+seqNum);
                write("输入xml:" + xml);
                String uri = serverAddr + "?charset=" + charset + "&post_type=" + post_type + "&dllVersion=" + dllVersion;
                String[] paramName = { "charset", "xml" };
                String[] paramValue = { charset, xml };
                result = PostRequest(uri, paramName, paramValue, charset);
            }
            catch (Exception e)
            {
                throw new Exception("向合理用药系统发送XML数据失败，host=" + serverAddr + " 原因：" + e.Message);
            }
            // This check applies even when silence is true. A null or empty answer always throws.
            if (null == result || result.Length == 0)
            {
                throw new Exception("调用合理用药引擎异常 ，请检查服务接入状态!");
            }
            string presNo = "";
            // With silence true, the block is skipped and the answer is logged and returned
            // unparsed, so no dialog opens.
            if (!silence)
            {
                // Blank answers and answers containing "Loading" are returned as they are, without
                // XML parsing.
                if (result.Trim().Length == 0 || result.Trim().Contains("Loading"))
                {
                    write("返回xml:" + result);
                    return result;
                }
                XmlDocument doc = new XmlDocument();
                // A null resolver stops LoadXml from fetching any DTD or external entity the
                // answer names. A non-XML answer makes LoadXml throw out of the method.
                doc.XmlResolver = null;
                doc.LoadXml(result);
                XmlElement root = doc.DocumentElement;
                String isSuccess = "";
                String messageId = "";
                String severity = "";
                // A missing node makes InnerText throw inside the empty catch, leaving the value
                // "". Because isSuccess and messageId share one try, a missing isSuccess node also
                // leaves messageId empty.
                try
                {
                    isSuccess = root.SelectSingleNode("//root//isSuccess").InnerText;
                    messageId = root.SelectSingleNode("//root//message//infos/info//messageId").InnerText;
                }
                catch { }
                try
                {
                    severity =root.SelectSingleNode("//root//message//infos/info//severity").InnerText;
                } catch {     }
                // Any other answer returns at the else below without the closing log line.
                if ("1".Equals(isSuccess.Trim()) && !"".Equals(messageId.Trim()) && !"".Equals(severity.Trim()))
                {
                    // Only this exact declaration (double quotes, lowercase utf-8) is removed. Only
                    // the element tags are uppercased, so the XPath below needs upper-case names
                    // while any declaration and the values, such as patientNo, presNo and the name,
                    // keep their case.
                    string requestxml = xml.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
                    requestxml = Regex.Replace(requestxml, "</?[A-Za-z_][^>]*>", tag => tag.Value.ToUpper());
                    XmlDocument doc1 = new XmlDocument();
                    doc1.XmlResolver = null;
                    doc1.LoadXml(requestxml);
                    XmlElement rootsenddata = doc1.DocumentElement;
                    // These lookups are not guarded. A missing PATIENTNO, PRESDATETIME, PRESNO or
                    // NAME element throws out of postXml.
                    string patientNo = rootsenddata.SelectSingleNode("//ROOT//PATIENT//PATIENTNO").InnerText;
                    string presDateTime = rootsenddata.SelectSingleNode("//ROOT//PATIENT//PRESDATETIME").InnerText;
                    presNo = rootsenddata.SelectSingleNode("//ROOT//PATIENT//PRESNO").InnerText;
                    // The test runs on the original xml because requestxml's tags are uppercased.
                    // In that case presNo becomes "Z", then patientNo, then the first ten
                    // characters of presDateTime. A presDateTime shorter than ten characters makes
                    // Substring throw.
                    if (xml.IndexOf("<presNo>Z0</presNo>") > 0 || xml.IndexOf("<presNo><![CDATA[Z0]]></presNo>") > 0)
                    {
                        presNo = "Z" + patientNo + presDateTime.Substring(0, 10);
                    }
                    String localHospitalId = "";
                    String zoneId = "";
                    // The code prefers HOSPITAL_CODE, then HOSPITALCODE, and otherwise reads
                    // ZONEID. So exactly one of localHospitalId and zoneId is filled, and the
                    // other stays "" in the URL.
                    if (requestxml.IndexOf("<HOSPITAL_CODE>") > 0)
                    {
                        localHospitalId = rootsenddata.SelectSingleNode("//ROOT//PATIENT//HOSPITAL_CODE").InnerText;
                    }
                    else if (requestxml.IndexOf("<HOSPITALCODE>") > 0)
                    {
                        localHospitalId = rootsenddata.SelectSingleNode("//ROOT//PATIENT//HOSPITALCODE").InnerText;
                    }
                    else
                    {
                        zoneId = rootsenddata.SelectSingleNode("//ROOT//PATIENT//ZONEID").InnerText;
                    }
                    String patientName = rootsenddata.SelectSingleNode("//ROOT//PATIENT//NAME").InnerText;
                    // Percent-encodes characters such as non-ASCII letters and spaces so the name
                    // can sit in the query string.
                    patientName = Uri.EscapeUriString(patientName);

                    String departId = "";
                    // Read by plain text search on the original xml. Example:
                    // "<a><departId>D7</departId>" puts the open tag at 3, the start at 13 and the
                    // close tag at 15, so the length is 2 and the value is "D7". A missing close
                    // tag makes the length negative, leaving "".
                    int departIdStart = xml.IndexOf("<departId>") + ("<departId>").Length;
                    int departIdLength = xml.IndexOf("</departId>") - departIdStart;
                    if (departIdLength >= 0)
                    {
                        departId = xml.Substring(departIdStart, departIdLength);
                    }
                    // The "s" format is local time, as yyyy-MM-ddTHH:mm:ss.
                    String time = DateTime.Now.ToString("s");
                    String resultUrl = serverAddr;
                    // Cuts the address just before the character preceding "engine". Example:
                    // "x/app/engine" has "engine" at 6, so Substring(0,5) gives "x/app", then "/"
                    // is added, giving "x/app/returnInfo_v2.jsp?…". The cut applies only when
                    // "engine" is found after position 0.
                    if (serverAddr.IndexOf("engine") > 0)
                    {
                        resultUrl = serverAddr.Substring(0, serverAddr.IndexOf("engine") - 1);
                    }
                    if (!resultUrl.EndsWith("/"))
                    {
                        resultUrl += "/";
                    }
                    resultUrl += "returnInfo_v2.jsp?presNo=" + presNo + "&hospitalCode=" + localHospitalId + "&zoneId=" + zoneId + "&post_type=" + post_type + "&patientNo=" + patientNo + "&name=" + patientName + "&departId=" + departId + "&time=" + time;
                    write("resultUrl:" + resultUrl);
                    // Double-checked lock, so one form is built per call.
                    if (form == null)
                    {
                        lock (this)
                        {
                            if (form == null)
                            {
                                form = new ResultInfoForm(result);
                                form.StartPosition = FormStartPosition.CenterParent;
                                form.Hide();
                            }
                        }
                    }
                    // The URL must be set before ShowDialog, which blocks this thread until the
                    // user closes the dialog. The returned XML is whatever the form left in
                    // resultXml, not the engine's answer.
                    form.setUrl(resultUrl);
                    form.ShowDialog();
                    result = form.resultXml;
                    form = null;
                }
                else
                {
                    return result;
                }
                
            }
            write("返回xml:" + result);
            return result;
        }

        /// <summary>
        /// Builds serverAddr + "zlcx/data_detail.action?webHisId=" + escaped id, adding a "/" only
        /// when serverAddr lacks one, and opens it in a new InstructionForm. Empty or null
        /// arguments throw before any window is created.
        /// </summary>
        public void openInstructionById(String serverAddr,String hisDrugId)
        {
            if (string.IsNullOrEmpty(serverAddr))
            {
                throw new Exception("serverAddr can not be null!");
            }
            if(string.IsNullOrEmpty(hisDrugId))
            {
                throw new Exception("hisDrugId can not be null!");
            }
            InstructionForm instructionForm = new InstructionForm();
            instructionForm.StartPosition = FormStartPosition.CenterParent;
            // Both branches below maximize the window, so this size only shows once the user
            // restores it.
            instructionForm.Width = this.instructionWindowWeight;
            instructionForm.Height = this.instructionWindowHeight;
            String hisDrugIdStr = Uri.EscapeUriString(hisDrugId);
            String requestUrl = serverAddr;
          
            
            if (requestUrl.EndsWith("/"))
            {
                requestUrl = requestUrl + "zlcx/data_detail.action?webHisId=" + hisDrugIdStr;
            }else{
                requestUrl = requestUrl + "/zlcx/data_detail.action?webHisId=" + hisDrugIdStr;
            }
            instructionForm.setUrl(requestUrl);
            if (instructionWindowByDialog)
            {
                instructionForm.WindowState = FormWindowState.Maximized;
                // ShowDialog returns once the window is closed.
                instructionForm.ShowDialog();
            }
            else
            {
                instructionForm.WindowState = FormWindowState.Maximized;
                instructionForm.Show();
            }

        }
        /// <summary>
        /// Same as openInstructionById, plus a hospitalCode parameter. zoneId is neither checked
        /// nor escaped, and a null zoneId concatenates as an empty value.
        /// </summary>
        public void openInstructionByIdzoneId(String serverAddr, String hisDrugId,String zoneId)
        {
            if (string.IsNullOrEmpty(serverAddr))
            {
                throw new Exception("serverAddr can not be null!");
            }
            if (string.IsNullOrEmpty(hisDrugId))
            {
                throw new Exception("hisDrugId can not be null!");
            }
            InstructionForm instructionForm = new InstructionForm();
            instructionForm.StartPosition = FormStartPosition.CenterParent;
            instructionForm.Width = this.instructionWindowWeight;
            instructionForm.Height = this.instructionWindowHeight;
            String hisDrugIdStr = Uri.EscapeUriString(hisDrugId);
            String requestUrl = serverAddr;


            if (requestUrl.EndsWith("/"))
            {
                requestUrl = requestUrl + "zlcx/data_detail.action?webHisId=" + hisDrugIdStr+"&hospitalCode="+zoneId;
            }
            else
            {
                requestUrl = requestUrl + "/zlcx/data_detail.action?webHisId=" + hisDrugIdStr + "&hospitalCode=" + zoneId;
            }
            instructionForm.setUrl(requestUrl);
            if (instructionWindowByDialog)
            {
                instructionForm.WindowState = FormWindowState.Maximized;
                instructionForm.ShowDialog();
            }
            else
            {
                instructionForm.WindowState = FormWindowState.Maximized;
                instructionForm.Show();
            }

        }

        public String postXml(String serverAddr, String xml, String charset, bool silence, int post_type,String hlyyAddr,int timeOut =6000)
        {

            // The timeout is stored in the instance field, so later calls on this instance keep
            // it.
            this.httpConnectTimeOutMills = timeOut;
            return postXml(serverAddr, xml, charset, silence, post_type, hlyyAddr);
        }
        /// <summary>
        /// Differs from the utf-8 postXml. The caller's charset is used, the cookie is stored under
        /// hlyyAddr, empty btnStatus elements in the answer are rewritten before parsing, and there
        /// is no isSuccess check. Any answer with a message_id and a severity opens a
        /// ResultInfoShowForm at hlyyAddr.
        /// </summary>
        public String postXml(String serverAddr, String xml, String charset, bool silence, int post_type,String hlyyAddr)
        {
            String result = null;
            try
            {
                seqNum++;
                write("调用URL:" + serverAddr + "?charset=" + charset + "&post_type=" + post_type + "&seqNum=" + seqNum);
                write("合理用药URL" + hlyyAddr + "/engineAsync?charset=" + charset + "&post_type=" + post_type);
                write("输入xml:" + xml);
                String uri = serverAddr + "?charset=" + charset + "&post_type=" + post_type + "&dllVersion=" + dllVersion;
                String[] paramName = { "charset", "xml" };
                String[] paramValue = { charset, xml };
                result = PostRequest(uri, paramName, paramValue, charset, hlyyAddr);
            }
            catch (Exception e)
            {
                throw new Exception("向合理用药系统发送XML数据失败，host=" + serverAddr + " 原因：" + e.Message);
            }
            if (null == result || result.Length == 0)
            {
                throw new Exception("调用合理用药引擎异常 ，请检查服务接入状态!");
            }
            
            if (!silence)
            {
                // Each of the three spellings of an empty btnStatus becomes "2". The rewritten
                // text is also what is returned when no dialog opens.
                result = result.Replace("<btnStatus/>", "<btnStatus>2</btnStatus>");
                result = result.Replace("<btnStatus><![CDATA[]]></btnStatus>", "<btnStatus>2</btnStatus>");
                result = result.Replace("<btnStatus></btnStatus>", "<btnStatus>2</btnStatus>");
                
                if (result.Trim().Length == 0 || result.Trim().Contains("Loading"))
                {
                    write("返回结果:" + result);
                    return result;
                }
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(result);
                XmlElement root = doc.DocumentElement;
                
                String messageId = "";
                String severity = "";
                try
                {
                    // The result/message path is tried only when the first node exists but is
                    // blank. A missing first node throws into the empty catch and leaves "".
                    messageId = root.SelectSingleNode("//root//message//infos/info//message_id").InnerText;
                    if ("".Equals(messageId.Trim()))
                    {
                        messageId = root.SelectSingleNode("//root//result//message//infos/info//message_id").InnerText;
                    }
                }
                catch { }
                try
                {
                     severity = root.SelectSingleNode("//root//message//infos/info//severity").InnerText;
                     if ("".Equals(severity.Trim()))
                     {
                         severity = root.SelectSingleNode("//root//result//message//infos/info//severity").InnerText;
                     }
                }
                catch { }
                if (!"".Equals(messageId.Trim()) && !"".Equals(severity.Trim()))
                {
                    string presNo="";
                    XmlDocument doc1 = new XmlDocument();
                    doc1.XmlResolver = null;
                    // The request XML is parsed with its own lowercase element names. A missing
                    // base, patient_id or event_no node throws out of the method.
                    doc1.LoadXml(xml);
                    XmlElement rootsenddata = doc1.DocumentElement;
                    XmlNode sourceNode = rootsenddata.SelectSingleNode("//root//base//source");
                    String patientNo = rootsenddata.SelectSingleNode("//root//base//patient_id").InnerText;
                    String visit_id = rootsenddata.SelectSingleNode("//root//base//event_no").InnerText;
                    String preType = "";
                    String patientName = "";
                    string t = "";
                    // When source contains 住院, the inpatient branch runs with preType 2. Otherwise
                    // the outpatient branch runs with preType 1.
                    if (sourceNode.InnerText.IndexOf("住院") >= 0)
                    {
                        //住院
                        preType = "2";
                        // Finds the latest order_time. Empty or unparsable values are skipped, and
                        // default(DateTime) marks that nothing has been found yet. Parsing uses
                        // the current culture.
                        XmlNodeList list = rootsenddata.SelectNodes("//root//orders//medical_order_item//order_time");
                        DateTime latestOrderTime = new DateTime();
                        foreach (XmlNode i in list)
                        {
                            String orderTime = i.InnerText;
                            if (string.IsNullOrEmpty(orderTime))
                            {
                                continue;
                            }
                            try
                            {
                                DateTime dt = System.Convert.ToDateTime(i.InnerText);
                                if (latestOrderTime == new DateTime())
                                {
                                    latestOrderTime = dt;
                                    continue;
                                }
                                if (latestOrderTime.CompareTo(dt) < 0)
                                {
                                    latestOrderTime = dt;
                                    continue;
                                }
                                
                            }
                            catch
                            {
                                continue;
                            }
                        }
                        // With no usable order time, today's date is used for t.
                        if (latestOrderTime == new DateTime())
                        {
                            latestOrderTime = DateTime.Now;
                        }
                        // The epoch converted to local time, so the subtraction gives Unix
                        // milliseconds at local midnight of latestOrderTime's date. Example in
                        // UTC+8: the day after the epoch gives 86,400,000 − 28,800,000 = 57,600,000.
                        DateTime localEpoch = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1, 0, 0, 0, 0));
                        long current = (long)System.Math.Round((latestOrderTime.Date - localEpoch).TotalMilliseconds, MidpointRounding.AwayFromZero);
                        t = current + "";
                        // For inpatients, presNo is "Z" plus the patient id and carries no date.
                        // The day goes in t instead.
                        presNo = "Z"+patientNo;
                        patientName = rootsenddata.SelectSingleNode("//root//ipt_patient//name").InnerText;
                    }
                    else
                    {
                        //门诊
                        preType = "1";
                        // SelectSingleNode returns the first match in document order, so only the
                        // first prescription's recipe_id is used.
                        presNo = rootsenddata.SelectSingleNode("//root//opt_prescriptions//opt_prescription//opt_prescription_info//recipe_id").InnerText;
                        patientName = rootsenddata.SelectSingleNode("//root//opt_patient//name").InnerText;
                    }
                    patientName = Uri.EscapeUriString(patientName);
                    // Always sent empty in this overload.
                    String departId = "";
                    String localHospitalId = rootsenddata.SelectSingleNode("//root//base//hospital_code").InnerText;

                    String time = DateTime.Now.ToString("s");
                    // The results page is based on hlyyAddr, not serverAddr. It adds method=1 and
                    // preType, and adds t only for inpatients.
                    String resultUrl = hlyyAddr;
                    
                    
                    if (!resultUrl.EndsWith("/"))
                    {
                        resultUrl += "/";
                    }
                    resultUrl += "returnInfo_v2.jsp?presNo=" + presNo + "&hospitalCode=" + localHospitalId 
                        + "&post_type=" + post_type + "&patientNo=" + patientNo+ "&name=" + patientName + "&departId=" + departId
                        + "&method=1&time=" + time+"&preType=" +preType ;
                    if (!string.IsNullOrEmpty(t))
                    {
                        resultUrl = resultUrl + "&t=" + t;
                    }
                    write("弹框URL:" + resultUrl);
                    // Same one-form-per-call pattern as the other dialog.
                    if (showForm == null)
                    {
                        lock (this)
                        {
                            if (showForm == null)
                            {
                                showForm = new ResultInfoShowForm(result);
                                showForm.StartPosition = FormStartPosition.CenterParent;
                                showForm.Hide();
                            }
                        }
                    }
                    // The dialog is built with the rewritten answer. Its resultXml then replaces
                    // the result that is logged and returned.
                    showForm.setUrl(resultUrl);
                    showForm.ShowDialog();
                    result = showForm.resultXml;
                    showForm = null;
                }
            }
            write("返回结果:" + result);
            return result;
        }

        /// <summary>
        /// 干预警示弹框
        /// </summary>
        /// <param name="serverAddr">引擎请求地址</param>
        /// <param name="xml">20.开方医师审査提交XML</param>
        public string postMultipleXml(String serverAddr, String xml, String charset, bool silence, int post_type, String hlyyAddr, int timeOut = 6000)
        {
            // The timeout is stored in the instance field, so it persists for later calls on this
            // instance.
            this.httpConnectTimeOutMills = timeOut;
            return postMultipleXml(serverAddr, xml, charset, silence, post_type, hlyyAddr);
        }
        /// <summary>
        /// Posts like the hlyyAddr postXml, then shows a MultipleForm built from the request's
        /// hospital code, raw patient name, patient id, event number and the answer, and returns
        /// its resultXmlStr. In non-silent mode, any exception after the post is turned into a
        /// returned error string instead of being thrown.
        /// </summary>
        public string postMultipleXml(String serverAddr, String xml, String charset, bool silence, int post_type, String hlyyAddr)
        {
            String result = null;
            try
            {
                seqNum++;
                write("调用URL:" + serverAddr + "?charset=" + charset + "&post_type=" + post_type + "&seqNum=" + seqNum);
                write("合理用药URL" + hlyyAddr + "/engineAsync?charset=" + charset + "&post_type=" + post_type);
                write("输入xml:" + xml);
                String uri = serverAddr + "?charset=" + charset + "&post_type=" + post_type + "&dllVersion=" + dllVersion;
                String[] paramName = { "charset", "xml" };
                String[] paramValue = { charset, xml };
                result = PostRequest(uri, paramName, paramValue, charset, hlyyAddr);
                write("干预返回xml:" + result);
            }
            catch (Exception e)
            {
                throw new Exception("向合理用药系统发送XML数据失败，host=" + serverAddr + " 原因：" + e.Message);
            }
            if (null == result || result.Length == 0)
            {
                throw new Exception("调用合理用药引擎异常 ，请检查服务接入状态!");
            }

            if (!silence)
            {
                try
                {
                    result = result.Replace("<btnStatus/>", "<btnStatus>2</btnStatus>");
                    result = result.Replace("<btnStatus><![CDATA[]]></btnStatus>", "<btnStatus>2</btnStatus>");
                    result = result.Replace("<btnStatus></btnStatus>", "<btnStatus>2</btnStatus>");

                    if (result.Trim().Length == 0 || result.Trim().Contains("Loading"))
                    {
                        // Returned without the closing log line, as is the no-message path through
                        // the final return.
                        return result;
                    }
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(result);
                    XmlElement root = doc.DocumentElement;
                    String messageId = "";
                    String severity = "";
                    try
                    {
                        messageId = root.SelectSingleNode("//root//message//infos/info//message_id").InnerText;
                        if ("".Equals(messageId.Trim()))
                        {
                            messageId = root.SelectSingleNode("//root//result//message//infos/info//message_id").InnerText;
                        }
                    }
                    catch { }
                    try
                    {
                        severity = root.SelectSingleNode("//root//message//infos/info//severity").InnerText;
                        if ("".Equals(severity.Trim()))
                        {
                            severity = root.SelectSingleNode("//root//result//message//infos/info//severity").InnerText;
                        }
                    }
                    catch { }
                    if (!"".Equals(messageId.Trim()) && !"".Equals(severity.Trim()))
                    {
                        XmlDocument doc1 = new XmlDocument();
                        doc1.XmlResolver = null;
                        doc1.LoadXml(xml);
                        XmlElement rootsenddata = doc1.DocumentElement;
                        XmlNode sourceNode = rootsenddata.SelectSingleNode("//root//base//source");
                        String patientNo = rootsenddata.SelectSingleNode("//root//base//patient_id").InnerText;
                        String visit_id = rootsenddata.SelectSingleNode("//root//base//event_no").InnerText;
                        String localHospitalId = rootsenddata.SelectSingleNode("//root//base//hospital_code").InnerText;

                        String patientName = "";
                        // Only the name lookup depends on source. Unlike postXml, there is no
                        // prescription number or time here, and the name is passed unescaped.
                        if (sourceNode.InnerText.IndexOf("住院") >= 0)
                        {
                            //住院
                            patientName = rootsenddata.SelectSingleNode("//root//ipt_patient//name").InnerText;
                        }
                        else
                        {
                            //门诊
                            patientName = rootsenddata.SelectSingleNode("//root//opt_patient//name").InnerText;
                        }
                        // The constructor receives this call's patient and answer.
                        if (multipleForm == null)
                        {
                            lock (this)
                            {
                                if (multipleForm == null)
                                {
                                    multipleForm = new MultipleForm(hlyyAddr,localHospitalId,patientName,patientNo,visit_id,result);
                                    multipleForm.StartPosition = FormStartPosition.CenterParent;
                                    multipleForm.Hide();
                                }
                            }
                        }
                        multipleForm.ShowDialog();
                        result = multipleForm.resultXmlStr;
                        multipleForm = null;

                        write("输出xml:" + result);
                        return result;
                    }
                    
                }
                catch (Exception e)
                {
                    // The caller gets this text as if it were the answer. It can only tell the two
                    // apart by the content.
                    return "警示信息弹框异常，host=" + serverAddr + " 原因：" + e.Message;
                }
                
                   
            }
            return result;
        }

        /// <summary>
        /// Appends one timestamped line to hisInfopost.log in the executable's folder, opening and
        /// closing the file on each call. An I/O error throws to the caller. Inside the post try
        /// blocks, such an error is reported as a send failure.
        /// </summary>
        public void write(String msg)
        {
            String logDirectory = Path.GetDirectoryName(Application.ExecutablePath);
            StreamWriter writer = File.AppendText(logDirectory + "/hisInfopost.log");
            writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + msg);
            writer.Close();
            writer.Dispose();
        }
    }
}
