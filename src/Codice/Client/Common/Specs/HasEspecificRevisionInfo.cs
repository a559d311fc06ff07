/*
 * Reports whether a label, branch or parseable changeset is given. Labels and branches count when
 * non-empty, while a changeset such as '-7' must also parse as a long.
 */
namespace Codice.Client.Common.Specs
{
    internal static class HasEspecificRevisionInfo
    {
        internal static bool Check(string brName, string lbName, string csNumber)
        {
            if (!string.IsNullOrEmpty(lbName))
                return true;

            if (!string.IsNullOrEmpty(brName))
                return true;

            if (string.IsNullOrEmpty(csNumber))
                return false;

            long id;
            return IdParser.TryParse(csNumber, out id);
        }
    }
}
