using System.Xml.Serialization;

namespace PolarionPlug.TrackerApi
{
    /// <summary>
    /// A workflow action available on a work item, with the status it leads to.
    /// </summary>
    [XmlTypeAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-types")]
    public class WorkflowAction
    {
        [XmlElementAttribute(IsNullable = false)]
        public int actionId;

        [XmlElementAttribute(IsNullable = false)]
        public string actionName;

        [XmlElementAttribute(IsNullable = false)]
        public string nativeActionId;

        [XmlElementAttribute(IsNullable = false)]
        public EnumOptionId targetStatus;
    }
}
