/*
 * Stores merge rules as a single JSON array in a configuration file and reads them back. The file
 * path is resolved once into a static field, and both the Read and Save implementations of
 * IStoreMergeRules use that same file whatever organization is passed. Read gives an empty array
 * instead of null.
 */
using System.IO;
using Newtonsoft.Json;

using Codice.CM.Server.MergeRules;

using WebAdmin.Configuration.Controllers;

namespace WebAdmin.Areas.Configuration.Controllers.MergeRules
{
    public class StoreMergeRules : IStoreMergeRules
    {
        MergeRule[] IStoreMergeRules.Read(string organization)
        {
            // A missing file counts as having no rules, so a fresh install reads as an empty list
            // instead of throwing.
            if (!File.Exists(mFile))
                return new MergeRule[0];

            MergeRule[] result = JsonConvert.DeserializeObject<MergeRule[]>(
                File.ReadAllText(mFile));
            // A file whose content is the JSON literal null deserializes to null, and the coalesce
            // keeps the never-null result.
            return result ?? new MergeRule[0];
        }

        void IStoreMergeRules.Save(string organization, MergeRule[] mergeRules)
        {
            // The file is overwritten in full, so the array passed in replaces every stored rule.
            File.WriteAllText(
                mFile,
                Newtonsoft.Json.JsonConvert.SerializeObject(mergeRules));
        }

        public bool Edit(string organization, int id, MergeRule mergeRule)
        {
            throw new System.NotImplementedException();
        }

        public MergeRule Create(string organization, MergeRule mergeRule)
        {
            throw new System.NotImplementedException();
        }

        public int[] Delete(string organization, int[] ids)
        {
            throw new System.NotImplementedException();
        }

        public void UpdateRepositoryName(uint orgId, string oldRepName, string newRepName)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Resolved once at type initialization and shared by every instance.
        /// </summary>
        static readonly string mFile = ConfigurationFiles.GetMergeRulesConfFilePath();
    }
}
