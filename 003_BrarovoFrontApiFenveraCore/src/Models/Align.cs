using System.Xml.Serialization;

namespace Brarovo.Front.Api.Fenvera.Core.Models
{
    /// <summary>
    /// Alignment of a receipt template line ("align" attribute).
    /// </summary>
    public enum Align
    {
        [XmlEnum("left")] Left,
        [XmlEnum("center")] Center,
        [XmlEnum("right")] Right
    }
}
