/*
 * Builds lazy lists of descriptors for the storage files that are verified per organization and
 * per repository, and holds the checks that verify locked storage files and string references.
 * Each descriptor pairs a deferred file getter with its path and a check delegate; memory-mapped
 * descriptors also carry a record size and the strings files whose offsets are stored inside each
 * record. Enumerating only builds descriptors: the shown checks call TryGetFile themselves, so a
 * file is opened only when its check runs. Checks receive the descriptor and an
 * IVerifyJetIntegrityProgress sink, report read failures through it and return false, and in the
 * locked-file checks a null file passes.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

using DatalayerFs.Cloud;
using DatalayerFs.Serializers;
using Codice.LogWrapper;

namespace DatalayerFs
{
    internal partial class VerifyJetFileIntegrity
    {
        /// <summary>
        /// Source of both the file getters and the Paths used to build each descriptor's FilePath.
        /// Every lambda below captures it, so it must stay usable for as long as the enumerated
        /// descriptors are checked.
        /// </summary>
        readonly StorageFiles mStorageFiles;

        /// <summary>
        /// Stores the storage accessor as given; no file is touched here.
        /// </summary>
        internal VerifyJetFileIntegrity(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        /// <summary>
        /// Iterator: descriptors are created one at a time as the caller enumerates, and each
        /// enumeration creates new descriptor objects. FilePath is computed from Paths when a
        /// descriptor is yielded, but the file itself is fetched only when TryGetFile is invoked.
        /// The lambdas capture orgId, so a descriptor always refers to the organization it was
        /// built for.
        /// </summary>
        internal IEnumerable<MemoryMappedFileInfo> GetRepositoriesMemoryMappedFiles(uint orgId)
        {
            // A 50-byte record whose 4-byte Uint name offset sits at byte 44, so it fills bytes 44
            // to 47 of every record.
            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.GetRepositoriesFile(orgId),
                FilePath = mStorageFiles.Paths.GetRepositoriesFile(orgId),
                StructSize = 50,
                StringsFiles = new[]
                {
                    new MemoryMappedFileInfo.StringsFile
                    {
                        // GetFile returns the LockedStorageFile that holds the strings; the record
                        // field at StringFieldOffset gives the position inside this file.
                        GetFile = () => mStorageFiles.GetRepositoryNamesFile(orgId),
                        FilePath = mStorageFiles.Paths.GetRepositoryNamesFile(orgId),
                        StringFieldOffset = 44,
                        StringFieldType = MemoryMappedFileInfo.StringsFile.OffsetFieldType.Uint,
                    }
                },
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            // Records with no strings file keep the default empty StringsFiles array, so a check
            // can loop over it without a null test.
            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.GetRepositoriesAclFile(orgId),
                FilePath = mStorageFiles.Paths.GetRepositoriesAclFile(orgId),
                StructSize = 8,
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.GetRepositoriesAclEntryFile(orgId),
                FilePath = mStorageFiles.Paths.GetRepositoriesAclEntryFile(orgId),
                StructSize = 28,
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.GetRepositoriesAclInheritanceEntryFile(orgId),
                FilePath = mStorageFiles.Paths.GetRepositoriesAclInheritanceEntryFile(orgId),
                StructSize = 12,
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            // A 5-byte record with no string references; the same size is used for the
            // per-repository subscriptions file below.
            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetServerSubscriptionsFile(orgId),
                FilePath = mStorageFiles.Paths.GetServerSubscriptionsFile(orgId),
                StructSize = 5,
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            // The Uint at byte 16 of each 28-byte record takes bytes 16 to 19. The purge
            // extensions strings file is also referenced by the purge revisions descriptor that
            // follows, so both descriptors point at the same strings file.
            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetPurgeFileTypesFile(orgId),
                FilePath = mStorageFiles.Paths.GetPurgeFileTypesFile(orgId),
                StructSize = 28,
                StringsFiles = new[]
                {
                    new MemoryMappedFileInfo.StringsFile
                    {
                        // Same strings file as the second entry of the purge revisions descriptor,
                        // reached through the same getter and path.
                        GetFile = () => mStorageFiles.GetPurgeExtensionsFile(orgId),
                        FilePath = mStorageFiles.Paths.GetPurgeExtensionsFile(orgId),
                        StringFieldOffset = 16,
                        StringFieldType = MemoryMappedFileInfo.StringsFile.OffsetFieldType.Uint,
                    }
                },
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            // In this 45-byte record the Long offset takes bytes 16 to 23 and the Uint takes bytes
            // 24 to 27.
            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetPurgeRevisionsFile(orgId),
                FilePath = mStorageFiles.Paths.GetPurgeRevisionsFile(orgId),
                StructSize = 45,
                StringsFiles = new[]
                {
                    new MemoryMappedFileInfo.StringsFile
                    {
                        // A record can reference more than one strings file. Each entry names its
                        // own field offset and width: here an 8-byte offset at byte 16 and a
                        // 4-byte offset at byte 24.
                        GetFile = () => mStorageFiles.GetPurgePathsFile(orgId),
                        FilePath = mStorageFiles.Paths.GetPurgePathsFile(orgId),
                        StringFieldOffset = 16,
                        StringFieldType = MemoryMappedFileInfo.StringsFile.OffsetFieldType.Long,
                    },
                    new MemoryMappedFileInfo.StringsFile
                    {
                        GetFile = () => mStorageFiles.GetPurgeExtensionsFile(orgId),
                        FilePath = mStorageFiles.Paths.GetPurgeExtensionsFile(orgId),
                        StringFieldOffset = 24,
                        StringFieldType = MemoryMappedFileInfo.StringsFile.OffsetFieldType.Uint,
                    },
                },
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            // Declared with a record size only, so its check sees no strings files.
            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetPurgesFile(orgId),
                FilePath = mStorageFiles.Paths.GetPurgesFile(orgId),
                StructSize = 56,
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            // The 8-byte Long at byte 12 takes bytes 12 to 19, ending exactly at the 20-byte
            // record boundary.
            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetWorkspaceSharesFile(orgId),
                FilePath = mStorageFiles.Paths.GetWorkspaceSharesFile(orgId),
                StructSize = 20,
                StringsFiles = new[]
                {
                    new MemoryMappedFileInfo.StringsFile
                    {
                        // Offsets read from workspace share records are resolved against this
                        // file.
                        GetFile = () => mStorageFiles.GetWorkspaceShareNamesFile(orgId),
                        FilePath = mStorageFiles.Paths.GetWorkspaceShareNamesFile(orgId),
                        StringFieldOffset = 12,
                        StringFieldType = MemoryMappedFileInfo.StringsFile.OffsetFieldType.Long,
                    },
                },
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            // The smallest record size in this list at 4 bytes; no string references.
            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetAccessTokenAllowlistFile(orgId),
                FilePath = mStorageFiles.Paths.GetAccessTokenAllowlistFile(orgId),
                StructSize = 4,
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            // The 8-byte Long at byte 44 takes bytes 44 to 51, the last bytes of the 52-byte
            // record.
            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetAccessTokensFile(orgId),
                FilePath = mStorageFiles.Paths.GetAccessTokensFile(orgId),
                StructSize = 52,
                StringsFiles = new[]
                {
                    new MemoryMappedFileInfo.StringsFile
                    {
                        GetFile = () => mStorageFiles.GetAccessTokensDescriptionsFile(orgId),
                        FilePath = mStorageFiles.Paths.GetAccessTokensDescriptionsFile(orgId),
                        StringFieldOffset = 44,
                        StringFieldType = MemoryMappedFileInfo.StringsFile.OffsetFieldType.Long,
                    }
                },
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };
        }

        /// <summary>
        /// Locked storage files carry no record size; each names the check that parses its own
        /// layout.
        /// </summary>
        internal IEnumerable<LockedStorageFileInfo> GetRepositoriesLockedStorageFiles(uint orgId)
        {
            // The repositories seid file is checked row by row through VerifySeidFile.
            yield return new LockedStorageFileInfo
            {
                TryGetFile = () => mStorageFiles.GetRepositoriesSeidFile(orgId),
                FilePath = mStorageFiles.Paths.GetRepositoriesSeidFile(orgId),
                CheckIntegrity = Checks.VerifySeidFile
            };

            // The triggers file goes through the row-based check with TriggerReader.ReadNext as
            // the row parser.
            yield return new LockedStorageFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoriesTriggersFile(orgId),
                FilePath = mStorageFiles.Paths.GetRepositoriesTriggersFile(orgId),
                CheckIntegrity = Checks.VerifyTriggersFile
            };

            // Only when orgId is 0 is the repositories object id descriptor yielded; for any other
            // organization the sequence ends after the triggers file.
            if (orgId == 0u)
            {
                // Both getters here take no organization argument, so the same descriptor is
                // produced whenever orgId is 0.
                yield return new LockedStorageFileInfo
                {
                    TryGetFile = () => mStorageFiles.GetRepositoriesObjectIdFile(),
                    FilePath = mStorageFiles.Paths.GetRepositoriesObjectIdFile(),
                    CheckIntegrity = Checks.VerifySequenceFile
                };
            }
        }

        /// <summary>
        /// Same lazy pattern as the organization list, with every lambda capturing both orgId and
        /// repId.
        /// </summary>
        internal IEnumerable<MemoryMappedFileInfo> GetRepositoryMemoryMappedFiles(uint orgId, RepId repId)
        {
            // Shares the 5-byte record size of the organization-level subscriptions file.
            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositorySubscriptionsFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositorySubscriptionsFile(orgId, repId),
                StructSize = 5,
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryObjectSubscriptionsFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryObjectSubscriptionsFile(orgId, repId),
                StructSize = 10,
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            // Uses the same 28-byte record size as the organization-level ACL entry file.
            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryAclEntryFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryAclEntryFile(orgId, repId),
                StructSize = 28,
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.GetRepositoryAclInheritanceEntryFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryAclInheritanceEntryFile(orgId, repId),
                StructSize = 12,
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            // The Long at byte 36 takes bytes 36 to 43 and fills the rest of the 44-byte record.
            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryAttributesFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryAttributesFile(orgId, repId),
                StructSize = 44,
                StringsFiles = new[]
                {
                    new MemoryMappedFileInfo.StringsFile
                    {
                        // Attribute records resolve their name offset against this file.
                        GetFile = () => mStorageFiles.GetRepositoryAttributeNamesFile(orgId, repId),
                        FilePath = mStorageFiles.Paths.GetRepositoryAttributeNamesFile(orgId, repId),
                        StringFieldOffset = 36,
                        StringFieldType = MemoryMappedFileInfo.StringsFile.OffsetFieldType.Long,
                    }
               },
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            // The Long at byte 44 takes bytes 44 to 51 of the 52-byte record, so the offset is its
            // last field.
            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryAttributeRealizationsFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryAttributeRealizationsFile(orgId, repId),
                StructSize = 52,
                StringsFiles = new[]
                {
                    new MemoryMappedFileInfo.StringsFile
                    {
                        GetFile = () => mStorageFiles.GetRepositoryAttributeRealizationValuesFile(orgId, repId),
                        FilePath = mStorageFiles.Paths.GetRepositoryAttributeRealizationValuesFile(orgId, repId),
                        StringFieldOffset = 44,
                        StringFieldType = MemoryMappedFileInfo.StringsFile.OffsetFieldType.Long,
                    }
                },
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            // A 53-byte record with no strings file.
            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryChangesetsFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryChangesetsFile(orgId, repId),
                StructSize = 53,
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            // Same 52-byte size as realizations but with the Long name offset at byte 36, leaving
            // bytes 44 to 51 after it.
            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryBranchesFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryBranchesFile(orgId, repId),
                StructSize = 52,
                StringsFiles = new[]
                {
                    new MemoryMappedFileInfo.StringsFile
                    {
                        GetFile = () => mStorageFiles.GetRepositoryBranchNamesFile(orgId, repId),
                        FilePath = mStorageFiles.Paths.GetRepositoryBranchNamesFile(orgId, repId),
                        StringFieldOffset = 36,
                        StringFieldType = MemoryMappedFileInfo.StringsFile.OffsetFieldType.Long,
                    }
                },
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            // A 48-byte record whose Long name offset at byte 36 ends at byte 43.
            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryLabelsFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryLabelsFile(orgId, repId),
                StructSize = 48,
                StringsFiles = new[]
                {
                    new MemoryMappedFileInfo.StringsFile
                    {
                        GetFile = () => mStorageFiles.GetRepositoryLabelNamesFile(orgId, repId),
                        FilePath = mStorageFiles.Paths.GetRepositoryLabelNamesFile(orgId, repId),
                        StringFieldOffset = 36,
                        StringFieldType = MemoryMappedFileInfo.StringsFile.OffsetFieldType.Long,
                    }
                },
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            // A 33-byte record with no strings file.
            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryItemsFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryItemsFile(orgId, repId),
                StructSize = 33,
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryRevisionsIndexFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryRevisionsIndexFile(orgId, repId),
                StructSize = 12,
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            // The largest record size in the per-repository list without a strings file, at 74
            // bytes.
            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryRevisionsDataFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryRevisionsDataFile(orgId, repId),
                StructSize = 74,
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            // Same layout as attributes: a 44-byte record ending in a Long offset at byte 36.
            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryLinksFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryLinksFile(orgId, repId),
                StructSize = 44,
                StringsFiles = new[]
                {
                    new MemoryMappedFileInfo.StringsFile
                    {
                        GetFile = () => mStorageFiles.GetRepositoryLinkNamesFile(orgId, repId),
                        FilePath = mStorageFiles.Paths.GetRepositoryLinkNamesFile(orgId, repId),
                        StringFieldOffset = 36,
                        StringFieldType = MemoryMappedFileInfo.StringsFile.OffsetFieldType.Long,
                    }
                },
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryLinkRealizationsFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryLinkRealizationsFile(orgId, repId),
                StructSize = 44,
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryRevisionMergesFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryRevisionMergesFile(orgId, repId),
                StructSize = 18,
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryChildItemIndexFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryChildItemIndexFile(orgId, repId),
                StructSize = 12,
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            // Unlike every other descriptor here, this one is checked by CheckTreesFileIntegrity
            // rather than CheckMemoryMappedFileIntegrity.
            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryChildItemDataFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryChildItemDataFile(orgId, repId),
                StructSize = 11,
                StringsFiles = new[]
                {
                    new MemoryMappedFileInfo.StringsFile
                    {
                        // The name reference is a 4-byte unsigned offset stored at byte 5 of each
                        // 11-byte record.
                        GetFile = () => mStorageFiles.GetRepositoryItemNameFile(orgId, repId),
                        FilePath = mStorageFiles.Paths.GetRepositoryItemNameFile(orgId, repId),
                        StringFieldOffset = 5,
                        StringFieldType = MemoryMappedFileInfo.StringsFile.OffsetFieldType.Uint,
                    }
                },
                CheckIntegrity = Checks.CheckTreesFileIntegrity
            };

            // References and the replication log share the 21-byte record size but are separate
            // files with separate paths.
            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryReferencesFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryReferencesFile(orgId, repId),
                StructSize = 21,
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryReplicationLogFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryReplicationLogFile(orgId, repId),
                StructSize = 21,
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            // The Uint at byte 28 takes bytes 28 to 31, the end of the 32-byte record.
            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositorySecuredItemsFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositorySecuredItemsFile(orgId, repId),
                StructSize = 32,
                StringsFiles = new[]
                {
                    new MemoryMappedFileInfo.StringsFile
                    {
                        GetFile = () => mStorageFiles.GetRepositorySecuredItemTagsFile(orgId, repId),
                        FilePath = mStorageFiles.Paths.GetRepositorySecuredItemTagsFile(orgId, repId),
                        StringFieldOffset = 28,
                        StringFieldType = MemoryMappedFileInfo.StringsFile.OffsetFieldType.Uint,
                    }
                },
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryReplicationLogMappingFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryReplicationLogMappingFile(orgId, repId),
                StructSize = 12,
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            // In a 61-byte record the Long title offset at byte 40 takes bytes 40 to 47.
            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryReviewsFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryReviewsFile(orgId, repId),
                StructSize = 61,
                StringsFiles = new[]
                {
                    new MemoryMappedFileInfo.StringsFile
                    {
                        GetFile = () => mStorageFiles.GetRepositoryReviewTitlesFile(orgId, repId),
                        FilePath = mStorageFiles.Paths.GetRepositoryReviewTitlesFile(orgId, repId),
                        StringFieldOffset = 40,
                        StringFieldType = MemoryMappedFileInfo.StringsFile.OffsetFieldType.Long,
                    }
                },
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            // Same offset position as reviews, byte 40, in a larger 69-byte record.
            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryReviewCommentsFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryReviewCommentsFile(orgId, repId),
                StructSize = 69,
                StringsFiles = new[]
                {
                    new MemoryMappedFileInfo.StringsFile
                    {
                        GetFile = () => mStorageFiles.GetRepositoryReviewCommentSpecsFile(orgId, repId),
                        FilePath = mStorageFiles.Paths.GetRepositoryReviewCommentSpecsFile(orgId, repId),
                        StringFieldOffset = 40,
                        StringFieldType = MemoryMappedFileInfo.StringsFile.OffsetFieldType.Long,
                    }
                },
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryReviewUsersFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryReviewUsersFile(orgId, repId),
                StructSize = 10,
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryReviewProgressFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryReviewProgressFile(orgId, repId),
                StructSize = 25,
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryReviewProgressDetailFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryReviewProgressDetailFile(orgId, repId),
                StructSize = 17,
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };

            // Three strings files hang off one 70-byte record, with 8-byte offsets at bytes 16, 24
            // and 32.
            yield return new MemoryMappedFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetUvcsConnectionsFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetUvcsConnectionsFile(orgId, repId),
                StructSize = 70,
                StringsFiles = new[]
                {
                    new MemoryMappedFileInfo.StringsFile
                    {
                        // Each of the three entries is checked against its own strings file, so
                        // one record can fail on one file and pass on the others.
                        GetFile = () => mStorageFiles.GetUvcsConnectionNamesFile(orgId, repId),
                        FilePath = mStorageFiles.Paths.GetUvcsConnectionNamesFile(orgId, repId),
                        StringFieldOffset = 16,
                        StringFieldType = MemoryMappedFileInfo.StringsFile.OffsetFieldType.Long,
                    },
                    new MemoryMappedFileInfo.StringsFile
                    {
                        GetFile = () => mStorageFiles.GetUvcsConnectionPathsFile(orgId, repId),
                        FilePath = mStorageFiles.Paths.GetUvcsConnectionPathsFile(orgId, repId),
                        StringFieldOffset = 24,
                        StringFieldType = MemoryMappedFileInfo.StringsFile.OffsetFieldType.Long,
                    },
                    new MemoryMappedFileInfo.StringsFile
                    {
                        GetFile = () => mStorageFiles.GetUvcsConnectionServersFile(orgId, repId),
                        FilePath = mStorageFiles.Paths.GetUvcsConnectionServersFile(orgId, repId),
                        StringFieldOffset = 32,
                        StringFieldType = MemoryMappedFileInfo.StringsFile.OffsetFieldType.Long,
                    },
                },
                CheckIntegrity = Checks.CheckMemoryMappedFileIntegrity
            };
        }

        /// <summary>
        /// Most descriptors here are sequence files that VerifySequenceFile checks; the rest use
        /// the row-based check with different row parsers.
        /// </summary>
        internal IEnumerable<LockedStorageFileInfo> GetRepositoryLockedStorageFiles(uint orgId, RepId repId)
        {
            // Sequence files are only checked for a readable leading Int32.
            yield return new LockedStorageFileInfo
            {
                TryGetFile = () => mStorageFiles.GetRepositoryObjectIdFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryObjectIdFile(orgId, repId),
                CheckIntegrity = Checks.VerifySequenceFile
            };

            yield return new LockedStorageFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryChangesetIdFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryChangesetIdFile(orgId, repId),
                CheckIntegrity = Checks.VerifySequenceFile
            };

            yield return new LockedStorageFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryShelveIdFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryShelveIdFile(orgId, repId),
                CheckIntegrity = Checks.VerifySequenceFile
            };

            yield return new LockedStorageFileInfo
            {
                TryGetFile = () => mStorageFiles.GetRepositoryAclIdFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryAclIdFile(orgId, repId),
                CheckIntegrity = Checks.VerifySequenceFile
            };

            // Uses the same row parser as the organization-level seid file.
            yield return new LockedStorageFileInfo
            {
                TryGetFile = () => mStorageFiles.GetRepositorySeidFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositorySeidFile(orgId, repId),
                CheckIntegrity = Checks.VerifySeidFile
            };

            // Rows are parsed with MoveRealizationReader.ReadNext until end of file.
            yield return new LockedStorageFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryMoveRealizationsFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryMoveRealizationsFile(orgId, repId),
                CheckIntegrity = Checks.VerifyMoveRealizationsFile
            };

            // Each row is parsed by SerializedObjectManager.DeserializeXlink; any exception marks
            // the row malformed.
            yield return new LockedStorageFileInfo
            {
                TryGetFile = () => mStorageFiles.TryGetRepositoryXlinkDataFile(orgId, repId),
                FilePath = mStorageFiles.Paths.GetRepositoryXlinkDataFile(orgId, repId),
                CheckIntegrity = Checks.VerifyXlinkDataFile
            };
        }

        /// <summary>
        /// Describes one fixed-record-size file and the strings files its records point into.
        /// </summary>
        internal class MemoryMappedFileInfo
        {
            /// <summary>
            /// Deferred so that a file is opened only when its check asks for it; the Try prefix on
            /// most getters goes with optional files.
            /// </summary>
            internal required Func<IMemoryMappedStorageFile> TryGetFile { get; init; }
            /// <summary>
            /// Computed when the descriptor is built, so it can be reported even if TryGetFile
            /// fails.
            /// </summary>
            internal required string FilePath { get; init; }
            /// <summary>
            /// Defaults to an empty array, never null, when a descriptor sets no strings files.
            /// </summary>
            internal StringsFile[] StringsFiles { get; init; } = Array.Empty<StringsFile>();
            /// <summary>
            /// Size in bytes of each record; StringFieldOffset values above are positions inside
            /// one record of this size.
            /// </summary>
            internal required int StructSize { get; init; }
            /// <summary>
            /// Receives its own descriptor, so one shared check method can serve files of any
            /// layout.
            /// </summary>
            internal required Func<MemoryMappedFileInfo, IVerifyJetIntegrityProgress, bool> CheckIntegrity { get; init; }

            /// <summary>
            /// Names one offset field inside each record and the file that offset points into.
            /// </summary>
            internal class StringsFile
            {
                internal required Func<LockedStorageFile> GetFile { get; init; }
                internal required string FilePath { get; init; }
                /// <summary>
                /// Byte position of the offset field inside a record, counted from the record
                /// start.
                /// </summary>
                internal required int StringFieldOffset { get; init; }
                /// <summary>
                /// Width of the offset field: Uint is a 4-byte offset and Long an 8-byte one.
                /// </summary>
                internal required OffsetFieldType StringFieldType { get; init; }

                /// <summary>
                /// Only two widths exist, so any new offset width needs a new member here and
                /// handling wherever the field is read.
                /// </summary>
                internal enum OffsetFieldType { Uint, Long }
            }
        }

        /// <summary>
        /// Descriptor for a locked storage file whose layout is known only to its check delegate.
        /// </summary>
        internal class LockedStorageFileInfo
        {
            internal required Func<LockedStorageFile> TryGetFile { get; init; }
            internal required string FilePath { get; init; }
            /// <summary>
            /// Gets the descriptor itself so that the shared row-based check can read FilePath and
            /// TryGetFile from it.
            /// </summary>
            internal required Func<LockedStorageFileInfo, IVerifyJetIntegrityProgress, bool> CheckIntegrity { get; init; }
        }

        static partial class Checks
        {
            /// <summary>
            /// Passes when the file is absent; otherwise passes only if an Int32 can be read from
            /// the reader's start position. The value read is not checked.
            /// </summary>
            internal static bool VerifySequenceFile(LockedStorageFileInfo file, IVerifyJetIntegrityProgress progress)
            {
                // Fetching happens here rather than in the enumerator, so failures surface during
                // the check.
                LockedStorageFile storageFile = file.TryGetFile();

                //Optional file
                if (storageFile == null)
                    return true;

                // Outer try catches failures of AcquireBinaryReader itself, where no reader exists
                // to release.
                try
                {
                    // The length out-value is discarded, since only one Int32 is read.
                    PlasticBinaryReader reader = storageFile.AcquireBinaryReader(out long _);

                    try
                    {
                        // Any exception from this read falls to the catch below and fails the
                        // check.
                        reader.ReadInt32();
                        return true;
                    }
                    catch (Exception e)
                    {
                        // Uses the path reported by the storage file; the row-based check reports
                        // the descriptor's FilePath instead.
                        progress.NotifyLockedStorageFileError(storageFile.FilePath, e.Message);
                        return false;
                    }
                    finally
                    {
                        // Runs on both success and failure so the acquired reader is always handed
                        // back.
                        storageFile.ReleaseReader(reader);
                    }
                }
                catch (Exception e)
                {
                    // Reached when acquiring the reader throws; the file is reported and the check
                    // fails.
                    progress.NotifyLockedStorageFileError(storageFile.FilePath, e.Message);
                    return false;
                }
            }

            /// <summary>
            /// Delegates to the row-based check with MoveRealizationReader.ReadNext parsing each
            /// row.
            /// </summary>
            internal static bool VerifyMoveRealizationsFile(LockedStorageFileInfo file, IVerifyJetIntegrityProgress progress)
            {
                return VerifyRowBasedLockedStorageFile(
                    file,
                    MoveRealizationReader.ReadNext,
                    progress);
            }

            /// <summary>
            /// Row parser is SeidReader.ReadNext.
            /// </summary>
            internal static bool VerifySeidFile(LockedStorageFileInfo file, IVerifyJetIntegrityProgress progress)
            {
                return VerifyRowBasedLockedStorageFile(
                    file,
                    SeidReader.ReadNext,
                    progress);
            }

            /// <summary>
            /// Row parser is TriggerReader.ReadNext.
            /// </summary>
            internal static bool VerifyTriggersFile(LockedStorageFileInfo file, IVerifyJetIntegrityProgress progress)
            {
                return VerifyRowBasedLockedStorageFile(
                    file,
                    TriggerReader.ReadNext,
                    progress);
            }

            /// <summary>
            /// Row parser is SerializedObjectManager.DeserializeXlink.
            /// </summary>
            internal static bool VerifyXlinkDataFile(LockedStorageFileInfo file, IVerifyJetIntegrityProgress progress)
            {
                return VerifyRowBasedLockedStorageFile(
                    file,
                    SerializedObjectManager.DeserializeXlink,
                    progress);
            }

            /// <summary>
            /// Generic only so that row readers of any return type fit; each row's value is
            /// discarded and only an exception counts as failure. Rows are parsed back to back from
            /// byte 10 to fileLength, and the first bad row ends the check.
            /// </summary>
            static bool VerifyRowBasedLockedStorageFile<T>(LockedStorageFileInfo file, Func<PlasticBinaryReader, T> readRow, IVerifyJetIntegrityProgress progress)
            {
                // A null result means the optional file is absent, which passes.
                LockedStorageFile storageFile = file.TryGetFile();

                //Optional file
                if (storageFile == null)
                    return true;

                try
                {
                    // fileLength bounds the row loop below.
                    PlasticBinaryReader reader = storageFile.AcquireBinaryReader(out long fileLength);

                    try
                    {
                        // Rows start after the first 10 bytes; a file of exactly 10 bytes has no
                        // rows and passes.
                        reader.Seek(10, SeekOrigin.Begin);

                        // Ends once a row read leaves the position at or past fileLength.
                        while (reader.Position < fileLength)
                        {
                            // Saved before the read so the report points at the start of the bad
                            // row, not where parsing stopped.
                            long lastRowOffset = reader.Position;

                            try
                            {
                                // The parser moves the reader forward by one row.
                                readRow(reader);
                            }
                            catch (Exception e)
                            {
                                // Gives path, row start and exception message, e.g. a bad row
                                // beginning at byte 10 is reported with offset 10.
                                progress.NotifyLockedStorageMalformedRow(
                                    file.FilePath,
                                    lastRowOffset,
                                    e.Message);

                                // Stops at the first malformed row, since later row boundaries
                                // can't be found once one row fails to parse.
                                return false;
                            }

                        }

                        // Every row up to fileLength parsed without an exception.
                        return true;
                    }
                    catch (Exception e)
                    {
                        // Catches failures outside row parsing, such as the Seek to byte 10.
                        progress.NotifyLockedStorageFileError(file.FilePath, e.Message);
                        return false;
                    }
                    finally
                    {
                        // Releases the reader whether the loop finished, returned early or threw.
                        storageFile.ReleaseReader(reader);
                    }
                }
                catch (Exception e)
                {
                    // Reached when AcquireBinaryReader throws, before any reader exists to
                    // release.
                    progress.NotifyLockedStorageFileError(file.FilePath, e.Message);
                    return false;
                }
            }

            /// <summary>
            /// Checks each (record field offset, strings file offset) pair against one strings
            /// file: the offset must be below the file length and a string must be readable there.
            /// Every pair is checked even after a failure, so one call reports all bad offsets.
            /// </summary>
            static bool VerifyStringsInFile(
                LockedStorageFile stringsFile,
                string stringsFilePath,
                List<(long, long)> stringOffsets,
                string memoryMappedFilePath,
                IVerifyJetIntegrityProgress progress)
            {
                // Cleared by any failing pair but never set back, so one bad reference fails the
                // whole call.
                bool isOk = true;

                try
                {
                    PlasticBinaryReader reader = stringsFile.AcquireBinaryReader(out long fileLength);

                    try
                    {
                        // Item1 is the field offset inside the memory-mapped record, used only in
                        // reports; Item2 is where the string should start.
                        foreach ((long, long) stringOffset in stringOffsets)
                        {
                            long stringFieldOffset = stringOffset.Item1;
                            long stringOffsetInStringsFile = stringOffset.Item2;
                            // With fileLength 100, offset 100 is rejected here without a read,
                            // while offset 99 goes on to the Seek and ReadString.
                            if (stringOffsetInStringsFile >= fileLength)
                            {
                                isOk = false;
                                progress.NotifyMemoryMappedStructMissingStringOffset(
                                    memoryMappedFilePath, stringFieldOffset, stringsFilePath, stringOffsetInStringsFile);

                                // Skips the read for an out-of-range offset; the next pair is
                                // still checked.
                                continue;
                            }

                            try
                            {
                                // Seeks from the file start for each pair, so the order of pairs
                                // doesn't matter.
                                reader.Seek(stringOffsetInStringsFile, SeekOrigin.Begin);
                                // The string's value isn't checked; only whether reading it
                                // throws.
                                string s = reader.ReadString();
                            }
                            catch
                            {
                                // A read failure is reported the same way as an out-of-range
                                // offset.
                                isOk = false;
                                progress.NotifyMemoryMappedStructMissingStringOffset(
                                    memoryMappedFilePath, stringFieldOffset, stringsFilePath, stringOffsetInStringsFile);
                            }
                        }
                    }
                    finally
                    {
                        // Releases the reader before the result is returned.
                        stringsFile.ReleaseReader(reader);
                    }

                    // True only when every pair passed, including when the list is empty.
                    return isOk;
                }
                catch (Exception e)
                {
                    // Reached when acquiring the strings file reader throws; no pair is checked.
                    progress.NotifyLockedStorageFileError(stringsFilePath, e.Message);
                    return false;
                }
            }
        }
    }
}
