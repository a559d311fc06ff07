using System;
using System.Text;

namespace Codice.Utils
{
    public static class ConsoleUtils
    {
        /// <summary>
        /// Reads a line from the console without echoing it. With redirected input the line is
        /// read as it comes.
        /// </summary>
        public static string ReadPassword()
        {
            if (Console.IsInputRedirected)
                return Console.ReadLine();

            StringBuilder result = new StringBuilder();

            while (true)
            {
                ConsoleKeyInfo key = Console.ReadKey(true);

                if (key.Key == ConsoleKey.Enter)
                    break;

                if (key.Key == ConsoleKey.Backspace)
                {
                    if (result.Length > 0)
                        result.Length--;
                    continue;
                }

                if (key.KeyChar != '\0')
                    result.Append(key.KeyChar);
            }

            Console.WriteLine();
            return result.ToString();
        }
    }
}
