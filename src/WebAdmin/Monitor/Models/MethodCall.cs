using System;

namespace WebAdmin.Monitor.Models
{
    /// <summary>
    /// One running call: its method name, client address, elapsed time, request number and user.
    /// </summary>
    public class MethodCall
    {
        public string Name { get; set; }
        public string IP { get; set; }
        public TimeSpan Time { get; set; }
        public long Request { get; set; }
        public string User { get; set; }
    }
}
