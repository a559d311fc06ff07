/*
 * Command-line entry that stores a --pwd value, through AdminPassStorage, in the default web admin
 * configuration file. UpdatePassword probes write access to that file, parses the arguments and
 * stores the password only when parsing reports no errors. Run returns 0 on success and -1 on
 * usage errors or on any exception it catches.
 */
using System;
using System.IO;

using Codice.Utils;
using Codice.LogWrapper;
using Codice.CM.Server;

namespace AdminConsolePwd
{
    public class AdminConsolePwd
    {
        public static int Run(string[] args)
        {
            try
            {
                return UpdatePassword(args);
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR:{0}", ex.Message);
                Console.WriteLine("StackTrace:{0}", ex.StackTrace);
                return -1;
            }
        }

        static int UpdatePassword(string[] args)
        {
            string path = ConfigFiles.DefaultWebAdminConfFile;

            // The probe runs before parsing, so a missing file is created empty even when the
            // arguments turn out invalid.
            CheckWriteAccess(path);

            UserOptions options = UserOptions.Get(args);

            if (options.HasErrors())
            {
                PrintUsage();
                return -1;
            }

            AdminPassStorage.StorePassword(options.AdminPass, path);
            return 0;
        }

        static void CheckWriteAccess(string configurationFile)
        {
            File.Open(configurationFile,
                FileMode.OpenOrCreate, FileAccess.Write).Close();
        }

        static void PrintUsage()
        {
            Console.Write(USAGE);
        }

        const string USAGE = @"
    Usage:  plasticd adminpwd --pwd=<admin_password>

    Example:

        plasticd adminpwd --pwd=mypassword
";
    }
}
