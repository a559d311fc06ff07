/*
 * Records users who log in through the web UI in webui.users.conf, with ids issued from
 * webui.userid.conf, and relies on UserStorage for the file format. Store adds a new user, keeps a
 * known one, or updates a changed password and drops that user's refresh tokens. GetUserById reads
 * a user back with the password deciphered. Both hold one lock around all file access: a
 * MultiInstanceLock on multi-instance servers and an in-memory lock otherwise.
 */
using System.IO;

using Codice.CM.Server;
using Codice.Utils;

namespace WebAdmin.WebApi.Controllers.Authentication.Storage
{
    public class StoreAuthenticatedUser
    {
        /// <summary>
        /// Holds the password in plain text, unlike UserStorage.Data, which holds it ciphered.
        /// </summary>
        internal class Data
        {
            public readonly int Id;
            public readonly string Name;
            public readonly string PlainPassword;

            public Data(int id, string name, string plainPassword)
            {
                Id = id;
                Name = name;
                PlainPassword = plainPassword;
            }
        }

        internal static StoreAuthenticatedUser Build()
        {
            string webUiConf = ServerConf.Get().WebUiConfigDir();
            string usersFile = Path.Combine(webUiConf, "webui.users.conf");
            string userIdFile = Path.Combine(webUiConf, "webui.userid.conf");

            ILock syncLock = ServerConf.Get().IsMultiInstanceServer() ?
                new MultiInstanceLock(
                    ShareFolder.Get().GetServerLockPathForObject(
                        "webui.users.conf")) : (ILock)new StandardMemoryLock();

            return new StoreAuthenticatedUser(usersFile, userIdFile, syncLock);
        }

        internal static StoreAuthenticatedUser BuildForTesting(string usersFile, string usersIdFile)
        {
            return new StoreAuthenticatedUser(usersFile, usersIdFile, new StandardMemoryLock());
        }

        private StoreAuthenticatedUser(
            string usersFile, string userIdFile, ILock syncLock)
        {
            mUsersFile = usersFile;
            mUserIdFile = userIdFile;
            mUsersFilesLock = syncLock;
        }

        /// <summary>
        /// Returns the user's id, which stays the same across password changes.
        /// </summary>
        internal int Store(
            string userName,
            string plainPassword,
            RefreshTokenStorage refreshTokenStorage)
        {
            // Ciphered before the lock is taken, so the lock covers only file work; matching a
            // stored user relies on the same plain password giving the same ciphered text.
            string cipheredPassword = CryptoServices.GetCipherPassword(plainPassword);

            mUsersFilesLock.Acquire();
            try
            {
                UserStorage.Data data = UserStorage.GetUserByName(
                    userName, mUsersFile);

                if (data == null)
                {
                    // Issuing the id and appending the record both happen under the users lock, so
                    // two users stored through this class cannot get the same id.
                    int userId = UserStorage.GetNextUserId(mUserIdFile);

                    UserStorage.AppendNewUser(
                        userId, userName, cipheredPassword, mUsersFile);

                    return userId;
                }

                // Equal ciphered text means the password is unchanged and nothing is written.
                // Otherwise the rewrite and the token removal below run with the users lock held,
                // and the tokens lock is taken inside it.
                if (data.CipheredPassword == cipheredPassword)
                    return data.Id;

                // The password changed: update it while keeping ID constant
                UserStorage.RewriteUserPassword(
                    data.Id, cipheredPassword, mUsersFile);

                // Remove all user refresh tokens as they are no longer valid
                refreshTokenStorage.RemoveUserTokens(data.Id);

                return data.Id;
            }
            finally
            {
                mUsersFilesLock.Release();
            }
        }

        /// <summary>
        /// The id must exist: UserStorage.GetUserById returns null for an unknown id or a missing
        /// file, and data is used without a check. Deciphering runs after the lock is released.
        /// </summary>
        internal Data GetUserById(int userId)
        {
            UserStorage.Data data;

            mUsersFilesLock.Acquire();
            try
            {
                data = UserStorage.GetUserById(userId, mUsersFile);
            }
            finally
            {
                mUsersFilesLock.Release();
            }

            return new Data(
                data.Id,
                data.Name,
                CryptoServices.GetClearPassword(data.CipheredPassword));
        }

        private readonly string mUsersFile;
        private readonly string mUserIdFile;
        private readonly ILock mUsersFilesLock;
    }
}
