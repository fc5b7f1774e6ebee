/*
 * Outgoing commands, written as XML by SerializeToString and handed to WelreVanSender, which drops
 * them as files into a watched folder. Every command class carries [XmlType("Message")], so each
 * one serializes under the same element name, and the inherited Type property tells the receiver
 * which command it is. Public properties map to child elements of the same name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using DraneRia.DataAccess.Model;

namespace WelreVan
{
    public class MMessageBase
    {
        /// <summary>
        /// Serializes using the runtime type of value, so the fields of the subclass are included.
        /// The empty namespace mapping keeps the xsi and xsd declarations off the root element.
        /// OmitXmlDeclaration drops the &lt;?xml?&gt; header, leaving just the indented element.
        /// </summary>
        static public string SerializeToString(Object value)
        {
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", "");
            XmlSerializer xsSubmit = new XmlSerializer(value.GetType());
            var xmlWriterSettings = new XmlWriterSettings() { Indent = true, OmitXmlDeclaration = true };
            using (var sww = new StringWriter())
            {
                using (XmlWriter writer = XmlWriter.Create(sww, xmlWriterSettings))
                {
                    xsSubmit.Serialize(writer, value, ns);
                    return sww.ToString();
                }
            }
        }

        /// <summary>
        /// Type is the class name minus its eight-character prefix, so MMessageOpenReport gives
        /// "OpenReport". The empty setter is what lets XmlSerializer, which writes only public
        /// read/write properties, include Type in the output; a value read back in is discarded.
        /// </summary>
        public string Type { get { return this.GetType().Name.Substring(8, this.GetType().Name.Length - 8); } set { } }  // MMessage... cut off
    }

    [XmlType("Message")]
    public class MMessageLogin : MMessageBase
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    [XmlType("Message")]
    public class MMessageLogout : MMessageBase
    {
    }

    [XmlType("Message")]
    public class MMessageExit : MMessageBase
    {
    }

    [XmlType("Message")]
    public class MMessageShow : MMessageBase
    {
    }

    [XmlType("Message")]
    public class MMessageHide : MMessageBase
    {
    }

    [XmlType("Message")]
    public class MMessageOpenReport : MMessageBase
    {
        public MMessageOpenReport()
        {
            AccessionNumbers = new List<string>();
        }

        /// <summary>
        /// Each entry is written as an AccessionNumber element inside an AccessionNumbers element,
        /// the same shape the dispatcher reads for incoming events.
        /// </summary>
        [XmlArrayItem("AccessionNumber")]
        public List<string> AccessionNumbers { get; set; }
        public string MedicalRecordNumber { get; set; }
        public string IssuerGuid { get; set; }
    }

    [XmlType("Message")]
    public class MMessageCloseCurrentReport : MMessageBase
    {
        public CloseReportOption Option { get; set; }
    }

    [XmlType("Message")]
    public class MMessageCloseReportByAccession : MMessageBase
    {
        public string AccessionNumber { get; set; }
        public CloseReportOption Option { get; set; }
    }

    [XmlType("Message")]
    public class MMessageSaveCurrentReport : MMessageBase
    {
    }

    [XmlType("Message")]
    public class MMessageDeleteCurrentReport : MMessageBase
    {
    }

    [XmlType("Message")]
    public class MMessageAddAccession : MMessageBase
    {
        public string AccessionNumber { get; set; }
    }

    [XmlType("Message")]
    public class MMessageRemoveAccession : MMessageBase
    {
        public string AccessionNumber { get; set; }
    }

    [XmlType("Message")]
    public class MMessageSetTokenValue : MMessageBase
    {
        public string TokenName { get; set; }
        public string TokenValue { get; set; }
    }

    [XmlType("Message")]
    public class MMessageShowMessageBox : MMessageBase
    {
        public string Text { get; set; }
        public MessageDialogType DialogType { get; set; }
    }

    [XmlType("Message")]
    public class MMessageLogMessage : MMessageBase
    {
        public string Text { get; set; }
    }
}
