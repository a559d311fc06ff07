using System.Text.RegularExpressions;

namespace SlackPlug
{
    /// <summary>
    /// A recipient as the notifier gets it: "#name" is a channel, "@name" or a plain name is a
    /// user, and a Slack id (such as "C0123ABCD" or "U0123ABCD") is used as it is.
    /// </summary>
    internal class SlackId
    {
        internal readonly string Id;
        internal readonly Attributes Attrs;

        internal class Attributes
        {
            internal bool IsSlackID;
            internal bool IsChannel;
        }

        SlackId(string id, bool isSlackId, bool isChannel)
        {
            Id = id;
            Attrs = new Attributes { IsSlackID = isSlackId, IsChannel = isChannel };
        }

        internal static SlackId Parse(string recipient)
        {
            string value = recipient.Trim();

            if (value.StartsWith("#"))
                return new SlackId(value.Substring(1), false, true);

            if (value.StartsWith("@"))
                return new SlackId(value.Substring(1), false, false);

            if (SLACK_ID_REGEX.IsMatch(value))
                return new SlackId(value, true, "CGD".IndexOf(value[0]) >= 0);

            return new SlackId(value, false, false);
        }

        static readonly Regex SLACK_ID_REGEX = new Regex("^[CGDUW][A-Z0-9]{6,}$");
    }
}
