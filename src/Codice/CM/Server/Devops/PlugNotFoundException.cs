using System;

namespace Codice.CM.Server.Devops
{
    /// <summary>
    /// Represents an exception that is thrown when a plugin is not found.
    /// </summary>
    public class PlugNotFoundException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PlugNotFoundException"/> class
        /// with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public PlugNotFoundException(string message)
            : base(message)
        {
        }
    }
}
