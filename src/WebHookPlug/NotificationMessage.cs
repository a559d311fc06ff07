using System.Collections.Generic;

namespace WebHookPlug
{
    /// <summary>
    /// The JSON body posted to the web hook: the text and who it is for.
    /// </summary>
    public class NotificationMessage
    {
        public string Message;
        public List<string> Recipients;
    }
}
