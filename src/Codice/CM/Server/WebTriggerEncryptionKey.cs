/*
 * Returns the webhook trigger key using double-checked locking over a volatile cache field. Under
 * the lock it reads the server config and looks up the key variable by name, ignoring case. A
 * found value is Base64-decoded. Otherwise it generates random bytes, appends a new variable and
 * saves the config. Either way the result is cached. ClearForTesting resets only the cache, so the
 * next call rereads the saved key from config.
 */
using Codice.CM.Common.Serialization;

namespace Codice.CM.Server
{
    /// <summary>
    /// Provides stable access to the server-side key used for webhook triggers.
    /// The key is lazily generated at first use, persisted to the server config
    /// as the hidden <c>_privateTriggerEncryptionKey</c> trigger variable, and
    /// cached in-process thereafter.
    /// </summary>
    internal static class WebTriggerEncryptionKey
    {
        internal static byte[] GetOrCreate()
        {
            // This lock-free fast path relies on the field being volatile, so readers see a fully
            // assigned array reference.
            if (mCachedKey != null)
                return mCachedKey;

            lock (mSyncLock)
            {
                // The check repeats under the lock so two racing first callers do not each
                // generate and save a different key.
                if (mCachedKey != null)
                    return mCachedKey;

                ServerConfigData config = ServerConf.Get().GetServerConfigData();

                TriggerVariable keyVariable =
                    FindKeyVariable(config.TriggerVariables);

                if (keyVariable != null)
                {
                    // A stored value that is not valid Base64 makes this throw and leaves nothing
                    // cached. The decoded length is not checked against KeySizeBytes.
                    mCachedKey = System.Convert.FromBase64String(keyVariable.value);
                    return mCachedKey;
                }

                byte[] generated = new byte[KeySizeBytes];
                System.Security.Cryptography.RandomNumberGenerator.Fill(generated);

                TriggerVariable newEntry = new TriggerVariable();
                newEntry.name = PrivateKeyVariableName;
                newEntry.value = System.Convert.ToBase64String(generated);

                config.TriggerVariables = AppendKeyVariable(
                    config.TriggerVariables, newEntry);

                // The config is saved before caching. If the save throws, mCachedKey stays null
                // and the next call generates a fresh key.
                ServerConfWriter.SaveServerConfig(config);

                mCachedKey = generated;
                return generated;
            }
        }

        private static TriggerVariable FindKeyVariable(TriggerVariable[] variables)
        {
            if (variables == null)
                return null;

            foreach (TriggerVariable variable in variables)
            {
                // Calling Equals on the constant with variable?.name tolerates null entries and
                // null names. The first match wins.
                if (PrivateKeyVariableName.Equals(
                        variable?.name, System.StringComparison.OrdinalIgnoreCase))
                    return variable;
            }

            return null;
        }

        /// <summary>
        /// Arrays have a fixed size, so a new one is built. For example, 3 existing variables give
        /// a 4-element array with the key at index 3.
        /// </summary>
        private static TriggerVariable[] AppendKeyVariable(
            TriggerVariable[] variables, TriggerVariable keyVariable)
        {
            if (variables == null)
                return new TriggerVariable[] { keyVariable };

            TriggerVariable[] result = new TriggerVariable[variables.Length + 1];
            System.Array.Copy(variables, result, variables.Length);
            result[variables.Length] = keyVariable;

            return result;
        }

        /// <summary>
        /// The persisted variable stays in the config, so the next GetOrCreate reloads the same
        /// key.
        /// </summary>
        internal static void ClearForTesting()
        {
            lock (mSyncLock)
            {
                mCachedKey = null;
            }
        }

        private static volatile byte[] mCachedKey;
        private static readonly object mSyncLock = new object();

        private const string PrivateKeyVariableName = "_privateTriggerEncryptionKey";
        private const int KeySizeBytes = 32;
    }
}
