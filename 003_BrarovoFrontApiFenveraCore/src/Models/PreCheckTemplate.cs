/*
 * Maps a template XML document for System.Xml.Serialization: the root template element has header,
 * body and footer sections, each a BandObject. A band's line and qrcode child elements land in one
 * Lines list as Line or QrCode objects in document order, so mixed content keeps its sequence.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.Fenvera.Core.Models
{
    [Serializable]
    [XmlRoot("template")]
    public class PreCheckTemplate
    {
        [XmlElement("header")]
        public BandObject Header { get; set; }

        [XmlElement("body")]
        public BandObject Body { get; set; }

        [XmlElement("footer")]
        public BandObject Footer { get; set; }

    }

    public class BandObject
    {
        /// <summary>
        /// The two XmlElement attributes pick the subclass by element name; a new LineItem subclass
        /// needs its own attribute here to be read or written.
        /// </summary>
        [XmlElement(typeof(Line), ElementName = "line")]
        [XmlElement(typeof(QrCode), ElementName = "qrcode")]
        public List<LineItem> Lines { get; set; }
    }

    [Serializable]
    public class LineItem
    {

    }

    [Serializable]
    public class Line : LineItem
    {
        [XmlText(typeof(string))]
        public string Value { get; set; }

        [XmlAttribute("bold")]
        public bool Bold { get; set; }

        [XmlAttribute("align")]
        public Align Align { get; set; }
    }

    [Serializable]
    public class QrCode : LineItem
    {
        [XmlText(typeof(string))]
        public string Value { get; set; }

        [XmlAttribute("size")]
        public string Size { get; set; }

        [XmlAttribute("correction")]
        public string Сorrection { get; set; }
    }
}
