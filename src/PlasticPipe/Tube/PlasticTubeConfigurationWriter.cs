/*
 * Saves a configuration in the layout the reader parses: user:password on the first line, then the
 * server on a second line. The server line is left out when it equals the default name, so reading
 * the file back yields the same values.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;

namespace PlasticPipe.Tube
{
    public static class PlasticTubeConfigurationWriter
    {
        public static void WriteConfiguration(PlasticTubeConfiguration conf)
        {
            string filePath = PlasticTubeConfigurationReader.GetTubeConfigurationFilePath();

            List<string> authLines = new List<string>(2);

            authLines.Add(string.Format("{0}:{1}", conf.UserName, conf.Password));
            if (conf.Server != "tube.example")
                authLines.Add(conf.Server);

            File.WriteAllLines(filePath, authLines.ToArray());
        }
    }
}
