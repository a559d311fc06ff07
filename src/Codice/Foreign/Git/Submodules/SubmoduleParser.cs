/*
 * Reads and writes .gitmodules files. Parsing runs line by line: a section header starting with
 * "submodule" opens a new Submodule, any later header closes it, and the path and url lines in
 * between fill its fields. Text after ";" or "#" in a value is dropped. Writing emits one section
 * per submodule, named after its Path, followed by its path and url fields.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Codice.Foreign.Git.Submodules
{
    public static class SubmoduleParser
    {
        /// <summary>
        /// Submodules file name.
        /// </summary>
        public const string SUBMODULES_FILE_NAME = ".gitmodules";

        // [SUBMODULE_SECTION_PREFIX "SUBMODULE_NAME"]
        //      PATH_FIELD_KEY = relative/path
        //      URL_FIELD_KEY = url

        private const char SECTION_BEGIN_TOKEN = '[';
        /// <summary>
        /// Matched as a prefix of the header text, so any header starting with "submodule" opens a
        /// submodule.
        /// </summary>
        private const string SUBMODULE_SECTION_PREFIX = "submodule";

        /// <summary>
        /// Field keys are also matched by prefix: any trimmed line starting with "path" or "url"
        /// counts as that field.
        /// </summary>
        private const string PATH_FIELD_KEY = "path";
        private const string URL_FIELD_KEY = "url";

        private const char FIELD_SEPARATOR = '=';
        private const char COMMENT_PREFIX_I = ';';
        private const char COMMENT_PREFIX_II = '#';

        private const string SUBMODULE_SECTION_WRITABLE_FORMAT = "[submodule \"{0}\"]";
        private const string FIELD_WRITABLE_FORMAT = "\t{0} = {1}";

        /// <summary>
        /// Parse a .gitmodules file. If the given file name does not exist, it is created as empty file.
        /// </summary>
        public static IList<Submodule> GetSubmodules(string filePath)
        {
            // OpenOrCreate creates a missing file, which then parses to an empty list.
            using (Stream stream = new FileStream(filePath, FileMode.OpenOrCreate))
                return GetSubmodules(stream);
        }

        /// <summary>
        /// Write the submodules to the given .gitmodules file.
        /// </summary>
        public static void WriteSubmodules(string submodulesFile, IList<Submodule> submodules)
        {
            // The writer truncates the file first, so a null list leaves it empty.
            using (var writer = new StreamWriter(submodulesFile))
            {
                if (submodules == null)
                    return;

                foreach (Submodule submodule in submodules)
                    WriteSubmodule(submodule, writer);
            }
        }

        internal static IList<Submodule> GetSubmodules(Stream content)
        {
            IList<Submodule> submodules = new List<Submodule>();

            using (StreamReader reader = new StreamReader(content))
            {
                Submodule currentSubmodule = null;

                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Trimming lets indented fields and headers match, and empty lines are skipped
                    // before IsSectionHeader reads line[0].
                    line = line.Trim();

                    if (line == string.Empty)
                        continue;

                    // Every header closes the current submodule. A header for another section
                    // leaves currentSubmodule null, so its fields are ignored until the next
                    // submodule header.
                    if (IsSectionHeader(line))
                    {
                        if (currentSubmodule != null)
                        {
                            submodules.Add(currentSubmodule);
                            currentSubmodule = null;
                        }

                        if (IsSubmoduleSection(line))
                            currentSubmodule = new Submodule();
                    }
                    else if (currentSubmodule != null)
                    {
                        // A repeated path or url line replaces the earlier value.
                        if (IsPathField(line))
                            currentSubmodule.Path = GetFieldValue(line);
                        else if (IsUrlField(line))
                            currentSubmodule.Url = GetFieldValue(line);
                    }
                }

                // The last submodule has no closing header and is added here.
                if (currentSubmodule != null)
                    submodules.Add(currentSubmodule);
            }

            return submodules;
        }

        static void WriteSubmodule(Submodule submodule, StreamWriter writer)
        {
            // The section name is written from Path, not from the name originally read.
            writer.WriteLine(SUBMODULE_SECTION_WRITABLE_FORMAT, submodule.Path);
            writer.WriteLine(FIELD_WRITABLE_FORMAT, PATH_FIELD_KEY, submodule.Path);
            writer.WriteLine(FIELD_WRITABLE_FORMAT, URL_FIELD_KEY, submodule.Url);
        }

        private static bool IsSubmoduleSection(string line)
        {
            // Drops the "[" and any spaces after it, so "[ submodule \"x\"]" is accepted too.
            string sectionName = line.Substring(1).TrimStart();
            return sectionName.StartsWith(SUBMODULE_SECTION_PREFIX);
        }

        private static bool IsPathField(string line)
        {
            return line.StartsWith(PATH_FIELD_KEY);
        }

        private static bool IsUrlField(string line)
        {
            return line.StartsWith(URL_FIELD_KEY);
        }

        private static string GetFieldValue(string line)
        {
            // Example: "url = ../lib # mirror" gives "../lib". A line without "=" gives an empty
            // string.
            int value_pos = line.IndexOf(FIELD_SEPARATOR);

            if (value_pos < 0)
                return string.Empty;

            value_pos += 1; // Move after separator

            // Comment characters are searched only after the separator, so they can appear in the
            // key part without effect.
            int comment_pos = line.IndexOfAny(new char[] {COMMENT_PREFIX_I, COMMENT_PREFIX_II}, value_pos);

            if (comment_pos < 0)
                return line.Substring(value_pos).Trim();

            return line.Substring(value_pos, comment_pos - value_pos).Trim();
        }

        private static bool IsSectionHeader(string line)
        {
            // Relies on the caller having skipped empty lines, so index 0 exists.
            return line[0] == SECTION_BEGIN_TOKEN;
        }
    }
}
