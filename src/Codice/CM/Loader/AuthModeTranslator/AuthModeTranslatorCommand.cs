using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

namespace Codice.CM.Loader.AuthModeTranslator
{
    internal static class AuthModeTranslatorCommand
    {
        /// <summary>
        /// Pair parsed from one line of the translation file: the stored identity text to look for
        /// and the text that replaces it.
        /// </summary>
        record Translation(string OldValue, string NewValue);
        internal static int Run(string[] args)
        {
            // Argument count and command word must both match exactly; 'listusers extra' falls
            // through to the usage text and exit code 1.
            if (args.Length == 1 && args[0] == "listusers")
            {
                ListUsers();
                return 0;
            }
            if (args.Length == 2 && args[0] == "updateusers")
            {
                // Checked before UpdateUsers initializes the data layer, so a mistyped path fails
                // at once with exit code 1.
                if (!File.Exists(args[1]))
                {
                    Console.WriteLine("The file '" + args[1] + "' was not found");
                    return 1;
                }
                
                UpdateUsers(args[1]);
                return 0;
            }

            PrintUsage();
            return 1;
        }

        static void ListUsers()
        {
            // The data layer must be initialized before GetAllSeids runs its query.
            Datalayer.Initialize(SilentActiveAlertChannel.Instance);
            var seids = GetAllSeids();
            foreach (var seid in seids)
            {
                Console.WriteLine(seid.Data);
            }
        }
        
        static void UpdateUsers(string translationFile)
        {
            Datalayer.Initialize(SilentActiveAlertChannel.Instance);
            
            // The whole file is parsed first, and the identity list is then read once; every entry
            // is matched against that list.
            var translations = ReadEntriesFromFile(translationFile);
            var seids = GetAllSeids();
            foreach (var entry in translations)
            {
                // Exact, case-sensitive comparison of the stored data; Find returns the first
                // match or null.
                var seid = seids.Find(s => s.Data == entry.OldValue);
                if (seid == null)
                {
                    Console.WriteLine("User '" + entry.OldValue + "' was not found. Skipped.");
                    continue;
                }
                
                DataStoreFactory.GetSeidStore().UpdateSeidData(0, seid, entry.NewValue);
                Console.WriteLine($"Updated '{entry.OldValue}' -> '{entry.NewValue}'.");
                
            }
        }

        static List<SEID> GetAllSeids()
        {
            // Distinct removes repeated identities returned by the query, so each Remove below has
            // at most one occurrence to drop.
            var result = DataQueryFactory.GetSeidQuery().GetAllSeid(0).Distinct().ToList();
            // this is returned by the query
            result.Remove(SEIDConsts.OWNER_SEID);
            // this is returned by the query
            result.Remove(SEIDConsts.EVERYBODY_SEID);
            return result;
        }

        static List<Translation> ReadEntriesFromFile(string file)
        {
            List < Translation > result = new List<Translation> ();
            using var reader = new StreamReader(file);
            string line;
            // ParseLine returns null for blank, comment or malformed lines, which are skipped so
            // one bad line doesn't abort the rest of the file.
            while ((line = reader.ReadLine()) != null)
            {
                var current = ParseLine(line);
                if(current != null) result.Add(current);
            }
            return result;
        }

        static Translation ParseLine(string line)
        {
            // Lines starting with '#' are comments. A line of only spaces is not empty here; it is
            // rejected by the count check below.
            if (string.IsNullOrEmpty(line) || line.StartsWith("#"))
                return null;
            
            // Entries are trimmed and empty ones dropped, so ' a || b ' gives ['a','b'] and
            // 'a||||b' also gives two items, while 'a||' gives one and is rejected.
            var items = line.Split("||", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            if (items.Length != 2)
            {
                Console.WriteLine("Wrong format in line '" + line + "'. Skipped.");
                return null;
            }

            return new Translation(items[0], items[1]);
        }
        
        /// <summary>
        /// The example lines show the 'olduser||newuser' format that ParseLine expects.
        /// </summary>
        static void PrintUsage()
        {
            Console.WriteLine("Allows to update the existing users in the database.");
            Console.WriteLine("It can be useful when updating the server authentication mode.");
            Console.WriteLine();
            Console.WriteLine("Usage:");
            Console.WriteLine("    plasticd authmodetranslator <command> <command_params>");
            Console.WriteLine();
            Console.WriteLine("Available commands:");
            Console.WriteLine("  * listusers                  Shows the list of existing users.");
            Console.WriteLine("  * updateusers <file_path>    Reads the translations file and updates");
            Console.WriteLine("                               the users in the database according to it.");
            Console.WriteLine();
            Console.WriteLine("Remarks:");
            Console.WriteLine("    The file has one entry per line with format 'olduser||newuser'.");
            Console.WriteLine();
            Console.WriteLine("    S-1-5-21-2761044393-2226150802-3019316526-1224||jdoe");
            Console.WriteLine("    S-1-5-21-4909049044-5454455445-2355646845-4574||asmith");
            Console.WriteLine();
            Console.WriteLine("Examples:");
            Console.WriteLine("    plasticd authmodetranslator listusers");
            Console.WriteLine("    plasticd authmodetranslator updateusers /path/to/translations/file");
        }
    }
}
