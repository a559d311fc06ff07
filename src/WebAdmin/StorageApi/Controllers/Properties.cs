/*
 * Validates and stores a fixed set of named properties on repository objects as attributes, each
 * tied to a known attribute GUID. ValidProperties, keyed case-insensitively, is the one table that
 * both ValidateProperties and DoStoreProperties consult; DatasetType is its only entry, with the
 * values internal and external. StoreProperties runs the write-abort check, then stores each pair
 * through AttributeOperations inside AuthenticatedCall.RunForOrganization; GetPropertyValue reads
 * one back by GUID.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using PlasticPipe.Server;
using WebAdmin.WebApi.Controllers.Queries;
using Codice.CM.Server;


namespace WebAdmin.StorageApi.Controllers
{
    public static class Properties
    {
        /// <summary>
        /// Null or empty input counts as valid. Every key must be known and every value must be one
        /// of its allowed values, both case-insensitively: datasettype=External passes,
        /// DatasetType=other fails, and an unknown key fails.
        /// </summary>
        public static bool ValidateProperties(Dictionary<string, string> properties)
        {
            if (properties == null || properties.Count == 0)
                return true;

            foreach (var keyValue in properties)
            {
                if (!ValidProperties.TryGetValue(keyValue.Key, out PropertyFields valueInfo))
                    return false;

                // Case insensitive to avoid different capitalization
                if (!valueInfo.PossibleValue.Contains(
                        keyValue.Value, StringComparer.OrdinalIgnoreCase))
                    return false;
            }

            return true;
        }

        public static void StoreProperties(
            string organization,
            RepositoryInfo repInfo,
            long srcObjId,
            Dictionary<string, string> properties,
            SEID user,
            PlasticMethodCall methodCall
            )
        {
            // Empty input returns before the write-abort check, so nothing is checked and nothing
            // is written.
            if (properties == null || properties.Count == 0)
                return;

            AbortWriteOperationIfNeeded.Check(organization, repInfo, methodCall);

            var orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            AuthenticatedCall.RunForOrganization(
                organization,
                user,
                methodCall,
                () => DoStoreProperties(
                    orgId,
                    repInfo.Id,
                    srcObjId,
                    properties,
                    user
                )
            );
        }

        public static string GetPropertyValue(
            string organization,
            RepId repId,
            Guid guid,
            long srcObjId,
            SEID user,
            PlasticMethodCall methodCall
            )
        {
            return AttributeOperations.GetAttributeValue(
                organization,
                repId,
                guid,
                srcObjId,
                user,
                methodCall);
        }

        /// <summary>
        /// Rejects unknown keys with an exception but does not check values; the key is stored as
        /// the caller spelled it, while the GUID comes from the table entry.
        /// </summary>
        static void DoStoreProperties(
            uint orgId,
            RepId repId,
            long srcObjId,
            Dictionary<string, string> properties,
            SEID user
            )
        {
            foreach (var keyValue in properties)
            {
                if (!ValidProperties.ContainsKey(keyValue.Key))
                    throw new Exception($"Invalid property '{keyValue.Key}'");

                AttributeOperations.DoStoreAttributeValue(
                    orgId,
                    repId,
                    keyValue.Key,
                    ValidProperties[keyValue.Key].Guid,
                    srcObjId,
                    keyValue.Value,
                    user);
            }
        }

        /// <summary>
        /// Attribute GUID plus the values accepted for one property.
        /// </summary>
        record PropertyFields(Guid Guid, string[] PossibleValue);

        public static class DatasetType
        {
            public const string Name = "DatasetType";

            const string ExternalValue = "external";
            const string InternalValue = "internal";

            public static readonly Guid Guid = new("87B8E11B-19A7-4DE6-94C4-8D969A629721");

            // At the moment we only have two possible values for this property
            internal static string[] PossibleValues = new string[]
            {
                InternalValue, ExternalValue
            };

            /// <summary>
            /// Case-insensitive match on external; null or any other value, internal included,
            /// gives false.
            /// </summary>
            public static bool IsExternal(string value)
            {
                return string.Compare(value, ExternalValue, StringComparison.OrdinalIgnoreCase) == 0;
            }
        }

        /// <summary>
        /// The ignore-case comparer makes lookups match keys whatever their capitalization, which
        /// both ValidateProperties and DoStoreProperties rely on.
        /// </summary>
        static readonly Dictionary<string, PropertyFields> ValidProperties = new(StringComparer.OrdinalIgnoreCase)
        {
            { DatasetType.Name, new PropertyFields(DatasetType.Guid, DatasetType.PossibleValues) },
        };
    }
}
