/*
 * Reads text line by line and returns what follows the first occurrence of a fixed key, for the
 * editor version or the cloud project id. Each call consumes the reader up to the matching line,
 * so a second call on the same reader only searches the lines after it.
 */
using System;
using System.IO;

namespace Codice.CM.Server.UnityProject
{
    internal static class ParseUnityProject
    {
        internal static string UnityVersion(TextReader fileContent)
        {
            return FromKey(UNITY_VERSION_KEY, fileContent);
        }

        internal static string CloudProjectId(TextReader fileContent)
        {
            return FromKey(CLOUD_PROJECT_ID_KEY, fileContent);
        }

        static string FromKey(string key, TextReader fileContent)
        {
            string line;
            while ((line = fileContent.ReadLine()) != null)
            {
                int indexOfKey = line.IndexOf(key);
                if (indexOfKey == -1)
                {
                    continue;
                }

                // The key may sit anywhere in the line and everything after it is kept, trimmed: "
                // m_EditorVersion:  x " gives "x". When no line holds the key, the loop ends at
                // end of input and the method returns null.
                return line.AsSpan(indexOfKey + key.Length).Trim().ToString();
            }

            return null;
        }

        const string UNITY_VERSION_KEY = "m_EditorVersion:";
        const string CLOUD_PROJECT_ID_KEY = "cloudProjectId:";
    }
}
