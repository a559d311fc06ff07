/*
 * Supplies one process-wide key: it reads the Base64 value of the trigger variable named
 * _privateTriggerEncryptionKey from the server configuration or, if there is none, generates 32
 * random bytes, appends them as that variable and saves the configuration. GetOrCreate caches the
 * result in a static field, so later calls skip the configuration, and ClearForTesting empties
 * that cache so the next call reads it again.
 */
using System;

namespace Codice.CM.Server
{
    internal static class WebTriggerEncryptionKey
    {
        // Lock-free read path: the first write happens under mSyncLock; subsequent readers see
        // the volatile-published array directly without acquiring the lock. ClearForTesting
        // clears the cache for unit-test isolation.
        private static volatile byte[] mCachedKey;
        private static readonly object mSyncLock = new object();

        internal static void ClearForTesting()
        {
            lock (mSyncLock)
                mCachedKey = null;
        }

        internal static byte[] GetOrCreate()
        {
            byte[] cached = mCachedKey;
            if (cached != null)
                return cached;

            lock (mSyncLock)
            {
                // Checked again under the lock so two threads that both saw null don't each
                // generate and save a different key.
                cached = mCachedKey;
                if (cached != null)
                    return cached;

                ServerConfigData serverConfig = ServerConf.Get().GetServerConfigData();

                TriggerVariable keyVariable = FindKeyVariable(serverConfig.TriggerVariables);
                if (keyVariable != null)
                {
                    // An invalid Base64 value throws here and nothing is cached, so each later
                    // call retries; the decoded length isn't checked against 32.
                    cached = Convert.FromBase64String(keyVariable.value);
                    mCachedKey = cached;
                    return cached;
                }

                byte[] generated = new byte[32];
                System.Security.Cryptography.RandomNumberGenerator.Fill(generated);

                serverConfig.TriggerVariables = AppendKeyVariable(
                    serverConfig.TriggerVariables,
                    new TriggerVariable { name = "_privateTriggerEncryptionKey", value = Convert.ToBase64String(generated) });
                // Saved before caching, so if saving throws, no key is cached.
                ServerConfWriter.SaveServerConfig(serverConfig);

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
                // Null entries are skipped, case is ignored, and the first match wins.
                if (string.Equals(variable?.name, "_privateTriggerEncryptionKey", StringComparison.OrdinalIgnoreCase))
                    return variable;
            }

            return null;
        }

        private static TriggerVariable[] AppendKeyVariable(
            TriggerVariable[] variables,
            TriggerVariable keyVariable)
        {
            // For example, three variables become a new array of four with the key at index 3.
            if (variables == null)
                return new[] { keyVariable };

            TriggerVariable[] updated = new TriggerVariable[variables.Length + 1];
            Array.Copy(variables, updated, variables.Length);
            updated[variables.Length] = keyVariable;
            return updated;
        }
    }
}
