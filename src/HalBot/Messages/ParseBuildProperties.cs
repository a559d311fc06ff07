/*
 * Converts between a flat string dictionary of build properties and the typed BuildProperties
 * object, and handles secrets that travel in the same dictionary under a "secret." key prefix.
 * GetProperties and ToDictionary map the same seven keys from PropertyKey in opposite directions.
 * AddSecrets writes secrets in with the prefix added, GetSecrets reads them back with the prefix
 * removed, and MaskSecrets produces a copy in which every prefixed value is replaced by a fixed
 * mask.
 */
using System;
using System.Collections.Generic;

namespace HalBot.Messages
{
    public class BuildProperties
    {
        public string BuildNumber { get; set; }
        public string BuildName { get; set; }
        public string BuildType { get; set; }
        public string TaskNumber { get; set; }
        public string BranchName { get; set; }
        public string BranchHead { get; set; }
        public string ReleaseNotes { get; set; }
    }

    public static class ParseBuildProperties
    {
        const string SECRET_PREFIX = "secret.";
        const string MASKED_SECRET_VALUE = "********";

        /// <summary>
        /// Reads only the seven known keys, so secret entries and any other keys are ignored; a
        /// missing key and an empty value both give null, so callers never see an empty string
        /// here.
        /// </summary>
        public static BuildProperties GetProperties(
            Dictionary<string, string> dictionary)
        {
            BuildProperties buildProperties = new BuildProperties();

            buildProperties.BuildNumber = GetValue(
                dictionary, PropertyKey.BuildNumber);
            buildProperties.BuildName = GetValue(
                dictionary, PropertyKey.BuildName);
            buildProperties.TaskNumber = GetValue(
                dictionary, PropertyKey.TaskNumber);
            buildProperties.BranchName = GetValue(
                dictionary, PropertyKey.BranchName);
            buildProperties.BranchHead = GetValue(
                dictionary, PropertyKey.BranchHead);
            buildProperties.ReleaseNotes = GetValue(
                dictionary, PropertyKey.ReleaseNotes);
            buildProperties.BuildType = GetValue(
                dictionary, PropertyKey.BuildType);

            return buildProperties;
        }

        /// <summary>
        /// Writes every key even when its property is null, so the result always has seven entries;
        /// a round trip turns an empty value into null, e.g. buildName "" becomes null after
        /// GetProperties and stays null here.
        /// </summary>
        public static Dictionary<string, string> ToDictionary(BuildProperties properties)
        {
            return new Dictionary<string, string>
            {
                { PropertyKey.BuildNumber, properties.BuildNumber },
                { PropertyKey.BuildName, properties.BuildName },
                { PropertyKey.TaskNumber, properties.TaskNumber },
                { PropertyKey.BranchName, properties.BranchName },
                { PropertyKey.BranchHead, properties.BranchHead },
                { PropertyKey.ReleaseNotes, properties.ReleaseNotes },
                { PropertyKey.BuildType, properties.BuildType }
            };
        }

        /// <summary>
        /// Changes the caller's dictionary in place; the indexer overwrites an existing entry with
        /// the same prefixed key, e.g. secret "token" is stored as "secret.token" and replaces any
        /// earlier value there.
        /// </summary>
        public static void AddSecrets(
            Dictionary<string, string> properties,
            IReadOnlyDictionary<string, string> secrets)
        {
            foreach (KeyValuePair<string, string> kvp in secrets)
            {
                properties[SECRET_PREFIX + kvp.Key] = kvp.Value;
            }
        }

        /// <summary>
        /// Inverse of AddSecrets: "secret.token" comes back as "token"; since the same fixed prefix
        /// is removed from keys that are already distinct, the stripped keys stay distinct for Add.
        /// </summary>
        public static Dictionary<string, string> GetSecrets(
            Dictionary<string, string> dictionary)
        {
            Dictionary<string, string> secrets = new();

            foreach (KeyValuePair<string, string> kvp in dictionary)
            {
                if (IsSecret(kvp.Key))
                {
                    secrets.Add(
                        kvp.Key.Substring(SECRET_PREFIX.Length),
                        kvp.Value);
                }
            }

            return secrets;
        }

        /// <summary>
        /// Returns a new dictionary and leaves the input untouched; keys are kept as they are,
        /// prefix included, and only the values of prefixed keys are replaced.
        /// </summary>
        public static Dictionary<string, string> MaskSecrets(
            IReadOnlyDictionary<string, string> dictionary)
        {
            Dictionary<string, string> secrets = new();

            foreach (KeyValuePair<string, string> kvp in dictionary)
            {
                secrets.Add(
                    kvp.Key,
                    IsSecret(kvp.Key)
                        ? MASKED_SECRET_VALUE
                        : kvp.Value);
            }

            return secrets;
        }

        /// <summary>
        /// The ordinal comparison is case-sensitive, so "Secret.token" is not treated as a secret.
        /// </summary>
        static bool IsSecret(string propertyKey)
        {
            return propertyKey.StartsWith(
                SECRET_PREFIX,
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Collapses a missing key and an empty value into null.
        /// </summary>
        static string GetValue(
            Dictionary<string, string> dictionary,
            string key)
        {
            if (!dictionary.TryGetValue(key, out string value))
                return null;

            if (string.IsNullOrEmpty(value))
                return null;

            return value;
        }

        /// <summary>
        /// The key names shared by GetProperties and ToDictionary, so the two stay symmetric.
        /// </summary>
        static class PropertyKey
        {
            internal const string BuildNumber = "buildNumber";
            internal const string BuildName = "buildName";
            internal const string BuildType = "buildType";
            internal const string TaskNumber = "taskNumber";
            internal const string BranchName = "branchName";
            internal const string BranchHead = "branchHead";
            internal const string ReleaseNotes = "releaseNotes";
        }
    }
}
