/*
 * Turns a textual repository id into a RepId. A plain number becomes a repository id, and
 * "repo_module" splits into a repository id and a module id; any unparsable part yields
 * RepId.Invalid.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class RepIdParser
    {
        public static RepId FromString(string strRepId)
        {
            if (strRepId.IndexOf('_') == -1)
                return ParseRepository(strRepId);

            return ParseRepositoryModule(strRepId);
        }

        static RepId ParseRepository(string strRepId)
        {
            uint uiRepId = 0;

            if (!uint.TryParse(strRepId, out uiRepId))
                return RepId.Invalid;

            return new RepId(uiRepId);
        }

        static RepId ParseRepositoryModule(string strRepId)
        {
            string[] split = strRepId.Split('_');

            if (split == null || split.Length == 0)
                return RepId.Invalid;

            // A string containing '_' always splits into at least two parts, so split[1] exists;
            // anything after a second '_' is ignored.
            uint uiRepId = 0;
            if (!uint.TryParse(split[0], out uiRepId))
                return RepId.Invalid;

            uint uiModuleId = 0;
            if (!uint.TryParse(split[1], out uiModuleId))
                return RepId.Invalid;

            return new RepId
            {
                Id = uiRepId,
                DeprecatedModuleId = uiModuleId
            };
        }
    }
}
