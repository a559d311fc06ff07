/*
 * Keeps, per object id, a foreign reference name and the changeset id it was last synced at. The
 * data lives in a dictionary mirrored to the text file reference.mapping.conf, one id:csetId:name
 * line per entry. Initialize fills the dictionary from the file before lookups. SaveMapping
 * appends a line for a new id and rewrites the whole file when an existing id changes, so
 * replacing a mapping does not leave a second line for the same id.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    public class ReferenceStorage
    {
        /// <summary>
        /// One parsed line of the mapping file.
        /// </summary>
        public struct Entry
        {
            public readonly int Id;
            public readonly int CsetId;
            public readonly string Name;

            internal Entry(int id, int csetId, string name)
            {
                Id = id;
                CsetId = csetId;
                Name = name;
            }
        }

        internal ReferenceStorage(string folder)
        {
            mFilePath = Path.Combine(folder, STORAGE_FILE);
        }

        /// <summary>
        /// Uses Dictionary.Add, so adding the same id twice throws.
        /// </summary>
        public void AddMappingForTesting(long brId, long lastSyncCsetId, string foreignRef)
        {
            mForeignReferences.Add((int)brId, new TranslatedForeignReference(foreignRef, lastSyncCsetId));
        }

        /// <summary>
        /// Does nothing when the file is missing. Lines are applied in order through CacheMapping,
        /// so a repeated id keeps the values from its last line.
        /// </summary>
        internal void Initialize()
        {
            if (!File.Exists(mFilePath))
                return;

            List<Entry> entries = Read(mFilePath);

            foreach (Entry storageEntry in entries)
            {
                CacheMapping(storageEntry.Id, storageEntry.Name, storageEntry.CsetId);
            }
        }

        /// <summary>
        /// Returns null when the id has no mapping.
        /// </summary>
        internal TranslatedForeignReference GetMapping(long objId)
        {
            TranslatedForeignReference result;
            if (TryGetMapping(objId, out result))
                return result;

            return null;
        }

        internal bool TryGetMapping(long objId, out TranslatedForeignReference result)
        {
            return mForeignReferences.TryGetValue((int)objId, out result);
        }

        /// <summary>
        /// Returns one changeset id per stored reference, so the list can hold the same changeset
        /// more than once.
        /// </summary>
        internal List<long> GetAllReferencedChangesets()
        {
            List<long> referenceChangesets =
                new List<long>(mForeignReferences.Count);

            foreach (TranslatedForeignReference foreignReference in mForeignReferences.Values)
                referenceChangesets.Add(foreignReference.CsetId);

            return referenceChangesets;
        }

        internal List<long> GetAllReferencePlasticIds()
        {
            List<long> result = new List<long>(
                mForeignReferences.Count);

            foreach (int refId in mForeignReferences.Keys)
                result.Add((long)refId);

            return result;
        }

        internal void SaveMapping(long objId, string foreignName, long csetId)
        {
            // If the object already exists we need to rewrite the whole file
            bool rewriteAllMappings = mForeignReferences.ContainsKey((int)objId);

            CacheMapping(objId, foreignName, csetId);

            if (!rewriteAllMappings)
            {
                WriteNewMapping(objId, foreignName, csetId);
                return;
            }

            WriteAllMappings();
        }

        void WriteNewMapping(long objId, string foreignName, long csetId)
        {
            using (StreamWriter stWriter = StreamBuilder.BuildAppendedStreamWriter(mFilePath))
            {
                stWriter.WriteLine(string.Concat(
                    objId, SEPARATOR, csetId, SEPARATOR, foreignName));
            }
        }

        /// <summary>
        /// Truncates the file and writes every cached mapping in the same id:csetId:name layout
        /// that TryParseLine reads.
        /// </summary>
        void WriteAllMappings()
        {
            using (StreamWriter stWriter = StreamBuilder.BuildOverwrittenStreamWriter(mFilePath))
            {
                foreach (var keyVal in mForeignReferences)
                {
                    stWriter.WriteLine(string.Concat(
                        keyVal.Key, SEPARATOR, keyVal.Value.CsetId,
                        SEPARATOR, keyVal.Value.Reference));
                }
            }
        }

        void CacheMapping(long objId, string foreignName, long csetId)
        {
            TranslatedForeignReference foreignRef = new TranslatedForeignReference(foreignName, csetId);
            mForeignReferences[(int)objId] = foreignRef;
        }

        /// <summary>
        /// Blank lines are skipped; a malformed line throws from TryParseLine and stops the whole
        /// read.
        /// </summary>
        public static List<Entry> Read(string file)
        {
            List<Entry> entries = new List<Entry>();

            using (StreamReader reader = StreamBuilder.BuildStreamReader(file))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Entry entry;
                    if (TryParseLine(line, out entry))
                        entries.Add(entry);
                }
            }

            return entries;
        }

        /// <summary>
        /// Splits a line at its first two colons; for example, 12:345:main gives id 12, changeset
        /// 345 and name main. Everything after the second colon is the name, so names may contain
        /// colons. Null or blank lines return false. A format exception is thrown when a colon is
        /// missing or ends the line, or when a number does not parse as int.
        /// </summary>
        static bool TryParseLine(string line, out Entry result)
        {
            result = new Entry(-1, -1, string.Empty);

            if (line == null)
                return false;

            line = line.Trim();
            if (line == string.Empty)
                return false;

            int firstSeparator = line.IndexOf(SEPARATOR);
            if (firstSeparator == -1 || firstSeparator == line.Length - 1)
                throw WrongFormatExceptionBuilder.BuildException(STORAGE_FILE, line);

            int objectId;
            if (!int.TryParse(line.Substring(0, firstSeparator), out objectId))
                throw WrongFormatExceptionBuilder.BuildException(STORAGE_FILE, line);

            // From here on, secondSeparator holds the first colon and firstSeparator moves to the
            // second one.
            int secondSeparator = firstSeparator;
            firstSeparator = line.IndexOf(SEPARATOR, firstSeparator + 1);
            if (firstSeparator == -1 || firstSeparator == line.Length - 1)
                throw WrongFormatExceptionBuilder.BuildException(STORAGE_FILE, line);

            int csetId;
            if (!int.TryParse(
                line.Substring(secondSeparator + 1, firstSeparator - secondSeparator - 1), out csetId))
                throw WrongFormatExceptionBuilder.BuildException(STORAGE_FILE, line);

            string referenceName = line.Substring(firstSeparator + 1);

            result = new Entry(objectId, csetId, referenceName);

            return true;
        }

        Dictionary<int, TranslatedForeignReference> mForeignReferences =
            new Dictionary<int, TranslatedForeignReference>();

        string mFilePath;

        const string STORAGE_FILE = "reference.mapping.conf";
        const char SEPARATOR = ':';

        /// <summary>
        /// Leaves mFilePath unset, so the instance has no backing file path.
        /// </summary>
        private ReferenceStorage()
        {
        }

        /// <summary>
        /// Only for testing
        /// </summary>
        public static ReferenceStorage BuildForTesting()
        {
            return new ReferenceStorage();
        }
    }
}
