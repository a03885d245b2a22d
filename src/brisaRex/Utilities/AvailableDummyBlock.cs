/*
 * Queries one availability endpoint and keeps its answer. IsAvailable starts at 1 and
 * AvailableText at null, and GetBlockInfo overwrites them from the reply. Any failure, whether
 * network or parsing, is swallowed and leaves the earlier values in place.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;

namespace brisaRex.Utilities
{
    public class AvailableDummyBlock
    {
        private readonly string _url;

        public int IsAvailable { get; set; }
        public string AvailableText { get; set; }

        public AvailableDummyBlock(string url) 
        {
            _url = url;
            IsAvailable = 1;
        }

        public void GetBlockInfo()
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    var js = new JavaScriptSerializer();
                    var returnValue = client.DownloadString(_url);

                    // The reply is a JSON string literal whose content is XML, so it is
                    // deserialized to a string first and then parsed.
                    string xml = js.Deserialize<string>(returnValue);

                    XmlDocument xDoc = new XmlDocument();
                    // With no resolver, external DTDs and entities named in the reply are not
                    // fetched.
                    xDoc.XmlResolver = null;
                    xDoc.Load(new StringReader(xml));

                    // Only direct children of the root are read, and a repeated name lets the last
                    // one win. A non-numeric isAvailable makes Parse throw and keeps the previous
                    // value.
                    foreach (XmlNode xNode in xDoc.DocumentElement)
                    {
                        if(xNode.Name == "isAvailable") 
                        {
                            IsAvailable = Int32.Parse(xNode.InnerText);
                        }

                        if(xNode.Name == "availableText") 
                        {
                            AvailableText = xNode.InnerText;
                        }
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
