/*
 * Trims a list of names for compact display. Items are kept in order while their combined length
 * stays within 20 characters, and "..." ends the list when some are dropped.
 */
using System.Collections.Generic;

namespace WebAdmin.Configuration.Helpers
{
    public static class ItemsToRender
    {
        public static List<string> Get(List<string> allItems)
        {
            var result = new List<string>();

            if (allItems == null || allItems.Count == 0)
                return result;

            var totalCharacters = 0;
            foreach (string item in allItems)
            {
                // Example: "alpha" (5) and "beta-group" (15 in total) are kept, then "admins"
                // would bring the total to 21, so "..." is added. A total of exactly 20 still
                // passes.
                if (item.Length + totalCharacters > MAX_CHARACTERS)
                {
                    result.Add(ELLIPSIS);
                    return result;
                }

                result.Add(item);
                totalCharacters += item.Length;
            }

            return result;
        }

        const int MAX_CHARACTERS = 20;
        const string ELLIPSIS = "...";
    }
}
