/*
 * Loads the web UI secret keys from webui.secret.conf in the web UI config folder into static
 * fields, which Get and GetSecondary then return. Initialize must run before either getter, which
 * otherwise returns null.
 */
using System;
using System.IO;

using Codice.CM.Server;
using Codice.Utils;

namespace WebAdmin.WebApi.Controllers.Authentication.Storage
{
    internal static class SecretToken
    {
        internal static void Initialize()
        {
            // Only a multi-instance server takes a lock around creating and reading the file; on
            // other servers the code runs without one.
            ILock lockObject = ServerConf.Get().IsMultiInstanceServer() ?
                new MultiInstanceLock(ShareFolder.Get().GetServerLockPathForObject("webui.secret.conf")) : null;

            if (lockObject != null)
                lockObject.Acquire();

            try
            {
                string webUiConf = ServerConf.Get().WebUiConfigDir();

                string token = Path.Combine(webUiConf, "webui.secret.conf");
                // On first start the file is written with a fresh Guid as its only line, and that
                // line becomes the primary key.
                if (!File.Exists(token))
                    File.WriteAllText(token, Guid.NewGuid().ToString());

                // The first line is the primary key and a non-blank second line the secondary;
                // both are trimmed, further lines are ignored, and a file with no lines leaves the
                // primary key empty.
                string[] keys = File.ReadAllLines(token);
                mSecretKey = keys.Length >= 1 ? keys[0].Trim() : string.Empty;
                mSecondarySecretKey =
                    keys.Length > 1 && !string.IsNullOrWhiteSpace(keys[1]) ?
                    keys[1].Trim() : null;
            }
            finally
            {
                if (lockObject != null)
                    lockObject.Release();
            }
        }

        internal static string Get()
        {
            return mSecretKey;
        }

        internal static string GetSecondary()
        {
            return mSecondarySecretKey;
        }

        static string mSecretKey;
        static string mSecondarySecretKey;
    }
}
