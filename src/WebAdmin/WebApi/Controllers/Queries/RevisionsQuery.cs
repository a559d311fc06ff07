/*
 * Serves one revision of a repository to web callers, as a file, a response stream or a
 * segment-framed binary file. Each entry point looks up the revision and the changeset tree node
 * for it, then chooses by type. Symlinks get placeholder text, directories and xlinks get a
 * listing, and binary files get a metadata summary unless raw is asked for. Only the remaining
 * revisions have their real bytes read, after a size check. Server handlers are fetched by name
 * from ServiceGarage, and each server call runs inside AuthenticatedCall.RunForOrganization with
 * the caller's SEID. ValidateKey tests an encryption key by decrypting one revision to a temporary
 * file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.IO;

using Codice;
using Codice.CM.Common;

using Microsoft.AspNetCore.Mvc;

using HeyRed.Mime;

using Codice.CM.Common.Tree;
using Codice.CM.Common.Serialization;
using PlasticPipe.Server;
using Codice.CM.Common.Encryption;
using Codice.CM.Server;
using WebAdmin.WebApi.Exceptions;
using Codice.CM.Interfaces;
using Codice.Client.Common;
using Codice.Utils;
using Codice.Utils.Buffers;
using WebAdmin.WebApi.Models;
using RevisionInfo = Codice.CM.Common.RevisionInfo;

namespace WebAdmin.WebApi.Controllers.Queries
{
    /// <summary>
    /// Holds one SeidNameResolver, so owner names cached during one GetRevision call are reused by
    /// later calls on the same instance.
    /// </summary>
    internal class RevisionsQuery : IRevisionsQuery
    {
        /// <summary>
        /// Byte limit used only by GetRevisionContentFile; a 4,000,000-byte text revision exceeds
        /// it and throws there, while the other content methods use the caller's sizeLimit instead.
        /// </summary>
        const long MAX_TRANSFERABLE_SIZE = 3145728;

        /// <summary>
        /// Returns the path of a temporary file for the caller to use; nothing here deletes it.
        /// Null means the revision was not found or is a symlink. Directories, xlinks and binary
        /// files yield a text description rather than their bytes, and the extension is applied
        /// only to decrypted real content.
        /// </summary>
        public static string GetRevisionContentFile(
            string organization,
            uint orgId, RepId repId,
            long revisionId,
            string extension,
            IDataDecryptor decryptor,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            RevisionInfo revInfo = ObjectFinder.FindRevision(organization, repId, revisionId, seid, methodCall);
            if (revInfo == null)
            {
                return null;
            }

            if (revInfo.Type == EnumRevisionType.enSymLink)
            {
                return null;
            }

            // Uses the orgId passed in and the implicit transaction, unlike TryGetTreeNode, which
            // reads these from the current call context.
            TreeNode tree =
                AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                    () => GetItemHandler().GetChangesetTreeForRevision(
                        orgId, repId, revisionId,
                        TreeOptions.None, Constants.IMPLICIT_TRANSACTION,
                        seid, CmEnvironment.MachineName));

            // Checked before the binary test, so an xlink node gets the directory listing whatever
            // its revision type.
            if (IsDirectory(tree))
            {
                return CreateMetadataFile(() => BuildResult.BuildDirectoryContentsText(tree));
            }

            if (revInfo.Type == EnumRevisionType.enBinaryFile)
            {
                return CreateMetadataFile(() => BuildResult.BuildBinaryFileText(organization, orgId, tree,
                    seid, CmEnvironment.MachineName, methodCall));
            }

            // Only non-binary file revisions reach this check, so the size cap never blocks a
            // binary summary.
            if (tree.RevInfo.Size > MAX_TRANSFERABLE_SIZE)
            {
                throw new CmException("TOO_MANY_DIFFERENCES");
            }

            // A zero-byte revision skips the database read, but the caller still gets a real,
            // empty file at the returned path.
            if (tree.RevInfo.Size == 0)
            {
                string emptyFilePath = TempPath.GetTempFilePath();
                CreateEmptyFile(emptyFilePath);
                return emptyFilePath;
            }

            return AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => DataFromDB.DecryptAndWriteToTemporaryFileWithExtension(
                    orgId, repId, tree.RevInfo.Id,
                    extension, decryptor, seid),
                true);
        }

        /// <summary>
        /// Combines the revision with its branch and repository records, each fetched by a separate
        /// authenticated call. Returns null only when the revision itself is missing, and the owner
        /// SEID is turned into a name through the cached resolver.
        /// </summary>
        RevisionModel IRevisionsQuery.GetRevision(
            string organization, 
            RepId repId, 
            long revisionId, 
            SEID seid,
            PlasticMethodCall methodCall)
        {
            RevisionInfo revisionInfo = ObjectFinder.FindRevision(organization, repId, revisionId, seid, methodCall);
            if (revisionInfo == null)
            {
                return null;
            }

            // The organization id is resolved only after the revision is known to exist.
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            string clientMachine = CmEnvironment.MachineName;

            BranchInfo branchInfo =
                AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => GetBranchHandler().GetBranchInfo(
                    orgId, repId, revisionInfo.BranchId, Constants.IMPLICIT_TRANSACTION, seid, clientMachine));

            RepositoryInfo repInfo =
                AuthenticatedCall.RunForOrganization(organization, seid, methodCall,() => 
                    GetRepositoryHandler().GetRepositoryInfo(orgId, repId, seid, clientMachine));

            return new RevisionModel
            {
                Branch = branchInfo.Name,
                BranchId = branchInfo.BranchId,
                Changeset = revisionInfo.Changeset,
                Comment = revisionInfo.Comment,
                Date = revisionInfo.UtcTimeStamp,
                Owner = mSeidNameResolver.ResolveSeidName(organization, revisionInfo.Owner),
                RevisionId = revisionId,
                Size = revisionInfo.Size,
                Type = SEnumRevisionType.GetString(revisionInfo.Type),
                Repository = repInfo.Name,
            };
        }

        /// <summary>
        /// Null means the revision was not found, which keeps it distinct from a real size of 0.
        /// </summary>
        long? IRevisionsQuery.GetRevisionSize(
            string organization, 
            RepId repId, 
            long revisionId, 
            SEID seid,
            PlasticMethodCall methodCall)
        {
            RevisionInfo revisionInfo = ObjectFinder.FindRevision(organization, repId, revisionId, seid, methodCall);
            if (revisionInfo == null)
            {
                return null;
            }

            return revisionInfo.Size;
        }

        /// <summary>
        /// Checks run in this order: missing, symlink, directory or xlink, binary without raw, size
        /// limit, then content. With sizeLimit 1000, a 1500-byte text revision throws
        /// FileTooLargeException, but the same revision stored as binary without raw returns its
        /// summary text with no error. The body is read from a temporary file that is deleted when
        /// the stream closes.
        /// </summary>
        FileStreamResult IRevisionsQuery.GetRevisionContent(
            string organization, 
            RepId repId, 
            long revisionId,
            long sizeLimit, 
            string item,
            string encryptionKey,
            bool raw, 
            bool inline,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            TreeNode tree;
            if (!TryGetTreeNode(organization, repId, revisionId, seid, methodCall, out tree))
            {
                return null;
            }

            if (tree.RevInfo.Type == EnumRevisionType.enSymLink)
            {
                return BuildResult.BuildSymlinkContentResult();
            }

            if (IsDirectory(tree))
            {
                return BuildResult.BuildDirectoryContentResult(tree);
            }

            if (tree.RevInfo.Type == EnumRevisionType.enBinaryFile && !raw)
            {
                return BuildResult.BuildBinaryContentResult(organization, orgId, tree,
                    seid, methodCall);
            }

            if (tree.RevInfo.Size > sizeLimit)
            {
                throw new FileTooLargeException(sizeLimit, tree.RevInfo.Size);
            }

            // A null key means no decryptor, and the stored data is read as it is.
            IDataDecryptor decryptor =
                encryptionKey == null ? null : new AesEncryptionService(encryptionKey, EnumCompressionType.Aes128);

            Stream revisionContentStream = BuildResult.BuildRevisionContentStream(
                organization, orgId, repId, tree.RevInfo.Id, tree.RevInfo.Size,
                decryptor, seid, methodCall);

            if (revisionContentStream == null)
            {
                return null;
            }

            // The MIME type comes from the item name; a null or empty name falls back to
            // application/octet-stream.
            string fileContentType =
                string.IsNullOrEmpty(item) ? "application/octet-stream" : MimeTypesMap.GetMimeType(item);

            // A name such as "page.html.br" gets the "br" content encoding; any other name, or an
            // empty one, gets none.
            string fileContentEncoding =
                !string.IsNullOrEmpty(item) && item.EndsWith(".br")
                ? "br" : null;

            // Range processing lets clients ask for byte ranges of the temporary file, and the
            // download name is the item name. The expiry comes from the token in seid.Password.
            return new ContentDispositionFileStreamResult(
                revisionContentStream, fileContentType, inline, fileContentEncoding,
                            SecurityManager.SecurityFactory.GetTokenExpirationDate(
                                seid.Password))
                    {
                        FileDownloadName = item,
                        EnableRangeProcessing = true,
                    };
        }

        /// <summary>
        /// Runs the same checks in the same order as GetRevisionContent, but returns a
        /// RevisionContentResult that receives the ids, hash, size and decryptor instead of a
        /// prepared temporary file. The type and encoding helpers call EndsWith on downloadName, so
        /// it must not be null once execution gets past the placeholder branches.
        /// </summary>
        IActionResult IRevisionsQuery.StreamRevisionContent(
            string organization,
            RepId repId,
            long revisionId,
            long sizeLimit,
            string downloadName,
            string encryptionKey,
            bool raw,
            bool inline,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);
            
            // Reusing the code we have to obtain the actual tree and some handling
            TreeNode tree;
            if (!TryGetTreeNode(organization, repId, revisionId, seid, methodCall, out tree))
            {
                return null;
            }
            
            if (tree.RevInfo.Type == EnumRevisionType.enSymLink)
            {
                return BuildResult.BuildSymlinkContentResult();
            }

            if (IsDirectory(tree))
            {
                return BuildResult.BuildDirectoryContentResult(tree);
            }

            if (tree.RevInfo.Type == EnumRevisionType.enBinaryFile && !raw)
            {
                return BuildResult.BuildBinaryContentResult(organization, orgId, tree,
                    seid, methodCall);
            }
            
            if (tree.RevInfo.Size > sizeLimit)
            {
                throw new FileTooLargeException(sizeLimit, tree.RevInfo.Size);
            }
            
            IDataDecryptor decryptor =
                encryptionKey == null ? null : new AesEncryptionService(encryptionKey, EnumCompressionType.Aes128);
            
            // For "Build.wasm.br" this gives type application/wasm and encoding br; for "data.gz"
            // it gives a null type and encoding gzip.
            return new RevisionContentResult(
                orgId, repId, tree.RevInfo.Id, tree.RevInfo.Size, tree.RevInfo.Hash,
                GetWebContentType(downloadName),
                GetWebContentEncoding(downloadName), null, decryptor, 
                inline ? RevisionContentResult.ContentDisposition.Inline 
                    : RevisionContentResult.ContentDisposition.Attachment, 
                downloadName,
                SecurityManager.SecurityFactory.GetTokenExpirationDate(
                    seid.Password),
                seid);
        }

        /// <summary>
        /// Same dispatch as GetRevisionContent, but every result, placeholders included, is written
        /// in the segment record format. There is no decryptor here, so segments are copied as
        /// stored.
        /// </summary>
        FileStreamResult IRevisionsQuery.GetRevisionSegments(
            string organization,
            RepId repId,
            long revisionId, 
            long sizeLimit, 
            bool raw,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            TreeNode tree;
            if (!TryGetTreeNode(organization, repId, revisionId, seid, methodCall, out tree))
            {
                return null;
            }

            if (tree.RevInfo.Type == EnumRevisionType.enSymLink)
            {
                return BuildResult.BuildSymlinkSegmentsResult();
            }

            if (IsDirectory(tree))
            {
                return BuildResult.BuildDirectorySegmentsResult(tree);
            }

            if (tree.RevInfo.Type == EnumRevisionType.enBinaryFile && !raw)
            {
                return BuildResult.BuildBinarySegmentsResult(organization, orgId, tree,
                    seid, methodCall);
            }

            if (tree.RevInfo.Size > sizeLimit)
            {
                throw new FileTooLargeException(sizeLimit, tree.RevInfo.Size);
            }

            Stream revisionSegmentsStream = BuildResult.BuildRevisionSegmentsStream(
                organization, orgId, repId, tree.RevInfo.Id, tree.RevInfo.Size,
                seid, methodCall);

            // A real segment stream is always sent as application/octet-stream.
            return revisionSegmentsStream == null
                ? null
                : new FileStreamResult(revisionSegmentsStream, "application/octet-stream");
        }

        /// <summary>
        /// Returns false when the revision is missing or no tree node comes back. The transaction,
        /// user and machine name are taken from CmCallContext.Current, so this must run inside a
        /// call context that has them set.
        /// </summary>
        static bool TryGetTreeNode(string organization, RepId repId,
            long revisionId, SEID seid, PlasticMethodCall methodCall, [NotNullWhen(true)] out TreeNode tree)
        {
            tree = null;

            RevisionInfo revInfo = ObjectFinder.FindRevision(organization, repId, revisionId, seid, methodCall);
            if (revInfo == null)
            {
                return false;
            }

            tree = AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                () => GetItemHandler().GetChangesetTreeForRevision(
                    Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), organization),
                    repId, revInfo.Id,
                    TreeOptions.None, CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetUser(), CmCallContext.Current.GetMachineName()));

            return tree != null;
        }

        /// <summary>
        /// Returns false only when the failure carries a CryptographicException as its
        /// InnerException. Any other error is rethrown, including the case where no suitable
        /// revision exists. The decryption test is run on the revision given, or, when none is
        /// given, on one found by a query.
        /// </summary>
        bool IRevisionsQuery.ValidateKey(
            string organization, RepId repId, string encryptionKey,
            long? revisionId, SEID seid,
            PlasticMethodCall methodCall)
        {
            try
            {
                IDataDecryptor decryptor = new AesEncryptionService(encryptionKey, EnumCompressionType.Aes128);

                if (!revisionId.HasValue)
                {
                    // The query asks for a binary revision with size greater than 0, so there are
                    // stored bytes to decrypt.
                    Condition condition = new Condition()
                    {
                        Conditions = new System.Collections.ArrayList()
                        {
                            new Predicate("=", (short)EnumRevisionType.enBinaryFile) { FieldType = EnumQueryAttributeType.RevisionType },
                            new Predicate(">", 0L) { FieldType = EnumQueryAttributeType.RevisionSize }
                        },
                        Operators = new System.Collections.ArrayList() { "AND" }
                    };

                    Query query = new Query
                    {
                        ObjectType = EnumQueryObjectType.Revision,
                        ObjectName = EnumQueryObjectType.Revision.ToString().ToLowerInvariant(),
                        Limit = 1,
                        Conditions = condition,
                    };

                    RevisionInfo[] revInfos = ObjectFinder.FindObjects<RevisionInfo>(
                        organization, repId, query, seid, methodCall)
                        .ToArray();

                     if (revInfos.Length == 0)
                    {
                        throw new Exception("No valid revisions found");
                    }
                    // With Limit 1 the array holds at most one item, so the last element is the
                    // only one.
                    revisionId = revInfos[revInfos.Length - 1].Id;
                }

                // The decrypted temp file is written only to prove the key works, and it is
                // deleted straight away.
                string validationFile = AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
                DataFromDB.DecryptAndWriteToTemporaryFileWithExtension(
                    Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), organization),
                    repId, (long)revisionId,
                    string.Empty,
                    decryptor, seid),
                    true);

                // The file is deleted only when the decrypt call returned a path.
                if (validationFile != null)
                {
                    File.Delete(validationFile);
                }
            }
            catch (Exception ex)
            {
                // Only the wrapped exception is checked, so a CryptographicException thrown
                // directly, with no inner exception, is rethrown rather than turned into false.
                if (ex.InnerException is System.Security.Cryptography.CryptographicException)
                {
                    return false;
                }

                throw;
            }

            return true;
        }

        /// <summary>
        /// Xlink nodes count as directories, so every caller shows them as listing text rather than
        /// reading their bytes.
        /// </summary>
        static bool IsDirectory(TreeNode node)
        {
            return node.RevInfo.Type == EnumRevisionType.enDirectory || XlinkTreeNode.IsXlinkNode(node);
        }
        
        /// <summary>
        /// The suffix checks are case-sensitive, so "Game.WASM" gets no special type.
        /// </summary>
        static string GetWebContentType(string fileName)
        {
            if (fileName.EndsWith(".wasm") || fileName.EndsWith(".wasm.br") || fileName.EndsWith(".wasm.gz"))
            {
                return "application/wasm";
            }

            // Unity default content type is "application/octet-stream" and this is the one applied by unityloader by default
            // No need to explicitly set it.
            return null;
        }

        /// <summary>
        /// ".br" is tested before ".gz"; "lib.js.gz" gives "gzip", and any other name gives null.
        /// </summary>
        static string GetWebContentEncoding(string fileName)
        {
            if (fileName.EndsWith(".br"))
            {
                return "br";
            }

            if (fileName.EndsWith(".gz"))
            {
                return "gzip";
            }

            return null;
        }

        /// <summary>
        /// Writes the built text under a random name in the system temp folder and returns that
        /// path; the caller must delete the file.
        /// </summary>
        static string CreateMetadataFile(Func<string> buildMetadata)
        {
            string tempFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            File.WriteAllText(tempFile, buildMetadata());
            return tempFile;
        }

        /// <summary>
        /// Each handler is looked up by its service name on every call and then cast to the
        /// expected interface.
        /// </summary>
        static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)ServiceGarage.Get().FindExternalService(
                "ItemHandler");
        }

        static IServerBranchHandler GetBranchHandler()
        {
            return (IServerBranchHandler)ServiceGarage.Get().FindExternalService(
                "BranchHandler");
        }

        static IServerRepositoryHandler GetRepositoryHandler()
        {
            return (IServerRepositoryHandler)ServiceGarage.Get().FindExternalService(
                "RepositoryHandler");
        }

        static IServerSecurityHandler GetSecurityHandler()
        {
            return (IServerSecurityHandler)ServiceGarage.Get().FindExternalService(
                "SecurityHandler");
        }

        /// <summary>
        /// Disposing the handle at once releases the file so it can be reopened for reading
        /// straight away.
        /// </summary>
        static void CreateEmptyFile(string path)
        {
            File.Create(path).Dispose();
        }

        readonly SeidNameResolver mSeidNameResolver = new SeidNameResolver();

        /// <summary>
        /// Builds response bodies in two forms: plain content, which is UTF-8 text or a temporary
        /// file opened for delete-on-close, and segment files made of framed records.
        /// </summary>
        static class BuildResult
        {
            const string SYMLINK_CONTENT = "Not prepared to show symlink content yet, sorry :(";

            internal static FileStreamResult BuildSymlinkContentResult()
            {
                return BuildTextFileContentResult(SYMLINK_CONTENT);
            }

            internal static FileStreamResult BuildDirectoryContentResult(TreeNode tree)
            {
                return BuildTextFileContentResult(BuildDirectoryContentsText(tree));
            }

            internal static FileStreamResult BuildBinaryContentResult(
                string organization,
                uint orgId, TreeNode node, 
                SEID seid, PlasticMethodCall methodCall)
            {
                return BuildTextFileContentResult(BuildBinaryFileText(
                    organization, orgId, node, seid, CmEnvironment.MachineName, methodCall));
            }

            internal static FileStreamResult BuildSymlinkSegmentsResult()
            {
                return BuildTextFileSegmentsResult(SYMLINK_CONTENT);
            }

            internal static FileStreamResult BuildDirectorySegmentsResult(TreeNode tree)
            {
                return BuildTextFileSegmentsResult(BuildDirectoryContentsText(tree));
            }

            internal static FileStreamResult BuildBinarySegmentsResult(
                string organization, uint orgId, 
                TreeNode node, SEID seid, PlasticMethodCall methodCall)
            {
                return BuildTextFileSegmentsResult(BuildBinaryFileText(
                    organization, orgId, node, seid, CmEnvironment.MachineName, methodCall));
            }

            /// <summary>
            /// A null tree or one without children gives an empty string; otherwise each child
            /// becomes one line.
            /// </summary>
            internal static string BuildDirectoryContentsText(TreeNode tree)
            {
                if (tree == null || !tree.HasChildren)
                {
                    return string.Empty;
                }

                StringBuilder sb = new StringBuilder();

                foreach (TreeNode node in tree.Children)
                {
                    sb.AppendLine(BuildDirectoryChildLine(node));
                }

                return sb.ToString();
            }

            /// <summary>
            /// A text or binary file becomes "size name", for example "120 readme.txt". Other
            /// non-xlink children get two leading spaces, and an xlink becomes "  Xlink -&gt;
            /// cs:&lt;guid&gt;@&lt;repspec&gt;", with "w" before "Xlink" when it is writable.
            /// </summary>
            static string BuildDirectoryChildLine(TreeNode node)
            {
                if (node.RevInfo.Type == EnumRevisionType.enBinaryFile || node.RevInfo.Type == EnumRevisionType.enTextFile)
                {
                    return string.Format("{0} {1}", node.RevInfo.Size, node.Name);
                }

                if (!XlinkTreeNode.IsXlinkNode(node))
                {
                    return "  " + node.Name;
                }

                Xlink xlink = XlinkTreeNode.GetXlink(node);

                return string.Format(
                    "  {0}Xlink -> cs:{1}@{2}",
                    xlink.Writable ? "w" : string.Empty,
                    xlink.ChangesetGuid,
                    xlink.RepSpec);
            }

            /// <summary>
            /// Produces four lines: changeset, size as text, owner name and UTC timestamp. The
            /// owner name costs one extra authenticated call to the security handler.
            /// </summary>
            internal static string BuildBinaryFileText(
                string organization,
                uint orgId,
                TreeNode node,
                SEID seid,
                string clientMachine,
                PlasticMethodCall methodCall)
            {
                StringBuilder sb = new StringBuilder();

                string ownerName =
                    AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                        () => GetSecurityHandler().GetNameFromSEID(
                            orgId, node.RevInfo.Owner, seid, clientMachine));

                sb.AppendLine(string.Format("Changeset: {0}", node.RevInfo.Changeset));
                sb.AppendLine(string.Format("Size: {0}", SizeConverter.ConvertToSizeString(node.RevInfo.Size)));
                sb.AppendLine(string.Format("Created by: {0}", ownerName));
                sb.AppendLine(string.Format("Date modified: {0} UTC", node.RevInfo.UtcTimeStamp));

                return sb.ToString();
            }

            /// <summary>
            /// Decrypts the revision into a temporary file, then reopens it for reading with
            /// DeleteOnClose, so the file is removed when the response disposes the stream. A
            /// zero-byte revision makes an empty file without touching the database.
            /// </summary>
            internal static Stream BuildRevisionContentStream(
                string organization,
                uint orgId, 
                RepId repId, 
                long revisionId, 
                long revisionSize,
                IDataDecryptor decryptor,
                SEID seid,
                PlasticMethodCall methodCall)
            {
                string filePath = TempPath.GetTempFilePath();

                if (revisionSize == 0)
                {
                    CreateEmptyFile(filePath);
                    return new FileStream(filePath, FileMode.Open, FileAccess.Read,
                        FileShare.Read, 4096, FileOptions.DeleteOnClose);
                }

                AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () => 
                    DataFromDB.DecryptAndWriteToTemporaryFile(
                        orgId, repId, revisionId, filePath, decryptor, seid),
                        true);

                return new FileStream(filePath, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 4096, FileOptions.DeleteOnClose);
            }

            /// <summary>
            /// The writer is disposed before the file is reopened, so every record reaches the file
            /// first. On any failure the partial file is deleted and the exception rethrown; on
            /// success the caller owns a read stream that deletes the file on close.
            /// </summary>
            internal static Stream BuildRevisionSegmentsStream(
                string organization,
                uint orgId, 
                RepId repId,
                long revisionId, long revisionSize,
                SEID seid,
                PlasticMethodCall methodCall)
            {
                string filePath = TempPath.GetTempFilePath();

                try
                {
                    using (FileStream fileStream =
                        new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.Read))
                    using (BinaryWriter writer = new BinaryWriter(fileStream))
                    {
                        WriteRevisionSegments(
                            organization, orgId, repId, revisionId,
                            revisionSize, seid, methodCall, writer);
                    }
                }
                catch
                {
                    File.Delete(filePath);
                    throw;
                }

                return new FileStream(filePath, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 4096, FileOptions.DeleteOnClose);
            }

            /// <summary>
            /// Reads segments 0, 1, 2 and so on until one is marked last, writing one record per
            /// segment. A zero-byte revision writes a single empty record, segment 0, marked last,
            /// without any read. A segment whose compression value is 256 is never written; it
            /// raises the purged-data error or the archived-data error, depending on its content.
            /// </summary>
            static void WriteRevisionSegments(
                string organization,
                uint orgId,
                RepId repId,
                long revisionId,
                long revisionSize,
                SEID seid,
                PlasticMethodCall methodCall,
                BinaryWriter writer)
            {
                PacketFileReader.FileData data = new PacketFileReader.FileData();

                if (revisionSize == 0)
                {
                    data.objId = revisionId;
                    data.segment = 0;
                    data.bLastSegment = true;
                    data.compression = 0;
                    data.Data = new byte[0];

                    WriteSegmentToStream(ref data, writer, 0);
                    return;
                }

                ulong segment = 0;
                // One pooled buffer is reused for every segment, and the finally block gives it
                // back to the pool even when reading fails.
                data.Data = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                    5242880);

                try
                {
                    do
                    {
                        // The post-increment means the first call reads segment 0.
                        int size = ReadSegment(organization, orgId, ref data,
                            segment++, repId, revisionId, seid, methodCall);

                        if (data.compression != 256)
                        {
                            WriteSegmentToStream(ref data, writer, size);
                        }
                        else
                        {
                            if (ExternalDataInfo.IsPurgedExternalData(data.Data, size))
                            {
                                throw new CmException("CANNOT_RETRIEVE_PURGED_DATA",
                                    revisionId, repId);
                            }
                            else
                            {
                                throw new CmException("CANNOT_RETRIEVE_ARCHIVED_DATA",
                                    revisionId, repId);
                            }
                        }
                    }
                    while (!data.bLastSegment);
                }
                finally
                {
                    FlexibleBufferPool.Shared.ReturnBuffer(data.Data);
                }
            }

            /// <summary>
            /// Fetches one segment packet and copies its data into data, returning the number of
            /// valid bytes. An empty packet raises READ_BLOB_ERROR. The reader is closed and then
            /// the packet buffer is released, whether or not reading fails.
            /// </summary>
            static int ReadSegment(
                string organization, 
                uint orgId,
                ref PacketFileReader.FileData data, 
                ulong segment,
                RepId repId,
                long revisionId,
                SEID seid,
                PlasticMethodCall methodCall)
            {
                DataPacket packet =
                    AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                        () => GetItemHandler().GetObjectData(
                            orgId,
                            repId,
                            revisionId,
                            EnumDataType.enData,
                            segment, 
                            Constants.IMPLICIT_TRANSACTION,
                            seid, CmEnvironment.MachineName));

                try
                {
                    PacketFileReader reader = packet.GetReader();
                    try
                    {
                        if (reader.Eof())
                        {
                            throw new CmException("READ_BLOB_ERROR",
                                revisionId, segment, repId);
                        }

                        return reader.ReadFileData(ref data);
                    }
                    finally
                    {
                        reader.CloseRead();
                    }
                }
                finally
                {
                    packet.ReleaseBuffer();
                }
            }

            /// <summary>
            /// Writes one record: the int 42, then segment, last-segment flag, compression, object
            /// id, byte count and the bytes themselves. Only the first size bytes are written,
            /// because the pooled buffer is larger than one segment.
            /// </summary>
            private static void WriteSegmentToStream(
                ref PacketFileReader.FileData data,
                BinaryWriter writer,
                int size)
            {
                writer.Write(42);
                writer.Write(data.segment);
                writer.Write(data.bLastSegment);
                writer.Write(data.compression);
                writer.Write(data.objId);
                writer.Write(size);
                writer.Write(data.Data[..size]);
            }

            /// <summary>
            /// The text is encoded as UTF-8 here, as in the segments variant below.
            /// </summary>
            static FileStreamResult BuildTextFileContentResult(string text)
            {
                return new FileStreamResult(
                    new MemoryStream(Encoding.UTF8.GetBytes(text)),
                    "application/octet-stream");
            }

            /// <summary>
            /// Wraps the text as one record in the same layout as WriteSegmentToStream, with
            /// segment 0, last flag true, compression 0, object id 1, then the UTF-8 length and
            /// bytes. Segment readers can therefore handle placeholder text the same way as real
            /// content. The file is deleted when the returned stream closes.
            /// </summary>
            static FileStreamResult BuildTextFileSegmentsResult(string text)
            {
                string filePath = TempPath.GetTempFilePathWithExtension(string.Empty);

                using (FileStream fileStream =
                       new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.Read))
                using (BinaryWriter writer = new BinaryWriter(fileStream))
                {
                    byte[] textBytes = Encoding.UTF8.GetBytes(text);

                    writer.Write(42);
                    writer.Write((ulong)0);
                    writer.Write(true);
                    writer.Write((short)0);
                    writer.Write(1L);
                    writer.Write(textBytes.Length);
                    writer.Write(textBytes);
                }

                return new FileStreamResult(new FileStream(filePath, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 4096, FileOptions.DeleteOnClose), "application/octet-stream");
            }
        }
    }
}
