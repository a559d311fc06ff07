/*
 * Plain shapes that XmlSerializer reads and writes for the list of server profiles, with XML
 * element names set by XmlType.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace Codice.Client.Common
{
    [XmlType(TypeName = "ServerProfile")]
    public class XmlServerProfile
    {
        public string Name;
        public string Server;
        public string WorkingMode;
        public string SecurityConfig;
        /// <summary>
        /// The serializer omits OnDemand on write, and the initializer restores it on read.
        /// </summary>
        [DefaultValue(ProfileConnectionType.OnDemand)]
        public ProfileConnectionType ConnectionType = ProfileConnectionType.OnDemand;
        /// <summary>
        /// A profile read without this element counts as the default.
        /// </summary>
        public bool IsDefault = true;
    }

    [XmlType(TypeName = "ServerProfileData")]
    public class XmlServerProfileData
    {
        public XmlServerProfile[] Profiles;
    }
}
