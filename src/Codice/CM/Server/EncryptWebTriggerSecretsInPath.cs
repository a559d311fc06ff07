/*
 * Rewrites a web-trigger command string so that its signing secret and variable values are stored
 * encrypted. The text after the "webtrigger " prefix is parsed into a config object, values
 * needing encryption are replaced in place, and the config is serialized back with the prefix. The
 * encryption key is fetched lazily, only once some value needs it, and is then reused.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Triggers;
using Codice.Utils.Buffers;

namespace Codice.CM.Server;

internal static class EncryptWebTriggerSecretsInPath
{
    internal static string EncryptSecrets(
        string triggerPath,
        Func<byte[]> getEncryptionKey,
        FlexibleBufferPool bufferPool)
    {
        if (string.IsNullOrEmpty(triggerPath))
            return triggerPath;

        if (!TriggerProcess.IsWebTrigger(triggerPath))
            return triggerPath;

        // Cheap substring check that skips parsing when neither option that can carry a secret
        // appears.
        if (triggerPath.IndexOf("--signing-secret", StringComparison.Ordinal) < 0
            && triggerPath.IndexOf("--var", StringComparison.Ordinal) < 0)
            return triggerPath;

        // Parsing starts after the prefix; if parsing fails, the path is returned untouched rather
        // than rejected.
        if (!ParseWebTriggerConfig.TryParse(
                triggerPath.AsSpan("webtrigger ".Length), out WebTriggerConfig webtriggerConfig))
            return triggerPath;

        byte[] encryptionKey = null;
        bool changed = false;

        // Encrypt the signing secret if it is not already encrypted
        if (IsEncryptionNeeded(webtriggerConfig.SigningSecret))
        {
            encryptionKey = getEncryptionKey.Invoke();
            webtriggerConfig.SigningSecret = EncryptWebTriggerSecret.Encrypt(
                webtriggerConfig.SigningSecret, encryptionKey, bufferPool);
            changed = true;
        }

        // Encrypt each variable value if it is not already encrypted
        for (int i = 0; i < webtriggerConfig.Variables.Count; i++)
        {
            KeyValuePair<string, string> variable = webtriggerConfig.Variables[i];
            if (!IsEncryptionNeeded(variable.Value))
                continue;

            // Reuses the key already fetched for the signing secret, if there was one.
            encryptionKey ??= getEncryptionKey.Invoke();
            webtriggerConfig.Variables[i] = new KeyValuePair<string, string>(
                variable.Key,
                EncryptWebTriggerSecret.Encrypt(variable.Value, encryptionKey, bufferPool));
            changed = true;
        }

        // Returning the original string keeps the caller's exact text when every value was empty
        // or already marked.
        if (!changed)
            return triggerPath; // Nothing changed

        return $"webtrigger {SerializeWebTriggerConfig.Serialize(webtriggerConfig)}";
    }

    /// <summary>
    /// Null or empty values have nothing to encrypt, and values starting with either marker prefix
    /// count as already processed.
    /// </summary>
    private static bool IsEncryptionNeeded(string value)
    {
        if (string.IsNullOrEmpty(value))
            return false;

        if (value.StartsWith("|EnC|", StringComparison.Ordinal))
            return false;

        if (value.StartsWith("|SoC|", StringComparison.Ordinal))
            return false;

        return true;
    }
}
