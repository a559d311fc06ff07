using System.Xml.Serialization;

namespace PolarionPlug.TrackerApi
{
    /// <summary>
    /// A rich text field: its content and its content type ("text/plain" or "text/html").
    /// </summary>
    [XmlTypeAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-types")]
    public class Text
    {
        [XmlElementAttribute(IsNullable = false)]
        public string type;

        [XmlElementAttribute(IsNullable = false)]
        public string content;

        [XmlElementAttribute(IsNullable = false)]
        public bool contentLossy;
    }
}
