/*
 * Keeps issued refresh token ids in one binary file, webui.tokens.conf in the web UI config
 * folder, as fixed 20-byte records: a 4-byte user id followed by the 16 bytes of the token Guid.
 * Each of the four file operations holds one lock for its whole run, a MultiInstanceLock on
 * multi-instance servers and an in-memory lock otherwise. Storing appends a record and lookup
 * scans records in order. Removal copies the records that stay into a .tmp file, which then
 * replaces the original.
 */
using System;
using System.IO;

using Codice.CM.Server;
using Codice.Utils;

namespace WebAdmin.WebApi.Controllers.Authentication.Storage
{
    public class RefreshTokenStorage
    {
        private readonly string mTokensFile;
        /// <summary>
        /// Guards every read and rewrite of the tokens file; each operation acquires it first and
        /// releases it in finally.
        /// </summary>
        private readonly ILock mTokensFileLock;

        /// <summary>
        /// Picks the lock by server mode: a multi-instance server gets a MultiInstanceLock at the
        /// path ShareFolder gives for the tokens file name, and any other server a
        /// StandardMemoryLock.
        /// </summary>
        internal static RefreshTokenStorage Build()
        {
            string webUiConf = ServerConf.Get().WebUiConfigDir();
            string tokensFile = Path.Combine(webUiConf, "webui.tokens.conf");

            ILock syncLock = ServerConf.Get().IsMultiInstanceServer() ?
                new MultiInstanceLock(
                    ShareFolder.Get().GetServerLockPathForObject(
                        "webui.tokens.conf")) : (ILock)new StandardMemoryLock();

            return new RefreshTokenStorage(tokensFile, syncLock);
        }

        /// <summary>
        /// Uses the given file with a StandardMemoryLock, without reading ServerConf or
        /// ShareFolder.
        /// </summary>
        internal static RefreshTokenStorage BuildForTesting(string tokensFile)
        {
            return new RefreshTokenStorage(
                tokensFile, new StandardMemoryLock());
        }

        private RefreshTokenStorage(string tokensFile, ILock syncLock)
        {
            mTokensFile = tokensFile;
            mTokensFileLock = syncLock;
        }

        /// <summary>
        /// FileMode.Append creates the file on first use, and no duplicate check is made, so
        /// storing the same token twice leaves two records. BinaryWriter writes the int as four
        /// bytes, so each call grows the file by 20 bytes.
        /// </summary>
        internal void StoreToken(int userId, Guid tokenId)
        {
            mTokensFileLock.Acquire();
            try
            {
                using (FileStream stream = new FileStream(
                           mTokensFile,
                           FileMode.Append,
                           FileAccess.Write))
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    writer.Write(userId);
                    writer.Write(tokenId.ToByteArray());
                }
            }
            finally
            {
                mTokensFileLock.Release();
            }
        }

        /// <summary>
        /// Returns false when the file is missing; otherwise it scans records from the start and
        /// stops at the first whose token bytes match, whatever its user id.
        /// </summary>
        internal bool ExistToken(Guid tokenId)
        {
            mTokensFileLock.Acquire();
            try
            {
                if (!File.Exists(mTokensFile))
                    return false;

                using (FileStream stream = new FileStream(
                           mTokensFile,
                           FileMode.Open,
                           FileAccess.Read))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    byte[] tokenIdInByteArray = tokenId.ToByteArray();
                    byte[] readTokenId = new byte[16];

                    while (stream.Position < stream.Length)
                    {
                        // ReadInt32 consumes exactly the four user id bytes, so the direct
                        // stream.Read that follows starts at the token bytes.
                        reader.ReadInt32();
                        stream.Read(readTokenId, 0, readTokenId.Length);

                        if (EqualByteArrays(tokenIdInByteArray, readTokenId))
                            return true;
                    }

                    return false;
                }
            }
            finally
            {
                mTokensFileLock.Release();
            }
        }

        /// <summary>
        /// Rewrites the file without any record for this user; StoreAuthenticatedUser.Store calls
        /// this when a user's password changes. A missing file is left as is.
        /// </summary>
        internal void RemoveUserTokens(int userId)
        {
            mTokensFileLock.Acquire();
            try
            {
                if (!File.Exists(mTokensFile))
                    return;

                // FileMode.Create below truncates any existing .tmp file before the copy starts.
                string mTokensFileTmp = mTokensFile + ".tmp";

                using (FileStream streamInput = new FileStream(
                           mTokensFile,
                           FileMode.Open,
                           FileAccess.Read))
                using (BinaryReader reader = new BinaryReader(streamInput))
                using (FileStream streamOutput = new FileStream(
                           mTokensFileTmp,
                           FileMode.Create,
                           FileAccess.Write))
                using (BinaryWriter writer = new BinaryWriter(streamOutput))
                {
                    byte[] readTokenId = new byte[16];

                    while (streamInput.Position < streamInput.Length)
                    {
                        int readUserId = reader.ReadInt32();
                        streamInput.Read(readTokenId, 0, readTokenId.Length);

                        if (readUserId == userId)
                            continue;

                        writer.Write(readUserId);
                        writer.Write(readTokenId);
                    }
                }

                // Runs only after the using block has closed both files, so the original can be
                // deleted and the copy moved into its place; the lock is still held, so other
                // operations sharing it never see the moment with no file.
                File.Delete(mTokensFile);

                File.Move(mTokensFileTmp, mTokensFile);
            }
            finally
            {
                mTokensFileLock.Release();
            }
        }

        /// <summary>
        /// Drops only the first record whose token matches, and later duplicates stay. Example: a
        /// token stored twice needs two calls to disappear. A missing file is left as is.
        /// </summary>
        internal void RemoveToken(Guid tokenId)
        {
            mTokensFileLock.Acquire();
            try
            {
                if (!File.Exists(mTokensFile))
                    return;

                string mTokensFileTmp = mTokensFile + ".tmp";

                using (FileStream streamInput = new FileStream(
                           mTokensFile,
                           FileMode.Open,
                           FileAccess.Read))
                using (BinaryReader reader = new BinaryReader(streamInput))
                using (FileStream streamOutput = new FileStream(
                           mTokensFileTmp,
                           FileMode.Create,
                           FileAccess.Write))
                using (BinaryWriter writer = new BinaryWriter(streamOutput))
                {
                    byte[] tokenIdInByteArray = tokenId.ToByteArray();
                    byte[] readTokenId = new byte[16];

                    bool removed = false;

                    while (streamInput.Position < streamInput.Length)
                    {
                        int readUserId = reader.ReadInt32();
                        streamInput.Read(readTokenId, 0, readTokenId.Length);

                        // The removed flag limits the skip to one record; after it, every
                        // remaining record is copied.
                        if (!removed && EqualByteArrays(
                                tokenIdInByteArray,
                                readTokenId))
                        {
                            removed = true;
                            continue;
                        }

                        writer.Write(readUserId);
                        writer.Write(readTokenId);
                    }
                }

                File.Delete(mTokensFile);

                File.Move(mTokensFileTmp, mTokensFile);
            }
            finally
            {
                mTokensFileLock.Release();
            }
        }

        /// <summary>
        /// Compares src.Length bytes, so dst must be at least as long; both callers pass 16-byte
        /// arrays.
        /// </summary>
        static bool EqualByteArrays(byte[] src, byte[] dst)
        {
            for (int i = 0; i < src.Length; i++)
            {
                if (src[i] != dst[i])
                    return false;
            }

            return true;
        }
    }
}
