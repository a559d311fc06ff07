using System.Xml.Serialization;

namespace PolarionPlug.TrackerApi
{
    /// <summary>
    /// A Polarion Change, named by the web service operations; the plug reads none of its fields.
    /// </summary>
    [XmlTypeAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-types")]
    public class Change
    {
    }
}
