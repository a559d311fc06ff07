/*
 * Guard helpers that return silently when their condition holds and otherwise throw a plain
 * Exception. The message is exceptionMessageFormat formatted with par, and the formatting only
 * happens on failure. A placeholder with no matching argument therefore only shows up, as a
 * FormatException, when the check fails.
 */
using System;
using System.Collections;
namespace Codice.Utils
{
    public class CodiceAssert
    {
        public static void IsNotNull(object target, string exceptionMessageFormat, params object[] par)
        {
            if (target != null)
                return;
            throw new Exception(string.Format(exceptionMessageFormat, par));
        }

        public static void IsTrue(bool condition, string exceptionMessageFormat, params object[] par)
        {
            if (condition)
                return;
            throw new Exception(string.Format(exceptionMessageFormat, par));
        }

        public static void IsUsableString(string target, string exceptionMessageFormat, params object[] par)
        {
            // Both null and the empty string fail; a string made only of whitespace passes.
            if (target != null && target != string.Empty)
                return;
            throw new Exception(string.Format(exceptionMessageFormat, par));
        }

        public static void IsUsableCollection(IList target, string exceptionMessageFormat, params object[] par)
        {
            // A null list and an empty list both fail.
            if (target != null && target.Count != 0)
                return;
            throw new Exception(string.Format(exceptionMessageFormat, par));
        }
    }
}
