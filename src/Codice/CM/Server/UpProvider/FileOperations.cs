using System.Collections.Generic;
using System;
using System.IO;

namespace Codice.CM.Server.UpProvider
{
    /// <summary>
    /// Each method reads the whole file, closes it, then rewrites it in full.
    /// </summary>
    internal static class FileOperations
    {
        /// <summary>
        /// Removes a line from a file
        /// </summary>
        /// <param name="lineToDelete">Line to remove</param>
        /// <param name="file">File name</param>
        internal static void DeleteLineFromFile(string lineToDelete, string file)
        {
            List<string> lLines = new List<string>();
            
            // The reader is disposed before WriteAllLines reopens the same path for writing.
            using (StreamReader lStreamReader = BuildStreamReader(file))
            {
                string lLine;
                while ((lLine = lStreamReader.ReadLine()) != null)
                {
                    // Empty lines are dropped, and every line equal to lineToDelete is removed,
                    // not just the first. The comparison is case-sensitive and culture-aware.
                    if (lLine.Length > 0)
                        if (String.Compare(lineToDelete, lLine, false) != 0)
                            lLines.Add(lLine);
                }
            }
            // Rewrites the file as UTF-8 without a BOM, each kept line followed by a line break.
            File.WriteAllLines(file, lLines);            
        }

        /// <summary>
        /// Replaces a line with a new line in a file
        /// </summary>
        /// <param name="oldLine">Line to replace</param>
        /// <param name="newLine">New Line</param>
        /// <param name="file">File name</param>
        internal static void ReplaceLineInFile(string oldLine, string newLine, string file)
        {
            List<string> lLines = new List<string>();

            using (StreamReader lStreamReader = BuildStreamReader(file))
            {
                string lLine;
                while ((lLine = lStreamReader.ReadLine()) != null)
                {
                    if (lLine.Length > 0)
                    {
                        // Every matching line is replaced, and empty lines are dropped as in
                        // DeleteLineFromFile.
                        if (String.Compare(lLine, oldLine, false) == 0)
                            lLines.Add(newLine);
                        else
                            lLines.Add(lLine);
                    }
                }
            }
            File.WriteAllLines(file, lLines);
        }

        /// <summary>
        /// Looks for "oldInfo" and replaces it with "newInfo"
        /// </summary>
        /// <param name="oldInfo">String to replace</param>
        /// <param name="newInfo">New String</param>
        /// <param name="fileName">File name</param>
        internal static void ReplaceInfoInFile(string oldInfo, string newInfo, string fileName)
        {
            string lFileContent;

            using (StreamReader lStreamReader = BuildStreamReader(fileName))
            {
                lFileContent = lStreamReader.ReadToEnd();
            }
            
            // FileMode.Create truncates the file, so the content must already be fully read.
            using (StreamWriter lStreamWriter = BuildStreamWriter(fileName, false))
            {
                // Ordinal replacement of every substring occurrence: "ana" to "eva" also turns
                // "mariana" into "marieva". An empty oldInfo throws ArgumentException.
                lStreamWriter.Write(lFileContent.Replace(oldInfo, newInfo));
            }
        }

        /// <summary>
        /// Builds a StreamWriter
        /// </summary>
        /// <param name="path">Path to open the stream</param>
        /// <param name="bAppend">Is the stream to be opened for appending</param>
        /// <returns>StreamWriter Handle</returns>
        internal static StreamWriter BuildStreamWriter(string path, bool bAppend)
        {
            // Append creates a missing file and writes at its end; Create truncates an existing
            // one.
            FileMode lFileMode = bAppend ? FileMode.Append : FileMode.Create;

            return new StreamWriter(new FileStream(path, lFileMode, FileAccess.Write));
        }

        /// <summary>
        /// Builds a StreamReader for the given file.
        /// </summary>
        /// <param name="path">Path of the stream to read</param>
        /// <returns>StreamReader</returns>
        internal static StreamReader BuildStreamReader(string path)
        {
            // Throws FileNotFoundException for a missing file. The encoding is detected from a
            // BOM, otherwise UTF-8.
            return new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read));
        }
    }
}
