/*
 * Reads and writes the server settings as XML with XmlSerializer.
 */
using System.IO;
using System.Xml.Serialization;

using Codice.CM.Server;

namespace WebAdmin.Configuration.Controllers
{
    internal static class ServerConfigDataFile
    {
        internal static ServerConfigData Load(string filename)
        {
            // A missing file and a zero-length one both yield a new default object instead of a
            // deserialization error, so a first load with no file still works.
            if (!File.Exists(filename))
                return new ServerConfigData();

            using (FileStream file = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                if (file.Length == 0)
                    return new ServerConfigData();

                var serializer = new XmlSerializer(typeof(ServerConfigData));
                return (ServerConfigData)serializer.Deserialize(file);
            }
        }

        internal static void Save(string filename, ServerConfigData data)
        {
            // FileMode.Create truncates an existing file, so the whole file is replaced by the
            // serialized object.
            using (FileStream file = new FileStream(filename, FileMode.Create, FileAccess.Write))
            {
                var serializer = new XmlSerializer(typeof(ServerConfigData));
                serializer.Serialize(file, data);
            }
        }
    }
}
