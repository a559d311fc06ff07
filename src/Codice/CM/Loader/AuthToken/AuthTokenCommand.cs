/*
 * Creates a new token secret key, prints it, and then prints a reminder showing the server
 * configuration element that should hold it; returns 0.
 */
using System;

namespace Codice.CM.Loader.AuthToken
{
    class AuthTokenCommand
    {
        const string REMINDER = @"Remember to add this to your server.conf to enable token based authentication:{0}    <TokenPrivateKey>{1}</TokenPrivateKey>";

        internal static int Run()
        {
            string key = SecurityManager.Tokens.TokenSecretKey.Create();

            Console.WriteLine(key);
            Console.WriteLine();

            Console.WriteLine(REMINDER, Environment.NewLine, key);

            return 0;
        }
    }
}
