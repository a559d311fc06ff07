/*
 * XML shape of a Polarion project in the ProjectWebService types namespace: id, name and location
 * are read as child elements, and uri and unresolvable as attributes.
 */
using System.Xml.Serialization;

namespace PolarionPlug.ProjectApi
{
    /// <summary>
    /// A Polarion project.
    /// </summary>
    [XmlTypeAttribute(Namespace = "http://ws.polarion.com/ProjectWebService-types")]
    public class Project
    {
        [XmlElementAttribute(IsNullable = false)]
        public string id;

        [XmlElementAttribute(IsNullable = false)]
        public string name;

        [XmlElementAttribute(IsNullable = false)]
        public string location;

        [XmlAttributeAttribute()]
        public string uri;

        [XmlAttributeAttribute()]
        public bool unresolvable;
    }
}
