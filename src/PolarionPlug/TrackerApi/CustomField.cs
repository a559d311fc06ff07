using System.Xml.Serialization;

namespace PolarionPlug.TrackerApi
{
    /// <summary>
    /// A custom field of a work item, by key, with its value.
    /// </summary>
    [XmlTypeAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-types")]
    public class CustomField
    {
        [XmlElementAttribute(IsNullable = false)]
        public string key;

        [XmlElementAttribute(IsNullable = false)]
        public string parentItemURI;

        [XmlElementAttribute(IsNullable = false)]
        public object value;
    }
}
