/*
 * Reads and writes the web UI users file as a run of variable-length binary records: a 4-byte id,
 * then the name and the ciphered password as BinaryWriter length-prefixed strings. Because records
 * differ in length, every scan reads all three fields of each record in order. Also issues user
 * ids from a separate text counter file. None of these methods lock; StoreAuthenticatedUser calls
 * them with its users lock held.
 */
using System.IO;

namespace WebAdmin.WebApi.Controllers.Authentication.Storage
{
    internal static class UserStorage
    {
        internal class Data
        {
            public readonly int Id;
            public readonly string Name;
            public readonly string CipheredPassword;

            public Data(int id, string name, string cipheredPassword)
            {
                Id = id;
                Name = name;
                CipheredPassword = cipheredPassword;
            }
        }

        /// <summary>
        /// Returns the first record with this id, or null when the file is missing or holds no such
        /// id.
        /// </summary>
        internal static Data GetUserById(int id, string file)
        {
            if (!File.Exists(file))
                return null;

            using (FileStream stream = new FileStream(
                       file,
                       FileMode.Open,
                       FileAccess.Read))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                while (stream.Position < stream.Length)
                {
                    int userId = reader.ReadInt32();
                    string userName = reader.ReadString();
                    string userCipheredPassword = reader.ReadString();

                    if (userId != id)
                        continue;

                    return new Data(userId, userName, userCipheredPassword);
                }
            }

            return null;
        }

        /// <summary>
        /// Compares names with ordinal, case-sensitive equality, so "Ann" and "ann" are different
        /// users; returns the first match, or null.
        /// </summary>
        internal static Data GetUserByName(string user, string file)
        {
            if (!File.Exists(file))
                return null;

            using (FileStream stream = new FileStream(
                       file,
                       FileMode.Open,
                       FileAccess.Read))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                while (stream.Position < stream.Length)
                {
                    int userId = reader.ReadInt32();
                    string userName = reader.ReadString();
                    string userCipheredPassword = reader.ReadString();

                    if (userName != user)
                        continue;

                    return new Data(userId, userName, userCipheredPassword);
                }

                return null;
            }
        }

        /// <summary>
        /// FileMode.Append creates the file if needed; the caller has already checked that the name
        /// is new and gets the id from GetNextUserId.
        /// </summary>
        internal static void AppendNewUser(
            int id,
            string name,
            string cipheredPassword,
            string file)
        {
            using (FileStream stream = new FileStream(
                       file,
                       FileMode.Append,
                       FileAccess.Write))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(id);
                writer.Write(name);
                writer.Write(cipheredPassword);
            }
        }

        /// <summary>
        /// Copies every record to file.tmp, swapping in the new password for each record with this
        /// id, then replaces the original with the copy; a missing file is left untouched.
        /// </summary>
        internal static void RewriteUserPassword(
            int userId,
            string newCipheredPassword,
            string file)
        {
            if (!File.Exists(file))
                return;

            string usersFileTmp = file + ".tmp";

            using (FileStream streamInput = new FileStream(
                       file,
                       FileMode.Open,
                       FileAccess.Read))
            using (BinaryReader reader = new BinaryReader(streamInput))
            using (FileStream streamOutput = new FileStream(
                       usersFileTmp,
                       FileMode.Create,
                       FileAccess.Write))
            using (BinaryWriter writer = new BinaryWriter(streamOutput))
            {
                while (streamInput.Position < streamInput.Length)
                {
                    int readUserId = reader.ReadInt32();
                    string readUserName = reader.ReadString();
                    string readCipheredPassword = reader.ReadString();

                    writer.Write(readUserId);
                    writer.Write(readUserName);

                    writer.Write(readUserId == userId ?
                        newCipheredPassword : readCipheredPassword);
                }
            }

            // Runs after the using block has closed both streams, so the original can be deleted
            // and the copy moved into its place.
            File.Delete(file);

            File.Move(usersFileTmp, file);
        }

        /// <summary>
        /// The counter file holds the last id issued, as text. Example: a file containing "5" makes
        /// this return 6 and write "6". The read and the write are separate steps, so callers hold
        /// a lock around the call.
        /// </summary>
        internal static int GetNextUserId(string file)
        {
            int userId = 1;

            // A missing counter file keeps the start value 1; int.Parse throws if the file holds
            // anything but an integer.
            if (File.Exists(file))
                userId = int.Parse(File.ReadAllText(file).Trim()) + 1;

            File.WriteAllText(file, userId.ToString());

            return userId;
        }
    }
}
