using System;
using System.Net;
using System.Xml;

namespace Quest.Tuning.Common
{
    /// <summary>
    /// The XML helpers shared by the command writers and the reply readers.
    /// </summary>
    public class TXMLOperator
    {
        /// <summary>
        /// Commands go to the pool as bare elements: no declaration, no indentation, so a reply
        /// or a command is read by child position.
        /// </summary>
        public static readonly XmlWriterSettings InterWriteSettings = new XmlWriterSettings()
        {
            OmitXmlDeclaration = true,
            Indent = false
        };

        public static string HtmlEncode(string aValue)
        {
            return WebUtility.HtmlEncode(aValue);
        }

        public static string HtmlDecode(string aValue)
        {
            return WebUtility.HtmlDecode(aValue);
        }

        /// <summary>
        /// The text of the element that the reader stands on, CDATA or plain, HTML-decoded.
        /// </summary>
        public static string readNodeValue(XmlReader aReader)
        {
            aReader.MoveToContent();
            return HtmlDecode(aReader.ReadElementContentAsString());
        }
    }
}
