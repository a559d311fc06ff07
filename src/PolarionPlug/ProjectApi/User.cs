/*
 * Holds a user for the project service's XML messages, with three string elements and two
 * attributes.
 */
using System.Xml.Serialization;

namespace PolarionPlug.ProjectApi
{
    /// <summary>
    /// A Polarion user.
    /// </summary>
    [XmlTypeAttribute(Namespace = "http://ws.polarion.com/ProjectWebService-types")]
    public class User
    {
        /// <summary>
        /// With IsNullable false, a null id is left out of the XML rather than sent as a nil
        /// element.
        /// </summary>
        [XmlElementAttribute(IsNullable = false)]
        public string id;

        [XmlElementAttribute(IsNullable = false)]
        public string name;

        [XmlElementAttribute(IsNullable = false)]
        public string email;

        [XmlAttributeAttribute()]
        public string uri;

        [XmlAttributeAttribute()]
        public bool unresolvable;
    }
}
