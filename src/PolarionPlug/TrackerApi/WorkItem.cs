/*
 * Maps a Polarion work item to and from the tracker web service XML: a null element field is left
 * out of the output, and the two attributes are written on the item element itself.
 */
using System.Xml.Serialization;

namespace PolarionPlug.TrackerApi
{
    /// <summary>
    /// A Polarion work item; the plug reads and writes these fields and lets the others pass.
    /// </summary>
    [XmlTypeAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-types")]
    public class WorkItem
    {
        [XmlElementAttribute(IsNullable = false)]
        public string id;

        [XmlElementAttribute(IsNullable = false)]
        public string title;

        [XmlElementAttribute(IsNullable = false)]
        public Text description;

        [XmlElementAttribute(IsNullable = false)]
        public EnumOptionId status;

        [XmlElementAttribute(IsNullable = false)]
        public EnumOptionId type;

        [XmlElementAttribute(IsNullable = false)]
        public EnumOptionId severity;

        [XmlElementAttribute(IsNullable = false)]
        public EnumOptionId resolution;

        [XmlAttributeAttribute()]
        public string uri;

        /// <summary>
        /// Being a bool, it is written on every serialization, as "false" when it was never set.
        /// </summary>
        [XmlAttributeAttribute()]
        public bool unresolvable;
    }
}
