/*
 * Talks to the file service through HTTP form posts. Every service call goes through Post, which
 * sends the stored login together with the node, file and metadata fields and returns the reply
 * body decoded as UTF-8. StartUploadFile also reads the node the service answers with, and the
 * complete and cancel calls turn the reply into an integer result code. SetLoginDetails has to
 * come first for a login to be sent; until then both fields are empty strings.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Xml;

namespace FTS
{
    /// <summary>
    /// Client of the file service: each call is an HTTP POST of form fields to
    /// &lt;FTSWebServiceURL&gt;/&lt;call name&gt;, answered with the Settings XML. A transport
    /// failure throws.
    /// </summary>
    public class FTSClient
    {
        string url;
        string userName = "";
        string userPassword = "";

        public FTSClient(string url)
        {
            this.url = url;
        }

        public void SetLoginDetails(string userName, string userPassword)
        {
            this.userName = userName;
            this.userPassword = userPassword;
        }

        public string StartUploadFile(ref string node, string file, string metadata)
        {
            string result = Post("StartUploadFile", node, file, metadata);
            // An empty reply skips parsing. A reply that isn't XML makes LoadXml throw out of this
            // method.
            XmlNode settings = result.Length > 0 ? ReadSettings(result) : null;
            XmlNode newNode = settings != null ? settings.SelectSingleNode("Node") : null;
            // node is replaced only when the reply carries Settings/Node; otherwise the caller's
            // value stays as passed in.
            if (newNode != null) node = newNode.InnerText;
            return result;
        }

        public int CompleteUploadFile(string node)
        {
            return ReadResultCode(Post("CompleteUploadFile", node, "", ""));
        }

        public int CancelUploadFile(string node)
        {
            return ReadResultCode(Post("CancelUploadFile", node, "", ""));
        }

        public string UpdateUploadFileSettings(string node)
        {
            return Post("UpdateUploadFileSettings", node, "", "");
        }

        string Post(string call, string node, string file, string metadata)
        {
            var fields = new NameValueCollection();
            fields["UserName"] = userName;
            fields["UserPassword"] = userPassword;
            fields["Node"] = node;
            fields["File"] = file;
            fields["Metadata"] = metadata;
            using (var client = new WebClient())
            {
                // TrimEnd means a base URL with or without a trailing slash gives the same
                // base/call address.
                return Encoding.UTF8.GetString(client.UploadValues(url.TrimEnd('/') + "/" + call, "POST", fields));
            }
        }

        static XmlNode ReadSettings(string xml)
        {
            var doc = new XmlDocument();
            // With no resolver, LoadXml doesn't fetch external DTDs or entities that the reply
            // refers to.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            return doc.SelectSingleNode("Settings");
        }

        static int ReadResultCode(string xml)
        {
            XmlNode code = ReadSettings(xml).SelectSingleNode("ResultCode");
            int resultCode;
            // -1 covers both a missing ResultCode element and text that isn't an integer, so
            // callers can't tell these apart from a reply that itself says -1.
            return code != null && Int32.TryParse(code.InnerText, out resultCode) ? resultCode : -1;
        }
    }
}
