/*
 * Supplies helpers for the gateway's TCP XML exchange: building a reply document that mirrors a
 * request's header fields, serialising a document to UTF-8 bytes, and closing a stream and client
 * pair. StringWriterWithEncoding exists so GetXMLPacketBytes can make XmlDocument.Save write a
 * UTF-8 XML declaration into an in-memory string before that string is encoded as UTF-8.
 */
using System;
using System.Net.Sockets;
using System.Xml;
using System.Text;
using System.IO;

namespace nsAVGateway
{
    /// <summary>
    /// StringWriter normally reports UTF-16; this subclass reports a chosen encoding instead, and
    /// XML writers copy that encoding into the declaration.
    /// </summary>
    public class StringWriterWithEncoding : StringWriter
    {
        Encoding _encoding;

        public StringWriterWithEncoding()
            : base()
        {
        }

        public StringWriterWithEncoding(IFormatProvider formatProvider)
            : base(formatProvider)
        {
        }

        public StringWriterWithEncoding(StringBuilder sb)
            : base(sb)
        {
        }

        public StringWriterWithEncoding(StringBuilder sb, IFormatProvider formatProvider)
            : base(sb, formatProvider)
        {
        }

        public StringWriterWithEncoding(Encoding encoding)
            : base()
        {
            _encoding = encoding;
        }

        public StringWriterWithEncoding(IFormatProvider formatProvider, Encoding encoding)
            : base(formatProvider)
        {
            _encoding = encoding;
        }

        public StringWriterWithEncoding(StringBuilder sb, Encoding encoding)
            : base(sb)
        {
            _encoding = encoding;
        }

        public StringWriterWithEncoding(StringBuilder sb, IFormatProvider formatProvider, Encoding encoding)
            : base(sb, formatProvider)
        {
            _encoding = encoding;
        }

        public override Encoding Encoding
        {
            get
            {
                // Constructors without an encoding leave _encoding null, so the property falls
                // back to the base value.
                return (_encoding == null) ? base.Encoding : _encoding;
            }
        }
    }

    public class TCPHelper
    {
        /// <summary>
        /// Standard ASCII start-of-text, end-of-text and space byte values.
        /// </summary>
        public const byte ASCII_STX = 0x02;
        public const byte ASCII_ETX = 0x03;
        public const byte ASCII_SP = 0x20;

        /// <summary>
        /// Closes the stream before the client and nulls each caller reference only when its Close
        /// succeeds; a Close that throws is swallowed and leaves that reference set.
        /// </summary>
        public static void CloseAndDeleteStreamAndSocket(ref NetworkStream networkStream, ref TcpClient tcpClient)
        {
            if (networkStream != null)
            {
                try
                {
                    networkStream.Close();
                    networkStream = null;
                }
                catch
                {
                }
            }
            if (tcpClient != null)
            {
                try
                {
                    tcpClient.Close();
                    tcpClient = null;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// xmlRequest must directly contain Ref, Sender, Receiver, TransmCode and TransmType
        /// children; if one is missing, SelectSingleNode returns null and the InnerText access
        /// throws.
        /// </summary>
        public static XmlDocument CreateResponseDoc(XmlNode xmlRequest, String sResponseName)
        {
            XmlDocument xmlResponseDoc = new XmlDocument();
            XmlElement xmlRoot = xmlResponseDoc.CreateElement(sResponseName);

            xmlResponseDoc.AppendChild(xmlRoot);
            xmlRoot.AppendChild(CreateResponseElement(xmlResponseDoc, "Ref", xmlRequest.SelectSingleNode("Ref").InnerText));
            // Sender and Receiver are swapped so the reply goes back: a request from A to B yields
            // Receiver A and Sender B.
            xmlRoot.AppendChild(CreateResponseElement(xmlResponseDoc, "Receiver", xmlRequest.SelectSingleNode("Sender").InnerText));
            xmlRoot.AppendChild(CreateResponseElement(xmlResponseDoc, "Sender", xmlRequest.SelectSingleNode("Receiver").InnerText));
            xmlRoot.AppendChild(CreateResponseElement(xmlResponseDoc, "TransmCode", xmlRequest.SelectSingleNode("TransmCode").InnerText));
            xmlRoot.AppendChild(CreateResponseElement(xmlResponseDoc, "TransmType", xmlRequest.SelectSingleNode("TransmType").InnerText));
            // Current time in UTC, formatted as the date, a space, then the 24-hour time.
            xmlRoot.AppendChild(CreateResponseElement(xmlResponseDoc, "TransmTime", String.Format("{0:yyyy-MM-dd} {0:HH:mm:ss}", DateTime.Now.ToUniversalTime())));

            return xmlResponseDoc;
        }

        public static XmlElement CreateResponseElement(XmlDocument xmlResponseDoc, String sElementName, String sValue)
        {
            XmlElement xmlResponse = xmlResponseDoc.CreateElement(sElementName);
            xmlResponse.InnerText = sValue;
            return xmlResponse;
        }

        public static byte[] GetXMLPacketBytes(XmlDocument xmlDocument)
        {
            StringBuilder stringBuilder = new StringBuilder();
            StringWriterWithEncoding stringWriter = new StringWriterWithEncoding(stringBuilder, Encoding.UTF8);

            xmlDocument.Save(stringWriter);

            String sXMLPacket = stringWriter.ToString();
            // Encoding.GetBytes adds no byte-order mark, so the packet starts with the XML
            // declaration itself.
            byte[] bSendXML = Encoding.UTF8.GetBytes(sXMLPacket);
            return bSendXML;
        }

    }
}
