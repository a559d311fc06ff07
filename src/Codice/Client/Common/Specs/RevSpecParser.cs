/*
 * Splits a 'rev:' spec into body, branch, label, changeset and repository strings with one regex
 * built from the constants. The body is a path, 'revid:N', 'itemid:N' or a 'serverpath:' path. A
 * '#br:', '#lb:', '#cs:' or '#sh:' qualifier follows; it is optional for plain paths and never
 * used with revid. An '@' repository may close the spec.
 */
using System.Text.RegularExpressions;

namespace Codice.Client.Common.Specs
{
    public static class RevSpecParser
    {
        public static bool TryParse(
            string intspec,
            ref string body,
            ref string brName,
            ref string lbName,
            ref string csNumber,
            ref string repspec)
        {
            // Matching is case-sensitive and anchored to the whole string, so 'REV:' or trailing
            // text fails.
            Regex regex = new Regex(REV_REGEX);

            Match match = regex.Match(intspec);

            // On failure the ref arguments keep the caller's values.
            if (!match.Success)
                return false;

            body = match.Groups[REV_BODY_GROUP_NAME].ToString();
            // Groups that took no part in the match yield empty strings, never null.
            brName = match.Groups[REV_BRANCH_GROUP_NAME].ToString();
            lbName = match.Groups[REV_LABEL_GROUP_NAME].ToString();
            csNumber = match.Groups[REV_CSET_GROUP_NAME].ToString();
            string shNumber = match.Groups[REV_SHELVE_GROUP_NAME].ToString();
            // A shelve comes back through csNumber as a negated number: 'sh:5' gives '-5'.
            if (!string.IsNullOrEmpty(shNumber))
                csNumber = "-" + shNumber;

            repspec = match.Groups[REV_REPSPEC_GROUP_NAME].ToString();

            return true;
        }

        const string REV_BODY_GROUP_NAME = "revbody";
        /// <summary>
        /// Lets the path run up to, but not into, any '#br:', '#lb:', '#cs:' or '#sh:'. So
        /// 'rev:/a.txt#cs:3@rep:x' yields body '/a.txt', csnumber '3' and repspec 'rep:x'.
        /// </summary>
        const string REV_PATH_VALID_CHAR_SEQUENCE = "((?!#br:)" +
            "(?!#lb:)" +
            "(?!#cs:)" +
            "(?!#sh:)" +
            ".)+";
        /// <summary>
        /// Keeps plain paths from claiming 'revid:' and 'itemid:' bodies, which have their own
        /// alternatives.
        /// </summary>
        const string REV_PATH_REGEX = "(?!revid:)(?!itemid:)" + REV_PATH_VALID_CHAR_SEQUENCE;

        const string REV_BODY_PATH_REGEX = "(?<" + REV_BODY_GROUP_NAME + ">" + REV_PATH_REGEX + ")";
        const string REV_BODY_SERVER_PATH_REGEX = "(?<" + REV_BODY_GROUP_NAME + ">" +
            "serverpath:" + REV_PATH_REGEX + ")";

        const string REV_BRANCH_GROUP_NAME = "brname";
        /// <summary>
        /// 'br:/main#LAST' captures '/main'; the '#LAST' suffix is matched but not returned.
        /// </summary>
        const string REV_BRANCH_REGEX = "(br:" +
            "(?<" + REV_BRANCH_GROUP_NAME + ">" +
            "[^@#]+)(#LAST)?)";
        const string REV_LABEL_GROUP_NAME = "lbname";
        const string REV_LABEL_REGEX = "(lb:" +
            "(?<" + REV_LABEL_GROUP_NAME + ">" +
            "[^@#]+))";
        const string REV_CSET_GROUP_NAME = "csnumber";
        const string REV_CSET_REGEX = "(cs:" +
            "(?<" + REV_CSET_GROUP_NAME + ">" +
            "[0-9]+))";
        const string REV_SHELVE_GROUP_NAME = "shnumber";
        const string REV_SHELVE_REGEX = "(sh:" +
            "(?<" + REV_SHELVE_GROUP_NAME + ">" +
            "[0-9]+))";

        const string REV_REPSPEC_GROUP_NAME = "repspec";
        const string REV_REPSPEC_REGEX = "(@(?<" + REV_REPSPEC_GROUP_NAME + ">.+))";

        const string REV_ADDITIONAL_INFO_REGEX = "(\\#" +
            "(" + REV_CSET_REGEX + "|" + REV_SHELVE_REGEX + "|" +
            REV_LABEL_REGEX + "|" + REV_BRANCH_REGEX + ")" +
            REV_REPSPEC_REGEX + "?)";

        const string REV_PATH_SPEC_REGEX = REV_BODY_PATH_REGEX + REV_ADDITIONAL_INFO_REGEX + "?";

        const string REV_BODY_REVID_SPEC_REGEX = "(?<" + REV_BODY_GROUP_NAME + ">revid:[0-9]+)";

        const string REV_REVID_SPEC_REGEX = REV_BODY_REVID_SPEC_REGEX + REV_REPSPEC_REGEX + "?";

        const string REV_BODY_ITEMID_SPEC_REGEX = "(?<" + REV_BODY_GROUP_NAME + ">itemid:[0-9]+)";

        const string REV_ITEMID_SPEC_REGEX = REV_BODY_ITEMID_SPEC_REGEX + REV_ADDITIONAL_INFO_REGEX;

        const string REV_SERVER_PATH_SPEC_REGEX = REV_BODY_SERVER_PATH_REGEX + REV_ADDITIONAL_INFO_REGEX;

        const string REV_REGEX =
            "^rev:(" +
            REV_PATH_SPEC_REGEX + "|" +
            REV_REVID_SPEC_REGEX + "|" +
            REV_ITEMID_SPEC_REGEX + "|" +
            REV_SERVER_PATH_SPEC_REGEX +
            ")$";
    }
}
