using System.Xml.Serialization;

namespace PolarionPlug.TrackerApi
{
    /// <summary>
    /// An enumeration value (status, type, severity...) given by its id.
    /// </summary>
    [XmlTypeAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-types")]
    public class EnumOptionId
    {
        [XmlElementAttribute(IsNullable = false)]
        public string id;
    }
}
