/*
 * Holds the install date, last-usage date and days-expired flag stored for an organization or a
 * repository, and converts them to and from stored text. ToString serializes the public fields to
 * XML and ciphers the result. The string constructor reverses this: it deciphers, deserializes
 * into a temporary instance and copies that instance's fields.
 */
using System;
using System.IO;
using System.Xml.Serialization;

using Codice.Utils;

namespace SecurityManager.License
{
    [Serializable]
    public class UsageInformation
    {
        const string KEY = "class";

        public DateTime InstallDate;
        public DateTime LastUsageDate;
        public bool LimitedDaysExpired;

        /// <summary>
        /// XmlSerializer needs this parameterless constructor and calls it during deserialization.
        /// </summary>
        public UsageInformation()
        {
        }

        public UsageInformation(DateTime installDate)
        {
            InstallDate = installDate;
            LastUsageDate = installDate;
            LimitedDaysExpired = false;
        }

        public UsageInformation(string data)
        {
            data = CryptoServices.GetClearPassword(data);

            TextReader reader = new StringReader(data);
            XmlSerializer serializer = new XmlSerializer(typeof(UsageInformation));
            UsageInformation usageInfo = (UsageInformation)serializer.Deserialize(reader);
            reader.Close();

            InstallDate = usageInfo.InstallDate;
            LastUsageDate = usageInfo.LastUsageDate;
            LimitedDaysExpired = usageInfo.LimitedDaysExpired;
        }

        public override string ToString()
        {
            StringWriter writer = new StringWriter();
            XmlSerializer serializer = new XmlSerializer(typeof(UsageInformation));
            serializer.Serialize(writer, this);
            writer.Close();
            return CryptoServices.GetCipherPassword(writer.ToString());
        }
    }
}
