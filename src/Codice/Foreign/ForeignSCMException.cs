/*
 * Exception types for the foreign sync code. The localizable one passes a resource key as its
 * message and keeps the format arguments alongside it, and the credentials one can be built
 * without any message.
 */
using System;

namespace Codice.Foreign
{
    public class ForeignSCMException : Exception
    {
        public ForeignSCMException(string message) : base(message) { }
    }

    public class ForeignSCMLocalizableException : ForeignSCMException
    {
        public string[] Arguments;

        public ForeignSCMLocalizableException(string key, params string[] args) : 
            base(key)
        {
            Arguments = args;
        }
    }

    public class ForeignSCMInvalidCredentialsException : ForeignSCMException
    {
        public ForeignSCMInvalidCredentialsException() : base(null) { }

        public ForeignSCMInvalidCredentialsException(string message) : base(message) { }
    }
}
