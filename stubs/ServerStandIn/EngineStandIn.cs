// Stand-in for the drug-use review engine, which can't be had here: it answers each POST from the
// request's drugs and the rules in rules.txt beside it, in the layout the library reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;

namespace ServerStandIn
{
    public static class EngineStandIn
    {
        private static long sessionNumber = 0;

        /// <summary>
        /// One rule a drug id: severity, error_info, advice.
        /// </summary>
        private static Dictionary<string, string[]> rules;

        public static HttpListener Start(int port)
        {
            rules = new Dictionary<string, string[]>();
            foreach (string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rules.txt"), Encoding.UTF8))
            {
                string[] fields = line.Split('\t');
                if (fields.Length == 4)
                {
                    rules[fields[0]] = new string[] { fields[1], fields[2], fields[3] };
                }
            }
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Thread thread = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(state => Answer(context));
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            string postType = context.Request.QueryString["post_type"];
            Encoding charset = Encoding.GetEncoding(context.Request.QueryString["charset"] ?? "utf-8");
            string body = new StreamReader(context.Request.InputStream, Encoding.ASCII).ReadToEnd();
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.LoadXml(HttpUtility.ParseQueryString(body, charset)["xml"] ?? "");
            }
            catch (XmlException e)
            {
                Console.WriteLine("engine post_type=" + postType + " 400 " + e.Message);
                response.StatusCode = 400;
                response.Close();
                return;
            }

            List<string> drugIds = new List<string>();
            StringBuilder infos = new StringBuilder();
            XmlNode baseNode = doc.DocumentElement["base"];
            int warnings = 0;
            foreach (XmlElement drug in doc.GetElementsByTagName("*"))
            {
                if (!"drug_id".Equals(drug.Name.ToLower()))
                {
                    continue;
                }
                drugIds.Add(drug.InnerText);
                string[] rule;
                if (!rules.TryGetValue(drug.InnerText, out rule))
                {
                    continue;
                }
                string drugName = "";
                foreach (XmlNode sibling in drug.ParentNode.ChildNodes)
                {
                    if ("drug_name".Equals(sibling.Name.ToLower()))
                    {
                        drugName = sibling.InnerText;
                    }
                }
                warnings++;
                if (baseNode != null)
                {
                    infos.Append("<info><info_id>" + warnings + "</info_id><drug_id>" + SecurityElement.Escape(drug.InnerText)
                        + "</drug_id><drug_name>" + SecurityElement.Escape(drugName) + "</drug_name><error_info>" + SecurityElement.Escape(rule[1])
                        + "</error_info><advice>" + SecurityElement.Escape(rule[2]) + "</advice><severity>" + SecurityElement.Escape(rule[0])
                        + "</severity><message_id>" + warnings + "</message_id></info>");
                }
                else
                {
                    infos.Append("<info><messageId>" + warnings + "</messageId><drugName>" + SecurityElement.Escape(drugName)
                        + "</drugName><message>" + SecurityElement.Escape(rule[1]) + "</message><advice>" + SecurityElement.Escape(rule[2])
                        + "</advice><severity>" + SecurityElement.Escape(rule[0]) + "</severity></info>");
                }
            }

            string answer;
            if (baseNode != null)
            {
                answer = "<root><btnStatus/>" + baseNode.OuterXml + "<message><infos>" + infos + "</infos></message></root>";
            }
            else
            {
                answer = "<root><isSuccess>1</isSuccess><btnStatus>2</btnStatus><message><infos>" + infos + "</infos></message></root>";
            }
            byte[] bytes = charset.GetBytes(answer);
            response.AppendHeader("Set-Cookie", "JSESSIONID=" + Interlocked.Increment(ref sessionNumber) + "; Path=/");
            response.ContentType = "text/xml; charset=" + charset.WebName;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
            Console.WriteLine("engine post_type=" + postType + " drugs=" + string.Join(",", drugIds) + " warnings=" + warnings);
        }
    }
}
