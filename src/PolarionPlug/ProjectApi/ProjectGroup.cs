using System.CodeDom.Compiler;
using System.Diagnostics;
using System.ServiceModel;
using System.Xml.Serialization;

namespace PolarionPlug.ProjectApi
{
    [GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [DebuggerStepThroughAttribute()]
    [XmlTypeAttribute(Namespace = "http://ws.polarion.com/ProjectWebService-types")]
    public class ProjectGroup
    {

        private string[] groupURIsField;

        private string locationField;

        private string nameField;

        private string parentURIField;

        private string[] projectIDsField;

        private string uriField;

        private bool unresolvableField;

        private bool unresolvableFieldSpecified;

        [XmlArrayAttribute(Order = 0)]
        [XmlArrayItemAttribute("SubterraURI", Namespace = "http://ws.polarion.com/types", IsNullable = false)]
        public string[] groupURIs
        {
            get
            {
                return this.groupURIsField;
            }
            set
            {
                this.groupURIsField = value;
            }
        }

        [XmlElementAttribute(Order = 1)]
        public string location
        {
            get
            {
                return this.locationField;
            }
            set
            {
                this.locationField = value;
            }
        }

        [XmlElementAttribute(Order = 2)]
        public string name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        [XmlElementAttribute(Order = 3)]
        public string parentURI
        {
            get
            {
                return this.parentURIField;
            }
            set
            {
                this.parentURIField = value;
            }
        }

        [XmlArrayAttribute(Order = 4)]
        [XmlArrayItemAttribute(Namespace = "http://ws.polarion.com/types", IsNullable = false)]
        public string[] projectIDs
        {
            get
            {
                return this.projectIDsField;
            }
            set
            {
                this.projectIDsField = value;
            }
        }

        [XmlAttributeAttribute()]
        public string uri
        {
            get
            {
                return this.uriField;
            }
            set
            {
                this.uriField = value;
            }
        }

        [XmlAttributeAttribute()]
        public bool unresolvable
        {
            get
            {
                return this.unresolvableField;
            }
            set
            {
                this.unresolvableField = value;
            }
        }

        [XmlIgnoreAttribute()]
        public bool unresolvableSpecified
        {
            get
            {
                return this.unresolvableFieldSpecified;
            }
            set
            {
                this.unresolvableFieldSpecified = value;
            }
        }
    }
}
